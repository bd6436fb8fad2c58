/*
 * Builds fresh controls for a bar chart: a bar cell whose height, fill and tooltip come from its
 * data item, a one-row grid, a caption label and a horizontal row. The methods keep no state and
 * never use the service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace Valdetec.Desktop.Views;

public sealed partial class RecordsView : UserControl
{
    private partial class XamlClosure_28
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            Panel panel = new Panel();
            panel.Background = new ImmutableSolidColorBrush(16777215u);
            panel.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

            // Bottom alignment makes the bar rise from the panel's base by its bound BarHeight,
            // and only its top corners are rounded.
            Border bar = new Border();
            panel.Children.Add(bar);
            bar.Margin = new Thickness(1.0, 0.0, 1.0, 0.0);
            bar.VerticalAlignment = VerticalAlignment.Bottom;
            bar.CornerRadius = new CornerRadius(2.0, 2.0, 0.0, 0.0);
            bar.Bind(Layoutable.HeightProperty, new Binding("BarHeight"));
            bar.Bind(Border.BackgroundProperty, new Binding("Brush"));
            return panel;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            UniformGrid uniformGrid = new UniformGrid();
            // A single row puts every child on one line in equal-width columns.
            uniformGrid.Rows = 1;
            return uniformGrid;
        }

        public static object Build_9(IServiceProvider serviceProvider)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Classes.Add("caption");
            textBlock.Classes.Add("numeric");
            // A binding with no path shows the data item itself as text.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        public static object Build_10(IServiceProvider serviceProvider)
        {
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            // Gap between children is the class's ColumnGap.
            stackPanel.Spacing = ColumnGap;
            return stackPanel;
        }
    }
}
