using FluentIcons.Common;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Charts;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests.Jobs;

/// <summary>The Health page on a backup whose Health store is absent, a chart range without readings, and a calendar event that repeats.</summary>
public sealed class HealthAndCalendarTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-health-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public Task The_health_page_without_a_health_store_shows_no_charts_and_no_days() => UiThread.Run(async () =>
    {
        var session = await JobSession.OpenAsync(_root);
        var page = HealthPage.Create(session, new SessionNavItemViewModel(HealthPage.Title, Symbol.Heart), null!);

        await page.EnsureLoadedAsync();

        // ShowsCharts stays true with no Health store. The empty state shows through HasCharts and
        // the table.
        Assert.True(page.ShowsCharts);
        Assert.False(page.Charts.HasCharts);
        Assert.Empty(page.Table.Rows);
    });

    [Fact]
    public Task A_weekly_event_repeats_across_a_month_boundary() => UiThread.Run(() =>
    {
        var start = new DateTimeOffset(2026, 1, 20, 10, 0, 0, TimeSpan.Zero);
        var standUp = new CalendarEvent(1, start, start.AddMinutes(15), "Team stand-up", "Work", false,
            Rule: new CalendarRecurrence(CalendarFrequency.Weekly));

        // The series starts on 20 Jan, before the window. Weekly steps fall on 27 Jan, 3 Feb and
        // 10 Feb, and the next one, 17 Feb, is past the 15 Feb end.
        var shown = CalendarOccurrences.Expand([standUp], new(2026, 1, 25, 0, 0, 0, TimeSpan.Zero), new(2026, 2, 15, 0, 0, 0, TimeSpan.Zero));

        Assert.Equal([new DateTime(2026, 1, 27), new DateTime(2026, 2, 3), new DateTime(2026, 2, 10)],
            shown.Select(occurrence => occurrence.Start.UtcDateTime.Date));
    });

    [Fact]
    public Task A_chart_range_without_readings_says_so() => UiThread.Run(() =>
    {
        DateOnly[] days = [new(2026, 1, 1), new(2026, 1, 2), new(2026, 1, 3)];
        var chart = new HealthChart(HealthChart.IdOf(HealthDataTypes.StepCount), "Steps", HealthChartGroup.Activity, HealthChartKind.Bars,
            HealthDataTypes.Find(HealthDataTypes.StepCount), "steps", days, [new HealthChartSeries("Steps", [1200, 5400, 8000])]);

        // Only 1 to 3 January have readings, so Days is 3, not the seven days asked for. The March
        // range has no readings at all.
        var inRange = HealthChartPlotter.Plot(chart, new(2026, 1, 1), new(2026, 1, 7), ChartPeriod.Day, metric: true);
        var empty = HealthChartPlotter.Plot(chart, new(2026, 3, 1), new(2026, 3, 7), ChartPeriod.Day, metric: true);

        Assert.Equal(3, inRange.Days);
        Assert.False(empty.HasData);
    });
}
