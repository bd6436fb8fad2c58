using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Rendering;
using Avalonia.Threading;
using Valdetec.Desktop.ViewModels;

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
public class DialogHost : ContentControl, IDialogHost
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

    /// <summary>Set on the control of a dialog's view that takes the keyboard when the dialog opens.</summary>
    public static readonly AttachedProperty<bool> InitialFocusProperty =
        AvaloniaProperty.RegisterAttached<DialogHost, Control, bool>("InitialFocus");

    static DialogHost()
    {
        InitialFocusProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            if (e.NewValue is true)
            {
                control.AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => control.Focus());
            }
        });
    }

    public static bool GetInitialFocus(Control control) => control.GetValue(InitialFocusProperty);

    public static void SetInitialFocus(Control control, bool value) => control.SetValue(InitialFocusProperty, value);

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

    /// <summary>
    /// Shows the dialog above the content until it settles, then puts back the one it covered.
    /// </summary>
    public async Task<TResult> ShowAsync<TResult>(DialogViewModelBase<TResult> dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => ShowAsync(dialog));
        }

        var covered = Dialog;
        Dialog = dialog;
        IsDialogOpen = true;
        try
        {
            return await dialog.Completion.ConfigureAwait(true);
        }
        finally
        {
            Dialog = covered;
            IsDialogOpen = covered is not null;
        }
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (e.NameScope.Find<Button>("PART_CloseButton") is { } close)
        {
            close.Click += (_, _) => RequestDismiss();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Esc asks the open dialog to leave, as the close button does.
        if (e.Key == Key.Escape && IsDialogOpen)
        {
            RequestDismiss();
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    private void RequestDismiss()
    {
        if (Dialog is IDismissableDialog { CanDismiss: true } dismissable)
        {
            dismissable.RequestDismiss();
        }
    }
}
