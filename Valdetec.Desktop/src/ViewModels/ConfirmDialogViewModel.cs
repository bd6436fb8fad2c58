using CommunityToolkit.Mvvm.Input;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// A plain themed confirmation, so a destructive action has one button arrangement and one shape
/// everywhere it is asked for.
/// </summary>
public sealed partial class ConfirmDialogViewModel : DialogViewModelBase<bool>
{
    /// <summary>
    /// Not destructive unless asked. The deny button reads "Keep going" unless another label is
    /// given.
    /// </summary>
    public ConfirmDialogViewModel(string title, string message, string confirmLabel, bool destructive = false, string denyLabel = "Keep going")
    {
        Title = title;
        Message = message;
        ConfirmLabel = confirmLabel;
        DenyLabel = denyLabel;
        IsDestructive = destructive;
    }

    public override string Title { get; }
    public string Message { get; }
    public string ConfirmLabel { get; }
    public string DenyLabel { get; }

    /// <summary>Marks the action being confirmed as destructive.</summary>
    public bool IsDestructive { get; }

    /// <summary>
    /// Only Confirm closes with true. Callers proceed on true alone.
    /// </summary>
    [RelayCommand]
    private void Confirm() => Close(true);

    [RelayCommand]
    private void Deny() => Close(false);
}
