/*
 * Offers two ways to handle closing the window, keeping the app in the notification area or
 * exiting, and ends the dialog with the matching CloseBehavior through the base class's Close.
 */
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Asked only when the user presses close and no preference is saved yet.
/// </summary>
public sealed partial class CloseChoiceDialogViewModel : DialogViewModelBase<CloseBehavior>
{
    public override string Title => "Keep Valdetec running in the notification area?";

    public static string Message =>
        "Scheduled backups run either way, because Windows starts them. Keeping Valdetec running " +
        "lets a backup that is in progress carry on, and lets an iPhone set to back up automatically " +
        "when connected do so.";

    public static string ChangeLaterNote => "You can change this any time in Settings.";

    /// <summary>
    /// The two commands differ only in the CloseBehavior value they hand to Close.
    /// </summary>
    [RelayCommand]
    private void KeepRunning() => Close(CloseBehavior.KeepInTray);

    [RelayCommand]
    private void Exit() => Close(CloseBehavior.Exit);
}
