using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One "open this backup" result: the <see cref="BackupSession"/> plus the remembered-password
/// state the window reports on.
/// </summary>
/// <param name="Session">The opened session.</param>
/// <param name="PasswordRemembered">A password was recognized (or typed) and can say "remembered".</param>
/// <param name="PasswordJustSaved">This unlock wrote to the remembered database for the first time.</param>
/// <param name="RememberedKey">The catalog key that change applies to.</param>
public sealed record UnlockOutcome(
    BackupSession Session,
    bool PasswordRemembered,
    bool PasswordJustSaved = false,
    string? RememberedKey = null);
