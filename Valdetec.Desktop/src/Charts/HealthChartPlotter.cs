using System.Globalization;
using Valdetec.Core.Categories;

namespace Valdetec.Desktop.Charts;

/// <summary>
/// Turns a day-by-day <see cref="HealthChart"/> into the view's <see
/// cref="ChartModel"/>, for whatever stretch of time is on screen.
/// <para/>
/// Consecutive days are folded into days, weeks, months or years: a sum where a
/// value is a sum, an average of the days' values where it is not, a line chart's
/// days weighted by the readings behind each of them.
/// </summary>
public static class HealthChartPlotter
{
    /// <summary>
    /// The most periods one chart draws. Past that every bar narrows towards nothing,
    /// so the period widens until the span fits.
    /// </summary>
    private const int MostPeriods = 92;

    private const int DaysPerWeeklyPeriod = 7;
    private const int DaysPerMonthlyPeriod = 30;

    /// <summary>
    /// The period a chart over these dates is drawn in: the finest of days, weeks,
    /// months and years that keeps it under <see cref="MostPeriods"/> bars. Picked by
    /// the number of days between them rather than by the calendar.
    /// </summary>
    public static ChartPeriod PeriodFor(DateOnly from, DateOnly to)
    {
        // Both ends count, so a single day gives 1. With 92 the most bars, up to 92 days is daily,
        // up to 644 (7 × 92) weekly, up to 2,760 (30 × 92) monthly, and anything longer yearly. A
        // reversed range gives zero or less and falls to daily.
        var days = to.DayNumber - from.DayNumber + 1;
        return days <= MostPeriods ? ChartPeriod.Day
             : days <= DaysPerWeeklyPeriod * MostPeriods ? ChartPeriod.Week
             : days <= DaysPerMonthlyPeriod * MostPeriods ? ChartPeriod.Month
             : ChartPeriod.Year;
    }

    /// <summary>
    /// The first day of every period the range touches, the first of them the period
    /// the range starts in — whole, so its bar is folded from a day or so short.
    /// </summary>
    public static IReadOnlyList<DateOnly> Starts(
        DateOnly from, DateOnly to, ChartPeriod period, DayOfWeek firstDayOfWeek)
    {
        var starts = new List<DateOnly>();
        if (to < from) return starts;

        // The first start is pulled back to its period boundary, so the first bar can begin before
        // from. The loop runs while a start is still on or before to, so the period holding to
        // always gets a bar. Starts after the first stay on the 1st of a month or year, so
        // AddMonths and AddYears never clamp a day.
        for (var start = StartOf(from, period, firstDayOfWeek); start <= to; start = period switch
        {
            ChartPeriod.Day => start.AddDays(1),
            ChartPeriod.Week => start.AddDays(DaysPerWeeklyPeriod),
            ChartPeriod.Month => start.AddMonths(1),
            _ => start.AddYears(1),
        })
        {
            starts.Add(start);
        }

        return starts;
    }

    /// <summary>
    /// <paramref name="chart"/> restricted to <paramref name="from"/>–<paramref name="to"/>
    /// and folded into bars of <paramref name="period"/>, ready to draw.
    /// </summary>
    public static HealthChartPlot Plot(
        HealthChart chart, DateOnly from, DateOnly to, ChartPeriod period, bool metric)
    {
        ArgumentNullException.ThrowIfNull(chart);

        var culture = CultureInfo.CurrentCulture;
        var unit = HealthChartUnit.For(chart, metric);
        var starts = Starts(from, to, period, culture.DateTimeFormat.FirstDayOfWeek);
        var origin = starts.Count > 0 ? starts[0] : from;
        var describe = Describer(chart, unit);

        var days = chart.Days;
        var first = LowerBound(days, from);
        // The days are assumed sorted ascending for the binary search, and [first, end) is
        // half-open. Math.Max keeps count at zero, not negative, when to is before from.
        var end = Math.Max(first, LowerBound(days, to.AddDays(1)));
        var count = end - first;
        var line = chart.Kind == HealthChartKind.Line;

        var series = new List<ChartSeries>(chart.Series.Count);
        for (var index = 0; index < chart.Series.Count; index++)
        {
            var part = chart.Series[index];
            var sums = new double[starts.Count];
            var weights = new double[starts.Count];
            // Seeded at ±infinity so the first day's figure always replaces them. Only line charts
            // carry a spread.
            var lowest = line ? Filled(starts.Count, double.PositiveInfinity) : null;
            var highest = line ? Filled(starts.Count, double.NegativeInfinity) : null;
            for (var day = first; day < end; day++)
            {
                var value = part.Values[day];
                // NaN or infinite days add to neither sum nor weight, so they never pull an
                // average down.
                if (!double.IsFinite(value)) continue;

                var slot = SlotOf(days[day], origin, period);
                // A day weighs by the readings behind it rather than being a vote each.
                var weight = line ? Math.Max(1L, part.Readings?[day] ?? 1L) : 1L;
                sums[slot] += value * weight;
                weights[slot] += weight;
                if (lowest is not null && highest is not null)
                {
                    lowest[slot] = Math.Min(lowest[slot], part.Lowest?[day] ?? value);
                    highest[slot] = Math.Max(highest[slot], part.Highest?[day] ?? value);
                }
            }

            var values = new double[starts.Count];
            for (var slot = 0; slot < values.Length; slot++)
            {
                // A bar with no finite day is NaN, drawn as a gap. A timeline bar is the period's
                // total. Every other kind is the weighted mean, so seven days of 10,000 make a
                // weekly bar of 10,000.
                values[slot] = weights[slot] == 0
                    ? double.NaN
                    : unit.Convert(chart.Kind == HealthChartKind.Timeline
                        ? sums[slot] : sums[slot] / weights[slot]);

                if (lowest is not null && highest is not null)
                {
                    // Bars that got no day would still hold ±infinity here, so they become NaN
                    // along with their value.
                    lowest[slot] = weights[slot] == 0 ? double.NaN : unit.Convert(lowest[slot]);
                    highest[slot] = weights[slot] == 0 ? double.NaN : unit.Convert(highest[slot]);
                }
            }

            series.Add(new ChartSeries(
                part.Name, ColorOf(chart, index), values, lowest, highest,
                InTotal: chart.Kind != HealthChartKind.Stacked || index < chart.Series.Count - 1));
        }

        var daily = period == ChartPeriod.Day;
        var model =
            new ChartModel(
                chart.Name,
                unit.Label,
                chart.Kind switch
                {
                    HealthChartKind.Line => ChartForm.Line,
                    HealthChartKind.Stacked => ChartForm.StackedBars,
                    _ => ChartForm.Bars,
                },
                period,
                starts,
                series,
                describe,
                chart.Kind switch
                {
                    HealthChartKind.Bars => daily ? null : "a day, on average",
                    HealthChartKind.Line => "average",
                    _ => null,
                },
                chart.Kind == HealthChartKind.Stacked
                    ? daily ? "Asleep" : "Asleep a night, on average" : null)
            {
                Band = chart.Normal is (var low, var high)
                    ? (unit.Convert(low), unit.Convert(high)) : null,
                BandName = chart.NormalVaries ? "latest normal range" : "normal range",
            };

        var (zone, qualifier, extra) = Summary(chart, unit, describe, first, end);
        if (model.BandText is { } band && count > 0)
        {
            // Capitalises the first letter of BandName, so "normal range" reads as "Normal range".
            // It is only shown when the span holds days.
            extra = $"{char.ToUpperInvariant(model.BandName[0])}{model.BandName[1..]} {band} · {extra}";
        }

        // The dates are the first and last days on file inside the span, not from and to as asked.
        var range = count == 0
            ? string.Empty
            : string.Create(culture,
                $"{extra}{Counted(count, chart.Kind == HealthChartKind.Stacked ? "night" : "day")} · {Dates(chart.Days[first], chart.Days[end - 1])}");

        return new HealthChartPlot(model, zone, qualifier, range, count);
    }

    /// <summary>
    /// The value of the most recent day on file, with the unit word it is read in and
    /// a word on what that value is.
    /// </summary>
    public static HealthChartLatest Latest(HealthChart chart, bool metric)
    {
        ArgumentNullException.ThrowIfNull(chart);

        // At least one day on file is expected. last is the index of the newest day.
        var last = chart.Days.Count - 1;
        var unit = HealthChartUnit.For(chart, metric);
        var (zone, unitWord) = Parts(chart, unit, unit.Convert(DayValue(chart, last)));
        var qualifier = chart.Kind switch
        {
            HealthChartKind.Stacked => "asleep that night",
            HealthChartKind.Line when (chart.Series[0].Readings?[last] ?? 1L) > 1L => "average that day",
            HealthChartKind.Line => "latest",
            _ => "that day",
        };
        return new HealthChartLatest(zone, unitWord, qualifier, chart.Days[last]);
    }

    /// <summary>
    /// The values of the chart's last <paramref name="count"/> days, oldest first, in
    /// the unit the chart is drawn in.
    /// </summary>
    public static IReadOnlyList<double> Recent(HealthChart chart, bool metric, int count)
    {
        ArgumentNullException.ThrowIfNull(chart);

        var unit = HealthChartUnit.For(chart, metric);
        // A count at or above the days on file returns every day. A count of zero returns an empty
        // list.
        var start = Math.Max(0, chart.Days.Count - count);
        var values = new double[chart.Days.Count - start];
        for (var index = start; index < chart.Days.Count; index++)
        {
            values[index - start] = unit.Convert(DayValue(chart, index));
        }
        return values;
    }

    /// <summary>
    /// The headline value of day <paramref name="index"/>: the chart as the listings
    /// count it, the stacked parts summed.
    /// </summary>
    private static double DayValue(HealthChart chart, int index)
    {
        if (chart.Kind != HealthChartKind.Stacked)
            return chart.Series[0].Values[index];

        var total = 0.0;
        // The last series of a stacked chart is left out of the night's total, as in Summary. It
        // is also the one series given InTotal false.
        for (var part = 0; part < chart.Series.Count - 1; part++)
        {
            total += chart.Series[part].Values[index];
        }
        return total;
    }

    /// <summary>
    /// Splits a value into the figure shown and the unit word that follows it: a time
    /// is hours and minutes, a count of records a whole number.
    /// </summary>
    private static (string Zone, string Unit) Parts(
        HealthChart chart, HealthChartUnit unit, double value) =>
        chart.Id is "sleep" or "time-in-bed"
            ? (Duration(value), string.Empty)
            : chart.Kind == HealthChartKind.Timeline && chart.Type is null && chart.Unit == "records"
            ? (Number(Math.Round(value)), Math.Round(value) == 1 ? "record" : "records")
            : (Number(value), unit.Label);

    /// <summary>
    /// The plot as the rows of a table: one for the columns, then one for each bar the
    /// chart draws, each bar's values beside the dates it covers. The header reads the
    /// unit the chart is drawn in; a series with a spread gives its average, its lowest
    /// and its highest, in that order.
    /// </summary>
    public static (IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<string>> Rows) Table(
        ChartModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Without a unit the column keeps its bare name rather than getting an empty "()".
        var unit = model.Unit.Length == 0 ? string.Empty : " (" + model.Unit + ")";
        var header = new List<string> { "From", "To" };
        foreach (var series in model.Series)
        {
            if (series.Lowest is not null && series.Highest is not null)
            {
                header.Add("Average" + unit);
                header.Add("Lowest" + unit);
                header.Add("Highest" + unit);
            }
            else
            {
                header.Add(series.Name + unit);
            }
        }

        var rows = new List<IReadOnlyList<string>>(model.Count);
        for (var index = 0; index < model.Count; index++)
        {
            var row = new List<string>(header.Count)
            {
                model.Starts[index].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                model.EndOf(index).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            };
            foreach (var series in model.Series)
            {
                // The cells follow the header's order: the value (an average where there is a
                // spread), then lowest, then highest. NaN cells stay empty.
                row.Add(Cell(series.Values[index]));
                if (series.Lowest is not null && series.Highest is not null)
                {
                    row.Add(Cell(series.Lowest[index]));
                    row.Add(Cell(series.Highest[index]));
                }
            }
            rows.Add(row);
        }

        return (header, rows);
    }

    public static string Name(ChartPeriod period) => period switch
    {
        ChartPeriod.Day => "by day",
        ChartPeriod.Week => "by week",
        ChartPeriod.Month => "by month",
        _ => "by year",
    };

    /// <summary>A reading with as many decimals as it needs and no noise beyond, in the place's own separators.</summary>
    public static string Number(double value)
    {
        // 1234.5 shows as "1,235", 12.34 as "12.3", 1.234 as "1.23" and 0.1234 as "0.123", with
        // the current culture's separators.
        var decimals = Math.Abs(value) switch
        {
            >= 100 => "#,0",
            >= 10 => "#,0.#",
            >= 1 => "#,0.##",
            _ => "0.###",
        };
        return value.ToString(decimals, CultureInfo.CurrentCulture);
    }

    private static (string Zone, string Qualifier, string Extra) Summary(
        HealthChart chart, HealthChartUnit unit, Func<double, string> describe, int first, int end)
    {
        // An empty span has nothing to average, and dividing by zero days is avoided.
        if (end <= first) return ("—", "Nothing in these dates", string.Empty);

        var oneDay = end - first == 1;
        switch (chart.Kind)
        {
            case HealthChartKind.Line:
                {
                    // The average of the readings, each day weighted by the readings
                    // behind it, and the range of the figures it averages.
                    var part = chart.Series[0];
                    var total = 0.0;
                    var readings = 0.0;
                    var lowest = double.PositiveInfinity;
                    var highest = double.NegativeInfinity;
                    for (var day = first; day < end; day++)
                    {
                        var weight = Math.Max(1L, part.Readings?[day] ?? 1L);
                        total += part.Values[day] * weight;
                        readings += weight;
                        // A day without a range of its own counts its value as both ends.
                        lowest = Math.Min(lowest, part.Lowest?[day] ?? part.Values[day]);
                        highest = Math.Max(highest, part.Highest?[day] ?? part.Values[day]);
                    }

                    // When every figure is the same there is no spread to report, and this part is
                    // left out.
                    var range = lowest < highest
                        ? $"From {describe(unit.Convert(lowest))} to {describe(unit.Convert(highest))} · "
                        : string.Empty;
                    return (describe(unit.Convert(total / readings)), oneDay ? "that day" : "on average", range);
                }
            case HealthChartKind.Stacked:
                {
                    // The average night's total: the height of an average bar.
                    var parts = 0.0;
                    for (var day = first; day < end; day++)
                    for (var index = 0; index < chart.Series.Count - 1; index++)
                    {
                        parts += chart.Series[index].Values[day];
                    }
                    return (describe(unit.Convert(parts / (end - first))), oneDay ? "asleep that night" : "asleep a night, on average", string.Empty);
                }
            case HealthChartKind.Timeline:
                {
                    // The total over the span, not the biggest bar's height.
                    var total = 0.0;
                    for (var day = first; day < end; day++)
                    {
                        total += chart.Series[0].Values[day];
                    }
                    return (describe(unit.Convert(total)), "in these dates", string.Empty);
                }
            default: // Bars
                {
                    var values = chart.Series[0].Values;
                    var sum = 0.0;
                    var best = first;
                    for (var day = first; day < end; day++)
                    {
                        sum += values[day];
                        // Strict comparison keeps the earliest of equal highs.
                        if (values[day] > values[best]) best = day;
                    }

                    return (describe(unit.Convert(sum / (end - first))),
                            oneDay ? "that day" : "a day, on average",
                            oneDay ? string.Empty : $"Most {describe(unit.Convert(values[best]))} on {chart.Days[best]:d} · ");
                }
        }
    }

    /// <summary>How a figure of the chart's unit is said: a duration is hours and minutes.</summary>
    private static Func<double, string> Describer(HealthChart chart, HealthChartUnit unit)
    {
        if (chart.Id is "sleep" or "time-in-bed")
            return Duration;

        // An entry's count is what it is; "1.50 records" is not a thing.
        if (chart.Kind == HealthChartKind.Timeline && chart.Type is null && chart.Unit == "records")
            return value => Math.Round(value) == 1 ? "1 record" : Number(Math.Round(value)) + " records";

        return unit.Label switch
        {
            "" => Number,
            "%" => value => Number(value) + "%",
            _ => value => Number(value) + " " + unit.Label,
        };
    }

    /// <summary>Hours as hours and minutes.</summary>
    private static string Duration(double hours)
    {
        // Rounded to whole minutes first, so 0.995 h is 60 min and shows as "1 h 00 min". 7.5 h
        // shows as "7 h 30 min".
        var minutes = (int)Math.Round(hours * 60);
        return minutes >= 60
            ? string.Create(CultureInfo.CurrentCulture, $"{minutes / 60} h {minutes % 60:00} min")
            : string.Create(CultureInfo.CurrentCulture, $"{minutes} min");
    }

    /// <summary>The palette slot of a series: the parts of a stacked chart each take their own.</summary>
    private static int ColorOf(HealthChart chart, int part) => chart.Kind switch
    {
        HealthChartKind.Stacked => part switch
        {
            0 => 1,
            1 => 2,
            2 => 3,
            3 => 0,
            _ => 4,
        },
        _ => 0,
    };

    // Weeks begin where the place's calendar says.
    private static DateOnly StartOf(DateOnly day, ChartPeriod period, DayOfWeek firstDayOfWeek) => period switch
    {
        ChartPeriod.Day => day,
        ChartPeriod.Week => day.AddDays(-((7 + (day.DayOfWeek - firstDayOfWeek)) % 7)),
        ChartPeriod.Month => new DateOnly(day.Year, day.Month, 1),
        _ => new DateOnly(day.Year, 1, 1),
    };

    /// <summary>
    /// Counts whole periods from origin, which StartOf set on a period boundary. Plot only reads
    /// days on or after from, and from is never before origin, so the slot is never negative.
    /// Months: origin November 2023 and day February 2024 give 12 + 2 − 11 = 3.
    /// </summary>
    private static int SlotOf(DateOnly day, DateOnly origin, ChartPeriod period) => period switch
    {
        ChartPeriod.Day => day.DayNumber - origin.DayNumber,
        ChartPeriod.Week => (day.DayNumber - origin.DayNumber) / DaysPerWeeklyPeriod,
        ChartPeriod.Month => (day.Year - origin.Year) * 12 + day.Month - origin.Month,
        _ => day.Year - origin.Year,
    };

    /// <summary>The first index whose day is on or after <paramref name="day"/>.</summary>
    private static int LowerBound(IReadOnlyList<DateOnly> days, DateOnly day)
    {
        var low = 0;
        var high = days.Count;
        while (low < high)
        {
            // The unsigned shift keeps the midpoint right even if low + high passes int.MaxValue.
            var middle = (low + high) >>> 1;
            if (days[middle] < day) low = middle + 1;
            else high = middle;
        }
        return low;
    }

    private static double[] Filled(int count, double value)
    {
        var values = new double[count];
        Array.Fill(values, value);
        return values;
    }

    private static string Counted(int count, string noun) =>
        string.Create(CultureInfo.CurrentCulture, $"{count:N0} {noun}{(count == 1 ? string.Empty : "s")}");

    // Over a single day the one date is all there is to say; shown as a range it reads
    // as two days.
    internal static string Dates(DateOnly first, DateOnly last) => first == last
        ? first.ToString("d", CultureInfo.CurrentCulture)
        : string.Create(CultureInfo.CurrentCulture, $"{first:d} – {last:d}");

    /// <summary>
    /// A figure with four decimals at most and no grouping, so the text reads back as
    /// the same number it went in as.
    /// </summary>
    private static string Cell(double value) => double.IsFinite(value)
        ? Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture)
        : string.Empty;
}
