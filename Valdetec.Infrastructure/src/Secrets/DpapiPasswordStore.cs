using System.Text;
using Valdetec.Core.Secrets;
using Valdetec.Infrastructure.Crypto;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Infrastructure.Secrets;

/// <summary>
/// Remembers backup passwords in the local profile, scoped to the signed-in Windows user via DPAPI.
/// </summary>
/// <remarks>
/// One small file per entry. That keeps writes independent and lets a corrupted entry fail on its own,
/// which matters more than squeezing a few bytes out of a small settings file. The scope is
/// <c>CurrentUser</c> and deliberately not "machine": a password remembered for one account must not be
/// readable by every other account on the machine.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiPasswordStore : IPasswordStore
{
    private const string Extension = ".dpapi";
    private readonly AppDataPaths _paths;
    private readonly UnlockKeyCache? _unlockKeys;
    private readonly bool _keepUnreadable;

    /// <summary>
    /// keepUnreadable stops TryGetAsync from deleting entries it cannot decrypt.
    /// </summary>
    public DpapiPasswordStore(AppDataPaths? paths = null, UnlockKeyCache? unlockKeys = null, bool keepUnreadable = false)
    {
        _paths = paths ?? AppDataPaths.Default;
        _unlockKeys = unlockKeys;
        _keepUnreadable = keepUnreadable;
    }

    public bool IsSupported => OperatingSystem.IsWindows();

    public string? UnsupportedReason => IsSupported ? null : "Remembering passwords needs Windows Data Protection, which is not available on this system.";

    public Task<bool> TryStoreAsync(string fingerprint, string password, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        ArgumentException.ThrowIfNullOrEmpty(password);
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsSupported)
        {
            return Task.FromResult(false);
        }

        // This UTF-8 copy is zeroed in the finally whether protection succeeds or fails.
        var plaintext = Encoding.UTF8.GetBytes(password);
        try
        {
            // The fingerprint-derived entropy binds each ciphertext to its fingerprint, so a file
            // copied under another fingerprint's name fails to decrypt.
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(plaintext, Entropy(fingerprint), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(_paths.Secrets);
            File.WriteAllBytes(PathFor(fingerprint), protectedBytes);
            // Runs only after the file is written, so a failed write never leaves an unlock key
            // without a stored password.
            _unlockKeys?.Persist(fingerprint, plaintext);
            return Task.FromResult(true);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return Task.FromResult(false);
        }
        catch (IOException)
        {
            return Task.FromResult(false);
        }
        catch (UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    public Task<string?> TryGetAsync(string fingerprint, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsSupported)
        {
            return Task.FromResult<string?>(null);
        }

        // The current file name wins. The legacy name is tried only when the current file is
        // absent.
        var path = PathFor(fingerprint);
        if (!File.Exists(path))
        {
            var legacy = LegacyPathFor(fingerprint);
            if (legacy is null || !File.Exists(legacy))
            {
                return Task.FromResult<string?>(null);
            }

            path = legacy;
        }

        byte[]? plaintext = null;
        try
        {
            var protectedBytes = File.ReadAllBytes(path);
            // Legacy files are decrypted with the same entropy as current ones.
            plaintext = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, Entropy(fingerprint), System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Task.FromResult<string?>(Encoding.UTF8.GetString(plaintext));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Most likely the Windows user has changed, so the key is gone. Drop the stale entry rather than
            // keeping an unreadable file around forever, unless this store was told to keep unreadable entries.
            if (!_keepUnreadable)
            {
                // The file and any unlock key held under the same fingerprint are forgotten together.
                TryDelete(path);
                _unlockKeys?.ForgetPersisted(fingerprint);
            }
            return Task.FromResult<string?>(null);
        }
        catch (IOException)
        {
            // A read failure leaves the file in place. Only a failed decrypt removes it.
            return Task.FromResult<string?>(null);
        }
        finally
        {
            if (plaintext is not null)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }

    public Task RemoveAsync(string fingerprint, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        cancellationToken.ThrowIfCancellationRequested();

        TryDelete(PathFor(fingerprint));
        // An older build may still hold this fingerprint's password under the legacy file name, so
        // forgetting it removes the old entry as well.
        var legacy = LegacyPathFor(fingerprint);
        if (legacy is not null)
        {
            TryDelete(legacy);
        }
        _unlockKeys?.ForgetPersisted(fingerprint);
        return Task.CompletedTask;
    }

    public override string ToString() => "DpapiPasswordStore";

    /// <summary>
    /// The file name is the first 32 hex digits of the key's SHA-256. Every name is "k-" plus 32
    /// characters plus ".dpapi", 40 in all, whatever characters the key holds.
    /// </summary>
    private string PathFor(string key) =>
        Path.Combine(_paths.Secrets, "k-" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32) + Extension);

    /// <summary>Where an older build kept a remembered password for <paramref name="key"/>.</summary>
    /// <remarks>
    /// A password file is written where <see cref="PathFor"/> points; only an old build's file sits under the
    /// shortened fingerprint itself, and only for a 64-character lowercase hex key, so that is all this needs to
    /// find.
    /// </remarks>
    private string? LegacyPathFor(string key)
    {
        // Only a 64-character lowercase hex key can have a legacy file. Any other key returns null
        // and is looked up under PathFor alone.
        if (key.Length != 64 || !key.All(char.IsAsciiHexDigitLower))
        {
            return null;
        }

        return Path.Combine(_paths.Secrets, Fingerprint.Shorten(key) + Extension);
    }

    /// <summary>
    /// Changing this text makes every existing entry fail to decrypt. Without keepUnreadable, such
    /// entries are then deleted on first read.
    /// </summary>
    private static byte[]? Entropy(string fingerprint) =>
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("Dockside.PasswordStore.v1:" + fingerprint));

    private static void TryDelete(string path)
    {
        try
        {
            // File.Delete does nothing for a missing file, so removing an entry that was never
            // stored is not an error.
            File.Delete(path);
        }
        catch (IOException)
        {
            // Best effort: the entry is encrypted and unreadable to anyone but this user already.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
