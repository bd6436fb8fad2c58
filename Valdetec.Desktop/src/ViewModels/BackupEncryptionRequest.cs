/*
 * Holds the result of a successful encryption setup (the change kind, the current and new
 * passwords as char arrays, and two flags). Dispose overwrites both arrays with zeros, so callers
 * should dispose it once the passwords have been used.
 */
using Valdetec.Core.Devices;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// What the setup ceremony handed back when it succeeded. Disposing it clears the passwords it holds.
/// </summary>
public sealed class BackupEncryptionRequest : IDisposable
{
    public BackupEncryptionRequest(
        BackupPasswordChangeKind kind,
        char[]? currentPassword,
        bool useRemembered,
        char[] newPassword,
        bool remember)
    {
        Kind = kind;
        CurrentPassword = currentPassword;
        UseRemembered = useRemembered;
        NewPassword = newPassword;
        Remember = remember;
    }

    public BackupPasswordChangeKind Kind { get; }

    public char[]? CurrentPassword { get; }

    public bool UseRemembered { get; }

    public char[] NewPassword { get; }

    public bool Remember { get; }

    public void Dispose()
    {
        // CurrentPassword may be null, so it is cleared only when present; Array.Clear sets each
        // char to '\0'.
        if (CurrentPassword is not null)
        {
            Array.Clear(CurrentPassword);
        }

        if (NewPassword is not null)
        {
            Array.Clear(NewPassword);
        }
    }
}
