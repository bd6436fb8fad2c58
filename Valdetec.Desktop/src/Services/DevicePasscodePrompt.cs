/*
 * Treats a backup as prompting for a passcode only in the Waiting phase with the snapshot state
 * matching "PasscodeRequired" exactly and case-sensitively.
 */
using System;
using Valdetec.Core.Devices;

namespace Valdetec.Desktop.Services;

internal static class DevicePasscodePrompt
{
    public const string SnapshotState = "PasscodeRequired";

    public static bool IsShowing(DeviceBackupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        return progress.Phase == BackupPhase.Waiting
            && string.Equals(
                progress.SnapshotState,
                SnapshotState,
                StringComparison.Ordinal);
    }
}
