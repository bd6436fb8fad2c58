/*
 * Builds the health section's controls in code rather than markup: a header bound to ShowHeader,
 * Title and Summary, over a DeferredChartGrid sized by ChartCount. Each grid slot shows a chart
 * part: an ItemsControl over Cards, laid out in a ChartGridPanel. Each card is a command button
 * whose visuals come from BuildChartCardContent inside a DeferredUntilSeen.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class HealthView : UserControl
{

    /// <summary>
    /// The factory calls build on every template instantiation, giving each item its own controls
    /// and its own NameScope instead of sharing one control tree.
    /// </summary>
    private static DataTemplate CreateTemplate<T>(Func<Control> build)
    {
        return new DataTemplate
        {
            DataType = typeof(T),
            Content = new Func<IServiceProvider?, object?>(_ => new TemplateResult<Control>(build(), new NameScope()))
        };
    }

    private static Control BuildHealthSection()
    {
        var section = new StackPanel { Spacing = 8 };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        header.Bind(Visual.IsVisibleProperty, new Binding("ShowHeader"));

        var title = new TextBlock();
        title.Classes.Add("strong");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        summary.Classes.Add("caption");
        summary.Classes.Add("numeric");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        header.Children.Add(summary);

        section.Children.Add(header);

        var grid = new DeferredChartGrid();
        grid.Bind(DeferredChartGrid.CountProperty, new Binding("ChartCount"));
        // Card height follows the HealthCardHeight resource through an observable, so it updates
        // when the resource lookup result changes.
        grid.Bind(DeferredChartGrid.CardHeightProperty, grid.GetResourceObservable("HealthCardHeight"));
        grid.MinColumnWidth = 270;
        grid.Spacing = 12;
        // Column width and spacing match the values BuildChartPanel gives each part's inner panel,
        // keeping outer and inner layouts consistent.
        grid.ContentTemplate = CreateTemplate<HealthChartPartViewModel>(BuildChartPart);
        section.Children.Add(grid);

        return section;
    }

    private static Control BuildChartPart()
    {
        var items = new ItemsControl();
        items.Classes.Add("chartCards");
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cards"));
        items.ItemsPanel = new FuncTemplate<Panel?>(BuildChartPanel);
        items.ItemTemplate = CreateTemplate<HealthChartCardViewModel>(BuildChartCard);
        return items;
    }

    private static Panel BuildChartPanel()
    {
        var panel = new ChartGridPanel();
        // The value is set at template priority rather than as a local value, so a local value set
        // later still overrides it.
        panel.SetValue(ChartGridPanel.MinColumnWidthProperty, 270d, BindingPriority.Template);
        panel.SetValue(ChartGridPanel.SpacingProperty, 12d, BindingPriority.Template);
        return panel;
    }

    private static Control BuildChartCard()
    {
        var card = new Button();
        card.Classes.Add("healthCard");
        card.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        // Spoken supplies the accessible name, since the button's visible content is deferred and
        // may not exist yet.
        card.Bind(AutomationProperties.NameProperty, new Binding("Spoken"));

        var deferred = new DeferredUntilSeen
        {
            ContentTemplate = CreateTemplate<HealthChartCardViewModel>(BuildChartCardContent)
        };
        card.Content = deferred;

        return card;
    }
}
