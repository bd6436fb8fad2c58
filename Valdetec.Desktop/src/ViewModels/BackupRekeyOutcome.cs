/*
 * Immutable record of two password flags plus a remembered key string.
 */
namespace Valdetec.Desktop.ViewModels;

public sealed record BackupRekeyOutcome(
    bool PasswordChanged,
    bool PasswordPutBack,
    string RememberedKey);
