/*
 * Classifies a stored blob by comparing its length on disk with the manifest size, where encrypted
 * blobs must fill whole 16-byte AES blocks.
 */
namespace Valdetec.Core.Files;

public static class BlobHealthRules
{
    public const int AesBlockSize = 16;

    public static bool IsStoredPlain(bool legacyMbdb, int wrappedKeyLength) =>
        legacyMbdb && wrappedKeyLength == 0;

    public static BlobHealth Classify(long manifestSize, long? blobLength,
        bool encrypted, bool keyUsable)
    {
        // Negative manifest sizes count as empty files.
        var expected = Math.Max(0L, manifestSize);
        if (expected == 0)
            return BlobHealth.EmptyFile;

        if (blobLength is not { } actual)
            return BlobHealth.Missing;

        if (!encrypted)
            return actual == expected ? BlobHealth.Ok : BlobHealth.SizeDrift;

        if (!keyUsable)
            return BlobHealth.KeyUnavailable;

        if (actual == 0 || actual % AesBlockSize != 0)
            return BlobHealth.SizeMismatch;

        // Padding always adds at least one byte, so a 20-byte file is stored as 32 bytes, and a
        // 16-byte file also as 32.
        var minStored = (expected / AesBlockSize + 1) * AesBlockSize;
        return actual == minStored ? BlobHealth.Ok : BlobHealth.SizeDrift;
    }
}

public sealed record BlobStatus(BlobHealth Health, long BlobLength, long ExpectedSize);
