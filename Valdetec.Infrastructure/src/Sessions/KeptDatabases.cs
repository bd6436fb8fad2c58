using System.Security.Cryptography;
using Valdetec.Infrastructure.Index;

namespace Valdetec.Infrastructure.Sessions;

/// <summary>
/// The built databases, kept beside the session marker and sealed with keys that exist only in
/// the computer's secured store. After a restart, naming, searching and material identity all
/// resume from those bytes; no backup password and no plaintext copy is involved.
///
/// What is kept is plaintext (the indexer always computed plaintext) but it is only ever sealed
/// and entropy-bound - the same protection as the password - and it lives in the private session
/// folder, which disk encryption and login already cover.
///
/// Every failure is a cache miss: the caller falls back to the backup password.
/// </summary>
internal sealed class KeptDatabases : IDisposable
{
    // One database above 2GB is not realistic for photos (tens of MB); refusing it is the
    // backstop against a corrupt byte count asking for the whole disk.
    public const long MaxDatabaseBytes = 2L * 1024 * 1024 * 1024;

    // Four databases at that size: the combined bound across every kept database.
    public const long MaxTotalBytes = 8L * 1024 * 1024 * 1024;
    public const int MaxEntries = 4096;

    // Free space that must remain after writing; a cache that fills the disk is not a cache.
    public const long FreeMargin = 8L * 1024 * 1024 * 1024;

    private readonly ProtectedIndexCacheStore _store;
    private readonly byte[] _key;
    private readonly string _fingerprint;
    private readonly Func<long?> _freeBytes;
    private int _keptNow;
    private int _disposed;

    public KeptDatabases(ProtectedIndexCacheStore store, byte[] key, string fingerprint, Func<long?> freeBytes)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        ArgumentNullException.ThrowIfNull(freeBytes);
        _store = store;
        // The array is held by reference, not copied, so Dispose zeroes the caller's array too.
        _key = key;
        _fingerprint = fingerprint;
        _freeBytes = freeBytes;
    }

    public async Task<bool> TryRestoreAsync(string identity, string destination, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(identity);
        ArgumentException.ThrowIfNullOrEmpty(destination);
        var name = NameFor(identity);
        // Checking existence first means no per-identity key is derived for an entry that is not
        // there.
        if (!_store.Exists(name)) return false;
        var key = KeyFor(identity);
        try { return await _store.TryRestoreAsync(name, key, destination, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Trims beyond the caps once the databases are no longer opened, so search never runs
    /// against a file the cache is removing. Only a run that kept something trims.
    /// </summary>
    public void Dispose()
    {
        // The exchange makes Dispose run once even under concurrent calls. Later calls return at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // The key is zeroed before any pruning. From here on KeyFor throws ObjectDisposedException
        // instead of deriving from zeros.
        CryptographicOperations.ZeroMemory(_key);
        if (Volatile.Read(ref _keptNow) == 0) return;
        try { _store.Prune(MaxTotalBytes, MaxEntries); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Hashing the fingerprint with the identity gives the same identity a different file under
    /// each backup.
    /// </summary>
    private string NameFor(string identity) => Convert.ToHexStringLower(
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{_fingerprint}\0{identity}")));

    // Proves the same possession as the password gate: without the HMAC key a stolen file
    // opens to unreadable bytes.
    private byte[] KeyFor(string identity)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Each identity gets its own key, so one kept database's key cannot unseal another.
        return HMACSHA256.HashData(_key, System.Text.Encoding.UTF8.GetBytes(identity));
    }
}
