/*
 * Builds the messenger hub's whole visual tree in code. It has a header row, a fixed-width column
 * listing messenger sources, and a main area. The main area holds a search toolbar, an optional
 * filter row, a search-results card and a content area. Almost every control takes its data
 * through Bindings with no explicit source, so they resolve against the DataContext inherited from
 * this view. The view model therefore supplies the lists, selections, visibility flags and
 * commands, and the method keeps no state of its own beyond the controls it creates. Named
 * controls go into one NameScope, which is attached to the view and completed only after the full
 * tree exists.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerHubView : UserControl
{
    /// <summary>
    /// Creates each control once and wires it to view-model properties by name. A misspelled
    /// binding path fails quietly at runtime instead of at compile time, so renaming a view-model
    /// property means updating the matching string here.
    /// </summary>
    private void BuildLayout()
    {
        // Setting Name alone does not put a control into a name scope. Every named control below
        // is also registered here under the same string, so lookups by that name can find it.
        var nameScope = new NameScope();

        Name = "MessengerHubRoot";
        // The registered key and the Name property must stay identical, or a lookup by Name will
        // miss the control.
        nameScope.Register("MessengerHubRoot", this);

        // Row 0 is Auto, so the header takes only the height it needs. Row 1 is star-sized, so the
        // body gets all remaining height.
        var rootGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24, 20, 24, 10)
        };
        // Attaching the grid as Content puts it under this view, so every binding below inherits
        // the view's DataContext.
        Content = rootGrid;

        // Header
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            MinHeight = 34
        };
        rootGrid.Children.Add(headerGrid);

        var titlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerGrid.Children.Add(titlePanel);
        titlePanel.Children.Add(new PageTile());
        var titleText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Messengers"
        };
        titleText.Classes.Add("h1");
        titlePanel.Children.Add(titleText);

        // The pill has no bindings, so it is shown whenever the view is.
        var backupPill = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(backupPill, 2);
        backupPill.Classes.Add("pill");
        backupPill.Classes.Add("warning");
        headerGrid.Children.Add(backupPill);
        var backupPillContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        backupPill.Child = backupPillContent;
        backupPillContent.Children.Add(new SymbolIcon
        {
            Symbol = Symbol.ShieldCheckmark,
            IconVariant = IconVariant.Regular,
            FontSize = 13
        });
        backupPillContent.Children.Add(new TextBlock { Text = "Backup view" });

        // Body
        var bodyGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("248,14,*"),
            Margin = new Thickness(0, 14, 0, 0)
        };
        Grid.SetRow(bodyGrid, 1);
        rootGrid.Children.Add(bodyGrid);

        // Messenger list
        var sourcesCard = new Border { Padding = new Thickness(6) };
        sourcesCard.Classes.Add("card");
        bodyGrid.Children.Add(sourcesCard);

        // Rows are header, loading status, list and expander. Only the list row is star-sized, so
        // the list takes the height left after the other three and absorbs any change in their
        // size.
        var sourcesGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        sourcesCard.Child = sourcesGrid;

        var sourcesHeader = new StackPanel
        {
            Margin = new Thickness(10, 8, 10, 8),
            Spacing = 3
        };
        sourcesGrid.Children.Add(sourcesHeader);
        var sourcesTitle = new TextBlock { Text = "Messenger apps" };
        sourcesTitle.Classes.Add("h2");
        sourcesHeader.Children.Add(sourcesTitle);
        var sourcesCaption = new TextBlock
        {
            Text = "Only apps found in this backup are shown.",
            TextWrapping = TextWrapping.Wrap
        };
        sourcesCaption.Classes.Add("caption");
        sourcesHeader.Children.Add(sourcesCaption);

        var startingPanel = new StackPanel
        {
            Margin = new Thickness(10, 2, 10, 8),
            Spacing = 5
        };
        Grid.SetRow(startingPanel, 1);
        sourcesGrid.Children.Add(startingPanel);
        var startingProgress = new ProgressBar
        {
            Height = 3,
            IsIndeterminate = true
        };
        // Only the progress bar follows IsLoading. The status text below has no visibility binding
        // and remains in the row after loading ends.
        startingProgress.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        startingPanel.Children.Add(startingProgress);
        var startingStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        startingStatus.Classes.Add("caption");
        startingStatus.Bind(TextBlock.TextProperty, new Binding("DiscoveryStatusText"));
        startingPanel.Children.Add(startingStatus);

        // This template matches only MessengerSourceViewModel items. The lambda ignores both the
        // item and the name-scope arguments, so every row is built identically and reaches its
        // item through the DataContext the ListBox assigns to it.
        var messengerList = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<MessengerSourceViewModel>((_, _) => BuildMessengerRow())
        };
        Grid.SetRow(messengerList, 2);
        messengerList.Classes.Add("plain");
        messengerList.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableSources"));
        // TwoWay lets a click on a row write SelectedSource back to the view model. A selection
        // changed in the view model likewise moves the highlight here.
        messengerList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSource") { Mode = BindingMode.TwoWay });
        sourcesGrid.Children.Add(messengerList);

        // The expander sits in an Auto row. MaxHeight 260 stops a long diagnostic list from
        // growing that row without bound and shrinking the main list; once the list exceeds the
        // cap, the inner ScrollViewer scrolls instead.
        var otherSourcesExpander = new Expander
        {
            Margin = new Thickness(8, 4, 8, 4),
            MaxHeight = 260,
            Header = "Other local app data",
            IsExpanded = false
        };
        Grid.SetRow(otherSourcesExpander, 3);
        otherSourcesExpander.Bind(Visual.IsVisibleProperty, new Binding("HasDiagnosticSources"));
        ToolTip.SetTip(otherSourcesExpander, "Backed-up messenger data that Valdetec detected but cannot yet present as conversations.");
        sourcesGrid.Children.Add(otherSourcesExpander);

        // Disabling horizontal scrolling makes the rows measure against the expander's width
        // instead of an unbounded width.
        var diagnosticSourcesScroll = new ScrollViewer
        {
            Name = "DiagnosticSourcesScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        nameScope.Register("DiagnosticSourcesScroll", diagnosticSourcesScroll);
        otherSourcesExpander.Content = diagnosticSourcesScroll;
        var otherSourcesList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MessengerSourceViewModel>((_, _) => BuildMessengerAppRow())
        };
        otherSourcesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("DiagnosticSources"));
        diagnosticSourcesScroll.Content = otherSourcesList;

        // Main area
        var mainGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetColumn(mainGrid, 2);
        bodyGrid.Children.Add(mainGrid);

        var messengerToolbar = new Border
        {
            Name = "MessengerToolbar",
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 10)
        };
        nameScope.Register("MessengerToolbar", messengerToolbar);
        messengerToolbar.Classes.Add("card");
        // BoolConverters.Not inverts the flag. When ShowNoSourcesState is true, IsVisible is false
        // and the whole search toolbar disappears together with its filter row.
        messengerToolbar.Bind(Visual.IsVisibleProperty, new Binding("ShowNoSourcesState") { Converter = BoolConverters.Not });
        mainGrid.Children.Add(messengerToolbar);

        var toolbarGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 8
        };
        messengerToolbar.Child = toolbarGrid;

        var searchToolbarGrid = new Grid
        {
            Name = "SearchToolbarGrid",
            ColumnSpacing = 8
        };
        nameScope.Register("SearchToolbarGrid", searchToolbarGrid);
        // The search box column is star-sized with MinWidth 120, and the three Auto columns are
        // sized to their content. On a narrow window the box gives up width first and keeps at
        // least 120 pixels.
        searchToolbarGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 120 });
        searchToolbarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        searchToolbarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        searchToolbarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        toolbarGrid.Children.Add(searchToolbarGrid);

        var messengerSearchBox = new TextBox
        {
            Name = "MessengerSearchBox",
            VerticalAlignment = VerticalAlignment.Center,
            PlaceholderText = "Search all messengers"
        };
        nameScope.Register("MessengerSearchBox", messengerSearchBox);
        messengerSearchBox.Classes.Add("search");
        ToolTip.SetTip(messengerSearchBox, "Searches messages, people and attachments in every messenger app in this backup.");
        AutomationProperties.SetName(messengerSearchBox, "Search all messengers");
        // Binding TwoWay makes typing write into UnifiedSearchTerm. Setting that property in the
        // view model also replaces the box's text.
        messengerSearchBox.Bind(TextBox.TextProperty, new Binding("UnifiedSearchTerm") { Mode = BindingMode.TwoWay });
        searchToolbarGrid.Children.Add(messengerSearchBox);

        var searchScopeSelector = new ComboBox
        {
            Name = "SearchScopeSelector",
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<MessengerSearchScopeOption>((_, _) => CreateSearchScopeItem())
        };
        nameScope.Register("SearchScopeSelector", searchScopeSelector);
        Grid.SetColumn(searchScopeSelector, 1);
        ToolTip.SetTip(searchScopeSelector, "Where the search looks");
        AutomationProperties.SetName(searchScopeSelector, "Where to search");
        searchScopeSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("SearchScopes"));
        // The selected scope is written back TwoWay, so the view model decides where the search
        // term is applied.
        searchScopeSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSearchScope") { Mode = BindingMode.TwoWay });
        searchToolbarGrid.Children.Add(searchScopeSelector);

        var advancedFiltersButton = new Button
        {
            Name = "AdvancedFiltersButton",
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("AdvancedFiltersButton", advancedFiltersButton);
        Grid.SetColumn(advancedFiltersButton, 2);
        // The button holds no open or closed state of its own. It only runs
        // ToggleAdvancedFiltersCommand, and the filter row follows ShowAdvancedFilters, so that
        // state lives in the view model.
        advancedFiltersButton.Bind(Button.CommandProperty, new Binding("ToggleAdvancedFiltersCommand"));
        ToolTip.SetTip(advancedFiltersButton, "Filter by sender, date range, media type, or starred messages.");
        var advancedFiltersContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        advancedFiltersContent.Children.Add(new SymbolIcon
        {
            Symbol = Symbol.Filter,
            IconVariant = IconVariant.Regular,
            FontSize = 15
        });
        advancedFiltersContent.Children.Add(new TextBlock { Text = "Filters" });
        advancedFiltersButton.Content = advancedFiltersContent;
        searchToolbarGrid.Children.Add(advancedFiltersButton);

        var toolbarContent = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(toolbarContent, 3);
        // Phone is shown through a template registered on this ContentControl that applies only to
        // MessengerPhoneViewModel. If Phone is null, nothing is rendered and the Auto column
        // shrinks to its minimum.
        toolbarContent.Bind(ContentControl.ContentProperty, new Binding("Phone"));
        toolbarContent.DataTemplates.Add(new FuncDataTemplate<MessengerPhoneViewModel>((_, _) => CreatePhoneToolbarContent()));
        searchToolbarGrid.Children.Add(toolbarContent);

        // Columns are a fixed 180-pixel sender box, an Auto date filter, and a star-sized media
        // panel that takes the remaining width.
        var advancedFiltersGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("180,Auto,*"),
            ColumnSpacing = 10
        };
        Grid.SetRow(advancedFiltersGrid, 1);
        advancedFiltersGrid.Bind(Visual.IsVisibleProperty, new Binding("ShowAdvancedFilters"));
        toolbarGrid.Children.Add(advancedFiltersGrid);

        var senderFilterBox = new TextBox { PlaceholderText = "Sender or contact" };
        ToolTip.SetTip(senderFilterBox, "Type a name, or \"me\" for messages you sent.");
        senderFilterBox.Bind(TextBox.TextProperty, new Binding("SearchSender") { Mode = BindingMode.TwoWay });
        advancedFiltersGrid.Children.Add(senderFilterBox);

        var dateFilter = new DateFilterView();
        Grid.SetColumn(dateFilter, 1);
        // Binding DataContext itself makes the date filter's own bindings resolve against the
        // DateFilter object. The binding path is looked up on the DataContext inherited from the
        // parent, not on the new value.
        dateFilter.Bind(DataContextProperty, new Binding("DateFilter"));
        advancedFiltersGrid.Children.Add(dateFilter);

        var mediaFilterPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        Grid.SetColumn(mediaFilterPanel, 2);
        advancedFiltersGrid.Children.Add(mediaFilterPanel);

        var mediaLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = "Media"
        };
        mediaLabel.Classes.Add("caption");
        mediaFilterPanel.Children.Add(mediaLabel);

        // Only MessengerMediaFilterOption items use this template. The selected media filter is
        // written back TwoWay below.
        var mediaFilterSelector = new ComboBox
        {
            Width = 120,
            ItemTemplate = new FuncDataTemplate<MessengerMediaFilterOption>((_, _) => CreateMediaFilterItem())
        };
        ToolTip.SetTip(mediaFilterSelector, "Show only results with this kind of media");
        AutomationProperties.SetName(mediaFilterSelector, "Media");
        mediaFilterSelector.Bind(ItemsControl.ItemsSourceProperty, new Binding("SearchMediaFilters"));
        mediaFilterSelector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSearchMedia") { Mode = BindingMode.TwoWay });
        mediaFilterPanel.Children.Add(mediaFilterSelector);

        var starredOnlyFilter = new CheckBox
        {
            Name = "StarredOnlyFilter",
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = "Starred only"
        };
        nameScope.Register("StarredOnlyFilter", starredOnlyFilter);
        ToolTip.SetTip(starredOnlyFilter, "Show only messages you starred in the app. With no search words, lists all of them.");
        // Checking the box writes SearchStarredOnly back, and the view model can also clear it.
        starredOnlyFilter.Bind(ToggleButton.IsCheckedProperty, new Binding("SearchStarredOnly") { Mode = BindingMode.TwoWay });
        mediaFilterPanel.Children.Add(starredOnlyFilter);

        // Search results
        var searchResultsCard = new Border
        {
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 0, 8),
            MaxHeight = 210
        };
        Grid.SetRow(searchResultsCard, 1);
        searchResultsCard.Classes.Add("card");
        searchResultsCard.Classes.Add("raised");
        // The whole card follows ShowSearchPanel, while the status line and the hits list inside
        // it each have their own visibility.
        searchResultsCard.Bind(Visual.IsVisibleProperty, new Binding("ShowSearchPanel"));
        mainGrid.Children.Add(searchResultsCard);

        var searchResultsGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        searchResultsCard.Child = searchResultsGrid;

        var messengerSearchStatus = new TextBlock
        {
            Name = "MessengerSearchStatus",
            Margin = new Thickness(10, 6, 10, 6),
            TextWrapping = TextWrapping.Wrap
        };
        nameScope.Register("MessengerSearchStatus", messengerSearchStatus);
        messengerSearchStatus.Classes.Add("caption");
        // The status line has no visibility binding. While the card is shown, it appears even when
        // HasSearchResults is false, for example when a search finds nothing.
        messengerSearchStatus.Bind(TextBlock.TextProperty, new Binding("SearchStatusText"));
        searchResultsGrid.Children.Add(messengerSearchStatus);

        var searchHitsScroll = new ScrollViewer();
        Grid.SetRow(searchHitsScroll, 1);
        // The hits scroll collapses whenever HasSearchResults is false, so only the status line
        // remains visible in the card.
        searchHitsScroll.Bind(Visual.IsVisibleProperty, new Binding("HasSearchResults"));
        searchResultsGrid.Children.Add(searchHitsScroll);
        var searchHitsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MessengerSearchHitViewModel>((_, _) => CreateSearchHitItem())
        };
        searchHitsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SearchResults"));
        searchHitsScroll.Content = searchHitsList;

        // Content area
        var contentPanel = new Panel();
        Grid.SetRow(contentPanel, 2);
        mainGrid.Children.Add(contentPanel);

        var messengerContent = new ContentControl();
        // This is a second ContentControl bound to the same Phone value. Each one has its own
        // template, so the toolbar part and the content part are built separately and both change
        // when Phone changes.
        messengerContent.Bind(ContentControl.ContentProperty, new Binding("Phone"));
        messengerContent.DataTemplates.Add(new FuncDataTemplate<MessengerPhoneViewModel>((_, _) => CreatePhoneContent()));
        contentPanel.Children.Add(messengerContent);

        var findingSourcesState = new StackPanel
        {
            Name = "FindingSourcesState",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };
        nameScope.Register("FindingSourcesState", findingSourcesState);
        // This panel follows ShowFindingSourcesState alone, so the view model must keep it and
        // ShowNoSourcesState from being true together or both will overlap.
        findingSourcesState.Bind(Visual.IsVisibleProperty, new Binding("ShowFindingSourcesState"));
        contentPanel.Children.Add(findingSourcesState);
        findingSourcesState.Children.Add(new ProgressBar
        {
            Width = 220,
            Height = 4,
            IsIndeterminate = true
        });
        var findingTitle = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = "Looking for messenger apps…"
        };
        findingTitle.Classes.Add("strong");
        findingSourcesState.Children.Add(findingTitle);
        var findingCaption = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Text = "This takes a few seconds. The first app opens as soon as it is found."
        };
        findingCaption.Classes.Add("caption");
        findingSourcesState.Children.Add(findingCaption);

        // MaxWidth 560 makes the wrapped title and detail text break within that width, and the
        // card centers in the space left over.
        var noSourcesState = new Border
        {
            Name = "NoSourcesState",
            MaxWidth = 560,
            Padding = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameScope.Register("NoSourcesState", noSourcesState);
        noSourcesState.Classes.Add("card");
        noSourcesState.Bind(Visual.IsVisibleProperty, new Binding("ShowNoSourcesState"));
        contentPanel.Children.Add(noSourcesState);

        var noSourcesContent = new StackPanel { Spacing = 10 };
        noSourcesState.Child = noSourcesContent;

        var noSourcesHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        noSourcesContent.Children.Add(noSourcesHeader);
        noSourcesHeader.Children.Add(new SymbolIcon
        {
            Symbol = Symbol.Info,
            IconVariant = IconVariant.Regular,
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center
        });
        var noSourcesTitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        noSourcesTitle.Classes.Add("strong");
        // Both the title and the detail text come from the view model, so this card shows whatever
        // reason the view model gives.
        noSourcesTitle.Bind(TextBlock.TextProperty, new Binding("NoSourcesTitle"));
        noSourcesHeader.Children.Add(noSourcesTitle);

        var noSourcesMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
        noSourcesMessage.Classes.Add("muted");
        noSourcesMessage.Bind(TextBlock.TextProperty, new Binding("NoSourcesDetail"));
        noSourcesContent.Children.Add(noSourcesMessage);

        var noSourcesActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0)
        };
        noSourcesContent.Children.Add(noSourcesActions);

        var openMessagesButton = new Button
        {
            Name = "OpenMessagesButton",
            Content = "Open Messages"
        };
        nameScope.Register("OpenMessagesButton", openMessagesButton);
        openMessagesButton.Classes.Add("accent");
        ToolTip.SetTip(openMessagesButton, "Texts and iMessage are on the Messages page.");
        // Each action button follows its own flag. When both CanOpenMessages and CanBrowseFiles
        // are false, the action row stays empty.
        openMessagesButton.Bind(Visual.IsVisibleProperty, new Binding("CanOpenMessages"));
        openMessagesButton.Bind(Button.CommandProperty, new Binding("OpenMessagesCommand"));
        noSourcesActions.Children.Add(openMessagesButton);

        var browseFilesButton = new Button
        {
            Name = "BrowseFilesButton",
            Content = "Browse files"
        };
        nameScope.Register("BrowseFilesButton", browseFilesButton);
        ToolTip.SetTip(browseFilesButton, "Every app's backed-up files, read-only.");
        browseFilesButton.Bind(Visual.IsVisibleProperty, new Binding("CanBrowseFiles"));
        browseFilesButton.Bind(Button.CommandProperty, new Binding("BrowseFilesCommand"));
        noSourcesActions.Children.Add(browseFilesButton);

        // The scope is attached to this view only after every registration above, then completed.
        // Completing it ends registration, so any newly named control must be registered before
        // these two lines.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
