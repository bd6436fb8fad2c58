/*
 * Discovers the messenger sources in one backup session, drives a unified search over them, and
 * runs their exports. Discovery probes each adapter once, in priority order, and files each result
 * into a sorted hub list or a diagnostics list. Selecting a source builds a phone view model for
 * browsing that app, and later requests can wait for that selection through shared tasks. Search
 * changes are debounced and tagged with a version number, so a newer query makes any older run
 * stop touching the results or status. Exports run on the thread pool under an operation from the
 * optional session services and report through toasts, and Dispose cancels discovery, the running
 * search and any match loading through shared cancellation sources.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Messaging;
using Valdetec.Core.Search;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Microsoft.Data.Sqlite;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class MessengerHubPageViewModel : SessionPageViewModel, IDisposable
{
    /// <summary>
    /// SearchAsync waits this long before querying, and a newer change cancels the wait, so a quick
    /// burst of edits ends up as one query.
    /// </summary>
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(75);
    /// <summary>
    /// Number of hits shown. Queries ask for one extra row so the code can tell whether more
    /// matches exist.
    /// </summary>
    internal const int SearchDisplayLimit = 50;
    /// <summary>
    /// Cap on how many matches LoadMatchesAsync collects for the opened conversation.
    /// </summary>
    internal const int MatchLimit = 1000;
    /// <summary>
    /// The first entry is the default scope. The scope decides whether SearchAsync narrows the
    /// query to the selected app or to the open conversation.
    /// </summary>
    private static readonly IReadOnlyList<MessengerSearchScopeOption> SearchScopeOptions =
    [
        new(MessengerSearchScope.AllMessengers, "All messengers"),
        new(MessengerSearchScope.CurrentApp, "Current app"),
        new(MessengerSearchScope.CurrentConversation, "Current conversation")
    ];

    /// <summary>
    /// The null entry means no media filter. Each other entry's string is passed unchanged as the
    /// query's MediaType.
    /// </summary>
    private static readonly IReadOnlyList<MessengerMediaFilterOption> SearchMediaOptions =
    [
        new(null, "Any media"),
        new("image/", "Images"),
        new("video/", "Videos"),
        new("audio/", "Audio"),
        new("application/", "Documents")
    ];
    /// <summary>
    /// For this bundle identifier, discovery skips the installed-app lookup and passes null
    /// instead.
    /// </summary>
    private const string AppleMessagesBundle = "com.apple.MobileSMS";
    /// <summary>
    /// Chooses a presentation profile per app, app version and device. It also supplies the display
    /// names used in status and empty-state text.
    /// </summary>
    private readonly AppExperienceProfileRegistry _profiles = new();
    private readonly BackupSession _session;
    /// <summary>
    /// Called with a source's bundle identifier by the ShowFiles command.
    /// </summary>
    private readonly Func<string, Task> _showFiles;
    /// <summary>
    /// Optional navigation callback. When it is null, CanOpenMessages is false and the command does
    /// nothing.
    /// </summary>
    private readonly Func<Task>? _openMessages;
    private readonly Func<Task>? _browseFiles;
    /// <summary>
    /// When null, every export is switched off: attachment and conversation export callbacks are
    /// not handed to the phone, and every export method returns early.
    /// </summary>
    private readonly SessionServices? _services;
    /// <summary>
    /// Cancelled in Dispose. Discovery uses its token directly, and match loading uses a linked
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Completes once a useful source has been selected or discovery has ended. Callers only use
    /// TrySetResult, so the first result wins. Continuations run asynchronously, so code waiting on
    /// it does not run inline inside LoadSourcesAsync.
    /// </summary>
    private readonly TaskCompletionSource<bool> _firstUsefulSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// One waiter per app requested through SelectAppAsync. It is completed with that app's source
    /// when discovery reaches it, or with null when discovery ends.
    /// </summary>
    private readonly Dictionary<MessengerAppId, TaskCompletionSource<MessengerSourceViewModel?>> _sourceWaiters = [];
    /// <summary>
    /// Apps whose incomplete-index warning has already been logged, so each one is logged only once
    /// per view model.
    /// </summary>
    private readonly HashSet<MessengerAppId> _loggedIncompleteApps = [];
    /// <summary>
    /// The task of the latest SelectSourceAsync run. Callers await it when they need the new phone
    /// to be ready.
    /// </summary>
    private Task _selectSourceTask = Task.CompletedTask;
    private MessengerSearchScopeOption _selectedSearchScope = SearchScopeOptions[0];
    private MessengerMediaFilterOption _selectedSearchMedia = SearchMediaOptions[0];
    /// <summary>
    /// Cancels the search in flight. QueueSearch replaces it on every queued search.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Cancels the pending match load. ForgetSearchMatches clears it.
    /// </summary>
    private CancellationTokenSource? _matchCancellation;
    /// <summary>
    /// Query whose results finished loading. It is non-null only then, and it is what enables the
    /// search-result exports.
    /// </summary>
    private MessengerSearchQuery? _completedSearchQuery;
    /// <summary>
    /// Set when discovery was cancelled or threw. UpdateNoSourcesText then shows the did-not-finish
    /// message instead of the empty-backup one.
    /// </summary>
    private bool _discoveryFailed;
    /// <summary>
    /// App asked for through SelectAppAsync. Discovery probes it first and selects it as soon as it
    /// turns up.
    /// </summary>
    private MessengerAppId? _requestedApp;
    /// <summary>
    /// The single discovery run, created on first use by StartBackgroundLoad.
    /// </summary>
    private Task? _loadingTask;
    /// <summary>
    /// Incremented on every selection change. SelectSourceAsync compares it after each await to
    /// drop stale work.
    /// </summary>
    private int _sourceSelectionVersion;
    /// <summary>
    /// Incremented by QueueSearch and Dispose. A search run whose version no longer matches leaves
    /// the results alone.
    /// </summary>
    private int _searchVersion;
    private bool _disposed;

    /// <summary>
    /// Only session and showFiles are required. The other callbacks and services switch the related
    /// commands and exports on when present.
    /// </summary>
    public MessengerHubPageViewModel(
        BackupSession session,
        Func<string, Task> showFiles,
        SessionServices? services = null,
        Func<Task>? openMessages = null,
        Func<Task>? browseFiles = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(showFiles);
        _session = session;
        _showFiles = showFiles;
        _services = services;
        _openMessages = openMessages;
        _browseFiles = browseFiles;
        // The date filter calls back on every change, which refreshes the export-date properties
        // and queues a new search.
        DateFilter = new DateFilterViewModel(OnDateFilterChanged);
        // Paper size comes from the session settings when services are supplied. PDF exports read
        // it.
        Paper = PdfPaperChoiceViewModel.For(services?.Settings);
    }

    public PdfPaperChoiceViewModel Paper { get; }
    public ObservableCollection<MessengerSourceViewModel> Sources { get; } = [];
    public ObservableCollection<MessengerSourceViewModel> AvailableSources { get; } = [];
    public ObservableCollection<MessengerSourceViewModel> DiagnosticSources { get; } = [];
    public IReadOnlyList<MessengerSearchScopeOption> SearchScopes { get; } = SearchScopeOptions;
    public IReadOnlyList<MessengerMediaFilterOption> SearchMediaFilters { get; } = SearchMediaOptions;

    [ObservableProperty]
    public partial bool ExportFollowsDates { get; set; } = true;

    /// <summary>
    /// Null when the date filter gives no usable range. HasExportDates and ExportDatesHeader are
    /// both derived from it.
    /// </summary>
    private ExportDateRange? FilterDates => ExportDateRange.From(DateFilter);

    public bool HasExportDates => FilterDates is not null;

    public string ExportDatesHeader => FilterDates?.Sentence ?? "All dates";

    /// <summary>
    /// The date range the user has chosen to bound exports by, or <c>null</c> to include everything.
    /// </summary>
    internal ExportDateRange? ExportDates =>
        ExportFollowsDates ? FilterDates : null;

    /// <summary>
    /// Only opens the advanced filter panel, where the date filter lives.
    /// </summary>
    [RelayCommand]
    private void ShowDateFilters()
        => ShowAdvancedFilters = true;

    /// <summary>
    /// The derived date properties are raised by hand because they are computed, not stored. The
    /// search is requeued because QueryFrom and QueryTo feed the query.
    /// </summary>
    private void OnDateFilterChanged()
    {
        OnPropertyChanged(nameof(HasExportDates));
        OnPropertyChanged(nameof(ExportDatesHeader));
        QueueSearch();
    }

    /// <summary>
    /// Collection counts raise no property change, so InsertDiscoveredSource raises these by hand
    /// after each insert.
    /// </summary>
    public bool HasAvailableSources => AvailableSources.Count > 0;
    public bool HasDiagnosticSources => DiagnosticSources.Count > 0;

    [ObservableProperty]
    public partial MessengerSourceViewModel? SelectedSource { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhone)), NotifyPropertyChangedFor(nameof(ShowNoSourcesState)), NotifyPropertyChangedFor(nameof(ShowFindingSourcesState))]
    public partial MessengerPhoneViewModel? Phone { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoSourcesState)), NotifyPropertyChangedFor(nameof(ShowFindingSourcesState))]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string DiscoveryStatusText { get; set; } = "Getting ready to look for messaging apps…";

    /// <summary>
    /// Number of adapters probed so far in the current discovery run.
    /// </summary>
    internal int DiscoveryChecked { get; private set; }

    /// <summary>
    /// True only after loading has finished with no phone and no listed source, so the empty state
    /// never flashes while discovery is still running.
    /// </summary>
    public bool ShowNoSourcesState => !IsLoading && Phone is null && AvailableSources.Count == 0 && DiagnosticSources.Count == 0;
    /// <summary>
    /// Shown while discovery runs and nothing has been opened yet.
    /// </summary>
    public bool ShowFindingSourcesState => IsLoading && Phone is null;

    [ObservableProperty]
    public partial string NoSourcesTitle { get; set; } = "No messenger apps in this backup";

    [ObservableProperty]
    public partial string NoSourcesDetail { get; set; } = string.Empty;

    /// <summary>
    /// These flags follow the constructor callbacks and never change afterwards.
    /// </summary>
    public bool CanOpenMessages => _openMessages is not null;
    public bool CanBrowseFiles => _browseFiles is not null;

    [RelayCommand]
    private Task OpenMessages()
        => _openMessages?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task BrowseFiles()
        => _browseFiles?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Every change clears the highlighted matches and queues a new search, through
    /// OnUnifiedSearchTermChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSearchPanel))]
    public partial string UnifiedSearchTerm { get; set; } = string.Empty;

    public DateFilterViewModel DateFilter { get; }

    /// <summary>
    /// The pending search for the other matches in the opened conversation.
    /// </summary>
    internal Task MatchesLoading { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Null values are ignored. Setting the same option again queues nothing, because SetProperty
    /// returns false.
    /// </summary>
    public MessengerSearchScopeOption SelectedSearchScope
    {
        get => _selectedSearchScope;
        set
        {
            if (value is not null && SetProperty(ref _selectedSearchScope, value)) QueueSearch();
        }
    }

    public MessengerMediaFilterOption SelectedSearchMedia
    {
        get => _selectedSearchMedia;
        set
        {
            if (value is not null && SetProperty(ref _selectedSearchMedia, value)) QueueSearch();
        }
    }

    /// <summary>
    /// Trimmed before use. Blank or whitespace means no sender filter.
    /// </summary>
    [ObservableProperty]
    public partial string SearchSender { get; set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSearchPanel))]
    public partial bool SearchStarredOnly { get; set; }

    [ObservableProperty]
    public partial bool IsSearching { get; set; }

    [ObservableProperty]
    public partial string SearchStatusText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ShowAdvancedFilters { get; set; }

    public bool HasPhone => Phone is not null;
    public AvaloniaList<MessengerSearchHitViewModel> SearchResults { get; } = [];
    public bool HasSearchResults => SearchResults.Count > 0;
    /// <summary>
    /// Also false while a search runs or after disposal. NotifySearchExportCommands must run
    /// whenever any of these inputs changes, or the export buttons keep a stale state.
    /// </summary>
    public bool CanExportSearchResults
        => !_disposed && _services is not null && _completedSearchQuery is not null
            && SearchResults.Count > 0 && !IsSearching;
    /// <summary>
    /// A term made only of spaces does not open the panel, but starred-only does even with an empty
    /// term.
    /// </summary>
    public bool ShowSearchPanel => UnifiedSearchTerm.Trim().Length > 0 || SearchStarredOnly;

    /// <summary>
    /// Subscribed only to the current phone. The sender check ignores events from a phone that has
    /// already been replaced. It reruns the search only when the open conversation changes under
    /// the current-conversation scope.
    /// </summary>
    private void OnPhoneSearchContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender == Phone
            && e.PropertyName == nameof(MessengerPhoneViewModel.CurrentConversation)
            && SelectedSearchScope.Scope == MessengerSearchScope.CurrentConversation)
        {
            RefreshScopedSearch();
        }
    }

    /// <summary>
    /// Clears the old results at once, so hits from the previous scope are not shown during the
    /// debounce. It also clears the completed query, so export stays disabled until the new search
    /// finishes.
    /// </summary>
    private void RefreshScopedSearch()
    {
        if (_disposed) return;
        _completedSearchQuery = null;
        ApplySearchResults([]);
        QueueSearch();
    }

    [RelayCommand]
    private void ToggleAdvancedFilters()
        => ShowAdvancedFilters = !ShowAdvancedFilters;

    /// <summary>
    /// Both export commands share CanExportSearchResults, so both must be told to re-evaluate
    /// together.
    /// </summary>
    private void NotifySearchExportCommands()
    {
        ExportSearchResultsCommand.NotifyCanExecuteChanged();
        ExportSearchResultsPdfCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Starts discovery if needed and waits until a useful source is selected or discovery ends.
    /// Only then does it start search indexing for the selected app.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        var discovery = StartBackgroundLoad();
        await WaitForFirstUsefulSourceAsync(discovery);
        StartSearchForSelectedSource();
    }

    /// <summary>
    /// The ??= means only one discovery ever runs per instance. Every later caller gets that same
    /// task.
    /// </summary>
    internal Task StartBackgroundLoad()
        => _loadingTask ??= LoadSourcesAsync();

    /// <summary>
    /// WhenAny itself never throws. If discovery faulted or was cancelled, awaiting it rethrows
    /// that. Otherwise discovery's finally block has already set the signal to false at the latest,
    /// so the final await cannot hang once discovery is done.
    /// </summary>
    private async Task WaitForFirstUsefulSourceAsync(Task discovery)
    {
        await Task.WhenAny(_firstUsefulSource.Task, discovery);
        if (discovery.IsFaulted || discovery.IsCanceled)
        {
            await discovery;
        }
        else
        {
            await _firstUsefulSource.Task;
        }
    }

    /// <summary>
    /// Probes adapters one at a time and shows each source as soon as it is found. The selection
    /// and the first-useful signal can therefore fire long before the loop ends. For example, with
    /// a requested app whose priority is 2, that adapter comes first, followed by the others in
    /// priority order 0, 1, 3 and onwards.
    /// </summary>
    private async Task LoadSourcesAsync()
    {
        IsLoading = true;
        _session.Names.Prewarm();
        var themePreferences = new MessengerThemePreferenceReader(_session.Catalog, _session.Files);
        // The total number of adapters, which feeds the progress text.
        var total = _session.Messengers.Adapters.Count;
        var completed = 0;
        DiscoveryStatusText = $"Looking for {SizeFormat.Count(total, "messaging app")} in this backup…";
        try
        {
            var cancellationToken = _lifetimeCancellation.Token;
            // OrderByDescending on a bool puts the requested app first. ThenBy keeps the priority
            // order for the rest, and adapters with equal priority keep their registry order
            // because LINQ ordering is stable.
            var adapters = _session.Messengers.Adapters
                .OrderByDescending(adapter => adapter.App == _requestedApp)
                .ThenBy(adapter => DiscoveryPriority(adapter.App));
            foreach (var adapter in adapters)
            {
                // The probe runs on the pool. ConfigureAwait(true) resumes on the captured
                // context, so the collection inserts and bound property sets below happen where
                // the caller started.
                var probe = await DiscoverSourceAsync(adapter, cancellationToken).ConfigureAwait(true);
                var installed = probe.BundleIdentifier == AppleMessagesBundle
                    ? null
                    : _session.Apps.Find(probe.BundleIdentifier);
                // Profile choice depends on the probed app version and on the device's OS version,
                // type and model from the backup descriptor.
                var profile = _profiles.Select(
                    adapter.App,
                    probe.AppVersion,
                    _session.Descriptor.Device.ProductVersion,
                    _session.Descriptor.Device.ProductType,
                    _session.Descriptor.Device.ModelName);
                var source = new MessengerSourceViewModel(
                    adapter, probe, profile, installed, default, null, null, _session.Catalog, _session.Files);
                InsertDiscoveredSource(source);
                completed++;
                DiscoveryChecked = completed;
                DiscoveryStatusText = $"Checked {completed} of {total} messaging apps…";
                // Only the requested app can satisfy this case, and only if it shows in either
                // list.
                var firstUsefulSource = source.Adapter.App == _requestedApp &&
                                        (source.ShowInHub || source.ShowInDiagnostics);
                // With no request, the first hub source that can be browsed is selected. The
                // SelectedSource null check means later sources never replace it.
                var requestedSource = _requestedApp is null && source.ShowInHub && SelectedSource is null && source.CanBrowse;
                if (firstUsefulSource || requestedSource)
                {
                    // Setting SelectedSource starts SelectSourceAsync through
                    // OnSelectedSourceChanged. The loop waits for it so the phone exists before
                    // the first-useful signal releases EnsureLoadedAsync.
                    SelectedSource = source;
                    await AwaitSelectionAsync();
                    _firstUsefulSource.TrySetResult(true);
                }
                // Hands the source to a SelectAppAsync call waiting on this app, even if the
                // source is only a diagnostic entry.
                if (_sourceWaiters.TryGetValue(source.Adapter.App, out var waiter))
                    waiter.TrySetResult(source);
                // Themes are read only for recognized schemas, and only after selection, so
                // reading a theme never delays the first source the user sees.
                if (probe.SchemaState == MessengerSchemaState.Recognized)
                {
                    var recoveredTheme = await themePreferences.ReadAsync(
                        probe.BundleIdentifier, probe.Containers, cancellationToken).ConfigureAwait(true);
                    source.ApplyRecoveredTheme(recoveredTheme);
                }
            }

            // Fallback when nothing qualified earlier, for instance when no hub source can be
            // browsed. It takes the first hub source, then the first diagnostic one, and may leave
            // the selection null.
            if (SelectedSource is null)
            {
                SelectedSource = AvailableSources.FirstOrDefault()
                                 ?? DiagnosticSources.FirstOrDefault();
                await AwaitSelectionAsync();
            }

            // The signal is true only when some source ended up selected. TrySetResult leaves an
            // earlier true unchanged.
            _firstUsefulSource.TrySetResult(SelectedSource is not null);
            DiscoveryStatusText = $"Checked {SizeFormat.Count(total, "messaging app")}.";
        }
        catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
        {
            // Runs only for cancellation of the lifetime token, that is, after Dispose.
            // Cancellation from any other token falls through to the general handler below.
            _discoveryFailed = true;
            DiscoveryStatusText = "The check for messaging apps was stopped.";
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "The messenger discovery audit stopped early.");
            _discoveryFailed = true;
            // For example, a failure on the fourth of 7 adapters with 3 already done reports
            // "after 3 of 7 apps", and the three sources found stay listed.
            DiscoveryStatusText = completed == 0
                ? "The check for messaging apps couldn't finish."
                : $"The check stopped after {completed} of {total} apps; the apps found so far are listed.";
        }
        finally
        {
            // Releases every waiter with null and the first-useful signal with false. Results
            // already set stay as they were, so callers are never left waiting on discovery.
            foreach (var waiter in _sourceWaiters.Values) waiter.TrySetResult(null);
            _firstUsefulSource.TrySetResult(false);
            UpdateNoSourcesText();
            IsLoading = false;
        }
    }

    /// <summary>
    /// Logs a failed selection instead of throwing it, so one unreadable app does not stop
    /// discovery. Cancellation still propagates to the caller.
    /// </summary>
    private async Task AwaitSelectionAsync()
    {
        try
        {
            await _selectSourceTask;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Serilog.Log.Warning(exception, "Opening a messenger source failed during discovery.");
        }
    }

    /// <summary>
    /// Chooses the empty-state text. A failed discovery gets its own message; otherwise installed
    /// apps that have no chat data are named, or else the apps that were checked.
    /// </summary>
    private void UpdateNoSourcesText()
    {
        if (_discoveryFailed)
        {
            NoSourcesTitle = "The check for messaging apps didn't finish";
            NoSourcesDetail = "Close and reopen this backup to try again. Texts and iMessage "
                              + "are on the Messages page, and every app's files are in File System.";
            return;
        }
        // Titles of installed sources with a known app, with duplicates removed by exact ordinal
        // match.
        var discovered = Sources.Where(source => source.IsInstalled && source.Adapter.App != MessengerAppId.Unknown)
            .Select(source => source.Title).Distinct(StringComparer.Ordinal).ToArray();
        // Apps that were checked, in discovery priority order, mapped to profile display names.
        // Apps without a profile are dropped by OfType.
        var checked_ = _session.Messengers.Adapters
            .Where(adapter => adapter.App != MessengerAppId.Unknown)
            .Select(adapter => adapter.App).Distinct().OrderBy(DiscoveryPriority)
            .Select(app => _profiles.Profiles.FirstOrDefault(profile => profile.App == app)?.DisplayName)
            .OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        // Six names, for example, give the first four joined by commas followed by "and 2 other
        // apps". Four or fewer are all listed.
        var checkedSentence = checked_.Length switch
        {
            0 => "Valdetec found no messenger app data in this backup.",
            <= 4 => $"Valdetec checked for {string.Join(", ", checked_)} and found no chat history.",
            _ => $"Valdetec checked for {string.Join(", ", checked_[..4])} and {checked_.Length - 4} other apps and found no chat history.",
        };
        NoSourcesTitle = "No messenger apps in this backup";
        // Three titles A, B and C give "A, B and C are installed…". An empty array falls back to
        // the checked-apps sentence.
        NoSourcesDetail = discovered switch
        {
            [] => checkedSentence + " Texts and iMessage are on the Messages page.",
            [var one] => $"{one} is installed on this iPhone, but its chats weren't included in this backup.",
            _ => $"{string.Join(", ", discovered[..^1])} and {discovered[^1]} are installed on this iPhone, "
                 + "but their chats weren't included in this backup.",
        };
    }

    /// <summary>
    /// Turns any probe failure other than cancellation into a Damaged result with a limitation
    /// message, so one broken adapter still gets a diagnostic entry and discovery goes on.
    /// </summary>
    private static async Task<MessengerProbeResult> DiscoverSourceAsync(
        IMessengerAdapter adapter, CancellationToken cancellationToken)
    {
        try
        {
            return await Task.Run(() => adapter.ProbeAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Serilog.Log.Warning(exception, "Checking {App} in this backup failed.", adapter.App);
            // The bundle identifier falls back to the app enum's name when the adapter lists no
            // identifiers.
            return new MessengerProbeResult(adapter.App, adapter.BundleIdentifiers.FirstOrDefault() ?? adapter.App.ToString(), null, null, MessengerSchemaState.Damaged, MessengerProtectedStoreState.NotRequired,
                MessengerCompleteness.UnknownSchema, [], false, 0, 0, "Valdetec couldn't check this app's data in this backup.");
        }
    }

    /// <summary>
    /// The six listed enum members rank 0 to 5, and every other app ranks 100, after them.
    /// </summary>
    private static int DiscoveryPriority(MessengerAppId app) => app switch
    {
        MessengerAppId.WhatsApp => 0,
        MessengerAppId.Telegram => 1,
        MessengerAppId.Signal => 2,
        MessengerAppId.WeChat => 3,
        MessengerAppId.Snapchat => 4,
        MessengerAppId.Unknown => 5,
        _ => 100
    };

    /// <summary>
    /// Records the request first, so a discovery that has not started yet, or is still looping,
    /// will probe and select this app early.
    /// </summary>
    public async Task SelectAppAsync(MessengerAppId app)
    {
        _requestedApp = app;
        var existing = Sources.FirstOrDefault(candidate =>
            (candidate.ShowInHub || candidate.ShowInDiagnostics) && candidate.Adapter.App == app);
        // The app is not listed yet, so this call waits for discovery to reach it.
        if (existing is null)
        {
            // An existing waiter for the same app is reused, so repeated requests share one task.
            if (!_sourceWaiters.TryGetValue(app, out var waiter))
            {
                waiter = new TaskCompletionSource<MessengerSourceViewModel?>(TaskCreationOptions.RunContinuationsAsynchronously);
                _sourceWaiters.Add(app, waiter);
            }
            var discovery = StartBackgroundLoad();
            // Returns when the waiter completes or discovery ends. If discovery had already
            // finished before the waiter was added, the waiter never completes, and the discovery
            // task ends this wait instead.
            await Task.WhenAny(waiter.Task, discovery);
            if (discovery.IsFaulted || discovery.IsCanceled)
            {
                await discovery;
            }
            // Awaits the waiter only if it has already finished. Otherwise the app was not found
            // and the method returns without changing the selection.
            existing = waiter.Task.IsCompletedSuccessfully ? await waiter.Task : null;
        }
        if (existing is null) return;
        // Assigns only a different source, so a phone that is already open is not rebuilt.
        if (!ReferenceEquals(SelectedSource, existing))
            SelectedSource = existing;
        await _selectSourceTask;
        // Waits for the phone to open, then releases anyone blocked in EnsureLoadedAsync.
        _firstUsefulSource.TrySetResult(true);
    }

    /// <summary>
    /// Every source goes into Sources. At most one of the hub and diagnostic lists also gets it,
    /// and the hub list takes priority.
    /// </summary>
    private void InsertDiscoveredSource(MessengerSourceViewModel source)
    {
        var sourceIndex = 0;
        // The scan stops at the first entry that sorts after the new source. Ties therefore keep
        // discovery order, because the new source goes after entries that compare equal.
        while (sourceIndex < Sources.Count && CompareSources(Sources[sourceIndex], source) <= 0)
            sourceIndex++;
        Sources.Insert(sourceIndex, source);
        if (source.ShowInHub)
        {
            InsertSorted(AvailableSources, source);
            OnPropertyChanged(nameof(HasAvailableSources));
        }
        else if (source.ShowInDiagnostics)
        {
            InsertSorted(DiagnosticSources, source);
            OnPropertyChanged(nameof(HasDiagnosticSources));
        }
        OnPropertyChanged(nameof(ShowNoSourcesState));
    }

    /// <summary>
    /// A linear insertion sort using the same comparer and the same tie rule as Sources.
    /// </summary>
    private static void InsertSorted(
        ObservableCollection<MessengerSourceViewModel> collection, MessengerSourceViewModel source)
    {
        var index = 0;
        while (index < collection.Count && CompareSources(collection[index], source) <= 0) index++;
        collection.Insert(index, source);
    }

    /// <summary>
    /// Orders sources by browsable first, then those with a container, then by title ignoring case.
    /// The bools are compared right to left so that true sorts before false: a non-browsable left
    /// against a browsable right gives true.CompareTo(false) = 1, putting left after right.
    /// </summary>
    private static int CompareSources(MessengerSourceViewModel left, MessengerSourceViewModel right)
    {
        var compared = right.CanBrowse.CompareTo(left.CanBrowse);
        if (compared != 0) return compared;
        compared = right.HasContainer.CompareTo(left.HasContainer);
        return compared == 0
            ? StringComparer.OrdinalIgnoreCase.Compare(left.Title, right.Title)
            : compared;
    }

    /// <summary>
    /// A null parameter from the view is ignored.
    /// </summary>
    [RelayCommand]
    private Task ShowFiles(MessengerSourceViewModel? source)
        => source is null ? Task.CompletedTask : _showFiles(source.BundleIdentifier);

    /// <summary>
    /// Waits for the phone to open, so the command stays busy until the diagnostic source is ready.
    /// </summary>
    [RelayCommand]
    private async Task SelectDiagnosticSource(MessengerSourceViewModel? source)
    {
        if (source is null) return;
        SelectedSource = source;
        await _selectSourceTask;
    }

    /// <summary>
    /// Opens a clicked hit. It selects the hit's app, opens its conversation, jumps to the message,
    /// then starts loading the other matches in that conversation.
    /// </summary>
    [RelayCommand]
    private async Task OpenSearchHit(MessengerSearchHitViewModel? result)
    {
        if (result is null) return;
        // Uses the first listed source for the hit's app. It must be browsable, or the hit cannot
        // be opened.
        var source = Sources.FirstOrDefault(item => item.Adapter.App == result.Hit.App);
        if (source is not { CanBrowse: true })
        {
            SearchStatusText = "That app's messages can't be opened from this backup.";
            return;
        }
        try
        {
            if (!ReferenceEquals(SelectedSource, source)) SelectedSource = source;
            await AwaitSelectionAsync();
            var phone = Phone;
            // The selection may have failed or been replaced while awaiting, so the phone is
            // checked to belong to this source.
            if (phone is null || !ReferenceEquals(phone.Source, source))
            {
                SearchStatusText = source.Title + " couldn't be opened.";
                return;
            }
            // A false result means the conversation was not found or could not be read. The
            // phone's own error text is preferred when it has one.
            if (!await phone.OpenConversationByIdAsync(result.Hit.ConversationId))
            {
                SearchStatusText = phone.HasConversationError
                    ? phone.ConversationErrorText
                    : "That conversation isn't in this app's list in the backup.";
                return;
            }
            // Returns whether the exact message was highlighted. The status text below depends on
            // that.
            var highlighted = await phone.JumpToEventAsync(result.Hit.EventId, CancellationToken.None);
            // Started even when the jump failed, so the other matches are still offered.
            FindMatchesInConversation(phone, result);
            // The fallbacks in order: the timeline error, then a note of the hit's time in local
            // short format, then a plain opened message.
            SearchStatusText = highlighted
                ? "Opened the matching message."
                : phone.HasTimelineError
                    ? phone.TimelineErrorText
                    : result.Hit.Timestamp is { } time
                        ? "Opened the matching conversation near "
                          + time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + "."
                        : "Opened the matching conversation.";
        }
        catch (OperationCanceledException)
        {
            // Another source or search superseded this one.
        }
    }

    /// <summary>
    /// Resolves the attachment's media and a suggested file name on the pool, asks for a path, then
    /// saves under a cancellable operation. Disposal is checked again after each dialog because the
    /// page may close meanwhile.
    /// </summary>
    private async Task ExportAttachmentAsync(
        MessengerSourceViewModel source, MessageAttachmentContent attachment)
    {
        using var approved = DemoExport.Allow();
        if (_services is null || _disposed) return;
        MessengerMedia media;
        string suggested;
        try
        {
            (media, suggested) = await Task.Run(
                () => MessengerAttachmentExporter.ResolveAsync(source.Adapter, attachment, CancellationToken.None)).ConfigureAwait(true);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or BackupException or SqliteException or FormatException or InvalidDataException)
        {
            _services.ShowToast(exception.Message, false);
            return;
        }
        // A cancelled dialog returns null, and nothing is saved.
        var destination = await _services.PickSaveFileAsync(SaveFileRequest.ForFile("Save attachment", suggested)).ConfigureAwait(true);
        if (destination is null || _disposed) return;
        using var operation = _services.TryStartOperation("Saving attachment", System.IO.Path.GetFileName(destination));
        // No operation was granted, so the save is skipped without a toast.
        if (operation is null) return;
        try
        {
            await Task.Run(() => MessengerAttachmentExporter.SaveAsync(_session, source.Adapter, media, destination, operation.CancellationToken), operation.CancellationToken).ConfigureAwait(true);
            operation.Complete("Attachment saved");
            _services.ShowToast("Saved attachment to " + destination, true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Attachment save stopped");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or BackupException or SqliteException or FormatException or InvalidDataException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast(exception.Message, false);
        }
    }

    /// <summary>
    /// Builds the phone for a selected source. The version captured at the start lets every later
    /// check drop this run if another selection has happened since.
    /// </summary>
    private async Task SelectSourceAsync(MessengerSourceViewModel source)
    {
        var selectionVersion = ++_sourceSelectionVersion;
        // Name resolution starts at once and runs alongside the conversation list.
        var names = _session.Names.GetAsync(CancellationToken.None);
        // Give the name resolver a short grace, but never make the conversation list wait on it;
        // the continuation below refreshes the names when it finishes.
        await Task.WhenAny(names, Task.Delay(TimeSpan.FromMilliseconds(500))).ConfigureAwait(true);
        // A newer selection arrived during the wait, so no phone is built for this one.
        if (selectionVersion != _sourceSelectionVersion) return;
        // Export callbacks are passed only when services exist, which leaves the phone's export
        // actions unavailable without them.
        var phone = new MessengerPhoneViewModel(source, _session.Descriptor.Date,
            _services is null ? null : ExportConversationAsync, default, _session.Names,
            _services is null ? null : attachment => ExportAttachmentAsync(source, attachment));
        // The old phone is disposed before the new one is assigned. OnPhoneChanged then moves the
        // search-context subscription over.
        Phone?.Dispose();
        Phone = phone;
        // The continuation runs on a pool thread, so the refresh is posted to the UI thread.
        if (!names.IsCompleted)
        {
            _ = names.ContinueWith(
                _ => global::Avalonia.Threading.Dispatcher.UIThread.Post(phone.RefreshNames),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        // Initialization failures are kept inside this phone, so other apps stay usable.
        try
        {
            await phone.InitializeAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (selectionVersion != _sourceSelectionVersion || !ReferenceEquals(Phone, phone))
        {
            return;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Serilog.Log.Warning(exception, "Opening {App} failed.", source.Adapter.App);
            // Sets the error text only on the current phone, and ??= keeps any error the phone
            // already reported.
            if (ReferenceEquals(Phone, phone))
                phone.ConversationErrorText ??= "Valdetec couldn't read " + source.Title
                    + "'s conversation list from this backup. Other apps are unaffected, and its files are still in File System.";
            return;
        }
        // Search indexing starts only if this run is still the current selection, and only after
        // the phone opened without error.
        if (selectionVersion == _sourceSelectionVersion && ReferenceEquals(Phone, phone))
            StartSearchForSelectedSource();
    }

    /// <summary>
    /// Does nothing after disposal, while the page is not active, or when the source cannot be
    /// browsed. Otherwise it hands the app to the session's messenger search.
    /// </summary>
    private void StartSearchForSelectedSource()
    {
        if (_disposed || !IsActive) return;
        var source = SelectedSource;
        if (source is not { CanBrowse: true }) return;
        _session.MessengerSearch.Start(source.Adapter.App);
    }

    /// <summary>
    /// Every change funnels through here. The version bump and cancellation make any earlier run
    /// stop, and the new run is started without being awaited.
    /// </summary>
    private void QueueSearch()
    {
        if (_disposed) return;
        var version = ++_searchVersion;
        // Export stays disabled until this new search completes.
        _completedSearchQuery = null;
        NotifySearchExportCommands();
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = new CancellationTokenSource();
        _ = SearchAsync(version, _searchCancellation.Token);
    }

    /// <summary>
    /// A run may touch the results or status only while this stays true after each await.
    /// </summary>
    private bool IsCurrentSearch(int version, CancellationToken cancellationToken)
        => !_disposed && version == _searchVersion && !cancellationToken.IsCancellationRequested;

    /// <summary>
    /// Runs one search after the debounce. It exits early with a status message for input that
    /// cannot be searched or a scope that is not ready. The search runs a first pass, then a second
    /// pass if indexing is still under way, updating the results each time.
    /// </summary>
    private async Task SearchAsync(int version, CancellationToken cancellationToken)
    {
        var term = UnifiedSearchTerm.Trim();
        // Records whether any hits were shown, so a later failure can keep them on screen.
        var shownAny = false;
        // A starred-only view is a filter; it must not sit behind the two-character minimum
        // below that belongs to typed searches (a single-character name is starrable).
        var starredList = SearchStarredOnly && term.Length == 0;
        // Input that cannot be searched clears the results at once, without the debounce or a
        // spinner.
        if (!SearchText.IsSearchable(term) && !starredList)
        {
            IsSearching = false;
            SearchResults.Clear();
            _completedSearchQuery = null;
            SearchStatusText = term.Length == 0 ? string.Empty : "Type at least two characters.";
            OnPropertyChanged(nameof(HasSearchResults));
            NotifySearchExportCommands();
            return;
        }
        try
        {
            IsSearching = true;
            SearchStatusText = "Searching locally stored messages…";
            // A cancellation during this delay throws OperationCanceledException, which is caught
            // below and ends the run quietly.
            await Task.Delay(SearchDebounce, cancellationToken).ConfigureAwait(true);
            if (!IsCurrentSearch(version, cancellationToken)) return;
            MessengerAppId? scopedApp = null;
            string? scopedConversation = null;
            // The all-messengers scope leaves both the app and the conversation null.
            switch (SelectedSearchScope.Scope)
            {
                case MessengerSearchScope.CurrentApp:
                    scopedApp = SelectedSource?.Adapter.App;
                    if (scopedApp is null)
                    {
                        SearchResults.Clear();
                        _completedSearchQuery = null;
                        SearchStatusText = "Select a messenger app to search.";
                        OnPropertyChanged(nameof(HasSearchResults));
                        NotifySearchExportCommands();
                        return;
                    }
                    break;
                case MessengerSearchScope.CurrentConversation:
                    scopedApp = SelectedSource?.Adapter.App;
                    scopedConversation = Phone?.CurrentConversation?.Id;
                    if (scopedApp is null || scopedConversation is null)
                    {
                        SearchResults.Clear();
                        _completedSearchQuery = null;
                        SearchStatusText = "Open a conversation to search within it.";
                        OnPropertyChanged(nameof(HasSearchResults));
                        NotifySearchExportCommands();
                        return;
                    }
                    break;
            }

            var from = DateFilter.QueryFrom;
            var to = DateFilter.QueryTo;
            // When both dates are set and the start is after the end, no query runs and the status
            // explains why.
            if (from is { } earliest && to is { } latest && earliest > latest)
            {
                SearchResults.Clear();
                _completedSearchQuery = null;
                SearchStatusText = "The search start date must not be after the end date.";
                OnPropertyChanged(nameof(HasSearchResults));
                NotifySearchExportCommands();
                return;
            }

            // Built with the display limit. This is the query stored as completed and attached to
            // each hit view model, so exports and match loading reuse it.
            var query = new MessengerSearchQuery(
                term,
                scopedApp,
                scopedConversation,
                from,
                to,
                SelectedSearchMedia.MediaType,
                string.IsNullOrWhiteSpace(SearchSender) ? null : SearchSender.Trim(),
                SearchDisplayLimit,
                SearchStarredOnly);
            // Asks for 51 rows. The 51st only proves that more matches exist and is never shown.
            var probe = query with { Limit = SearchDisplayLimit + 1 };
            // First pass, called with false. If the index is not complete afterwards, a second
            // pass with true replaces the results.
            var hits = await _session.MessengerSearch.SearchAsync(probe, false, cancellationToken).ConfigureAwait(true);
            if (!IsCurrentSearch(version, cancellationToken)) return;
            ApplySearchResults(Shown(hits), query);
            shownAny = hits.Count > 0;
            if (!IsCurrentSearch(version, cancellationToken)) return;
            var status = _session.MessengerSearch.Status;
            if (!status.IsComplete)
            {
                // For 51 hits with 3,000 messages indexed, this reads "50+ results so far · still
                // searching (3,000 messages checked)", assuming SizeFormat formats the number that
                // way.
                SearchStatusText = ResultCount(hits)
                                   + " so far · still searching (" + SizeFormat.Count(status.IndexedDocuments, "message") + " checked)";
                hits = await _session.MessengerSearch.SearchAsync(probe, true, cancellationToken).ConfigureAwait(true);
                if (!IsCurrentSearch(version, cancellationToken)) return;
                ApplySearchResults(Shown(hits), query);
                shownAny = hits.Count > 0;
            }
            if (!IsCurrentSearch(version, cancellationToken)) return;
            // For 51 hits the summary is "Showing the 50 best matches…"; for 12 hits it is "12
            // results". Notes on incomplete apps and sample data are appended after it.
            SearchStatusText = (hits.Count == 0 ? (starredList ? "No starred messages." : "No messages match.") : ResultSummary(Math.Min(hits.Count, SearchDisplayLimit), hits.Count > SearchDisplayLimit))
                               + IncompleteNote(_session.MessengerSearch.Status, query.App)
                               + DemoData.OlderMessengerMatches(query);
            _completedSearchQuery = query;
            NotifySearchExportCommands();
        }
        catch (OperationCanceledException)
        {
            // The latest search owns the controls.
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A superseded run fails silently and leaves the newer run's results untouched.
            if (!IsCurrentSearch(version, cancellationToken)) return;
            Serilog.Log.Warning(exception, "Messenger search failed.");
            _completedSearchQuery = null;
            // Partial hits from the first pass stay visible, and only the status changes.
            if (shownAny) SearchStatusText = "Search couldn't finish. Showing results from messages checked so far.";
            else
            {
                SearchResults.Clear();
                SearchStatusText = "Search isn't available for this backup right now.";
            }
            OnPropertyChanged(nameof(HasSearchResults));
            NotifySearchExportCommands();
        }
        finally
        {
            // Only the current run turns IsSearching off, so an older run cannot hide a newer
            // run's spinner.
            if (IsCurrentSearch(version, cancellationToken)) IsSearching = false;
        }
    }

    /// <summary>
    /// The widget shows 50 rows and says so; the result set holds one past that so the
    /// existence of remaining matches is witnessed rather than guessed.
    /// </summary>
    private static IReadOnlyList<MessengerSearchHit> Shown(IReadOnlyList<MessengerSearchHit> hits)
        => hits.Count <= SearchDisplayLimit ? hits : [.. hits.Take(SearchDisplayLimit)];

    /// <summary>
    /// For 51 hits this gives "50+ results". At 50 or fewer it gives the exact count.
    /// </summary>
    private static string ResultCount(IReadOnlyList<MessengerSearchHit> hits)
        => hits.Count <= SearchDisplayLimit ? SizeFormat.Count(hits.Count, "result") : $"{SearchDisplayLimit}+ results";

    /// <summary>
    /// Shared wording for the final status. The "more" wording points users to the full export.
    /// </summary>
    internal static string ResultSummary(int shown, bool more)
        => more
            ? $"Showing the {shown} best matches. There are more; use Export › Search results to save every match."
            : SizeFormat.Count(shown, "result");

    /// <summary>
    /// Builds the trailing note about apps whose index stopped early. It logs each such app once,
    /// whether or not it is in scope.
    /// </summary>
    private string IncompleteNote(MessengerSearchStatus status, MessengerAppId? scope)
    {
        if (status.IncompleteApps.Count == 0) return string.Empty;
        var names = new List<string>();
        foreach (var (app, reason) in status.IncompleteApps)
        {
            if (_loggedIncompleteApps.Add(app))
                Serilog.Log.Warning("Search indexing for {App} stopped early: {Reason}", app, reason);
            // With an app scope, only that app is named. With no scope, every incomplete app is
            // named.
            if (scope is not null && scope != app) continue;
            // An app without a profile is called "One app". Duplicate names are merged when the
            // text is joined.
            names.Add(_profiles.Profiles.FirstOrDefault(profile => profile.App == app)?.DisplayName ?? "One app");
        }
        return names.Count == 0 ? string.Empty
            : " · " + string.Join(", ", names.Distinct(StringComparer.Ordinal))
              + " search covers only part of its history";
    }

    /// <summary>
    /// Each hit view model keeps the query that produced it, so opening it later narrows that same
    /// query. The default null is used when results are cleared.
    /// </summary>
    private void ApplySearchResults(IReadOnlyList<MessengerSearchHit> hits, MessengerSearchQuery? query = null)
    {
        SearchResults.Clear();
        SearchResults.AddRange(hits.Select(hit => new MessengerSearchHitViewModel(hit, query)));
        OnPropertyChanged(nameof(HasSearchResults));
        NotifySearchExportCommands();
    }

    /// <summary>
    /// Both export commands stay disabled until a search has completed with rows and no search is
    /// running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportSearchResults))]
    private Task ExportSearchResults()
        => ExportSearchResultsAsync(false);

    [RelayCommand(CanExecute = nameof(CanExportSearchResults))]
    private Task ExportSearchResultsPdf()
        => ExportSearchResultsAsync(true);

    /// <summary>
    /// Exports every match of the completed query, not just the 50 shown rows. Services and query
    /// are read before any await, so a search that changes during the folder dialog does not alter
    /// what gets exported.
    /// </summary>
    private async Task ExportSearchResultsAsync(bool pdf)
    {
        var services = _services; var query = _completedSearchQuery;
        if (services is null || query is null || SearchResults.Count == 0) return;
        var folder = await services.PickFolder();
        if (folder is null) return;
        using var operation = services.TryStartOperation(
            pdf ? "Exporting messenger search result PDFs" : "Exporting messenger search results",
            "Complete filtered result");
        if (operation is null) return;
        try
        {
            var exported = await Task.Run(async () =>
            {
                // Source resolution throws if any app in scope can no longer be read, and no
                // output is written in that case.
                var sources = await SearchExportSourcesAsync(query, operation.CancellationToken).ConfigureAwait(false);
                // The same enumeration LoadMatchesAsync uses. The PDF branch also takes the chosen
                // paper size.
                var all = _session.MessengerSearch.EnumerateAllAsync(query, true, operation.CancellationToken);
                return pdf
                    ? await MessengerSearchResultExporter.ExportAllPdfAsync(sources, query, all,
                        folder, operation.CancellationToken, Paper.Size)
                    : await MessengerSearchResultExporter.ExportAllAsync(_session, sources, query,
                        all, folder, operation.CancellationToken);
            }, operation.CancellationToken).ConfigureAwait(true);
            var message = $"Saved {SizeFormat.Count(exported.EventCount, "message")} from {SizeFormat.Count(exported.ConversationCount, "conversation")}.";
            // Matches that could not be read are reported in the message rather than failing the
            // export.
            if (exported.MissingResultCount > 0)
                message += " " + SizeFormat.Count(exported.MissingResultCount, "matching message")
                           + " couldn't be read from the backup; the export lists which ones.";
            operation.Complete(message);
            services.ShowToast(message + " " + exported.Path, true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped; no completed output was published.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or BackupException or SqliteException or FormatException or InvalidDataException)
        {
            operation.Fail(exception.Message);
            services.ShowToast(pdf
                ? "The complete messenger search result PDF archive could not be exported there."
                : "The complete messenger search result could not be exported there.", false);
        }
    }

    /// <summary>
    /// Resolves every indexed app the search results can come from, failing the whole export
    /// when one of them can no longer be read from the backup.
    /// </summary>
    private async Task<IReadOnlyList<MessengerSearchExportSource>> SearchExportSourcesAsync(
        MessengerSearchQuery query, CancellationToken cancellationToken)
    {
        var indexed = _session.MessengerSearch.Status.IndexedApps;
        var sources = new List<MessengerSearchExportSource>();
        foreach (var adapter in _session.Messengers.Adapters.Where(adapter =>
                     indexed.Contains(adapter.App)
                     && (query.App is not { } scoped || adapter.App == scoped)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var probe = await adapter.ProbeAsync(cancellationToken).ConfigureAwait(false);
            if (probe.SchemaState != MessengerSchemaState.Recognized)
            {
                Serilog.Log.Warning("{App} is no longer readable for a search export: {Limitation}",
                    adapter.App, probe.Limitation);
                throw new MessengerContentUnavailableException(probe.SchemaState,
                    "One of the apps in these results can no longer be read from this backup, so "
                    + "the results couldn't be exported.");
            }
            var profile = _profiles.Select(adapter.App, probe.AppVersion,
                _session.Descriptor.Device.ProductVersion, _session.Descriptor.Device.ProductType,
                _session.Descriptor.Device.ModelName);
            sources.Add(new MessengerSearchExportSource(adapter, profile));
        }
        return sources;
    }

    /// <summary>
    /// Called by the phone view model. It picks a destination type from the package and whether
    /// this is a batch, then writes on the pool under an operation.
    /// </summary>
    private async Task ExportConversationAsync(
        IReadOnlyList<ConversationSummary> conversations, MessengerSelectionSnapshot? selection,
        MessengerExportPackage package)
    {
        var source = SelectedSource;
        if (_services is null || source is not { CanBrowse: true }) return;
        // An empty list reports that there is nothing to export, without opening a dialog.
        if (conversations.Count == 0)
        {
            _services.ShowToast("No conversations match the current filter, so there is nothing to export.", false);
            return;
        }
        // Batch mode applies when more than one conversation is exported, or the selection
        // includes a Node key, or it selects all matching under a query signature containing
        // "|conversations|". && binds tighter than ||, so the last condition needs both
        // SelectsAllMatching and that signature.
        var batch = conversations.Count > 1 || selection?.Included.Any(key => key.Kind == MessengerSelectionKind.Node) == true
                    || selection?.SelectsAllMatching == true && selection.QuerySignature?.Contains("|conversations|", StringComparison.Ordinal) == true;
        using var demo = DemoExport.AllowConversationExport(
            package, batch, selection is not null);
        // The single-file name is the first conversation's title, plus " selection" when a
        // selection is given.
        var single = _services.Stamped(MessengerPortableExporter.SafeName(
            conversations[0].Title + (selection is null ? string.Empty : " selection")));
        // Single HTML, PDF and ZIP files, and every spreadsheet, ask for a file. Batch ZIPs get an
        // app-named file. Batch HTML or PDF, and any other package, get null here and ask for a
        // folder instead.
        var file = package switch
        {
            MessengerExportPackage.SingleFileHtml when !batch => new SaveFileRequest(
                "Save conversation", single, ".html", "Web page"),
            MessengerExportPackage.Pdf when !batch => new SaveFileRequest(
                "Save conversation", single, ".pdf", "PDF document"),
            MessengerExportPackage.Zip when !batch => new SaveFileRequest(
                "Save conversation", single, ".zip", "ZIP archive"),
            MessengerExportPackage.Zip => new SaveFileRequest(
                "Save conversations", _services.Stamped(MessengerPortableExporter.SafeName(
                    source.Profile.DisplayName + " conversations")), ".zip", "ZIP archive"),
            MessengerExportPackage.Spreadsheet when !batch => new SaveFileRequest(
                "Save as a spreadsheet", single, ".csv", "CSV spreadsheet"),
            MessengerExportPackage.Spreadsheet => new SaveFileRequest(
                "Save as a spreadsheet", _services.Stamped(MessengerPortableExporter.SafeName(
                    source.Profile.DisplayName + " conversations")), ".csv", "CSV spreadsheet"),
            _ => null,
        };
        // A cancelled dialog yields null, and the export stops before any operation starts.
        var destination = file is null
            ? await _services.PickFolder().ConfigureAwait(true)
            : await _services.PickSaveFileAsync(file).ConfigureAwait(true);
        if (destination is null) return;
        // The operation title is the conversation's title for one conversation, otherwise a count
        // such as "3 conversations".
        var title = conversations.Count == 1 ? conversations[0].Title : SizeFormat.Count(conversations.Count, "conversation");
        using var operation = _services.TryStartOperation(
            package == MessengerExportPackage.Zip ? "Packaging messenger export" : "Exporting messenger data", title);
        if (operation is null) return;
        // One date range applies to every package below.
        var dates = ExportDates;
        var pdfOptions = new MessengerPdfOptions(Paper.Size, dates) { Session = _session };
        // Writes the export into the given folder. The checks run in this order: spreadsheet, then
        // batch (PDF archive, ZIP, or folders), then the single-conversation formats.
        async Task<(string Path, long Events, int Attachments)> ExportInto(string folder)
        {
            if (package == MessengerExportPackage.Spreadsheet)
            {
                var sheet = await MessengerPortableExporter.ExportSpreadsheetAsync(
                    _session, source.Adapter, conversations, folder, file?.SuggestedName ?? single,
                    selection, operation.CancellationToken, dates);
                return (sheet.Path, sheet.EventCount, sheet.AttachmentCount);
            }
            if (batch)
            {
                if (package == MessengerExportPackage.Pdf)
                {
                    var archive = await MessengerPdfArchiveExporter.ExportConversationsAsync(
                        source.Adapter, conversations, source.Profile, folder,
                        source.Title + " selected conversations PDF", selection,
                        operation.CancellationToken, pdfOptions);
                    return (archive.Path, archive.EventCount, archive.AttachmentCount);
                }
                var several = package == MessengerExportPackage.Zip
                    ? await MessengerPortableExporter.ExportConversationsZipAsync(
                        _session, source.Adapter, conversations, source.Profile, folder,
                        selection, operation.CancellationToken, dates)
                    : await MessengerPortableExporter.ExportConversationsAsync(
                        _session, source.Adapter, conversations, source.Profile, folder,
                        selection, operation.CancellationToken, dates);
                return (several.Path, several.EventCount, several.AttachmentCount);
            }
            var conversation = conversations[0];
            if (package == MessengerExportPackage.SingleFileHtml)
            {
                var page = await MessengerPortableExporter.ExportSingleFileHtmlAsync(
                    _session, source.Adapter, conversation, source.Profile, folder,
                    selection, operation.CancellationToken, dates);
                return (page.Path, page.EventCount, page.AttachmentCount);
            }
            if (package == MessengerExportPackage.Pdf)
            {
                // Names are awaited only for the single PDF, with the operation's token, since
                // only it resolves names for display.
                var names = await _session.Names.GetAsync(operation.CancellationToken).ConfigureAwait(false);
                var document = await MessengerPdfExporter.ExportAsync(
                    source.Adapter, conversation, source.Profile, folder, selection,
                    operation.CancellationToken, MessengerEventPresentation.Resolver(names), pdfOptions);
                return (document.Path, document.EventCount, document.AttachmentCount);
            }
            if (package == MessengerExportPackage.Zip)
            {
                var zip = selection is null
                    ? await MessengerPortableExporter.ExportConversationZipAsync(
                        _session, source.Adapter, conversation, source.Profile, folder,
                        operation.CancellationToken, dates)
                    : await MessengerPortableExporter.ExportSelectionZipAsync(
                        _session, source.Adapter, conversation, source.Profile, folder,
                        selection, operation.CancellationToken, dates);
                return (zip.Path, zip.EventCount, zip.AttachmentCount);
            }
            var portable = selection is null
                ? await MessengerPortableExporter.ExportConversationAsync(
                    _session, source.Adapter, conversation, source.Profile, folder,
                    operation.CancellationToken, dates)
                : await MessengerPortableExporter.ExportSelectionAsync(
                    _session, source.Adapter, conversation, source.Profile, folder,
                    selection, operation.CancellationToken, dates);
            return (portable.Path, portable.EventCount, portable.AttachmentCount);
        }
        try
        {
            var exported = await Task.Run(async () =>
            {
                // With a folder destination the export writes straight into it. With a file
                // destination, SaveAs.WriteThroughFolderAsync receives ExportInto and the chosen
                // path, and the reported path is that chosen file.
                if (file is null) return await ExportInto(destination).ConfigureAwait(false);
                var saved = await SaveAs.WriteThroughFolderAsync(
                    destination, ExportInto, static result => result.Path).ConfigureAwait(false);
                return (Path: destination, saved.Events, saved.Attachments);
            }, operation.CancellationToken).ConfigureAwait(true);
            var message = $"Saved {SizeFormat.Count(exported.Events, "message")} and {SizeFormat.Count(exported.Attachments, "attachment")}.";
            operation.Complete(message);
            _services.ShowToast(message + " " + exported.Path, true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped; no completed output was published.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or BackupException or SqliteException or FormatException or InvalidDataException)
        {
            // An empty date range shows its own message. Other failures show a generic toast while
            // the operation keeps the exception text.
            var message = exception is ExportDateRangeEmptyException
                ? exception.Message
                : "The messenger conversation could not be exported there.";
            operation.Fail(exception.Message);
            _services.ShowToast(message, false);
        }
    }

    [RelayCommand]
    private Task ExportCurrentAppLibrary()
    {
        var source = SelectedSource;
        // Does nothing unless the selected source can be browsed.
        return source is { CanBrowse: true }
            ? ExportLibraryAsync([source], source.Title + " export")
            : Task.CompletedTask;
    }

    [RelayCommand]
    private Task ExportAllMessengers()
        => ExportLibraryAsync([.. Sources.Where(source => source.ShowInHub && source.CanBrowse)],
            "All messenger data");

    [RelayCommand]
    private Task ExportCurrentAppPdfArchive()
    {
        var source = SelectedSource;
        return source is { CanBrowse: true }
            ? ExportPdfArchiveAsync([source], source.Title + " PDF archive")
            : Task.CompletedTask;
    }

    [RelayCommand]
    private Task ExportAllMessengersPdfArchive()
        => ExportPdfArchiveAsync([.. Sources.Where(source => source.ShowInHub && source.CanBrowse)],
            "All messenger PDFs");

    /// <summary>
    /// Exports whole apps into a chosen folder under one operation. The success message includes a
    /// note about the date range when one applies.
    /// </summary>
    private async Task ExportLibraryAsync(MessengerSourceViewModel[] sources, string title)
    {
        if (_services is null || sources.Length == 0) return;
        var folder = await _services.PickFolder().ConfigureAwait(true);
        if (folder is null) return;
        using var operation = _services.TryStartOperation("Exporting messenger library", title);
        if (operation is null) return;
        // Read once before the pool work starts, so the export uses the range in effect when it
        // began.
        var dates = ExportDates;
        try
        {
            var exported = await Task.Run(() => MessengerLibraryExporter.ExportAsync(
                _session,
                [.. sources.Select(source => new MessengerLibraryExportSource(source.Adapter, source.Profile))],
                folder, title, operation.CancellationToken, dates), operation.CancellationToken).ConfigureAwait(true);
            var message = $"Saved {SizeFormat.Count(exported.ConversationCount, "conversation")} from {SizeFormat.Count(exported.AppCount, "app")}."
                          + ExportDateRange.SavedNote(dates);
            operation.Complete(message);
            _services.ShowToast(message + " " + exported.Path, true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped; no completed output was published.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or BackupException or SqliteException or FormatException or InvalidDataException)
        {
            var message = exception is ExportDateRangeEmptyException
                ? exception.Message
                : "The messenger library could not be exported there.";
            operation.Fail(exception.Message);
            _services.ShowToast(message, false);
        }
    }

    private async Task ExportPdfArchiveAsync(MessengerSourceViewModel[] sources, string title)
    {
        if (_services is null || sources.Length == 0) return;
        var folder = await _services.PickFolder().ConfigureAwait(true);
        if (folder is null) return;
        using var operation = _services.TryStartOperation("Exporting messenger PDF archive", title);
        if (operation is null) return;
        // The paper size and date range are taken at the start. The same options object also
        // supplies the saved-note dates.
        var options = new MessengerPdfOptions(Paper.Size, ExportDates) { Session = _session };
        try
        {
            var exported = await Task.Run(() => MessengerPdfArchiveExporter.ExportAsync(
                [.. sources.Select(source => new MessengerLibraryExportSource(source.Adapter, source.Profile))],
                folder, title, operation.CancellationToken, options), operation.CancellationToken).ConfigureAwait(true);
            var message = $"Saved {SizeFormat.Count(exported.ConversationCount, "conversation")} from {SizeFormat.Count(exported.AppCount, "app")} as PDFs."
                          + ExportDateRange.SavedNote(options.Dates);
            operation.Complete(message);
            _services.ShowToast(message + " " + exported.Path, true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped; no completed output was published.");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or BackupException or SqliteException or FormatException or InvalidDataException)
        {
            var message = exception is ExportDateRangeEmptyException
                ? exception.Message
                : "The messenger PDF archive could not be exported there.";
            operation.Fail(exception.Message);
            _services.ShowToast(message, false);
        }
    }

    /// <summary>
    /// Marks the view model disposed and bumps the search version first, so any search run already
    /// in flight stops touching the results. It then cancels discovery and match loading through
    /// the lifetime token before releasing the phone and the sources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _searchVersion++;
        _completedSearchQuery = null;
        IsSearching = false;
        NotifySearchExportCommands();
        _lifetimeCancellation.Cancel();
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        // Unsubscribes before disposing, so a late property change from the phone cannot requeue a
        // search.
        if (Phone is { } phone) phone.PropertyChanged -= OnPhoneSearchContextChanged;
        Phone?.Dispose();
        foreach (var source in Sources) source.Dispose();
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Finds the other matches in the conversation the clicked search hit opened.
    /// </summary>
    private void FindMatchesInConversation(
        MessengerPhoneViewModel phone, MessengerSearchHitViewModel result)
    {
        // Cancels a match load still running from an earlier hit before starting a new one.
        ForgetSearchMatches();
        phone.ClearMatches();
        // Reuse the query that produced the clicked row; fall back to the typed term.
        var query = result.Query
            ?? (UnifiedSearchTerm.Trim() is { Length: > 0 } term
                ? new MessengerSearchQuery(
                    term, null, null, null, null, null, null, SearchDisplayLimit, false)
                : null);
        // Stops when there is no query or its text has no searchable words, leaving the matches
        // cleared.
        if (_disposed || query is null || !new SearchWords(
                query.Text).IsSearchable) return;
        // Narrow the search to the app and conversation the hit opened.
        var scopedQuery = query with
        {
            App = result.Hit.App,
            ConversationId = result.Hit.ConversationId
        };
        // Linked to the lifetime token, so both Dispose and the next hit cancel it.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCancellation.Token);
        _matchCancellation = cancellation;
        // Exposed so callers can await the load in flight.
        MatchesLoading = LoadMatchesAsync(phone, scopedQuery, result.Hit.ConversationId, result.Hit.EventId, cancellation.Token);
    }

    private void ForgetSearchMatches()
    {
        _matchCancellation?.Cancel();
        _matchCancellation?.Dispose();
        _matchCancellation = null;
        Phone?.ClearMatches();
    }

    /// <summary>
    /// Collects the matches off the UI, sorts them by time, and passes the distinct event IDs to
    /// the phone. It does nothing if the phone was replaced in the meantime.
    /// </summary>
    private async Task LoadMatchesAsync(
        MessengerPhoneViewModel phone, MessengerSearchQuery query,
        string conversationId, string openEventId, CancellationToken cancellationToken)
    {
        try
        {
            // The same enumeration a search export uses, so the highlighted matches and the
            // export agree.
            var (hits, exhausted) = await Task.Run(async () =>
            {
                var found = new List<MessengerSearchHit>();
                await foreach (var hit in _session.MessengerSearch.EnumerateAllAsync(
                                   query, true, cancellationToken)
                               .ConfigureAwait(false))
                {
                    // The cap is checked before adding. With exactly 1,000 matches the loop ends
                    // normally and the flag is false; a 1,001st match stops it with the flag true.
                    if (found.Count == MatchLimit) return (found, true);
                    found.Add(hit);
                }
                return (found, false);
            }, cancellationToken).ConfigureAwait(true);
            // Drops results for a cancelled load or for a phone that is no longer current.
            if (cancellationToken.IsCancellationRequested || !ReferenceEquals(Phone, phone)) return;
            // Hits without a timestamp sort first, treated as the minimum value. Ties are broken
            // by event ID, and repeated IDs keep their first position.
            var matches = hits
                .OrderBy(hit => hit.Timestamp ?? DateTimeOffset.MinValue)
                .ThenBy(hit => hit.EventId, StringComparer.Ordinal)
                .Select(hit => hit.EventId)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // The opened event's ID is passed along with the matches.
            phone.ShowMatches(conversationId, matches, exhausted, openEventId);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The view moved on before this enumeration finished.
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Serilog.Log.Warning(exception, "The other matches in a messenger conversation could not be found.");
        }
    }

    /// <summary>
    /// A new source starts SelectSourceAsync. Null bumps the selection version, so any pending
    /// selection is dropped, and then releases the phone.
    /// </summary>
    partial void OnSelectedSourceChanged(MessengerSourceViewModel? value)
    {
        if (_disposed) return;
        if (value is not null)
        {
            _selectSourceTask = SelectSourceAsync(value);
        }
        else
        {
            _sourceSelectionVersion++;
            var phone = Phone;
            // Clears Phone before disposing it, so OnPhoneChanged unsubscribes from the old phone
            // first.
            Phone = null;
            phone?.Dispose();
            _selectSourceTask = Task.CompletedTask;
        }
        // Under the current-app scope, changing the app makes the old results stale.
        if (SelectedSearchScope.Scope == MessengerSearchScope.CurrentApp)
            RefreshScopedSearch();
    }

    /// <summary>
    /// Moves the search-context subscription to the new phone, and skips subscribing once disposed.
    /// A conversation-scoped search must rerun because the open conversation belongs to the phone.
    /// </summary>
    partial void OnPhoneChanged(MessengerPhoneViewModel? oldValue, MessengerPhoneViewModel? newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnPhoneSearchContextChanged;
        if (!_disposed && newValue is not null) newValue.PropertyChanged += OnPhoneSearchContextChanged;
        if (SelectedSearchScope.Scope == MessengerSearchScope.CurrentConversation)
            RefreshScopedSearch();
    }
    partial void OnUnifiedSearchTermChanged(string value)
    {
        // Highlighted matches belong to the previous term.
        ForgetSearchMatches();
        QueueSearch();
    }
    /// <summary>
    /// Both filters feed the query directly, so any change queues a new search.
    /// </summary>
    partial void OnSearchSenderChanged(string value) => QueueSearch();
    partial void OnSearchStarredOnlyChanged(bool value) => QueueSearch();
    /// <summary>
    /// CanExportSearchResults depends on IsSearching, so the export commands are re-evaluated
    /// whenever the spinner changes.
    /// </summary>
    partial void OnIsSearchingChanged(bool value) => NotifySearchExportCommands();
}
