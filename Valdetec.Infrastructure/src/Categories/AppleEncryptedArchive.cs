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
    /// Opens an archive sealed with the symmetric profile under <paramref name="symmetricKey"/>.
    /// Null when it is not such an archive, the key does not open it, or its content would be
    /// larger than <paramref name="maximumBytes"/>.
    /// </summary>
    /// <remarks>
    /// The layout: "AEA1", the profile in three bytes and a strength byte, the length of the
    /// authentication data and that data; then the salt, the root header's MAC, the sealed root
    /// header and the first cluster header's MAC. Each cluster is its sealed segment headers (raw
    /// size, sealed size, checksum), the next cluster header's MAC, a MAC for each segment and
    /// then the segments. Each segment is inflated when its sealed size is below its raw size.
    /// </remarks>
    internal static byte[]? Open(byte[] archive, byte[] symmetricKey, long maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(symmetricKey);
        ReadOnlySpan<byte> data = archive;
        if (data.Length < HeaderBytes || !data[..4].SequenceEqual("AEA1"u8)
            || (data[4] | data[5] << 8 | data[6] << 16) != SymmetricProfile)
        {
            return null;
        }

        long authLength = BitConverter.ToUInt32(archive, 8);
        long position = HeaderBytes + authLength;
        if (position + SaltBytes + MacBytes + RootHeaderBytes + MacBytes > data.Length)
        {
            return null;
        }

        var salt = data.Slice((int)position, SaltBytes);
        position += SaltBytes + MacBytes;
        Span<byte> mainKey = stackalloc byte[32];
        Span<byte> info = stackalloc byte[7 + 4];
        "AEA_AMK"u8.CopyTo(info);
        data.Slice(4, 4).CopyTo(info[7..]);
        HKDF.DeriveKey(HashAlgorithmName.SHA256, symmetricKey, mainKey, salt, info);

        Span<byte> root = stackalloc byte[RootHeaderBytes];
        Decrypt(mainKey, "AEA_RHEK"u8, data.Slice((int)position, RootHeaderBytes), root);
        position += RootHeaderBytes + MacBytes;
        long rawSize = BitConverter.ToInt64(root[..8]);
        int segmentSize = BitConverter.ToInt32(root[16..20]);
        int segmentsPerCluster = BitConverter.ToInt32(root[20..24]);
        // A checksum kind of 2 is SHA-256 of each raw segment, which also proves the key was right.
        var sha256 = root[25] == 2;
        if (rawSize < 0 || rawSize > maximumBytes || segmentSize <= 0 || segmentsPerCluster <= 0 || segmentsPerCluster > MaximumSegments)
        {
            return null;
        }

        var plain = new byte[rawSize];
        long written = 0;
        Span<byte> clusterKey = stackalloc byte[32];
        Span<byte> indexed = stackalloc byte[8 + 4];
        for (var cluster = 0; written < rawSize; cluster++)
        {
            "AEA_CK"u8.CopyTo(indexed);
            BitConverter.TryWriteBytes(indexed[6..10], cluster);
            HKDF.DeriveKey(HashAlgorithmName.SHA256, mainKey, clusterKey, default, indexed[..10]);
            var headersLength = (long)segmentsPerCluster * 40;
            if (position + headersLength + MacBytes + (long)segmentsPerCluster * MacBytes > data.Length)
            {
                return null;
            }

            var headers = new byte[headersLength];
            Decrypt(clusterKey, "AEA_CHEK"u8, data.Slice((int)position, (int)headersLength), headers);
            position += headersLength + MacBytes + (long)segmentsPerCluster * MacBytes;
            for (var segment = 0; segment < segmentsPerCluster && written < rawSize; segment++)
            {
                int raw = BitConverter.ToInt32(headers, segment * 40);
                int sealedLength = BitConverter.ToInt32(headers, segment * 40 + 4);
                if (raw <= 0 || raw > segmentSize || sealedLength <= 0 || sealedLength > raw || written + raw > rawSize
                    || position + sealedLength > data.Length)
                {
                    return null;
                }

                "AEA_SK"u8.CopyTo(indexed);
                BitConverter.TryWriteBytes(indexed[6..10], segment);
                var stored = new byte[sealedLength];
                Decrypt(clusterKey, indexed[..10], data.Slice((int)position, sealedLength), stored);
                position += sealedLength;
                var target = plain.AsSpan((int)written, raw);
                if (sealedLength == raw)
                {
                    stored.CopyTo(target);
                }
                else if (!Inflate(stored, target))
                {
                    return null;
                }

                if (sha256 && !SHA256.HashData(target).AsSpan().SequenceEqual(headers.AsSpan(segment * 40 + 8, 32)))
                {
                    return null;
                }

                written += raw;
            }
        }

        CryptographicOperations.ZeroMemory(mainKey);
        CryptographicOperations.ZeroMemory(clusterKey);
        return plain;
    }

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
