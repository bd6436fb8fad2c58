using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Library;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The date narrowing a page shares between its list, its search and its exports: every date,
/// one day, week, month, quarter or year, a range of days, or the last days up to today, in this
/// computer's time zone. The range is
/// half-open: it starts at the first chosen day's midnight and ends before the midnight after the
/// last.
/// </summary>
public sealed partial class DateFilterViewModel : ViewModelBase
{
    private readonly Action? _changed;
    private readonly TimeProvider _clock;

    /// <param name="changed">Called after every change of the chosen dates.</param>
    /// <param name="clock">Today's date and the time zone; the system's by default.</param>
    public DateFilterViewModel(Action? changed = null, TimeProvider? clock = null)
    {
        _changed = changed;
        _clock = clock ?? TimeProvider.System;
        Modes =
        [
            new(DateFilterMode.All, "All dates") { IsSelected = true },
            new(DateFilterMode.Day, "Day"),
            new(DateFilterMode.Week, "Week"),
            new(DateFilterMode.Month, "Month"),
            new(DateFilterMode.Quarter, "Quarter"),
            new(DateFilterMode.Year, "Year"),
            new(DateFilterMode.Range, "Range"),
            new(DateFilterMode.Relative, "Recent days"),
        ];
    }

    /// <summary>The kinds of narrowing to pick from, the current one selected.</summary>
    public IReadOnlyList<DateFilterModeOption> Modes { get; }

    [ObservableProperty]
    public partial DateFilterMode Mode { get; set; }

    /// <summary>The chosen day; in Week, Month, Quarter and Year modes any day of that period.</summary>
    [ObservableProperty]
    public partial DateTime? SelectedDay { get; set; }

    /// <summary>The first day of a range; null leaves it open towards the past.</summary>
    [ObservableProperty]
    public partial DateTime? RangeStart { get; set; }

    /// <summary>The last day of a range, included; null leaves it open towards now.</summary>
    [ObservableProperty]
    public partial DateTime? RangeEnd { get; set; }

    /// <summary>How many days up to today the Relative mode keeps.</summary>
    [ObservableProperty]
    public partial int RelativeDays { get; set; } = 30;

    /// <summary>The first day the page has data for, for the calendar to mark; null when unknown.</summary>
    [ObservableProperty]
    public partial DateTime? DataStart { get; private set; }

    /// <summary>The last day the page has data for; null when unknown.</summary>
    [ObservableProperty]
    public partial DateTime? DataEnd { get; private set; }

    public bool IsAllDates => Mode == DateFilterMode.All;

    /// <summary>A range whose last day is before its first: it describes no date at all.</summary>
    public bool HasInvalidRange => Mode == DateFilterMode.Range && RangeStart is { } start && RangeEnd is { } end && end.Date < start.Date;

    /// <summary>The chosen dates cannot be used as they stand.</summary>
    public bool HasError => HasInvalidRange;

    /// <summary>The dates as the catalog's filter; Mode None when every date passes.</summary>
    public TemporalFilter Filter
    {
        get
        {
            var (from, to) = Bounds();
            return from is null && to is null
                ? new TemporalFilter(TemporalFilterMode.None, default, TemporalZoneMode.Local)
                : new TemporalFilter(TemporalFilterMode.Range, new TemporalRange(from, to), TemporalZoneMode.Local);
        }
    }

    /// <summary>The first instant included; null when open.</summary>
    public DateTimeOffset? QueryFrom => Bounds().From;

    /// <summary>The first instant after the dates, excluded; null when open.</summary>
    public DateTimeOffset? QueryTo => Bounds().To;

    /// <summary>The chosen dates in words: "All dates", "12 May 2024", "May 2024", "From 1 May 2024"…</summary>
    public string Summary => Mode switch
    {
        DateFilterMode.Day when SelectedDay is { } day => Day(day),
        DateFilterMode.Week when SelectedDay is { } day => "Week of " + Day(WeekStart(day)),
        DateFilterMode.Month when SelectedDay is { } day => day.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
        DateFilterMode.Quarter when SelectedDay is { } day => $"Q{(day.Month + 2) / 3} {day.Year}",
        DateFilterMode.Relative => "Last " + SizeFormat.Count(Math.Max(1, RelativeDays), "day"),
        DateFilterMode.Year when SelectedDay is { } day => day.ToString("yyyy", CultureInfo.CurrentCulture),
        DateFilterMode.Range when HasInvalidRange => "No dates: the range ends before it starts",
        DateFilterMode.Range => (RangeStart, RangeEnd) switch
        {
            ({ } start, { } end) when start.Date == end.Date => Day(start),
            ({ } start, { } end) => Day(start) + " – " + Day(end),
            ({ } start, null) => "From " + Day(start),
            (null, { } end) => "Through " + Day(end),
            _ => "All dates",
        },
        _ => "All dates",
    };

    /// <summary>
    /// Whether a moment falls in the chosen dates. Every moment does under All dates; none does
    /// in a reversed range; one with no time only under All dates.
    /// </summary>
    public bool Includes(DateTimeOffset? time)
    {
        if (IsAllDates)
            return true;
        if (HasInvalidRange || time is not { } moment)
            return false;
        var filter = Filter;
        return filter.Mode == TemporalFilterMode.None || filter.Range.Contains(moment);
    }

    /// <summary>Switches the kind of narrowing; a day, month or year starts from the last chosen day, else the newest data, else today.</summary>
    [RelayCommand]
    public void Select(DateFilterMode mode)
    {
        if (mode is DateFilterMode.Day or DateFilterMode.Week or DateFilterMode.Month or DateFilterMode.Quarter or DateFilterMode.Year
            && SelectedDay is null)
            SelectedDay = DataEnd ?? _clock.GetLocalNow().Date;
        Mode = mode;
    }

    /// <summary>Back to every date.</summary>
    [RelayCommand]
    private void Clear() => Mode = DateFilterMode.All;

    /// <summary>The dates the page's data spans, in local days; the chosen dates are left as they are.</summary>
    public void SetDataRange(DateTimeOffset? first, DateTimeOffset? last)
    {
        DataStart = first is { } start ? TimeZoneInfo.ConvertTime(start, _clock.LocalTimeZone).Date : null;
        DataEnd = last is { } end ? TimeZoneInfo.ConvertTime(end, _clock.LocalTimeZone).Date : null;
    }

    partial void OnModeChanged(DateFilterMode value)
    {
        foreach (var option in Modes)
            option.IsSelected = option.Mode == value;
        Changed();
    }

    partial void OnSelectedDayChanged(DateTime? value)
    {
        if (Mode is DateFilterMode.Day or DateFilterMode.Week or DateFilterMode.Month or DateFilterMode.Quarter or DateFilterMode.Year)
            Changed();
    }

    partial void OnRelativeDaysChanged(int value)
    {
        if (Mode == DateFilterMode.Relative)
            Changed();
    }

    partial void OnRangeStartChanged(DateTime? value)
    {
        if (Mode == DateFilterMode.Range)
            Changed();
    }

    partial void OnRangeEndChanged(DateTime? value)
    {
        if (Mode == DateFilterMode.Range)
            Changed();
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(IsAllDates));
        OnPropertyChanged(nameof(HasInvalidRange));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(Filter));
        OnPropertyChanged(nameof(QueryFrom));
        OnPropertyChanged(nameof(QueryTo));
        OnPropertyChanged(nameof(Summary));
        _changed?.Invoke();
    }

    /// <summary>The half-open bounds in local midnights; both null under All dates, a reversed range, or an empty one.</summary>
    private (DateTimeOffset? From, DateTimeOffset? To) Bounds()
    {
        switch (Mode)
        {
            case DateFilterMode.Day when SelectedDay is { } day:
                return (Midnight(day.Date), Midnight(day.Date.AddDays(1)));
            case DateFilterMode.Week when SelectedDay is { } day:
                var week = WeekStart(day);
                return (Midnight(week), Midnight(week.AddDays(7)));
            case DateFilterMode.Month when SelectedDay is { } day:
                var month = new DateTime(day.Year, day.Month, 1);
                return (Midnight(month), Midnight(month.AddMonths(1)));
            case DateFilterMode.Quarter when SelectedDay is { } day:
                var quarter = new DateTime(day.Year, (day.Month - 1) / 3 * 3 + 1, 1);
                return (Midnight(quarter), Midnight(quarter.AddMonths(3)));
            case DateFilterMode.Relative:
                var today = _clock.GetLocalNow().Date;
                return (Midnight(today.AddDays(1 - Math.Max(1, RelativeDays))), Midnight(today.AddDays(1)));
            case DateFilterMode.Year when SelectedDay is { } day:
                var year = new DateTime(day.Year, 1, 1);
                return (Midnight(year), Midnight(year.AddYears(1)));
            case DateFilterMode.Range when !HasInvalidRange:
                return (RangeStart is { } start ? Midnight(start.Date) : null,
                    RangeEnd is { } end ? Midnight(end.Date.AddDays(1)) : null);
            default:
                return (null, null);
        }
    }

    private DateTimeOffset Midnight(DateTime day)
    {
        var local = DateTime.SpecifyKind(day, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, _clock.LocalTimeZone.GetUtcOffset(local));
    }

    /// <summary>The first day of the week holding <paramref name="day"/>, by this computer's culture.</summary>
    private static DateTime WeekStart(DateTime day)
    {
        var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        return day.Date.AddDays(-(((int)day.DayOfWeek - (int)first + 7) % 7));
    }

    private static string Day(DateTime day) => day.ToString("d MMM yyyy", CultureInfo.CurrentCulture);
}
