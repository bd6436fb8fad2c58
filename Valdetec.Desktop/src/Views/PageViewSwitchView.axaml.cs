/*
 * User control whose constructor builds its visual tree from the matching XAML markup.
 */
using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class PageViewSwitchView : UserControl
{
    public PageViewSwitchView()
    {
        InitializeComponent();
    }
}
