/*
 * Unlocks a backup keybag from a password while avoiding repeated key derivation. On Windows,
 * Unlock tries three sources in order: an in-memory entry for the keybag, a persisted file for it,
 * and finally KeybagUnlocker.DerivePasscodeKey. A successful unlock stores the passcode key
 * DPAPI-protected for the current user. In-memory entries are keyed by a hash of keybag parameters
 * and guarded by a password verifier built with a per-instance random pepper. Persist re-wraps the
 * newest entry with pepper-free entropy into a file under the optional directory, which
 * TryUnlockPersisted, ForgetPersisted and Clear later read or delete.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Valdetec.Core.Keybag;
using DPAPI = System.Security.Cryptography.ProtectedData;

namespace Valdetec.Infrastructure.Crypto;

/// <summary>
/// Remembers successful backup unlocks. A password that matches the retained
/// Passcode Key avoids PBKDF2 entirely; a password that names another keybag
/// misses and uses the one-time derivation path.
/// </summary>
public sealed class UnlockKeyCache
{
    /// <summary>
    /// Process-wide instance with no persistence directory, so Persist on it always returns false.
    /// </summary>
    public static UnlockKeyCache Shared { get; } = new();

    private const int MaxEntries = 8;
    private const string PersistedExtension = ".unlock";
    private static readonly byte[] PersistedMagic = "DSUK1"u8.ToArray();
    private readonly string? _persistDirectory;
    private const int TagLength = 32;

    /// <summary>
    /// HMAC key for Verifier, new for each instance; another instance cannot recompute these
    /// verifiers or the DPAPI entropy built from them, which is why persisted files use
    /// PersistedEntropy instead.
    /// </summary>
    private readonly byte[] _pepper = RandomNumberGenerator.GetBytes(32);

    private readonly Dictionary<string, Entry> _entries =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Ids ordered most recent first: First is what Persist treats as the latest unlock and Last is
    /// the eviction candidate. Access it only under _gate.
    /// </summary>
    private readonly LinkedList<string> _recency = [];
    private readonly Lock _gate = new();
    /// <summary>
    /// Counts full password derivations, including every non-Windows unlock; cache and
    /// persisted-file hits do not add to it.
    /// </summary>
    private int _derivations;

    public UnlockKeyCache(string? persistDirectory = null)
    {
        _persistDirectory = persistDirectory;
    }

    public int Derivations => Volatile.Read(ref _derivations);

    public UnlockResult Unlock(Keybag keybag, ReadOnlySpan<byte> passwordUtf8)
    {
        ArgumentNullException.ThrowIfNull(keybag);

        // Caching a derived secret is a platform service (DPAPI); on other
        // platforms keep the already-tested direct derivation behavior.
        if (!OperatingSystem.IsWindows())
        {
            Interlocked.Increment(ref _derivations);
            return KeybagUnlocker.Unlock(keybag, passwordUtf8);
        }

        // The id depends only on the keybag and the verifier on id plus password, so a wrong
        // password for a cached keybag misses instead of matching.
        var id = Identity(keybag);
        var verifier = Verifier(id, passwordUtf8);

        byte[]? protectedKey = null;
        // Only the lookup and recency update hold the lock; the DPAPI unprotect and keybag unlock
        // run after the lock is released.
        using (_gate.EnterScope())
        {
            if (_entries.TryGetValue(id, out var entry)
                && CryptographicOperations.FixedTimeEquals(
                    entry.Verifier,
                    verifier))
            {
                protectedKey = entry.ProtectedKey;
                Touch(id);
            }
        }

        if (protectedKey is not null)
        {
            var passcodeKey = DPAPI.Unprotect(
                protectedKey,
                verifier,
                DataProtectionScope.CurrentUser);
            try
            {
                var result = KeybagUnlocker.UnlockWithPasscodeKey(
                    keybag,
                    passcodeKey);
                // A cached key that no longer opens the keybag is dropped, and the call continues
                // to the persisted file and then to a fresh derivation.
                if (result is UnlockResult.Success) return result;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(passcodeKey);
            }

            // Do not keep ciphertext associated with a contradicted verifier.
            Forget(id);
        }

        // In-memory miss: a previous process may have persisted exactly this
        // verifier-bound protected key. DPAPI binds the file to this user; a
        // password mismatch yields Incorrect and falls through unchanged.
        var persisted = TryUnlockPersisted(keybag, id, verifier, passwordUtf8);
        if (persisted is not null) return persisted;

        var derived = new byte[TagLength];
        try
        {
            Interlocked.Increment(ref _derivations);
            KeybagUnlocker.DerivePasscodeKey(keybag, passwordUtf8, derived);

            var result = KeybagUnlocker.UnlockWithPasscodeKey(keybag, derived);
            if (result is UnlockResult.Success)
            {
                // Only a key that actually opened the keybag is remembered, protected with the
                // verifier as DPAPI entropy; failed results are returned without caching.
                Remember(
                    id,
                    verifier,
                    DPAPI.Protect(
                        derived,
                        verifier,
                        DataProtectionScope.CurrentUser));
            }

            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    public void Clear()
    {
        using (_gate.EnterScope())
        {
            _entries.Clear();
            _recency.Clear();
        }

        // Persisted files are removed as well, and TryDelete ignores files it cannot delete.
        if (_persistDirectory is not null && Directory.Exists(_persistDirectory))
        {
            foreach (var file in Directory.EnumerateFiles(
                _persistDirectory,
                "*" + PersistedExtension))
            {
                TryDelete(file);
            }
        }
    }

    /// <summary>
    /// Persists the most recently remembered unlock bound to its keybag
    /// fingerprint and the current backup location. Only effective when the
    /// last successful <see cref="Unlock"/> passed <paramref name="passwordUtf8"/>,
    /// and only against an operator-chosen local path.
    /// </summary>
    public bool Persist(string fingerprint, ReadOnlySpan<byte> passwordUtf8)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        if (_persistDirectory is null || !OperatingSystem.IsWindows())
        {
            return false;
        }

        string? id;
        Entry? entry;
        using (_gate.EnterScope())
        {
            // Only the most recent unlock may be attributed to this backup
            // location, and only its own DPAPI ciphertext is re-wrapped — a
            // retained entry can never been crossed with another backup.
            id = _recency.First?.Value;
            // The newest id and its entry are read together under the lock, so a concurrent
            // Remember cannot pair this id with another entry.
            entry = id is null ? null : _entries.GetValueOrDefault(id);
        }

        if (id is null || entry is null)
        {
            return false;
        }

        // A password other than the one behind that entry fails here, so a file is only written
        // for the password that produced the cached key.
        var verifier = Verifier(id, passwordUtf8);
        if (!CryptographicOperations.FixedTimeEquals(entry.Verifier, verifier))
        {
            return false;
        }

        byte[]? passcodeKey = null;
        try
        {
            passcodeKey = DPAPI.Unprotect(
                entry.ProtectedKey,
                verifier,
                DataProtectionScope.CurrentUser);

            // Re-wrapped with entropy built from the id and password only, so a later process
            // running as the same user can unprotect it without this instance's pepper.
            var outerProtected = DPAPI.Protect(
                passcodeKey,
                PersistedEntropy(id, passwordUtf8),
                DataProtectionScope.CurrentUser);
            var tag = FingerprintTag(fingerprint);

            // File layout is the five magic bytes, the 32-byte fingerprint tag, then the DPAPI
            // blob; ReadTag and TryUnlockPersisted depend on these offsets.
            var file = new byte[PersistedMagic.Length + tag.Length + outerProtected.Length];
            PersistedMagic.CopyTo(file.AsSpan());
            tag.CopyTo(file.AsSpan(PersistedMagic.Length));
            outerProtected.CopyTo(file.AsSpan(PersistedMagic.Length + tag.Length));

            Directory.CreateDirectory(_persistDirectory);
            var path = PersistedPath(id);
            // The staging name ends in .tmp, so a partly written file never matches the .unlock
            // name that lookups and enumeration use.
            var staging = path + ".tmp";
            File.WriteAllBytes(staging, file);
            File.Move(staging, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or CryptographicException)
        {
            // A failed mirror degrades to an ordinary in-memory remember;
            // persistence is an accelerator, never a requirement.
            return false;
        }
        finally
        {
            if (passcodeKey is not null)
            {
                CryptographicOperations.ZeroMemory(passcodeKey);
            }
        }
    }

    /// <summary>
    /// Deletes every persisted derived key bound to <paramref name="fingerprint"/>.
    /// </summary>
    public void ForgetPersisted(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        if (_persistDirectory is null || !Directory.Exists(_persistDirectory))
        {
            return;
        }

        var wanted = FingerprintTag(fingerprint);
        foreach (var file in Directory.EnumerateFiles(
            _persistDirectory,
            "*" + PersistedExtension))
        {
            // A null tag means a short file, wrong magic or a read failure; such files are deleted
            // along with those whose tag matches.
            var tag = ReadTag(file);
            if (tag is null
                || CryptographicOperations.FixedTimeEquals(tag, wanted))
            {
                TryDelete(file);
            }
        }
    }

    private static byte[]? ReadTag(string file)
    {
        try
        {
            using FileStream stream = File.OpenRead(file);
            var head = new byte[PersistedMagic.Length + TagLength];
            // Reads only the magic and tag; a file shorter than those 37 bytes yields null rather
            // than an exception.
            if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false)
                    != head.Length
                || !head.AsSpan(0, PersistedMagic.Length).SequenceEqual(PersistedMagic))
            {
                return null;
            }

            return head[PersistedMagic.Length..];
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when no usable file exists, so Unlock goes on to derive; a non-null result is
    /// always Success.
    /// </summary>
    private UnlockResult? TryUnlockPersisted(
        Keybag keybag,
        string id,
        byte[] verifier,
        ReadOnlySpan<byte> passwordUtf8)
    {
        if (_persistDirectory is null || !OperatingSystem.IsWindows())
        {
            return null;
        }

        var path = PersistedPath(id);
        byte[] file;
        try
        {
            if (!File.Exists(path)) return null;
            file = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        var offset = PersistedMagic.Length + TagLength;
        // At least one blob byte must follow the 37-byte header; shorter files or files with wrong
        // magic are deleted as unusable.
        if (file.Length <= offset
            || !file.AsSpan(0, PersistedMagic.Length).SequenceEqual(PersistedMagic))
        {
            TryDelete(path);
            return null;
        }

        byte[] passcodeKey;
        try
        {
            // A different password changes the entropy, so Unprotect throws and the file is left
            // in place for the right password.
            passcodeKey = DPAPI.Unprotect(
                file[offset..],
                PersistedEntropy(id, passwordUtf8),
                DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            return null;
        }

        try
        {
            var result = KeybagUnlocker.UnlockWithPasscodeKey(keybag, passcodeKey);
            if (result is UnlockResult.Success)
            {
                Remember(
                    id,
                    verifier,
                    DPAPI.Protect(
                        passcodeKey,
                        verifier,
                        DataProtectionScope.CurrentUser));
                return result;
            }

            // The blob unprotected but did not open the keybag, so the file is treated as stale
            // and removed.
            TryDelete(path);
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passcodeKey);
        }
    }

    /// <summary>
    /// The id is the 64-character hex string from Identity; every caller checks _persistDirectory
    /// for null first.
    /// </summary>
    private string PersistedPath(string id) =>
        Path.Combine(_persistDirectory!, id + PersistedExtension);

    /// <summary>
    /// SHA-256 over a fixed prefix, the id and the password, without the pepper, so the value is
    /// reproducible across processes.
    /// </summary>
    private static byte[] PersistedEntropy(string id, ReadOnlySpan<byte> passwordUtf8)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData("Dockside.UnlockKey.v1:"u8);
        hash.AppendData(Encoding.ASCII.GetBytes(id));
        hash.AppendData(":"u8);
        hash.AppendData(passwordUtf8);
        return hash.GetHashAndReset();
    }

    private static byte[] FingerprintTag(string fingerprint) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(
            "Dockside.UnlockKey.Fingerprint.v1:" + fingerprint));

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Keybags with equal UUID, salts and iteration counts share one id, and therefore one cache
    /// entry and one persisted file.
    /// </summary>
    private static string Identity(Keybag keybag)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(keybag.Uuid.ToByteArray());
        hash.AppendData(keybag.Salt.Span);
        hash.AppendData(BitConverter.GetBytes(keybag.Iterations));

        if (keybag.DoubleProtectionSalt is { } dpSalt)
        {
            hash.AppendData(dpSalt.Span);
        }

        hash.AppendData(BitConverter.GetBytes(
            keybag.DoubleProtectionIterations ?? 0));

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// The id is always 64 hex characters, so appending the password without a separator cannot let
    /// two different id and password pairs form the same input.
    /// </summary>
    private byte[] Verifier(string id, ReadOnlySpan<byte> passwordUtf8)
    {
        using var hash = IncrementalHash.CreateHMAC(
            HashAlgorithmName.SHA256,
            _pepper);

        hash.AppendData(Encoding.ASCII.GetBytes(id));
        hash.AppendData(passwordUtf8);
        return hash.GetHashAndReset();
    }

    private void Remember(string id, byte[] verifier, byte[] protectedKey)
    {
        using (_gate.EnterScope())
        {
            _entries[id] = new Entry(verifier, protectedKey);
            Touch(id);

            // Remember is the only place that adds ids, so the list exceeds MaxEntries by at most
            // one; the tail is the least recently touched id and leaves both collections.
            while (_recency.Count > MaxEntries)
            {
                var oldest = _recency.Last;
                if (oldest is null)
                {
                    break;
                }

                _entries.Remove(oldest.Value);
                _recency.RemoveLast();
            }
        }
    }

    private void Forget(string id)
    {
        using (_gate.EnterScope())
        {
            _entries.Remove(id);
            _recency.Remove(id);
        }
    }

    /// <summary>
    /// Moves id to the front; the caller must already hold _gate, and Remove scans at most nine
    /// ids.
    /// </summary>
    private void Touch(string id)
    {
        _recency.Remove(id);
        _recency.AddFirst(id);
    }

    private sealed record Entry(
        byte[] Verifier,
        byte[] ProtectedKey);
}
