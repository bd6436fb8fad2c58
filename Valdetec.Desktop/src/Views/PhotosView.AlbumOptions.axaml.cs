/*
 * Builds the rows of the Photos page's album menu in code and turns a picked row into an album
 * filter on the page's view model. Each row is one panel holding a section header and a clickable
 * album entry, and its bindings show only the part the bound option asks for. Clicking an entry
 * both invokes the view model's ChooseAlbumCommand with that option and runs OnAlbumChosen, which
 * sets SelectedAlbum. Layout is also refreshed whenever a PhotosPageViewModel becomes the data
 * context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

/// <summary>
/// The collection-level Photos page: a single gallery across every album,
/// with an album filter.
/// </summary>
public sealed partial class PhotosView : UserControl
{
    private const FluentIcons.Common.Symbol AlbumHeaderSymbol = FluentIcons.Common.Symbol.Folder;
    private const FluentIcons.Common.Symbol AlbumEntrySymbol = FluentIcons.Common.Symbol.ImageMultiple;

    public PhotosView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not PhotosPageViewModel) return;
            // The layout call is posted at Background priority rather than run inline, so it runs
            // after higher-priority dispatcher work already queued and reads whatever Bounds the
            // view has by then.
            Dispatcher.UIThread.Post(
                () => Grid?.SetLayout(Bounds.Width, Bounds.Height),
                DispatcherPriority.Background);
        };
    }

    /// Template for one row of the album menu.
    private FuncDataTemplate<PhotosAlbumOption> AlbumOptionTemplate =>
        new((_, _) => BuildAlbumOptionRow());

    /// A row of the album menu: either a section header, or a clickable album
    /// entry with its name and photo count.
    private Control BuildAlbumOptionRow()
    {
        var row = new Panel();
        // Header and button share this Panel, so the row's margin from RowMargin applies to
        // whichever of the two is visible.
        row.Bind(MarginProperty, new Binding("RowMargin"));

        var header = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(9, 7, 9, 7),
        };
        // The IsHeader binding shows the header, and the IsChoice binding further down shows the
        // button.
        header.Bind(IsVisibleProperty, new Binding("IsHeader"));
        header.Bind(ToolTip.TipProperty, new Binding("Description"));

        var headerIcon = new SymbolIcon
        {
            Symbol = AlbumHeaderSymbol,
            IconVariant = IconVariant.Regular,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
        };
        headerIcon.Bind(TemplatedControl.ForegroundProperty, headerIcon.GetResourceObservable("TextSecondary"));
        header.Children.Add(headerIcon);

        var headerText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Avalonia.Controls.Grid.SetColumn(headerText, 1);
        headerText.Classes.Add("strong");
        headerText.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(headerText);
        row.Children.Add(header);

        var button = new Button();
        button.Classes.Add("quiet");
        button.Classes.Add("collectionRow");
        // Adds the "accent" class while the option's IsSelected is true and removes it when false,
        // so the current album stands out.
        button.BindClass("accent", new Binding("IsSelected"), null!);
        button.Bind(IsVisibleProperty, new Binding("IsChoice"));
        button.Bind(ToolTip.TipProperty, new Binding("Description"));
        button.Bind(AutomationProperties.NameProperty, new Binding("Description"));
        // The item's own data context is the option, so the command is read from the nearest
        // ancestor UserControl's data context.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ChooseAlbumCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // A Binding with no path passes the bound option itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // This handler runs on every click alongside the command binding above.
        button.Click += OnAlbumChosen;

        var entry = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
        };

        var entryIcon = new SymbolIcon
        {
            Symbol = AlbumEntrySymbol,
            IconVariant = IconVariant.Regular,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
        };
        entry.Children.Add(entryIcon);

        var entryName = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Avalonia.Controls.Grid.SetColumn(entryName, 1);
        entryName.Bind(TextBlock.TextProperty, new Binding("Title"));
        entry.Children.Add(entryName);

        var entryCount = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Avalonia.Controls.Grid.SetColumn(entryCount, 2);
        entryCount.Classes.Add("caption");
        entryCount.Classes.Add("numeric");
        // CountText is shown in the right-hand Auto column, so a long Title is trimmed with an
        // ellipsis before the count is cut off.
        entryCount.Bind(TextBlock.TextProperty, new Binding("CountText"));
        entry.Children.Add(entryCount);

        button.Content = entry;
        row.Children.Add(button);

        return row;
    }

    /// An album was picked from the top-bar album menu. Filter the grid to it;
    /// the "all albums" entry clears the filter.
    private void OnAlbumChosen(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PhotosPageViewModel vm &&
            sender is Avalonia.StyledElement { DataContext: PhotosAlbumOption option })
        {
            // The "all albums" option (IsAll) sets SelectedAlbum to null, which clears the filter;
            // any other option selects its Album.
            vm.SelectedAlbum = option.IsAll ? null : option.Album;
        }
    }
}
