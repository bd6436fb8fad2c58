namespace Valdetec.Desktop.ViewModels;

using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Backups;

/// <summary>
/// Not a view model of anything on screen: an object the shell creates when the session starts. It
/// holds the command that opens the change-backup-password dialog for the backup the open session is
/// looking at, so the command exists before that dialog's own view model is built.
/// </summary>
public sealed partial class BackupRekeyLauncherViewModel : ViewModelBase
{
    /// <summary>The title the operation is announced under while the password is being changed.</summary>
    public const string OperationTitle = "Changing backup password";

    /// <summary>The folder under the data folder the kept originals go into.</summary>
    public const string KeptFolderName = "password-changes";

    private readonly BackupRekeyShellServices _shell;
    private readonly BackupPasswordChanger _changer;

    /// <param name="shell">The shell's services: settings, the operations tracker, the dialogs, the passwords and the open session.</param>
    /// <param name="changer">What does the work; null creates the default one.</param>
    public BackupRekeyLauncherViewModel(BackupRekeyShellServices shell, BackupPasswordChanger? changer = null)
    {
        ArgumentNullException.ThrowIfNull(shell);

        _shell = shell;
        _changer = changer ?? new();
    }

    /// <summary>
    /// Where the kept original of a changed backup's files goes.
    /// </summary>
    internal string KeepOriginalsIn => Path.Combine(DeviceOperationLock.DataFolderOf(_shell.Settings), KeptFolderName);

    /// <summary>
    /// Opens the change-backup-password dialog for the backup the open session is looking at. If the
    /// user runs it and a password is changed, the overview is told about the new password at once.
    /// Does nothing when nothing is open or the open backup is not encrypted.
    /// </summary>
    [RelayCommand]
    private async Task ChangeOpenBackupPasswordAsync()
    {
        BackupSessionViewModel? session = _shell.OpenSession();

        // Only an encrypted backup has a password to change, so any other backup ends the command
        // without a word.
        if (session is null || !session.Descriptor.IsEncrypted)
        {
            return;
        }

        // Descriptor and overview are read once, before the dialog opens, so the hold and the
        // report afterwards concern the backup that was open when the command ran.
        BackupDescriptor descriptor = session.Descriptor;
        OverviewViewModel overview = session.Overview;
        // The hold is handed over as a callback, so the locks are taken only when the dialog calls
        // it, not while the dialog is merely open.
        BackupRekeyDialogViewModel dialog = new(descriptor, _changer, _shell.Passwords, KeepOriginalsIn, overview.RememberedPasswordKey, () => Hold(descriptor));
        await dialog.LoadAsync().ConfigureAwait(true);
        await _shell.Dialogs.ShowAsync(dialog).ConfigureAwait(true);

        BackupRekeyOutcome? outcome = dialog.Outcome;

        // No outcome means nothing is reported to the overview.
        if (outcome is null)
        {
            return;
        }

        overview.PasswordChanged(
            outcome.RememberedKey is string remembered ? new PasswordMemory(_shell.Passwords, remembered) : null,
            outcome.PasswordPutBack ? "Encrypted — the earlier password was put back" : "Encrypted — password changed (your new password is not stored)");
    }

    /// <summary>
    /// Takes the locks the backup being changed needs: the operation on the device in the tracker, which
    /// is not stoppable, and the device's lock on disk, which keeps a scheduled backup from running
    /// alongside. Nothing is held when the backup's udid is unknown. When either lock is already held,
    /// nothing is held and the reason is returned. When the device lock cannot be taken because of an
    /// I/O or access error, that is logged and the change goes ahead without it.
    /// </summary>
    private BackupRekeyHold Hold(BackupDescriptor descriptor)
    {
        string udid = descriptor.Device.Udid;

        if (string.IsNullOrEmpty(udid))
        {
            return new BackupRekeyHold(null, null);
        }

        string label = descriptor.Device.DisplayLabel;

        // The tracker key is the device list's spelling of the udid when a listed device matches
        // ignoring case, else the backup's own. For example, backup "abc1" and listed "ABC1" give
        // "ABC1".
        string key = _shell.Devices()?.Devices.FirstOrDefault(device => string.Equals(device.Udid, udid, StringComparison.OrdinalIgnoreCase))?.Udid ?? udid;

        OperationHandle? handle = _shell.Operations.TryStart(key, OperationTitle, label);

        if (handle is null)
        {
            return new BackupRekeyHold(null, label + " is being backed up or restored right now, so nothing was changed. Try again when that has finished.");
        }

        // This is set before the disk lock is tried, so the change is never offered as stoppable.
        handle.IsStoppable = false;

        DeviceOperationLock? deviceLock = null;

        try
        {
            deviceLock = DeviceOperationLock.TryAcquire(DeviceOperationLock.DataFolderOf(_shell.Settings), udid);

            if (deviceLock is null)
            {
                // No lease owns the handle on this path, so the tracker operation has to be ended
                // here.
                handle.Dispose();
                return new BackupRekeyHold(null, "A scheduled backup of " + label + " is running in the background, so nothing was changed. Try again when it has finished.");
            }
        }
#pragma warning disable CA1031
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // deviceLock stays null, so the lease ends only the tracker operation.
            Serilog.Log.Warning(ex, "The device lock could not be taken; the backup password change goes ahead without it.");
        }
#pragma warning restore CA1031

        return new BackupRekeyHold(new Lease(handle, deviceLock), null);
    }

    /// <summary>Releases the device's lock before the operation is ended.</summary>
    private sealed class Lease : IDisposable
    {
        private readonly OperationHandle _handle;
        private readonly DeviceOperationLock? _deviceLock;

        public Lease(OperationHandle handle, DeviceOperationLock? deviceLock)
        {
            _handle = handle;
            _deviceLock = deviceLock;
        }

        public void Dispose()
        {
            // The disk lock goes first, so the tracker never shows the device as free while its
            // lock is still held.
            _deviceLock?.Dispose();
            _handle.Dispose();
        }
    }
}
