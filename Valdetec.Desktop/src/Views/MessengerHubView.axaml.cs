using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Valdetec.Desktop.Views;

public sealed partial class MessengerHubView : UserControl
{
    public MessengerHubView()
    {
        // Loads the paired AXAML markup; named controls are null before this call.
        InitializeComponent();
        // The markup is empty; the page is built in code.
        BuildLayout();
    }

    /// <summary>A choice that shows by its label (search scope, media filter).</summary>
    private static Control CreateLabelItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        return text;
    }

    private static Control CreateSearchScopeItem() => CreateLabelItem();

    private static Control CreateMediaFilterItem() => CreateLabelItem();

    /// <summary>One search hit: the app, the sender and the date, over the matching text.</summary>
    private static Control CreateSearchHitItem()
    {
        var header = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        header.Classes.Add("caption");
        header.Inlines =
        [
            new Avalonia.Controls.Documents.Run { [!Avalonia.Controls.Documents.Run.TextProperty] = new Binding("AppText") },
            new Avalonia.Controls.Documents.Run(" · "),
            new Avalonia.Controls.Documents.Run { [!Avalonia.Controls.Documents.Run.TextProperty] = new Binding("SenderText") },
            new Avalonia.Controls.Documents.Run(" · "),
            new Avalonia.Controls.Documents.Run { [!Avalonia.Controls.Documents.Run.TextProperty] = new Binding("DateText") },
        ];
        var snippet = new TextBlock { TextWrapping = TextWrapping.Wrap };
        snippet.Bind(TextBlock.TextProperty, new Binding("Snippet"));
        var row = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        row.Classes.Add("quiet");
        row.Bind(Button.CommandProperty, HubBinding("OpenSearchHitCommand"));
        // The empty binding passes the row's own hit to the command.
        row.Bind(Button.CommandParameterProperty, new Binding());
        row.Content = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 4), Children = { header, snippet } };
        return row;
    }

    /// <summary>A messenger opened from the hub fills the page as its expanded surface.</summary>
    private static Control CreatePhoneContent() => new MessengerExpandedSurface();

    /// <summary>The open messenger's saves, beside the hub's own toolbar: one menu, so the toolbar fits the window.</summary>
    private static Control CreatePhoneToolbarContent()
    {
        var more = new MenuFlyout();
        foreach (var (label, command) in new[]
        {
            ("Save as folder…", "ExportPortableCommand"),
            ("Save as ZIP…", "ExportZipCommand"),
            ("Save as HTML…", "ExportSingleHtmlCommand"),
            ("Save as PDF…", "ExportPdfCommand"),
            ("Save as spreadsheet…", "ExportSpreadsheetCommand"),
        })
        {
            var save = new MenuItem { Header = label };
            save.Bind(MenuItem.CommandProperty, new Binding(command));
            more.Items.Add(save);
        }
        more.Items.Add(new Separator());
        // The library, all-apps and search-result exports are the hub's own commands.
        foreach (var (label, command) in new[]
        {
            ("This app's library…", "ExportCurrentAppLibraryCommand"),
            ("This app as PDF archive…", "ExportCurrentAppPdfArchiveCommand"),
            ("All messengers…", "ExportAllMessengersCommand"),
            ("All messengers as PDF archive…", "ExportAllMessengersPdfArchiveCommand"),
            ("Search results…", "ExportSearchResultsCommand"),
            ("Search results as PDF…", "ExportSearchResultsPdfCommand"),
        })
        {
            var item = new MenuItem { Header = label };
            item.Bind(MenuItem.CommandProperty, new Binding("DataContext." + command)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MessengerHubView), Tree = TreeType.Logical },
            });
            more.Items.Add(item);
        }
        return new Button { Content = "Export…", Flyout = more };
    }
}
