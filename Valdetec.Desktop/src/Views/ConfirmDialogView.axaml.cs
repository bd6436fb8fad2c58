using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

/// <summary>A question with a confirm and a deny button; its DataContext is a ConfirmDialogViewModel.</summary>
public sealed partial class ConfirmDialogView : UserControl
{
    public ConfirmDialogView()
    {
        InitializeComponent();
    }
}
