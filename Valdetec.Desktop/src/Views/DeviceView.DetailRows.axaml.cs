/*
 * Defines in code the item templates for a list of label and value detail rows. The panel template
 * stacks rows with 9 pixels between them, and the data template builds a fresh two-column grid for
 * each item, binding by name to that item's Label and Value.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valdetec.Desktop.Views
{
    public sealed partial class DeviceView
    {
        // Panel that stacks the detail rows.
        private static readonly ITemplate<Panel?> DetailsPanelTemplate =
            new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 9d });

        // One detail row: a muted label on the left and a selectable value on the right.
        private static readonly IDataTemplate DetailRowTemplate =
            new FuncDataTemplate<object>((_, _) =>
            {
                // The fixed 190-pixel first column lines labels up across all rows; the star
                // column takes the rest, so a 600-pixel row leaves 394 for the value.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(190d, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1d, GridUnitType.Star))
                    },
                    ColumnSpacing = 16d
                };

                var label = new TextBlock();
                grid.Children.Add(label);
                label.Classes.Add("muted");
                label.VerticalAlignment = VerticalAlignment.Center;
                // The path resolves at runtime against the row's data context, since the template
                // accepts any object.
                label.Bind(TextBlock.TextProperty, new Binding("Label"));

                var value = new SelectableTextBlock();
                grid.Children.Add(value);
                // Without this the value defaults to column 0 and overlaps the label.
                Grid.SetColumn(value, 1);
                value.VerticalAlignment = VerticalAlignment.Center;
                // Long values wrap and make the row taller rather than running past the star
                // column.
                value.TextWrapping = TextWrapping.Wrap;
                value.Bind(TextBlock.TextProperty, new Binding("Value"));

                return grid;
            });
    }
}
