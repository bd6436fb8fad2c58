using System.Security.Cryptography;
using Valdetec.Core.Backups;
using Valdetec.Infrastructure.Index;

namespace Valdetec.Infrastructure.Sessions;

/// <summary>
/// The installed-app list, kept locally so a session that was never all unlocked can still name
/// apps it never decoded (3.0.0 decision).
///
/// One sealed file per backup, keyed by the same fingerprint the session names carry; the list
/// never changes for a given signature and modification time, so a later session can replace it
/// wholesale without a merge or migration step.
///
/// It sits under the session prefix, so Forget removes it with every other kind. Every failure
/// is a miss - the caller falls back to what the backup itself serves.
/// </summary>
internal sealed class KeptApps
{
    // Small by design (icons dominate, bounded); enforced after each seal.
    private const int MaxEntries = 8;
    private const long MaxBytes = 512L * 1024 * 1024;

    // Above this the list is rejected without opening it; nothing approaches it honestly.
    private const int MaxListBytes = 256 * 1024 * 1024;

    /// <summary>
    /// Decode rejects any list that does not begin with these eight bytes. A list written under
    /// other bytes then fails to restore and is removed.
    /// </summary>
    private static readonly byte[] Magic = [.. "DSAPPS1\0"u8];
    private readonly ProtectedIndexCacheStore _store;

    public KeptApps(ProtectedIndexCacheStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>
    /// The file name that names this list, or null when the backup cannot be described - the
    /// byte-for-byte computation is verification, not identity, so its absence is not a reason
    /// to invent one.
    /// </summary>
    public static string? NameFor(string fingerprint, BackupLocation location)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        ArgumentNullException.ThrowIfNull(location);
        try
        {
            var info = new FileInfo(location.InfoPlistPath);
            if (!info.Exists) return null;
            // The name changes whenever Info.plist's length or UTC write time changes, so an
            // altered backup gets a new name instead of an older list. The NUL separators stop
            // neighbouring fields from running together.
            return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                $"{fingerprint}\0apps\0{info.Length}\0{info.LastWriteTimeUtc.Ticks}")));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool Exists(string name) => _store.Exists(name);

    /// <summary>
    /// The kept list, or null when there is none, the secure store is unavailable, it fails its
    /// seal, or what it holds is incomplete. A present but unreadable list is removed rather
    /// than kept - it would only fail the same way next time.
    /// </summary>
    public async Task<InstalledAppCatalog?> TryRestoreAsync(
        string name, ReadOnlyMemory<byte> key, string scratchPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(scratchPath);
        try
        {
            if (!await _store.TryRestoreAsync(name, key, scratchPath, cancellationToken).ConfigureAwait(false))
                return null;
            var catalog = Decode(await File.ReadAllBytesAsync(scratchPath, cancellationToken).ConfigureAwait(false));
            if (catalog is not null) return catalog;
            // Only a list that unseals but does not decode is removed. A failed unseal or I/O
            // error leaves the stored entry in place.
            _store.Remove(name);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            // The scratch file is deleted on every path, including success, because its bytes have
            // already been read into memory.
            TryDelete(scratchPath);
        }
    }

    /// <summary>
    /// Seals the list, returning false when the secure store is unusable, the list is too large
    /// to keep, or the write fails. Never throws; retention is a cache, not an obligation.
    /// </summary>
    public async Task<bool> TryKeepAsync(
        string name, ReadOnlyMemory<byte> key, InstalledAppCatalog apps, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(apps);
        try
        {
            var list = Encode(apps);
            if (list is null) return false;
            var writer = _store.TryBeginWrite(name, key, list.Length);
            if (writer is null) return false;
            await using (writer.ConfigureAwait(false))
            {
                await writer.WriteAsync(list, cancellationToken).ConfigureAwait(false);
                // A failed commit returns false before pruning, so the caps are enforced only
                // after a list has actually been kept.
                if (!await writer.CommitAsync(cancellationToken).ConfigureAwait(false)) return false;
            }
            _store.Prune(MaxBytes, MaxEntries);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    // -- Wire format ------------------------------------------------------------------------

    internal static byte[]? Encode(InstalledAppCatalog apps)
    {
        ArgumentNullException.ThrowIfNull(apps);
        // Totalled first so the buffer is sized once and a near-256MB catalog cannot grow a
        // list past the decoder's own ceiling by accident.
        long size = Magic.Length + sizeof(int);
        foreach (var app in apps.Apps)
        {
            // Each app costs five 4-byte prefixes (four texts and the icon length) plus its bytes.
            // A null text adds only its prefix. For example, bundle id "a.b", three null texts and
            // a 10-byte icon total 20 + 3 + 10 = 33 bytes.
            size += 5 * sizeof(int) + System.Text.Encoding.UTF8.GetByteCount(app.BundleId)
                + ByteCount(app.DisplayName) + ByteCount(app.ShortVersion) + ByteCount(app.Version)
                + app.IconBytes.Length;
            // The total is a long and is checked per app, so a huge catalog stops early and never
            // overflows. Any list that passes fits int offsets.
            if (size > MaxListBytes) return null;
        }
        var list = new byte[size];
        Magic.CopyTo(list, 0);
        var offset = Magic.Length;
        WriteInt32(list, ref offset, apps.Apps.Count);
        foreach (var app in apps.Apps)
        {
            WriteText(list, ref offset, app.BundleId);
            WriteText(list, ref offset, app.DisplayName);
            WriteText(list, ref offset, app.ShortVersion);
            WriteText(list, ref offset, app.Version);
            WriteInt32(list, ref offset, app.IconBytes.Length);
            app.IconBytes.Span.CopyTo(list.AsSpan(offset));
            offset += app.IconBytes.Length;
        }
        return list;
    }

    internal static InstalledAppCatalog? Decode(byte[] list)
    {
        ArgumentNullException.ThrowIfNull(list);
        if (list.Length > MaxListBytes || !list.AsSpan().StartsWith(Magic)) return null;
        var offset = Magic.Length;
        // A count no remaining bytes could satisfy is rejected before any allocation follows it.
        if (!TryReadInt32(list, ref offset, out var count) || count < 0 || count > list.Length / (5 * sizeof(int)))
            return null;
        var apps = new List<InstalledApp>(count);
        for (var index = 0; index < count; index++)
        {
            // The bundle id must be present and non-empty. The other three texts may be null.
            if (!TryReadText(list, ref offset, out var bundleId) || string.IsNullOrEmpty(bundleId)
                || !TryReadText(list, ref offset, out var displayName)
                || !TryReadText(list, ref offset, out var shortVersion)
                || !TryReadText(list, ref offset, out var version)
                || !TryReadInt32(list, ref offset, out var iconLength)
                || iconLength < 0 || iconLength > list.Length - offset)
                return null;
            apps.Add(new InstalledApp(bundleId, displayName, shortVersion, version,
                list.AsMemory(offset, iconLength)));
            offset += iconLength;
        }
        // Trailing bytes after the last app make the whole list invalid, not just ignored.
        return offset == list.Length ? new InstalledAppCatalog(apps) : null;
    }

    private static int ByteCount(string? text) => text is null ? 0 : System.Text.Encoding.UTF8.GetByteCount(text);

    private static void WriteInt32(byte[] list, ref int offset, int value)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(list.AsSpan(offset), value);
        offset += sizeof(int);
    }

    private static void WriteText(byte[] list, ref int offset, string? text)
    {
        if (text is null)
        {
            // A length of -1 marks null, which is distinct from 0 for an empty string.
            WriteInt32(list, ref offset, -1);
            return;
        }
        // The text is encoded just past its 4-byte slot. Its length is then written into that
        // slot, and the offset ends after both.
        var written = System.Text.Encoding.UTF8.GetBytes(text.AsSpan(), list.AsSpan(offset + sizeof(int)));
        WriteInt32(list, ref offset, written);
        offset += written;
    }

    private static bool TryReadInt32(byte[] list, ref int offset, out int value)
    {
        if (list.Length - offset < sizeof(int))
        {
            value = 0;
            return false;
        }
        value = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(list.AsSpan(offset));
        offset += sizeof(int);
        return true;
    }

    private static bool TryReadText(byte[] list, ref int offset, out string? text)
    {
        text = null;
        if (!TryReadInt32(list, ref offset, out var length)) return false;
        // Only -1 means null. Any other negative length is rejected just below.
        if (length == -1) return true;
        if (length < 0 || length > list.Length - offset) return false;
        text = System.Text.Encoding.UTF8.GetString(list, offset, length);
        offset += length;
        return true;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
