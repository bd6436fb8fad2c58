/*
 * Lists the people found in an activity feed and switches between that list and one person's
 * timeline. Feed updates start a refresh that builds the summaries on a background thread. A
 * version counter and a cancellation token discard results from superseded refreshes, and the
 * surviving summaries are filtered by the search term into rows. The page owns the current person
 * view model and disposes it when it is replaced, when returning to the list, and on disposal,
 * which also unsubscribes from the feed.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Activity;
using Valdetec.Core.Categories;
using Valdetec.Core.Search;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Wraps one person summary for the list, deriving display text, initials and an accessible name
/// from it.
/// </summary>
public sealed class PersonHistoryRowViewModel
{
    public PersonHistoryRowViewModel(PersonHistorySummary summary) => Summary = summary;

    public PersonHistorySummary Summary { get; }
    public string Key => Summary.Key;
    public string Name => Summary.Name;
    public string BreakdownText => ActivityLooks.Breakdown(Summary.ByKind);
    public string LastText => Summary.Last is { } last ? $"Last {last:d}" : string.Empty;

    /// <summary>A person without a contact whose name is an address or handle shows a neutral mark instead of letters.</summary>
    public string Initials
    {
        get
        {
            if (Summary.Who.ContactId is null &&
                (Name.Contains('@', StringComparison.Ordinal) ||
                 HandleResolver.LooksLikeHandle(Name)))
            {
                return "#";
            }

            // Takes the first character of up to two space-separated words, skipping words that
            // start with punctuation. For example "ada lovelace-byron" gives "AL", and a name made
            // only of symbols falls back to "#".
            Span<char> initials = stackalloc char[2];
            var count = 0;
            foreach (var part in Name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (char.IsLetterOrDigit(part[0]))
                {
                    initials[count++] = char.ToUpper(part[0], System.Globalization.CultureInfo.CurrentCulture);
                    if (count == 2)
                    {
                        break;
                    }
                }
            }
            return count == 0 ? "#" : new string(initials[..count]);
        }
    }

    public string AutomationName =>
        string.Join(", ", new[] { Name, BreakdownText, LastText }.Where(part => part.Length > 0));
}

/// <summary>UI projection over an immutable people summary and per-person timelines.</summary>
/// <remarks>Listing people runs on a background thread.</remarks>
public sealed partial class PersonHistoryPageViewModel : SessionPageViewModel, IDisposable
{
    public const string PageTitle = "People";

    private readonly ActivityFeed _feed;
    private readonly Func<ActivityLog, int, Task> _open;
    private readonly Func<long, Task>? _openContact;
    private readonly BackupSession? _session;
    private readonly SessionServices? _services;
    private readonly string? _deviceName;
    /// <summary>
    /// _all holds the unfiltered summaries of the last applied refresh. _listed is the log they
    /// came from and stays null until a refresh completes.
    /// </summary>
    private IReadOnlyList<PersonHistorySummary> _all = Array.Empty<PersonHistorySummary>();
    private ActivityLog? _listed;
    private CancellationTokenSource? _refresh;
    /// <summary>
    /// Incremented by each refresh; a finished refresh applies its result only if no newer one has
    /// started since.
    /// </summary>
    private int _version;
    private bool _disposed;

    public PersonHistoryPageViewModel(
        ActivityFeed feed,
        Func<ActivityLog, int, Task> open,
        Func<long, Task>? openContact = null,
        BackupSession? session = null,
        SessionServices? services = null,
        string? deviceName = null)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(open);
        _feed = feed;
        _open = open;
        _openContact = openContact;
        _session = session;
        _services = services;
        _deviceName = deviceName;
        _feed.Updated += OnFeedUpdated;
    }

    public static string Title => PageTitle;
    public AvaloniaList<PersonHistoryRowViewModel> People { get; } = new();

    [ObservableProperty] public partial string SearchTerm { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsPerson), nameof(ShowsList))]
    public partial PersonHistoryViewModel? Person { get; private set; }

    public bool ShowsPerson => Person is not null;
    public bool ShowsList => Person is null;
    [ObservableProperty] public partial string CountText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string SearchHint { get; private set; } = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsReading), nameof(ShowsReading))] public partial string ReadingText { get; private set; } = string.Empty;
    public bool IsReading => ReadingText.Length > 0;
    public bool ShowsReading => IsReading && People.Count == 0 && !NothingMatches;   // Never stack both progress lines.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPeople))] public partial bool IsEmpty { get; private set; }
    [ObservableProperty] public partial string EmptyDetail { get; private set; } = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPeople))] public partial bool NothingMatches { get; private set; }
    public bool HasPeople => People.Count > 0;

    /// <summary>The most recent refresh.</summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;

    internal Task EnsureLoadedAsync()
    {
        _feed.Start();
        // Lists people only when nothing is listed yet and no refresh is running. It returns at
        // once rather than waiting for Completion.
        if (_listed is null && Completion.IsCompleted)
        {
            Refresh();
        }
        return Task.CompletedTask;
    }

    internal void ShowList()
    {
        var current = Person;
        // Person is cleared before the old view model is disposed, so the view has switched away
        // from it first.
        Person = null;
        current?.Dispose();
    }

    internal void ShowPerson(string key, string? name = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Reopening the person already shown keeps the existing timeline.
        if (_disposed || Person?.Key == key)
        {
            return;
        }

        // The name comes from the caller, then the listed summaries, then the feed's people, and
        // finally the key itself.
        var displayName = name ?? _all.FirstOrDefault(person => person.Key == key)?.Name ??
                          (_feed.Log.FindPerson(key) is var index and >= 0
                              ? _feed.Log.People[index].Name : key);
        var previous = Person;
        Person = new PersonHistoryViewModel(
            _feed,
            key,
            displayName,
            _open,
            _openContact,
            _session,
            _services,
            _deviceName);
        previous?.Dispose();
    }

    [RelayCommand]
    private void ClearSearch() => SearchTerm = string.Empty;

    [RelayCommand]
    private void OpenPerson(PersonHistoryRowViewModel? row)
    {
        if (row is not null)
        {
            ShowPerson(row.Key, row.Name);
        }
    }

    [RelayCommand]
    private void Back() => ShowList();

    private void OnFeedUpdated(object? sender, EventArgs e)
    {
        ReadingText = _feed.ReadingText;
        // A refresh runs only when the listed log is stale: a different events list, a changed
        // people count or a changed completeness. Other updates only refresh the reading text.
        if (_listed is null || !ReferenceEquals(_listed.Events, _feed.Log.Events) ||
            _listed.People.Count != _feed.Log.People.Count || _listed.IsComplete != _feed.Log.IsComplete)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        if (_disposed)
        {
            return;
        }

        // Cancelling the old token keeps a queued background listing from starting; the version
        // check drops its result anyway.
        _refresh?.Cancel();
        _refresh?.Dispose();
        _refresh = new CancellationTokenSource();
        var version = ++_version;
        Completion = RefreshAsync(version, _refresh.Token);
    }

    private async Task RefreshAsync(int version, CancellationToken cancellationToken)
    {
        // Cancellation requested on this refresh's token ends it silently, while any other
        // exception faults Completion.
        try
        {
            // The log is captured once so that the summaries and _listed describe the same
            // snapshot even if the feed moves on.
            var log = _feed.Log;
            ReadingText = _feed.ReadingText;
            var people = await Task.Run(() => PersonHistory.List(log), cancellationToken)
                .ConfigureAwait(true);
            if (version != _version || _disposed)
            {
                return;
            }

            _listed = log;
            _all = people;
            // Zero people counts as empty only once the log is complete; while reading it is not
            // yet final.
            IsEmpty = people.Count == 0 && log.IsComplete;
            // For an empty result, the detail lists problems of non-app message or messenger
            // sources, one "title: problem" per line.
            EmptyDetail = IsEmpty
                ? string.Join(Environment.NewLine, log.Sources
                    .Where(status => status.Source.App is null &&
                                    ActivityKinds.Has(ActivityKindSet.Message | ActivityKindSet.Messenger, status.Source.Kind) &&
                                    status.Problem is not null)
                    .Select(status => status.Title + ": " + status.Problem))
                : string.Empty;
            ApplySearch();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private void ApplySearch()
    {
        var words = new SearchWords(SearchTerm);
        // Text that is not yet searchable shows a hint and leaves the whole list visible.
        SearchHint = words.Text.Length > 0 && !words.IsSearchable
            ? "Type at least two characters to search." : string.Empty;
        var matching = words.IsSearchable
            ? _all.Where(person => PersonHistory.Matches(person.Who, words)).ToArray()
            : _all.ToArray();
        People.Clear();
        People.AddRange(matching.Select(person => new PersonHistoryRowViewModel(person)));
        // Separates a filter that hides everyone from having no people at all.
        NothingMatches = _all.Count > 0 && matching.Length == 0;
        var total = SizeFormat.Count(_all.Count, "person");
        CountText = _all.Count == 0 ? string.Empty
            : matching.Length == _all.Count ? total
            : SizeFormat.Count(matching.Length) + " of " + total;
        // These depend on People.Count, which no generated notification covers, so they are raised
        // by hand.
        OnPropertyChanged(nameof(HasPeople));
        OnPropertyChanged(nameof(ShowsReading));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that a refresh still in flight discards its result when it resumes.
        _disposed = true;
        _feed.Updated -= OnFeedUpdated;
        _refresh?.Cancel();
        _refresh?.Dispose();
        _refresh = null;
        Person?.Dispose();
    }

    /// <summary>
    /// Each change of the term refilters the cached summaries without relisting the log.
    /// </summary>
    partial void OnSearchTermChanged(string value) => ApplySearch();
}
