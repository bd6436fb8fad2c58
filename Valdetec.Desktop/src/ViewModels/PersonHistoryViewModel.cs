using System.Globalization;
using System.IO;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Activity;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using Valdetec.Core.Search;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Everything that names one person in one backup, narrowed by type, by
/// words in what was said and by a span of days.
/// </summary>
/// <remarks>
/// This is the unit a person can be carried away as: every row it shows can be
/// saved, and what it saves is what it shows. It owns its own feed observer
/// rather than borrowing the activity screen's, so the narrow can never disturb
/// the wide, and can be disposed without the detail view left behind it.
/// </remarks>
public sealed partial class PersonHistoryViewModel : ViewModelBase, IDisposable
{
    // One person's history of a busy backup can be tens of thousands of rows,
    // so a page is what keeps a keystroke cheap.
    internal const int PageSize = 200;

    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    private readonly ActivityFeed _feed;
    private readonly Func<ActivityLog, int, Task> _open;
    private readonly Func<long, Task>? _openContact;
    private readonly BackupSession? _session;
    private readonly SessionServices? _services;
    private readonly string _deviceName;

    private ActivityView? _view;
    private ActivityLog? _shownLog;
    private int _loaded;
    private int _wanted = PageSize;
    private CancellationTokenSource? _query;
    private int _version;
    private bool _loading;
    private bool _disposed;

    public PersonHistoryViewModel(
        ActivityFeed feed,
        string key,
        string name,
        Func<ActivityLog, int, Task> open,
        Func<long, Task>? openContact = null,
        BackupSession? session = null,
        SessionServices? services = null,
        string? deviceName = null)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(open);

        _feed = feed;
        Key = key;
        // A blank name falls back to the key, which is never empty.
        Name = string.IsNullOrWhiteSpace(name) ? key : name;
        _open = open;
        _openContact = openContact;
        _session = session;
        _services = services;
        _deviceName = deviceName ?? string.Empty;
        ContactId = ContactOf(key);

        DateFilter = new DateFilterViewModel(() => Queue(immediate: true));

        List<ActivityKindChoice> kinds =
        [
            new ActivityKindChoice(null) { IsSelected = true },
        ];
        kinds.AddRange(ActivityKinds.All
            .Where(kind => ActivityKinds.Has(ActivityKinds.WithPeople, kind))
            .Select(kind => new ActivityKindChoice(kind)));
        Kinds = new AvaloniaList<ActivityKindChoice>(kinds);

        // Subscribed before the first query, so an update arriving while it runs is not missed.
        _feed.Updated += OnFeedUpdated;

        Queue(immediate: true);
    }

    public string Key { get; }

    [ObservableProperty]
    public partial string Name { get; private set; }

    [ObservableProperty]
    public partial string FactsText { get; private set; } = string.Empty;

    /// <summary>The address book id of this person, when there is one.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(OpenContactCommand)), NotifyPropertyChangedFor(nameof(HasContact))]
    public partial long? ContactId { get; private set; }

    public bool HasContact => ContactId is not null && _openContact is not null;

    public AvaloniaList<object> Rows { get; } = [];

    public DateFilterViewModel DateFilter { get; }

    public IReadOnlyList<ActivityKindChoice> Kinds { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSearch))]
    public partial string SearchTerm { get; set; } = string.Empty;

    public bool HasSearch => SearchTerm.Trim().Length > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReading), nameof(ShowsReading))]
    public partial string ReadingText { get; private set; } = string.Empty;

    public bool IsReading => ReadingText.Length > 0;

    public bool ShowsReading => IsReading && Rows.Count == 0 && !NothingMatches;

    /// <summary>How many records the narrow kept, of how many there are with this person.</summary>
    [ObservableProperty]
    public partial string CountText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string SearchHint { get; private set; } = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRows))]
    public partial bool IsEmpty { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRows))]
    public partial bool NothingMatches { get; private set; }

    public bool HasRows => Rows.Count > 0;

    public string EmptyTitle => "Nothing with " + Name + " in this backup";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveLabel))]
    public partial bool IsNarrowed { get; private set; }

    public string SaveLabel => IsNarrowed ? "Save these" : "Save everything";

    /// <summary>Everything the current narrow describes; the saving layer reads it and owns no other state.</summary>
    internal ActivityView? View => _view;

    /// <summary>The query that last ran, which a test can wait on without sleeping for the debounce.</summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;

    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(EmptyTitle));

    partial void OnSearchTermChanged(string value) => Queue(immediate: false);

    [RelayCommand]
    private void ClearSearch() => SearchTerm = string.Empty;

    [RelayCommand]
    private void SelectKind(ActivityKindChoice? choice)
    {
        // Choosing the kind already selected does not query again.
        if (choice is null || _disposed || choice.IsSelected)
        {
            return;
        }

        foreach (ActivityKindChoice other in Kinds)
        {
            // Exactly one choice stays selected.
            other.IsSelected = ReferenceEquals(other, choice);
        }

        Queue(immediate: true);
    }

    [RelayCommand]
    private Task OpenEntry(PersonHistoryEntryViewModel? entry) =>
        entry is null || _view is null ? Task.CompletedTask : _open(_view.Log, entry.Index);

    /// <summary>The key's address book person, so that they can be reached with a call or a text.</summary>
    [RelayCommand(CanExecute = nameof(CanOpenContact))]
    private Task OpenContact() => ContactId is { } id && _openContact is not null ? _openContact(id) : Task.CompletedTask;

    private bool CanOpenContact() => HasContact;

    [RelayCommand(CanExecute = nameof(CanLoadMore))]
    private void LoadMore()
    {
        // Append sets _loading while it adds rows, so a request arriving meanwhile is ignored
        // rather than run inside it.
        if (_view is null || _loading)
        {
            return;
        }

        // Remembered, so that a query run again when the log grows keeps as
        // many rows as were asked for.
        _wanted = _loaded + PageSize;
        // With 200 rows loaded this asks for 400, and a requery from a growing log then reloads
        // 400, not 200.
        Append(_view, PageSize);
    }

    private bool CanLoadMore() => _view is not null && _loaded < _view.Count;

    private void OnFeedUpdated(object? sender, EventArgs e)
    {
        ReadingText = _feed.ReadingText;

        // A log that grew or finished is queried again; the rows already
        // loaded are kept.
        if (_shownLog is null || !ReferenceEquals(_shownLog.Events, _feed.Log.Events) || _shownLog.IsComplete != _feed.Log.IsComplete)
        {
            // keepRows leaves _wanted alone, so pages loaded with Load more come back after the
            // requery.
            Queue(immediate: true, keepRows: true);
        }
    }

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

        // The previous query is stopped before the next starts, so at most one token is live and a
        // superseded query can stop early.
        _query?.Cancel();
        _query?.Dispose();
        _query = new CancellationTokenSource();

        // The number handed to this run; after its await, a run whose number is no longer the
        // latest drops its result, so only the newest narrow ever reaches the screen.
        int version = ++_version;
        Completion = RunAsync(version, immediate, _query.Token);
    }

    private async Task RunAsync(int version, bool immediate, CancellationToken cancellationToken)
    {
        try
        {
            if (!immediate)
            {
                // Only typed words wait; a choice of type or date runs at once. Staying on the
                // captured context keeps Show and Rows on the UI thread.
                await Task.Delay(Debounce, cancellationToken).ConfigureAwait(true);
            }

            ActivityLog log = _feed.Log;
            ReadingText = _feed.ReadingText;

            int person = log.FindPerson(Key);
            ActivityFilter filter = Filter(person);

            // A person the log does not hold yet gets no query and a null view, which Show reads
            // as zero of everything.
            ActivityView? view = person < 0 ? null : await Task.Run(
                () => log.Query(filter, cancellationToken), cancellationToken).ConfigureAwait(true);

            // Cancelling may come too late to stop a query already finished, so the version
            // decides, not the token; a disposed view shows nothing.
            if (version != _version || _disposed)
            {
                return;
            }

            Show(log, person, view, filter);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private ActivityFilter Filter(int person)
    {
        SearchWords words = new(SearchTerm);
        SearchHint = words.Text.Length > 0 && !words.IsSearchable
            ? "Type at least two characters to search."
            : string.Empty;

        // With no selection the narrow falls back to every kind.
        ActivityKindSet kinds = Kinds.FirstOrDefault(choice => choice.IsSelected)?.Kinds ?? ActivityKindSet.All;

        // A range typed backwards describes nothing at all, and is said so
        // rather than shown as every date: the narrow is what was asked for,
        // and emptiness is an answer that means something else.
        if (!DateFilter.IsAllDates && DateFilter.HasInvalidRange)
        {
            // A From set here keeps the filter counted as narrowed, so the count reads as none of
            // the total rather than as everything.
            return new ActivityFilter
            {
                Person = person,
                Kinds = kinds,
                From = DateTimeOffset.MaxValue,
                To = DateTimeOffset.MaxValue,
            };
        }

        return new ActivityFilter
        {
            Person = person,
            Kinds = kinds,
            From = DateFilter.IsAllDates ? null : DateFilter.QueryFrom,
            To = DateFilter.IsAllDates ? null : DateFilter.QueryTo,
            Words = words.IsSearchable ? words : null,
        };
    }

    private void Show(ActivityLog log, int person, ActivityView? view, ActivityFilter filter)
    {
        // Kept so that OnFeedUpdated can tell whether the feed has moved on since this was shown.
        _shownLog = log;
        _view = view;

        // The sidecar, not the log: for a narrowed filter it knows how many
        // records of this person match, and which is the first one of them.
        // Reading the log to ask again would undo what the sidecar is for.
        ActivityPersonSummary? summary = person < 0 ? null : log.PeopleSummaries[person];

        if (person >= 0)
        {
            // Name and contact come from the log once found, replacing the fallbacks the
            // constructor set from the key.
            Name = log.People[person].Name;
            ContactId = log.People[person].ContactId;
        }

        FactsText = Facts(log, person, summary);
        DateFilter.SetDataRange(summary?.First, summary?.Last);

        foreach (ActivityKindChoice choice in Kinds)
        {
            // The null kind is the All choice, so its count is the sum over every kind.
            long count = view is null
                ? 0
                : (choice.Kind is { } kind ? view.CountOf(kind) : ActivityKinds.All.Sum(view.CountOf));

            choice.Apply(count, log);
        }

        long total = summary?.Total ?? 0;
        // Narrowed is read from the filter that ran, not from the controls, so the label and count
        // match the rows shown.
        bool narrowed = filter.From is not null || filter.To is not null || filter.Words is not null
            || filter.Kinds != ActivityKindSet.All;
        long shown = view?.Count ?? 0;

        // Narrowed shows kept before total, as 12 of 340 records; with no records at all the line
        // is empty.
        CountText = total == 0
            ? string.Empty
            : narrowed ? SizeFormat.Count(shown) + " of " + SizeFormat.Count(total, "record")
            : SizeFormat.Count(total, "record");

        IsNarrowed = narrowed;
        // Zero records counts as empty only once the log is complete; while reading it may still
        // grow.
        IsEmpty = total == 0 && log.IsComplete;
        NothingMatches = total > 0 && shown == 0;

        // Rows are rebuilt from scratch because the new view's indices need not match the old
        // one's.
        Rows.Clear();
        _loaded = 0;

        if (view is not null)
        {
            // Never less than a page: after two Load more clicks _wanted is 600 and the rebuilt
            // list shows 600 rows again.
            Append(view, Math.Max(PageSize, _wanted));
        }

        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowsReading));
        LoadMoreCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The one line under the heading: who else this person is known as, and when.</summary>
    /// <remarks>
    /// Every distinct number and address the participants carried, not the one
    /// that names them: the key can only name one of them, and which is "the"
    /// is the name's job. The name is not repeated under itself.
    /// </remarks>
    private string Facts(ActivityLog log, int person, ActivityPersonSummary? summary)
    {
        List<string> facts = [];

        if (person >= 0)
        {
            // Addresses are trimmed and numbers formatted before comparing, then empty ones and
            // the name itself are dropped and case is ignored, so one handle written two ways
            // counts once.
            string[] handles = [.. log.People[person].Handles
                .Select(handle => handle.Contains('@') ? handle.Trim() : PhoneNumberDisplay.Format(handle))
                .Where(handle => handle.Length > 0 && handle != Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)];

            // "+14155550134, jo@example.com, +14165550122 and 3 more" is what they
            // actually go by, which is exactly what the heading should say.
            facts.AddRange(handles.Take(3));

            // Five handles show as three and "2 more".
            if (handles.Length > 3)
            {
                facts.Add((handles.Length - 3).ToString("N0", CultureInfo.CurrentCulture) + " more");
            }
        }

        if (AppOf(Key) is { } app)
        {
            facts.Add("Known by name in " + log.AppName(app));
        }

        if (summary?.First is { } first && summary.Last is { } last)
        {
            // First and last on the same date read as one day rather than a range of one day.
            facts.Add(first.Date == last.Date
                ? "In touch on " + first.ToString("d", CultureInfo.CurrentCulture)
                : "In touch " + first.ToString("d", CultureInfo.CurrentCulture) + " to " + last.ToString("d", CultureInfo.CurrentCulture));
        }

        return string.Join(" · ", facts);
    }

    private void Append(ActivityView view, int count)
    {
        _loading = true;

        try
        {
            ActivityLog log = view.Log;
            // Clamped to the view: with 450 records, 400 loaded and 200 asked, end is 450.
            int end = Math.Min(view.Count, _loaded + count);
            var rows = new List<object>(end - _loaded + 16);

            for (int position = _loaded; position < end; position++)
            {
                ActivityEvent evt = log.Events[view.Indices[position]];

                // A heading goes before the first row of each day; at a page boundary the
                // comparison reaches back to the last loaded row, so a day split across pages gets
                // only one heading.
                if (position == 0 || log.Events[view.Indices[position - 1]].Day != evt.Day)
                {
                    rows.Add(DayHeading(view, position));
                }

                rows.Add(new PersonHistoryEntryViewModel(log.Describe(view.Indices[position])));
            }

            _loaded = end;
            Rows.AddRange(rows);
        }
        finally
        {
            _loading = false;
        }

        LoadMoreCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowsReading));
    }

    /// <summary>The heading of the day run that starts at <paramref name="position"/>, summed so that it agrees with what this person's narrow kept.</summary>
    private static TimelineDayViewModel DayHeading(ActivityView view, int position)
    {
        ActivityLog log = view.Log;
        // Used as the number of rows in the day run starting at position, not as an index, and it
        // covers rows not loaded yet.
        int end = view.DayRun(position);

        // One slot per kind value, indexed by casting Kind to int, so kinds must stay within 0 to
        // 6.
        long[] counts = new long[7];

        for (int i = position; i < position + end; i++)
        {
            counts[(int)log.Events[view.Indices[i]].Kind]++;
        }

        return new TimelineDayViewModel(DateOnly.FromDayNumber(log.Events[view.Indices[position]].Day), ActivityLooks.Breakdown(counts));
    }

    // --- Saving --------------------------------------------------------------
    //
    // What is written is the view the timeline is showing, and nothing else:
    // the same indices pick the same records, and the same media warehouse
    // gives every one of them its files.

    private bool CanSave(string? format)
    {
        return _services is not null && _session is not null && _view is { Count: > 0 };
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(string? format)
    {
        // Checked again because a command may run on a CanExecute that was read before the view
        // changed.
        if (_services is null || _session is null || _view is not { Count: > 0 } view)
        {
            return;
        }

        // Says whether what is saved is the narrow or everything.
        string what = IsNarrowed ? "these records with " + Name : "everything with " + Name;

        string baseName = SuggestedName();
        SaveFileRequest request = format switch
        {
            "html" => new SaveFileRequest("Save " + what + " as a web page", baseName, ".html", "Web page"),
            "txt" => new SaveFileRequest("Save " + what + " as text", baseName, ".txt", "Text file"),
            _ => SaveFileRequest.Csv("Save " + what + " as a spreadsheet", baseName),
        };

        string? path = await _services.PickSaveFileAsync(request).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        using OperationHandle? operation = _services.TryStartOperation("Saving " + what, path);
        // A null handle means the operation was not started, and nothing is written.
        if (operation is null)
        {
            return;
        }

        // In the same folder as the file that names it.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        // "Jo.html" keeps its files in "Jo files" beside it.
        string filesFolder = Path.GetFileNameWithoutExtension(path) + " files";
        PersonHistoryMedia media = new(_session, folder, filesFolder);

        // What was chosen is shown: with a narrowed filter a person saves what
        // they are looking at, which is the whole point of having narrowed.
        string title = "Everything with " + Name;
        string subtitle = Describe(view);
        CancellationToken cancellationToken = operation.CancellationToken;

        try
        {
            // Media is saved first, so the exporters and the closing message get counts that are
            // final.
            await Task.Run(
                () => media.SaveAsync(view, (done, total) => operation.Report(
                    done / (double)Math.Max(1, total), "Files of " + done.ToString("N0", CultureInfo.CurrentCulture) + " of " + total.ToString("N0", CultureInfo.CurrentCulture) + " records"),
                    cancellationToken),
                cancellationToken).ConfigureAwait(true);

            await SaveAs.WriteAsync(path, fresh => Task.Run(() => request.Extension switch
            {
                ".html" => PersonHistoryExporter.WriteHtmlAsync(fresh, title, subtitle, view, media, cancellationToken),
                ".txt" => PersonHistoryExporter.WriteTextAsync(fresh, title, subtitle, view, media, cancellationToken),
                _ => PersonHistoryExporter.WriteCsvAsync(fresh, view, media, cancellationToken),
            })).ConfigureAwait(true);

            string saved = SizeFormat.Count(view.Count, "record");
            string files = media.Saved > 0 ? " and " + SizeFormat.Count(media.Saved, "file") : string.Empty;
            string missing = media.Missing > 0 ? " " + PersonHistoryExporter.MissingText(media) : string.Empty;

            operation.Complete("Saved " + saved + files + "." + missing);
            _services.ShowToast("Saved " + saved + files + " to " + path + "." + missing, true);
        }
        catch (OperationCanceledException)
        {
            // A stopped save leaves no half-filled files folder behind.
            media.RemoveFolder();
            operation.ReportCancelled("Saving stopped");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The companion folder of a file that did not write is not saved either.
            media.RemoveFolder();
            operation.Fail(ex.Message);
            _services.ShowToast("Everything with " + Name + " could not be saved there.", false);
        }
    }

    private string SuggestedName()
    {
        // Without a date span the current minute keeps repeated saves apart.
        string name = DateFilter.IsAllDates
            ? "Everything with " + Name + " " + SaveNames.Minute((_services?.Clock ?? TimeProvider.System).GetLocalNow())
            : "Everything with " + Name + " " + DateFilter.Summary;

        // "jo@example.com" and "+1 (416) 555-0134" are ordinary handles, and
        // neither is a legal file name on every operating system.
        char[] invalid = Path.GetInvalidFileNameChars();
        // Illegal characters become '-', and trailing dots and spaces are trimmed, so "jo/x."
        // becomes "jo-x".
        string sanitized = new string([.. name.Select(c => Array.IndexOf(invalid, c) < 0 ? c : '-')]).Trim().TrimEnd('.');

        // A name trimmed away entirely still gives a usable file name.
        return sanitized.Length > 0 ? sanitized : "Everything";
    }

    private string Describe(ActivityView view)
    {
        List<string> parts = [SizeFormat.Count(view.Count, "record")];

        ActivityKindChoice? type = Kinds.FirstOrDefault(choice => choice.IsSelected);
        if (type is not null && type.Kind is not null)
        {
            parts.Add(type.Title);
        }

        if (!DateFilter.IsAllDates)
        {
            parts.Add(DateFilter.Summary);
        }

        string words = SearchTerm.Trim();
        if (words.Length > 0)
        {
            parts.Add("matching “" + words + "”");
        }

        if (_deviceName.Length > 0)
        {
            parts.Add("from " + _deviceName);
        }

        return string.Join(" · ", parts);
    }

    private static long? ContactOf(string key)
    {
        const string Prefix = "contact:";

        // "contact:42" gives 42; any other prefix or a number that does not parse gives null.
        return key.StartsWith(Prefix, StringComparison.Ordinal)
            && long.TryParse(key.AsSpan(Prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
                ? id
                : null;
    }

    /// <summary>The app of a key in one of the application's own namespaces.</summary>
    private static MessengerAppId? AppOf(string key)
    {
        if (!key.StartsWith("app:", StringComparison.Ordinal))
        {
            return null;
        }

        // The search starts after "app:"; "app:Name:rest" gives Name, while "app::" or "app:Name"
        // with no second colon gives null.
        int end = key.IndexOf(':', 4);
        return end > 4 && Enum.TryParse(key.AsSpan(4, end - 4), out MessengerAppId app) ? app : null;
    }

    public void Dispose()
    {
        // Dispose may be called more than once; later calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _feed.Updated -= OnFeedUpdated;

        // Cancelling the last query, together with _disposed, keeps a late result from touching a
        // view no longer shown.
        _query?.Cancel();
        _query?.Dispose();
        _query = null;
    }
}
