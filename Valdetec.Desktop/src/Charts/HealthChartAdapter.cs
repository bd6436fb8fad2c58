using Valdetec.Core.Categories;

namespace Valdetec.Desktop.Charts;

/// <summary>
/// Valid measuring-unit values for one chart metric, with the conversion that takes a stored value to the unit it is shown in.
///
/// Most metrics are stored once and converted at the display edge — heart rate stays count/min, steps stay steps — so the unit an
/// axis is labelled in has to travel with the chart rather than being inferred from the value.
/// </summary>
public sealed record HealthChartUnit(string Label, double Factor = 1, double Offset = 0)
{
    /// <summary>A value in the unit the chart plots.</summary>
    public double Convert(double stored) => stored * Factor + Offset;

    /// <summary>The unit a chart's metric is measured in for the given locale.</summary>
    public static HealthChartUnit For(HealthChart chart, bool metric)
    {
        // A null chart throws before its type or unit is read.
        ArgumentNullException.ThrowIfNull(chart);

        var type = chart.Type;

        // No stored type: the chart's own unit string is what the axis is labelled in, and there is nothing to convert.
        if (type is null) return new HealthChartUnit(chart.Unit ?? string.Empty);

        // The stored type picks the native unit, factor and offset for the metric or imperial
        // choice. Every arm below keeps that conversion, and only the label changes, apart from
        // the percentage.
        var native = type.UnitFor(metric);

        // The "%" arm scales factor and offset by 100, so a stored 0.97 with factor 1 and offset 0
        // plots as 97. Counts other than codes 7 and 12 get an empty label. Every per-minute rate
        // other than code 61 reads "bpm". An unmatched unit string becomes the label as it stands.
        return native.Unit switch
        {
            // A fraction displayed as a percentage
            "%" => new HealthChartUnit("%", native.Factor * 100, native.Offset * 100),

            // A count with a noun of its own
            //
            // Steps and flights are the counts with one; an axis reading in
            // bare "count" leaves which one a card plots to the reader instead of to the card.
            "count" => new HealthChartUnit(type.Code is 7 ? "steps" : type.Code is 12 ? "flights" : string.Empty,
                                           native.Factor, native.Offset),

            // A  per-minute rate
            //
            // Heart rate and respiratory rate are both counts per minute and both would otherwise be
            // labelled "bpm" — which reads as one of the two, and the two are read as two different
            // things, so one of them is always wrong.
            "count/min" => new HealthChartUnit(type.Code is 61 ? "breaths/min" : "bpm", native.Factor, native.Offset),

            // A sound level, in decibels
            "dBASPL" => new HealthChartUnit("dB", native.Factor, native.Offset),

            "degC" => new HealthChartUnit("°C", native.Factor, native.Offset),
            "degF" => new HealthChartUnit("°F", native.Factor, native.Offset),

            // An effort score is dimensionless
            //
            // An axis reading "appleEffortScore" betrays its source and says nothing else, so the number is shown without a unit.
            "appleEffortScore" => new HealthChartUnit(string.Empty, native.Factor, native.Offset),

            // Else: whatever unit the stored value carries, unconverted
            _ => new HealthChartUnit(native.Unit, native.Factor, native.Offset)
        };
    }
}

/// <summary>
/// One health chart, ready to hand to the control: the drawing and the words around it.
/// </summary>
/// <remarks>
/// Everything a <see cref="HealthChart"/> says, translated — the card reads the caption and the summary line and owns no branch on the
/// metric type, so a cumulative metric and a cardiac one show the same figure the same way.
///
/// A record rather than three properties assigned in turn: the figure and the caption are one question answered twice, and set
/// separately they either drift (a summary worded differently from the value above it) or one is left stale.
/// </remarks>
public sealed record HealthChartPlot(ChartModel Model, string Headline, string Caption, string Detail, int Days)
{
    /// <summary>Whether there is anything in the window — the card draws nothing otherwise, rather than an empty axis.</summary>
    public bool HasData => Days > 0;
}

/// <summary>
/// A metric's most recent reading, worded — the figure its card alone is missing.
///
/// The answer is the last day that has one, not the day the window ends.
/// </summary>
public sealed record HealthChartLatest(string Value, string Unit, string Note, DateOnly Day);
