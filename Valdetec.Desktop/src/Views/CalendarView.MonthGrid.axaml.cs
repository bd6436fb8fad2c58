/*
 * Builds, in code, the control that shows one day of a month grid, and binds it to a per-day item
 * as its DataContext. The header holds the day-number button, a backup icon and a button counting
 * hidden events. A list of event bars sits below the header. Both buttons reach back to the page's
 * DataContext for the select-day command and the label style.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

/// <summary>Month grid.</summary>
public sealed partial class CalendarView : UserControl
{
    /// <summary>
    /// Resolves the path against the nearest UserControl ancestor, so page-level members are
    /// reachable from inside a cell whose own DataContext is the day item.
    /// </summary>
    private static Binding FromPage(string path) => new Binding(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static Control BuildDayCell()
    {
        var cell = new Border();
        cell.Classes.Add("calendarDay");
        // The negated path applies the "outside" class only when IsInMonth is false.
        cell.BindClass("outside", new Binding("!IsInMonth"), null);
        cell.BindClass("selected", new Binding("IsSelected"), null);

        var dock = new DockPanel();
        cell.Child = dock;

        // Column 2 is an empty star column that pushes the more-events button to the right edge.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 4
        };
        // Docking the header on top lets the last child, the slots list, fill the remaining space.
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        var dayButton = new Button();
        dayButton.Classes.Add("dayNumber");
        dayButton.BindClass("today", new Binding("IsToday"), null);
        dayButton.Bind(ContentControl.ContentProperty, new Binding("DayNumber"));
        dayButton.Bind(AutomationProperties.NameProperty, new Binding("AutomationLabel"));
        dayButton.Bind(Button.CommandProperty, FromPage("DataContext.SelectDayCommand"));
        // An empty binding passes the day item itself as the parameter, so the command knows which
        // day was clicked.
        dayButton.Bind(Button.CommandParameterProperty, new Binding());
        header.Children.Add(dayButton);

        var backupIcon = new SymbolIcon
        {
            Symbol = Symbol.Archive,
            IconVariant = IconVariant.Filled,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(backupIcon, 1);
        // A resource observable keeps the brush in step if the WarningBrush resource changes
        // later.
        backupIcon.Bind(TemplatedControl.ForegroundProperty, backupIcon.GetResourceObservable("WarningBrush"));
        backupIcon.Bind(Visual.IsVisibleProperty, new Binding("HasBackup"));
        ToolTip.SetTip(backupIcon, "This backup was made on this day");
        header.Children.Add(backupIcon);

        var moreButton = new Button();
        Grid.SetColumn(moreButton, 3);
        moreButton.Classes.Add("moreEvents");
        moreButton.Bind(Visual.IsVisibleProperty, new Binding("HasHiddenEvents"));
        moreButton.Bind(AutomationProperties.NameProperty, new Binding("AutomationLabel"));
        ToolTip.SetTip(moreButton, "Show every event on this day");
        moreButton.Bind(Button.CommandProperty, FromPage("DataContext.SelectDayCommand"));
        moreButton.Bind(Button.CommandParameterProperty, new Binding());

        // Both labels share one panel, and their opposite bindings show only one: with three
        // hidden events, the text reads "+3 more" or "+3".
        var moreLabels = new Panel();
        moreButton.Content = moreLabels;

        var longLabel = new TextBlock();
        longLabel.Bind(TextBlock.TextProperty, new Binding("HiddenEventCount") { StringFormat = "+{0} more" });
        longLabel.Bind(Visual.IsVisibleProperty, FromPage("DataContext.UseLongMoreLabel"));
        moreLabels.Children.Add(longLabel);

        var shortLabel = new TextBlock();
        shortLabel.Bind(TextBlock.TextProperty, new Binding("HiddenEventCount") { StringFormat = "+{0}" });
        shortLabel.Bind(Visual.IsVisibleProperty, FromPage("!DataContext.UseLongMoreLabel"));
        moreLabels.Children.Add(shortLabel);

        header.Children.Add(moreButton);

        // Each slot item gets a control built by BuildEventBar.
        var slots = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<CalendarSlotViewModel>((_, _) => BuildEventBar())
        };
        slots.Bind(ItemsControl.ItemsSourceProperty, new Binding("Slots"));
        dock.Children.Add(slots);

        return cell;
    }
}
