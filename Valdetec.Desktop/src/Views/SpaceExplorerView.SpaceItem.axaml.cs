/*
 * Builds in code the visual tree for one entry of the space explorer, a three-by-three grid whose
 * cells get their content from bindings to the entry's data context. An accent-coloured icon tile
 * spans every row of the first column. The name and size sit on the first row and the details and
 * share on the second. A path spanning the last two columns fills the third row only when HasPath
 * is true.
 */
namespace Valdetec.Desktop.Views
{
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Styling;
    using FluentIcons.Avalonia;
    using FluentIcons.Common;

    public sealed partial class SpaceExplorerView : UserControl
    {
        /// <summary>
        /// Each call returns a fresh, unbound tree, so it can act as a per-item template; no
        /// DataContext is set here, so the bindings resolve only once the caller assigns one.
        /// </summary>
        private static Control BuildSpaceItem()
        {
            // Only the middle column is star-sized, so long names and paths are trimmed while the
            // Auto columns keep the icon and the size/share figures at full width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 9,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                RowSpacing = 3,
            };
            grid.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
            grid.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

            var iconTile = new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            // Spanning all three rows keeps the tile beside the whole text block, and the top
            // alignment with a 2-pixel margin lines it up with the first text row.
            Grid.SetRowSpan(iconTile, 3);
            iconTile.Classes.Add("iconTile");
            iconTile.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));

            var icon = new SymbolIcon
            {
                IconVariant = IconVariant.Filled,
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.Bind(SymbolIcon.SymbolProperty, new Binding("Symbol"));
            iconTile.Child = icon;
            grid.Children.Add(iconTile);

            var name = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(name, 1);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            var size = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(size, 2);
            size.Classes.Add("numeric");
            size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
            grid.Children.Add(size);

            var details = new TextBlock();
            Grid.SetRow(details, 1);
            Grid.SetColumn(details, 1);
            details.Classes.Add("caption");
            details.Classes.Add("numeric");
            details.Bind(TextBlock.TextProperty, new Binding("DetailText"));
            grid.Children.Add(details);

            var share = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetRow(share, 1);
            Grid.SetColumn(share, 2);
            share.Classes.Add("caption");
            share.Classes.Add("numeric");
            share.Bind(TextBlock.TextProperty, new Binding("ShareText"));
            grid.Children.Add(share);

            // Spanning columns 1 and 2 lets the path also use the width under the size and share
            // figures before trimming starts.
            var path = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetRow(path, 2);
            Grid.SetColumn(path, 1);
            Grid.SetColumnSpan(path, 2);
            path.Classes.Add("caption");
            path.Classes.Add("mono");
            path.Bind(TextBlock.TextProperty, new Binding("Path"));
            // When HasPath is false the path is hidden, so the Auto-height third row takes no
            // space for its content.
            path.Bind(Visual.IsVisibleProperty, new Binding("HasPath"));
            grid.Children.Add(path);

            return grid;
        }
    }
}
