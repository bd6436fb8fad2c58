using System.Security.Cryptography;

namespace Valdetec.Core.Crypto;

/// <summary>
/// PBKDF2 (RFC 8018) over the platform's HMAC, writing the derived key into the caller's buffer.
/// </summary>
public static class Pbkdf2
{
    /// <summary>PBKDF2-HMAC-SHA256; the key length is the length of <paramref name="destination"/>.</summary>
    public static void DeriveSha256(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int iterations, Span<byte> destination) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, destination, iterations, HashAlgorithmName.SHA256);

    /// <summary>PBKDF2-HMAC-SHA1; the key length is the length of <paramref name="destination"/>.</summary>
    public static void DeriveSha1(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, int iterations, Span<byte> destination) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, destination, iterations, HashAlgorithmName.SHA1);
}
