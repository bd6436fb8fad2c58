/*
 * Builds calendar template controls in code: a fixed-size day button for the year view and a
 * horizontal entry row, both driven by bindings to the item's data context. It also has a brush
 * lookup with a fallback. The day cell takes its selection command from the enclosing
 * UserControl's view model and passes its own date as the parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{
    private static IBrush Brush(object? key, IBrush fallback)
    {
        // Returns the fallback when the key is missing from the application resources or resolves
        // to something that is not a brush.
        if (!Application.Current.TryFindResource(key, out var resource)
            || resource is not IBrush brush)
        {
            return fallback;
        }
        return brush;
    }

    private static Control BuildYearDayCell()
    {
        // The fixed 28 by 28 panel keeps the cell's slot sized even when the button is hidden for
        // a cell without a date.
        var panel = new Panel
        {
            Width = 28,
            Height = 28
        };

        var button = new Button();
        panel.Children.Add(button);
        button.Classes.Add("yearDay");
        // Each class is applied only while its bound flag is true, so styles can target level,
        // today and backup states.
        button.BindClass("level1", new Binding("IsLevel1"), null);
        button.BindClass("level2", new Binding("IsLevel2"), null);
        button.BindClass("level3", new Binding("IsLevel3"), null);
        button.BindClass("today", new Binding("IsToday"), null);
        button.BindClass("backup", new Binding("HasBackup"), null);
        button.Bind(Visual.IsVisibleProperty, new Binding("HasDate"));
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        button.Bind(AutomationProperties.NameProperty, new Binding("Tooltip"));
        // Takes the command from the nearest UserControl ancestor's data context rather than from
        // the cell's own item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectDayCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Date"));

        return panel;
    }

    private static Control BuildEntryRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var title = new TextBlock();
        row.Children.Add(title);
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // Follows the TextPrimary resource as an observable, so the colour updates when the
        // resource changes.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));

        var backupMark = new Border();
        row.Children.Add(backupMark);
        backupMark.Classes.Add("backupMark");
        backupMark.Bind(Visual.IsVisibleProperty, new Binding("IsBackup"));

        var backupText = new TextBlock();
        backupMark.Child = backupText;
        backupText.Bind(TextBlock.TextProperty, new Binding("BackupText"));

        var time = new TextBlock();
        row.Children.Add(time);
        time.Classes.Add("caption");
        time.Classes.Add("numeric");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        time.VerticalAlignment = VerticalAlignment.Center;

        return row;
    }
}
