/*
 * Loads this dialog's XAML markup into the control at construction.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class CloseChoiceDialogView : UserControl
{
    public CloseChoiceDialogView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
