namespace Valdetec.Desktop.ViewModels;

using Valdetec.Core.Secrets;
using Valdetec.Desktop.Services;

/// <summary>
/// The part of the shell the change-backup-password command is built from: settings, the tracker, the
/// dialogs, the passwords, and the two pieces that are asked for rather than handed.
/// </summary>
/// <param name="Settings">For the folder the kept originals go into, and through it the device lock's.</param>
/// <param name="Operations">Announces the change and holds the in-use check against it.</param>
/// <param name="Dialogs">Shows the dialog.</param>
/// <param name="Passwords">Where the remembered password, if there is one, is stored and where a new one is remembered.</param>
/// <param name="OpenSession">The session of the backup the command is about, or null when none is open.</param>
/// <param name="Devices">What the in-use check uses to turn the backup's serial number into the device it belongs to.</param>
public sealed record BackupRekeyShellServices(
    SettingsStore Settings,
    IOperationTracker Operations,
    IDialogHost Dialogs,
    IPasswordStore Passwords,
    Func<BackupSessionViewModel?> OpenSession,
    Func<DevicesViewModel?> Devices);
