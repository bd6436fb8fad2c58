/*
 * Drives the backup encryption card of one iPhone: it derives what the card shows from the device
 * view model and the settings, and runs the turn-on, change-password and turn-off operations. Each
 * operation goes from RunAsync, which opens the dialog, to ApplyAsync, which claims the device
 * through the operation service and a file lock, sends the change over a fresh connection, reads
 * the result back and hands the report to ConcludeAsync. ConcludeAsync writes the page message and
 * toast and records what the next backup is checked against. Device property changes and the
 * IsWorking flag both funnel into RaiseAll, which re-raises every derived property and command
 * state. The remembered password sits under a per-device key in the password store; it is read
 * once when the card is first offered, and again on each Refresh.
 */
using System.ComponentModel;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Devices;
using Valdetec.Desktop.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The encryption part of a device page: the state card, the three buttons that may change it and
/// the remembered backup password of this iPhone.
/// </summary>
public sealed partial class BackupEncryptionViewModel : ViewModelBase
{
    private readonly DeviceViewModel _device;
    private readonly BackupEncryptionServices _services;
    private readonly ILogger _logger;

    public BackupEncryptionViewModel(DeviceViewModel device, BackupEncryptionServices services)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(services);

        _device = device;
        _services = services;
        // Lets the rest of the class log without null checks when the services carry no logger.
        _logger = services.Logger ?? NullLogger.Instance;
        // Subscribing here is what keeps the card in step with the device; OnDeviceChanged filters
        // for the properties that matter.
        _device.PropertyChanged += OnDeviceChanged;
    }

    /// <summary>
    /// True while device changes are switched off in the settings, whatever the phone reports.
    /// </summary>
    public bool IsWaitingForSwitch => !DeviceChangeFeatures.IsEnabled(_services.Settings);

    /// <summary>
    /// The card is offered once device changes are switched on and the iPhone has said whether it
    /// encrypts its backups; until then the page shows the switch hint instead.
    /// </summary>
    public bool IsOffered => !IsWaitingForSwitch && _device.WillEncrypt is not null;

    /// <summary>
    /// WillEncrypt is a nullable bool, so IsOn and IsOff are both false while the phone has not
    /// answered yet.
    /// </summary>
    public bool IsOn => _device.WillEncrypt is true;

    public bool IsOff => _device.WillEncrypt is false;

    public string StateLabel => IsOn ? "On" : "Off";

    public string StateText => IsOn
        ? Name + " encrypts every backup with its backup password. That is what lets a backup include"
            + " saved passwords, Health data and Wi-Fi settings."
        : "Backups of " + Name + " are not encrypted, so iOS leaves out saved passwords, Health data"
            + " and Wi-Fi settings. Turning encryption on includes them and protects every later backup"
            + " with a password you choose.";

    /// <summary>Why a change has to wait while there is one to wait for, otherwise null.</summary>
    public string? BusyNote => _device.State is DeviceUiState.BackingUp or DeviceUiState.Restoring
        ? "Encryption can be changed once the backup has finished — a phone must not change its keys"
            + " in the middle of one."
        : null;

    /// <summary>True while one of the three operations is running, so another cannot start beside it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChange))]
    public partial bool IsWorking { get; set; }

    /// <summary>Plain words for the wait — entering the passcode on the iPhone is the slow part.</summary>
    [ObservableProperty]
    public partial string? WorkingText { get; set; }

    /// <summary>What the last operation ended as, on this page and in the bell too.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOutcome))]
    public partial string? Outcome { get; set; }

    /// <summary>
    /// Chooses how the page colours Outcome; only Finish and the cancel path set it.
    /// </summary>
    [ObservableProperty]
    public partial bool OutcomeIsGood { get; set; }

    public bool HasOutcome => Outcome is not null;

    /// <summary>
    /// Only true when the last operation was a confirmed change, so offering a backup only ever
    /// follows a success and never a failure.
    /// </summary>
    [ObservableProperty]
    public partial bool OffersBackupNow { get; set; }

    /// <summary>What the password check found, once a backup after an operation has been read.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVerification))]
    public partial string? Verification { get; set; }

    /// <summary>
    /// Set together with Verification by ReportVerification.
    /// </summary>
    [ObservableProperty]
    public partial bool VerificationIsGood { get; set; }

    public bool HasVerification => Verification is not null;

    /// <summary>Whether this PC remembers a backup password for this iPhone.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RememberedText))]
    public partial bool IsRemembered { get; set; }

    /// <summary>
    /// Null rather than an empty string when nothing is remembered, so the page can hide the line.
    /// </summary>
    public string? RememberedText => IsRemembered
        ? "A backup password for " + Name + " is remembered on this PC, encrypted with your Windows"
            + " sign-in. Valdetec uses it to open this iPhone's backups and to check new ones."
        : null;

    /// <summary>
    /// Requires the Ready state, so a backup, a restore or any other state disables all three
    /// change buttons together.
    /// </summary>
    public bool CanChange => IsOffered && !IsWorking && _device.State == DeviceUiState.Ready;

    /// <summary>
    /// Turning on is offered only while the phone reports encryption off.
    /// </summary>
    private bool CanTurnOn => CanChange && IsOff;

    /// <summary>
    /// ChangePassword and TurnOff share this guard: both need encryption to be on.
    /// </summary>
    private bool CanChangeExisting => CanChange && IsOn;

    private string Name => _device.Name;

    /// <summary>
    /// One store entry per device, derived from its Udid, so each iPhone remembers its own
    /// password.
    /// </summary>
    private string Key => DeviceBackupPasswordKey.For(_device.Udid);

    /// <summary>
    /// Setting IsWorking re-raises every derived property, which also disables the three commands
    /// while an operation runs.
    /// </summary>
    partial void OnIsWorkingChanged(bool value) => RaiseAll();

    [RelayCommand(CanExecute = nameof(CanTurnOn))]
    private Task TurnOnAsync() => RunAsync(BackupPasswordChangeKind.TurnOn);

    [RelayCommand(CanExecute = nameof(CanChangeExisting))]
    private Task ChangePasswordAsync() => RunAsync(BackupPasswordChangeKind.ChangePassword);

    [RelayCommand(CanExecute = nameof(CanChangeExisting))]
    private Task TurnOffAsync() => RunAsync(BackupPasswordChangeKind.TurnOff);

    /// <summary>Forgets the remembered password — reversible: type it again the next time.</summary>
    [RelayCommand]
    private async Task ForgetAsync()
    {
        // The flag and the toast follow only after the store has finished removing the entry.
        await _services.Passwords.RemoveAsync(Key, CancellationToken.None).ConfigureAwait(true);
        IsRemembered = false;
        _services.Toast.Invoke("The password remembered for " + Name + " was forgotten on this PC.", true);
    }

    /// <summary>
    /// Makes the backup a successful change offers, under the new encryption and the new password.
    /// </summary>
    [RelayCommand]
    private async Task BackUpNowAsync()
    {
        // The offer is cleared first, so the button goes away even when the device's backup
        // command cannot start now.
        OffersBackupNow = false;
        if (_device.BackUpCommand.CanExecute(null))
        {
            await _device.BackUpCommand.ExecuteAsync(null).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Refreshes the card and reads again whether a password is remembered for this iPhone.
    /// </summary>
    internal void Refresh()
    {
        // Re-raises the card before the store lookup, so the state shows at once and the
        // remembered line follows when the read completes.
        RaiseAll();
        if (IsOffered)
        {
            // Marks the read as done so that OnDeviceChanged does not start a second lookup.
            _rememberedRead = true;
            // Deliberately not awaited: the card refresh must not wait on the password store.
            _ = RefreshRememberedAsync();
        }
    }

    /// <summary>
    /// Set once the remembered password has been looked up for this device, so that device property
    /// changes trigger the lookup only the first time the card becomes offered.
    /// </summary>
    bool _rememberedRead;

    private async Task RefreshRememberedAsync()
    {
        // ConfigureAwait(true) resumes on the UI context, so IsRemembered is raised there.
        var remembered = await HasRememberedAsync().ConfigureAwait(true);
        IsRemembered = remembered;
        _rememberedRead = true;
    }

    private async Task<bool> HasRememberedAsync()
    {
        // When the store is unsupported the short-circuit skips the lookup and the answer is
        // false.
        var supported = _services.Passwords.IsSupported;
        return supported
            && await _services.Passwords.TryGetAsync(Key, CancellationToken.None).ConfigureAwait(true)
               is not null;
    }

    /// <summary>
    /// Asks for one operation in its dialog and, unless the dialog is cancelled, applies it.
    /// </summary>
    internal async Task<bool> RunAsync(BackupPasswordChangeKind kind)
    {
        // Guards callers outside the commands too: nothing starts while the card is hidden or
        // another operation is running.
        if (!IsOffered || IsWorking)
        {
            return false;
        }

        // For TurnOn the store is not queried and the dialog is told false, since a phone that
        // does not yet encrypt has no current password to offer.
        var remembered = kind != BackupPasswordChangeKind.TurnOn && await HasRememberedAsync().ConfigureAwait(true);
        var dialog = new BackupEncryptionDialogViewModel(
            kind, Name, remembered, _services.Passwords.IsSupported, _services.Passwords.UnsupportedReason);
        // The request is disposed when RunAsync returns, after ApplyAsync has finished with it.
        using var request = await _services.Dialogs.ShowAsync<BackupEncryptionRequest>(dialog)
            .ConfigureAwait(true);
        // A null request ends the run with false and nothing applied; otherwise the result is
        // whether the change was confirmed.
        return request is not null && await ApplyAsync(request).ConfigureAwait(true);
    }

    /// <summary>
    /// Carries out a request from the dialog: claims the device like a backup does, sends the change,
    /// then reads back what the phone says.
    /// </summary>
    internal async Task<bool> ApplyAsync(BackupEncryptionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Claims the device in the operation service first; a null handle means another operation
        // already holds this Udid.
        var kind = request.Kind;
        var handle = _services.Operations.TryStart(_device.Udid, OperationTitle(kind), Name);
        if (handle is null)
        {
            _services.Toast.Invoke(
                Name + " is busy — encryption can be changed once the current backup has finished.", false);
            return false;
        }

        // The lock is released when the method returns, after the finally block below has run; a
        // null lock without backupRunning lets the change go ahead unlocked.
        using var deviceLock = TryTakeDeviceLock(out var backupRunning);
        if (backupRunning)
        {
            // The handle was already claimed above, so it is released here before the early
            // return.
            handle.Dispose();
            _services.Toast.Invoke(
                "A scheduled backup of " + Name + " is running in the background — encryption can be"
                    + " changed once it has finished.", false);
            return false;
        }

        // Page state is touched only after both claims succeed, so a refused start leaves the
        // previous outcome and verification on screen.
        IsWorking = true;
        Outcome = null;
        Verification = null;
        OffersBackupNow = false;

        // Holds a char copy of the stored password so the finally block can wipe it whatever way
        // the operation ends.
        char[]? remembered = null;
        // Starts as the typed password; replaced below by the stored one when the dialog chose the
        // remembered password.
        ReadOnlyMemory<char> current = request.CurrentPassword;
        try
        {
            if (request.UseRemembered)
            {
                var stored = await _services.Passwords.TryGetAsync(Key, CancellationToken.None)
                    .ConfigureAwait(true);
                // A missing stored value stops the operation before any connection, so no empty
                // password is ever sent to the phone.
                if (stored is null)
                {
                    Finish(handle, "The password remembered for " + Name
                        + " could not be read on this PC, so nothing was sent. Type the current"
                        + " password instead.", false);
                    return false;
                }

                remembered = stored.ToCharArray();
                current = remembered;
            }

            handle.EnterPhase("Connecting to " + Name);
            // The connection is disposed at the end of the try block, before the read-back in
            // ReadAgainAsync opens its own.
            await using var connection = await _services.Connector
                .ConnectAsync(_device.Serial, handle.CancellationToken).ConfigureAwait(true);

            // An untrusted pairing cannot carry the change, so the operation ends here with
            // nothing sent.
            if (!connection.IsTrusted)
            {
                Finish(handle, Name
                    + " does not trust this PC any more, so nothing was sent. Unlock it, tap Trust, and"
                    + " try again.", false);
                return false;
            }

            WorkingText = Waiting(BackupPasswordChangeStage.Sending);
            handle.EnterPhase(WorkingText);
            // Progress<T> posts its callbacks to the context it was created on, which is the UI
            // here, so a report can arrive after the finally block has run; the IsWorking check
            // stops such a late report from putting a waiting text back.
            var progress = new Progress<BackupPasswordChangeProgress>(p =>
            {
                if (IsWorking)
                {
                    WorkingText = Waiting(p.Stage);
                    handle.EnterPhase(WorkingText);
                }
            });

            // Hands the change to the core library with the current password, the new one and the
            // operation's cancellation token; the report carries the outcome and what the phone
            // said afterwards.
            var report = await BackupPasswordChanges.RunAsync(
                connection, kind, current, request.NewPassword, progress, handle.CancellationToken)
                .ConfigureAwait(true);
            if (report.WillEncryptAfter is null)
            {
                // The phone could not be asked afterwards: ask again over a fresh connection.
                report = report with { WillEncryptAfter = await ReadAgainAsync().ConfigureAwait(true) };
            }

            // The device view model is updated only with a value the phone actually gave; an
            // unknown result leaves its shown state as it was.
            if (report.WillEncryptAfter is { } willEncrypt)
            {
                _device.ApplyEncryption(new BackupEncryptionState(willEncrypt));
            }

            LogChange(_logger, kind, report.Result.Outcome,
                report.Result.DeviceErrorCode, report.WillEncryptAfter);
            // ConcludeAsync sets the outcome, the toast and the pending check; the returned bool
            // only tells callers whether the phone confirmed.
            await ConcludeAsync(handle, request, report).ConfigureAwait(true);
            return report.IsConfirmed;
        }
        catch (OperationCanceledException)
        {
            // Reached when the operation's token is cancelled; the handle reports a cancellation,
            // not a failure.
            Outcome = "Stopped before anything was sent to the iPhone. Nothing changed.";
            OutcomeIsGood = false;
            handle.ReportCancelled(Outcome);
            return false;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // Connection-level failures are turned into a plain message; any other exception type
            // propagates, but the finally block still runs.
            Finish(handle, Name + " could not be reached, so nothing was sent. Unplug it, plug it"
                + " back in, unlock it, and try again.", false);
            return false;
        }
        finally
        {
            if (remembered is not null)
            {
                // Overwrites the copied password characters so they do not stay in memory after
                // the operation.
                Array.Clear(remembered);
            }

            IsWorking = false;
            WorkingText = null;
            // Runs after IsWorking is cleared so the command guards and the device card see the
            // final state.
            RaiseAll();
            handle.Dispose();
        }
    }

    /// <summary>
    /// Maps the stage reported through progress to the waiting text; any stage other than the two
    /// named ones, including Sending, gets the default text.
    /// </summary>
    private string Waiting(BackupPasswordChangeStage stage) => stage switch
    {
        BackupPasswordChangeStage.AwaitingPasscode => Name
            + " is asking for its passcode — enter it on the iPhone to confirm. Valdetec waits up"
            + " to five minutes.",
        BackupPasswordChangeStage.Verifying => "Reading back what " + Name + " now says",
        _ => "Waiting for " + Name + " to answer — if it asks for its passcode, enter it on the iPhone."
            + " This cannot be stopped once sent.",
    };

    /// <summary>
    /// The last resort when the phone left the cable mid-change: its own answer, read again over a
    /// fresh connection, or null when it cannot be read — in which case nothing is guessed.
    /// </summary>
    private async Task<bool?> ReadAgainAsync()
    {
        try
        {
            // Uses no cancellation token, so this read-back still runs when the operation's token
            // has been cancelled.
            await using var connection = await _services.Connector.ConnectAsync(_device.Serial, CancellationToken.None)
                .ConfigureAwait(true);
            // An untrusted connection gives null, so an unknown setting is reported as unknown
            // rather than guessed.
            return connection.IsTrusted
                ? await BackupPasswordChanges.TryReadAsync(connection).ConfigureAwait(true)
            : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            return null;
        }
    }

    private async Task ConcludeAsync(
        OperationHandle handle,
        BackupEncryptionRequest request,
        BackupPasswordChangeReport report)
    {
        var kind = report.Kind;
        // Appended only to the non-confirmed messages below; for example, a read-back of false
        // gives " <name> now reports: encryption off."
        var after = report.WillEncryptAfter is { } encrypts
            ? " " + Name + (encrypts ? " now reports: encryption on." : " now reports: encryption off.")
            : " " + Name + " could not be asked again, so its setting is not known — reconnect it and"
                + " this page reads it afresh.";

        // Whether the phone may have taken the change without it being confirmed.
        var mayHaveChanged = report.Result.Outcome switch
        {
            BackupPasswordChangeOutcome.ResultUnknown when report.WillEncryptAfter is null
                || kind == BackupPasswordChangeKind.ChangePassword => true,
            BackupPasswordChangeOutcome.Failed => report.WillEncryptAfter is null,
            _ => false,
        };

        // Any of these three cases registers the expectation, so the next backup's password check
        // can tell whether the change really happened.
        if (report.IsConfirmed || report.ChangedWithoutConfirmation || mayHaveChanged)
        {
            // The next backup is checked against what was asked for.
            _services.Pending.Expect(
                _device.Udid, kind, report.ExpectedWillEncrypt, request.NewPassword);
        }

        if (report.IsConfirmed)
        {
            // Storing or forgetting the password happens only after a confirmed change, so a
            // failed change never replaces what is remembered.
            var rememberNote = await RememberAsync(request).ConfigureAwait(true);
            // Compares the backup already in the destination folder with the expected encryption;
            // when they differ, the message warns that the next backup is a full one.
            var folderNote = ExistingBackupEncryption.StartsOver(
                _services.Settings.ResolvedBackupDestination, _device.Udid, report.ExpectedWillEncrypt)
                    ? kind == BackupPasswordChangeKind.TurnOff
                        ? " The next backup starts over as a full one, because the backup already in"
                            + " the folder is encrypted."
                        : " The next backup starts over as a full one, because the backup already in"
                            + " the folder is not encrypted."
                    : string.Empty;
            var done = kind switch
            {
                BackupPasswordChangeKind.TurnOn =>
                    "Encryption is on. " + Name + " accepted the password you set and, asked again"
                        + " afterwards, reports that it encrypts its backups." + rememberNote + folderNote
                        + " Valdetec checks that your password opens the next backup.",
                BackupPasswordChangeKind.ChangePassword =>
                    "The backup password is changed. " + Name + " accepted the new password and, asked"
                        + " again afterwards, reports that it still encrypts its backups." + rememberNote
                        + " Valdetec checks that the new password opens the next backup.",
                _ => "Encryption is off. " + Name + " accepted it and, asked again afterwards, reports"
                    + " that its next backups will not be encrypted." + folderNote
                    + " Backups already made keep their password.",
            };

            // A backup is offered only on this confirmed path, never after a failure.
            OffersBackupNow = true;
            Finish(handle, done, good: true);
            return;
        }

        // The phone's own reason is added only when it has text; for example, a null or empty
        // reason adds nothing.
        var detail = report.Result.Reason is { Length: > 0 } reason ? " " + reason : string.Empty;
        var message = report.Result.Outcome switch
        {
            BackupPasswordChangeOutcome.AlreadyThatWay => "Nothing was changed: " + Name
                + " already encrypts its backups.",
            BackupPasswordChangeOutcome.NotEncrypted => "Nothing was changed: " + Name
                + " does not encrypt its backups, so it has no backup password.",
            BackupPasswordChangeOutcome.CurrentPasswordRejected => (request.UseRemembered
                ? Name + " did not accept the password remembered on this PC, so nothing changed. It has a"
                    + " different backup password now — type the one it has."
                : Name + " did not accept the current password, so nothing changed. It is the password"
                    + " set when encryption was turned on — not the iPhone passcode or your Apple Account"
                    + " password.") + detail,
            BackupPasswordChangeOutcome.PasscodeNotEntered => Name
                + "'s passcode was not entered, so nothing changed. Try again and enter the passcode on"
                + " the iPhone when it asks." + detail,
            BackupPasswordChangeOutcome.ResultUnknown => report.ChangedWithoutConfirmation
                ? Name + " disconnected before it answered, but asked again it reports the change took"
                    + " effect — almost certainly with the password you typed. The next backup is checked"
                    + " against it."
                : report.WillEncryptAfter is not { } nowEncrypts
                    ? Name + " disconnected before it answered, so whether the change happened is not"
                        + " known. Valdetec did not try again; the next backup is checked."
                : kind == BackupPasswordChangeKind.ChangePassword
                    ? Name + " disconnected before it answered. It still encrypts its backups, but"
                        + " whether it took the new password is not known. Valdetec did not try again;"
                        + " the next backup is checked against the new password."
                : Name + " disconnected before it answered, and asked again it reports no change — so"
                    + " nothing changed. Valdetec did not try again.",
            BackupPasswordChangeOutcome.Failed when report.ContradictedByPhone =>
                Name + " accepted the request, but asked again it reports a different setting. Trust what"
                + " it reports: nothing else is assumed.",
            BackupPasswordChangeOutcome.Failed =>
                Name + " accepted the request, but could not be asked afterwards whether it took effect."
                + " The next backup is checked.",
            _ => kind == BackupPasswordChangeKind.TurnOn
                ? Name + " did not turn encryption on." + detail
                : Name + " did not make the change. If you entered its passcode, the current backup"
                    + " password was probably not the one it has." + detail,
        };

        // Only the two "nothing to change" outcomes count as good; every other non-confirmed
        // outcome is shown as a failure.
        var good = report.Result.Outcome is BackupPasswordChangeOutcome.AlreadyThatWay
            or BackupPasswordChangeOutcome.NotEncrypted;
        Finish(handle, message + after, good);
    }

    private async Task<string> RememberAsync(BackupEncryptionRequest request)
    {
        // TurnOff and a missing new password have nothing to store, so the message gets no note.
        if (request.Kind == BackupPasswordChangeKind.TurnOff || request.NewPassword is null)
        {
            return string.Empty;
        }

        if (request.Remember)
        {
            // Stores a string copy of the new password; the flag follows whether the store
            // succeeded.
            var stored = await _services.Passwords.TryStoreAsync(Key, new string(request.NewPassword), CancellationToken.None)
                .ConfigureAwait(true);
            IsRemembered = stored;
            return stored
                ? " It is remembered on this PC."
                : " It could not be remembered on this PC — keep it somewhere safe.";
        }

        // A stored password for this device is now out of date after a password change, so it is
        // removed rather than kept; after TurnOn without Remember nothing is touched.
        if (request.Kind == BackupPasswordChangeKind.ChangePassword && await HasRememberedAsync().ConfigureAwait(true))
        {
            await _services.Passwords.RemoveAsync(Key, CancellationToken.None).ConfigureAwait(true);
            IsRemembered = false;
            return " The password remembered on this PC no longer matched, so it was forgotten.";
        }

        return string.Empty;
    }

    /// <summary>Ends an operation: the page and the bell naming its own outcome.</summary>
    private void Finish(OperationHandle handle, string message, bool good)
    {
        // Outcome and OutcomeIsGood are set before the handle is completed, so the page message
        // and the bell carry the same text.
        Outcome = message;
        OutcomeIsGood = good;
        if (good)
        {
            handle.Complete(message);
        }
        else
        {
            handle.Fail(message);
        }

        // The toast takes only the first sentence: for "Encryption is on. <name> accepted…" the ".
        // " is found at index 16 and the headline is "Encryption is on." With no ". " found, or
        // one at index 0, the whole message is used.
        var sentence = message.IndexOf(". ", StringComparison.Ordinal);
        var headline = sentence > 0 ? message[..(sentence + 1)] : message;
        _services.Toast.Invoke(headline + " Details are on " + Name + "'s page.", good);
    }

    /// <summary>
    /// Shows what the password check of a later backup found; a failed check clears the outcome.
    /// </summary>
    internal void ReportVerification(string message, bool good)
    {
        // Setting a verification also withdraws the backup offer, since a backup has already been
        // read.
        Verification = message;
        VerificationIsGood = good;
        OffersBackupNow = false;
        if (!good)
        {
            // A failed check clears the earlier success message so it no longer stands beside a
            // contradicting verification.
            Outcome = null;
        }
    }

    /// <summary>
    /// Claims the iPhone for an operation without blocking. Null with <paramref name="busy"/> true
    /// when a scheduled backup owns it, and null with <paramref name="busy"/> false when the lock
    /// cannot be taken — the operation then goes ahead without it.
    /// </summary>
    private DeviceOperationLock? TryTakeDeviceLock(out bool busy)
    {
        // Cleared first so the exception path reports not busy, which lets the operation go ahead
        // without the lock.
        busy = false;
        try
        {
            var fileLock = DeviceOperationLock.TryAcquire(
                DeviceOperationLock.DataFolderOf(_services.Settings), _device.Udid);
            // A null lock from TryAcquire means another process holds it, which the caller treats
            // as a running scheduled backup.
            busy = fileLock is null;
            return fileLock;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logs through Serilog's static logger, not the injected ILogger.
            Serilog.Log.Warning(ex, "The device lock could not be taken; the encryption change goes ahead without it.");
            return null;
        }
    }

    /// <summary>True for the titles the encryption operations run under.</summary>
    internal static bool IsEncryptionChange(string title) => Enum.GetValues<BackupPasswordChangeKind>()
        .Any(kind => string.Equals(OperationTitle(kind), title, StringComparison.Ordinal));

    /// <summary>
    /// The titles are also what IsEncryptionChange compares against, so changing one here changes
    /// both.
    /// </summary>
    private static string OperationTitle(BackupPasswordChangeKind kind) => kind switch
    {
        BackupPasswordChangeKind.TurnOn => "Turning on backup encryption",
        BackupPasswordChangeKind.ChangePassword => "Changing the backup password",
        _ => "Turning off backup encryption",
    };

    /// <summary>
    /// Runs for every device property change; only the four names below lead to a refresh.
    /// </summary>
    private void OnDeviceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Any of these can change what the card shows or whether a change may start.
        if (e.PropertyName is nameof(DeviceViewModel.State) or nameof(DeviceViewModel.WillEncrypt)
            or nameof(DeviceViewModel.Device) or nameof(DeviceViewModel.Operation))
        {
            RaiseAll();
            // Starts the remembered-password lookup the first time the card becomes offered, for
            // example when the phone first reports WillEncrypt; later changes skip it until
            // Refresh is called.
            if (!_rememberedRead && IsOffered)
            {
                _rememberedRead = true;
                _ = RefreshRememberedAsync();
            }
        }
    }

    /// <summary>
    /// Raises every derived property by name, because none of them is stored and the binding cannot
    /// otherwise see that they changed.
    /// </summary>
    private void RaiseAll()
    {
        OnPropertyChanged(nameof(IsOffered));
        OnPropertyChanged(nameof(IsWaitingForSwitch));
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(IsOff));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(BusyNote));
        OnPropertyChanged(nameof(CanChange));
        OnPropertyChanged(nameof(RememberedText));
        // The command guards read the same derived state, so they are re-evaluated here as well.
        TurnOnCommand.NotifyCanExecuteChanged();
        ChangePasswordCommand.NotifyCanExecuteChanged();
        TurnOffCommand.NotifyCanExecuteChanged();
        // Lets the device view model refresh its own parts of the card too.
        _device.RefreshEncryptionCard();
    }

    /// <summary>Logs how a change ended and what it leaves this device reading — never a password.</summary>
    [LoggerMessage(
        EventId = 6210, Level = LogLevel.Information,
        Message = "Backup encryption change {Kind} ended {Outcome} (device code {DeviceCode}); "
            + "the phone now reports encryption {WillEncrypt}.")]
    private static partial void LogChange(
        ILogger logger, BackupPasswordChangeKind kind, BackupPasswordChangeOutcome outcome,
        long? deviceCode, bool? willEncrypt);
}
