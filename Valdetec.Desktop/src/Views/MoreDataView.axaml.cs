/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class MoreDataView : UserControl
{
    public MoreDataView()
    {
        // Builds the controls declared in the paired markup file.
        InitializeComponent();
    }
}
