/*
 * Builds the page behind each navigation item of an opened backup, jumps to the iCloud sync, space
 * explorer and file pages, disposes the session, and prepares and runs the export-everything
 * dialog. CreatePage checks the fixed items by reference first, then activity pages, then the
 * item's category, and caches the messenger hub so it is built once. The jumps that open files
 * take a lease from _work, return at once when none is available, and swallow cancellation only
 * when that work is being cancelled. Export starts a discovery task that fills the dialog while
 * the user chooses, cancels it once a choice is made, and then hands the request on. Disposal
 * starts only once, under a lock, and ends with the session itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Valdetec.Core.Catalog;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class BackupSessionViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// The checks run in a fixed order and compare items by reference. Only items that match none
    /// of the fixed items and get no activity page reach the category switch. Those category pages
    /// receive services with the null-forgiving operator, so they expect a non-null value here.
    /// </summary>
    private SessionPageViewModel CreatePage(SessionNavItemViewModel item, SessionServices? services)
    {
        if (item == _appsItem)
        {
            return new AppsPageViewModel(Session, ShowAppFilesAsync);
        }

        if (item == _messengersItem)
        {
            // The hub is stored in _messengerHub on first use, so later visits get the same
            // instance and keep its state.
            return _messengerHub ??= CreateMessengerHub();
        }

        if (item == _spaceItem)
        {
            return new SpaceExplorerViewModel(Session, _extract, ShowInFilesAsync);
        }

        // When _services is null or has no ICloud, this branch is skipped and the iCloud item goes
        // on to the checks below.
        if (item == _icloudItem && _services?.ICloud is { } icloud)
        {
            return new ICloudSyncPageViewModel(Session, icloud, _work);
        }
        if (item == _searchItem)
        {
            return CreateSearchPage();
        }

        // A non-null result means the item has an activity page; otherwise the category decides.
        var items = CreateActivityPage(item);
        if (items is not null)
        {
            return items;
        }

        // A null category maps to the shared Files page; any category not listed throws, so adding
        // a category requires a case here.
        return item.Category switch
        {
            CategoryId.Photos => new PhotosPageViewModel(Session, item, _extract, _thumbnails, services!),
            CategoryId.Messages => new MessagesPageViewModel(Session, item, services!, _thumbnails, _extract),
            CategoryId.Contacts => new ContactsPageViewModel(Session, item, services!, ShowContactHistoryAsync),
            CategoryId.Calls => RecordsPages.CallHistory(Session, item, services!),
            CategoryId.Voicemail => RecordsPages.Voicemail(Session, item, services!, _extract),
            CategoryId.VoiceMemos => RecordsPages.VoiceMemos(Session, item, services!, _extract),
            CategoryId.Notes => RecordsPages.Notes(Session, item, services!),
            CategoryId.Calendar => new CalendarPageViewModel(Session, item, services!),
            CategoryId.Browsers => RecordsPages.Safari(Session, item, services!),
            CategoryId.Recovered => RecoveredPage.Create(Session, item, services!),
            CategoryId.Health => HealthPage.Create(Session, item, services!),
            CategoryId.MoreData => new MoreDataPageViewModel(Session, item, services!, _extract),
            null => Files,
            _ => throw new InvalidOperationException($"No page exists yet for {item.Category}."),
        };
    }

    /// <summary>
    /// Maps a category to the bundle ids of its built-in app and returns the first one the backup
    /// lists. Calls and Voicemail share one id, and categories without a mapping get an empty
    /// array, so the result is null.
    /// </summary>
    private InstalledApp? FindCategoryApp(CategoryId category)
    {
        var ids = category switch
        {
            CategoryId.Photos => new[] { "com.apple.mobileslideshow" },
            CategoryId.Messages => new[] { "com.apple.MobileSMS" },
            CategoryId.Contacts => new[] { "com.apple.MobileAddressBook" },
            CategoryId.Calls or CategoryId.Voicemail => new[] { "com.apple.mobilephone" },
            CategoryId.Notes => new[] { "com.apple.mobilenotes" },
            CategoryId.VoiceMemos => new[] { "com.apple.VoiceMemos" },
            CategoryId.Calendar => new[] { "com.apple.mobilecal" },
            CategoryId.Browsers => new[] { "com.apple.mobilesafari" },
            CategoryId.Health => new[] { "com.apple.Health" },
            _ => Array.Empty<string>(),
        };
        // Select is lazy, so FirstOrDefault stops calling Find at the first id that yields an app.
        return ids.Select(Session.Apps.Find).FirstOrDefault(app => app is not null);
    }

    /// <summary>
    /// Clears the navigation selection, then keeps the activation task in Activation while it runs,
    /// and awaits it on the UI context.
    /// </summary>
    internal async Task ShowICloudSyncAsync()
    {
        SelectedNav = null!;
        Activation = ActivateAsync(_icloudItem);
        await Activation.ConfigureAwait(true);
    }

    /// <summary>
    /// Opens the space explorer and, when an entry is given, reveals it there. A null entry only
    /// opens the page.
    /// </summary>
    internal async Task ExploreSpaceAsync(BackupEntry? entry)
    {
        SelectedNav = null!;
        Activation = ActivateAsync(_spaceItem);
        await Activation.ConfigureAwait(true);
        // The page is looked up in _pages after activation; if the item maps to anything other
        // than a SpaceExplorerViewModel, nothing is revealed.
        if (entry is not null && _pages.GetValueOrDefault(_spaceItem) is SpaceExplorerViewModel space)
        {
            await space.RevealAsync(entry).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Shows an entry in the Files page. A container is opened itself; any other entry opens its
    /// parent folder and selects its row. Without a lease the call does nothing, so only one such
    /// jump runs at a time.
    /// </summary>
    private async Task ShowInFilesAsync(BackupEntry entry)
    {
        using var lease = _work.TryEnter();
        if (lease is null)
        {
            return;
        }

        try
        {
            await ShowFilesAsync().ConfigureAwait(true);
            if (entry.IsContainer)
            {
                await Files.OpenAsync(entry).ConfigureAwait(true);
                return;
            }
            // The parent is read through CatalogTask.Run with the work's token, so closing the
            // work can cancel the read.
            var parent = await Valdetec.Desktop.Services.CatalogTask.Run(
                token => Session.Catalog.GetAsync(entry.ParentId, token), _work.CancellationToken)
                .ConfigureAwait(true);
            // A parent that cannot be found leaves the Files page open where ShowFilesAsync put
            // it.
            if (parent is not null)
            {
                await Files.OpenAsync(parent).ConfigureAwait(true);
                // Rows are matched by Id; when none matches, the previous selection is kept rather
                // than cleared.
                Files.SelectedFile = Files.Files.FirstOrDefault(row => row.Id == entry.Id) ?? Files.SelectedFile;
            }
        }
        catch (OperationCanceledException) when (_work.CancellationToken.IsCancellationRequested)
        {
        }
    }
    /// <summary>
    /// Opens the catalog folder for an app's bundle id, for example "com.example.app" becomes the
    /// domain "AppDomain-com.example.app" looked up with an empty string. Cancellation of the work
    /// ends the call quietly; any other exception propagates.
    /// </summary>
    private async Task ShowAppFilesAsync(string bundleId)
    {
        using var lease = _work.TryEnter();
        if (lease is null)
        {
            return;
        }

        try
        {
            await ShowFilesAsync().ConfigureAwait(true);
            var folder = await Valdetec.Desktop.Services.CatalogTask.Run(
                token => Session.Catalog.FindAsync("AppDomain-" + bundleId, string.Empty, token), _work.CancellationToken)
                .ConfigureAwait(true);
            if (folder is not null)
            {
                await Files.OpenAsync(folder).ConfigureAwait(true);
            }
            else
            {
                // No single folder to open: search the catalog for the app's files instead.
                Files.SearchTerm = bundleId;
            }
        }
        catch (OperationCanceledException) when (_work.CancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Every call returns a ValueTask over the same task. The lock makes sure only the first call,
    /// even among concurrent ones, starts DisposeCoreAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_disposeGate)
        {
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
        }
    }

    /// <summary>
    /// Stops the background reads, waits for the session's work to return its leases, then
    /// releases the pages and the backup itself.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        // The background source is cancelled and disposed before anything is awaited, so
        // background reads are told to stop first.
        _background.Cancel();
        _background.Dispose();
        // The pages are copied into an array first, so the loop below iterates a fixed snapshot
        // across its awaits.
        SessionPageViewModel[] pages = [.. _pages.Values];
        // The steps are given in this order: close the work and wait for its leases, dispose each
        // page, dispose the activity, and dispose the session last, after the pages and activity
        // that were built on it.
        await AsyncCleanup.RunAsync(
            () => new ValueTask(_work.CloseAsync()),
            async () =>
            {
                foreach (SessionPageViewModel page in pages)
                {
                    await DisposePageAsync(page).ConfigureAwait(true);
                }
            },
            () => _activity?.DisposeAsync() ?? ValueTask.CompletedTask,
            () => Session.DisposeAsync()).ConfigureAwait(true);
    }

    /// <summary>
    /// True only with services present and at least one category item marked Available; it drives
    /// whether the export command can run.
    /// </summary>
    private bool CanExportEverything =>
        _services is not null && CategoryNav.Any(item => item.Availability == CategoryAvailability.Available);

    /// <summary>
    /// The toolkit generates ExportEverythingCommand from this method, enabled by
    /// CanExportEverything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportEverything))]
    private async Task ExportEverythingAsync()
    {
        // Refuse is handed ShowToast; a true result, or no services at all, ends the command
        // before any dialog is built.
        if (_services is null || Valdetec.Desktop.Demo.DemoEdition.Refuse(Valdetec.Desktop.Demo.DemoFeature.ExportEverything, _services.ShowToast))
        {
            return;
        }
        var dialog = CreateExportDialog(_services);
        using var discovery = new CancellationTokenSource();
        // Discovery starts before the dialog is shown and is not awaited on the dialog path, so
        // the dialog can be filled while it is open.
        var listing = FillExportDialogAsync(dialog, discovery.Token);
        Valdetec.Desktop.Services.ExportAll.ExportAllRequest? request;
        try
        {
            // With a dialog service, the user's choices come back as the request. Without one,
            // only a destination folder is asked for and the dialog's own defaults make the
            // request.
            if (_services.Dialogs is { } dialogs)
            {
                request = await dialogs.ShowAsync<Valdetec.Desktop.Services.ExportAll.ExportAllRequest>(dialog).ConfigureAwait(true);
            }
            else
            {
                var chosen = await _services.PickFolder().ConfigureAwait(true);
                // The listing is awaited before CreateRequest so the request is built after
                // discovery has finished filling the dialog.
                await listing.ConfigureAwait(true);
                dialog.DestinationFolder = chosen ?? string.Empty;
                // A cancelled folder picker leaves an empty destination and gives a null request.
                request = chosen is not null ? dialog.CreateRequest() : null;
            }
        }
        finally
        {
            // The finally block cancels discovery whether the dialog returned, was dismissed or
            // threw, so the listing task is told to stop in every case.
            await discovery.CancelAsync().ConfigureAwait(true);
        }
        // A null request means the user chose nothing, and nothing is exported or remembered.
        if (request is null)
        {
            return;
        }
        // Offered in the dialog next time.
        _lastExportDestination = request.Destination;
        await RunExportAsync(request).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the dialog's sections in the order they are listed. Category sections come from
    /// CategorySection; Messengers, Apps and Files are not tied to a category and use Fixed; the
    /// data bundle is built directly with its own option.
    /// </summary>
    private ExportAllDialogViewModel CreateExportDialog(SessionServices services)
    {
        // Local helper for sections without a category: the tint's key becomes a hex color through
        // Html, and isChecked sets the initial selection.
        static ExportSectionViewModel Fixed(Valdetec.Desktop.Services.ExportAll.ExportSectionId id, string title, string description,
            Valdetec.Desktop.Services.CategoryTint tint, FluentIcons.Common.Symbol icon, bool isChecked) =>
            new(id, title, description, icon, tint, Html(tint.Key), null) { IsSelected = isChecked };

        // All files and Data for other tools start unselected; Messengers and Apps start selected.
        var sections = new List<ExportSectionViewModel>
        {
            CategorySection(CategoryId.Photos, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Photos, "Photos and videos",
                "Every photo and video at full size, in a folder for each month, with a gallery to browse.",
                new ExportOptionViewModel("jpg-copies", "A JPG copy of each HEIC photo, for programs that cannot open HEIC", true),
                new ExportOptionViewModel("live-videos", "The short video of each Live Photo", true),
                new ExportOptionViewModel("kept-copies", "For items whose original is only in iCloud, the copy the iPhone kept", true),
                new ExportOptionViewModel("hidden", "The Hidden album", false),
                new ExportOptionViewModel("recently-deleted", "Recently Deleted", false)),
            CategorySection(CategoryId.Messages, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messages, "Messages",
                "Texts and iMessages: each conversation as a web page in a folder of its own.",
                new ExportOptionViewModel("attachments", "Photos, videos, voice messages and files sent in them", true),
                new ExportOptionViewModel("text", "Each conversation also as a text file and a spreadsheet", true)),
            Fixed(Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messengers, "Other messaging apps",
                "WhatsApp, WeChat, LINE and the others: every chat with its photos and files, as web pages.",
                Valdetec.Desktop.Services.CategoryPalette.Messengers, FluentIcons.Common.Symbol.PersonChat, true),
            CategorySection(CategoryId.Contacts, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Contacts, "Contacts",
                "A contacts file Outlook, Google and phones import (.vcf), spreadsheets, "
                    + "and an address book page.",
                new ExportOptionViewModel("contact-photos", "Each person's picture as a picture file", true)),
            CategorySection(CategoryId.Calls, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Calls, "Calls",
                "Every call as a spreadsheet and a page."),
            CategorySection(CategoryId.Voicemail, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Voicemail, "Voicemail",
                "The list as a spreadsheet and a page that plays each message.",
                new ExportOptionViewModel("recordings", "The recordings, with a copy any player can play", true)),
            CategorySection(CategoryId.VoiceMemos, Valdetec.Desktop.Services.ExportAll.ExportSectionId.VoiceMemos, "Voice Memos",
                "The list as a spreadsheet and a page that plays each recording.",
                new ExportOptionViewModel("recordings", "The recordings, named by date and title", true)),
            CategorySection(CategoryId.Notes, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Notes, "Notes",
                "Each note as a web page and a text file, in a folder for each Notes folder."),
            CategorySection(CategoryId.Calendar, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Calendar, "Calendar",
                "A calendar file Outlook and Google Calendar import (.ics), a spreadsheet and an agenda page."),
            CategorySection(CategoryId.Browsers, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Browsers, "Browsers",
                "Bookmarks to import into Chrome, Edge or Firefox, "
                    + "and history and reading lists as a spreadsheet."),
            CategorySection(CategoryId.Health, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Health, "Health",
                "Everything the Health app holds.",
                new ExportOptionViewModel("health-data", "Every record, in Apple's own export format and as spreadsheets", true),
                new ExportOptionViewModel("health-charts", "Every chart as a picture, with its numbers", true),
                new ExportOptionViewModel("health-days", "Each day's totals as a spreadsheet", true),
                new ExportOptionViewModel("health-records", "Lab results, medications and other records from health providers", true)),
            CategorySection(CategoryId.Recovered, Valdetec.Desktop.Services.ExportAll.ExportSectionId.Recovered, "Deleted items",
                "Deleted messages, notes and more the backup still holds, as a spreadsheet and a page."),
            CategorySection(CategoryId.MoreData, Valdetec.Desktop.Services.ExportAll.ExportSectionId.MoreData, "More data",
                "Wi-Fi networks, accounts, reminders, other apps' records and documents, each in its own formats."),
            Fixed(Valdetec.Desktop.Services.ExportAll.ExportSectionId.Apps, "Apps",
                "The apps on the iPhone, with their icons and versions.",
                Valdetec.Desktop.Services.CategoryPalette.Apps, FluentIcons.Common.Symbol.AppsListDetail, true),
            Fixed(Valdetec.Desktop.Services.ExportAll.ExportSectionId.Files, "All files",
                "Every file in the backup exactly as the iPhone stored it, in a folder for "
                    + "each app and area. For experts; it repeats everything above in raw form.",
                Valdetec.Desktop.Services.CategoryPalette.Files, FluentIcons.Common.Symbol.Document, false),
            new(Valdetec.Desktop.Services.ExportAll.ExportSectionId.DataBundle, "Data for other tools",
                "Messages, calls, voicemail, contacts, notes, calendar, web history and photo "
                    + "details as JSON Lines files, with attachments and voicemail recordings, "
                    + "a manifest and checksums.",
                FluentIcons.Common.Symbol.DataHistogram, Valdetec.Desktop.Services.CategoryPalette.Files,
                Html(Valdetec.Desktop.Services.CategoryPalette.Files.Key),
                [new ExportOptionViewModel("bundle-photos", "The photo and video files too", false)]) { IsSelected = false },
        };

        // Single throws unless exactly one section has this id; the list above holds one Apps
        // section.
        var apps = sections.Single(section => section.Id == Valdetec.Desktop.Services.ExportAll.ExportSectionId.Apps);
        apps.CountText = Valdetec.Desktop.Services.SizeFormat.Count(Session.Apps.Apps.Count, "app");
        // With zero apps the count text still shows, and the section is marked unavailable with a
        // reason.
        if (Session.Apps.Apps.Count == 0)
        {
            apps.MarkUnavailable("The backup lists no apps.");
        }

        // Messengers gets an extra PDF option, and its Status starts as a searching message.
        var messengers = sections.Single(section => section.Id == Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messengers);
        messengers.Options.Add(new ExportOptionViewModel("pdf", "Each chat also as a PDF file", false));
        messengers.Status = "Looking for messaging apps in this backup…";

        // The last destination and the backup's root location are passed so the dialog can start
        // from them.
        return new ExportAllDialogViewModel(Title, sections, services.PickFolder,
            _lastExportDestination, Descriptor.Location.Root);
    }

    /// <summary>
    /// Relative weight of a section, by id. For example Photos, Messages and Notes give 12 + 4 + 1
    /// = 17, of which Photos is 12/17.
    /// </summary>
    private static double Weight(Valdetec.Desktop.Services.ExportAll.ExportSectionId id) => id switch
    {
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Photos => 12,
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Files => 16,
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messages
            or Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messengers
            or Valdetec.Desktop.Services.ExportAll.ExportSectionId.DataBundle => 4,
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Health => 2,
        _ => 1,
    };

    /// <summary>
    /// Ids without their own case use the enum name, so Contacts becomes "Contacts".
    /// </summary>
    private static string SectionTitle(Valdetec.Desktop.Services.ExportAll.ExportSectionId id) => id switch
    {
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Photos => "Photos and Videos",
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messengers => "Other messaging apps",
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.VoiceMemos => "Voice Memos",
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Recovered => "Deleted items",
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.MoreData => "More data",
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Files => "All files",
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.DataBundle => "Data for other tools",
        _ => id.ToString(),
    };

    /// <summary>
    /// Only Messengers differs from its title, so All files gives the folder "All files" while
    /// Messengers gives "Messengers".
    /// </summary>
    private static string SectionFolder(Valdetec.Desktop.Services.ExportAll.ExportSectionId id) =>
        id == Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messengers ? "Messengers" : SectionTitle(id);
    /// <summary>
    /// Maps a section to its palette color as a hex string. Files, DataBundle and any id not listed
    /// use the Files color.
    /// </summary>
    private static string SectionColor(Valdetec.Desktop.Services.ExportAll.ExportSectionId id) => Html((id switch
    {
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Photos => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Photos),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messages => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Messages),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Messengers => Valdetec.Desktop.Services.CategoryPalette.Messengers,
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Contacts => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Contacts),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Calls => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Calls),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Voicemail => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Voicemail),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.VoiceMemos => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.VoiceMemos),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Notes => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Notes),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Calendar => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Calendar),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Browsers => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Browsers),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Health => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Health),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Recovered => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.Recovered),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.MoreData => Valdetec.Desktop.Services.CategoryPalette.For(CategoryId.MoreData),
        Valdetec.Desktop.Services.ExportAll.ExportSectionId.Apps => Valdetec.Desktop.Services.CategoryPalette.Apps,
        _ => Valdetec.Desktop.Services.CategoryPalette.Files,
    }).Key);

    /// <summary>
    /// Writes the color as "#RRGGBB" with invariant culture and drops alpha; R 255, G 128, B 0
    /// gives "#FF8000".
    /// </summary>
    private static string Html(Avalonia.Media.Color color) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"#{color.R:X2}{color.G:X2}{color.B:X2}");

    /// <summary>
    /// Looks up the session's category provider of type T through Session.Categories.Find.
    /// </summary>
    private T Provider<T>() where T : class, Valdetec.Core.Categories.ICategoryProvider =>
        Session.Categories.Find<T>();
}
