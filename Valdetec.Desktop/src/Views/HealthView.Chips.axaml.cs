/*
 * Builds in code a horizontal chip strip and chip buttons bound to items with Label and
 * IsSelected; clicking sends the item to the enclosing list's SelectRangeCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class HealthView : UserControl
{
    private static StackPanel BuildChipsPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    }

    private static Button BuildChip()
    {
        var button = new Button
        {
            Padding = new Thickness(12, 4, 12, 4)
        };
        button.Classes.Add("quiet");
        button.Classes.Add("chip");
        // Adds the "accent" class only while the item's IsSelected is true.
        button.BindClass("accent", new Binding("IsSelected"), null);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The command is read from the enclosing ItemsControl's DataContext, not from the item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectRangeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty Binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
