/*
 * Border subclass whose constructor builds its content from the matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Valdetec.Desktop.Views;

public sealed partial class PageTile : Border
{
    public PageTile()
    {
        InitializeComponent();
    }
}
