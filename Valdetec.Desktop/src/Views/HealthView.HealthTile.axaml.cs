/*
 * Builds, in code, the control tree for one health tile. The tile is a two-row grid: a header with
 * a status badge, title, age and chevron, and a body with a large value and unit, a detail caption
 * and a sparkline. Every shown value comes from a binding resolved against the inherited
 * DataContext, so the tile keeps no state of its own. Any item exposing Status, Title, Age, Value,
 * Unit, Detail, History and IsLine can fill it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.Controls;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class HealthView : UserControl
{

    private static Control BuildHealthTile()
    {
        // The header row takes its natural height and the star row gives the body the rest, where
        // bottom alignment pins the readings to the tile's foot.
        var tile = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 8
        };
        tile.Children.Add(header);

        var badge = new Border();
        badge.Classes.Add("healthTile");
        // The badge background and the sparkline stroke bind the same Status.Brush, so both always
        // show the same status colour.
        badge.Bind(Border.BackgroundProperty, new Binding("Status.Brush"));
        var badgeIcon = new SymbolIcon();
        badgeIcon.Bind(SymbolIcon.SymbolProperty, new Binding("Status.Symbol"));
        badge.Child = badgeIcon;
        header.Children.Add(badge);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var age = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(age, 2);
        age.Classes.Add("caption");
        age.Classes.Add("numeric");
        age.Bind(TextBlock.TextProperty, new Binding("Age"));
        header.Children.Add(age);

        var chevron = new SymbolIcon
        {
            Symbol = Symbol.ChevronRight,
            IconVariant = IconVariant.Regular,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(chevron, 3);
        // A resource observable, unlike a one-time lookup, keeps the chevron colour tracking
        // TextSecondary whenever that resource changes.
        chevron.Bind(TemplatedControl.ForegroundProperty, chevron.GetResourceObservable("TextSecondary"));
        header.Children.Add(chevron);

        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetRow(body, 1);
        tile.Children.Add(body);

        var readings = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        body.Children.Add(readings);

        var reading = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        reading.Classes.Add("numeric");

        // Value and unit are runs in one TextBlock, so they share a baseline and trim together as
        // one line.
        var value = new Run { FontSize = 26, FontWeight = FontWeight.SemiBold };
        value.Bind(Run.TextProperty, new Binding("Value"));
        reading.Inlines!.Add(value);
        // These three inlines put three spaces between the value and the unit.
        reading.Inlines.Add(" ");
        reading.Inlines.Add(new Run { Text = " " });
        reading.Inlines.Add(" ");

        var unit = new Run { FontSize = 13, FontWeight = FontWeight.SemiBold };
        unit.Bind(Run.TextProperty, new Binding("Unit"));
        unit.Bind(TextElement.ForegroundProperty, unit.GetResourceObservable("TextSecondary"));
        reading.Inlines.Add(unit);
        readings.Children.Add(reading);

        var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        readings.Children.Add(detail);

        // Fixed size keeps the chart in its Auto column, leaving the star column to the readings.
        var sparkline = new SparklineView
        {
            Width = 112,
            Height = 38,
            Margin = new Thickness(0, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(sparkline, 1);
        sparkline.Bind(SparklineView.ValuesProperty, new Binding("History"));
        sparkline.Bind(SparklineView.IsLineProperty, new Binding("IsLine"));
        sparkline.Bind(SparklineView.StrokeProperty, new Binding("Status.Brush"));
        // Raw keeps the chart out of the automation tree's content and control views, so assistive
        // tools read only the text.
        AutomationProperties.SetAccessibilityView(sparkline, AccessibilityView.Raw);
        body.Children.Add(sparkline);

        return tile;
    }
}
