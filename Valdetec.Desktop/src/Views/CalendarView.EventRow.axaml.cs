/*
 * Builds, in code, the visual tree for one calendar event row: a four-column grid holding an
 * accent dot, a wrapping time caption, a title with an optional status icon and subtitle, and a
 * trimmed calendar name. Each shown value is bound by property name, so the row holds no data
 * itself and the caller's DataContext must expose ToolTipText, AccentBrush, TimeText, Title,
 * StatusSymbol, HasStatus, Subtitle, HasSubtitle and CalendarName.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{

    /// <summary>
    /// Returns a new, unattached control on each call, and its bindings resolve only once a
    /// DataContext is set.
    /// </summary>
    internal static Control BuildEventRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("12,150,*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(4, 2, 4, 2)
        };
        grid.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

        var dot = new Ellipse
        {
            Width = 9,
            Height = 9,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0)
        };
        dot.Bind(Shape.FillProperty, new Binding("AccentBrush"));
        grid.Children.Add(dot);

        var time = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(time, 1);
        time.Classes.Add("caption");
        time.Classes.Add("numeric");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        grid.Children.Add(time);

        var details = new StackPanel { Spacing = 2 };
        Grid.SetColumn(details, 2);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var statusIcon = new SymbolIcon
        {
            IconVariant = IconVariant.Regular,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        statusIcon.Bind(SymbolIcon.SymbolProperty, new Binding("StatusSymbol"));
        statusIcon.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        // Foreground comes from the TextSecondary resource rather than from the data, and the
        // observable updates it if that resource changes.
        statusIcon.Bind(TemplatedControl.ForegroundProperty, statusIcon.GetResourceObservable("TextSecondary"));
        header.Children.Add(statusIcon);

        details.Children.Add(header);

        var subtitle = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
        details.Children.Add(subtitle);

        grid.Children.Add(details);

        // The width cap bounds the Auto column so a long calendar name gets an ellipsis instead of
        // taking the details column's width.
        var source = new TextBlock
        {
            MaxWidth = 220,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(source, 3);
        source.Classes.Add("caption");
        source.Bind(TextBlock.TextProperty, new Binding("CalendarName"));
        grid.Children.Add(source);

        return grid;
    }
}
