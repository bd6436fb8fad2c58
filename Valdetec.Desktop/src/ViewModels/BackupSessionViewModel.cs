/*
 * Holds one open backup session: it builds the sidebar from fixed items plus one item per category
 * provider, creates page view models per nav item, and sends activity-log entries to the page that
 * can reveal them. Extraction, folder pickers and page work are routed through a SessionWorkScope,
 * so they share its lease and its closing cancellation token. Timeline, Year, Statistics and
 * People have no row in Nav; they are opened by clearing SelectedNav and awaiting Activation.
 * DescribeBackgroundWork merges session preparation, page-started steps and current reads into the
 * lines and the busy flag of a status strip.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using ActivityKind = Valdetec.Core.Activity.ActivityKind;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Activity; using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One open backup. The sidebar's nav is built from Session.Categories —
/// categories the backup doesn't carry get no item.
/// </summary>
public sealed partial class BackupSessionViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Extraction callback wrapped in the constructor. Each run first takes a lease from _work, and
    /// if no lease is granted the extraction is skipped without error.
    /// </summary>
    private readonly Func<IReadOnlyList<BackupEntry>, Task> _extract;
    private readonly SessionServices? _services;
    private readonly ThumbnailLoader _thumbnails;
    private readonly SessionNavItemViewModel _overviewItem;
    private readonly SessionNavItemViewModel _messengersItem;
    private readonly SessionNavItemViewModel _appsItem;
    private readonly SessionNavItemViewModel _filesItem;
    private readonly SessionNavItemViewModel _spaceItem;
    private readonly SessionNavItemViewModel _icloudItem;
    private readonly SessionNavItemViewModel _searchItem;
    /// <summary>
    /// Timeline, Year, Statistics and People are never added to Nav, so they are reached only
    /// through the Show methods and never appear selected on the rail.
    /// </summary>
    private readonly SessionNavItemViewModel _timelineItem = new("Timeline", Symbol.ClockAlarm);
    private readonly SessionNavItemViewModel _yearItem = new("Year", Symbol.CalendarDay);
    private readonly SessionNavItemViewModel _statisticsItem = new("Statistics", Symbol.DataHistogram);
    /// <summary>
    /// Steps that pages start through BeginBackgroundStep; DescribeBackgroundWork lists those still
    /// running, newest first.
    /// </summary>
    private readonly BackupReadActivity _backgroundSteps = new(null);
    /// <summary>
    /// Pages created so far, keyed by nav item; the TimelinePage, YearPage and StatisticsPage
    /// properties read from this map.
    /// </summary>
    private readonly Dictionary<SessionNavItemViewModel, SessionPageViewModel> _pages = new();
    private readonly CancellationTokenSource _background = new();
    private readonly object _disposeGate = new();
    private readonly SessionWorkScope _work = new();
    private readonly HashSet<SessionNavItemViewModel> _visited = new();
    private readonly long _shownAt = Stopwatch.GetTimestamp();
    private readonly SessionNavItemViewModel _peopleItem = new("People", Symbol.People);
    private MessengerHubPageViewModel? _messengerHub;
    private ActivityFeed? _activity;
    private Task? _filesInitialized;
    private Task? _heroBackgroundLoad;
    private Task? _backgroundWarmup;
    private Task? _messengerBackgroundWarmup;
    private Task? _healthBackgroundWarmup;
    private Task<MissingFilesCount>? _missingFiles;
    private Task? _missingFilesStrip;
    private Task? _disposeTask;
    private const int SummaryLanes = 3;
    private string? _lastExportDestination;

    /// <summary>
    /// Built on first read and then cached, so the timeline, year and statistics pages all share
    /// one feed over the session's categories, messengers and names.
    /// </summary>
    internal ActivityFeed Activity
    {
        get
        {
            if (_activity is not null) return _activity;

            return _activity = new ActivityFeed(new ActivityEngine(
                Session.Categories, Session.Messengers, Session.Names,
                MessengerName, timeZone: null));
        }
    }

    /// <summary>
    /// Null until the timeline page has been created, or if the page stored for that item is of
    /// another type.
    /// </summary>
    internal TimelinePageViewModel? TimelinePage => _pages.GetValueOrDefault(_timelineItem) as TimelinePageViewModel;

    /// <summary>
    /// Opens the interleaved-activity page, optionally anchored to a day —
    /// how other pages send you somewhere. A null day lands on the newest activity.
    /// </summary>
    public async Task ShowTimelineAsync(DateOnly? day = null)
    {
        // The day is applied only after activation finishes, so the page exists; with a null day
        // nothing is anchored.
        await ShowWithoutRailRowAsync(_timelineItem).ConfigureAwait(true);
        if (day is DateOnly anchor) TimelinePage?.ShowDay(anchor);
    }

    [RelayCommand]
    private Task OpenTimeline() => ShowTimelineAsync();

    internal YearPageViewModel? YearPage => _pages.GetValueOrDefault(_yearItem) as YearPageViewModel;

    /// <summary>Opens Year-in-review.</summary>
    public Task ShowYearAsync() => ShowWithoutRailRowAsync(_yearItem);

    [RelayCommand]
    private Task OpenYear() => ShowYearAsync();

    internal StatisticsPageViewModel? StatisticsPage => _pages.GetValueOrDefault(_statisticsItem) as StatisticsPageViewModel;

    public Task ShowStatisticsAsync() => ShowWithoutRailRowAsync(_statisticsItem);

    [RelayCommand]
    private Task OpenStatistics() => ShowStatisticsAsync();

    /// <summary>
    /// Clears the rail selection first so no row looks selected, and stores the task in Activation
    /// so callers can await the latest activation.
    /// </summary>
    private async Task ShowWithoutRailRowAsync(SessionNavItemViewModel item)
    {
        SelectedNav = null;
        Activation = ActivateAsync(item);
        await Activation.ConfigureAwait(true);
    }

    /// <summary>
    /// Creates the page for an off-rail item and returns null for any item that is not one of these
    /// four.
    /// </summary>
    private SessionPageViewModel? CreateActivityPage(SessionNavItemViewModel item)
    {
        if (item == _timelineItem)
            return new TimelinePageViewModel(
                Activity,
                OpenActivityAsync,
                _services,
                Title);
        // The Year page's callbacks send a clicked day to the timeline and a clicked person to the
        // People page.
        if (item == _yearItem)
            return new YearPageViewModel(
                Activity,
                day => ShowTimelineAsync(day),
                (key, name) => ShowPeopleAsync(key, name));
        if (item == _statisticsItem)
            return new StatisticsPageViewModel(Activity);
        return item == _peopleItem ? CreatePeoplePage() : null;
    }

    /// <summary>The audited navigation event's one consumer.</summary>
    internal async Task OpenActivityAsync(ActivityLog log, int index)
    {
        // Only a cancellation caused by the session's closing token is swallowed below; any other
        // OperationCanceledException still propagates.
        ArgumentNullException.ThrowIfNull(log);
        try
        {
            // Locate turns the row index into a target. A target type that matches no case, or a
            // record kind with no category, does nothing.
            ActivityTarget target = log.Locate(index);
            switch (target)
            {
                case MessageTarget message:
                    // The reveal runs only if the Messages category opens as a
                    // MessagesPageViewModel; otherwise the entry is dropped.
                    if (await ShowCategoryAsync(CategoryId.Messages).ConfigureAwait(true) is MessagesPageViewModel messages)
                        await messages.RevealMessageAsync(new MessageHit(
                            message.ChatRowId, message.ConversationTitle, StandIn(message))).ConfigureAwait(true);
                    break;
                case MessengerTarget other:
                    // Builds a messenger search hit from the target's fields so the hub opens the
                    // event the same way it opens a search result.
                    if (await ShowFixedAsync(_messengersItem).ConfigureAwait(true)
                        is MessengerHubPageViewModel hub)
                        await hub.OpenSearchHitCommand.ExecuteAsync(new MessengerSearchHitViewModel(
                            new MessengerSearchHit(other.App, other.EventId, other.ConversationId,
                                other.When, other.Sender, other.Text, [], other.IsFromOwner),
                            null)).ConfigureAwait(true);
                    break;
                // The guard keeps only kinds that RecordsCategory maps. For example, Call goes to
                // CallHistory, while an unmapped kind yields null and skips this case.
                case RecordTarget recordTarget when RecordsCategory(recordTarget.Kind) is { } category:
                    await RevealRowAsync(category, recordTarget.Index).ConfigureAwait(true);
                    break;
                case PhotoTarget photo:
                    await RevealPhotoAsync(photo).ConfigureAwait(true);
                    break;
            }
        }
        catch (OperationCanceledException) when (_work.CancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Maps the record-style activity kinds to the category whose page lists them; every other kind
    /// gives null.
    /// </summary>
    private static CategoryId? RecordsCategory(ActivityKind kind) => kind switch
    {
        ActivityKind.Call => CategoryId.CallHistory,
        ActivityKind.Voicemail => CategoryId.Voicemail,
        ActivityKind.Note => CategoryId.Notes,
        ActivityKind.WebVisit => CategoryId.Safari,
        _ => null
    };

    /// <summary>
    /// The message the log already decoded, shaped into the hit a page reveal
    /// wants.
    /// </summary>
    private static Message StandIn(MessageTarget target) => new(
        target.RowId, null, 0, target.When, null, null, target.IsFromMe, null,
        target.Text, TextOrigin.Stored, null, false, false, false,
        [], [], null, null, null, null, null, null);

    private async Task RevealPhotoAsync(PhotoTarget target)
    {
        // Stops without revealing anything if the Photos page does not open or the session has no
        // photos provider.
        if (await ShowCategoryAsync(CategoryId.Photos).ConfigureAwait(true) is not PhotosPageViewModel photos
            || Session.Categories.Find<IPhotosProvider>() is not { } provider) return;

        // Queries the library over a window from the photo's Taken time to one second later, so
        // only assets taken in that second are listed.
        var query = new PhotoAssetQuery(PhotoScope.Library, null,
            new Core.Library.TemporalRange(target.Taken, target.Taken.AddSeconds(1)),
            false, null, null);
        // Fetches at most 256 assets without counts under the session token, then picks the one
        // whose id matches. If the asset is not in that page, nothing is revealed.
        PhotoAsset? asset = (await CatalogTask.Run(
            token => provider.ListAssetPageWithoutCountsAsync(
                query, null, 256, token), _work.CancellationToken).ConfigureAwait(true))
            .Assets.FirstOrDefault(asset => asset.Id == target.AssetId);
        if (asset is not null) await photos.RevealAsync(asset).ConfigureAwait(true);
    }

    /// <summary>
    /// Raised when shared background work appears or disappears.
    /// </summary>
    internal event EventHandler? BackgroundWorkChanged
    {
        // Adding or removing a handler forwards it to all three sources, so one subscriber hears
        // preparation, read activity and page steps. Remove the same delegate to detach from all
        // three.
        add
        {
            Session.Preparation.Changed += value;
            Session.ReadActivity.Changed += value;
            _backgroundSteps.Changed += value;
        }
        remove
        {
            Session.Preparation.Changed -= value;
            Session.ReadActivity.Changed -= value;
            _backgroundSteps.Changed -= value;
        }
    }

    /// <summary>Shows a read being prepared for a page that owns it.</summary>
    internal IBackupReadStep BeginBackgroundStep(string description, long total = 0) =>
        _backgroundSteps.Begin(description, total);

    /// <summary>
    /// Builds lines in a fixed order: the file-list step first, then page steps newest first, then
    /// the file-index line. A long-running read is then either added as the only line or folded
    /// into the first line's detail.
    /// </summary>
    internal BackgroundWorkState DescribeBackgroundWork()
    {
        List<BackgroundWorkLine> lines = [];
        SessionPreparation preparation = Session.Preparation;
        BackupReadStep? fileList = preparation.FileList;
        BackupReadStep? fileIndex = preparation.FileIndex;
        if (fileList is not null)
            lines.Add(new BackgroundWorkLine(WithProgress(fileList), fileList.Fraction));

        IReadOnlyList<BackupReadStep> steps = _backgroundSteps.Running;
        // Newest first.
        for (int i = steps.Count - 1; i >= 0; i--)
        {
            BackupReadStep step = steps[i];
            lines.Add(new BackgroundWorkLine(WithProgress(step), step.Fraction));
        }

        // The index line passes no fraction, so it shows no progress amount, only the running
        // count once Done is above zero.
        if (preparation.IsIndexBeingBuilt && fileIndex is not null)
            lines.Add(new BackgroundWorkLine(
                fileIndex.Done > 0
                    ? "Listing every file in this backup (first open only): " +
                      $"{SizeFormat.Count(fileIndex.Done)} so far"
                    : "Listing every file in this backup (first open only)",
                null));

        // A brief read never flashes a line — it wakes the pulse instead.
        BackupReadStep? readWorthNaming =
            Session.ReadActivity.CurrentRunningFor(ReadIsWorthNaming, out TimeSpan? elapsed);
        // A read with the same description as the file list or file index is skipped, so the same
        // work is not named twice.
        if (readWorthNaming is not null &&
            readWorthNaming.Description != fileList?.Description &&
            readWorthNaming.Description != fileIndex?.Description)
        {
            // Without a foreground step the pulse names it quietly; with one,
            // the read is its context — fold it into the first line.
            if (lines.Count == 0)
                lines.Add(new BackgroundWorkLine(WithProgress(readWorthNaming), readWorthNaming.Fraction));
            else
                lines[0] = lines[0] with { Detail = WithProgress(readWorthNaming) };
        }

        // The state can be active with no lines, when any read is running or the file list is
        // still pending, so the indicator can show activity without text.
        bool active = lines.Count > 0 || Session.ReadActivity.Current is not null ||
                      preparation.IsFileListPending;
        return new BackgroundWorkState(lines, active);
    }

    /// <summary>Description plus "3,012 of 41,205" when a step carries counts.</summary>
    internal static string WithProgress(BackupReadStep step)
    {
        // A total of zero or less gives the bare description. With Done 3012 and Total 41205, and
        // not bytes, the result is the description followed by the two formatted counts, as in the
        // summary's example.
        return step.Total <= 0
            ? step.Description
            : $"{step.Description}: " + (step.IsBytes
                ? $"{SizeFormat.Bytes(step.Done)} of {SizeFormat.Bytes(step.Total)}"
                : $"{SizeFormat.Count(step.Done)} of {SizeFormat.Count(step.Total)}");
    }

    public BackupSessionViewModel(
        BackupSession session,
        Func<IReadOnlyList<BackupEntry>, Task> extract,
        SessionServices? services = null,
        PasswordMemory? rememberedPassword = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(extract);
        Session = session;
        // Wraps the caller's extract so each run takes a lease from the work scope first and
        // always releases it in finally, even when the extraction throws.
        _extract = async entries =>
        {
            var lease = _work.TryEnter();
            try
            {
                if (lease is not null) await extract(entries).ConfigureAwait(true);
            }
            finally
            {
                lease?.Dispose();
            }
        };
        // Copies the services record with the work scope and pickers replaced so they route
        // through _work. A missing save picker stays null, and iCloud sync is offered only when an
        // ICloud service exists.
        _services = services is null ? null : services with
        {
            Work = _work,
            PickFolder = () => _work.PickFolderAsync(services.PickFolder),
            PickSaveFile = services.PickSaveFile is { } pickSaveFile
                ? request => _work.PickFolderAsync(() => pickSaveFile(request))
                : null,
            OpenICloudSync = services.ICloud is null ? null : ShowICloudSyncAsync
        };
        // Thumbnails read through the session catalog and files, with no platform decoder.
        _thumbnails = new ThumbnailLoader(session.Catalog, session.Files, platformDecoder: null);
        Overview = new OverviewViewModel(session, rememberedPassword);
        Overview.Check.Services = _services;
        _services?.ICloud?.Attach(Overview.Photos, session, _services);
        // Files gets the wrapped extractor, so its extractions also take work leases.
        Files = new FilesViewModel(session, _extract, _services);

        _overviewItem = new SessionNavItemViewModel("Overview", Symbol.Grid);
        _messengersItem = new SessionNavItemViewModel("Messengers", Symbol.ChatBubblesQuestion);
        // The Apps item shows how many apps the session lists.
        _appsItem = new SessionNavItemViewModel("Apps", Symbol.Apps)
        {
            CountText = SizeFormat.Count(session.Apps.Apps.Count)
        };
        _filesItem = new SessionNavItemViewModel("File System", Symbol.Folder);
        _spaceItem = new SessionNavItemViewModel("Space Explorer", Symbol.DataPie);
        Files.ExploreSpace = ExploreSpaceAsync;
        _icloudItem = new SessionNavItemViewModel("Sync with iCloud", Symbol.CloudSync);
        _searchItem = new SessionNavItemViewModel("Search", Symbol.Search);
        // Rail order is Overview, then one item per category provider in the session's order, then
        // Messengers, Apps and File System. The Space Explorer, iCloud and Search items are not
        // added here.
        List<SessionNavItemViewModel> navItems =
        [
            _overviewItem,
            .. session.Categories.Providers.Select(p => new SessionNavItemViewModel(
                Icons.CategoryTitle(p.Id), Icons.ForCategory(p.Id), p,
                installedApp: FindCategoryApp(p.Id))),
            _messengersItem,
            _appsItem,
            _filesItem
        ];
        Nav = new ObservableCollection<SessionNavItemViewModel>(navItems);
        // Only provider-backed items go into CategoryNav, and the same list is handed to the
        // Overview.
        CategoryNav = [.. navItems.Where(item => item.Provider is not null)];
        Overview.Categories = CategoryNav;
        Overview.ExploreSpace = ExploreSpaceAsync;
        // Older backups, when the owner supplies them and a way to tidy them.
        if (_services?.KnownBackups is { } known && _services.Tidying is { } tidying)
        {
            Overview.Older = new OlderBackupsViewModel(
                session, known, tidying, MissingFilesAsync, _services.BackupMoved);
            Overview.Older.Refresh();
        }
        // The Overview page is created during construction and selected, so the session opens on
        // it.
        Realize(_overviewItem, Overview);
        SelectedNav = _overviewItem;
    }

    public BackupSession Session { get; }

    public BackupDescriptor Descriptor => Session.Descriptor;

    public string Title => Descriptor.Device.DisplayLabel;

    public OverviewViewModel Overview { get; }

    public FilesViewModel Files { get; }

    internal bool HasActiveWork => _work.HasActiveWork;

    internal SessionWorkScope WorkScope => _work;

    internal CancellationToken ClosingToken => _work.CancellationToken;

    internal OperationHandle? TryStartOperation(string title, string? detail = null) =>
        _services?.TryStartOperation(title, detail);

    internal Task<string?> PickFolderAsync(Func<Task<string?>> pickFolder) =>
        _work.PickFolderAsync(pickFolder);

    public ObservableCollection<SessionNavItemViewModel> Nav { get; }

    public IReadOnlyList<SessionNavItemViewModel> CategoryNav { get; }

    public ObservableCollection<SessionPageViewModel> RealizedPages { get; } = new();

    /// <summary>
    /// Gives a completed task when the warmup never started, so awaiting it never meets null.
    /// </summary>
    internal Task BackgroundWarmup => _backgroundWarmup ?? Task.CompletedTask;

    internal Task MessengerBackgroundWarmup => _messengerBackgroundWarmup ?? Task.CompletedTask;

    internal Task HealthBackgroundWarmup => _healthBackgroundWarmup ?? Task.CompletedTask;

    [ObservableProperty]
    public partial SessionNavItemViewModel? SelectedNav { get; set; }

    /// <summary>
    /// Starts as a completed task; ShowWithoutRailRowAsync replaces it with each new activation.
    /// </summary>
    internal Task Activation { get; private set; } = Task.CompletedTask;
}
