/*
 * Builds the Health page's whole visual tree in code. InitializeComponent adds a card-height
 * resource and the page's own styles, then stacks three layers in one Panel: two RecordsView
 * instances and the chart page. A view-model flag shows each layer. The chart page is a four-row
 * grid of header, navigation, body and read-only notice. Nearly every value reaches the controls
 * through bindings on the inherited DataContext, made with the Bound helpers. The only control
 * references kept are ChartScroller and ChartDetail, which BuildBody creates before
 * InitializeComponent registers them by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

/// <summary>The Health page: each metric on its own chart, grouped in sections.</summary>
public sealed partial class HealthView : UserControl
{
    /// <summary>
    /// Both stay null until BuildBody assigns them while InitializeComponent builds the chart page.
    /// They are then registered in the page's name scope, so name lookups find the same instances
    /// these fields hold.
    /// </summary>
    internal ScrollViewer ChartScroller = null!;
    internal ContentControl ChartDetail = null!;

    /// <summary>
    /// The resource must be added before AddStyles, because the healthCard style reads
    /// Resources["HealthCardHeight"] when it is built. The name scope is completed only after
    /// ChartScroller and ChartDetail are registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        NameScope.SetNameScope(this, nameScope);

        Resources.Add("HealthCardHeight", 118d);
        AddStyles();

        var chartPage = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(24, 20, 24, 10),
            Children = { BuildHeader(), BuildNavigation(), BuildBody(), BuildReadOnlyNotice() },
        };
        Bound(chartPage, IsVisibleProperty, "ShowsCharts");

        Content = new Panel
        {
            Children =
            {
                Bound(new Panel { Children = { Bound(new RecordsView(), DataContextProperty, "Table") } }, IsVisibleProperty, "ShowsTable"),
                Bound(new Panel { Children = { Bound(new RecordsView(), DataContextProperty, "Records") } }, IsVisibleProperty, "ShowsRecords"),
                chartPage,
            },
        };

        nameScope.Register(nameof(ChartScroller), ChartScroller);
        nameScope.Register(nameof(ChartDetail), ChartDetail);
        nameScope.Complete();
    }

    /// <summary>
    /// Registers every page-local style in one place. Each selector is keyed to a class string that
    /// the Build methods set on their controls.
    /// </summary>
    private void AddStyles()
    {
        // The height setter copies the resource value once, while the style is created. Changing
        // HealthCardHeight later in Resources does not resize cards that are already styled.
        Styles.Add(new Style(x => x.OfType<Button>().Class("healthCard"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, Resources["HealthCardHeight"]),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 11, 14, 12)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                Dynamic(TemplatedControl.BackgroundProperty, "SurfaceBackground"),
                Dynamic(TemplatedControl.BorderBrushProperty, "BorderSubtle"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                Dynamic(TemplatedControl.CornerRadiusProperty, "RadiusMd"),
            },
        });

        // The colours are set on the template's PART_ContentPresenter, not on the Button. That
        // presenter is the element that draws the card, so Button-level setters alone would not
        // override its theme colours.
        Styles.Add(new Style(x => x.OfType<Button>().Class("healthCard").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "SurfaceBackground"),
                Dynamic(ContentPresenter.BorderBrushProperty, "BorderSubtle"),
                Dynamic(ContentPresenter.ForegroundProperty, "TextPrimary"),
                Dynamic(ContentPresenter.BoxShadowProperty, "ElevationLow"),
            },
        });

        // On hover only the border goes to BorderStrong. The background is set again to
        // SurfaceBackground, so the card keeps its normal fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("healthCard").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "SurfaceBackground"),
                Dynamic(ContentPresenter.BorderBrushProperty, "BorderStrong"),
            },
        });

        // Pressed changes the fill to SurfaceAlt and keeps the strong border that hover gives.
        Styles.Add(new Style(x => x.OfType<Button>().Class("healthCard").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "SurfaceAlt"),
                Dynamic(ContentPresenter.BorderBrushProperty, "BorderStrong"),
            },
        });

        // A tile with no size class falls back to these defaults: 20 by 20 with a radius of 6.
        Styles.Add(new Style(x => x.OfType<Border>().Class("healthTile"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 20d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Child() matches only an icon placed directly in the tile Border. That icon is drawn
        // white, filled and centred at size 12, unless a size class overrides the font size.
        Styles.Add(new Style(x => x.OfType<Border>().Class("healthTile").Child().OfType<SymbolIcon>())
        {
            Setters =
            {
                new Setter(SymbolIcon.FontSizeProperty, 12d),
                new Setter(SymbolIcon.IconVariantProperty, IconVariant.Filled),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(Colors.White)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // The size selectors add one more class to the healthTile selector. For example, a tile
        // with the classes healthTile and header becomes 28 by 28, with radius 8 and a 15-point
        // icon, in place of the 20 / 6 / 12 defaults.
        AddTileSize("small", 16, 5, 10);
        AddTileSize("header", 28, 8, 15);
        AddTileSize("page", 36, 10, 20);

        // Each class named here must also be set on an ItemsControl, as BuildNavigation does for
        // sectionLinks and BuildBody for chartSections. Without that, its items never get their
        // IsShown binding.
        AddItemVisibility("chartSections");
        AddItemVisibility("chartParts");
        AddItemVisibility("partLinks");
        AddItemVisibility("sectionLinks");
        AddItemVisibility("chartCards");

        // Every ChartView on this page gets its focus adorner from BuildChartFocusAdorner. The
        // FuncTemplate calls that method to make each adorner.
        Styles.Add(new Style(x => x.OfType<ChartView>())
        {
            Setters =
            {
                new Setter(FocusAdornerProperty, new FuncTemplate<Control>(BuildChartFocusAdorner)),
            },
        });
    }

    /// <summary>
    /// Adds two styles for one tile size: one sets the Border's side and corner radius, the other
    /// sets the icon's font size. Both need the healthTile class as well as the size class.
    /// </summary>
    private void AddTileSize(string size, double side, double radius, double iconSize)
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("healthTile").Class(size))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, side),
                new Setter(Layoutable.HeightProperty, side),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(radius)),
            },
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("healthTile").Class(size).Child().OfType<SymbolIcon>())
        {
            Setters =
            {
                new Setter(SymbolIcon.FontSizeProperty, iconSize),
            },
        });
    }

    /// <summary>
    /// The IsShown binding resolves against the ContentPresenter's DataContext, which is the item
    /// that presenter shows.
    /// </summary>
    private void AddItemVisibility(string itemsClass)
    {
        // Each item container takes its IsVisible from the item it shows. Items that are filtered
        // out are hidden but stay in the list, so each item type used here needs an IsShown
        // property.
        Styles.Add(new Style(x => x.OfType<ItemsControl>().Class(itemsClass).Child().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(IsVisibleProperty, new Binding("IsShown")),
            },
        });
    }

    /// <summary>
    /// The header's columns are the title group, the view switch, a star spacer that pushes the
    /// rest right, search, a 10-pixel gap, and the action buttons.
    /// </summary>
    private Control BuildHeader()
    {
        var title = Bound(new TextBlock { Classes = { "h1" }, VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, "Title");

        var viewSwitch = new PageViewSwitchView { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(viewSwitch, 1);
        Bound(viewSwitch, DataContextProperty, "Views");

        var search = new TextBox { Classes = { "search" }, Width = 200, PlaceholderText = "Search charts" };
        Grid.SetColumn(search, 3);
        // The binding is two-way, so each edit to the box writes Charts.SearchTerm back to the
        // view model, and the view model can also clear or set the text.
        Bound(search, TextBox.TextProperty, new Binding("Charts.SearchTerm") { Mode = BindingMode.TwoWay });
        Bound(search, IsVisibleProperty, "Charts.ShowsSearch");

        // This button has no fixed text. Its command, label and visibility all come from the Table
        // view model, and it shows only when Table.HasExtraExport is true.
        var action = new Button { VerticalAlignment = VerticalAlignment.Center };
        Bound(action, Button.CommandProperty, "Table.ExportExtraCommand");
        Bound(action, IsVisibleProperty, "Table.HasExtraExport");
        Bound(action, ContentControl.ContentProperty, "Table.ExtraExportLabel");

        var export = new Button
        {
            Classes = { "accent" },
            VerticalAlignment = VerticalAlignment.Center,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new SymbolIcon { Symbol = Symbol.FolderArrowRight, IconVariant = IconVariant.Regular, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "Export graphs…", VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        ToolTip.SetTip(export, "Save every chart on this page as a picture, over all its own dates, with the table of numbers it draws, in a new Health graphs folder inside the folder you choose.");
        Bound(export, Button.CommandProperty, "Charts.ExportGraphsCommand");

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { action, export } };
        Grid.SetColumn(actions, 5);
        // The leading "!" negates the bound value, so both buttons hide while the selected
        // category is dimmed.
        Bound(actions, IsVisibleProperty, "!Table.Item.IsDimmed");

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,10,Auto"),
            MinHeight = 34,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { new PageTile(), title },
                },
                viewSwitch,
                search,
                actions,
            },
        };
    }

    /// <summary>
    /// The whole navigation block, in grid row 1, shows only when Charts.ShowsOverview is true. The
    /// link list inside it also needs Charts.HasCharts.
    /// </summary>
    private Control BuildNavigation()
    {
        // The -6 bottom margin pulls the next element up by 6 pixels.
        var sectionLinks = new ItemsControl
        {
            Classes = { "sectionLinks" },
            Margin = new Thickness(0, 0, 0, -6),
            ItemsPanel = new FuncTemplate<Panel>(BuildSectionLinksPanel),
            ItemTemplate = new FuncDataTemplate<HealthChartSectionViewModel>(BuildSectionLink),
        };
        Grid.SetColumn(sectionLinks, 1);
        Bound(sectionLinks, ItemsControl.ItemsSourceProperty, "Charts.Sections");

        var count = new TextBlock { Classes = { "caption", "numeric" }, Margin = new Thickness(0, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(count, 2);
        Bound(count, TextBlock.TextProperty, "Charts.Summary");

        var goTo = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
            Children =
            {
                new TextBlock { Classes = { "label" }, Margin = new Thickness(0, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top, Text = "Go to" },
                sectionLinks,
                count,
            },
        };
        Bound(goTo, IsVisibleProperty, "Charts.HasCharts");

        var warningText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(warningText, 1);
        Bound(warningText, TextBlock.TextProperty, "Table.LoadError");

        var warning = new Border
        {
            Classes = { "banner", "warning" },
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10,
                Children =
                {
                    new SymbolIcon { Symbol = Symbol.ErrorCircle, IconVariant = IconVariant.Regular, FontSize = 16, VerticalAlignment = VerticalAlignment.Top },
                    warningText,
                },
            },
        };
        // ObjectConverters.IsNotNull tests only for null. An empty LoadError string still shows
        // the banner, with no text in it.
        Bound(warning, IsVisibleProperty, new Binding("Table.LoadError") { Converter = ObjectConverters.IsNotNull });

        var navigation = new StackPanel { Margin = new Thickness(0, 12, 0, 0), Spacing = 8, Children = { goTo, warning } };
        Grid.SetRow(navigation, 1);
        return Bound(navigation, IsVisibleProperty, "Charts.ShowsOverview");
    }

    /// <summary>
    /// The seven children share one Panel cell and overlap. Which one the user sees depends only on
    /// each child's IsVisible binding.
    /// </summary>
    private Control BuildBody()
    {
        var progress = new ProgressBar { Maximum = 1 };
        // A null Records.Progress switches the bar to indeterminate. Otherwise the value is a
        // fraction of Maximum 1, so 0.4 fills 40 percent of the bar. FallbackValue 0 covers a path
        // that cannot be resolved.
        Bound(progress, ProgressBar.IsIndeterminateProperty, new Binding("Records.Progress") { Converter = ObjectConverters.IsNull });
        Bound(progress, RangeBase.ValueProperty, new Binding("Records.Progress") { FallbackValue = 0d });
        
        var progressText = new TextBlock { Classes = { "muted" } };
        // Only one of the two loading texts shows at a time. The fixed text shows while
        // Table.ReadStatus is null, and this status line replaces it once ReadStatus has a value.
        Bound(progressText, IsVisibleProperty, new Binding("Table.ReadStatus") { Converter = ObjectConverters.IsNotNull });
        Bound(progressText, TextBlock.TextProperty, "Table.ReadStatus");

        var loading = new StackPanel
        {
            Classes = { "loadingState" },
            Children =
            {
                Bound(new TextBlock { Classes = { "muted" }, Text = "Reading every kind of Health record…" }, IsVisibleProperty, new Binding("Table.ReadStatus") { Converter = ObjectConverters.IsNull }),
                progressText,
                progress,
            },
        };
        Bound(loading, IsVisibleProperty, "Charts.IsLoading");

        var empty = new StackPanel
        {
            Classes = { "emptyState" },
            Margin = new Thickness(0, 56, 0, 0),
            Children =
            {
                new SymbolIcon { Symbol = Symbol.ChartMultiple },
                new TextBlock { Classes = { "strong" }, Text = "Nothing to chart in this backup" },
                new TextBlock { Classes = { "muted" }, Text = "This backup's Health store holds no records. An iPhone includes Health data only in an encrypted backup." },
            },
        };
        Bound(empty, IsVisibleProperty, "Charts.IsEmpty");

        var noMatches = new StackPanel
        {
            Classes = { "emptyState" },
            Margin = new Thickness(0, 56, 0, 0),
            Children =
            {
                new SymbolIcon { Symbol = Symbol.DocumentSearch },
                new TextBlock { Classes = { "muted" }, Text = "No chart matches that search." },
            },
        };
        Bound(noMatches, IsVisibleProperty, "Charts.NothingMatches");

        var sections = new ItemsControl
        {
            Classes = { "chartSections" },
            Margin = new Thickness(0, 0, 0, 8),
            ItemsPanel = new FuncTemplate<Panel>(BuildSectionsPanel),
            ItemTemplate = new FuncDataTemplate<HealthChartSectionViewModel>(BuildSection),
        };
        Bound(sections, ItemsControl.ItemsSourceProperty, "Charts.Sections");

        // The overview's sections and the detail view share one body cell. ChartScroller follows
        // Charts.ShowsOverview and ChartDetail follows Charts.IsDetailOpen.
        ChartScroller = new ScrollViewer { Name = nameof(ChartScroller), Classes = { "contentScroll" }, Content = sections };
        Bound(ChartScroller, IsVisibleProperty, "Charts.ShowsOverview");

        ChartDetail = new ContentControl
        {
            Name = nameof(ChartDetail),
            ContentTemplate = new FuncDataTemplate<HealthChartDetailViewModel>((_, _) => BuildChartDetail()),
        };
        Bound(ChartDetail, ContentControl.ContentProperty, "Charts.Detail");
        Bound(ChartDetail, IsVisibleProperty, "Charts.IsDetailOpen");

        var body = new Panel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                BuildNoticeCard("This category cannot be shown from this backup", "Table.Item.Reason", "Table.Item.IsDimmed"),
                BuildNoticeCard("The charts could not be drawn from this backup", "Charts.Failure", "Charts.HasFailure"),
                loading,
                empty,
                noMatches,
                ChartScroller,
                ChartDetail,
            },
        };
        Grid.SetRow(body, 2);
        return body;
    }

    /// <summary>
    /// Builds a card with an error icon, a fixed title and a wrapped message read from messagePath.
    /// visiblePath decides when the card shows, so the same builder serves both notice cards in
    /// BuildBody.
    /// </summary>
    private static Border BuildNoticeCard(string title, string messagePath, string visiblePath)
    {
        var icon = new SymbolIcon { Symbol = Symbol.ErrorCircle, IconVariant = IconVariant.Regular, FontSize = 20, VerticalAlignment = VerticalAlignment.Top };
        // Themed binds through the resource system, so the icon colour follows a change of theme
        // after the card is built.
        Themed(icon, TemplatedControl.ForegroundProperty, "TextSecondary");

        var message = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        Bound(message, TextBlock.TextProperty, messagePath);

        var text = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Classes = { "strong" }, Text = title, TextWrapping = TextWrapping.Wrap },
                message,
            },
        };
        Grid.SetColumn(text, 1);

        var card = new Border
        {
            Classes = { "card" },
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12,
                Children = { icon, text },
            },
        };
        return Bound(card, IsVisibleProperty, visiblePath);
    }

    /// <summary>
    /// The lock row sits in grid row 3, below the body. It shows only once Table.IsLoaded is true,
    /// and its text is the shared RecordsPageViewModel.ReadOnlyNotice.
    /// </summary>
    private static Control BuildReadOnlyNotice()
    {
        var icon = new SymbolIcon
        {
            Symbol = Symbol.LockClosed,
            IconVariant = IconVariant.Regular,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        };
        Themed(icon, TemplatedControl.ForegroundProperty, "SuccessBrush");

        var notice = new TextBlock { Classes = { "label" }, TextWrapping = TextWrapping.Wrap, Text = RecordsPageViewModel.ReadOnlyNotice };
        Grid.SetColumn(notice, 1);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { icon, notice },
        };
        Grid.SetRow(row, 3);
        return Bound(row, IsVisibleProperty, "Table.IsLoaded");
    }

    /// <summary>
    /// DynamicResourceExtension makes the setter look the key up in the resources in scope and
    /// re-read it when that resource changes.
    /// </summary>
    private static Setter Dynamic(AvaloniaProperty property, string resourceKey) =>
        new(property, new DynamicResourceExtension(resourceKey));

    /// <summary>
    /// This overload is shorthand for a plain path binding with default mode and no converter.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, string path) where T : AvaloniaObject =>
        Bound(target, property, new Binding(path));

    /// <summary>
    /// The target is returned, so a control can be created, bound and placed in a Children list in
    /// one expression.
    /// </summary>
    private static T Bound<T>(T target, AvaloniaProperty property, Binding binding) where T : AvaloniaObject
    {
        target.Bind(property, binding);
        return target;
    }

    /// <summary>
    /// The resource is looked up from the target's own place in the tree, and the binding updates
    /// whenever that lookup gives a new value.
    /// </summary>
    private static T Themed<T>(T target, AvaloniaProperty property, string resourceKey) where T : Control
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
        return target;
    }
}
