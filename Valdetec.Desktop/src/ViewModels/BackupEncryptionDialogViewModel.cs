using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Devices;

namespace Valdetec.Desktop.ViewModels;

/// <summary>What <see cref="BackupEncryptionDialog"/> collects, whichever of the three changes it was opened for.</summary>
/// <remarks>
/// <para>One dialog rather than three because the three are one decision — encrypt, re-key or
/// remove — and differ only in which fields they show; three dialogs would repeat the
/// acknowledgement and the remember checkbox three times each.</para></remarks>
public sealed partial class BackupEncryptionDialogViewModel : DialogViewModelBase<BackupEncryptionRequest>
{
  /// <summary>
  /// Advisory only: it shapes IsShort and StrengthOf, but CanSubmit accepts any non-empty new
  /// password. For example, a length of 5 gives "5 characters — short."
  /// </summary>
  private const int MinPasswordLength = 8;

  private readonly string _deviceName;

  /// <summary>Opens the dialog for one change to one device.</summary>
  /// <param name="kind">Which change the fields describe.</param>
  /// <param name="deviceName">The device's name, used in every line of text.</param>
  /// <param name="hasRememberedPassword">Whether a password for the device is already remembered; ignored when encryption is being turned on.</param>
  /// <param name="canRemember">Whether a new password may be remembered here.</param>
  /// <param name="rememberUnavailableReason">Why remembering is unavailable, shown as the checkbox's tooltip.</param>
  public BackupEncryptionDialogViewModel(BackupPasswordChangeKind kind, string deviceName, bool hasRememberedPassword, bool canRemember, string? rememberUnavailableReason)
  {
    // Every title, lead and hint interpolates the name, so an empty one would leave gaps in all of
    // them.
    ArgumentException.ThrowIfNullOrEmpty(deviceName);
    Kind = kind;
    _deviceName = deviceName;
    // Turning encryption on has no current password, so a remembered one is never offered there.
    // This also keeps the request's use-remembered flag false for Enable.
    HasRememberedPassword = hasRememberedPassword && kind is not BackupPasswordChangeKind.Enable;
    CanRemember = canRemember;
    RememberTooltip = rememberUnavailableReason;
    // Starts on the remembered password when one exists, so the current-password box is hidden
    // until the user unticks it.
    UseRemembered = HasRememberedPassword;
  }

  /// <summary>Which change these fields describe — fixed when the dialog is opened.</summary>
  public BackupPasswordChangeKind Kind { get; }

  /// <summary>The title line, which also tells the reader what will happen.</summary>
  public override string Title => Kind switch
  {
    BackupPasswordChangeKind.Enable => $"Turn on encryption for {_deviceName}",
    BackupPasswordChangeKind.ChangePassword => $"Change {_deviceName}'s backup password",
    _ => $"Turn off encryption for {_deviceName}",
  };

  /// <summary>What the change means for later backups, in the same breath it happens.</summary>
  public string Lead => Kind switch
  {
    BackupPasswordChangeKind.Enable => $"{_deviceName} will encrypt every backup from now on, with the password you choose here. Only encrypted backups include saved passwords, Health data and Wi-Fi settings — iOS leaves them out of unencrypted ones. If an unencrypted backup of it is already in the backup folder, the next backup starts over as a full one.",
    BackupPasswordChangeKind.ChangePassword => $"{_deviceName} keeps encrypting its backups, with the new password from now on. Backups already made keep their old password.",
    _ => $"Later backups of {_deviceName} will not be encrypted, so iOS leaves saved passwords, Health data and Wi-Fi settings out of them. Backups already made stay encrypted with the current password; if one is in the backup folder, the next backup starts over as a full one.",
  };

  /// <summary>True when the change is told the current password — which turning encryption on is not (there is none).</summary>
  public bool NeedsCurrentPassword => Kind is not BackupPasswordChangeKind.Enable;

  /// <summary>True when the change sets a new one, which removing encryption does not.</summary>
  public bool NeedsNewPassword => Kind is not BackupPasswordChangeKind.Disable;

  /// <summary>True when Valdetec already knows the iPhone's current password.</summary>
  public bool HasRememberedPassword { get; }

  /// <summary>True when a new password may be remembered on this PC.</summary>
  public bool CanRemember { get; }

  /// <summary>Why remembering is unavailable, used as the checkbox's tooltip.</summary>
  public string? RememberTooltip { get; }

  /// <summary>Says which password to enter and, by omission, where it is not to come from.</summary>
  public string CurrentPasswordHint => $"The backup password {_deviceName} has now — not its passcode, and not your Apple Account password.";

  /// <summary>True when the remembered password is used instead of a typed one.</summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
  [NotifyPropertyChangedFor(nameof(ShowsCurrentPasswordBox))]
  public partial bool UseRemembered { get; set; }

  /// <summary>
  /// True when the current password is to be typed here — which it is not when the remembered one
  /// is in use, and is never needed when encryption is being turned on for the first time.
  /// </summary>
  public bool ShowsCurrentPasswordBox => NeedsCurrentPassword && !UseRemembered;

  /// <summary>The password the iPhone uses now, typed when the remembered one is not in use.</summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
  public partial string CurrentPassword { get; set; } = string.Empty;

  /// <summary>The new password.</summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
  [NotifyPropertyChangedFor(nameof(StrengthText))]
  [NotifyPropertyChangedFor(nameof(IsShort))]
  [NotifyPropertyChangedFor(nameof(MismatchText))]
  public partial string NewPassword { get; set; } = string.Empty;

  /// <summary>The new password again — a typo here is the one that locks the backups, so the two are compared.</summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
  [NotifyPropertyChangedFor(nameof(MismatchText))]
  public partial string ConfirmPassword { get; set; } = string.Empty;

  /// <summary>The advice for the new password — length above all (see <see cref="StrengthOf"/>).</summary>
  public string? StrengthText => StrengthOf(NewPassword.Length);

  /// <summary>Tickable so a restart does not have to ask for the password again.</summary>
  [ObservableProperty]
  public partial bool Remember { get; set; }

  /// <summary>Ticked once the new password has been saved elsewhere; required before it is submitted.</summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
  public partial bool Acknowledged { get; set; }

  /// <summary>The inline error band; set silently, never thrown.</summary>
  [ObservableProperty] public partial string? Error { get; set; }

  /// <summary>
  /// True when the new password is short enough to say so, distinguishing "too short" from "none".
  /// </summary>
  public bool IsShort => NewPassword.Length is > 0 and < MinPasswordLength;

  /// <summary>The new password's advice by length, owned with <see cref="StrengthText"/> rather than a converter that rereads the password.</summary>
  internal static string StrengthOf(int length) => length switch
  {
    0 => $"Use at least {MinPasswordLength} characters. A few unrelated words are easy to remember and hard to guess.",
    < MinPasswordLength => $"{length} characters — short. {MinPasswordLength} or more is recommended; a few unrelated words work well.",
    _ => $"{length} characters. Keep it in your password manager before you continue.",
  };

  /// <summary>The mismatch line, shown once the confirm field disagrees with the new password.</summary>
  public string? MismatchText => (ConfirmPassword.Length > 0
                                  && !string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
                                   ? "The two passwords do not match yet." : null;

  /// <summary>The consequence spelled out, since no reset exists anywhere.</summary>
  public static string ForgottenWarning
    => "If this password is forgotten, backups made with it cannot be opened by anyone — not by Valdetec, not by Apple. There is no reset link and no recovery service.";

  /// <summary>The checkbox label.</summary>
  public static string AcknowledgeText => "I have saved this password somewhere I will find it again";

  /// <summary>How the iPhone itself can free things up if the password is ever lost.</summary>
  public static string RecoveryText
    => "If it is lost, the iPhone's owner can remove it on the phone: Settings › General › Transfer or Reset iPhone › Reset › Reset All Settings, then the iPhone passcode. That keeps data but resets settings such as wallpaper and Home Screen layout — and backups made with the lost password stay locked.";

  /// <summary>What the iPhone will do about it.</summary>
  public string PhoneText
    => $"{_deviceName} may ask for its passcode to confirm this — keep it unlocked and beside you; Valdetec waits up to five minutes. Once sent, the iPhone decides; it cannot be called back from here.";

  /// <summary>Where a remembered password lives and how it is protected — without this a reader cannot weigh the convenience.</summary>
  public string RememberText
    => Kind is BackupPasswordChangeKind.ChangePassword
       ? $"Used to open {_deviceName}'s backups and check new ones. Kept only on this PC, encrypted with your Windows sign-in. Unticked, a password remembered for this iPhone is forgotten — it would no longer match."
       : $"Used to open {_deviceName}'s backups and check new ones. Kept only on this PC, encrypted with your Windows sign-in; anyone who can sign in as you could use it.";

  /// <summary>The button label, naming what will happen rather than repeating the section title.</summary>
  public string ActionLabel => Kind switch
  {
    BackupPasswordChangeKind.Enable => "Turn on encryption",
    BackupPasswordChangeKind.ChangePassword => "Change password",
    _ => "Turn off encryption",
  };

  /// <summary>Closes the dialog with the request for the caller to run.</summary>
  [RelayCommand(CanExecute = nameof(CanSubmit))]
  private void Submit()
  {
    // CanSubmit checks only that both fields are filled, not that they agree. The button is
    // enabled while they differ, and this is the check that stops a mistyped new password. Ordinal
    // means exact characters, with no case or culture folding.
    if (NeedsNewPassword && !string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
    {
      Error = "The two passwords do not match.";
      return;
    }
    // Only when the current password was typed. A remembered one is not held in this view model,
    // so it cannot be compared here.
    if (Kind is BackupPasswordChangeKind.ChangePassword && !UseRemembered
        && string.Equals(CurrentPassword, NewPassword, StringComparison.Ordinal))
    {
      // Reaching here means CurrentPassword is non-empty, because CanSubmit requires that when the
      // remembered password is not in use.
      Error = "The new password is the same as the current one.";
      return;
    }

    // Built before the fields are cleared below. ShowsCurrentPasswordBox and NewPassword must
    // still hold their typed values at this point. ToCharArray returns new arrays, so the clearing
    // does not empty the request. Remember counts only when a new password is set and remembering
    // is allowed, so a box ticked while unavailable has no effect.
    var result = new BackupEncryptionRequest(
      Kind,
      ShowsCurrentPasswordBox ? CurrentPassword.ToCharArray() : null,
      NeedsCurrentPassword && UseRemembered,
      NeedsNewPassword ? NewPassword.ToCharArray() : null,
      NeedsNewPassword && CanRemember && Remember);

    // Cleared before closing, so the typed passwords are not left in the fields.
    CurrentPassword = string.Empty;
    // Each clear also raises OnXChanged, which resets Error, and re-runs CanSubmit, which disables
    // the command before the dialog closes.
    NewPassword = string.Empty;
    ConfirmPassword = string.Empty;

    // The request already owns its char arrays, so the caller gets the passwords even though the
    // fields are now empty.
    Close(result);
  }

  /// <summary>
  /// For example, ChangePassword with UseRemembered, new "abc", confirm "abd" and Acknowledged
  /// ticked is submittable; Submit then rejects the mismatch. For Disable, the new-password half is
  /// always true, so only the current password matters.
  /// </summary>
  private bool CanSubmit() => (!NeedsCurrentPassword || UseRemembered || CurrentPassword.Length > 0)
                              && (!NeedsNewPassword || (NewPassword.Length > 0 && ConfirmPassword.Length > 0 && Acknowledged));

  // Clearing the error on any keystroke, so it never shows against a field being corrected.
  partial void OnCurrentPasswordChanged(string value) => Error = null;

  /// <summary>
  /// An Error left by Submit stays until one of these fields changes. Ticking Acknowledged or
  /// UseRemembered does not clear it.
  /// </summary>
  partial void OnNewPasswordChanged(string value) => Error = null;

  /// <summary>
  /// Also fires when Submit clears the field, so a successful submit leaves no error behind.
  /// </summary>
  partial void OnConfirmPasswordChanged(string value) => Error = null;
}
