using Avalonia.Controls;

namespace Valdetec.Desktop.Views;

/// <summary>The date narrowing of a page; its DataContext is the page's DateFilterViewModel.</summary>
public sealed partial class DateFilterView : UserControl
{
    public DateFilterView()
    {
        InitializeComponent();
    }
}
