using System.Diagnostics.CodeAnalysis;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Errors;
using Valdetec.Core.Secrets;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Secrets;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Changing the password an encrypted backup opens with, from the device health panel.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="BackupPasswordChanger"/> can put the earlier password back, so this dialog says what
/// the kept key file is, offers putting the password back, and offers deleting the file once the
/// new password is trusted.
/// </para>
/// <para>
/// What is already remembered is left alone until <see cref="BackupPasswordChanger.ChangeAsync"/>
/// has proved the password; only then is anything forgotten or stored.
/// </para>
/// <para>
/// The new password is typed twice: a typo is otherwise discovered only when the backup next has
/// to be opened.
/// </para>
/// </remarks>
public sealed partial class BackupRekeyDialogViewModel : DialogViewModelBase<BackupRekeyOutcome>
{
    private readonly BackupDescriptor _descriptor;
    private readonly BackupPasswordChanger _changer;
    private readonly IPasswordStore _passwords;
    private readonly string _keepOriginalsIn;
    private readonly string? _rememberedKey;
    private readonly Func<BackupRekeyHold>? _hold;
    private bool _changed;
    private bool _putBack;
    private string? _nowRememberedKey;

    /// <param name="rememberedKey">
    /// The key the opening password is remembered under now, when there is one to suggest reusing.
    /// </param>
    /// <param name="hold">
    /// Asked for before the work starts; its busy reason refuses the work, and its lease is held
    /// until the work is done.
    /// </param>
    public BackupRekeyDialogViewModel(
        BackupDescriptor descriptor,
        BackupPasswordChanger changer,
        IPasswordStore passwords,
        string keepOriginalsIn,
        string? rememberedKey = null,
        Func<BackupRekeyHold>? hold = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(changer);
        ArgumentNullException.ThrowIfNull(passwords);
        ArgumentException.ThrowIfNullOrEmpty(keepOriginalsIn);

        _descriptor = descriptor;
        _changer = changer;
        _passwords = passwords;
        _keepOriginalsIn = keepOriginalsIn;
        // An unsupported store never has a key to suggest, so HasRememberedPassword is false and
        // the dialog never tries to read from that store.
        _rememberedKey = passwords.IsSupported ? rememberedKey : null;
        _hold = hold;
        CanRemember = passwords.IsSupported;
        RememberTooltip = passwords.UnsupportedReason;
        // Starts on the remembered password when there is one, so the box for typing the current
        // password starts hidden.
        UseRemembered = HasRememberedPassword;
    }

    public override string Title => "Change this backup's password";

    /// <summary>
    /// The window cannot be closed mid-change or mid-undo; IsWorking notifies CanDismiss when this
    /// flips.
    /// </summary>
    public override bool CanDismiss => !IsWorking;

    public string BackupLabel =>
        _descriptor.Device.DisplayLabel + " · backed up " + SizeFormat.DateTime(_descriptor.Date);

    public string FolderText => _descriptor.Location.Root;

    public static string Lead =>
        "Valdetec re-locks this backup's keys with the new password. Its files are not rewritten, " +
        "and the old key file is kept so the change can be undone.";

    public static string PhoneCaution =>
        "Your iPhone keeps its own backup password. Its next backup into this folder goes back to it.";

    public static string CopiesCaution =>
        "Other copies of this backup, such as one saved in Valdetec's Library, keep the old password.";

    public static string RestoreCaution =>
        "Restoring a backup changed this way onto an iPhone has not been tested yet.";

    public static string CurrentPasswordHint =>
        "What this backup opens with now — not the iPhone's passcode or your Apple Account password.";

    public static string ForgottenWarning =>
        "If the new password is forgotten, this backup cannot be opened by anyone — not by " +
        "Valdetec, not by Apple. There is no reset link and no recovery service.";

    /// <summary>The same sentence the encrypt dialog uses.</summary>
    public static string AcknowledgeText => BackupEncryptionDialogViewModel.AcknowledgeText;

    public static string WorkingNote =>
        "Checking the current password, then locking the keys with the new one. Apple makes both " +
        "deliberately slow, so several seconds is normal.";

    /// <summary>Whether a password is remembered for this folder at all.</summary>
    public bool HasRememberedPassword => _rememberedKey != null;

    public bool CanRemember { get; }

    public string? RememberTooltip { get; }

    public string RememberText => HasRememberedPassword
        ? "Used to open this backup without asking. Kept only on this PC, encrypted with your " +
          "Windows sign-in; anyone who can sign in as you could open this backup. Unticked, the " +
          "password remembered for this backup stops being used — it would no longer fit."
        : "Used to open this backup without asking. Kept only on this PC, encrypted with your " +
          "Windows sign-in; anyone who can sign in as you could open this backup.";

    /// <summary>
    /// Whether the box for typing the current password shows: not while the remembered password
    /// is used.
    /// </summary>
    public bool ShowsCurrentPasswordBox => !UseRemembered;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsCurrentPasswordBox)),
     NotifyCanExecuteChangedFor(nameof(ChangeCommand))]
    public partial bool UseRemembered { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ChangeCommand))]
    public partial string CurrentPassword { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StrengthText)), NotifyPropertyChangedFor(nameof(MismatchText))]
    [NotifyCanExecuteChangedFor(nameof(ChangeCommand))]
    public partial string NewPassword { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MismatchText))]
    [NotifyCanExecuteChangedFor(nameof(ChangeCommand))]
    public partial string ConfirmPassword { get; set; } = string.Empty;

    [ObservableProperty] public partial bool Remember { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ChangeCommand))]
    public partial bool Acknowledged { get; set; }

    public string StrengthText => BackupEncryptionDialogViewModel.StrengthOf(NewPassword.Length);

    /// <summary>Offered while the two boxes hold different text; says nothing about correctness.</summary>
    public string? MismatchText
    {
        get
        {
            // No mismatch is shown while the second box is still empty, so the warning does not
            // appear before the user has typed there.
            if (ConfirmPassword.Length == 0 || string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
            {
                return null;
            }

            return "The two passwords do not match yet.";
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanDismiss)),
     NotifyCanExecuteChangedFor(nameof(ChangeCommand)), NotifyCanExecuteChangedFor(nameof(UndoCommand)),
     NotifyCanExecuteChangedFor(nameof(AskDeleteKeptCommand)), NotifyCanExecuteChangedFor(nameof(DeleteKeptCommand))]
    public partial bool IsWorking { get; set; }

    [ObservableProperty] public partial string? WorkingText { get; set; }

    [ObservableProperty] public partial string? Error { get; set; }

    /// <summary>
    /// A non-null title switches the dialog from the form to the result view.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsForm)), NotifyPropertyChangedFor(nameof(IsDone)),
     NotifyCanExecuteChangedFor(nameof(ChangeCommand))]
    public partial string? ResultTitle { get; set; }

    [ObservableProperty] public partial string? ResultText { get; set; }

    public bool IsForm => ResultTitle is null;

    public bool IsDone => ResultTitle is not null;

    /// <summary>Where the earlier password's key file is, while there is one to put back.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(HasKept)), NotifyPropertyChangedFor(nameof(ShowsKeptActions)),
     NotifyCanExecuteChangedFor(nameof(UndoCommand)), NotifyCanExecuteChangedFor(nameof(AskDeleteKeptCommand)),
     NotifyCanExecuteChangedFor(nameof(DeleteKeptCommand))]
    public partial string? KeptPath { get; set; }

    /// <summary>What the kept key file means, or what became of it.</summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(HasKeptText))]
    public partial string? KeptText { get; set; }

    public bool HasKept => KeptPath is not null;

    public bool HasKeptText => KeptText != null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsKeptActions))]
    public partial bool ConfirmingDelete { get; set; }

    public bool ShowsKeptActions => HasKept && !ConfirmingDelete;

    /// <summary>The sentence that replaces the two actions once a deletion is being asked about.</summary>
    public static string ConfirmDeleteText =>
        "Delete it? The earlier password can then no longer be put back.";

    /// <summary>
    /// What the window opened from this dialog needs to refresh; null when the password was
    /// neither changed nor put back.
    /// </summary>
    public BackupRekeyOutcome? Outcome => _changed || _putBack
        ? new BackupRekeyOutcome(_changed, _putBack, _nowRememberedKey)
        : null;

    private string FolderKey => BackupPasswordKey.For(_descriptor);

    /// <summary>Reads whether there is an earlier password to put back, on open.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        KeptManifest? kept = await _changer.FindUndoableAsync(
            _descriptor.Location, _keepOriginalsIn, cancellationToken).ConfigureAwait(true);
        ShowKept(kept, justMade: false);
    }

    /// <summary>
    /// Matching the two new passwords is not required here. ChangeAsync checks it, so the button
    /// stays usable and the error explains the refusal. Once a result is shown, IsForm is false and
    /// the form cannot run again.
    /// </summary>
    private bool CanChange() => IsForm && !IsWorking
        && (UseRemembered || CurrentPassword.Length > 0)
        && NewPassword.Length > 0 && ConfirmPassword.Length > 0
        && Acknowledged;

    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task ChangeAsync()
    {
        Error = null;

        // CanChange only requires both boxes to be non-empty, so the match is enforced here.
        if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
        {
            Error = "The two passwords do not match.";
            return;
        }

        // Re-locking with the password it already opens is refused outright.
        if (!UseRemembered && string.Equals(CurrentPassword, NewPassword, StringComparison.Ordinal))
        {
            Error = "The new password is the same as the current one.";
            return;
        }

        // Without a hold factory there is no busy reason and no lease. A busy refusal returns
        // before the lease is taken.
        BackupRekeyHold? hold = _hold?.Invoke() ?? new BackupRekeyHold(null, null);
        if (hold.BusyReason is { } busy)
        {
            Error = busy;
            return;
        }

        using IDisposable? lease = hold.Lease;
        // The lease is disposed at the end of the method, after the finally block has cleared
        // IsWorking.
        IsWorking = true;
        WorkingText = WorkingNote;
        try
        {
            string? current = UseRemembered
                ? await _passwords.TryGetAsync(_rememberedKey!, CancellationToken.None).ConfigureAwait(true)
                : CurrentPassword;
            // Null means the store could not give back the remembered password. Switching to
            // typing shows the current-password box, so the user can go on without reopening the
            // dialog.
            if (current is null)
            {
                UseRemembered = false;
                Error = "The password remembered on this PC could not be read, so nothing was changed. Type this backup's current password instead.";
                return;
            }

            // With the remembered password, the earlier same-password check had nothing to
            // compare, so it is repeated once that password is read.
            if (string.Equals(current, NewPassword, StringComparison.Ordinal))
            {
                Error = "The new password is the same as the current one.";
                return;
            }

            BackupPasswordChange outcome = await _changer
                .ChangeAsync(_descriptor.Location, current, NewPassword, _keepOriginalsIn)
                .ConfigureAwait(true);

            switch (outcome)
            {
                case BackupPasswordChange.Changed changed:
                    await ConcludeChangeAsync(changed.KeptOriginalPath).ConfigureAwait(true);
                    return;

                case BackupPasswordChange.WrongPassword:
                    // The remembered entry is left in place here. Only a proven change removes
                    // anything.
                    if (UseRemembered)
                    {
                        UseRemembered = false;
                        Error = "The password remembered on this PC does not open this backup, so nothing was changed. Type this backup's current password.";
                    }
                    else
                    {
                        Error = "That is not this backup's current password. Nothing was changed.";
                    }

                    return;

                case BackupPasswordChange.NotEncrypted:
                    Error = "This backup is not encrypted, so it has no password to change.";
                    return;

                case BackupPasswordChange.Unsupported refused:
                    Error = refused.Reason + " Nothing was changed.";
                    return;

                case BackupPasswordChange.Failed failed:
                    Error = failed.Reason;
                    return;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or BackupException)
        {
            Error = "Valdetec could not prove the new keys open this backup exactly as the old " +
                    "ones did, so it changed nothing.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Error = "Valdetec could not read this backup or its own data folder, so nothing was changed. " +
                    "If the backup is on an external drive, check that it's still connected, then try again.";
        }
        finally
        {
            IsWorking = false;
            WorkingText = null;
        }
    }

    /// <remarks>
    /// The folder's remembered entry and the legacy fingerprint entry are cleared first, then the
    /// new password is stored if asked for, and the form is reset to show the result.
    /// </remarks>
    private async Task ConcludeChangeAsync(string keptPath)
    {
        await ForgetFolderPasswordAsync().ConfigureAwait(true);

        // A tick is ignored when the store is unsupported, so a failure to store is reported only
        // when storing was actually possible.
        bool asked = Remember && CanRemember;

        // Stored only once ForgetFolderPasswordAsync has run — it clears the same key, so storing
        // first would have the new password forgotten straight away.
        bool saved = asked ? await _passwords.TryStoreAsync(FolderKey, NewPassword, CancellationToken.None).ConfigureAwait(true) : asked;

        // Clears the typed passwords from the view model once they are no longer needed. These
        // setters also clear Error.
        CurrentPassword = string.Empty;
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        Acknowledged = false;

        _changed = true;
        // Outcome reports only the latest action, so a change here cancels any earlier put-back.
        _putBack = false;
        _nowRememberedKey = saved ? FolderKey : null;

        // Five cases: stored; asked but storing failed; nothing was remembered; the remembered key
        // was the iPhone's entry, which ForgetFolderPasswordAsync leaves in place, so it is still
        // there but no longer fits; otherwise the folder entry was forgotten.
        string remembering = saved
            ? " The new password is remembered on this PC."
            : asked
                ? " Valdetec could not remember the new password on this PC, so you will be asked for it next time."
                : !HasRememberedPassword
                    ? string.Empty
                    : string.Equals(_rememberedKey, DeviceBackupPasswordKey.ForBackup(_descriptor), StringComparison.Ordinal)
                        ? " The password remembered for the iPhone is unchanged; it no longer opens this backup."
                        : " The password remembered on this PC was forgotten, because it no longer opens this backup.";
        ResultText = "It opens with the new password from now on, and the old one no longer opens it. " +
                     "Valdetec checked that before it replaced anything." + remembering;
        // Set after ResultText, so the result text is already there when IsDone turns true.
        ResultTitle = "This backup's password was changed";
        // The manifest is built here rather than re-read. justMade picks the wording without a
        // date.
        ShowKept(new KeptManifest(keptPath, DateTimeOffset.UtcNow), justMade: true);
    }

    private bool CanUseKept() => HasKept && !IsWorking;

    [RelayCommand(CanExecute = nameof(CanUseKept))]
    private async Task UndoAsync()
    {
        // Captured before any await, so the path restored is the one the user saw.
        string? kept = KeptPath;
        if (kept is null)
        {
            return;
        }

        Error = null;

        BackupRekeyHold? hold = _hold?.Invoke() ?? new BackupRekeyHold(null, null);
        if (hold.BusyReason is { } busy)
        {
            Error = busy;
            return;
        }

        using IDisposable? lease = hold.Lease;
        IsWorking = true;
        WorkingText = "Putting the earlier password back";
        try
        {
            // False means the backup was left as it was. The kept path is repeated so the user can
            // still find the file.
            if (!await _changer.RestoreOriginalAsync(_descriptor.Location, kept).ConfigureAwait(true))
            {
                Error = "Valdetec could not put the earlier password back, and left this backup as it is. " +
                        "The kept key file is still at " + kept + ".";
                return;
            }

            // The folder's entry may hold the password that was just undone, so it goes.
            bool forgotten = await ForgetFolderPasswordAsync().ConfigureAwait(true);

            // After an undo, no remembered key is reported as current, even when nothing was
            // forgotten.
            _changed = false;
            _putBack = true;
            _nowRememberedKey = null;
            // Resetting this lets ShowsKeptActions be worked out again for whatever LoadAsync
            // finds.
            ConfirmingDelete = false;

            ResultText = "This backup opens with the password it had before the change. The kept key " +
                         "file is no longer needed and was removed."
                         + (forgotten
                             ? " The password remembered on this PC for this backup was forgotten, " +
                               "because it no longer opens it."
                             : string.Empty);
            ResultTitle = "The earlier password is back";

            // The file is gone now, so say so rather than offering the same deletion again.
            await LoadAsync().ConfigureAwait(true);
        }
        finally
        {
            IsWorking = false;
            WorkingText = null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanUseKept))]
    private void AskDeleteKept() => ConfirmingDelete = true;

    [RelayCommand]
    private void KeepKept() => ConfirmingDelete = false;

    [RelayCommand(CanExecute = nameof(CanUseKept))]
    private async Task DeleteKeptAsync()
    {
        Error = null;
        ConfirmingDelete = false;

        // More than one kept file can be there, and each is a way back, so all of them go.
        // Stop at the first one Windows refuses and say which that was.
        const int safetyLimit = 64;

        // After each deletion the changer is asked again for the next kept file. With three kept
        // files, the loop runs three times and the text says "The 3 kept key files". The limit of
        // 64 stops a file that keeps being reported from looping forever.
        int deleted = 0;
        for (string? path = KeptPath; path is not null && deleted < safetyLimit;
             path = (await _changer.FindUndoableAsync(_descriptor.Location, _keepOriginalsIn).ConfigureAwait(true))?.Path)
        {
            // On a refusal KeptPath is left as it is, so the kept actions stay offered for the
            // file still there.
            if (!BackupPasswordChanger.DeleteKeptOriginal(path))
            {
                Error = "Windows would not delete " + path + ". Delete it in File Explorer to remove the way back.";
                return;
            }

            deleted++;
        }

        KeptPath = null;
        KeptText = deleted == 1
            ? "The kept key file was deleted. The change can no longer be undone, and the earlier password " +
              "no longer opens this backup."
            : $"The {deleted} kept key files were deleted. The changes can no longer be undone, and the earlier " +
              "passwords no longer open this backup.";
    }

    [RelayCommand]
    private void Finish() => Close(Outcome);

    /// <summary>
    /// Drops whatever password is remembered for this folder — the folder-keyed entry and the
    /// legacy fingerprint — returning whether either was there.
    /// </summary>
    /// <remarks>
    /// The iPhone's own entry is left alone.
    /// </remarks>
    private async Task<bool> ForgetFolderPasswordAsync()
    {
        // Nothing can be read or removed from an unsupported store. The false result leaves the
        // "forgotten" sentence out of the undo text.
        if (!_passwords.IsSupported)
        {
            return false;
        }

        string legacy = Fingerprint.Compute(_descriptor);
        // Read before removing, because whether anything was there is what callers report. Once
        // the folder entry is found, the legacy entry is not read. Both are removed either way.
        bool had = await _passwords.TryGetAsync(FolderKey, CancellationToken.None).ConfigureAwait(true) is not null
                   || await _passwords.TryGetAsync(legacy, CancellationToken.None).ConfigureAwait(true) is not null;
        await _passwords.RemoveAsync(FolderKey, CancellationToken.None).ConfigureAwait(true);
        await _passwords.RemoveAsync(legacy, CancellationToken.None).ConfigureAwait(true);
        return had;
    }

    private void ShowKept(KeptManifest? kept, bool justMade)
    {
        // A null manifest clears both the path and the text, which hides the kept actions and the
        // explanation.
        KeptPath = kept?.Path;
        KeptText = kept is null
            ? null
            : justMade
                ? "The backup's key file from before the change is kept on this PC, so the old password can " +
                  "be put back. Anyone with that file, this backup and the old password can still open the " +
                  "backup: delete the file once you are sure of the new password."
                : "This backup's password was changed here on " + SizeFormat.DateTime(kept.KeptAtUtc) + ". Its key " +
                  "file from before that change is still kept on this PC, so the earlier password can be put " +
                  "back. Anyone with that file, this backup and the earlier password can open the backup: delete " +
                  "the file once you no longer need the way back.";
    }

    // A changed password makes any earlier error stale.
    partial void OnCurrentPasswordChanged(string value) => Error = null;
    partial void OnNewPasswordChanged(string value) => Error = null;
    partial void OnConfirmPasswordChanged(string value) => Error = null;
}
