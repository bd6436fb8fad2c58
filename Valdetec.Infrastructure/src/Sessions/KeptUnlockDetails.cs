using System.Security.Cryptography;
using Valdetec.Core.Backups;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Infrastructure.Sessions;

/// <summary>
/// The two unlocked byte blocks an encrypted backup cannot do without, sealed on this computer -
/// everything the digest does not already record. Kept so a restart with only a remembered
/// password still finds, names and extracts, without the seconds of key derivation the slow
/// KDFs cost before this existed (3.0.0 decision: what survived iOS's 26.1-to-26.2 change may
/// never be lost again).
///
/// The blocks are sealed with Windows Data Protection in one file per backup, entropy-bound to
/// its fingerprint. There is no portable fallback and none is wanted: off Windows there is no
/// stronger store for this machine to offer, and a portable cache is one a stolen backup
/// carries with it. Everything here fails closed to a miss.
/// </summary>
internal sealed class KeptUnlockDetails
{
    /// <summary>The one extension this cache owns; Forget removes every file carrying it.</summary>
    public const string Extension = ".punl";

    // Small by design: one file per backup, and only the most recent are kept.
    private const int MaxEntries = 32;
    /// <summary>
    /// Files above 1 MB are refused before being read.
    /// </summary>
    private const int MaxFileBytes = 1024 * 1024;

    private static readonly byte[] Magic = [.. "DSUNLK1\0"u8];

    private readonly string _folder;

    public KeptUnlockDetails(AppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _folder = paths.IndexCache;
    }

    /// <summary>The kept details, or null when there are none, they fail their seal, or the
    /// protection API is unavailable. Never throws: a miss falls back to the password.</summary>
    public Details? TryRead(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        // ProtectedData is Windows-only, so elsewhere every read is a miss.
        if (!OperatingSystem.IsWindows()) return null;
        var path = PathFor(fingerprint);
        byte[] file;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length > MaxFileBytes) return null;
            file = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // The file must be strictly longer than the magic; a file holding only the magic has
        // nothing to unseal.
        if (file.Length <= Magic.Length || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return null;
        byte[] plain;
        // A wrong fingerprint's entropy or another user account fails here as a
        // CryptographicException, which is treated as a miss.
        try { plain = ProtectedData.Unprotect(file[Magic.Length..], Entropy(fingerprint), DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return null; }

        var offset = 0;
        // Exactly three blocks with nothing left over, and none of them empty. Anything else is a
        // miss.
        if (!TryReadBlock(plain, ref offset, out var keybag) || !TryReadBlock(plain, ref offset, out var manifestKey)
            || !TryReadBlock(plain, ref offset, out var appsName) || offset != plain.Length
            || keybag.Length == 0 || manifestKey.Length == 0 || appsName.Length == 0)
            return null;
        return new Details(keybag, manifestKey, System.Text.Encoding.UTF8.GetString(appsName));
    }

    /// <summary>
    /// Seals the details for a file already named by its session marker. Silently does nothing
    /// without a keybag or manifest key (a password-less backup has nothing to keep), off
    /// Windows, or when sealing fails: a missing cache costs a future derivation, nothing more.
    /// </summary>
    public void Keep(string fingerprint, ManifestHeader header, string appsName)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        ArgumentNullException.ThrowIfNull(header);
        ArgumentException.ThrowIfNullOrEmpty(appsName);
        if (!OperatingSystem.IsWindows() || !header.HasKeybag || !header.HasManifestKey) return;
        var apps = System.Text.Encoding.UTF8.GetBytes(appsName);
        // The buffer is sized exactly as three 4-byte prefixes plus the blocks. For example, a
        // 100-byte keybag, 40-byte key and 64-byte name give 12 + 100 + 40 + 64 = 216.
        var plain = new byte[3 * sizeof(int) + header.Keybag.Length + header.ManifestKeyBlob.Length + apps.Length];
        var offset = 0;
        WriteBlock(plain, ref offset, header.Keybag.Span);
        WriteBlock(plain, ref offset, header.ManifestKeyBlob.Span);
        WriteBlock(plain, ref offset, apps);

        var destination = PathFor(fingerprint);
        var stamp = ".tmp";
        try
        {
            var sealedBytes = ProtectedData.Protect(plain, Entropy(fingerprint), DataProtectionScope.CurrentUser);
            var file = new byte[Magic.Length + sealedBytes.Length];
            Magic.CopyTo(file, 0);
            sealedBytes.CopyTo(file, Magic.Length);
            Directory.CreateDirectory(_folder);
            // Writing to a side file and then moving it means an interrupted write leaves the side
            // file, not a truncated destination.
            File.WriteAllBytes(destination + stamp, file);
            File.Move(destination + stamp, destination, overwrite: true);
            // A prune failure lands in the catch below after the move has already succeeded, so
            // the kept file stays.
            Prune();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // This only matters when the move never happened; otherwise the side file is already
            // gone.
            TryDelete(destination + stamp);
        }
    }

    /// <summary>Removes the kept details for this backup, if any.</summary>
    public void Remove(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        TryDelete(PathFor(fingerprint));
    }

    /// <summary>One kept unlock: present, authentic, and complete wherever it decodes.</summary>
    public sealed record Details(ReadOnlyMemory<byte> Keybag, ReadOnlyMemory<byte> ManifestKey, string AppsName)
    {
        /// <summary>A header carrying the two kept keys and nothing else.</summary>
        public ManifestHeader ToHeader() => new(
            true,
            Keybag,
            ManifestKey,
            null,
            null,
            false,
            null,
            DeviceInfo.Empty,
            Array.Empty<string>());

        /// <summary>Whether a header carries the same two keys - the confirmation that the kept
        /// details belong to the very file being read.</summary>
        public bool SameKeysAs(ManifestHeader header)
        {
            ArgumentNullException.ThrowIfNull(header);
            // Both keys must match byte for byte; either differing means the details belong to
            // another file.
            return header.Keybag.Span.SequenceEqual(Keybag.Span) && header.ManifestKeyBlob.Span.SequenceEqual(ManifestKey.Span);
        }

        /// <summary>Names only the key lengths, never the key bytes.</summary>
        public override string ToString() =>
            $"KeptUnlockDetails.Details {{ Keybag = {Keybag.Length} bytes, ManifestKey = {ManifestKey.Length} bytes }}";
    }

    /// <summary>
    /// Every file ends in Extension, which is how Prune and Forget find them.
    /// </summary>
    private string PathFor(string fingerprint) => System.IO.Path.Combine(_folder, Fingerprint.Shorten(fingerprint) + Extension);

    // DPAPI already binds to this account; the identity adds the backup, so one file cannot
    // unseal another and a copied profile opens to nothing.
    private static byte[] Entropy(string fingerprint) => SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("Valdetec kept unlock details v1|" + fingerprint));

    private void Prune()
    {
        // Newest write time wins. Keep rewrites the file each time, so a re-kept backup counts as
        // recent.
        var files = new DirectoryInfo(_folder).EnumerateFiles('*' + Extension).OrderByDescending(file => file.LastWriteTimeUtc).ToList();
        foreach (var file in files.Skip(MaxEntries)) TryDelete(file.FullName);
    }

    private static void WriteBlock(byte[] buffer, ref int offset, ReadOnlySpan<byte> block)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset), block.Length);
        offset += sizeof(int);
        block.CopyTo(buffer.AsSpan(offset));
        offset += block.Length;
    }

    private static bool TryReadBlock(byte[] buffer, ref int offset, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out byte[]? block)
    {
        block = null;
        if (buffer.Length - offset < sizeof(int)) return false;
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
        offset += sizeof(int);
        // A negative or overrunning length fails before anything is copied.
        if (length < 0 || length > buffer.Length - offset) return false;
        block = buffer.AsSpan(offset, length).ToArray();
        offset += length;
        return true;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
