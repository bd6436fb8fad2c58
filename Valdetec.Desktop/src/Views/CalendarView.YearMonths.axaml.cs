/*
 * Builds each month block of the calendar's year view in code and supplies the panel that lays
 * those blocks out. The panel's column count follows MonthColumns. Each block holds a header
 * button showing Title and Summary, a weekday-name row, and a day grid whose cells come from
 * BuildYearDayCell. Month, Days and the header texts bind to the month item. The command and the
 * weekday names go through FromPage with a DataContext. path.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{

    private static ITemplate<Panel?> CreateYearMonthsPanel() =>
        new FuncTemplate<Panel?>(() =>
        {
            var grid = new UniformGrid();
            // The binding tracks MonthColumns, so a change to it re-flows the existing months into
            // a new column count.
            grid.Bind(UniformGrid.ColumnsProperty, new Binding("MonthColumns"));
            return grid;
        });

    /// <summary>
    /// Both lambda arguments are ignored. Every value in the built control comes from bindings
    /// against its inherited DataContext.
    /// </summary>
    private static IDataTemplate CreateYearMonthTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildYearMonth());

    private static Control BuildYearMonth()
    {
        var month = new StackPanel
        {
            Margin = new Thickness(10, 8, 10, 8),
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var title = new TextBlock();
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var summary = new TextBlock();
        summary.Classes.Add("caption");
        summary.Classes.Add("numeric");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summary.VerticalAlignment = VerticalAlignment.Center;

        var header = new Button();
        header.Classes.Add("monthTitle");
        header.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        // Clicking the header runs OpenMonthCommand with this item's Month as the parameter.
        header.Bind(Button.CommandProperty, FromPage("DataContext.OpenMonthCommand"));
        header.Bind(Button.CommandParameterProperty, new Binding("Month"));
        header.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { title, summary }
        };
        month.Children.Add(header);

        var weekdays = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 7 }),
            ItemTemplate = new FuncDataTemplate<string>((_, _) =>
            {
                var name = new TextBlock { Width = 28, TextAlignment = TextAlignment.Center };
                name.Classes.Add("caption");
                // A path-less Binding binds to the item itself, which here is each weekday name
                // string.
                name.Bind(TextBlock.TextProperty, new Binding());
                return name;
            })
        };
        weekdays.Bind(ItemsControl.ItemsSourceProperty, FromPage("DataContext.WeekdayNames"));
        month.Children.Add(weekdays);

        var days = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 7, Rows = 6 }),
            ItemTemplate = new FuncDataTemplate<CalendarYearDayViewModel>((_, _) => BuildYearDayCell())
        };
        days.Bind(ItemsControl.ItemsSourceProperty, new Binding("Days"));
        month.Children.Add(days);

        return month;
    }
}
