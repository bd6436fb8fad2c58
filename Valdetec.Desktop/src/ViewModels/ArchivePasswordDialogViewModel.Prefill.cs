using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The password prompt for an encrypted archive: one field, or two when the password has to
/// be entered twice. May be prefilled with a password.
/// </summary>
public partial class ArchivePasswordDialogViewModel : ObservableObject
{
    [ObservableProperty] private string? password;
    [ObservableProperty] private string? confirmation;
    [ObservableProperty] private string? error;

    public ArchivePasswordDialogViewModel(
        string heading, string description, string actionLabel,
        bool requiresConfirmation, string? prefill = null)
    {
        Heading = heading;
        Description = description;
        ActionLabel = actionLabel;
        RequiresConfirmation = requiresConfirmation;
        Password = prefill;
    }

    public string Heading { get; }
    public string Description { get; }
    public string ActionLabel { get; }

    /// <summary>True when the password has to be entered twice.</summary>
    public bool RequiresConfirmation { get; }

    [RelayCommand]
    private void Submit()
    {
        // An empty or null password is rejected before the match test, so two blank fields never
        // count as matching.
        if (string.IsNullOrEmpty(Password))
        {
            Error = RequiresConfirmation ? "Type the password for this archive." : "Type the password.";
            return;
        }

        // String != is an ordinal comparison, so case and spaces must be identical in both fields.
        if (RequiresConfirmation && Password != Confirmation)
        {
            Error = "The passwords do not match.";
            return;
        }

        // Clears any earlier message once both checks pass.
        Error = null;
    }
}
