using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.DataSets;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The "More data" hub: every data set the session's provider contributes, listed by group, each opened
/// by the same table page used elsewhere.
/// </summary>
public sealed partial class MoreDataPageViewModel : SessionPageViewModel, IDisposable, IAsyncDisposable
{
    public const string Title = "More data";

    public static string ReadOnlyNotice =>
        "Valdetec reads a temporary copy of this data and deletes it when you close the backup. Your backup is never changed.";

    readonly BackupSession _session;
    readonly SessionNavItemViewModel _navItem;
    readonly SessionServices? _services;
    readonly Func<IReadOnlyList<BackupEntry>, Task> _extract;
    readonly IDataSetsProvider? _provider;
    readonly Dictionary<IDataSet, RecordsPageViewModel> _tables = [];
    Task? _loading;
    Task? _counting;
    bool _disposed;

    /// <summary>Every table opened so far; only the current one is active.</summary>
    public ObservableCollection<RecordsPageViewModel> Tables { get; } = [];

    public MoreDataPageViewModel(
        BackupSession session, SessionNavItemViewModel navItem,
        SessionServices? services, Func<IReadOnlyList<BackupEntry>, Task> extract)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(navItem);
        ArgumentNullException.ThrowIfNull(extract);
        _session = session;
        _navItem = navItem;
        _services = services;
        _extract = extract;
        _provider = session.Categories.Find<IDataSetsProvider>();
        List<MoreDataRowViewModel> rows = [];
        // A session without a data-set provider simply shows no rows here.
        var sets = _provider?.DataSets ?? [];
        // Groups are ordered by DataSetGroups.Position. Within a group, sets keep the provider's
        // order, and each group's heading row comes first.
        foreach (var group in sets.GroupBy(dataSet => dataSet.Info.Group)
                                  .OrderBy(group => DataSetGroups.Position(group.Key)))
        {
            rows.Add(MoreDataRowViewModel.ForHeading(DataSetExporter.GroupTitle(group.Key)));
            foreach (var dataSet in group)
            {
                var item = new SessionNavItemViewModel(
                    dataSet.Info.Title, GroupIcon(dataSet.Info.Group),
                    new DataSetCategory(dataSet, _provider!), null,
                    dataSet.Info.BundleId is { } bundleId ? session.Apps.Find(bundleId) : null);
                rows.Add(MoreDataRowViewModel.ForDataSet(item, dataSet));
            }
        }
        Rows = rows;
    }

    /// <summary>
    /// Every row, headings among them, exactly as the page lists them; the view groups nothing itself.
    /// </summary>
    public IReadOnlyList<MoreDataRowViewModel> Rows { get; }

    [ObservableProperty]
    public partial MoreDataRowViewModel? SelectedRow { get; set; }

    /// <summary>
    /// The one table open right now. It is the cached instance for that data set, so nothing is
    /// created again when a row is chosen a second time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCurrent))]
    [NotifyPropertyChangedFor(nameof(CurrentDescription))]
    public partial RecordsPageViewModel? Current { get; private set; }

    public bool HasCurrent => Current is not null;

    /// <summary>The open table's <see cref="MoreDataRowViewModel.Description"/>, for the page title to name.</summary>
    public string? CurrentDescription => SelectedRow?.Description;

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnavailable))]
    public partial string? Unavailable { get; set; }

    public bool IsUnavailable => Unavailable is not null;

    /// <summary>How many of the hub's tables this backup actually contains; drives Save all and the count line.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveAllCommand))]
    public partial int PresentCount { get; set; }

    /// <summary>
    /// Only exactly one takes the singular; zero reads "0 kinds".
    /// </summary>
    public string CountLine =>
        PresentCount != 1
            ? $"{PresentCount} kinds of data in this backup"
            : "1 kind of data in this backup";

    partial void OnSelectedRowChanged(MoreDataRowViewModel? value)
    {
        // Heading rows carry no data set and are ignored. The show runs without being awaited.
        if (value is { DataSet: { } dataSet, Item: { } item })
        {
            _ = ShowAsync(dataSet, item);
        }
    }

    /// <summary>
    /// CountLine is computed, so its change must be raised by hand.
    /// </summary>
    partial void OnPresentCountChanged(int value)
    {
        OnPropertyChanged(nameof(CountLine));
    }

    public Task EnsureLoadedAsync()
    {
        // Every caller shares the first load task, so loading starts only once.
        return _loading ??= LoadAsync();
    }

    /// <summary>
    /// Opens one data set from outside the hub, and optionally moves the table onto a specific record.
    /// Loads the hub first, because this can be called before the page has ever been opened; then opens
    /// the same cached table a visit to the page would have shown.
    /// </summary>
    internal async Task RevealAsync(IDataSet dataSet, int row)
    {
        ArgumentNullException.ThrowIfNull(dataSet);
        await EnsureLoadedAsync().ConfigureAwait(true);
        // Negative row means only open the table, without moving onto a record.
        var target = Rows.FirstOrDefault(candidate => ReferenceEquals(candidate.DataSet, dataSet));
        if (target?.Item is not { } item)
            return;
        // The ShowAsync call below runs even when this row is already selected and no change
        // handler fires; the cache keeps both paths on one table.
        if (!ReferenceEquals(SelectedRow, target))
            SelectedRow = target;
        await ShowAsync(dataSet, item).ConfigureAwait(true);
        if (row >= 0 && Current is { } table)
            await table.RevealAsync(candidate => candidate.Index == row).ConfigureAwait(true);
    }

    /// <summary>
    /// Asks each data set whether this backup holds it and marks its row, then counts the present ones in
    /// the background. A session without a data-set provider has no rows, so nothing is asked.
    /// </summary>
    async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            foreach (var row in Rows)
            {
                // Dispose can run between awaits, so this check stops probing once the page is gone.
                if (_disposed)
                    return;
                if (row.DataSet is not { } dataSet || row.Item is not { } item)
                    continue;
                try
                {
                    item.Apply(await CatalogTask.Run(dataSet.ProbeAsync, CancellationToken.None).ConfigureAwait(true));
                }
                catch (Exception error) when (error is BackupException or IOException or UnauthorizedAccessException
                                                  or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
                {
                    // One set that can't be probed never empties the hub.
                    Serilog.Log.Warning(error, "Probing {DataSet} on the More data page failed.", dataSet.Info.Id);
                }
            }
            PresentCount = Rows.Count(row => row.Item?.Availability == CategoryAvailability.Available);
        }
        finally
        {
            IsLoading = false;
        }
        _counting = CountAllAsync();
    }

    /// <summary>
    /// Counts every present table one after another and fills each page's shared
    /// <see cref="SessionNavItemViewModel.CountText"/>; a table that already has a count is skipped.
    /// </summary>
    async Task CountAllAsync()
    {
        if (_provider is null)
            return;
        foreach (var row in Rows)
        {
            // Dispose can run between awaits, so this check stops counting once the page is gone.
            if (_disposed)
                return;
            if (row.DataSet is not { } dataSet || row.Item is not { } item)
                continue;
            // Sets missing from this backup, and sets counted earlier, are not fetched again.
            if (item.Availability != CategoryAvailability.Available || item.CountText is not null)
                continue;
            try
            {
                // The UI context is kept so CountText is set on the UI thread.
                var contents = await _provider.GetAsync(dataSet, CancellationToken.None).ConfigureAwait(true);
                item.CountText = SizeFormat.Count(contents.Rows.Count);
            }
            catch (BackupException)
            {
                // Not in this backup, which the page already says.
            }
            catch (Exception error)
            {
                // One set counting badly never empties the hub.
                Serilog.Log.Warning(error, "Counting {DataSet} on the More data page failed.", dataSet.Info.Id);
            }
        }
    }

    /// <summary>Opens one set's page in place of any open one; its panel is the cached instance, asked for once and shown.</summary>
    async Task ShowAsync(IDataSet dataSet, SessionNavItemViewModel item)
    {
        if (!_tables.TryGetValue(dataSet, out var table))
        {
            table = DataSetPage.Create(_session, _provider!, dataSet, item, _services, _extract);
            table.WatchReads(_session.ReadActivity);
            _tables[dataSet] = table;
            Tables.Add(table);
        }
        // Every opened table stays in Tables, so all but the new one must be marked inactive.
        foreach (var open in Tables)
            open.IsActive = ReferenceEquals(open, table);
        Current = table;
        // CurrentDescription follows SelectedRow, and reopening a cached table leaves Current
        // unchanged, so nothing else would raise this.
        OnPropertyChanged(nameof(CurrentDescription));
        // The table is shown before its data loads, so switching rows is immediate; the load runs
        // only once per table.
        await table.EnsureLoadedAsync().ConfigureAwait(true);
    }

    bool CanSaveAll => _services is not null && _provider is not null && PresentCount > 0;

    /// <summary>Pick once, put every file of every present set in one new folder there, and say what said no.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveAll))]
    async Task SaveAllAsync()
    {
        if (_services is null || _provider is null)
            return;
        var destination = await _services.PickFolder().ConfigureAwait(true);
        if (destination is null)
            return;
        // No operation means nothing is started and nothing is saved.
        using var operation = _services.TryStartOperation("Saving more data", destination);
        if (operation is null)
            return;
        try
        {
            var folder = UniqueFolder(destination, _services.Stamped(
                "More data from " + _session.Descriptor.Device.DisplayLabel));
            // Heading rows have no Item, so they never compare equal to Available; every row that
            // passes carries a DataSet.
            var present = Rows.Where(row => row.Item?.Availability == CategoryAvailability.Available)
                              .Select(row => row.DataSet!).ToArray();
            // A Total of zero or less gives no fraction, so progress is indeterminate. Otherwise
            // it is capped below full until Complete: 5 of 10 shows 0.5, and 10 of 10 shows 0.99.
            var progress = new DirectProgress<DataSetExportProgress>(step =>
                operation.Report(new OperationProgress(
                    step.Total <= 0 ? null : Math.Clamp((double)step.Done / step.Total, 0, 0.99),
                    step.Title)));
            // The export runs off the UI thread; the same token cancels both the export and the
            // start of the task.
            var saved = await Task.Run(() => _provider.ExportAsync(present, folder, progress, operation.CancellationToken),
                operation.CancellationToken).ConfigureAwait(true);
            var summary =
                $"Saved {SizeFormat.Count(saved.Sets, "kind")} of data ({SizeFormat.Count(saved.Rows, "item")}) to {Path.GetFileName(folder)}.";
            var kept = saved.Skipped.Count == 0
                ? string.Empty
                : " " + SizeFormat.Count(saved.Skipped.Count, "kind") + " had nothing to save; the list in that folder says why.";
            operation.Complete(summary + kept);
            _services.ShowToast(summary + kept, true);
            await _services.RevealInExplorer(folder).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Saving stopped. What was already written is complete; nothing is half-written.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            operation.Fail(error.Message);
            _services.ShowToast("The data could not be saved there.", false);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set before tables are disposed, so a running count stops at its next step.
        _disposed = true;
        foreach (var table in Tables)
            table.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        // Awaiting the count keeps it from outliving the page.
        await Counting.ConfigureAwait(false);
    }

    /// <summary>A completed task until counting has started, so a caller can always await it.</summary>
    internal Task Counting => _counting ?? Task.CompletedTask;

    /// <summary>
    /// The first free name for <paramref name="name"/> under <paramref name="parent"/>: a save all
    /// adds <c>" (2)"</c>, <c>" (3)"</c>, ... rather than writing over an earlier one, so several
    /// backups' result can sit side by side.
    /// </summary>
    internal static string UniqueFolder(string parent, string name)
    {
        var safe = DataSetExporter.SafeName(name);
        var candidate = Path.Combine(parent, safe);
        // An existing file also blocks the name, not just a folder. If "X" and "X (2)" exist, the
        // result is "X (3)".
        for (var n = 2; Directory.Exists(candidate) || File.Exists(candidate); n++)
        {
            candidate = Path.Combine(parent, $"{safe} ({n})");
        }
        return candidate;
    }

    /// <summary>
    /// Any other group gets the generic icon.
    /// </summary>
    static Symbol GroupIcon(DataSetGroup group) => group switch
    {
        DataSetGroup.Social => Symbol.ContactCard,
        DataSetGroup.MusicVideoAndBooks => Symbol.Image,
        DataSetGroup.BrowsingAndSearch => Symbol.Globe,
        _ => Symbol.Apps,
    };
}
