/*
 * Defines a password store keyed by fingerprint that can save, fetch and remove a password, and
 * reports whether it is supported.
 */
namespace Valdetec.Core.Secrets;

public interface IPasswordStore
{
    bool IsSupported { get; }
    string UnsupportedReason { get; }
    /// <summary>
    /// The returned bool reports whether the store accepted the password.
    /// </summary>
    Task<bool> TryStoreAsync(string fingerprint, string password, CancellationToken cancellationToken);
    Task<string?> TryGetAsync(string fingerprint, CancellationToken cancellationToken);
    Task RemoveAsync(string fingerprint, CancellationToken cancellationToken);
}
