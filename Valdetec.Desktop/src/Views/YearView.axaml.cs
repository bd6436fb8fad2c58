/*
 * Avalonia user control whose layout comes from paired XAML.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class YearView : UserControl
{
    public YearView()
    {
        // Loads that XAML content before any child control is used.
        InitializeComponent();
    }
}
