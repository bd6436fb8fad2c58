using Valdetec.Core.Backups;

namespace Valdetec.Desktop.ViewModels;

/// <summary>The sentences the unlock dialog gives for a password that was refused.</summary>
internal static class ReasonFor
{
    /// <summary>Why a typed password did not open the backup, and which password it wants.</summary>
    public static Refusal PasswordMismatch(BackupDescriptor backup) => new(
        $"That password doesn't open this backup of {backup.Device.DisplayLabel}. It needs the backup password " +
        "chosen when encryption was turned on for this iPhone's backups, which is not the iPhone's passcode " +
        "or the Apple Account password.");

    internal sealed record Refusal(string Reason);
}
