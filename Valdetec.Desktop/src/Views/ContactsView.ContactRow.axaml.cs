/*
 * Builds, in code rather than markup, the visual row for one contact and the panel that stacks
 * those rows, as part of ContactsView. Each row is a three-column grid. The first column holds a
 * select box and an avatar circle, the middle holds the name and a detail line, and the last holds
 * right-aligned last-contact and activity text. Every value comes through a binding on the row's
 * own data context, except the select box's visibility, which reads IsSelectionMode from the
 * enclosing UserControl's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valdetec.Desktop.Views;

public sealed partial class ContactsView : UserControl
{

    private static Control BuildContactRow()
    {
        var selectBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 0),
        };
        selectBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        // The row's DataContext is the contact item, so the selection-mode flag is reached by
        // walking up to the nearest UserControl ancestor; FallbackValue false keeps the box hidden
        // while that binding cannot resolve.
        selectBox.Bind(Visual.IsVisibleProperty, new Binding("DataContext.IsSelectionMode")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            FallbackValue = false,
        });
        ToolTip.SetTip(selectBox, "Tick to save with the others ticked");
        // Gives screen readers a distinct name per row, e.g. DisplayName "Ana Ruiz" becomes "Tick
        // Ana Ruiz".
        selectBox.Bind(AutomationProperties.NameProperty, new Binding("DisplayName") { StringFormat = "Tick {0}" });

        var avatar = new Image { Stretch = Stretch.UniformToFill };
        avatar.Bind(Image.SourceProperty, new Binding("Avatar"));
        avatar.Bind(Visual.IsVisibleProperty, new Binding("HasAvatar"));

        var initials = new TextBlock { Classes = { "contactInitials" }, FontSize = 14 };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        initials.Bind(Visual.IsVisibleProperty, new Binding("ShowInitials"));

        // A corner radius of 19, half the 38 width and height, turns the square border into a
        // circle; the image and initials share its single grid cell, so HasAvatar and ShowInitials
        // decide which one shows.
        var circle = new Border
        {
            Classes = { "contactCircle" },
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            Child = new Grid { Children = { avatar, initials } },
        };

        var leading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { selectBox, circle },
        };

        var name = new TextBlock
        {
            Classes = { "rowText" },
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

        var preview = new TextBlock
        {
            Classes = { "caption", "rowText" },
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        preview.Bind(TextBlock.TextProperty, new Binding("DetailLine"));
        preview.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));

        var middle = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children = { name, preview },
        };
        // Column 1 is the star column, so the name and detail take the leftover width and trim
        // with an ellipsis instead of pushing the trailing column out.
        Grid.SetColumn(middle, 1);

        var lastContact = new TextBlock
        {
            Classes = { "caption", "numeric", "rowText" },
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        lastContact.Bind(TextBlock.TextProperty, new Binding("LastContactText"));

        var activity = new TextBlock
        {
            Classes = { "caption", "numeric", "rowText" },
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        activity.Bind(TextBlock.TextProperty, new Binding("ActivityText"));

        var trailing = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children = { lastContact, activity },
        };
        Grid.SetColumn(trailing, 2);

        // The leading panel has no Grid.SetColumn call, so it stays in column 0, the first Auto
        // column.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            Margin = new Thickness(2, 1, 2, 1),
            Children = { leading, middle, trailing },
        };
    }

    /// <summary>
    /// Supplies the items panel that stacks contact rows with a 2-pixel gap.
    /// </summary>
    private static Panel BuildContactItemsPanel() => new StackPanel { Spacing = 2 };
}
