/*
 * Builds, in code, the controls of the calendar's time grid: event bars, the button for days with
 * more events than fit, hour labels for the time axis and the time panel. Each builder returns a
 * fresh control whose data bindings read from whatever data context it receives. Commands are
 * instead resolved through ViewModelBinding against the data context of the nearest enclosing
 * UserControl.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.Controls;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{
    // Bar for a single placed event, with a ring drawn over it while the event is selected.
    private static Control BuildEventBar()
    {
        var panel = new Panel();

        var bar = new Button();
        panel.Children.Add(bar);
        bar.Classes.Add("eventBar");
        // Adds the "cancelled" style class to the bar while Event.IsCancelled is true and removes
        // it otherwise.
        bar.BindClass("cancelled", new Binding("Event.IsCancelled"), null);
        bar.Bind(TemplatedControl.BackgroundProperty, new Binding("Event.Background"));
        bar.Bind(TemplatedControl.BorderBrushProperty, new Binding("Event.BorderBrush"));
        // Border thickness and corner radius come from the item itself, not from its Event, unlike
        // the colours above.
        bar.Bind(TemplatedControl.BorderThicknessProperty, new Binding("BorderThickness"));
        bar.Bind(TemplatedControl.CornerRadiusProperty, new Binding("CornerRadius"));
        bar.Bind(ToolTip.TipProperty, new Binding("Event.Tooltip"));
        bar.Bind(AutomationProperties.NameProperty, new Binding("Event.Tooltip"));
        // The item's data context does not carry the command, so it is looked up on the enclosing
        // view; the clicked event becomes its parameter.
        bar.Bind(Button.CommandProperty, ViewModelBinding("OpenEventBodyCommand"));
        bar.Bind(Button.CommandParameterProperty, new Binding("Event"));

        var title = new TextBlock();
        bar.Content = title;
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var ring = new Border();
        // Added after the bar so the Panel draws the ring on top of it.
        panel.Children.Add(ring);
        ring.Classes.Add("selectionRing");
        ring.Bind(Border.BorderThicknessProperty, new Binding("SelectionThickness"));
        ring.Bind(Visual.IsVisibleProperty, new Binding("Event.IsSelected"));

        return panel;
    }

    // Button listing every event of a day that has more events than fit.
    private static Control BuildMoreEventsButton()
    {
        var button = new Button();
        button.Classes.Add("moreEvents");
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        ToolTip.SetTip(button, "Show every event on this day");
        button.Bind(Button.CommandProperty, ViewModelBinding("ShowDayEventsCommand"));
        // Passes the day's Date, so the command knows which day to list.
        button.Bind(Button.CommandParameterProperty, new Binding("Date"));
        return button;
    }

    // Label for one hour row of the time axis.
    private static Control BuildHourLabel()
    {
        var panel = new Panel();
        // A fixed height keeps each label row in step with the time panel's HourHeight.
        panel.Height = HourHeight;

        var label = new TextBlock();
        panel.Children.Add(label);
        label.Classes.Add("caption");
        label.Classes.Add("numeric");
        // A path-less binding shows the data context itself as the label text.
        label.Bind(TextBlock.TextProperty, new Binding());
        label.HorizontalAlignment = HorizontalAlignment.Right;
        label.VerticalAlignment = VerticalAlignment.Top;
        // The negative top margin lifts the label 8 units above the row's top edge, so it sits
        // across the hour line.
        label.Margin = new Thickness(0, -8, 8, 0);

        return panel;
    }

    private static Control BuildTimePanel()
    {
        var panel = new CalendarTimePanel();
        // Template priority ranks below a local value, so a value set locally on the panel still
        // replaces this one.
        panel.SetValue(CalendarTimePanel.HourHeightProperty, HourHeight, BindingPriority.Template);
        return panel;
    }

    /// <summary>
    /// Prefixes the path with DataContext, so "ShowDayEventsCommand" becomes
    /// "DataContext.ShowDayEventsCommand", read from the nearest UserControl ancestor.
    /// </summary>
    private static Binding ViewModelBinding(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(UserControl)
        }
    };
}
