using System.Linq;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Activity;
using Valdetec.Core.Search;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

// One device's "everything that happened, in order" page.
//
// It pages rows in PageSize at a time and appends the next page as the scroll reaches the end,
// because a real device can carry tens of thousands of records and bringing them all up at once stalled
// the window badly enough that the whole page went with it.
//
// The search and the filters run over every event. Only the rows on screen are the paged part.
public sealed partial class TimelinePageViewModel : SessionPageViewModel, IDisposable
{
    // The page's own name, used for the saved file when a name has to be made up - so the two are
    // changed together and always read as the same thing.
    public const string PageTitle = "Timeline";

    // Rows are realized and bound 200 at a time as you scroll, not all at once - a single device's history
    // is routinely tens of thousands of rows, and bringing them all up at once stalled the window for
    // seconds. Loading more appends another 200 as you reach the end.
    internal const int PageSize = 200;

    // How long a search sits after the last keystroke before it runs over all those rows.
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    private readonly ActivityFeed _feed;
    private readonly Func<ActivityLog, int, Task> _open;
    private readonly SessionServices? _services;
    private readonly string _deviceName;

    private ActivityView? _view;
    private int _loaded;
    private int _wanted = PageSize;
    private CancellationTokenSource? _query;
    private int _version;
    private bool _loading;
    private bool _disposed;

    // Completes once the query it most recently queued has finished and its rows are on screen.
    internal Task Completion { get; private set; } = Task.CompletedTask;

    public TimelinePageViewModel(
        ActivityFeed feed,
        Func<ActivityLog, int, Task> open,
        SessionServices? services = null,
        string? deviceName = null)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(open);

        _feed = feed;
        _open = open;
        _services = services;
        // An empty device name makes the saved file's title fall back to PageTitle.
        _deviceName = deviceName ?? string.Empty;

        // A new range narrows the searched set, so the page reads from page 1.
        DateFilter = new DateFilterViewModel(() => Queue(immediate: true));

        // Every kind is searched unless one is chosen. Typical backups carry ten or eleven thousand
        // notifications and twelve thousand screen views each, so leaving one on by default buries
        // everything else and a page nobody asked for has to render that history to be scrolled past -
        // which stalls the window.
        var all = new List<ActivityKindChoice> { new(null) { IsSelected = true } };
        all.AddRange(ActivityKinds.All.Select(static kind => new ActivityKindChoice(kind)));
        Kinds = all;

        // Counts track the feed, so the kinds that were empty when the page opened are not still
        // reading zero once their data has arrived. The range only moves through DateFilter, so it is
        // not recomputed here and does not snap back under the merge.
        _feed.Updated += OnFeedUpdated;
    }

    // The page's name. Constant, so there is nothing to keep in sync.
    public static string Title => PageTitle;

    public DateFilterViewModel DateFilter { get; }

    public IReadOnlyList<ActivityKindChoice> Kinds { get; }

    // What is on screen. Virtualized and container-recycling (TimelineList.axaml), so only the few
    // rows in view are realized - this list can still be larger than the window.
    public AvaloniaList<object> Rows { get; } = new();

    // Count of rows in Rows. The control's "is anything displayed" check reads this, not the feed's
    // totals.
    public bool HasRows => Rows.Count > 0;

    // Type-to-search: one box over every kind on the tab, debounced and run over all of the device.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearch))]
    public partial string SearchTerm { get; set; } = string.Empty;

    partial void OnSearchTermChanged(string value) => Queue(immediate: false);

    public bool HasSearch => SearchTerm.Trim().Length > 0;

    // Progress, shown while the whole log is read. Not "no activity".
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReading), nameof(ShowsReading))]
    public partial string ReadingText { get; private set; } = string.Empty;

    public bool IsReading => ReadingText.Length > 0;

    // The placeholder belongs to a page with nothing to put. While events are still paging into a
    // half-loaded log it would sit between the rows already there and more arriving, over a partial
    // answer - and that gap under a header and above a scrollbar is what reads as a broken page.
    public bool ShowsReading => IsReading && Rows.Count == 0;

    [ObservableProperty]
    public partial string CountText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string SearchHint { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRows))]
    public partial bool IsEmpty { get; private set; }

    // Something is here - just not in this range or under these filters.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRows))]
    public partial bool NothingMatches { get; private set; }

    [ObservableProperty]
    public partial string EmptyDetail { get; private set; } = string.Empty;

    internal ActivityView? View => _view;

    // Starts the feed and runs the first query, unless one has already run or is still running.
    internal Task EnsureLoadedAsync()
    {
        _feed.Start();

        // A second query for an unchanged view could only come back identical, and would race the
        // one already in flight.
        if (_view is null && Completion.IsCompleted)
        {
            Queue(immediate: true);
        }
        return Task.CompletedTask;
    }

    // Opens the page on one day: every kind, that day only, and no search.
    internal void ShowDay(DateOnly day)
    {
        foreach (var choice in Kinds)
        {
            // Only the "all" choice (Kind null) stays selected.
            choice.IsSelected = choice.Kind is null;
        }

        SearchTerm = string.Empty;
        DateFilter.Select(DateFilterMode.Day);
        DateFilter.SelectedDay = day.ToDateTime(TimeOnly.MinValue);

        // This runs last on purpose. Clearing SearchTerm queues a debounced query, and
        // DateFilter's callback queues another. This immediate one cancels both, so only one
        // result lands.
        Queue(immediate: true);
    }

    [RelayCommand]
    private void ClearSearch() => SearchTerm = string.Empty;

    [RelayCommand]
    private void SelectKind(ActivityKindChoice? choice)
    {
        // Clicking the kind already chosen changes nothing, so it does not reset the page to its
        // first rows.
        if (choice is null || _disposed || choice.IsSelected)
        {
            return;
        }

        foreach (var other in Kinds)
        {
            other.IsSelected = ReferenceEquals(other, choice);
        }

        Queue(immediate: true);
    }

    [RelayCommand]
    private Task OpenEntry(TimelineEntryViewModel? entry)
    {
        // The entry's Index is passed with the view's log, so the opener gets the position in the
        // log, not the row.
        return entry is not null && _view is not null ? _open(_view.Log, entry.Index) : Task.CompletedTask;
    }

    private bool CanLoadMore() => _view is not null && _loaded < _view.Count;

    [RelayCommand(CanExecute = nameof(CanLoadMore))]
    private void LoadMore()
    {
        // Append raises collection changes that can make the list ask for more while it is still
        // adding. The _loading flag keeps that nested call from appending a second batch over the
        // first.
        if (_view is null || _loading)
        {
            return;
        }

        // Remember the deeper scroll, so a feed update (keepRows) rebuilds this many rows and not
        // just the first page. For example, after two loads _loaded is 400 and _wanted becomes
        // 600.
        _wanted = _loaded + PageSize;
        Append(_view, PageSize);
    }

    private void OnFeedUpdated(object? sender, EventArgs e)
    {
        ReadingText = _feed.ReadingText;

        // Events arrive one at a time off the device's reader, so this fires once per event. Re-filter
        // only when the log actually changed or finished - otherwise every event re-runs the query
        // over the whole log, which on a big backup made opening the page a six-second stall.
        if (_view is null || !ReferenceEquals(_view.Log.Events, _feed.Log.Events) || _view.Log.IsComplete != _feed.Log.IsComplete)
        {
            // New data: re-run the query, keeping as many rows as were already loaded.
            Queue(immediate: true, keepRows: true);
        }
    }

    // ---- The query ------------------------------------------------------

    // Starts a new query and cancels the one before it. Unless keepRows is set, the page goes back to
    // showing only its first PageSize rows.
    private void Queue(bool immediate, bool keepRows = false)
    {
        if (_disposed)
        {
            return;
        }

        if (!keepRows)
        {
            _wanted = PageSize;
        }
        // Cancel before dispose, so the superseded RunAsync ends with OperationCanceledException
        // rather than running on.
        _query?.Cancel();
        _query?.Dispose();
        _query = new CancellationTokenSource();

        // Each query takes a new number, and RunAsync shows its result only if no later query has
        // been queued since. Cancelling is not enough on its own, because a query that finishes
        // before it sees the token would otherwise overwrite the newer one's rows.
        var version = ++_version;
        Completion = RunAsync(version, immediate, _query.Token);
    }

    private async Task RunAsync(int version, bool immediate, CancellationToken cancellationToken)
    {
        try
        {
            if (!immediate)
            {
                // ConfigureAwait(true) brings every continuation back to the UI thread. Everything
                // after an await here sets bound properties and Rows, which must happen on that
                // thread.
                await Task.Delay(Debounce, cancellationToken).ConfigureAwait(true);
            }

            // Capture the log this query runs over as a local, and refresh the reading text, before
            // leaving the UI thread, so the result and the text bound from it come from the same log.
            var log = _feed.Log;
            ReadingText = _feed.ReadingText;

            var filter = Filter();

            // The query runs on a thread pool thread so the window stays responsive, and the version
            // check below drops a stale result if the user typed or changed a filter again while this
            // was in flight.
            var view = await Task.Run(() => log.Query(filter, cancellationToken), cancellationToken)
                .ConfigureAwait(true);

            // Disposed pages drop late results too. Show would otherwise refill Rows on a page
            // that has already unsubscribed from the feed.
            if (version != _version || _disposed)
            {
                return;
            }

            Show(view, filter);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Superseded - a later query owns the page.
        }
    }

    private ActivityFilter Filter()
    {
        var words = new SearchWords(SearchTerm);

        // Tell the viewer a typed word is not being searched at all, rather than silently showing the
        // whole timeline as though there was no search box involved.
        SearchHint = words.Text.Length > 0 && !words.IsSearchable
            ? "Type at least two characters to search."
            : string.Empty;

        // No selected choice is treated as every kind.
        var kinds = Kinds.FirstOrDefault(static choice => choice.IsSelected)?.Kinds ?? ActivityKindSet.All;
        // The reversed-range check applies only when a range is in use. With all dates chosen, the
        // range is ignored.
        if (!DateFilter.IsAllDates && DateFilter.HasInvalidRange)
        {
            // A reversed range matches nothing, rather than silently searching the whole device.
            return new ActivityFilter { Kinds = kinds, From = DateTimeOffset.MaxValue, To = DateTimeOffset.MaxValue };
        }
        return new ActivityFilter
        {
            Kinds = kinds,
            From = DateFilter.IsAllDates ? null : DateFilter.QueryFrom,
            To = DateFilter.IsAllDates ? null : DateFilter.QueryTo,
            Words = words.IsSearchable ? words : null
        };
    }

    // Replaces what is on screen with a result, loading as many rows as were wanted.
    private void Show(ActivityView view, ActivityFilter filter)
    {
        var log = view.Log;

        _view = view;
        DateFilter.SetDataRange(log.Earliest(ActivityKindSet.All), log.Latest(ActivityKindSet.All));
        foreach (var choice in Kinds)
        {
            var kind = choice.Kind;
            // The "all" choice counts the sum over every kind, in the current view.
            var count = kind is { } one ? view.CountOf(one) : ActivityKinds.All.Sum(view.CountOf);
            choice.Apply(count, log);
        }

        var filtered = filter.From is not null || filter.To is not null ||
            filter.Words is not null || filter.Kinds != ActivityKindSet.All;
        // With any filter on, it reads as matches of total, such as "1,234 of 20,000".
        CountText = filtered
            ? $"{view.Count:N0} of {log.Count:N0}"
            : SizeFormat.Count(log.Count);

        // Empty only once reading has finished. A log still being read shows progress, not "no
        // activity".
        IsEmpty = log.Count == 0 && log.IsComplete;
        // Data exists but the filters exclude all of it.
        NothingMatches = log.Count > 0 && view.Count == 0;
        // The problems listed are from sources not tied to an app, one "Title: problem" per line.
        EmptyDetail = IsEmpty
            ? string.Join(Environment.NewLine,
                log.Sources.Where(static status => status.Source.App is null && status.Problem is not null)
                    .Select(static status => $"{status.Title}: {status.Problem}"))
            : string.Empty;

        // Clear and zero _loaded together, because Append always continues from _loaded.
        Rows.Clear();
        _loaded = 0;
        // Never fewer than one page. _wanted carries depth across a keepRows refresh.
        Append(view, Math.Max(PageSize, _wanted));

        // Rows.Count only, never IsEmpty - see HasRows and ShowsReading above.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowsReading));
        SaveCommand.NotifyCanExecuteChanged();
    }

    // Builds the next rows, preceded by a day heading wherever the day changes - so a heading is never
    // forgotten at a page boundary, and never repeated.
    private void Append(ActivityView view, int count)
    {
        _loading = true;
        try
        {
            var log = view.Log;
            // Clamp to the view. For example, with 450 matches, 400 loaded and a count of 200, end
            // is 450.
            var end = Math.Min(view.Count, _loaded + count);
            // The spare capacity leaves room for day headings mixed in with the entries.
            var rows = new List<object>(end - _loaded + 16);
            for (var position = _loaded; position < end; position++)
            {
                var evt = log.Events[view.Indices[position]];
                // Compare with the previous event in the view, not the previous row appended. A
                // page that starts mid-day (position 200, same day as 199) then gets no second
                // heading.
                if (position == 0 || log.Events[view.Indices[position - 1]].Day != evt.Day)
                {
                    // Alongside the day total, so a whole day reads at a glance.
                    rows.Add(DayHeading(view, position));
                }

                rows.Add(new TimelineEntryViewModel(log.Describe(view.Indices[position])));
            }

            _loaded = end;
            Rows.AddRange(rows);
        }
        finally
        {
            _loading = false;
        }

        // Notified after _loaded moves, since CanLoadMore compares _loaded with the view's count.
        LoadMoreCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowsReading));
    }

    private static TimelineDayViewModel DayHeading(ActivityView view, int position)
    {
        var log = view.Log;
        // The tally covers the whole day's run in the view, including events past the loaded rows,
        // so a heading's totals do not grow as more pages load.
        var run = view.DayRun(position);
        var tally = new long[7];
        for (var index = position; index < position + run; index++)
        {
            // Indexed by the kind's numeric value. Any kind at 7 or above throws here.
            tally[(int)log.Events[view.Indices[index]].Kind]++;
        }

        return new TimelineDayViewModel(DateOnly.FromDayNumber(log.Events[view.Indices[position]].Day), ActivityLooks.Breakdown(tally));
    }

    // ---- Export ---------------------------------------------------------

    private bool CanSave(string? format) => _services is not null && _view is { Count: > 0 };

    // The view as it stands - search, dates, kinds - so "Save as" keeps what was asked of the page.
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(string format)
    {
        // CanExecute can be stale by the time the command runs, so the state is checked again
        // here.
        if (_services is null || _view is not { Count: > 0 } view)
        {
            return;
        }

        // Any format other than "html" or "txt" saves as CSV.
        var request = format switch
        {
            "html" => new SaveFileRequest(
                "Save the timeline as a web page", SuggestedName(), ".html", "Web page"),
            "txt" => new SaveFileRequest(
                "Save the timeline as text", SuggestedName(), ".txt", "Text file"),
            _ => SaveFileRequest.Csv("Save the timeline as a spreadsheet", SuggestedName()),
        };

        var path = await _services.PickSaveFileAsync(request).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        // A null operation means saving cannot start now, so nothing is written. The using
        // disposes a started operation on every path out.
        using var operation = _services.TryStartOperation("Saving the timeline", path);
        if (operation is null)
        {
            return;
        }

        // Title and subtitle are read here, on the UI thread, because Describe reads bound
        // properties. The write itself runs on a thread pool thread.
        var title = _deviceName.Length > 0 ? "Timeline of " + _deviceName : PageTitle;
        var subtitle = Describe(view);
        try
        {
            await SaveAs.WriteAsync(
                path,
                fresh => Task.Run(() => request.Extension switch
                {
                    ".html" => TimelineExporter.WriteHtmlAsync(fresh, title, subtitle, view, operation.CancellationToken),
                    ".txt" => TimelineExporter.WriteTextAsync(fresh, title, subtitle, view, operation.CancellationToken),
                    _ => TimelineExporter.WriteCsvAsync(fresh, view, operation.CancellationToken),
                })
            ).ConfigureAwait(true);

            var count = SizeFormat.Count(view.Count, "record");
            operation.Complete("Saved " + count);
            _services.ShowToast($"Saved {count} to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Saving the timeline stopped");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported to the user. Any other exception propagates.
            operation.Fail(exception.Message);
            _services.ShowToast("The timeline could not be saved there.", false);
        }
    }

    // A name that says what was saved, not just the tab. The dates of a fixed range read back as what
    // they are.
    private string SuggestedName()
    {
        if (!DateFilter.IsAllDates)
        {
            return "Timeline " + FileSafe(DateFilter.Summary);
        }

        return _services?.Stamped(PageTitle) ?? PageTitle;
    }

    private static string FileSafe(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in a file name become '-', so "a/b" becomes "a-b". The invalid
        // set depends on the operating system.
        return new string(text.Select(c => Array.IndexOf(invalid, c) >= 0 ? '-' : c).ToArray()).Trim();
    }

    // What the view is saying about itself, in words - the search box states the search on the page,
    // but a detached file has no page, so it is said on the file.
    private string Describe(ActivityView view)
    {
        var parts = new List<string> { SizeFormat.Count(view.Count, "record") };

        var kind = Kinds.FirstOrDefault(static k => k.IsSelected);
        if (kind is not null && kind.Kind is not null)
        {
            parts.Add(kind.Title);
        }

        if (!DateFilter.IsAllDates)
        {
            parts.Add(DateFilter.Summary);
        }

        var word = SearchTerm.Trim();
        if (word.Length > 0)
        {
            parts.Add("matching “" + word + "”");
        }

        return string.Join(" · ", parts);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a Queue or a late result arriving during teardown stops at its
        // _disposed check.
        _disposed = true;
        _feed.Updated -= OnFeedUpdated;
        _query?.Cancel();
        _query?.Dispose();
        _query = null;
    }
}
