/*
 * Builds the window's main content in code: a two-row grid with a tinted backdrop, a dismissible
 * warning banner in the top row, and a page host filling the second row. The bindings take their
 * paths from the inherited data context, whose members they name from BackupSessionViewModel. The
 * page host turns each realized page view model into its view through templates chosen by type.
 * Every realized view stays in one grid cell, and only the active page is visible.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using Valdetec.Desktop.Views;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each call creates a new, unshared control tree, which the caller places in the window.
    /// </summary>
    private Control BuildShellContent()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };

        // Tinted band behind the title bar, spanning both rows.
        var primer = new Border
        {
            Height = 220d,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            [!Border.BackgroundProperty] = new Binding("SelectedNav.Tint.Wash")
            {
                FallbackValue = null
            }
        };
        Grid.SetRowSpan(primer, 2);
        // The band is added before the other children so it draws beneath them. With hit testing
        // off, it never takes pointer input from the banner or the pages.
        root.Children.Add(primer);

        // With no row set, the banner sits in row 0, which is auto-sized and collapses when the
        // banner is hidden. IsNotNull shows it for any non-null text, including an empty string.
        var missingFilesStrip = new Border
        {
            Name = "MissingFilesStrip",
            Margin = new Thickness(24d, 12d, 24d, 0d),
            [!IsVisibleProperty] = new Binding(nameof(BackupSessionViewModel.MissingFilesText))
            {
                Converter = ObjectConverters.IsNotNull
            }
        };
        missingFilesStrip.Classes.Add("banner");
        missingFilesStrip.Classes.Add("warning");
        // This registers the banner under its name in the window's name scope so it can be found
        // by name. When the window has no scope, the null-conditional skips registration.
        NameScope.GetNameScope(this)?.Register("MissingFilesStrip", missingFilesStrip);
        root.Children.Add(missingFilesStrip);

        // The columns hold the icon, the text taking all remaining width, and then the two buttons
        // sized to their content.
        var stripGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 10d
        };
        missingFilesStrip.Child = stripGrid;

        var warningIcon = new SymbolIcon
        {
            Symbol = Symbol.Warning,
            IconVariant = IconVariant.Regular,
            FontSize = 16d,
            VerticalAlignment = VerticalAlignment.Top
        };
        stripGrid.Children.Add(warningIcon);

        var warningText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding(nameof(BackupSessionViewModel.MissingFilesText))
        };
        // Because column 1 is star-sized, long messages wrap inside it and don't push the buttons
        // out of view.
        Grid.SetColumn(warningText, 1);
        stripGrid.Children.Add(warningText);

        var checkButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = "Check this backup",
            [!Button.CommandProperty] = new Binding(nameof(BackupSessionViewModel.CheckMissingFilesCommand))
        };
        Grid.SetColumn(checkButton, 2);
        stripGrid.Children.Add(checkButton);

        var dismissButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            [!Button.CommandProperty] = new Binding(nameof(BackupSessionViewModel.DismissMissingFilesCommand))
        };
        Grid.SetColumn(dismissButton, 3);
        dismissButton.Classes.Add("icon");
        // The button shows only an icon, so this name is what assistive technology reads for it.
        AutomationProperties.SetName(dismissButton, "Dismiss the missing files message");
        dismissButton.Content = new SymbolIcon
        {
            Symbol = Symbol.Dismiss,
            IconVariant = IconVariant.Regular,
            FontSize = 13d
        };
        stripGrid.Children.Add(dismissButton);

        // A single-cell Grid as the items panel places every page container in the same cell.
        // Pages overlap instead of stacking the way a StackPanel would.
        var pageHost = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new Grid()),
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(BackupSessionViewModel.RealizedPages))
        };
        Grid.SetRow(pageHost, 1);
        // Every realized page keeps its place in the grid; only the active one shows.
        pageHost.ContainerPrepared += (_, e) =>
            e.Container.Bind(IsVisibleProperty, new Binding(nameof(SessionPageViewModel.IsActive)));
        root.Children.Add(pageHost);

        // Each template builds the view for page view models of its type, and the first template
        // whose type matches an item is used. Because inactive pages are hidden rather than
        // removed, a realized page keeps its view and its state while the user switches pages.
        pageHost.DataTemplates.Add(new FuncDataTemplate<OverviewViewModel>((_, _) => new OverviewView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<FilesViewModel>((_, _) => new FilesView()));
        // The template is keyed on an interface, so it matches any item that implements it.
        // Templates added earlier still take precedence.
        pageHost.DataTemplates.Add(new FuncDataTemplate<ICloudSyncPageViewModel>((_, _) => new ICloudSyncView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<ContactsPageViewModel>((_, _) => new ContactsView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<MessagesPageViewModel>((_, _) => new MessagesView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<PhotosPageViewModel>((_, _) => new PhotosView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<RecordsPageViewModel>((_, _) => new RecordsView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate<HealthPageViewModel>((_, _) => new HealthView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate<CalendarPageViewModel>((_, _) => new CalendarView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<MoreDataPageViewModel>((_, _) => new MoreDataView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<AppsPageViewModel>((_, _) => new AppsView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<SpaceExplorerViewModel>((_, _) => new SpaceExplorerView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate<MessengerHubPageViewModel>((_, _) => new MessengerHubView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate<BackupSearchPageViewModel>((_, _) => new BackupSearchView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<TimelinePageViewModel>((_, _) => new TimelineView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<YearPageViewModel>((_, _) => new YearView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<StatisticsPageViewModel>((_, _) => new StatisticsView { [!DataContextProperty] = new Binding() }));
        pageHost.DataTemplates.Add(new FuncDataTemplate<PersonHistoryPageViewModel>((_, _) => new PersonHistoryView { [!DataContextProperty] = new Binding() }));

        // The caller receives the grid with its backdrop, banner and page host already wired to
        // their bindings.
        return root;
    }
}
