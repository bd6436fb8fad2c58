using System.Globalization;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Activity;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Activity across a whole calendar year: every day laid out in the classic GitHub grid, one
/// column per week and one row per weekday, the fill of each square drawn from the day's volume.
/// </summary>
/// <remarks>
/// Each day's counts come from the log (<see cref="ActivityLog.CountDays"/>); the counting runs
/// off the UI thread and the grid is replaced in one change.
/// </remarks>
public sealed partial class YearPageViewModel : SessionPageViewModel, IDisposable
{
    public const string PageTitle = "Year";

    /// <summary>Widths of one square cell and the gap between cells, in device-independent pixels.</summary>
    public const double Cell = 14;
    public const double Gap = 3;

    /// <summary>Seven rows of one cell and its gap each.</summary>
    public static double ColumnHeight => (Cell + Gap) * 7;

    private readonly ActivityFeed _feed;
    private readonly Func<DateOnly, Task> _openDay;
    private readonly Func<string, string, Task> _openPerson;

    /// <summary>The second pass of an update, cancelled whenever a newer update supersedes it.</summary>
    private CancellationTokenSource? _count;

    /// <summary>The people list that the current choices index into.</summary>
    private IReadOnlyList<ActivityPerson>? _peopleOf;

    private int _version;
    private bool _yearChosen;
    private bool _choosing;
    private bool _disposed;

    public YearPageViewModel(ActivityFeed feed, Func<DateOnly, Task> openDay, Func<string, string, Task> openPerson)
    {
        ArgumentNullException.ThrowIfNull(feed);
        _feed = feed;
        _openDay = openDay;
        _openPerson = openPerson;
        // Every kind is counted unless one is chosen.
        var kinds = new List<ActivityKindChoice> { new(null) { IsSelected = true } };
        kinds.AddRange(ActivityKinds.All.Select(static kind => new ActivityKindChoice(kind)));
        Kinds = kinds;
        // The year follows the feed as more of the backup is read.
        _feed.Updated += OnFeedUpdated;
    }

    public static string Title => PageTitle;

    public IReadOnlyList<ActivityKindChoice> Kinds { get; }

    public AvaloniaList<ActivityPersonChoice> People { get; } = [];

    /// <summary>
    /// Assigning re-counts, unless the list of people is being rebuilt.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPerson), nameof(PersonHistoryText))]
    [NotifyCanExecuteChangedFor(nameof(OpenPersonHistoryCommand))]
    public partial ActivityPersonChoice? SelectedPerson { get; set; }

    /// <summary>
    /// True only when a chosen person both exists and the host can act on them — offering the
    /// shortcut without navigation would be an option that goes nowhere.
    /// </summary>
    public bool HasPerson => SelectedPerson?.Person is not null && _openPerson != null;

    public string PersonHistoryText => SelectedPerson is { Person: not null } selected
        ? "Everything with " + selected.Name
        : string.Empty;

    public AvaloniaList<int> Years { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(YearText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousYearCommand), nameof(NextYearCommand))]
    public partial int Year { get; set; }

    public string YearText => Year.ToString(CultureInfo.CurrentCulture);

    public AvaloniaList<YearDayViewModel> Days { get; } = [];

    public AvaloniaList<YearMonthLabel> Months { get; } = [];

    /// <summary>The seven row headings, naming only alternate rows the way GitHub does.</summary>
    public IReadOnlyList<string> WeekdayNames { get; } = Enumerable.Range(0, 7)
        .Select(row =>
        {
            // Rows rotate from the culture's first weekday. With Monday first, row 0 is Monday and
            // row 1 is Tuesday, the first labelled row.
            var day = (DayOfWeek)(((int)FirstDayOfWeek + row) % 7);

            // Every other row stays blank, so the labels do not crowd.
            return row % 2 == 1 ? CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(day) : string.Empty;
        })
        .ToList();

    [ObservableProperty]
    public partial double GridWidth { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReading))]
    public partial string ReadingText { get; private set; } = string.Empty;

    public bool IsReading => ReadingText.Length > 0;

    [ObservableProperty]
    public partial string SummaryText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string RangeText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsEmpty { get; private set; }

    [ObservableProperty]
    public partial string EmptyDetail { get; private set; } = string.Empty;

    private static DayOfWeek FirstDayOfWeek => CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

    /// <summary>Everyone, always the first choice.</summary>
    private static ActivityPersonChoice Everyone { get; } = new(null, "Everyone", 0);

    /// <summary>
    /// Resolves once the current update has been applied.
    /// </summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;

    internal Task EnsureLoadedAsync()
    {
        _feed.Start();

        // A bare navigation to the page brings the year up to date.
        if (Days.Count == 0 && Completion.IsCompleted)
            Refresh();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moving between years stops at both ends of the recorded range.
    /// </summary>
    private bool CanGoBack() => Years.Count > 0 && Year > Years[^1];

    private bool CanGoForward() => Years.Count > 0 && Year < Years[0];

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void PreviousYear() => Year--;

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private void NextYear() => Year++;

    /// <summary>
    /// Kinds are mutually exclusive, so selecting one turns the others off; selecting the one
    /// already chosen changes nothing.
    /// </summary>
    [RelayCommand]
    private void SelectKind(ActivityKindChoice? choice)
    {
        if (choice is null || _disposed || choice.IsSelected)
            return;

        foreach (var kind in Kinds)
            kind.IsSelected = ReferenceEquals(kind, choice);

        Refresh();
    }

    [RelayCommand]
    private Task OpenDay(YearDayViewModel? day)
    {
        // Only days with recorded activity open; padding and empty days are ignored.
        if (day is not { Day: { } date, HasActivity: true })
            return Task.CompletedTask;
        return _openDay(date);
    }

    private bool CanOpenPersonHistory() => HasPerson;

    [RelayCommand(CanExecute = nameof(CanOpenPersonHistory))]
    private Task OpenPersonHistory()
    {
        // Guards against an index that no longer fits the current people list.
        if (_openPerson is null || SelectedPerson is not { Person: { } index } selected
            || _peopleOf is null || index >= _peopleOf.Count)
        {
            return Task.CompletedTask;
        }

        // The key identifies the same person whichever backup the data came from.
        return _openPerson(_peopleOf[index].Key, selected.Name);
    }

    partial void OnSelectedPersonChanged(ActivityPersonChoice? value)
    {
        if (!_choosing)
            Refresh();
    }

    partial void OnYearChanged(int value)
    {
        if (!_choosing)
        {
            _yearChosen = true;
            Refresh();
        }
    }

    private void OnFeedUpdated(object? sender, EventArgs e)
    {
        ReadingText = _feed.ReadingText;
        Refresh();
    }

    private void Refresh()
    {
        if (_disposed)
            return;

        // Cancels the running count before starting the next, so only one CountAsync at a time can
        // still reach Show.
        _count?.Cancel();
        _count?.Dispose();
        _count = new CancellationTokenSource();
        Completion = CountAsync(++_version, _count.Token);
    }

    private async Task CountAsync(int version, CancellationToken cancellationToken)
    {
        var log = _feed.Log;
        ReadingText = _feed.ReadingText;

        UpdateYears(log);
        UpdatePeople(log);
        var year = Year;
        // When no kind is selected, all kinds are counted.
        var kinds = (Kinds.FirstOrDefault(choice => choice.IsSelected)?.Kinds) ?? ActivityKindSet.All;
        var person = SelectedPerson?.Person;
        // The counted range is half-open, from this year's midnight up to the next year's
        // midnight.
        var from = Midnight(new DateOnly(year, 1, 1), log.Zone);
        var to = Midnight(new DateOnly(year + 1, 1, 1), log.Zone);
        try
        {
            // Only the counting itself runs off the UI thread; the fill, totals and tooltips
            // below need the completed days.
            var days = await Task.Run(() => log.CountDays(new ActivityFilter
            {
                From = from, To = to, Person = person
            }, cancellationToken), cancellationToken).ConfigureAwait(true);

            // A newer Refresh has bumped _version, so these counts are stale and must not replace
            // its grid.
            if (version != _version || _disposed)
                return;

            Show(log, year, kinds, days);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancelled by a newer update; that one running its course is all that is owed.
        }
    }

    /// <summary>
    /// Years running from the newest to the oldest recorded one.
    /// </summary>
    private void UpdateYears(ActivityLog log)
    {
        var earliest = log.Earliest(ActivityKindSet.All);
        var latest = log.Latest(ActivityKindSet.All);
        var years = earliest is { } first && latest is { } last
            ? Enumerable.Range(first.Year, last.Year - first.Year + 1).Reverse().ToArray()
            : [];

        // The list is only rebuilt when the years actually differ, so bound controls are not reset
        // on every update.
        if (!years.SequenceEqual(Years))
        {
            Years.Clear();
            Years.AddRange(years);
        }

        // Setting Year under _choosing skips OnYearChanged, so a default or reset neither
        // re-counts nor counts as the user's choice.
        if (years.Length > 0 && (!_yearChosen || Year > years[0] || Year < years[^1]))
        {
            // Defaulting to the newest year, and resetting to it when the chosen year falls
            // outside the recorded range.
            _choosing = true;
            Year = years[0];
            _choosing = false;
        }

        PreviousYearCommand.NotifyCanExecuteChanged();
        NextYearCommand.NotifyCanExecuteChanged();
    }

    private void UpdatePeople(ActivityLog log)
    {
        // The same People list means the same indexes, so the choices stay valid.
        if (ReferenceEquals(_peopleOf, log.People))
            return;

        // Keyed by the person's key rather than the index, which may differ in a newer log.
        var chosenKey = SelectedPerson?.Person is { } current && _peopleOf is not null && current < _peopleOf.Count
            ? _peopleOf[current].Key
            : null;
        _peopleOf = log.People;
        var choices = log.PeopleSummaries
            .Where(summary => summary.Total > 0)
            .OrderByDescending(summary => summary.Total)
            .ThenBy(summary => log.People[summary.Person].Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(summary => new ActivityPersonChoice(summary.Person, log.People[summary.Person].Name,
                summary.Total))
            .ToArray();

        // Clearing and refilling People can change SelectedPerson; _choosing stops each such
        // change from starting its own Refresh while the count is being prepared.
        _choosing = true;
        People.Clear();
        People.Add(Everyone);
        People.AddRange(choices);
        SelectedPerson = chosenKey is null
            ? Everyone
            : choices.FirstOrDefault(choice => choice.Person == log.FindPerson(chosenKey)) ?? Everyone;
        _choosing = false;
    }

    private void Show(ActivityLog log, int year, ActivityKindSet kinds,
        IReadOnlyDictionary<DateOnly, IReadOnlyList<int>> days)
    {
        // Totals per kind across the year, shown beside each choice.
        var counts = new long[7];
        foreach (var day in days.Values)
        {
            for (var index = 0; index < counts.Length; index++)
                counts[index] += day[index];
        }

        foreach (var choice in Kinds)
            choice.Apply(choice.Kind is { } kind ? counts[(int)kind] : counts.Sum(), log);

        // What a day is worth compared with: only on days that actually had the chosen activity
        // — counting the rest would mostly measure how much those days were left alone.
        var busy = days.Values.Select(KindTotal)
            .Where(total => total > 0)
            .Order()
            .ToArray();
        // Takes a floored index into the sorted busy totals. With 5 busy days, the 0.25 share
        // picks busy[floor(0.25 * 4)] = busy[1]; with none, every threshold is 0.
        int Quantile(double share) => busy.Length == 0 ? 0 : busy[(int)Math.Floor(share * (busy.Length - 1))];

        var q1 = Quantile(0.25);
        var q2 = Quantile(0.50);
        var q3 = Quantile(0.75);
        var most = busy.Length > 0 ? busy[^1] : 0;

        var earliest = log.Earliest(kinds) is { } earliestAt
            ? DateOnly.FromDateTime(earliestAt.DateTime)
            : (DateOnly?)null;
        var latest = log.Latest(kinds) is { } latestAt
            ? DateOnly.FromDateTime(latestAt.DateTime)
            : (DateOnly?)null;

        int KindTotal(IReadOnlyList<int> row)
        {
            var total = 0;
            foreach (var kind in ActivityKinds.All)
            {
                if (ActivityKinds.Has(kinds, kind))
                    total += row[(int)kind];
            }
            return total;
        }

        int Level(int total)
        {
            if (total == 0)
                return 0;
            // The busiest day always gets the darkest shade, even when the quartiles leave it in a
            // lower band.
            if (total >= most)
                return 4;
            // Every nonzero day is at least level 1, because a zero total has already returned 0.
            return total <= q1 ? 1 : total <= q2 ? 2 : total <= q3 ? 3 : 4;
        }

        // Whole weeks, starting on the culture's own first day, so every column is seven squares
        // and January 1 still lines up under its own weekday row.
        var first = new DateOnly(year, 1, 1);
        var last = new DateOnly(year, 12, 31);
        // Steps back to the culture's first weekday. For Jan 1 on a Wednesday (3) with Monday
        // first (1), (7 + 3 - 1) % 7 = 2, so the grid starts two days earlier; when Jan 1 is
        // itself the first weekday, nothing is added.
        var start = first.AddDays(-(7 + (int)first.DayOfWeek - (int)FirstDayOfWeek) % 7);

        var squares = new List<YearDayViewModel>(7 * 54);
        var months = new List<YearMonthLabel>(12);
        // Keeps going past Dec 31 until the last column holds seven squares, so Days.Count is
        // always a multiple of 7.
        for (var cursor = start; cursor <= last || squares.Count % 7 != 0; cursor = cursor.AddDays(1))
        {
            if (cursor.Year != year)
            {
                // Days of the previous or next year only fill their slot, so the columns line up.
                squares.Add(YearDayViewModel.Padding);
                continue;
            }

            if (cursor.Day == 1)
            {
                months.Add(new YearMonthLabel(
                    CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedMonthName(cursor.Month),
                    squares.Count / 7 * (Cell + Gap)));
            }

            days.TryGetValue(cursor, out var dayCounts);
            var total = dayCounts is null ? 0 : KindTotal(dayCounts);
            // Marks days inside the span the log holds for the chosen kinds, as opposed to days
            // outside it.
            var hasRange = earliest is { } fromDate && latest is { } toDate
                && cursor >= fromDate
                && cursor <= toDate;
            squares.Add(YearDayViewModel.Of(cursor, hasRange, dayCounts, total, Level(total)));
        }

        Days.Clear();
        Days.AddRange(squares);
        Months.Clear();
        Months.AddRange(months);
        // For example, 53 columns give a width of 53 * 17 = 901.
        GridWidth = squares.Count / 7 * (Cell + Gap);

        var recorded = squares.Sum(square => (long)square.Total);
        var busiest = squares.Where(square => square.Total > 0)
            .OrderByDescending(square => square.Total).ThenBy(square => square.Day).FirstOrDefault();
        SummaryText = busiest is not null && busiest.Day is { } busiestDay
            ? string.Create(CultureInfo.CurrentCulture,
                $"{recorded:N0} in {year} · busiest on {busiestDay.ToString("M", CultureInfo.CurrentCulture)}, with {busiest.Total:N0}")
            : string.Create(CultureInfo.CurrentCulture, $"Nothing recorded in {year}");

        RangeText = earliest is { } backedUpFrom && latest is { } backedUpTo
            ? string.Create(CultureInfo.CurrentCulture, $"This backup holds {backedUpFrom:d} to {backedUpTo:d}")
            : string.Empty;

        // The page is only reported empty once reading is complete, not while data is still
        // arriving.
        IsEmpty = log.Count == 0 && log.IsComplete;
        EmptyDetail = IsEmpty
            ? string.Join(Environment.NewLine, log.Sources
                .Where(status => status.Source.App is null && status.Problem is not null)
                .Select(status => status.Title + ": " + status.Problem))
            : string.Empty;
    }

    /// <summary>The instant the given day begins in the activity log's own time zone.</summary>
    private static DateTimeOffset Midnight(DateOnly day, TimeZoneInfo zone)
    {
        var local = day.ToDateTime(TimeOnly.MinValue);
        // When local midnight falls in a daylight-saving gap, the offset from an hour later is
        // used, since that wall-clock time never occurs.
        return new DateTimeOffset(local,
            zone.IsInvalidTime(local) ? zone.GetUtcOffset(local.AddHours(1)) : zone.GetUtcOffset(local));
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // This is set before unsubscribing, so a Refresh that arrives late returns at once.
        _disposed = true;
        _feed.Updated -= OnFeedUpdated;
        _count?.Cancel();
        _count?.Dispose();
        _count = null;
    }
}
