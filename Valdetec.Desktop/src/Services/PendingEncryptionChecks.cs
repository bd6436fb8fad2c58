using System.Security.Cryptography;
using System.Text;
using Valdetec.Core.Devices;

namespace Valdetec.Desktop.Services;

/// <summary>
/// A backup password change that is still waiting to be confirmed by the next backup
/// report: what kind of change it was, which encryption setting it carried, and the
/// password it was handed, sealed for the current user.
/// </summary>
public sealed class PendingEncryptionCheck
{
    /// <summary>
    /// The password is only ever held sealed with DPAPI for the current user; ProtectedData works
    /// only on Windows.
    /// </summary>
    private readonly byte[]? _sealedPassword;
    private readonly byte[]? _entropy;

    public PendingEncryptionCheck(
        BackupPasswordChangeKind kind, bool expectEncrypted, byte[]? sealedPassword, byte[]? entropy)
    {
        _sealedPassword = sealedPassword;
        _entropy = entropy;
        Kind = kind;
        ExpectEncrypted = expectEncrypted;
    }

    /// <summary>What kind of password change the request was.</summary>
    public BackupPasswordChangeKind Kind { get; }

    /// <summary>The encryption setting the request carried into the backup.</summary>
    public bool ExpectEncrypted { get; }

    public bool HasPassword => _sealedPassword is not null;

    /// <summary>The password this request carried; never written to disk.</summary>
    public string? RevealPassword()
    {
        if (_sealedPassword is null)
        {
            return null;
        }
        // Unsealing needs the same entropy the password was sealed with. The decoded bytes are
        // zeroed, but the returned string stays in memory until it is collected.
        var plain = ProtectedData.Unprotect(_sealedPassword, _entropy!, DataProtectionScope.CurrentUser);
        try
        {
            return Encoding.UTF8.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}

/// <summary>
/// The pending password checks, one per device.
/// </summary>
public sealed class PendingEncryptionChecks
{
    /// <summary>
    /// Keys ignore case, matching UDIDs. A later Expect for the same device replaces the earlier
    /// check.
    /// </summary>
    private readonly Dictionary<string, PendingEncryptionCheck> _entries =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    /// <summary>
    /// Records what a request of this shape is expected to lead to, together with the
    /// password it was handed, or none when it was handed none.
    /// </summary>
    public void Expect(
        string udid, BackupPasswordChangeKind kind, bool expectEncrypted, ReadOnlySpan<char> password)
    {
        ArgumentException.ThrowIfNullOrEmpty(udid);
        // Each request gets 32 fresh random bytes, made even when there is no password to seal.
        var entropy = RandomNumberGenerator.GetBytes(32);
        byte[]? sealedPassword = null;
        // An empty password is stored as none, so HasPassword is false.
        if (!password.IsEmpty)
        {
            var bytes = new byte[Encoding.UTF8.GetByteCount(password)];
            try
            {
                Encoding.UTF8.GetBytes(password, bytes);
                sealedPassword = ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser);
            }
            finally
            {
                // The plain bytes are zeroed even when Protect throws.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        // Sealing happens outside the lock; only the dictionary update is guarded.
        lock (_gate)
        {
            _entries[udid] = new PendingEncryptionCheck(kind, expectEncrypted, sealedPassword, entropy);
        }
    }

    public bool Has(string udid)
    {
        lock (_gate)
        {
            return _entries.ContainsKey(udid);
        }
    }

    /// <summary>Clears the device's pending check and returns it, or <c>null</c> when there is none.</summary>
    public PendingEncryptionCheck? Take(string udid)
    {
        lock (_gate)
        {
            // Take removes the entry, so each pending check is handed out only once.
            return _entries.Remove(udid, out var check) ? check : null;
        }
    }

    public void Forget(string udid)
    {
        lock (_gate)
        {
            _entries.Remove(udid);
        }
    }
}
