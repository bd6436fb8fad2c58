using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Core.Secrets;
using Valdetec.Infrastructure.Secrets;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>A backup's password dialog: optional remembering and cooperative cancellation.
/// Legacy fingerprints and device keys are tried through <see cref="TryRememberedAsync"/>.</summary>
public sealed partial class UnlockDialogViewModel : DialogViewModelBase<UnlockOutcome>
{
    private readonly IBackupSessionFactory _sessions;
    private readonly IPasswordStore _passwords;
    private readonly string _passwordKey;
    private readonly string? _legacyKey;
    private readonly string? _deviceKey;
    private CancellationTokenSource? _attempt;
    private bool _closeWhenStopped;

    /// <param name="legacyFingerprint">
    /// A key the password may have been remembered under before the descriptor-based key.
    /// </param>
    public UnlockDialogViewModel(
        BackupDescriptor descriptor,
        IBackupSessionFactory sessions,
        IPasswordStore passwords,
        string? legacyFingerprint,
        string? deviceKey = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        Descriptor = descriptor;
        _sessions = sessions;
        _passwords = passwords;
        _passwordKey = BackupPasswordKey.For(descriptor);
        // An empty fingerprint counts as none, so no lookup is made under an empty key.
        _legacyKey = string.IsNullOrEmpty(legacyFingerprint) ? null : legacyFingerprint;
        _deviceKey = deviceKey;
        CanRemember = passwords.IsSupported;
        RememberTooltip = passwords.UnsupportedReason;
    }

    /// <summary>The backup being unlocked.</summary>
    public BackupDescriptor Descriptor { get; }

    /// <inheritdoc />
    public override string Title => "Unlock backup";

    // Closing during an attempt is like Cancel: ask the in-flight attempt to stop,
    // dismiss only when it has stopped.
    /// <inheritdoc />
    public override bool CanDismiss => !IsWorking;

    /// <inheritdoc />
    public override bool CanClose => true;

    /// <inheritdoc />
    public override void RequestClose()
    {
        if (!IsWorking)
        {
            Dismiss();
            return;
        }

        // Set before cancelling so the finally block of the running attempt dismisses once it has
        // stopped. The flag is never cleared.
        _closeWhenStopped = true;
        UnlockCancelCommand.Execute(null);
    }

    /// <summary>The device line of the identification card ("iPhone X").</summary>
    public string DeviceLabel => Descriptor.Device.DisplayLabel;

    /// <summary>The backup-date line of the identification card ("May 18, 2026, 9:04 PM").</summary>
    public string BackupDateLabel => SizeFormat.DateTime(Descriptor.Date);

    /// <summary>Whether the platform can protect a remembered password at all.</summary>
    public bool CanRemember { get; }

    /// <summary>The tooltip explaining a disabled "Remember this password" option.</summary>
    public string RememberTooltip { get; }

    /// <summary>The typed password. Cleared on rejection so a retry starts fresh.</summary>
    [ObservableProperty]
    public partial string Password { get; set; } = string.Empty;

    /// <summary>Whether a successful unlock stores the password for next time.</summary>
    [ObservableProperty]
    public partial bool Remember { get; set; }

    /// <summary>Whether an unlock attempt is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDismiss))]
    public partial bool IsWorking { get; set; }

    /// <summary>The current step of an attempt.</summary>
    [ObservableProperty]
    public partial string? Status { get; set; }

    /// <summary>The attempt's progress, when known.</summary>
    [ObservableProperty]
    public partial double? Progress { get; set; }

    /// <summary>The one short explanation under the field. Never the exception text.</summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    /// <summary>True after the password was rejected; arms the Caps Lock hint.</summary>
    [ObservableProperty]
    public partial bool PasswordRejected { get; set; }

    /// <summary>Whether the platform says Caps Lock is on.</summary>
    [ObservableProperty]
    public partial bool CapsLockOn { get; set; }

    /// <summary>Shown after a rejection while Caps Lock is on.</summary>
    public bool ShowCapsLockHint => PasswordRejected && CapsLockOn;

    /// <summary>Counts password rejections; nothing clears it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowForgottenHelp))]
    public partial int Rejections { get; set; }

    /// <summary>Whether two rejections have happened, so the forgotten-password help shows.</summary>
    public bool ShowForgottenHelp => Rejections >= 2;

    /// <summary>The standing help for a forgotten password.</summary>
    public static string ForgottenHelpText =>
        "Can't remember it? Nobody can recover a backup password — not Valdetec, not Apple. Try passwords you used around the time of this backup; people often reuse their iPhone passcode or another familiar password. "
        + BackupEncryptionDialogViewModel.RecoveryText;

    /// <summary>
    /// The reason recorded when a remembered password could not open the backup because
    /// the backup is not supported.
    /// </summary>
    public string? RememberedFailure { get; private set; }

    /// <summary>Tries the password remembered for this backup, without showing anything.</summary>
    public Task<UnlockOutcome?> TryRememberedAsync(CancellationToken cancellationToken) =>
        TryRememberedAsync(null, cancellationToken);

    /// <summary>
    /// Tries the password remembered for this backup without showing anything, by opening
    /// the backup. A remembered password that no longer opens it is forgotten; a backup
    /// that cannot be read at all records that reason.
    /// </summary>
    public async Task<UnlockOutcome?> TryRememberedAsync(
        Func<IProgress<OpenProgress>?>? beginAttempt,
        CancellationToken cancellationToken)
    {
        // Cleared so a reason from an earlier try doesn't outlive this one.
        RememberedFailure = null;
        string usedKey = _passwordKey;
        string? remembered = await _passwords.TryGetAsync(_passwordKey, cancellationToken).ConfigureAwait(false);
        // The legacy key is consulted only when nothing is stored under the descriptor key.
        if (remembered is null && _legacyKey is not null)
        {
            usedKey = _legacyKey;
            remembered = await _passwords.TryGetAsync(_legacyKey, cancellationToken).ConfigureAwait(false);
        }

        if (remembered is null)
        {
            // The device key is the last resort, used only when neither backup key holds a
            // password.
            return await TryDeviceRememberedAsync(beginAttempt, cancellationToken).ConfigureAwait(false);
        }

        // beginAttempt runs only once there is a password to try, so no progress shows when
        // nothing is remembered.
        OpenResult opened = await _sessions.OpenProgressivelyAsync(
            Descriptor, remembered, beginAttempt?.Invoke(), cancellationToken).ConfigureAwait(false);
        switch (opened)
        {
            case OpenResult.Opened unlocked:
                // Not cancellable: the backup is already open, so a late cancel shouldn't stop the
                // password from being stored under the descriptor key.
                bool stored = await _passwords.TryStoreAsync(
                    _passwordKey, remembered, CancellationToken.None).ConfigureAwait(false);
                // The old entry is removed only once the copy under the descriptor key is stored,
                // so the password is never left under neither key.
                if (stored && !string.Equals(usedKey, _passwordKey, StringComparison.Ordinal))
                {
                    await _passwords.RemoveAsync(usedKey, CancellationToken.None).ConfigureAwait(false);
                }

                return new UnlockOutcome(
                    unlocked.Session,
                    PasswordRemembered: true,
                    RememberedKey: stored ? _passwordKey : usedKey);
            case OpenResult.WrongPassword:
                // Only the key the password was found under is removed; the other key is
                // untouched.
                await _passwords.RemoveAsync(usedKey, cancellationToken).ConfigureAwait(false);
                Error = "The password remembered for this backup no longer opens it. Enter its current password.";
                return null;
            case OpenResult.Unsupported unsupported:
                RememberedFailure = unsupported.Reason;
                Error = unsupported.Reason;
                return null;
            // Any other result fails silently with no Error, and the dialog asks for a password.
            default:
                return null;
        }
    }

    private async Task<UnlockOutcome?> TryDeviceRememberedAsync(
        Func<IProgress<OpenProgress>?>? beginAttempt, CancellationToken cancellationToken)
    {
        if (_deviceKey is null)
        {
            return null;
        }

        string? remembered = await _passwords.TryGetAsync(_deviceKey, cancellationToken).ConfigureAwait(false);
        if (remembered is null)
        {
            return null;
        }

        OpenResult opened = await _sessions.OpenProgressivelyAsync(
            Descriptor, remembered, beginAttempt?.Invoke(), cancellationToken).ConfigureAwait(false);
        // Unlike the backup keys, a rejected device-key password is neither removed nor reported,
        // and it is never copied to the descriptor key.
        if (opened is OpenResult.Unsupported unsupported)
        {
            RememberedFailure = unsupported.Reason;
            Error = unsupported.Reason;
        }

        return opened is OpenResult.Opened unlocked
            ? new UnlockOutcome(unlocked.Session, PasswordRemembered: true, RememberedKey: _deviceKey)
            : null;
    }

    // Never overlaps itself: a second press meets IsWorking.
    [RelayCommand(CanExecute = nameof(CanUnlock), IncludeCancelCommand = true)]
    private async Task UnlockAsync(CancellationToken cancellationToken)
    {
        // A typed attempt replaces any silent-attempt failure.
        RememberedFailure = null;
        IsWorking = true;
        try
        {
            OpenResult opened = await _sessions.OpenProgressivelyAsync(
                Descriptor, Password, new Progress<OpenProgress>(OnPhase), cancellationToken).ConfigureAwait(true);
            switch (opened)
            {
                case OpenResult.Opened unlocked:
                    // When Remember is off, nothing is stored and stored stays true, so the
                    // outcome never reports a storage failure.
                    bool stored = !Remember
                        || await _passwords.TryStoreAsync(_passwordKey, Password, CancellationToken.None).ConfigureAwait(true);
                    // Cleared only after TryStoreAsync, which still reads Password.
                    Password = string.Empty;
                    Close(new UnlockOutcome(unlocked.Session, Remember && stored, PasswordJustSaved: Remember && stored, RememberedKey: _passwordKey));
                    return;
                case OpenResult.WrongPassword:
                    // Never reset, so the forgotten-password help stays visible once two
                    // rejections have occurred.
                    Rejections++;
                    // Clearing the password fires OnPasswordChanged, which resets
                    // PasswordRejected, so the rejection flag must be set after this line or the
                    // Caps Lock hint never arms.
                    Password = string.Empty;
                    PasswordRejected = true;
                    OnPropertyChanged(nameof(ShowCapsLockHint));
                    Error = ReasonFor.PasswordMismatch(Descriptor).Reason;
                    return;
                case OpenResult.Unsupported unsupported:
                    Password = string.Empty;
                    Error = unsupported.Reason;
                    return;
                default:
                    Error = "This backup couldn't be opened. Try again.";
                    return;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is a defined outcome: nothing opened, nothing stored or wiped.
        }
        catch (Exception exception)
        {
            // Any other failure gets a fixed message; the exception text is never shown.
            Error = DescribeStorageFailure(exception);
        }
        finally
        {
            // Reset before Dismiss, so CanDismiss is already true when the dialog closes.
            IsWorking = false;
            if (_closeWhenStopped)
            {
                Dismiss();
            }
        }
    }

    private bool CanUnlock() => !IsWorking && Password.Length > 0;

    /// <summary>The message for a failure while opening.</summary>
    internal static string DescribeStorageFailure(Exception exception)
    {
        // Only an IOException whose code is DiskFull gets the free-space advice; everything else
        // gets the general message.
        if (exception is IOException io && BackupError.From(io).Code is BackupErrorCode.DiskFull)
        {
            return "This PC's drive is too full for Valdetec's temporary copy of this backup's list of files. Free up some space, then try again.";
        }

        return "Valdetec couldn't read this backup, or couldn't save its temporary copy on this PC. If the backup is on an external drive, check that it's still connected, then try again.";
    }

    private void OnPhase(OpenProgress value)
    {
        Progress = value.Fraction;
        // Phases not listed here show "Ready".
        Status = value.Phase switch
        {
            OpenPhase.ReadingMetadata => "Reading the backup's details",
            OpenPhase.DerivingKey => "Checking the password. Apple makes this deliberately slow, so a few seconds is normal.",
            OpenPhase.DecryptingManifest => "Decrypting the file list",
            OpenPhase.VerifyingManifest => "Checking the file list",
            OpenPhase.LoadingIndex => "Loading the file index",
            OpenPhase.BuildingIndex => "Building the file index",
            OpenPhase.ReadingApps => "Reading installed apps",
            _ => "Ready",
        };
    }

    /// <summary>A new password clears the last rejection.</summary>
    partial void OnPasswordChanged(string value)
    {
        PasswordRejected = false;
        // ShowCapsLockHint is computed, so its change must be raised by hand here, when a
        // rejection arms it and when CapsLockOn changes.
        OnPropertyChanged(nameof(ShowCapsLockHint));
        // CanUnlock depends on Password being non-empty.
        UnlockCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsWorkingChanged(bool value)
    {
        // CanUnlock also depends on IsWorking, so the button re-enables after an attempt ends.
        UnlockCommand.NotifyCanExecuteChanged();
    }

    partial void OnCapsLockOnChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCapsLockHint));
    }
}
