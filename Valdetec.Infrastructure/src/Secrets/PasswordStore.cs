using Valdetec.Core.Secrets;
using Valdetec.Infrastructure.Crypto;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Infrastructure.Secrets;

/// <summary>
/// Picks the password store for the machine the app is running on.
/// </summary>
public static class PasswordStore
{
    /// <summary>
    /// When AppDataPaths.IsPortableCopy is set, entries that fail to decrypt are kept rather than
    /// deleted.
    /// </summary>
    public static IPasswordStore Create(AppDataPaths? paths = null, UnlockKeyCache? unlockKeys = null) =>
        OperatingSystem.IsWindows()
            ? new DpapiPasswordStore(paths, unlockKeys, keepUnreadable: AppDataPaths.IsPortableCopy)
            : new UnsupportedPasswordStore();
}
