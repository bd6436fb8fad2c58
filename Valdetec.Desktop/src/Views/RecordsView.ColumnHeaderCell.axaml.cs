/*
 * Builds one column header cell for the records grid from code rather than markup. Everything
 * binds against the cell's DataContext, which must expose Header and a Column object. The cell is
 * a single-cell Grid holding a sort button and a resize Thumb. The button sends its Column to the
 * enclosing view's sort command. The Thumb's drag, double-tap and key events go to handlers of
 * this class.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Valdetec.Desktop.Views
{
    /// <summary>
    /// Grid for records. Column headers are buttons with click-to-sort and
    /// resizable widths handled by a drag-grip in each header.
    /// </summary>
    public sealed partial class RecordsView : UserControl
    {

        private Control BuildColumnHeaderCell()
        {
            var cell = new Grid();
            // Width is bound on the outer cell, so the header button and the resize grip both
            // follow the column's current width.
            cell.Bind(Layoutable.WidthProperty, new Binding("Column.Width"));
            cell.Bind(Visual.IsVisibleProperty, new Binding("Column.IsVisible"));

            var header = new Button
            {
                Margin = new Thickness(-6, -8, 0, -8),
                Padding = new Thickness(6, 9, 2, 9),
                CornerRadius = new CornerRadius(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                FontWeight = FontWeight.Normal
            };
            header.Classes.Add("columnHeader");
            // The "sorted" style class toggles with Column.IsSorted, so styles can mark the active
            // sort column.
            header.BindClass("sorted", new Binding("Column.IsSorted"), null);
            header.Bind(TemplatedControl.FontSizeProperty, header.GetResourceObservable("FontSizeCaption"));
            // The binding walks up to the nearest UserControl ancestor, so the command comes from
            // that control's DataContext, not from the cell's.
            header.Bind(Button.CommandProperty, new Binding("DataContext.SortColumnCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            header.Bind(Button.CommandParameterProperty, new Binding("Column"));
            header.Bind(ToolTip.TipProperty, new Binding("Column.ToolTip"));
            header.Bind(AutomationProperties.NameProperty, new Binding("Column.AutomationName"));

            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 4
            };

            var title = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Header"));
            content.Children.Add(title);

            var sortIcon = new SymbolIcon
            {
                IconVariant = IconVariant.Regular,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(sortIcon, 1);
            sortIcon.Bind(SymbolIcon.SymbolProperty, new Binding("Column.SortIcon"));
            // The icon shows only while this column is sorted.
            sortIcon.Bind(Visual.IsVisibleProperty, new Binding("Column.IsSorted"));
            content.Children.Add(sortIcon);

            header.Content = content;
            cell.Children.Add(header);

            // The Thumb is added after the button in the same grid cell, so it is drawn on top of
            // the header and receives pointer input first.
            var resizer = new Thumb();
            resizer.Classes.Add("columnResizer");
            resizer.DragDelta += OnColumnResizeDragDelta;
            resizer.DoubleTapped += OnColumnResizeDoubleTapped;
            resizer.KeyDown += OnColumnResizeKeyDown;
            ToolTip.SetTip(resizer, "Drag to resize. Double-click to reset. Use Left and Right when focused.");
            resizer.Bind(AutomationProperties.NameProperty, new Binding("Column.ResizerAutomationName"));
            cell.Children.Add(resizer);

            return cell;
        }
    }
}
