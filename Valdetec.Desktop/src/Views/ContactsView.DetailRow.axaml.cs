/*
 * Builds one contact detail row in code: an optional divider line above a padded block that holds
 * a trimmed label and a wrapping, selectable value, each bound by property name to the row's data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class ContactsView : UserControl
{

    /// <summary>
    /// Each call builds a new control tree; the bindings have no source of their own, so they
    /// resolve against whatever DataContext the row inherits.
    /// </summary>
    private static Control BuildDetailRow()
    {
        var root = new StackPanel();

        var divider = new Border
        {
            Margin = new Thickness(14, 0, 0, 0)
        };
        divider.Classes.Add("divider");
        // The divider shows only while ShowDivider is true.
        divider.Bind(Visual.IsVisibleProperty, new Binding("ShowDivider"));
        root.Children.Add(divider);

        var content = new StackPanel
        {
            Margin = new Thickness(14, 8, 14, 8),
            Spacing = 2
        };
        root.Children.Add(content);

        var label = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Classes.Add("label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // When HasLabel is false the label is hidden, leaving only the value.
        label.Bind(Visual.IsVisibleProperty, new Binding("HasLabel"));
        content.Children.Add(label);

        // Unlike the label, the value lets the user select its text and wraps rather than being
        // cut off.
        var value = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        content.Children.Add(value);

        return root;
    }
}
