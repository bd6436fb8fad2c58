using System.Collections.Specialized;
using System.Globalization;
using SortKey = Valdetec.Core.Catalog.SortKey;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Catalog;
using Valdetec.Core.Devices;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The file-manager view of a backup: a two-pane folder tree over a details list,
/// with a clickable breadcrumb, sortable column headers, and on-demand search.
/// Built over the session's file catalog.
///
/// Rows are flat view-models loaded one folder (or one search) at a time:
/// listing and searching never build the whole catalog into memory, which
/// is what keeps a backup with tens of thousands of files responsive.
///
/// Searching is asynchronous and cancellable — starting a new search or clearing
/// the box stops the one already running, because a long search must never own
/// the screen. The typed text is debounced before the query runs.
///
/// Multi-select is the normal case: the file list is an <see cref="AvaloniaList{T}"/>
/// bound to the list box's <c>SelectedItems</c>, and extraction walks that list.
/// </summary>
public sealed partial class FilesViewModel : SessionPageViewModel
{
    /// <summary>How long after the last keystroke a search runs, so typing is not chased.</summary>
    private const int SearchDebounceMs = 250;

    /// <summary>A one-character term matches every path, so it is not worth a query.</summary>
    private const int MinimumSearchLength = 2;

    /// <summary>
    /// How many rows the first page of a folder or search loads. A 55,000-photo
    /// folder must open immediately; the rest of it comes in behind this.
    /// </summary>
    private const int FirstPageSize = 300;

    /// <summary>How many rows each later page adds.</summary>
    private const int ChunkSize = 1000;

    /// <summary>
    /// The most rows one folder or search will ever display. The catalog is built
    /// for tens of thousands of entries; a search term matching a static library
    /// in the hundreds of thousands must not grow the list until the window dies.
    /// The count shown is always the true total, so a cap never hides a file.
    /// </summary>
    private const int MaxRows = 100000;

    internal const string FileListUnavailableText =
        "Valdetec couldn't finish the file list for this backup, so its folders can't be browsed here. " +
        "Contacts, Messages, Photos and the other categories still work. Close and reopen the backup to try again.";

    /// <summary>
    /// Paths deeper than this collapse their middle crumbs into an ellipsis.
    /// </summary>
    private const int MaxVisibleCrumbs = 5;

    private readonly BackupSession _session;
    private readonly Func<IReadOnlyList<BackupEntry>, Task> _extract;
    private readonly SessionServices? _services;
    private CancellationTokenSource? _work;
    private CancellationTokenSource? _details;
    private CancellationTokenSource? _searchDebounce;
    /// <summary>
    /// It is incremented by every Begin and compared after each await to discard stale results.
    /// </summary>
    private int _generation;
    /// <summary>
    /// The current folder listing, returned to callers that ask for the folder already shown.
    /// </summary>
    private Task _listing = Task.CompletedTask;
    private BackupEntry? _shownFolder;
    /// <summary>
    /// -1 means no folder is listed, so the next ShowFolderAsync always lists.
    /// </summary>
    private long _shownFolderId = -1;

    private SortKey _sort;
    private bool _sortDescending;

    public FilesViewModel(
        BackupSession session,
        Func<IReadOnlyList<BackupEntry>, Task> extract,
        SessionServices? services = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _extract = extract;
        _services = services;
        Tree = new FlattenedTree(session.Catalog);
        SelectedFiles.CollectionChanged += OnSelectedFilesChanged;
        DateFilter = new DateFilterViewModel(OnDateFilterChanged);
        // Only Name starts marked active. ShowSortOnHeaders keeps the headers in step after the
        // first sort.
        NameHeader = new SortHeaderViewModel(this, SortKey.Name, "Name") { IsActive = true };
        SizeHeader = new SortHeaderViewModel(this, SortKey.Size, "Size");
        ModifiedHeader = new SortHeaderViewModel(this, SortKey.Modified, "Modified");
        PathHeader = new SortHeaderViewModel(this, SortKey.Path, "Path");
    }

    public FlattenedTree Tree { get; }

    public SortHeaderViewModel NameHeader { get; }

    public SortHeaderViewModel SizeHeader { get; }

    public SortHeaderViewModel ModifiedHeader { get; }

    public SortHeaderViewModel PathHeader { get; }

    public DateFilterViewModel DateFilter { get; }

    public SortHeaderViewModel HeaderFor(SortKey key) => key switch
    {
        SortKey.Size => SizeHeader,
        SortKey.Modified => ModifiedHeader,
        SortKey.Path => PathHeader,
        _ => NameHeader
    };

    /// <summary>
    /// Shows <i>folder</i>'s space usage inside the running session, or null when
    /// this surface cannot.
    /// </summary>
    internal Func<BackupEntry, Task>? ExploreSpace
    {
        get;
        set
        {
            field = value;
            OnPropertyChanged(nameof(CanExploreSpace));
        }
    }

    /// <summary>True when a folder can be explored for space on this surface.</summary>
    public bool CanExploreSpace => ExploreSpace is not null;

    /// <summary>Explores the current folder's space inside this session.</summary>
    [RelayCommand]
    private Task ExploreSpaceAsync() =>
        ExploreSpace?.Invoke(Breadcrumbs.Count > 0 ? Breadcrumbs[^1] : null) ?? Task.CompletedTask;

    /// <summary>The folder whose contents are being listed.</summary>
    [ObservableProperty]
    public partial TreeRowViewModel? SelectedFolder { get; set; }

    /// <summary>The file list's primary selection; changing it loads that file's details.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ShowInTreeCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractSelectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSelectedCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial FileRowViewModel? SelectedFile { get; set; }

    [ObservableProperty]
    public partial FileDetailsViewModel? Details { get; set; }

    /// <summary>
    /// The search box. Assigned from typed text, so handling it is debounced and
    /// cancellable rather than run per keystroke.
    /// </summary>
    [ObservableProperty]
    public partial string SearchTerm { get; set; } = string.Empty;

    /// <summary>
    /// True when <see cref="Files"/> holds search results rather than a folder's
    /// contents. Cleared by assigning a tree row or <see cref="ClearSearch"/>,
    /// which is how moving to another folder returns the pane to browsing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowingSearchResults))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyFolder))]
    [NotifyPropertyChangedFor(nameof(ShowNoMatches))]
    public partial bool IsSearching { get; set; }

    /// <summary>True while the list is being loaded or searched.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>True when the current folder or search has no rows to show.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyFolder))]
    [NotifyPropertyChangedFor(nameof(ShowNoMatches))]
    public partial bool ListIsEmpty { get; set; }

    /// <summary>The request a search came from, named in its own empty state.</summary>
    [ObservableProperty]
    public partial string? NoMatchesText { get; set; }

    /// <summary>The pane has run out of browsing.</summary>
    public bool ShowEmptyFolder => ListIsEmpty && LoadError is null && !IsSearching;

    /// <summary>The pane has run out of searching.</summary>
    public bool ShowNoMatches => ListIsEmpty && LoadError is null && IsSearching;

    /// <summary>
    /// Set when this backup's file listing could not be read. Only this tab is
    /// affected: the rest of the session (contacts, messages, photos, everything
    /// else) works normally.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoadError))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyFolder))]
    [NotifyPropertyChangedFor(nameof(ShowNoMatches))]
    public partial string? LoadError { get; set; }

    /// <summary>True when the folder tree or search results could not be shown.</summary>
    public bool ShowLoadError => LoadError is not null;

    /// <summary>Set when a folder or search stopped at its row cap rather than listing everything.</summary>
    [ObservableProperty]
    public partial string? ResultBanner { get; set; }

    /// <summary>A count and what it counts, so the pane is never ambiguous about scope.</summary>
    [ObservableProperty]
    public partial string? StatusText { get; set; }

    /// <summary>Confines a search to the selected folder rather than the whole backup.</summary>
    [ObservableProperty]
    public partial bool SearchInFolderOnly { get; set; }

    /// <summary>The search box matches file <i>paths</i> as well as names.</summary>
    [ObservableProperty]
    public partial bool SearchPaths { get; set; }

    /// <summary>
    /// True when the list is holding search results rather than a folder's
    /// contents.
    /// </summary>
    public bool ShowingSearchResults => IsSearching;

    /// <summary>True when any file is selected.</summary>
    public bool HasSelection => SelectedFiles.Count > 0 || SelectedFile is not null;

    /// <summary>
    /// Opening is offered only with a host to open through, a selected file,
    /// and no more than one file highlighted.
    /// </summary>
    private bool CanOpenSelected => _services is not null && SelectedFile is not null
        && SelectedFiles.Count <= 1;

    /// <summary>True when there is a parent folder to move to.</summary>
    public bool CanGoUp => Breadcrumbs.Count > 1;

    /// <summary>The backup's path crumbs, root first, for the breadcrumb control.</summary>
    public AvaloniaList<BackupEntry> Breadcrumbs { get; } = [];

    /// <summary>The breadcrumb as drawn — possibly collapsed with an ellipsis.</summary>
    public AvaloniaList<CrumbViewModel> Crumbs { get; } = [];

    /// <summary>The folder's rows — or, when <see cref="IsSearching"/>, its search results.</summary>
    public AvaloniaList<FileRowViewModel> Files { get; } = [];

    /// <summary>
    /// What is highlighted in <see cref="Files"/> — multiple at once, so that
    /// Extract takes a selection as well as a single file. Bound to the list
    /// box's <c>SelectedItems</c>.
    /// </summary>
    public AvaloniaList<FileRowViewModel> SelectedFiles { get; } = [];

    /// <summary>Loads the folder tree and opens the backup's root.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        StatusText = "Reading this backup's file list. Folders appear when it's ready.";
        try
        {
            await Tree.InitializeAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller rather than shown as an unreadable file
            // list.
            throw;
        }
        catch (Exception exception)
        {
            // A damaged or foreign-layout Files.db must not take the rest of the
            // session with it: show a calm, scoped message instead of a crash.
            Log.Warning(exception, "The file list could not be read for the File System page");
            StatusText = null;
            LoadError = FileListUnavailableText;
            return;
        }

        // Assigning the first tree row starts its listing through OnSelectedFolderChanged. If that
        // row's entry has the root's id, the next line returns the same listing.
        SelectedFolder = Tree.Rows.FirstOrDefault();
        await ShowFolderAsync(_session.Catalog.Root).ConfigureAwait(true);
    }

    /// <summary>Expands or collapses a tree row.</summary>
    [RelayCommand]
    private async Task ToggleFolderAsync(TreeRowViewModel? row)
    {
        if (row is not null)
        {
            await Tree.ToggleAsync(row, CancellationToken.None).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Opens an entry: a container becomes the visible folder (and the tree
    /// selection); anything else is opened in the OS.
    /// </summary>
    [RelayCommand]
    public async Task OpenAsync(BackupEntry? entry)
    {
        if (entry is null)
        {
            return;
        }

        if (!entry.IsContainer)
        {
            await OpenFileAsync(entry).ConfigureAwait(true);
            return;
        }

        // IsSearching is read before StopSearch clears it.
        var searching = IsSearching;
        StopSearch();
        if (searching)
        {
            // StopSearch has already cleared IsSearching, so without this reset the check in
            // ShowFolderAsync would keep the search results on screen for the folder last listed.
            _shownFolderId = -1;
        }

        TreeRowViewModel? row;
        try
        {
            row = await Tree.RevealAsync(entry, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warning(exception, "The folder tree could not be expanded to a folder");
            row = null;
        }

        // Assigning a different row fires OnSelectedFolderChanged, which starts listing that row's
        // entry. When that entry has this id, the call below finds it already shown and awaits the
        // same listing.
        if (row is not null && !ReferenceEquals(row, SelectedFolder))
        {
            SelectedFolder = row;
        }

        await ShowFolderAsync(entry).ConfigureAwait(true);
    }

    /// <summary>
    /// Opens the selected file, spelled as a command so that the command owns
    /// its enabled state.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSelected))]
    private Task OpenSelectedAsync() =>
        SelectedFile is { } selected ? OpenAsync(selected.Entry) : Task.CompletedTask;

    /// <summary>
    /// Opens a file: materialises it to the temporary workspace under its backup
    /// name, then hands it to the OS through the host. A name that is not safe
    /// to open is refused, and Extract is suggested instead.
    /// </summary>
    private async Task OpenFileAsync(BackupEntry entry)
    {
        if (_services is null)
        {
            return;
        }

        // The name is checked before any operation is started, so a refusal leaves no operation
        // behind.
        if (!SessionFileMaterializer.IsSafeToOpen(entry.Name))
        {
            // The refusal is decided from the name alone, before anything is copied.
            _services.ShowToast(
                SessionFileMaterializer.RefusalText(entry.Name, "Use Extract to save a copy"),
                false);
            return;
        }

        using var operation = _services.TryStartOperation("Opening file", entry.Name);
        // A null operation means none was started, and nothing is opened.
        if (operation is null)
        {
            return;
        }

        try
        {
            var copy = await SessionFileMaterializer.CopyAsync(
                _session, entry, entry.Name, operation.CancellationToken).ConfigureAwait(true);
            await _services.RevealInExplorer(copy).ConfigureAwait(true);
            operation.Complete($"Opened {entry.Name}.");
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Opening stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast($"{entry.Name} could not be opened.", false);
        }
    }

    /// <summary>Moves to the parent folder — the breadcrumb's previous segment.</summary>
    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private async Task GoUpAsync()
    {
        if (Breadcrumbs.Count > 1)
        {
            var target = Breadcrumbs[^2];
            await OpenAsync(target).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Lands the tree on the selected file's parent folder and keeps the file
    /// selected in the re-listed folder.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task ShowInTreeAsync()
    {
        if (SelectedFile is not { } selected)
        {
            return;
        }

        var parentId = selected.Entry.ParentId;
        var fileId = selected.Id;
        var parent = await CatalogTask.Run(
            token => _session.Catalog.GetAsync(parentId, token),
            CancellationToken.None).ConfigureAwait(true);

        // A parent the catalog cannot find leaves the view where it is.
        if (parent is not null)
        {
            await OpenAsync(parent).ConfigureAwait(true);
            // This is null when the file is not among the loaded rows, for example when the date
            // filter drops it or it lies past the row cap.
            SelectedFile = Files.FirstOrDefault(f => f.Id == fileId);
        }
    }

    /// <summary>
    /// Extracts the current selection: the highlighted Files rows when there are
    /// any, else the single selected file.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task ExtractSelectionAsync()
    {
        // The spread copies the rows into a new array, so selection changes during extraction do
        // not alter what is extracted.
        BackupEntry[] selection = SelectedFiles.Count > 0
            ? [.. SelectedFiles.Select(f => f.Entry)]
            : SelectedFile is { } single ? [single.Entry] : [];
        if (selection.Length > 0)
        {
            await _extract(selection).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Extracts the tree's selected folder (and not whatever the file list happens
    /// to be showing). Works while searching too.
    /// </summary>
    [RelayCommand]
    private async Task ExtractFolderAsync()
    {
        var folder = SelectedFolder?.Entry;
        if (folder is not null)
        {
            await _extract([folder]).ConfigureAwait(true);
        }
    }

    /// <summary>Clears the search and returns the folder's contents to the pane.</summary>
    [RelayCommand]
    private void ClearSearch()
    {
        var searching = IsSearching;
        StopSearch();
        SearchTerm = string.Empty;
        // StopSearch runs before SearchTerm is emptied. The term's change handler then sees no
        // search in progress and returns, leaving this explicit relist as the only one.
        if (searching && SelectedFolder is { Entry: { } current })
        {
            _shownFolderId = -1;
            _ = ShowFolderAsync(current);
        }
    }

    internal async Task SortByAsync(SortKey key)
    {
        if (_sort == key)
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sort = key;
            // A new key starts descending for Size and Modified and ascending for Name and Path.
            // Pressing the active key again flips the direction.
            _sortDescending = key is SortKey.Size or SortKey.Modified;
        }

        ShowSortOnHeaders();

        if (IsSearching)
        {
            await RunSearchAsync(SearchTerm, immediate: true).ConfigureAwait(true);
        }
        else if (_shownFolder is { } folder)
        {
            _shownFolderId = -1;
            await ShowFolderAsync(folder).ConfigureAwait(true);
        }
    }

    private async Task LoadDetailsAsync(FileDetailsViewModel details, CancellationTokenSource cancellation)
    {
        try
        {
            await details.LoadAsync(cancellation.Token).ConfigureAwait(true);
        }
        finally
        {
            // Only the current details load clears the field. A replaced load still disposes its
            // own source.
            if (ReferenceEquals(_details, cancellation))
            {
                _details = null;
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Switches from a folder-scoped search to every file in the backup, which
    /// reruns the current search.
    /// </summary>
    [RelayCommand]
    private void SearchEverywhere() => SearchInFolderOnly = false;

    private void OnDateFilterChanged() => _ = RefreshDateFilterAsync();

    private async Task RefreshDateFilterAsync()
    {
        // A search term too short to run sends the change to the folder listing instead.
        if (IsSearching && SearchTerm.Trim().Length >= MinimumSearchLength)
        {
            await RunSearchAsync(SearchTerm, immediate: true).ConfigureAwait(true);
        }
        else if (_shownFolder is { } folder)
        {
            _shownFolderId = -1;
            await ShowFolderAsync(folder).ConfigureAwait(true);
        }
    }

    private void RebuildCrumbs()
    {
        // There are at most five slots: above that, root, ellipsis, parent and current take four.
        var crumbs = new List<CrumbViewModel>(Math.Min(Breadcrumbs.Count, MaxVisibleCrumbs));
        var count = Breadcrumbs.Count;
        if (count <= MaxVisibleCrumbs)
        {
            for (var i = 0; i < count; i++)
            {
                crumbs.Add(new CrumbViewModel(this, Breadcrumbs[i], i == 0, i == count - 1));
            }
        }
        else
        {
            crumbs.Add(new CrumbViewModel(this, Breadcrumbs[0], true, false));
            // The ellipsis holds every crumb between the root and the parent. With eight crumbs it
            // holds indices 1 to 5, and 6 and 7 stay visible.
            crumbs.Add(CrumbViewModel.Ellipsis(this, new List<CrumbViewModel>(
                Breadcrumbs.Skip(1).Take(count - 3).Select(e =>
                    new CrumbViewModel(this, e, false, false)))));
            crumbs.Add(new CrumbViewModel(this, Breadcrumbs[count - 2], false, false));
            crumbs.Add(new CrumbViewModel(this, Breadcrumbs[count - 1], false, true));
        }

        Crumbs.Clear();
        Crumbs.AddRange(crumbs);
    }

    private void OnSelectedFilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasSelection));
        ExtractSelectionCommand.NotifyCanExecuteChanged();
        ShowInTreeCommand.NotifyCanExecuteChanged();
        OpenSelectedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Starts a new piece of work, cancelling whatever is running. The generation
    /// is what guards the switch back onto the UI thread: a call that's already
    /// in flight when it's cancelled can finish computing without being allowed
    /// to touch the list, the status, or the busy flag (never let a superseded
    /// operation write over a newer one).
    /// </summary>
    private (int Generation, CancellationTokenSource Token) Begin()
    {
        // The previous source is only cancelled here. Its own End call disposes it once that work
        // unwinds.
        _work?.Cancel();
        var work = new CancellationTokenSource();
        _work = work;
        // The incremented value becomes this work's generation, so every earlier generation now
        // counts as superseded.
        return (Interlocked.Increment(ref _generation), work);
    }

    private void End(CancellationTokenSource work)
    {
        // A newer Begin may already have replaced _work. Only the current owner clears the field,
        // but each source is always disposed by its own work.
        if (ReferenceEquals(_work, work))
        {
            _work = null;
        }

        work.Dispose();
    }

    private bool Superseded(int generation) => generation != Volatile.Read(in _generation);

    private void ShowLoadFailure(int generation, Exception exception, string message)
    {
        if (Superseded(generation))
        {
            return;
        }

        Log.Warning(exception, "File System listing or search failed");
        // The rows are cleared and ListIsEmpty is reset so neither empty-state message shows
        // beside the error. The id reset lets the same folder be retried.
        Files.Clear();
        SelectedFile = null;
        ResultBanner = null;
        StatusText = null;
        ListIsEmpty = false;
        _shownFolderId = -1;
        LoadError = message;
    }

    /// <summary>Returns the pane to browsing and drops the search's banner.</summary>
    private void StopSearch()
    {
        IsSearching = false;
        ResultBanner = null;

        // The Path sort belongs to search results; leaving a search with it
        // selected returns the folder listing to the default sort.
        if (_sort == SortKey.Path)
        {
            // StopSearch does not touch Files. Each caller relists the folder itself when it needs
            // to.
            _sort = SortKey.Name;
            _sortDescending = false;
            ShowSortOnHeaders();
        }
    }

    private void ShowSortOnHeaders()
    {
        foreach (var header in new[] { NameHeader, SizeHeader, ModifiedHeader, PathHeader })
        {
            header.IsActive = header.Key == _sort;
            // Only the active header can show as descending.
            header.Descending = header.Key == _sort && _sortDescending;
        }
    }

    private Task ShowFolderAsync(BackupEntry folder)
    {
        // A repeat request for the folder already listed returns the listing in flight rather than
        // starting another. Setting _shownFolderId to -1 is how callers force a fresh listing
        // after a sort, a date-filter or a search change.
        if (_shownFolderId == folder.Id && !IsSearching)
        {
            return _listing;
        }

        // The id is recorded before the listing starts, so a call made while it is still running
        // is caught by the check above.
        _shownFolderId = folder.Id;
        _shownFolder = folder;
        _listing = ListFolderAsync(folder);
        return _listing;
    }

    private async Task ListFolderAsync(BackupEntry folder)
    {
        var (generation, work) = Begin();
        var cancellation = work.Token;
        IsBusy = true;
        ListIsEmpty = false;
        LoadError = null;

        try
        {
            var page = await ListAsync(folder.Id, offset: 0, FirstPageSize, cancellation).ConfigureAwait(true);
            // A newer listing or search has begun, so this page is dropped. Files is cleared only
            // once a page is in hand, so the old rows stay visible while the new ones load.
            if (Superseded(generation))
            {
                return;
            }

            Files.Clear();
            SelectedFile = null;
            Files.AddRange(FilterByDate(page.Entries)
                .Select(e => new FileRowViewModel(e)));
            SetFolderStatus(Files.Count, page.Entries.Count, page.TotalCount);
            ResultBanner = null;
            ListIsEmpty = Files.Count == 0;

            // Ancestors are fetched after the first page, so the rows appear before the breadcrumb
            // does.
            var ancestors = await CatalogTask.Run(
                token => _session.Catalog.GetAncestorsAsync(folder.Id, token),
                cancellation).ConfigureAwait(true);
            if (Superseded(generation))
            {
                return;
            }

            Breadcrumbs.Clear();
            Breadcrumbs.AddRange(ancestors);
            Breadcrumbs.Add(folder);
            RebuildCrumbs();
            // CanGoUp depends on Breadcrumbs, which raises no change for the command on its own.
            GoUpCommand.NotifyCanExecuteChanged();

            // The first page is already on screen, so the rest of a big folder
            // can load quietly. Pages account for everything FilterByDate drops:
            // a page is requested by how much of the folder was seen, never by
            // how many rows survived the date scope.
            var seen = (long)page.Entries.Count;
            // Paging counts catalog rows seen, not rows kept, so a date filter that drops most of
            // a page cannot stall the loop. For example, 55,000 entries load as 300, then 1,300,
            // 2,300 and so on until seen reaches 55,000. With 250,000 entries the loop stops once
            // seen reaches 100,000.
            var total = Math.Min(page.TotalCount, MaxRows);
            while (seen < total && !cancellation.IsCancellationRequested)
            {
                var chunk = await ListAsync(folder.Id, seen, ChunkSize, cancellation).ConfigureAwait(true);
                // A chunk that comes back empty ends the loop even if TotalCount promised more, so
                // a short catalog cannot spin here forever.
                if (Superseded(generation) || chunk.Entries.Count == 0)
                {
                    return;
                }

                Files.AddRange(FilterByDate(chunk.Entries).Select(e => new FileRowViewModel(e)));
                seen += chunk.Entries.Count;
                SetFolderStatus(Files.Count, seen, page.TotalCount);
                ListIsEmpty = Files.Count == 0;
            }

            // TotalCount is the uncapped count, so the banner names the true size of the folder.
            if (page.TotalCount > MaxRows)
            {
                ResultBanner =
                    $"This folder holds {page.TotalCount.ToString("N0", CultureInfo.CurrentCulture)} " +
                    $"items and the first {MaxRows.ToString("N0", CultureInfo.CurrentCulture)} are listed. " +
                    "Search inside it to find the rest.";
            }
        }
        catch (OperationCanceledException)
        {
            // Navigation or closing moved on; the next folder's listing owns the pane.
        }
        catch (Exception exception)
        {
            ShowLoadFailure(generation, exception, "This folder couldn't be read from this backup's file list.");
        }
        finally
        {
            // A superseded run leaves IsBusy to the work that replaced it.
            if (!Superseded(generation))
            {
                IsBusy = false;
            }

            End(work);
        }
    }

    private async Task RunSearchAsync(string term, bool immediate = false)
    {
        // Any pending debounce is cancelled first, so only the latest call's wait can go on to
        // search. Immediate reruns cancel it too.
        _searchDebounce?.Cancel();
        var trimmed = term.Trim();
        // When a term falls below the minimum while a search is showing, the pane returns to the
        // selected folder's listing. Otherwise nothing happens.
        if (trimmed.Length < MinimumSearchLength)
        {
            if (IsSearching)
            {
                StopSearch();
                if (SelectedFolder?.Entry is { } current)
                {
                    _shownFolderId = -1;
                    await ShowFolderAsync(current).ConfigureAwait(true);
                }
            }

            return;
        }

        if (!immediate)
        {
            // Each wait owns its token, and the finally clears the field only while it still
            // points at that token, so a newer wait is never cleared here.
            var debounce = new CancellationTokenSource();
            _searchDebounce = debounce;
            try
            {
                await Task.Delay(SearchDebounceMs, debounce.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                if (ReferenceEquals(_searchDebounce, debounce))
                {
                    _searchDebounce = null;
                }

                debounce.Dispose();
            }
        }

        var (generation, work) = Begin();
        var cancellation = work.Token;

        try
        {
            IsSearching = true;
            IsBusy = true;
            ListIsEmpty = false;
            LoadError = null;
            _shownFolderId = -1;
            // A null scope searches the whole backup, including when "this folder only" is on but
            // no folder is selected.
            long? scopeId = !SearchInFolderOnly ? null : SelectedFolder?.Id;

            var options = new SearchOptions(scopeId, SearchPaths, Limit: FirstPageSize,
                Sort: _sort, Descending: _sortDescending);
            var matches = await SearchAsync(trimmed, options, cancellation).ConfigureAwait(true);
            if (Superseded(generation))
            {
                return;
            }

            Files.Clear();
            SelectedFile = null;
            Files.AddRange(FilterByDate(matches).Select(e => new FileRowViewModel(e)));
            SetSearchStatus(Files.Count, matches.Count, trimmed,
                matches.Count < FirstPageSize);
            ResultBanner = null;
            NoMatchesText = $"No matches for “{trimmed}”";
            ListIsEmpty = Files.Count == 0;

            var seen = (long)matches.Count;
            var complete = matches.Count < FirstPageSize;
            // Search pages stop at the cap the same way: 300, then 1,300 and upward until seen
            // reaches 100,000. A search still incomplete at that point gets the banner below.
            while (!complete && seen < MaxRows && !cancellation.IsCancellationRequested)
            {
                var chunk = await SearchAsync(trimmed,
                    options with { Limit = ChunkSize, Offset = seen }, cancellation).ConfigureAwait(true);
                if (Superseded(generation))
                {
                    return;
                }

                Files.AddRange(FilterByDate(chunk).Select(e => new FileRowViewModel(e)));
                seen += chunk.Count;
                // An empty chunk counts as short, so it also ends the loop.
                complete = chunk.Count < ChunkSize;
                SetSearchStatus(Files.Count, seen, trimmed, complete);
                ListIsEmpty = Files.Count == 0;
            }

            if (!complete)
            {
                ResultBanner = "More than " + MaxRows.ToString("N0", CultureInfo.CurrentCulture) +
                               " files match. Add more characters, or search inside a folder.";
            }
        }
        catch (OperationCanceledException)
        {
            // A newer search, navigation, or closing owns the pane.
        }
        catch (Exception exception)
        {
            ShowLoadFailure(generation, exception, "This search couldn't be run on this backup's file list.");
        }
        finally
        {
            if (!Superseded(generation))
            {
                IsBusy = false;
            }

            End(work);
        }
    }

    /// <summary>
    /// Folders sort ahead of files, and offset and limit page through the children in the current
    /// sort.
    /// </summary>
    private Task<ChildrenPage> ListAsync(long folderId, long offset, int limit, CancellationToken cancellationToken) =>
        CatalogTask.Run(
            token => _session.Catalog.ListChildrenAsync(
                folderId, new ListOptions(_sort, _sortDescending, DirectoriesFirst: true, offset, limit, ContainersOnly: false), token),
            cancellationToken);

    private Task<IReadOnlyList<BackupEntry>> SearchAsync(
        string term, SearchOptions options, CancellationToken cancellationToken) =>
        CatalogTask.Run(token => _session.Catalog.SearchAsync(term, options, token), cancellationToken);

    /// <summary>
    /// Folders always pass the date filter, so the tree below a date scope stays navigable.
    /// </summary>
    private IEnumerable<BackupEntry> FilterByDate(IEnumerable<BackupEntry> entries) =>
        entries.Where(entry => entry.IsContainer || DateFilter.Includes(entry.Modified));

    private void SetFolderStatus(long matches, long scanned, long total)
    {
        // Scanned below total means the folder is still loading. For example, 1,300 of 55,000
        // gives "1,300 of 55,000 items".
        StatusText = DateFilter.IsAllDates
            ? scanned >= total
                ? total == 1
                    ? "1 item"
                    : $"{total.ToString("N0", CultureInfo.CurrentCulture)} items"
                : $"{scanned.ToString("N0", CultureInfo.CurrentCulture)} of " +
                  $"{total.ToString("N0", CultureInfo.CurrentCulture)} items"
            : scanned >= total
                ? $"{matches.ToString("N0", CultureInfo.CurrentCulture)} matching dates"
                : $"{matches.ToString("N0", CultureInfo.CurrentCulture)} matching dates · checked " +
                  $"{scanned.ToString("N0", CultureInfo.CurrentCulture)} of " +
                  $"{total.ToString("N0", CultureInfo.CurrentCulture)} items";
    }

    private void SetSearchStatus(long matches, long scanned, string term, bool complete)
    {
        StatusText = DateFilter.IsAllDates
            ? !complete
                ? $"{matches.ToString("N0", CultureInfo.CurrentCulture)} matches for “{term}” so far…"
            : matches == 1
                ? $"1 match for “{term}”"
                : $"{matches.ToString("N0", CultureInfo.CurrentCulture)} matches for “{term}”"
            : !complete
                ? $"{matches.ToString("N0", CultureInfo.CurrentCulture)} date-filtered matches " +
                  $"for “{term}” after {scanned.ToString("N0", CultureInfo.CurrentCulture)} checked…"
                : $"{matches.ToString("N0", CultureInfo.CurrentCulture)} date-filtered matches for “{term}”";
    }

    partial void OnSelectedFolderChanged(TreeRowViewModel? value)
    {
        // A tree selection cleared to null leaves the current list as it is.
        if (value is null)
        {
            return;
        }

        // The search is stopped before the box is emptied, for the same reason as in ClearSearch,
        // and the id is reset so the picked folder is always relisted.
        if (IsSearching)
        {
            StopSearch();
            SearchTerm = string.Empty;
            _shownFolderId = -1;
        }

        _ = ShowFolderAsync(value.Entry);
    }

    partial void OnSelectedFileChanged(FileRowViewModel? value)
    {
        // The previous load is cancelled, not disposed; its LoadDetailsAsync disposes it.
        _details?.Cancel();
        _details = null;

        if (value is null)
        {
            Details = null;
            return;
        }

        var details = new FileDetailsViewModel(value.Entry, _session);
        Details = details;
        var cancellation = new CancellationTokenSource();
        _details = cancellation;
        _ = LoadDetailsAsync(details, cancellation);
    }

    /// <summary>
    /// Every edit of the box passes through the debounce in RunSearchAsync.
    /// </summary>
    partial void OnSearchTermChanged(string value) => _ = RunSearchAsync(value);

    /// <summary>Scope switch (this folder / the whole backup) reruns whatever is in the box.</summary>
    partial void OnSearchInFolderOnlyChanged(bool value) => _ = RunSearchAsync(SearchTerm);

    partial void OnSearchPathsChanged(bool value) => _ = RunSearchAsync(SearchTerm);
}
