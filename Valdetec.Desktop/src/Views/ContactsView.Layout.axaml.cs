/*
 * Builds the whole contacts page in code: a header with title, count, search box and export menu,
 * a page-level warning banner, a body that switches between unavailable, loading, empty, no-match
 * and list-plus-detail states, and a read-only footer. Nearly every control takes its text,
 * visibility and commands from bindings resolved against the page view-model in DataContext, so
 * the view keeps no state of its own beyond the controls. BuildLayout runs after
 * InitializeComponent and ends by registering the search box and history button in a name scope,
 * which is what lets OnKeyDown find the search box by name for Ctrl+F. Selection flows both ways:
 * the list box and the tap handler write the view-model's Selected, and the detail pane reads the
 * selected contact through Selected.* binding paths.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Valdetec.Desktop.Views;

public sealed partial class ContactsView : UserControl
{
    public ContactsView()
    {
        // The markup holds only the row and detail templates; the layout is built here.
        InitializeComponent();
        // BuildLayout assigns Content, so anything the markup set as content is replaced by the
        // code-built tree rather than the other way round.
        BuildLayout();
    }

    /// <summary>
    /// Ctrl+F jumps to the search box from anywhere in the page; every other key falls through to
    /// the base handling.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The modifier test is a bitwise check, so Ctrl+Shift+F also matches. FindControl only
        // succeeds because BuildLayout registered the box in this view's name scope, and the
        // IsVisible pattern means the shortcut does nothing special while the page is unavailable,
        // since the box is hidden then by its !IsUnavailable binding.
        if (e.Key == Key.F && (e.KeyModifiers & KeyModifiers.Control) != 0 &&
            this.FindControl<TextBox>("ContactSearchBox") is { IsVisible: true } search)
        {
            search.Focus();
            // Selecting the existing term lets the next keystrokes replace the previous search
            // instead of appending to it.
            search.SelectAll();
            // Marking the event handled stops it from bubbling to parent controls, and the early
            // return skips the base handler for this key.
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    // A click on a contact selects it in the view-model.
    private void OnContactTapped(object? sender, TappedEventArgs e)
    {
        // Both casts must succeed or the tap is ignored: the page DataContext must be the page
        // view-model and the tapped control's DataContext a row item, as it is for controls inside
        // the list's item template. Writing Selected also moves the list box highlight, because
        // its SelectedItem is bound two-way to the same property.
        if (DataContext is ContactsPageViewModel view &&
            sender is Control control && control.DataContext is ContactRowViewModel row)
            view.Selected = row;
    }

    /// <summary>
    /// Creates every control in one pass, connects them to the view-model only through bindings,
    /// then sets the tree as Content. Controls used in more than one place or looked up later are
    /// built first as locals; the rest are nested inline.
    /// </summary>
    private void BuildLayout()
    {
        // The two-way binding pushes each edit into SearchTerm, and a leading ! in a binding path
        // negates the bound boolean, so the box shows only while IsUnavailable is false. Column 4
        // sits to the right of the header's star column.
        var search = new TextBox
        {
            Name = "ContactSearchBox",
            Classes = { "search" },
            Width = 240,
            PlaceholderText = "Search name, number or email",
            [Grid.ColumnProperty] = 4,
            [!TextBox.TextProperty] = new Binding("SearchTerm") { Mode = BindingMode.TwoWay },
            [!IsVisibleProperty] = new Binding("!IsUnavailable"),
        };

        // Placed in the summary's text column under the detail lines; the -8 left margin offsets
        // the 8-pixel left padding so the icon lines up with the text above. Shown only when
        // CanShowHistory is true.
        var history = new Button
        {
            Name = "ContactHistoryButton",
            Classes = { "quiet" },
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(-8, 4, 0, 0),
            [!Button.CommandProperty] = new Binding("ShowHistoryCommand"),
            [!IsVisibleProperty] = new Binding("CanShowHistory"),
            [ToolTip.TipProperty] = "Every message, call and voicemail with this person, newest first",
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new SymbolIcon { Symbol = Symbol.PersonClock, IconVariant = IconVariant.Regular, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "Everything with this person", VerticalAlignment = VerticalAlignment.Center },
                    new SymbolIcon { Symbol = Symbol.ArrowRight, IconVariant = IconVariant.Regular, FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };

        // Columns Auto,12,Auto,*,Auto,10,Auto put the title in column 0, a 12-pixel gap, the count
        // line in column 2, then a star column that takes all spare width and pushes the search
        // box (column 4) and export button (column 6, after a 10-pixel gap) to the right edge.
        // MinHeight keeps the row at 34 even when search and export are hidden.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,12,Auto,*,Auto,10,Auto"),
            MinHeight = 34,
            Children =
            {
                new StackPanel
                {
                    // No column is set on this title group, so it lands in column 0.
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new PageTile(),
                        new TextBlock { Classes = { "h1" }, VerticalAlignment = VerticalAlignment.Center, Text = "Contacts" },
                    },
                },
                new TextBlock
                {
                    Classes = { "caption", "numeric" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0),
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("CountLine"),
                },
                search,
                new Button
                {
                    Classes = { "accent" },
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 6,
                    [!IsEnabledProperty] = new Binding("HasRows"),
                    [!IsVisibleProperty] = new Binding("!IsUnavailable"),
                    Flyout = new MenuFlyout
                    {
                        Placement = PlacementMode.BottomEdgeAlignedRight,
                        Items =
                        {
                            new MenuItem
                            {
                                // Each entry binds its own export command on the page view-model;
                                // the button only opens this flyout below its right edge, is
                                // enabled once HasRows is true and is hidden while the page is
                                // unavailable.
                                Header = "Web page to read or print (.html)",
                                [!MenuItem.CommandProperty] = new Binding("ExportWebPageCommand"),
                            },
                            new MenuItem
                            {
                                Header = "Contact cards (.vcf)",
                                [!MenuItem.CommandProperty] = new Binding("ExportVCardCommand"),
                            },
                            new MenuItem
                            {
                                Header = "Spreadsheet (.csv)",
                                [!MenuItem.CommandProperty] = new Binding("ExportCsvCommand"),
                            },
                            new MenuItem
                            {
                                Header = "For Google Contacts (.csv)",
                                [!MenuItem.CommandProperty] = new Binding("ExportGoogleCsvCommand"),
                                [ToolTip.TipProperty] = "Google Contacts' own CSV columns. Import it at contacts.google.com.",
                            },
                            new MenuItem
                            {
                                Header = "For Outlook (.csv)",
                                [!MenuItem.CommandProperty] = new Binding("ExportOutlookCsvCommand"),
                                [ToolTip.TipProperty] = "The columns of Microsoft's contact-import sample. Values Outlook has no column for are kept in Notes.",
                            },
                        },
                    },
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new SymbolIcon { Symbol = Symbol.FolderArrowRight, IconVariant = IconVariant.Regular, FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("ExportLabel"),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                    },
                },
            },
        };

        // Page-level notice in row 1 of the root grid, shown when the view-model's HasNote is
        // true; this is separate from Selected.HasNote, which drives the per-contact note section.
        // The Auto column holds the icon and the star column lets the message wrap across the
        // remaining width.
        var warning = new Border
        {
            Classes = { "banner", "warning" },
            Margin = new Thickness(0, 12, 0, 0),
            [Grid.RowProperty] = 1,
            [!IsVisibleProperty] = new Binding("HasNote"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10,
                Children =
                {
                    new SymbolIcon { Symbol = Symbol.ErrorCircle, IconVariant = IconVariant.Regular, FontSize = 16, VerticalAlignment = VerticalAlignment.Top },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("Note"),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            },
        };

        // Shown in the body when IsUnavailable is true, with the view-model's Unavailable text
        // giving the reason under the fixed heading. Top alignment keeps the card at its content
        // height instead of stretching down the page.
        var unavailable = new Border
        {
            Classes = { "card" },
            VerticalAlignment = VerticalAlignment.Top,
            [!IsVisibleProperty] = new Binding("IsUnavailable"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12,
                Children =
                {
                    new SymbolIcon
                    {
                        // The icon colour comes through a dynamic resource, so it follows theme
                        // changes made while the page is open.
                        Symbol = Symbol.ErrorCircle,
                        IconVariant = IconVariant.Regular,
                        FontSize = 20,
                        VerticalAlignment = VerticalAlignment.Top,
                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                    },
                    new StackPanel
                    {
                        Spacing = 6,
                        [Grid.ColumnProperty] = 1,
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "strong" },
                                Text = "The contacts in this backup cannot be shown",
                                TextWrapping = TextWrapping.Wrap,
                            },
                            new TextBlock
                            {
                                Classes = { "muted" },
                                [!TextBlock.TextProperty] = new Binding("Unavailable"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                        },
                    },
                },
            },
        };

        // The progress bar is indeterminate only while IsLoading is true, so its animation stops
        // together with the panel's visibility rather than running hidden.
        var loading = new StackPanel
        {
            Classes = { "loadingState" },
            [!IsVisibleProperty] = new Binding("IsLoading"),
            Children =
            {
                new TextBlock { Classes = { "muted" }, Text = "Reading the address book…" },
                new ProgressBar { [!ProgressBar.IsIndeterminateProperty] = new Binding("IsLoading") },
            },
        };

        // Shown when IsEmpty is true; noMatches below covers a search that filters every row out.
        // Both use the same 56-pixel top margin so the two messages appear in the same spot.
        var empty = new StackPanel
        {
            Classes = { "emptyState" },
            Margin = new Thickness(0, 56, 0, 0),
            [!IsVisibleProperty] = new Binding("IsEmpty"),
            Children =
            {
                new SymbolIcon { Symbol = Symbol.BookContacts },
                new TextBlock { Classes = { "strong" }, Text = "No contacts in this backup" },
            },
        };

        var noMatches = new StackPanel
        {
            Classes = { "emptyState" },
            Margin = new Thickness(0, 56, 0, 0),
            [!IsVisibleProperty] = new Binding("NothingMatches"),
            Children =
            {
                new SymbolIcon { Symbol = Symbol.DocumentSearch },
                new TextBlock { Classes = { "muted" }, Text = "No contact matches that search." },
            },
        };

        // ItemsSource is Rows and SelectedItem is bound two-way to Selected, so choosing a row
        // here and setting Selected from the view-model or the tap handler stay in step. The
        // template lambda ignores its item and name-scope arguments and builds a fresh control
        // with BuildContactRow for each realised item; that control reads its values through the
        // inherited DataContext. The automation name gives screen readers a label for the list.
        var contactList = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(6),
            Child = new ListBox
            {
                Classes = { "plain" },
                [!ItemsControl.ItemsSourceProperty] = new Binding("Rows"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("Selected") { Mode = BindingMode.TwoWay },
                [AutomationProperties.NameProperty] = "Contacts",
                ItemTemplate = new FuncDataTemplate<ContactRowViewModel>((_, _) => BuildContactRow()),
            },
        };

        // Top block of the detail card: columns Auto,16,*,16,Auto hold the avatar, a 16-pixel gap,
        // the name and detail lines taking all spare width, another 16-pixel gap, and the save
        // buttons.
        var summary = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,16,*,16,Auto"),
            Children =
            {
                new Border
                {
                    // A corner radius of 36, half the 72-pixel width and height, turns the border
                    // into a circle.
                    Classes = { "contactCircle" },
                    Width = 72,
                    Height = 72,
                    CornerRadius = new CornerRadius(36),
                    Child = new Panel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                // Initials and photo share one Panel cell and overlap, with
                                // ShowInitials and HasAvatar choosing which one shows. The
                                // fallback values apply while Selected is null: empty initials
                                // left visible and the image hidden.
                                Classes = { "contactInitials" },
                                [!TextBlock.TextProperty] = new Binding("Selected.Initials") { FallbackValue = "" },
                                FontSize = 24,
                                [!IsVisibleProperty] = new Binding("Selected.ShowInitials") { FallbackValue = true },
                            },
                            new Image
                            {
                                [!Image.SourceProperty] = new Binding("Selected.Avatar"),
                                Stretch = Stretch.UniformToFill,
                                [!IsVisibleProperty] = new Binding("Selected.HasAvatar") { FallbackValue = false },
                            },
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 4,
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 2,
                    Children =
                    {
                        new TextBlock
                        {
                            // Wrapping lets a long display name break over several lines instead
                            // of widening the column. The organization line below uses the
                            // IsNotNull converter, so it disappears when Organization is null or
                            // no contact is selected.
                            Classes = { "h1" },
                            [!TextBlock.TextProperty] = new Binding("Selected.DisplayName") { FallbackValue = "" },
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            [!TextBlock.TextProperty] = new Binding("Selected.Contact.Organization") { FallbackValue = null },
                            [!IsVisibleProperty] = new Binding("Selected.Contact.Organization")
                            {
                                Converter = ObjectConverters.IsNotNull,
                                FallbackValue = false,
                            },
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            [!TextBlock.TextProperty] = new Binding("Selected.DetailLine") { FallbackValue = "" },
                            [!IsVisibleProperty] = new Binding("Selected.HasDetail") { FallbackValue = false },
                        },
                        history,
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Top,
                    [Grid.ColumnProperty] = 4,
                    Children =
                    {
                        new Button
                        {
                            // Both buttons act on the selected contact; Save picture appears only
                            // when the contact has an avatar, and its fallback hides it while
                            // nothing is selected.
                            Content = "Save contact…",
                            [!Button.CommandProperty] = new Binding("ExportSelectedVCardCommand"),
                        },
                        new Button
                        {
                            Content = "Save picture…",
                            [!Button.CommandProperty] = new Binding("ExportSelectedPhotoCommand"),
                            [!IsVisibleProperty] = new Binding("Selected.HasAvatar") { FallbackValue = false },
                        },
                    },
                },
            },
        };

        // Section visibility is bound to the number of phones, with false as the fallback while no
        // contact is selected. The single star column capped at 520 lets the inset list shrink
        // with the pane but never grow wider than 520 pixels.
        var phones = new StackPanel
        {
            Spacing = 8,
            [!IsVisibleProperty] = new Binding("Selected.Contact.Phones.Count") { FallbackValue = false },
            Children =
            {
                new TextBlock { Classes = { "caption" }, Text = "PHONE" },
                new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star, MaxWidth = 520 } },
                    Children =
                    {
                        new Border
                        {
                            // Each ContactPointRow item gets a new control from BuildDetailRow,
                            // the same builder the email list uses.
                            Classes = { "inset" },
                            Child = new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Selected.PhoneRows") { FallbackValue = null },
                                [AutomationProperties.NameProperty] = "Phone numbers",
                                ItemTemplate = new FuncDataTemplate<ContactPointRow>((_, _) => BuildDetailRow()),
                            },
                        },
                    },
                },
            },
        };

        // Same structure as the phone section, driven by the email count and EmailRows instead.
        var emails = new StackPanel
        {
            Spacing = 8,
            [!IsVisibleProperty] = new Binding("Selected.Contact.Emails.Count") { FallbackValue = false },
            Children =
            {
                new TextBlock { Classes = { "caption" }, Text = "EMAIL" },
                new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star, MaxWidth = 520 } },
                    Children =
                    {
                        new Border
                        {
                            Classes = { "inset" },
                            Child = new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Selected.EmailRows") { FallbackValue = null },
                                [AutomationProperties.NameProperty] = "Email addresses",
                                ItemTemplate = new FuncDataTemplate<ContactPointRow>((_, _) => BuildDetailRow()),
                            },
                        },
                    },
                },
            },
        };

        // The whole section is gated by HasDetails and each row inside it by its own flag, so a
        // contact with a birthday but no nickname shows the birthday row without the nickname row.
        // The fixed 120-pixel label column keeps labels aligned across rows and with the date rows
        // further down, and values use SelectableTextBlock so they can be copied.
        var details = new StackPanel
        {
            Spacing = 9,
            [!IsVisibleProperty] = new Binding("Selected.HasDetails") { FallbackValue = false },
            Children =
            {
                new TextBlock { Classes = { "caption" }, Text = "DETAILS" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("120,*"),
                    ColumnSpacing = 14,
                    [!IsVisibleProperty] = new Binding("Selected.HasNickname") { FallbackValue = false },
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "Nickname" },
                        new SelectableTextBlock
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("Selected.Contact.Nickname") { FallbackValue = "" },
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("120,*"),
                    ColumnSpacing = 14,
                    [!IsVisibleProperty] = new Binding("Selected.HasBirthday") { FallbackValue = false },
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "Birthday" },
                        new SelectableTextBlock
                        {
                            Classes = { "numeric" },
                            [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("Selected.BirthdayText") { FallbackValue = "" },
                        },
                    },
                },
                new TextBlock
                {
                    Classes = { "muted" },
                    [!TextBlock.TextProperty] = new Binding("Selected.LinkedCardsText") { FallbackValue = "" },
                    TextWrapping = TextWrapping.Wrap,
                    [!IsVisibleProperty] = new Binding("Selected.HasLinkedCards") { FallbackValue = false },
                },
            },
        };

        // Per-contact note, gated by Selected.HasNote; wrapping keeps a long note inside the card
        // width.
        var note = new StackPanel
        {
            Spacing = 8,
            [!IsVisibleProperty] = new Binding("Selected.HasNote") { FallbackValue = false },
            Children =
            {
                new TextBlock { Classes = { "caption" }, Text = "NOTE" },
                new SelectableTextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Selected.Contact.Note") { FallbackValue = "" },
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };

        // Created and Modified each have their own flag inside the HasHistory gate, so a contact
        // with only one known date shows just that row.
        var dates = new StackPanel
        {
            Spacing = 9,
            [!IsVisibleProperty] = new Binding("Selected.HasHistory") { FallbackValue = false },
            Children =
            {
                new TextBlock { Classes = { "caption" }, Text = "ADDED AND CHANGED" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("120,*"),
                    ColumnSpacing = 14,
                    [!IsVisibleProperty] = new Binding("Selected.HasCreated") { FallbackValue = false },
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "Created" },
                        new SelectableTextBlock
                        {
                            Classes = { "numeric" },
                            [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("Selected.CreatedText") { FallbackValue = "" },
                        },
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("120,*"),
                    ColumnSpacing = 14,
                    [!IsVisibleProperty] = new Binding("Selected.HasModified") { FallbackValue = false },
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "Modified" },
                        new SelectableTextBlock
                        {
                            Classes = { "numeric" },
                            [Grid.ColumnProperty] = 1,
                            [!TextBlock.TextProperty] = new Binding("Selected.ModifiedText") { FallbackValue = "" },
                        },
                    },
                },
            },
        };

        // Column 2 of the browser grid, shown only when HasSelection is true. The ScrollViewer
        // lets a long contact scroll on its own while the list keeps its place, and top alignment
        // keeps the card at the height of its content. Sections stack in the order listed, and
        // every one after the summary hides itself through its own flag.
        var detailPane = new ScrollViewer
        {
            [Grid.ColumnProperty] = 2,
            [!IsVisibleProperty] = new Binding("HasSelection"),
            Content = new Border
            {
                Classes = { "card" },
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(22, 20, 22, 20),
                Child = new StackPanel
                {
                    Spacing = 16,
                    Children = { summary, phones, emails, details, note, dates },
                },
            },
        };

        // A fixed 330-pixel list column, an 18-pixel gap and a star column for the detail pane;
        // the whole browser shows only when HasRows is true.
        var browser = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("330,18,*"),
            [!IsVisibleProperty] = new Binding("HasRows"),
            Children = { contactList, detailPane },
        };

        // All five states share one cell of a Panel, which overlaps its children and draws later
        // ones on top, so which state is seen depends entirely on the visibility flags the
        // view-model sets. Row 2 is the star row of the root grid, so the body takes whatever
        // height the header, banner and footer leave.
        var body = new Panel
        {
            Margin = new Thickness(0, 14, 0, 0),
            [Grid.RowProperty] = 2,
            Children = { unavailable, loading, empty, noMatches, browser },
        };

        // Row 3 footer, hidden while the page is unavailable; its text is the view-model's static
        // ReadOnlyNotice, assigned once rather than bound.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            [Grid.RowProperty] = 3,
            [!IsVisibleProperty] = new Binding("!IsUnavailable"),
            Children =
            {
                new SymbolIcon
                {
                    // The 1-pixel top margin nudges the lock icon down to line up with the first
                    // line of the wrapping text, and its colour comes from the SuccessBrush
                    // dynamic resource.
                    Symbol = Symbol.LockClosed,
                    IconVariant = IconVariant.Regular,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 1, 0, 0),
                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("SuccessBrush"),
                },
                new TextBlock
                {
                    Classes = { "label" },
                    TextWrapping = TextWrapping.Wrap,
                    Text = ContactsPageViewModel.ReadOnlyNotice,
                    [Grid.ColumnProperty] = 1,
                },
            },
        };

        // Rows Auto,Auto,*,Auto let the header and banner take their natural height, the body fill
        // the rest and the footer stay at the bottom. The header sets no row, so it takes row 0.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(24, 20, 24, 10),
            Children = { header, warning, body, footer },
        };

        // Setting Name on controls created in code does not by itself make them findable, so a
        // fresh name scope is filled here with the two named controls.
        var names = new NameScope();
        names.Register("ContactSearchBox", search);
        names.Register("ContactHistoryButton", history);
        // Attaching the scope to this view is what FindControl on the view searches, so
        // OnKeyDown's lookup of ContactSearchBox depends on this line, and only these two names
        // resolve through it.
        NameScope.SetNameScope(this, names);
        // Complete marks the scope as fully populated once both registrations are in.
        names.Complete();
    }
}
