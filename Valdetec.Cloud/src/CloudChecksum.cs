using System.Buffers;
using System.Security.Cryptography;

namespace Valdetec.Cloud;

/// <summary>
/// A checksum tag for an object's content: the SHA-1 of a fixed salt followed
/// by the bytes, prefixed with one algorithm byte (1 = SHA-1) and encoded as
/// Base64.
/// </summary>
internal static class CloudChecksum
{
    // Fixed salt hashed ahead of the content.
    private static readonly byte[] Salt = ("com.apple.XattrObjectSalt\0com.apple.DataObjectSalt\0"u8).ToArray();

    public static async Task<string> OfAsync(Stream content, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        hash.AppendData(Salt);

        // Only the bytes just read are hashed, because the pooled buffer may hold older data.
        var buffer = ArrayPool<byte>.Shared.Rent(256 * 1024);
        try
        {
            // Loops until a read returns 0; an empty stream hashes the salt alone and still yields
            // a tag.
            while (await content.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false) is > 0 and var read)
                hash.AppendData(buffer, 0, read);
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }

        const byte Sha1 = 1;
        var digest = hash.GetHashAndReset();
        // One tag byte plus the 20-byte SHA-1 digest gives 21 bytes, which is always 28 Base64
        // characters.
        var tag = new byte[1 + digest.Length];
        var i = 0;
        tag[i++] = Sha1;
        digest.CopyTo(tag.AsSpan(i, digest.Length));
        i += digest.Length;

        return Convert.ToBase64String(tag);
    }

    public static async Task<string> OfFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        return await OfAsync(stream, cancellationToken).ConfigureAwait(false);
    }
}
