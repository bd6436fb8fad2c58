using Valdetec.Core.Secrets;

namespace Valdetec.Infrastructure.Secrets;

/// <summary>
/// Stands in where this platform cannot scope a secret to the current user, so startup never throws.
/// </summary>
/// <remarks>
/// Refusing a password to remember is a safe answer; falling back to storing plaintext would not be.
/// </remarks>
public sealed class UnsupportedPasswordStore : IPasswordStore
{
    public bool IsSupported => false;

    public string? UnsupportedReason => "Remembering passwords is not supported on this platform yet.";

    /// <summary>
    /// Callers see every store refused and every lookup empty, which looks the same to them as a
    /// password that was never remembered.
    /// </summary>
    public Task<bool> TryStoreAsync(string fingerprint, string password, CancellationToken cancellationToken) => Task.FromResult(false);

    public Task<string?> TryGetAsync(string fingerprint, CancellationToken cancellationToken) => Task.FromResult<string?>(null);

    public Task RemoveAsync(string fingerprint, CancellationToken cancellationToken) => Task.CompletedTask;
}
