/*
 * Builds, in code, the detail page for one health chart: a header with a back button and two
 * export buttons, a title row with the metric's tile, a row for choosing the range and stepping
 * between periods, and a card holding the headline value, summary and chart. The method sets no
 * DataContext, so plain bindings such as Title, Ranges, Dates and Model resolve against whatever
 * DataContext the returned control inherits. The back button is the exception: it reaches up to
 * the enclosing UserControl for its command. Range options are laid out by BuildRangeOptionsPanel,
 * and each option is built by BuildRangeOption.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.Charts;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using SkiaSharp;

namespace Valdetec.Desktop.Views;

/// <summary>Sleep, HRV and resting heart rate, one chart at a time</summary>
public sealed partial class HealthView : UserControl
{
    private Control BuildChartDetail()
    {
        // The rows are header, title, range and card. Only the card row is "*", so it takes all
        // leftover height. Any child given no Grid.SetRow, like the header, lands in row 0.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };

        // Header: back to the overview, exports on the right
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        // Chevron plus text gives a visible "All charts" link. The "quiet" class is added just
        // below.
        var backButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 4, 10, 4),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new SymbolIcon
                    {
                        Symbol = Symbol.ChevronLeft,
                        IconVariant = IconVariant.Regular,
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = "All charts" },
                },
            },
        };
        backButton.Classes.Add("quiet");
        // This binding resolves from the first UserControl above the button, not from the detail's
        // own DataContext. Closing the detail is a command on that control's DataContext.Charts,
        // while every other binding here reads the inherited chart data.
        backButton.Bind(Button.CommandProperty, new Binding("DataContext.Charts.CloseDetailCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // The visible label is only "All charts", so screen readers get the fuller "Back to all
        // charts".
        AutomationProperties.SetName(backButton, "Back to all charts");
        header.Children.Add(backButton);

        var exportPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Column 2 is the right-hand Auto column. The "*" column 1 between them absorbs spare
        // width, which pushes the exports to the far right.
        Grid.SetColumn(exportPanel, 2);

        var saveNumbersButton = new Button
        {
            Content = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = "Save numbers…" },
        };
        // This command and SaveCommand are looked up on the inherited DataContext, the same object
        // that supplies Title and Model.
        saveNumbersButton.Bind(Button.CommandProperty, new Binding("SaveNumbersCommand"));
        ToolTip.SetTip(saveNumbersButton, "Save the numbers behind this chart, as shown, as a spreadsheet (.csv)");
        exportPanel.Children.Add(saveNumbersButton);

        var savePictureButton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new SymbolIcon
                    {
                        Symbol = Symbol.Save,
                        IconVariant = IconVariant.Regular,
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = "Save picture…" },
                },
            },
        };
        savePictureButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        ToolTip.SetTip(savePictureButton, "Save this chart, as shown, as a picture");
        exportPanel.Children.Add(savePictureButton);

        header.Children.Add(exportPanel);
        root.Children.Add(header);

        // Title row with the metric's tile
        var titleRow = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };
        // The title row goes in row 1, under the header.
        Grid.SetRow(titleRow, 1);

        var tileIcon = new SymbolIcon();
        // Look.Icon supplies the symbol and Look.Tint.Fill the tile background, so the tile's look
        // is chosen by the bound data, not fixed here.
        tileIcon.Bind(SymbolIcon.SymbolProperty, new Binding("Look.Icon"));
        var tile = new Border { Child = tileIcon };
        tile.Classes.Add("healthTile");
        tile.Classes.Add("page");
        tile.Bind(Border.BackgroundProperty, new Binding("Look.Tint.Fill"));
        titleRow.Children.Add(tile);

        var titleText = new TextBlock();
        titleText.Classes.Add("h1");
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        var subtitleText = new TextBlock();
        subtitleText.Classes.Add("caption");
        subtitleText.Bind(TextBlock.TextProperty, new Binding("Section"));
        titleRow.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { titleText, subtitleText },
        });
        root.Children.Add(titleRow);

        // Range choice and period navigation
        var rangeRow = new Grid
        {
            Margin = new Thickness(0, 14, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        // The range row goes in row 2. Its columns mirror the header: options on the left, period
        // navigation in Auto column 2, and the "*" column 1 between them.
        Grid.SetRow(rangeRow, 2);

        var rangeOptions = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = new FuncTemplate<Panel>(BuildRangeOptionsPanel),
            ItemTemplate = new FuncDataTemplate<HealthChartRangeOption>((_, _) => BuildRangeOption()),
        };
        // Ranges comes from the inherited DataContext, so the set of options can differ per chart.
        rangeOptions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Ranges"));
        rangeRow.Children.Add(rangeOptions);

        var periodPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(periodPanel, 2);

        var earlierButton = new Button
        {
            Padding = new Thickness(6),
            Content = new SymbolIcon { Symbol = Symbol.ChevronLeft, IconVariant = IconVariant.Regular, FontSize = 14 },
        };
        earlierButton.Classes.Add("quiet");
        earlierButton.Bind(Button.CommandProperty, new Binding("EarlierCommand"));
        AutomationProperties.SetName(earlierButton, "Earlier");
        ToolTip.SetTip(earlierButton, "Earlier");
        periodPanel.Children.Add(earlierButton);

        // With a minimum width of 190, a shorter date text cannot narrow the block. This keeps the
        // Earlier and Later arrows from drifting as the period text changes length.
        var periodText = new TextBlock
        {
            MinWidth = 190,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        periodText.Classes.Add("numeric");
        // Dates shows the current period. EarlierCommand and LaterCommand on either side are
        // expected to change what it shows.
        periodText.Bind(TextBlock.TextProperty, new Binding("Dates"));
        periodPanel.Children.Add(periodText);

        var laterButton = new Button
        {
            Padding = new Thickness(6),
            Content = new SymbolIcon { Symbol = Symbol.ChevronRight, IconVariant = IconVariant.Regular, FontSize = 14 },
        };
        laterButton.Classes.Add("quiet");
        laterButton.Bind(Button.CommandProperty, new Binding("LaterCommand"));
        AutomationProperties.SetName(laterButton, "Later");
        ToolTip.SetTip(laterButton, "Later");
        periodPanel.Children.Add(laterButton);

        rangeRow.Children.Add(periodPanel);
        root.Children.Add(rangeRow);

        // Card with the headline value, summary and chart
        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };

        var valueLabel = new TextBlock();
        valueLabel.Classes.Add("label");
        valueLabel.Bind(TextBlock.TextProperty, new Binding("Caption"));
        cardGrid.Children.Add(valueLabel);

        var valueText = new TextBlock { FontSize = 30, FontWeight = FontWeight.SemiBold };
        // Placed in row 1, directly under the caption label in row 0.
        Grid.SetRow(valueText, 1);
        valueText.Classes.Add("numeric");
        valueText.Bind(TextBlock.TextProperty, new Binding("Headline"));
        cardGrid.Children.Add(valueText);

        // Trimming with an ellipsis keeps a long summary on one line rather than letting it widen
        // the card.
        var summaryText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetRow(summaryText, 2);
        summaryText.Classes.Add("caption");
        summaryText.Classes.Add("numeric");
        summaryText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        cardGrid.Children.Add(summaryText);

        var chart = new ChartView { Margin = new Thickness(0, 14, 0, 0) };
        Grid.SetRow(chart, 3);
        // The chart draws whatever Model holds, in the accent colour from Look.Tint.Key, so it
        // shares its tint with the title tile.
        chart.Bind(ChartView.ModelProperty, new Binding("Model"));
        chart.Bind(ChartView.AccentProperty, new Binding("Look.Tint.Key"));
        // The chart draws pixels rather than text, so its accessible name comes from the bound
        // Spoken string.
        chart.Bind(AutomationProperties.NameProperty, new Binding("Spoken"));
        cardGrid.Children.Add(chart);

        var card = new Border { Margin = new Thickness(0, 12, 0, 0), Child = cardGrid };
        // Row 3 of the root is the only "*" row, so the card, and with it the chart, stretches to
        // fill the page's remaining height.
        Grid.SetRow(card, 3);
        card.Classes.Add("card");
        root.Children.Add(card);

        return root;
    }
}
