/*
 * An Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class AppsView : UserControl
{
    public AppsView()
    {
        InitializeComponent();
    }
}
