using System.Security.Cryptography;
using System.Text;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Fingerprints of what a probe found. Each part is length-prefixed before hashing, so no two
/// different part lists give the same input.
/// </summary>
internal static class MessengerArtifactContract
{
    public static string Sha256(IEnumerable<string> parts)
    {
        var builder = new StringBuilder();
        foreach (var part in parts)
        {
            builder.Append(part.Length).Append(':').Append(part).Append('\n');
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }
}
