using Avalonia.Collections;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.Services;
using FluentIcons.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Space Explorer page.
///
/// It answers two questions: what is using the most space in this backup, and
/// which files are they. A folder can be shown as a map, as rings or by file
/// kind, and beside that as a list of its contents, of its largest files or of
/// its file kinds.
///
/// Sizes are read from the catalogue. A folder's files are gone through once,
/// when it is first visited, and the result is kept for later visits. All
/// catalogue work goes through CatalogTask.
/// </summary>
public sealed partial class SpaceExplorerViewModel : SessionPageViewModel, IDisposable
{
    /// <summary>The page's label, also its heading.</summary>
    public const string Title = "Space Explorer";

    /// <summary>How many of a folder's own children are listed at once.</summary>
    internal const int TopChildren = 3000;

    /// <summary>The floor under how far each deeper level is listed, see NestedLimit.</summary>
    internal const int NestedChildren = 40;

    /// <summary>The ceiling over how far each deeper level is listed, see NestedLimit.</summary>
    private const int MostNestedChildren = 1500;

    /// <summary>How many of the biggest files are kept for a node.</summary>
    internal const int LargestCount = 100;

    /// <summary>
    /// At most this many deeper folders are listed for any one visit, since the
    /// catalogue connection is lent out to one caller at a time.
    /// </summary>
    private const int MaxListingsPerVisit = 160;

    /// <summary>How many crumbs are shown before the middle of the path is folded into one.</summary>
    private const int MaxVisibleCrumbs = 5;

    /// <summary>
    /// The share of the visited folder a folder has to hold to be listed at
    /// each deeper level, one threshold per level.
    /// </summary>
    private static readonly double[] DeeperLevels = [0.003, 0.015, 0.05];

    private readonly BackupSession _session;
    private readonly Func<IReadOnlyList<BackupEntry>, Task> _extract;
    private readonly Func<BackupEntry, Task>? _showInFiles;
    private readonly CancellationToken _lifetimeToken;
    /// <summary>
    /// Filled once per folder on a finished pass and never emptied in this class, so a revisited
    /// folder shows its result at once.
    /// </summary>
    private readonly Dictionary<long, SpaceAnalysis> _analyses = [];
    private readonly CancellationTokenSource _lifetime = new();
    private readonly PageViewOption _mapView = new("Map") { IsSelected = true };
    private readonly PageViewOption _ringsView = new("Rings");
    private readonly PageViewOption _kindsView = new("File kinds");
    private readonly PageViewOption _contentsList = new("In this folder") { IsSelected = true };
    private readonly PageViewOption _largestList = new("Largest files");
    private readonly PageViewOption _kindsList = new("By kind");
    /// <summary>
    /// At most one visit runs at a time. Opening another folder cancels this one.
    /// </summary>
    private CancellationTokenSource? _visit;
    private Task? _loaded;
    /// <summary>
    /// Set while Selected and the row properties are being matched to each other.
    /// </summary>
    private bool _syncing;
    private bool _disposed;

    public AvaloniaList<SpaceCrumbViewModel> Crumbs { get; } = [];
    public AvaloniaList<SpaceRowViewModel> Contents { get; } = [];
    public AvaloniaList<SpaceFileRowViewModel> LargestFiles { get; } = [];
    public AvaloniaList<SpaceKindRowViewModel> Kinds { get; } = [];
    public AvaloniaList<SpaceLegendItem> Legend { get; } = [];

    public SpaceExplorerViewModel(
        BackupSession session,
        Func<IReadOnlyList<BackupEntry>, Task> extract,
        Func<BackupEntry, Task>? showInFiles = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(extract);

        _session = session;
        _extract = extract;
        _showInFiles = showInFiles;
        _lifetimeToken = _lifetime.Token;
        Views = new PageViewSwitch([_mapView, _ringsView, _kindsView], _ => OnViewChanged());
        Lists = new PageViewSwitch([_contentsList, _largestList, _kindsList], _ => OnListChanged());
    }

    public PageViewSwitch Views { get; }
    public PageViewSwitch Lists { get; }
    public bool IsMapView => _mapView.IsSelected;
    public bool IsRingsView => _ringsView.IsSelected;
    public bool IsKindsView => _kindsView.IsSelected;
    public bool ShowContents => _contentsList.IsSelected;
    public bool ShowLargest => _largestList.IsSelected;
    public bool ShowKinds => _kindsList.IsSelected;

    /// <summary>
    /// The top of the backup, kept separately from Current so the picture always
    /// knows what the whole backup stands for and can keep the levels around
    /// Current in their true proportions. Null until the backup's totals are read.
    /// </summary>
    [ObservableProperty]
    public partial SpaceNode? RootNode { get; private set; }

    /// <summary>The folder whose immediate contents are listed. Null until the backup's totals are read.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoUp))]
    [NotifyPropertyChangedFor(nameof(CurrentName))]
    [NotifyCanExecuteChangedFor(nameof(UpCommand))]
    public partial SpaceNode? Current { get; set; }

    /// <summary>A row or a ring segment that has been picked out, which is what the button row acts on.</summary>
    [ObservableProperty]
    public partial SpaceNode? Selected { get; set; }

    /// <summary>
    /// The folder being looked at grouped by file kind instead of by folder, one
    /// child per kind and one grandchild per extension under it. Built each time
    /// the folder's files have been gone through, and cleared when another
    /// folder is opened.
    /// </summary>
    [ObservableProperty]
    public partial SpaceNode? KindsRoot { get; private set; }

    /// <summary>Bumped each time a level of the picture changes, so the picture knows to draw the new level.</summary>
    [ObservableProperty]
    public partial int MapVersion { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string? StatusText { get; private set; }

    public bool HasStatus => !string.IsNullOrEmpty(StatusText);

    /// <summary>True while the top of the backup is being read for the first time.</summary>
    [ObservableProperty]
    public partial bool IsLoading { get; private set; } = true;

    /// <summary>A note shown while the catalogue is still putting together the backup's folder list.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasIndexNote))]
    public partial string? IndexNote { get; private set; }

    public bool HasIndexNote => !string.IsNullOrEmpty(IndexNote);

    [ObservableProperty]
    public partial string SummaryText { get; private set; } = "Adding up this backup…";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAnalysisStatus))]
    public partial string? AnalysisStatus { get; private set; }

    public bool HasAnalysisStatus => !string.IsNullOrEmpty(AnalysisStatus);

    public bool CanGoUp => Current?.Parent is not null;

    public string CurrentName => Current?.Name ?? string.Empty;

    /// <summary>
    /// One share segment per file kind present in the folder being looked at,
    /// in the same order and under the same names and colours as the By kind
    /// list.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<ShareSegment> KindShares { get; private set; } = [];

    /// <summary>
    /// The row that Selected points at, kept apart from Selected so a selection
    /// that came from the picture or the kinds list is shown here too.
    /// </summary>
    [ObservableProperty]
    public partial SpaceRowViewModel? SelectedRow { get; set; }

    /// <summary>The file that Selected points at, when the selection is one of the biggest files.</summary>
    [ObservableProperty]
    public partial SpaceFileRowViewModel? SelectedFileRow { get; set; }

    /// <summary>The kind that Selected points at, when the selection is a file kind.</summary>
    [ObservableProperty]
    public partial SpaceKindRowViewModel? SelectedKindRow { get; set; }

    /// <summary>
    /// What the buttons below the panes act on. The selected item when there is
    /// one, otherwise the folder that is being looked at.
    /// </summary>
    public SpaceNode? Focus => Selected ?? Current;

    public bool HasFocus => Focus is not null;
    public string FocusName => Focus?.Name ?? string.Empty;

    /// <summary>What it is, or for the whole backup which device it came from and when.</summary>
    public string? FocusSecondary
    {
        get
        {
            SpaceNode? focus = Focus;
            if (focus is null)
            {
                return null;
            }

            if (focus.Kind is { } kind)
            {
                // A kind node whose parent has no Kind gets the kind's description. Any other node
                // with a Kind gets the kind's label.
                return focus.Entry is null
                    ? focus.Parent?.Kind is null ? FileKinds.Description(kind) : FileKinds.Label(kind)
                    : FileKinds.Label(kind);
            }

            if (focus is { IsRemainder: true })
            {
                return "Too small to draw one by one. File System lists every one of them.";
            }

            return focus.Secondary ?? (focus.Entry is null ? null : focus.Entry.Kind is NodeKind.Backup ? BackupText() : KindText(focus.Entry));
        }
    }

    public bool HasFocusSecondary => !string.IsNullOrEmpty(FocusSecondary);

    /// <summary>Where the chosen item sits in the backup, as its domain and path.</summary>
    public string? FocusLocation
    {
        get
        {
            BackupEntry? entry = Focus?.Entry;
            if (entry is null or { Kind: NodeKind.Backup or NodeKind.Group })
            {
                return null;
            }

            // An empty relative path is the top of the domain.
            return entry.RelativePath.Length == 0 ? entry.Domain : $"{entry.Domain}/{entry.RelativePath}";
        }
    }

    public bool HasFocusLocation => !string.IsNullOrEmpty(FocusLocation);
    public string FocusBytesText => Focus?.BytesText ?? string.Empty;
    public string FocusFilesText => Focus?.FilesText ?? string.Empty;

    /// <summary>What share of the backup the chosen item holds, and what share of the folder being looked at.</summary>
    public string FocusShareText
    {
        get
        {
            SpaceNode? focus = Focus;
            SpaceNode? root = RootNode;
            return focus is null || root is null ? string.Empty : FocusShareLine(focus, root, Current);
        }
    }

    /// <summary>
    /// What share of the backup the chosen item holds and, when the folder being
    /// looked at is neither the item nor the whole backup, what share of that
    /// folder it holds as well.
    /// </summary>
    private static string FocusShareLine(SpaceNode focus, SpaceNode root, SpaceNode? current)
    {
        string ofBackup = $"{SpaceNode.Percent(focus.ShareOf(root))} of the backup";

        if (current is null || ReferenceEquals(focus, current) || ReferenceEquals(focus, root) || ReferenceEquals(current, root))
        {
            // Against the backup itself there is only the one share to name.
            return ReferenceEquals(focus, root)
                ? $"The whole backup"
                : ofBackup;
        }

        return $"{SpaceNode.Percent(focus.ShareOf(current))} of {current.Name} · {ofBackup}";
    }

    /// <summary>When the chosen file was changed, once the backup says so. Set only for files.</summary>
    public string? FocusModifiedText
    {
        get
        {
            if (Focus?.Entry is not { IsLeaf: true } entry || entry.Modified is not { } modified)
            {
                return null;
            }

            return "Changed " + SizeFormat.DateTime(modified);
        }
    }

    public bool HasFocusModified => FocusModifiedText is not null;

    /// <summary>The icon for whatever is in Focus.</summary>
    public Symbol FocusIcon => Focus is null ? Symbol.Folder : SpaceIcons.For(Focus);

    /// <summary>The colour behind FocusIcon, on the same scale as the picture.</summary>
    public IBrush FocusColour => Focus is null ? SpacePalette.BranchBrush(-1) : ColourOf(Focus);
    public bool CanOpenFocus => Selected is { CanOpen: true } selected && !ReferenceEquals(selected, Current);

    public bool CanShowFocusInFiles => _showInFiles is not null && FocusEntryForFiles is not null;

    /// <summary>Anything in the catalogue but the whole backup can be saved.</summary>
    public bool CanSaveFocus => Focus?.Entry is { Kind: not NodeKind.Backup };

    /// <summary>
    /// What Show in the Files page acts on: the chosen file or folder, or for a
    /// remainder the folder it was left out of.
    /// </summary>
    private BackupEntry? FocusEntryForFiles
    {
        get
        {
            BackupEntry? entry = Focus?.Entry;
            // A remainder has no entry of its own, so it falls back to its parent folder unless
            // that parent is the whole backup.
            if (entry is null or { Kind: NodeKind.Backup }
                && Focus is { IsRemainder: true } remainder
                && remainder.Parent?.Entry is { Kind: not NodeKind.Backup } parent)
            {
                // A remainder stands for the children that were too small to draw
                // one by one, so the filter is the folder it was left out of.
                entry = parent;
            }

            return entry is { Kind: not NodeKind.Backup } ? entry : null;
        }
    }

    /// <summary>True when the chosen item was picked out of a list and is not yet placed in the tree, so it can be revealed.</summary>
    public bool CanRevealFocus => Selected is { Entry: not null } node && !ReferenceEquals(node.Parent, null) == false
        && node is { Parent: null } && !ReferenceEquals(node, RootNode) && node.Entry is { Kind: not NodeKind.Backup };

    /// <summary>
    /// The task is kept, so LoadAsync runs at most once. It catches its own failures, so a failed
    /// load is not tried again.
    /// </summary>
    public Task EnsureLoadedAsync() => _loaded ??= LoadAsync();

    private async Task LoadAsync()
    {
        CancellationToken token = _lifetimeToken;
        IsLoading = true;
        try
        {
            // A backup that is still listing its folders says so; wait for its
            // totals before reading them.
            if (_session.Catalog is IProgressiveBackupCatalog progressive && !progressive.IsReady)
            {
                IndexNote = "Valdetec is still putting together this backup's folder list. The picture fills in further when it is done.";
                // Not awaited, since ClearIndexNoteAsync catches its own failures. When the page
                // is closed first, the note is left as it is.
                _ = ClearIndexNoteAsync(progressive);
                // Closing the page ends this wait through the lifetime token.
                await progressive.TotalsReady.WaitAsync(token).ConfigureAwait(true);
            }

            CatalogStats stats = await CatalogTask.Run(t => _session.Catalog.GetStatsAsync(t), token).ConfigureAwait(true);

            SummaryText = $"{SizeFormat.Bytes(stats.TotalBytes)} in {SizeFormat.Count(stats.FileCount)} files and {SizeFormat.Count(stats.DirectoryCount)} folders";
            SpaceNode root = new(_session.Catalog.Root, _session.Descriptor.Device.DisplayLabel, stats.TotalBytes, stats.FileCount, parent: null, secondary: null, kind: null);
            RootNode = root;
            // A folder already opened is kept. Setting Current starts a visit that lists the root
            // as well, and both share the one listing through node.Loading.
            Current ??= root;
            await EnsureChildrenAsync(root, TopChildren, token).ConfigureAwait(true);
            // Current may have moved on while the root was being listed.
            if (ReferenceEquals(Current, root))
            {
                // This level may have been shown before its children were
                // listed; show it again now they are here.
                ShowCurrent();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The backup was closed.
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The Space Explorer could not list the top of the backup.");
            StatusText = "Not available: Valdetec couldn't finish listing every file in this backup.";
            IndexNote = null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ClearIndexNoteAsync(IProgressiveBackupCatalog catalog)
    {
        try
        {
            await catalog.Ready.WaitAsync(_lifetimeToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // The note is cleared either way.
        }

        IndexNote = null;
    }

    // ------------------------------------------------------------------
    // Commands. Open steps into a folder and selects anything else; Up steps
    // back out and keeps the folder that was left selected.
    // ------------------------------------------------------------------

    [RelayCommand]
    private void Open(SpaceNode? node)
    {
        if (node is null)
        {
            return;
        }

        if (node.CanOpen && !ReferenceEquals(node, Current))
        {
            // Changing Current runs OnCurrentChanged, which clears Selected and starts a visit of
            // the new folder.
            Current = node;
        }
        else
        {
            Selected = node;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private void Up()
    {
        if (Current?.Parent is { } parent)
        {
            // Selected is set after Current because changing Current clears Selected.
            SpaceNode left = Current;
            Current = parent;
            Selected = left;
        }
    }

    [RelayCommand]
    private void OpenFocus()
    {
        if (Selected is { CanOpen: true } selected)
        {
            Open(selected);
        }
    }

    /// <summary>Reveals the selected item in the tree.</summary>
    [RelayCommand]
    private Task RevealFocusAsync() => Selected?.Entry is { } entry ? RevealAsync(entry) : Task.CompletedTask;

    [RelayCommand]
    private async Task ShowFocusInFilesAsync()
    {
        if (_showInFiles is not null && FocusEntryForFiles is { } entry)
        {
            await _showInFiles(entry).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    private async Task SaveFocusAsync()
    {
        if (Focus?.Entry is { } entry && entry.Kind is not NodeKind.Backup)
        {
            await _extract([entry]).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Shows where an entry sits by opening every folder above it. A folder is
    /// opened itself; anything else is selected in the folder that holds it.
    /// The folders above it are read from the catalogue, so this works even
    /// for an entry that a listing cut off by its limit did not return.
    /// </summary>
    public async Task RevealAsync(BackupEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        await EnsureLoadedAsync().ConfigureAwait(true);
        if (RootNode is not { Entry: { } rootEntry } root)
        {
            return;
        }

        CancellationToken token = _lifetimeToken;
        try
        {
            IReadOnlyList<BackupEntry> ancestors = await CatalogTask.Run(t => _session.Catalog.GetAncestorsAsync(entry.Id, t), token).ConfigureAwait(true);
            SpaceNode node = root;
            // Each ancestor is looked up among the children of the one before it, so the walk
            // relies on the list running from the top down. The root is skipped because the walk
            // starts there.
            foreach (BackupEntry ancestor in ancestors.Where(a => a.Id != rootEntry.Id))
            {
                // A child cut off by its parent's listing limit is made by Create and is not added
                // to the parent's Children.
                node = await ChildAsync(node, ancestor, token).ConfigureAwait(true);
            }

            if (entry.Id == rootEntry.Id)
            {
                Current = root;
            }
            else if (entry.IsContainer)
            {
                // A folder is opened rather than selected.
                Current = await ChildAsync(node, entry, token).ConfigureAwait(true);
            }
            else
            {
                // Current goes before Selected, for the same reason as in Up.
                Current = node;
                Selected = await ChildAsync(node, entry, token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The Space Explorer could not go to an item.");
        }
    }

    private async Task<SpaceNode> ChildAsync(SpaceNode parent, BackupEntry entry, CancellationToken token)
    {
        await EnsureChildrenAsync(parent, TopChildren, token).ConfigureAwait(true);
        return parent.Children.FirstOrDefault(child => child.Entry?.Id == entry.Id) ?? Create(entry, parent);
    }

    /// <summary>Reveals the file of a row in the largest files list.</summary>
    [RelayCommand]
    private Task RevealFile(SpaceFileRowViewModel? row) => row is null ? Task.CompletedTask : RevealAsync(row.Entry);

    private void OnViewChanged()
    {
        OnPropertyChanged(nameof(IsMapView));
        OnPropertyChanged(nameof(IsRingsView));
        OnPropertyChanged(nameof(IsKindsView));
        RebuildLegend();
        NotifyFocus();
    }

    private void OnListChanged()
    {
        OnPropertyChanged(nameof(ShowContents));
        OnPropertyChanged(nameof(ShowLargest));
        OnPropertyChanged(nameof(ShowKinds));
    }

    // ------------------------------------------------------------------
    // Drilling in. A visit lists the folder's own children first, then goes
    // through its files for the largest ones and the file kinds while the
    // bigger children are listed a level further (see DeeperLevels).
    // ------------------------------------------------------------------

    private async Task VisitAsync(SpaceNode node, CancellationToken token)
    {
        try
        {
            await EnsureChildrenAsync(node, TopChildren, token).ConfigureAwait(true);
            // Another folder may have been opened while this one was listed, so only the folder
            // still being looked at is shown.
            if (ReferenceEquals(Current, node))
            {
                ShowCurrent();
            }

            // Started before the deeper listings and awaited after them, so the largest files and
            // the kinds do not wait for every deeper level. AnalyzeAsync handles its own failures.
            Task analysis = AnalyzeAsync(node, token);
            await LoadDeeperAsync(node, token).ConfigureAwait(true);
            await analysis.ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The Space Explorer could not list a folder.");
            // The status is set only when nothing of this folder can be shown at all.
            if (ReferenceEquals(Current, node) && node.Children.Count == 0)
            {
                StatusText = "Not available: Valdetec couldn't list this folder.";
            }
        }
    }

    /// <summary>
    /// Lists the children of a node's own children, one level at a time, the
    /// bigger a share of the node a folder holds the further its listing goes,
    /// capped per visit.
    /// </summary>
    private async Task LoadDeeperAsync(SpaceNode node, CancellationToken token)
    {
        int listings = 0;
        List<SpaceNode> next = [.. node.Children.Where(child => child.CanOpen)];
        // Each threshold is one level further down and higher than the one before, so only the
        // larger folders are listed deeper.
        foreach (double threshold in DeeperLevels)
        {
            List<SpaceNode> level = [];
            foreach (SpaceNode child in next.OrderByDescending(child => child.Bytes))
            {
                // Children are taken biggest first, so the first one under the threshold means
                // every one after it is under it too. Shares are measured against the visited
                // folder, not against the child's own parent.
                if (child.ShareOf(node) < threshold)
                {
                    break;
                }

                // Counted before the listing, so at most MaxListingsPerVisit listings run. The
                // next one ends the whole method, not just this level.
                if (listings++ >= MaxListingsPerVisit)
                {
                    return;
                }

                // A share of 0.05 gives 0.05 × 8000 = 400 children. A share of 0.003 gives 24,
                // which is raised to 40, and 0.25 gives 2000, which is held at 1500.
                await EnsureChildrenAsync(child, NestedLimit(child.ShareOf(node)), token).ConfigureAwait(true);
                level.AddRange(child.Children.Where(grandchild => grandchild.CanOpen));
            }

            next = level;
        }
    }

    /// <summary>
    /// How far a nested listing reaches: in proportion to the share of the
    /// visited folder it holds, never under NestedChildren and never over
    /// MostNestedChildren.
    /// </summary>
    private static int NestedLimit(double share) =>
        Math.Clamp((int)Math.Round(share * 8000), NestedChildren, MostNestedChildren);

    private async Task EnsureChildrenAsync(SpaceNode node, int limit, CancellationToken token)
    {
        if (node.Entry is not { IsContainer: true } entry)
        {
            // Only containers have children to list.
            return;
        }

        // A listing already under way is awaited instead of being started a
        // second time, and the loop goes on until the listing reaches the limit
        // asked for.
        while (!node.IsLoaded || node.ListedLimit < limit && node.HasUnlisted)
        {
            // The loop condition reads as "not loaded yet, or listed short of the limit while more
            // remain", because && binds tighter than ||. A listing already under way is shared
            // through node.Loading. It may have been started with a smaller limit than this
            // caller's, which is why the loop checks again after it ends.
            Task loading = node.Loading ?? (node.Loading = ListAsync(node, entry, limit));
            try
            {
                // WaitAsync ends only this caller's wait when the token is cancelled. The listing
                // itself goes on, since ListAsync runs on the page's lifetime token.
                await loading.WaitAsync(token).ConfigureAwait(true);
            }
            catch when (loading.IsFaulted || loading.IsCanceled)
            {
                // Reached only when the listing itself failed or was cancelled, and clearing
                // Loading lets the next caller start a fresh one. When only this caller's wait was
                // cancelled, the filter is false and Loading is left alone, so others keep sharing
                // the running listing.
                if (ReferenceEquals(node.Loading, loading))
                {
                    node.Loading = null;
                }

                throw;
            }

            // Cleared after success so a later pass of the loop, or another caller, can start a
            // listing with a larger limit. The reference check leaves a newer listing in place.
            if (ReferenceEquals(node.Loading, loading))
            {
                node.Loading = null;
            }
        }
    }

    private async Task ListAsync(SpaceNode node, BackupEntry entry, int limit)
    {
        // Runs on the lifetime token rather than a visit's, because the task is shared through
        // node.Loading and has to outlive the visit that started it.
        ChildrenPage page = await CatalogTask.Run(
            t => _session.Catalog.ListChildrenAsync(entry.Id, new ListOptions(SortKey.Size, true, false, 0, limit, false), t),
            _lifetimeToken).ConfigureAwait(true);

        // Nodes already made for these entries are reused by id. Relisting with a larger limit
        // then keeps their own listed children and any Selected or Current that points at them.
        Dictionary<long, SpaceNode> kept = [];
        foreach (SpaceNode child in node.Children)
        {
            if (child.Entry is { } childEntry)
            {
                kept[childEntry.Id] = child;
            }
        }

        node.SetChildren([.. page.Entries.Select(child => kept.GetValueOrDefault(child.Id) ?? Create(child, node))], page.TotalCount, limit);
        // Every listing changes a level of the picture, including the deeper levels
        // LoadDeeperAsync fills in.
        MapVersion++;
    }

    private SpaceNode Create(BackupEntry entry, SpaceNode? parent)
    {
        string name = entry.Name;
        string? identifier = null;
        if (entry.Kind is NodeKind.Domain)
        {
            (_, string? app) = DomainClassifier.Classify(entry.Domain);
            // The name is replaced only when the domain carries an app identifier. The installed
            // app's label is used when one is found, otherwise the identifier itself.
            if (app is not null)
            {
                identifier = app;
                name = FindApp(app)?.Label ?? app;
            }
        }

        // A file counts as one file. A container carries the file count the catalogue gave it.
        return new SpaceNode(entry, name, entry.Size, entry.IsLeaf ? 1 : entry.FileCount, parent, identifier, kind: null);
    }

    /// <summary>
    /// The catalogue's exact match first, then the identifier without a leading
    /// "group." with one trailing dotted segment dropped at a time, for as long
    /// as at least two dots are left, and last the shortest form reached.
    /// </summary>
    private InstalledApp? FindApp(string identifier)
    {
        InstalledAppCatalog apps = _session.Apps;
        if (apps.Find(identifier) is { } exact)
        {
            return exact;
        }

        // The prefix is matched without regard to case. For "group.com.example.app.widget" the
        // lookups are the whole identifier, then "com.example.app" and then "com.example". The
        // loop stops once one dot is left.
        string shortened = identifier.StartsWith("group.", StringComparison.OrdinalIgnoreCase)
            ? identifier["group.".Length..]
            : identifier;
        while (shortened.Count(c => c == '.') >= 2)
        {
            shortened = shortened[..shortened.LastIndexOf('.')];
            if (apps.Find(shortened) is { } candidate)
            {
                return candidate;
            }
        }

        // When fewer than two dots are left after the prefix is dropped, this is the only lookup
        // of the shortened form.
        return apps.Find(shortened);
    }

    private async Task AnalyzeAsync(SpaceNode node, CancellationToken token)
    {
        if (node.Entry is not { } entry)
        {
            return;
        }

        if (_session.Catalog is not ISpaceCatalog space)
        {
            AnalysisStatus = "Not available for this backup.";
            return;
        }

        if (!_analyses.TryGetValue(entry.Id, out SpaceAnalysis? analysis))
        {
            if (ReferenceEquals(Current, node))
            {
                // The file count is named only for folders of over 50,000 files, where the pass
                // can take a while.
                AnalysisStatus = node.Files > 50_000
                    ? $"Going through {SizeFormat.Count(node.Files)} files…"
                    : "Going through the files…";
            }

            try
            {
                analysis = await CatalogTask.Run(t => space.AnalyzeSpaceAsync(entry.Id, LargestCount, t), token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "The Space Explorer could not go through a folder's files.");
                if (ReferenceEquals(Current, node))
                {
                    AnalysisStatus = "Not available: Valdetec couldn't go through the files here.";
                }

                return;
            }

            // Only a finished pass is kept, so a failed or cancelled one is tried again on the
            // next visit.
            _analyses[entry.Id] = analysis;
        }

        // The result is kept even when another folder was opened meanwhile, and shown only if this
        // folder is still being looked at.
        if (ReferenceEquals(Current, node))
        {
            ShowAnalysis(node, analysis);
        }
    }

    private void ShowAnalysis(SpaceNode node, SpaceAnalysis? analysis)
    {
        // Emptied before the null check, so a folder not yet gone through shows empty lists rather
        // than the previous folder's.
        LargestFiles.Clear();
        Kinds.Clear();
        KindShares = [];
        KindsRoot = null;
        if (analysis is null)
        {
            return;
        }

        AnalysisStatus = analysis.Files == 0 ? "No files here." : null;

        // Files arrive biggest first, so the first one sets the full bar. Math.Max(1, …) keeps a
        // zero-byte largest file from dividing by zero. With files of 200 MB and 50 MB the bars
        // are 1.0 and 0.25.
        long largest = analysis.LargestFiles.Count == 0 ? 1 : Math.Max(1, analysis.LargestFiles[0].Size);
        LargestFiles.AddRange(analysis.LargestFiles.Select(file => new SpaceFileRowViewModel(
            file,
            LocationOf(file),
            file.Size / (double)largest,
            node.Bytes > 0 ? file.Size / (double)node.Bytes : 0)));

        IReadOnlyList<FileKindTotal> kinds = FileKinds.Summarize(analysis.Extensions);
        long biggestKind = kinds.Count == 0 ? 1 : Math.Max(1, kinds[0].Bytes);
        // Kind shares are taken against the analysed bytes, never under 1. With 8 GB analysed, a
        // kind holding 2 GB has a share of 0.25.
        long total = Math.Max(1, analysis.Bytes);
        Kinds.AddRange(kinds.Select(kind => new SpaceKindRowViewModel(
            kind,
            ExtensionsOf(kind.Kind, analysis.Extensions),
            kind.Bytes / (double)biggestKind,
            kind.Bytes / (double)total)));

        List<ShareSegment> shares = [];
        // Kinds of zero bytes stay in the list but get no segment.
        shares.AddRange(kinds.Where(kind => kind.Bytes > 0).Select(kind
            => new ShareSegment(kind.Bytes / (double)total, SpacePalette.KindBrush(kind.Kind), FileKinds.Label(kind.Kind))));
        KindShares = shares;
        KindsRoot = BuildKindsTree(node, analysis, kinds);

        RebuildLegend();
        // The lists were just rebuilt, so the rows that match Selected are looked up again.
        OnSelectedChanged(Selected);
    }

    private static SpaceNode BuildKindsTree(SpaceNode node, SpaceAnalysis analysis, IReadOnlyList<FileKindTotal> kinds)
    {
        SpaceNode root = new(null, node.Name, analysis.Bytes, analysis.Files, parent: null, secondary: null, kind: null);
        List<SpaceNode> children = new(kinds.Count);
        foreach (FileKindTotal total in kinds)
        {
            // Kind nodes have no entry and a parent without a Kind. Extension nodes carry the same
            // Kind under a parent that has one. FocusSecondary and OnSelectedChanged tell the two
            // levels apart this way.
            SpaceNode kind = new(null, FileKinds.Label(total.Kind), total.Bytes, total.Files, root, secondary: null, total.Kind);
            ExtensionTotal[] extensions = [.. analysis.Extensions.Where(e => FileKinds.ForExtension(e.Extension) == total.Kind)];
            // At most 16 extensions become nodes. The full count is passed so the node knows how
            // many there are in all.
            kind.SetChildren([.. extensions.Take(16).Select(extension => new SpaceNode(
                null,
                extension.Extension.Length == 0 ? "No extension" : $".{extension.Extension}",
                extension.Bytes,
                extension.Files,
                kind,
                secondary: null,
                total.Kind))], extensions.Length);
            children.Add(kind);
        }

        root.SetChildren(children, children.Count);
        return root;
    }

    /// <summary>The extensions a kind is made of in this folder, the first five (extensions arrive biggest first).</summary>
    private static string ExtensionsOf(FileKind kind, IReadOnlyList<ExtensionTotal> extensions) => string.Join(
        " · ",
        extensions
            .Where(e => e.Extension.Length > 0 && FileKinds.ForExtension(e.Extension) == kind)
            .Take(5)
            .Select(e => e.Extension));

    /// <summary>
    /// Where a file belongs: the app or domain it carries in the backup, plus
    /// the folder under that domain the backup recorded.
    /// </summary>
    private string LocationOf(BackupEntry entry)
    {
        (DomainCategory category, string? app) = DomainClassifier.Classify(entry.Domain);
        string where = app is { } identifier && FindApp(identifier) is { } installed
            ? installed.Label
            : DomainClassifier.DisplayName(entry.Domain, category, app);
        int folder = entry.RelativePath.LastIndexOf('/');
        return folder > 0 ? $"{where} › {entry.RelativePath[..folder]}" : where;
    }

    private void ShowCurrent()
    {
        StatusText = null;
        RebuildCrumbs();
        RebuildContents();
        RebuildLegend();
        if (Current?.Entry is { } entry)
        {
            bool measured = _analyses.TryGetValue(entry.Id, out SpaceAnalysis? analysis);
            ShowAnalysis(Current, analysis);
            if (!measured)
            {
                AnalysisStatus = _session.Catalog is ISpaceCatalog ? "Going through the files…" : "Not available for this backup.";
            }
        }

        NotifyFocus();
    }

    private void RebuildContents()
    {
        Contents.Clear();
        if (Current is not { } current)
        {
            return;
        }

        IReadOnlyList<SpaceNode> children = current.Children;
        // Remainders are left out when finding the largest, and Min(1, …) then caps a remainder
        // bigger than every child at a full bar. When every child is a remainder, the largest is
        // 1.
        long largest = children.Count == 0 ? 1 : Math.Max(1, children.Where(c => !c.IsRemainder).Select(c => c.Bytes).DefaultIfEmpty(1).Max());
        Contents.AddRange(children.Select((child, index) => new SpaceRowViewModel(
            child,
            Math.Min(1, child.Bytes / (double)largest),
            child.ShareOf(current),
            SpacePalette.BranchBrush(child.IsRemainder ? -1 : index))));

        // Keeps OnSelectedRowChanged from writing the matched row's node back into Selected.
        _syncing = true;
        try
        {
            // Back to nothing highlighted when the folder being looked at holds
            // nothing that matches Selected.
            SelectedRow = Selected is null ? null : Contents.FirstOrDefault(row => Same(row.Node, Selected));
        }
        finally
        {
            _syncing = false;
        }
    }

    private void RebuildLegend()
    {
        Legend.Clear();
        if (IsKindsView)
        {
            // The kinds view's legend names every file kind with its share.
            foreach (SpaceKindRowViewModel kind in Kinds)
            {
                Legend.Add(new SpaceLegendItem(kind.Name, kind.Colour, kind.PercentText));
            }

            return;
        }

        if (Current is not { } node)
        {
            return;
        }

        IReadOnlyList<SpaceNode> children = node.Children;
        int items = Math.Min(CategoryPalette.SeriesCount, children.Count(child => !child.IsRemainder));
        for (int i = 0; i < items; i++)
        {
            Legend.Add(new SpaceLegendItem(children[i].Name, SpacePalette.BranchBrush(i), SpaceNode.Percent(children[i].ShareOf(node))));
        }

        // A 10 GB folder whose named children hold 8 GB gets "Everything else" for 2 GB, shown as
        // 20%.
        long other = node.Bytes - children.Take(items).Sum(child => child.Bytes);
        // Added only when some children were left unnamed and there are bytes left over.
        if (other > 0 && children.Count > items)
        {
            Legend.Add(new SpaceLegendItem("Everything else", SpacePalette.BranchBrush(-1), SpaceNode.Percent(node.Bytes > 0 ? other / (double)node.Bytes : 0)));
        }
    }

    private void RebuildCrumbs()
    {
        Crumbs.Clear();
        if (Current is not { } node)
        {
            return;
        }

        IReadOnlyList<SpaceNode> path = node.Path();
        int count = path.Count;
        if (count <= MaxVisibleCrumbs)
        {
            for (int i = 0; i < count; i++)
            {
                Crumbs.Add(Crumb(i));
            }

            return;
        }

        // A long path becomes "Root → … → second-last → last", the middle
        // folded into one button.
        Crumbs.Add(Crumb(0));
        // A path of seven becomes step 0, a fold holding steps 1 to 4, then steps 5 and 6. The
        // count - 3 steps starting at 1 cover everything between the first step and the last two.
        Crumbs.Add(SpaceCrumbViewModel.Ellipsis([.. Enumerable.Range(1, count - 3).Select(Crumb)]));
        Crumbs.Add(Crumb(count - 2));
        Crumbs.Add(Crumb(count - 1));

        // A crumb opens its folder by setting Current, which starts a visit.
        SpaceCrumbViewModel Crumb(int i) => new(path[i], i == 0, i == count - 1, target => Current = target);
    }

    /// <summary>
    /// The colour behind one node. A file kind has its kind's colour, a
    /// remainder the "Everything else" colour, and the folder being looked at
    /// the Files category colour. Anything under the folder being looked at
    /// takes the colour of the child of that folder it lies under; anything
    /// else is coloured by its file kind when it is a file.
    /// </summary>
    internal IBrush ColourOf(SpaceNode node)
    {
        if (node.Kind is { } kindLevel)
        {
            return SpacePalette.KindBrush(kindLevel);
        }

        if (node.IsRemainder || Current is not { } current || ReferenceEquals(node, current))
        {
            return node.IsRemainder ? SpacePalette.BranchBrush(-1) : CategoryPalette.Files.Fill;
        }

        IReadOnlyList<SpaceNode> path = node.Path();
        // Finds the child of the folder being looked at that the node lies under.
        int at = path.ToList().FindIndex(step => ReferenceEquals(step, current));
        if (at >= 0 && at + 1 < path.Count)
        {
            // The same slot index the legend shows for that child.
            int index = current.Children.ToList().FindIndex(child => ReferenceEquals(child, path[at + 1]));
            return SpacePalette.BranchBrush(index >= 0 && !path[at + 1].IsRemainder ? index : -1);
        }

        // Outside the folder being looked at, folders share the Files colour.
        return node.IsFile ? SpacePalette.KindBrush(FileKinds.ForName(node.Name)) : CategoryPalette.Files.Fill;
    }

    private void NotifyFocus()
    {
        OnPropertyChanged(nameof(Focus));
        OnPropertyChanged(nameof(HasFocus));
        OnPropertyChanged(nameof(FocusName));
        OnPropertyChanged(nameof(FocusSecondary));
        OnPropertyChanged(nameof(HasFocusSecondary));
        OnPropertyChanged(nameof(FocusLocation));
        OnPropertyChanged(nameof(HasFocusLocation));
        OnPropertyChanged(nameof(FocusBytesText));
        OnPropertyChanged(nameof(FocusFilesText));
        OnPropertyChanged(nameof(FocusShareText));
        OnPropertyChanged(nameof(FocusModifiedText));
        OnPropertyChanged(nameof(HasFocusModified));
        OnPropertyChanged(nameof(FocusIcon));
        OnPropertyChanged(nameof(FocusColour));
        OnPropertyChanged(nameof(CanOpenFocus));
        OnPropertyChanged(nameof(CanShowFocusInFiles));
        OnPropertyChanged(nameof(CanSaveFocus));
        OnPropertyChanged(nameof(CanRevealFocus));
    }

    /// <summary>
    /// The node already in the loaded tree for an entry, found by walking what
    /// is loaded, or null when it is not there.
    /// </summary>
    private SpaceNode? FindLoaded(long id)
    {
        if (RootNode is null)
        {
            return null;
        }

        // Walks every loaded node depth first. The kinds tree is not under RootNode and is never
        // searched.
        Stack<SpaceNode> pending = [];
        pending.Push(RootNode);
        while (pending.Count > 0)
        {
            SpaceNode node = pending.Pop();
            if (node.Entry?.Id == id)
            {
                return node;
            }

            foreach (SpaceNode child in node.Children)
            {
                pending.Push(child);
            }
        }

        return null;
    }

    /// <summary>
    /// Whether two nodes stand for the same thing in this backup: the same
    /// instance, or two nodes whose entries have the same id.
    /// </summary>
    internal static bool Same(SpaceNode? a, SpaceNode? b) =>
        ReferenceEquals(a, b) || (a?.Entry is { } entry && b?.Entry is { } other && entry.Id == other.Id);

    private string BackupText()
    {
        BackupDescriptor descriptor = _session.Descriptor;
        // Falls back to the product type, then to a fixed name, when the device gives no model
        // name.
        string device = descriptor.Device.ModelName ?? descriptor.Device.ProductType ?? "iPhone";
        return descriptor.Date is { } date ? $"{device} · backed up {SizeFormat.DateTime(date)}" : device;
    }

    private static string KindText(BackupEntry entry) => entry.Kind switch
    {
        NodeKind.Backup => "The whole backup",
        NodeKind.Group => "A group of domains",
        NodeKind.Domain => "A backup domain",
        NodeKind.Directory or NodeKind.SynthesizedDirectory => "Folder",
        NodeKind.Symlink => "Link",
        _ => FileKinds.Label(FileKinds.ForName(entry.Name)) + (FileKinds.ExtensionOf(entry.Name) is { Length: > 0 } extension ? $" (.{extension})" : string.Empty),
    };

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so OnCurrentChanged does not start a visit once disposal is under way.
        _disposed = true;
        _visit?.Cancel();
        _visit?.Dispose();
        // Cancelling the lifetime also ends the shared listings and waits, which the visit token
        // alone does not reach.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Opening another folder cancels the visit under way, clears the
    /// selection, shows the new folder and starts a visit of it.
    /// </summary>
    partial void OnCurrentChanged(SpaceNode? value)
    {
        // The old visit is cancelled before a new one starts. Listings it shared go on under the
        // lifetime token.
        _visit?.Cancel();
        _visit?.Dispose();
        _visit = null;
        // Cleared on each folder change, which is why Up and RevealAsync set Selected after
        // Current.
        Selected = null;
        // ShowCurrent rebuilds it from _analyses when the new folder was gone through before.
        KindsRoot = null;
        ShowCurrent();
        // No visit is started once the page has been disposed.
        if (value is null || _disposed)
        {
            return;
        }

        _visit = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken);
        // Not awaited, since VisitAsync catches its own failures.
        _ = VisitAsync(value, _visit.Token);
    }

    partial void OnSelectedChanged(SpaceNode? value)
    {
        NotifyFocus();
        // Setting the row properties below fires their handlers, which would set Selected again.
        // The flag stops that loop.
        if (_syncing)
        {
            return;
        }

        _syncing = true;
        try
        {
            SelectedRow = value is null ? null : Contents.FirstOrDefault(row => Same(row.Node, value));
            SelectedFileRow = value?.Entry is { } entry ? LargestFiles.FirstOrDefault(row => row.Entry.Id == entry.Id) : null;
            // Only a kind-level node matches a By kind row. An extension node has a parent with a
            // Kind.
            SelectedKindRow = value?.Kind is { } kind && value.Entry is null && value.Parent?.Kind is null
                ? Kinds.FirstOrDefault(row => row.Kind == kind)
                : null;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>Clicking one of the Contents pane's rows points Selected at that row's node.</summary>
    partial void OnSelectedRowChanged(SpaceRowViewModel? value)
    {
        if (!_syncing && value is not null)
        {
            Selected = value.Node;
        }
    }

    /// <summary>
    /// A file picked out of the largest files list. When the loaded tree holds
    /// a node for the same file that node is selected, otherwise a new one.
    /// </summary>
    partial void OnSelectedFileRowChanged(SpaceFileRowViewModel? value)
    {
        if (_syncing || value is null)
        {
            return;
        }

        // A node made here has no parent, which CanRevealFocus takes to mean it is not yet placed
        // in the tree.
        Selected = FindLoaded(value.Entry.Id) ?? new SpaceNode(value.Entry, value.Entry.Name, value.Entry.Size, 1, parent: null, secondary: null, kind: null);
    }

    /// <summary>A kind picked out of the By kind list selects that kind's node in KindsRoot, or a new node for it.</summary>
    partial void OnSelectedKindRowChanged(SpaceKindRowViewModel? value)
    {
        if (_syncing || value is null)
        {
            return;
        }

        // As with files, a node made here has no parent.
        Selected = KindsRoot?.Children.FirstOrDefault(child => child.Kind == value.Kind)
            ?? new SpaceNode(null, value.Name, value.Total.Bytes, value.Total.Files, parent: null, secondary: null, value.Kind);
    }
}
