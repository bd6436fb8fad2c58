/*
 * Builds in code, not markup, the control tree for one row of the space breakdown, and binds every
 * visible value to a property of whatever DataContext the row receives: Label, SizeText,
 * ShareText, Brush, Symbol, ToolTip, AutomationName, FillWidth and RestWidth. The row is a grid of
 * two lines and three columns. The share bar gets its proportion from two column widths rather
 * than from a computed pixel width, so the fill rescales whenever the track resizes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class SpaceExplorerView : UserControl
{
    /// <summary>
    /// One breakdown row: a coloured icon tile spanning both lines, the label and
    /// size on the first line, and a share bar with its caption on the second.
    /// </summary>
    private static Control BuildBreakdownRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 9,
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 4,
        };
        // Binding these on the grid itself gives the whole row one tooltip and one accessible
        // name.
        row.Bind(ToolTip.TipProperty, new Binding("ToolTip"));
        row.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var tile = new Border();
        row.Children.Add(tile);
        // The tile stays in the default column 0 and spans both lines.
        Grid.SetRowSpan(tile, 2);
        tile.Classes.Add("iconTile");
        tile.Bind(Border.BackgroundProperty, new Binding("Brush"));
        var icon = new SymbolIcon
        {
            IconVariant = IconVariant.Filled,
            FontSize = 12,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("Symbol"));
        tile.Child = icon;

        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        row.Children.Add(labelPanel);
        Grid.SetColumn(labelPanel, 1);
        // The width cap plus ellipsis keeps a long label from crowding the size text in column 2.
        var label = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 170,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        labelPanel.Children.Add(label);

        var size = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(size);
        Grid.SetColumn(size, 2);
        size.Classes.Add("numeric");
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));

        var track = new Border
        {
            Height = 5,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
        };
        row.Children.Add(track);
        Grid.SetRow(track, 1);
        Grid.SetColumn(track, 1);
        // A resource observable, rather than a one-time lookup, means the track updates if the
        // BarTrack resource changes.
        track.Bind(Border.BackgroundProperty, track.GetResourceObservable("BarTrack"));

        var barGrid = new Grid();
        track.Child = barGrid;
        var fillColumn = new ColumnDefinition();
        // A ColumnDefinition does not inherit DataContext, so the binding reads it through
        // barGrid. For example, widths of 3* and 7* would give the fill 30% of the track.
        fillColumn.Bind(ColumnDefinition.WidthProperty, new Binding("DataContext.FillWidth") { Source = barGrid });
        barGrid.ColumnDefinitions.Add(fillColumn);
        var restColumn = new ColumnDefinition();
        restColumn.Bind(ColumnDefinition.WidthProperty, new Binding("DataContext.RestWidth") { Source = barGrid });
        barGrid.ColumnDefinitions.Add(restColumn);

        // The fill sits in the default column 0, and the track's clipping keeps its rounded ends
        // inside the track.
        var fill = new Border { CornerRadius = new CornerRadius(3) };
        fill.Bind(Border.BackgroundProperty, new Binding("Brush"));
        barGrid.Children.Add(fill);

        var share = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(share);
        Grid.SetRow(share, 1);
        // The share caption sits under the size text in column 2.
        Grid.SetColumn(share, 2);
        share.Classes.Add("caption");
        share.Classes.Add("numeric");
        share.Bind(TextBlock.TextProperty, new Binding("ShareText"));

        return row;
    }
}
