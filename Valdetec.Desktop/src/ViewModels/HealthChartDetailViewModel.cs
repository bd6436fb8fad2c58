/*
 * Drives the full-page view of one card's chart. The page state is an end date and exactly one
 * selected range option. Redraw turns these into a from–to window, picks a bucket size, asks
 * HealthChartPlotter.Plot for the chart, and then publishes the texts and whether the window can
 * move earlier or later. The constructor and SelectRange start at the chart's last day. Earlier
 * and Later step the end date one range length at a time. The two save commands only call the
 * callbacks passed in.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Charts;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

// The diary's health charts open here, as pages: one chart a time, a date range above it, and the
// two keys the diary already uses, left for an earlier stretch and right for a later one.
public sealed partial class HealthChartDetailViewModel : ViewModelBase
{
    private readonly bool _metric;
    private readonly Func<HealthChartDetailViewModel, Task> _save;
    private readonly Func<HealthChartDetailViewModel, Task>? _saveNumbers;
    /// <summary>
    /// End of the window being shown. It is never set past the chart's last day.
    /// </summary>
    private DateOnly _end;

    [ObservableProperty] private string _headline = string.Empty;
    [ObservableProperty] private string _caption = string.Empty;
    [ObservableProperty] private string _detail = string.Empty;
    [ObservableProperty] private string _dates = string.Empty;
    [ObservableProperty] private ChartModel? _model;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EarlierCommand))] private bool _canGoEarlier;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LaterCommand))] private bool _canGoLater;

    public HealthChartDetailViewModel(
        HealthChartCardViewModel card, bool metric, Func<HealthChartDetailViewModel, Task> save,
        Func<HealthChartDetailViewModel, Task>? saveNumbers = null)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(save);
        Card = card;
        _metric = metric;
        _save = save;
        _saveNumbers = saveNumbers;
        // Days must hold at least one entry, or indexing with ^1 throws. Days[0] is treated as the
        // first day and Days[^1] as the last.
        _end = card.Chart.Days[^1];
        Ranges =
        [
            new HealthChartRangeOption("Week", HealthChartRange.Week),
            new HealthChartRangeOption("Month", HealthChartRange.Month),
            new HealthChartRangeOption("6 months", HealthChartRange.SixMonths),
            new HealthChartRangeOption("Year", HealthChartRange.Year),
            new HealthChartRangeOption("All", HealthChartRange.All)
        ];
        // Selecting exactly one option here matters, because the Range property uses First and
        // throws if no option is selected.
        HealthChartRange start = DefaultRange(card.Chart);
        foreach (HealthChartRangeOption option in Ranges)
        {
            option.IsSelected = option.Range == start;
        }

        Redraw();
    }

    public HealthChartCardViewModel Card { get; }

    public string Title => Card.Title;

    public HealthLook Look => Card.Look;

    // Which Apple Health screen a row came from, when it had one of its own.
    public string Section => Card.Chart.Part ?? HealthChartCatalog.Title(Card.Chart.Group);

    public IReadOnlyList<HealthChartRangeOption> Ranges { get; }

    /// <summary>
    /// Reads the one selected option. SelectRange keeps exactly one option selected at a time.
    /// </summary>
    public HealthChartRange Range => Ranges.First(option => option.IsSelected).Range;

    public DateOnly ShownFrom { get; private set; }

    public DateOnly ShownTo { get; private set; }

    public string Spoken => $"{Title} chart, {Dates}. {Headline} {Caption}. {Detail}. " +
        "Use the left and right arrow keys to read each period.";

    /// <summary>
    /// Picks the narrowest default that still has enough to draw. If 10 or more days fall in the
    /// month ending on the last day, the default is Month. Otherwise the year is tried with the
    /// same test, and if that also fails the default is All. For example, 4 days in the last month
    /// and 40 in the last year gives Year.
    /// </summary>
    internal static HealthChartRange DefaultRange(HealthChart chart)
    {
        int Since(DateOnly from) => chart.Days.Count(day => day >= from);

        DateOnly end = chart.Days[^1];
        if (Since(Start(HealthChartRange.Month, end)) >= 10)
        {
            return HealthChartRange.Month;
        }

        return Since(Start(HealthChartRange.Year, end)) >= 10 ? HealthChartRange.Year : HealthChartRange.All;
    }

    /// <summary>
    /// Gives the inclusive first day of a window that ends on end. Week covers seven days counting
    /// end. An end on the 15th gives a Month start on the 16th of the month before. All returns
    /// end, but Redraw never calls this method for All.
    /// </summary>
    internal static DateOnly Start(HealthChartRange range, DateOnly end) => range switch
    {
        HealthChartRange.Week => end.AddDays(-6),
        HealthChartRange.Month => end.AddMonths(-1).AddDays(1),
        HealthChartRange.SixMonths => end.AddMonths(-6).AddDays(1),
        HealthChartRange.Year => end.AddYears(-1).AddDays(1),
        _ => end
    };

    [RelayCommand]
    private void SelectRange(HealthChartRangeOption? option)
    {
        if (option is null || option.IsSelected)
        {
            return;
        }

        foreach (HealthChartRangeOption other in Ranges)
        {
            other.IsSelected = ReferenceEquals(other, option);
        }

        // A new range always starts again from the latest data, not from the stretch the user had
        // paged to.
        _end = Card.Chart.Days[^1];
        // Range is a computed property, so it has no generated notification and must be raised
        // here.
        OnPropertyChanged(nameof(Range));
        Redraw();
    }

    [RelayCommand(CanExecute = nameof(CanGoEarlier))]
    private void Earlier()
    {
        // The new end is the day before the current window's first day, so the windows meet
        // without overlapping. For a Week ending on the 20th, the window starts on the 14th and
        // the new end is the 13th.
        _end = Start(Range, _end).AddDays(-1);
        Redraw();
    }

    [RelayCommand(CanExecute = nameof(CanGoLater))]
    private void Later()
    {
        // Steps forward by one range length. Year and anything else fall to one year, though All
        // never gets here because CanGoLater is false for it.
        DateOnly next = Range switch
        {
            HealthChartRange.Week => _end.AddDays(7),
            HealthChartRange.Month => _end.AddMonths(1),
            HealthChartRange.SixMonths => _end.AddMonths(6),
            _ => _end.AddYears(1)
        };
        // The end is clamped so a step never passes the last recorded day.
        _end = next > Card.Chart.Days[^1] ? Card.Chart.Days[^1] : next;
        Redraw();
    }

    [RelayCommand]
    private Task SaveAsync() => _save(this);

    [RelayCommand]
    private Task SaveNumbersAsync() => _saveNumbers?.Invoke(this) ?? Task.CompletedTask;

    private void Redraw()
    {
        HealthChart chart = Card.Chart;
        DateOnly first = chart.Days[0];
        DateOnly last = chart.Days[^1];
        bool whole = Range == HealthChartRange.All;
        DateOnly from = whole ? first : Start(Range, _end);
        DateOnly to = whole ? last : _end;
        // Bucket size follows the range: days for Week and Month, weeks for six months, months for
        // a year. For All, the plotter chooses from the span of the dates.
        ChartPeriod period = Range switch
        {
            HealthChartRange.Week or HealthChartRange.Month => ChartPeriod.Day,
            HealthChartRange.SixMonths => ChartPeriod.Week,
            HealthChartRange.Year => ChartPeriod.Month,
            _ => HealthChartPlotter.PeriodFor(from, to)
        };

        HealthChartPlot plot = HealthChartPlotter.Plot(chart, from, to, period, _metric);
        Model = plot.Model;
        Headline = plot.Headline;
        // Makes the caption's first letter upper case. An empty caption stays empty, which avoids
        // indexing into an empty string.
        Caption = plot.Caption.Length == 0 ? string.Empty : char.ToUpper(plot.Caption[0], CultureInfo.CurrentCulture) + plot.Caption[1..];
        Detail = plot.HasData ? plot.Detail : "No readings in these dates.";
        Dates = HealthChartPlotter.Dates(from, to);
        ShownFrom = from;
        ShownTo = to;
        // All never pages. Earlier is enabled only while the window starts after the first day,
        // and Later only while it ends before the last day. Setting these properties refreshes the
        // commands' CanExecute.
        CanGoEarlier = !whole && from > first;
        CanGoLater = !whole && to < last;
        // Spoken is built from several properties, so it is raised once here after all of them are
        // set.
        OnPropertyChanged(nameof(Spoken));
    }
}
