using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Asks for the password of a protected archive, or chooses the password for a new
/// protected archive.
///
/// When protecting, the password is asked for twice, because it cannot be recovered
/// afterwards. When unlocking, the password is only checked, and is not remembered.
/// </summary>
public sealed partial class ArchivePasswordDialogViewModel : DialogViewModelBase<char[]>
{
    public ArchivePasswordDialogViewModel(ArchivePasswordPurpose purpose)
    {
        Purpose = purpose;
        // Both fields start empty, so Submit stays disabled until something is typed.
        Password = string.Empty;
        Confirmation = string.Empty;
    }

    /// <summary>True when the archive is being created and therefore confirmed.</summary>
    private bool Creating => Purpose == ArchivePasswordPurpose.ProtectExport;

    public ArchivePasswordPurpose Purpose { get; }

    public override string Title => Creating ? "Protect archive" : "Unlock archive";

    public string Heading => Creating
        ? "Choose a password for this archive"
        : "This archive is encrypted";

    public string Description => Creating
        ? "Valdetec encrypts the saved archive with this password, separately from the "
            + "iPhone's own backup password. It is used only for this archive and is not remembered."
        : "Enter the password the archive was saved with, to check it and add it to your "
            + "library. The password is not remembered.";

    public string ActionLabel => Creating ? "Save encrypted archive" : "Unlock and import";

    /// <summary>True when two passwords are needed: the second catches a typing mistake.</summary>
    public bool RequiresConfirmation => Creating;

    [ObservableProperty]
    private string password;

    [ObservableProperty]
    private string confirmation;

    [ObservableProperty]
    private string? error;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private void Submit()
    {
        // Compared ordinally, so case and culture never make two different entries match. On a
        // mismatch the dialog stays open with both fields as typed.
        if (RequiresConfirmation && !Password.Equals(Confirmation, StringComparison.Ordinal))
        {
            Error = "The passwords do not match.";
            return;
        }

        // The copy is taken before the fields are cleared below. Clearing first would close with
        // an empty password.
        var typed = Password.ToCharArray();

        // Neither binding should still be holding the password once the dialog is done.
        Password = string.Empty;
        Confirmation = string.Empty;

        Close(typed);
    }

    /// <summary>
    /// An empty password can never be submitted. When unlocking, Confirmation is not consulted.
    /// </summary>
    private bool CanSubmit() => Password.Length > 0 && (!RequiresConfirmation || Confirmation.Length > 0);

    partial void OnPasswordChanged(string value)
    {
        // Any edit drops the mismatch message and re-evaluates whether Submit is enabled. Clearing
        // the fields in Submit runs this too.
        Error = null;
        SubmitCommand.NotifyCanExecuteChanged();
    }

    partial void OnConfirmationChanged(string value)
    {
        Error = null;
        SubmitCommand.NotifyCanExecuteChanged();
    }
}
