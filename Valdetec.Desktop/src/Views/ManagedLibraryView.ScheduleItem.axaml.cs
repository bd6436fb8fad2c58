/*
 * Builds in code the card that shows one schedule entry in a list. The static template calls
 * BuildScheduleItem for each item and ignores its arguments, so every binding inside resolves
 * against the DataContext the card inherits from its list item. Text rows bind to named properties
 * of that item, and brushes and corner radius come from resources looked up by key. CreateCaption
 * gives the secondary rows one shared wrapped, captioned style.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class ManagedLibraryView : UserControl
{
    /// <summary>
    /// FuncDataTemplate&lt;object&gt; matches any item type, and each call builds a fresh tree, so
    /// no control is shared between items.
    /// </summary>
    private static readonly IDataTemplate ScheduleItemTemplate =
        new FuncDataTemplate<object>((_, _) => BuildScheduleItem());

    private static Control BuildScheduleItem()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 6, 10)
        };
        // Resource observables re-apply the value whenever the keyed resource changes, not just
        // once at creation.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceAlt"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtle"));
        border.Bind(Border.CornerRadiusProperty, border.GetResourceObservable("RadiusSm"));

        // Three columns: icon sized to content, details taking the remaining width, and the delete
        // button sized to content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        border.Child = grid;

        var icon = new SymbolIcon
        {
            Symbol = Symbol.ArchiveClock,
            IconVariant = IconVariant.Regular,
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("AccentBrush"));
        grid.Children.Add(icon);

        var details = new StackPanel { Spacing = 2 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Classes.Add("strong");
        name.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
        details.Children.Add(name);

        var cron = new TextBlock { TextWrapping = TextWrapping.Wrap };
        cron.Bind(TextBlock.TextProperty, new Binding("FrequencyText"));
        details.Children.Add(cron);

        details.Children.Add(CreateCaption("NextRunDescription"));
        details.Children.Add(CreateCaption("StateText"));
        details.Children.Add(CreateCaption("KeepText"));

        var lastRunResult = CreateCaption("CompletedNoteText");
        // Hidden unless the item reports a completed note, so no empty row takes space.
        lastRunResult.Bind(Visual.IsVisibleProperty, new Binding("HasCompletedNote"));
        details.Children.Add(lastRunResult);

        var errorPanel = new StackPanel { Spacing = 2 };
        // Title and detail sit in one panel so a single flag shows or hides both together.
        errorPanel.Bind(Visual.IsVisibleProperty, new Binding("HasAttemptProblem"));
        details.Children.Add(errorPanel);

        var errorTitle = CreateCaption("LastAttemptText");
        errorTitle.Bind(TextBlock.ForegroundProperty, errorTitle.GetResourceObservable("WarningOnSoft"));
        errorPanel.Children.Add(errorTitle);
        errorPanel.Children.Add(CreateCaption("AttemptProblemText"));

        var deleteButton = new Button();
        Grid.SetColumn(deleteButton, 2);
        deleteButton.Classes.Add("icon");
        // The item's DataContext is the schedule itself, so the command is looked up on the
        // DataContext of the nearest ItemsControl ancestor instead.
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteScheduleCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less Binding passes the item's own DataContext, so the command receives the
        // schedule to delete.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(deleteButton, "Delete schedule");
        AutomationProperties.SetName(deleteButton, "Delete schedule");
        deleteButton.Content = new SymbolIcon
        {
            Symbol = Symbol.Dismiss,
            IconVariant = IconVariant.Regular,
            FontSize = 14
        };
        grid.Children.Add(deleteButton);

        return border;
    }

    private static TextBlock CreateCaption(string path)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("caption");
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
