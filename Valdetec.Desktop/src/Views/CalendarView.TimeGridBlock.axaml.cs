/*
 * Builds the visual for one time-grid event as a fixed-height panel that stacks a clickable bar, a
 * clickable dot row and a selection ring in the same space. Each part binds to the per-event item
 * in its data context for visibility, layout values and event details. Commands and the times
 * toggle come from the page view-model through PageBinding. Both clickable parts run
 * OpenEventCommand with the item's Event as the parameter, so a click opens the event whichever
 * part is visible.
 */
using global::Avalonia;
using global::Avalonia.Automation;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Controls.Shapes;
using global::Avalonia.Data;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Media;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{
        /// <summary>
        /// Builds one event block of the time grid: a bar for longer events, a
        /// dot row for short ones, and a ring shown while the event is selected.
        /// </summary>
        private Control BuildBlock()
        {
            // Border thickness, corner radius and margin are bound from the item rather than set
            // here, so the item decides how the bar sits within its slot. The tooltip text also
            // serves as the accessible name, giving screen readers the same description a mouse
            // user sees.
            Button bar = new()
            {
                Classes = { "eventBar" },
                [!Visual.IsVisibleProperty] = new Binding("ShowsBar"),
                [!TemplatedControl.BackgroundProperty] = new Binding("Event.Background"),
                [!TemplatedControl.BorderBrushProperty] = new Binding("Event.Accent"),
                [!TemplatedControl.BorderThicknessProperty] = new Binding("LayoutBorderThickness"),
                [!TemplatedControl.CornerRadiusProperty] = new Binding("LayoutCornerRadius"),
                [!Layoutable.MarginProperty] = new Binding("LayoutMargin"),
                [!ToolTip.TipProperty] = new Binding("Event.Tooltip"),
                [!AutomationProperties.NameProperty] = new Binding("Event.Tooltip"),
                [!Button.CommandProperty] = PageBinding("OpenEventCommand"),
                [!Button.CommandParameterProperty] = new Binding("Event"),
                Content = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Label"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            };
            // Adds or removes the "cancelled" style class as Event.IsCancelled changes, letting
            // styles mark cancelled events without a separate control.
            bar.BindClass("cancelled", new Binding("Event.IsCancelled"), null);

            // Uses the same command, parameter, tooltip and accessible name as the bar, so either
            // form behaves the same when clicked.
            Button dot = new()
            {
                Classes = { "eventDot" },
                [!Visual.IsVisibleProperty] = new Binding("ShowsDot"),
                [!ToolTip.TipProperty] = new Binding("Event.Tooltip"),
                [!AutomationProperties.NameProperty] = new Binding("Event.Tooltip"),
                [!Button.CommandProperty] = PageBinding("OpenEventCommand"),
                [!Button.CommandParameterProperty] = new Binding("Event"),
                Content = new DockPanel
                {
                    HorizontalSpacing = 5,
                    Children =
                    {
                        new Ellipse
                        {
                            // The accent dot and the time label dock left in that order; the
                            // undocked title comes last, so the DockPanel gives it the remaining
                            // width, where it is trimmed with an ellipsis.
                            [DockPanel.DockProperty] = Dock.Left,
                            Width = 7, Height = 7,
                            [!Shape.FillProperty] = new Binding("Event.Accent"),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new TextBlock
                        {
                            [DockPanel.DockProperty] = Dock.Left,
                            Classes = { "numeric" },
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                            [!TextBlock.TextProperty] = new Binding("Event.TimeLabel"),
                            [!Visual.IsVisibleProperty] = PageBinding("ShowTimes"),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Event.Title"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
            };
            // Applies the same cancelled styling to the dot form as to the bar.
            dot.BindClass("cancelled", new Binding("Event.IsCancelled"), null);

            // If Event.IsSelected cannot be resolved, the fallback value keeps the ring hidden
            // instead of leaving its visibility undefined.
            var selection = new Border
            {
                Classes = { "selectionRing" },
                [!Layoutable.MarginProperty] = new Binding("SelectionMargin"),
                [!Border.BorderThicknessProperty] = new Binding("SelectionBorderThickness"),
                [!Border.CornerRadiusProperty] = new Binding("SelectionCornerRadius"),
                [!Visual.IsVisibleProperty] = new Binding("Event.IsSelected") { FallbackValue = "False" },
            };
            // Panel places every child over the same area, and later children draw on top, so the
            // selection ring is drawn above whichever of bar or dot is showing.
            var overlay = new Panel { Children = { bar, dot, selection } };
            // The height is pinned to SlotHeight, so the block does not grow or shrink with its
            // text content.
            overlay.Height = SlotHeight;
            return overlay;
        }

        // Binds to the page view-model that is the data context of the
        // enclosing user control.
        private static Binding PageBinding(string path) => new("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        };
}
