using System.IO.Compression;
using System.Security.Cryptography;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Apple encrypted-archive framing.
/// </summary>
internal static class AppleEncryptedArchive
{
    private const int HeaderBytes = 12;
    private const int SaltBytes = 32;
    private const int MacBytes = 32;
    private const int RootHeaderBytes = 48;
    private const int KeyMaterialBytes = 80;
    private const int SymmetricProfile = 1;
    private const int MaximumSegments = 1_048_576;

    /// <summary>
    /// Derives 80 bytes with HKDF and an empty salt; bytes 32–63 are the AES-256 key, 64–79 the
    /// initial counter, and 0–31 are not used here. plain must be at least as long as sealedBytes.
    /// </summary>
    private static void Decrypt(
        ReadOnlySpan<byte> parentKey,
        ReadOnlySpan<byte> info,
        ReadOnlySpan<byte> sealedBytes,
        Span<byte> plain)
    {
        Span<byte> material = stackalloc byte[KeyMaterialBytes];
        HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            parentKey,
            material,
            default,
            info);

        using Aes aes = Aes.Create();
        aes.Key = material.Slice(32, 32).ToArray();
        Span<byte> counter = stackalloc byte[16];
        material.Slice(64).CopyTo(counter);
        Span<byte> keystream = stackalloc byte[16];

        // Counter mode: each keystream block is the encrypted counter. A short final block uses
        // only its first bytes; for example, 40 bytes take three blocks and the last uses 8.
        for (var offset = 0; offset < sealedBytes.Length; offset += 16)
        {
            aes.EncryptEcb(counter, keystream, PaddingMode.None);
            var length = Math.Min(16, sealedBytes.Length - offset);
            for (var i = 0; i < length; i++)
            {
                plain[offset + i] =
                    (byte)(sealedBytes[offset + i] ^ keystream[i]);
            }

            // Apple's counter is a 128-bit big-endian unsigned integer.
            for (var i = 15; i >= 0; i--)
            {
                // The carry moves left until a byte does not wrap; an all-0xFF counter wraps to
                // zero.
                if (++counter[i] != 0)
                {
                    break;
                }
            }
        }

        CryptographicOperations.ZeroMemory(material);
    }

    /// <summary>
    /// Succeeds only if the stream yields exactly plain.Length bytes; a short stream or any
    /// trailing byte returns false.
    /// </summary>
    private static bool Inflate(byte[] stored, Span<byte> plain)
    {
        try
        {
            using ZLibStream stream = new(
                new MemoryStream(stored),
                CompressionMode.Decompress);

            var filled = 0;
            while (filled < plain.Length)
            {
                var read = stream.Read(plain[filled..]);
                if (read == 0)
                {
                    return false;
                }

                filled += read;
            }

            return stream.ReadByte() < 0;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }
}
