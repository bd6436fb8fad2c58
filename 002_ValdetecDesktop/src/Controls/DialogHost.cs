using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Rendering;

namespace Valdetec.Desktop.Controls;

/// <summary>
/// Implemented by dialog view models so the host's chrome (Esc key, the top-right
/// Close button) can ask the dialog to cancel cleanly.
/// </summary>
public interface IDismissableDialog
{
    /// <summary>Whether the dialog may currently be dismissed from the host's chrome.</summary>
    bool CanDismiss { get; }

    /// <summary>
    /// Called by the host's chrome. The dialog decides how to cancel and whether to close.
    /// </summary>
    void RequestDismiss();
}

/// <summary>
/// Presents dialogs in-window above the window content, behind a scrim.
/// </summary>
public class DialogHost : ContentControl
{
    /// <summary>
    /// IsDialogOpen is independent of Dialog. It drives the scrim and disables the window content,
    /// so both must be set.
    /// </summary>
    public static readonly StyledProperty<bool> IsDialogOpenProperty =
        AvaloniaProperty.Register<DialogHost, bool>(nameof(IsDialogOpen));

    /// <summary>
    /// Any view model; the host template picks its view by type.
    /// </summary>
    public static readonly StyledProperty<object?> DialogProperty =
        AvaloniaProperty.Register<DialogHost, object?>(nameof(Dialog));

    public bool IsDialogOpen
    {
        get => GetValue(IsDialogOpenProperty);
        set => SetValue(IsDialogOpenProperty, value);
    }

    public object? Dialog
    {
        get => GetValue(DialogProperty);
        set => SetValue(DialogProperty, value);
    }
}
