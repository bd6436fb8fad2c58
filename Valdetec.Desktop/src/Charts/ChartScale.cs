namespace Valdetec.Desktop.Charts;

/// <summary>
/// Where the y axis sits and where its graduations fall, worked out once for a whole <see cref="ChartModel"/>.
///
/// Deliberately on its own rather than folded into the drawing: the same scale has to be computed for the plot, for the band the
/// normal range fills, and for the labels laid over it, and those have to agree. Three separate computations is how an axis ends up
/// with its ticks at one number and its band at another.
/// </summary>
public sealed record ChartScale(double Minimum, double Maximum, IReadOnlyList<double> Ticks, double Step)
{
    /// <summary>Multiples of a power of ten a step is rounded up to.</summary>
    private static readonly double[] RoundSteps = [1, 2, 5, 10];

    /// <summary>
    /// The scale the whole of a model fits on: every reading, every band end, and zero when the form is bars.
    ///
    /// Stacked form sums the series per point instead of taking a single series' extreme — a stacked bar's top is the total.
    /// </summary>
    public static ChartScale For(ChartModel model)
    {
        // A null model throws before any reading is read.
        ArgumentNullException.ThrowIfNull(model);

        // Infinite starting bounds mean the first finite reading replaces both; if none is found,
        // highest stays infinite and the check after the loop catches it.
        var lowest = double.PositiveInfinity;
        var highest = double.NegativeInfinity;

        for (var index = 0; index < model.Count; index++)
        {
            // Stacked totals only raise highest, so lowest stays infinite here and the bar branch
            // below treats it as zero. Non-finite values add nothing to a total.
            if (model.Form == ChartForm.StackedBars)
            {
                var total = 0d;
                foreach (var series in model.Series)
                    if (double.IsFinite(series.Values[index])) total += series.Values[index];
                highest = Math.Max(highest, total);
            }
            else
            {
                foreach (var series in model.Series)
                {
                    // Lowest and Highest, where present, are indexed per point like Values and
                    // widen the scale in the same way.
                    Take(series.Values[index], ref lowest, ref highest);
                    if (series.Lowest is not null) Take(series.Lowest[index], ref lowest, ref highest);
                    if (series.Highest is not null) Take(series.Highest[index], ref lowest, ref highest);
                }
            }
        }

        // This check comes before the band is taken, so a band with no finite readings still
        // yields the default 0 to 1 scale.
        if (double.IsInfinity(highest)) return new ChartScale(0, 1, [0, 1], 1);               // nothing finite at all

        if (model.Band is { } band)
        {
            Take(band.Low, ref lowest, ref highest);
            Take(band.High, ref lowest, ref highest);
        }

        // A bar drawn not from zero misstates the relation entirely — the plot drops a bar's baseline to zero and labels that,
        // so the scale must already reach there or a bar's length against a floor it cannot see is what reads as a trend.
        if (model.Form != ChartForm.Line) return Between(Math.Min(0, double.IsInfinity(lowest) ? 0 : lowest), Math.Max(highest, 0));

        return Between(lowest, highest);
    }

    /// <summary>
    /// The scale between two extremes.
    ///
    /// A flat line still gets a band: a zero-height axis has no ticks and the metric becomes unreadable, so a window with one
    /// repeated value is padded to around it rather than collapsed into a line at the centre of nothing.
    /// </summary>
    public static ChartScale Between(double lowest, double highest)
    {
        // A constant 98 pads by 4.9 to 93.1 through 102.9. A constant 0 pads by 0.5 to 0 through
        // 0.5.
        if (highest <= lowest)                                                                 // nothing, a constant series, or a low reading above the high one
        {
            var pad = Math.Max(Math.Abs(lowest) * 0.05, 0.5);
            var floor = lowest >= 0 ? Math.Max(0, lowest - pad) : lowest - pad;   // a count can't sit below zero and label it that
            highest += pad;
            lowest = floor;
        }

        // This aims at about four intervals. For 93.1 to 102.9 the rough step is 2.45, rounded up
        // to 5, so the axis runs 90 to 105 with ticks 90, 95, 100 and 105.
        var step = RoundStep((highest - lowest) / 4);
        var minimum = Math.Floor(lowest / step) * step;
        var maximum = Math.Ceiling(highest / step) * step;

        // Keeps the axis at least one step tall should the rounded ends coincide.
        if (maximum <= minimum) maximum = minimum + step;

        var ticks = new List<double>();

        // The tolerance keeps the maximum as a tick despite floating drift. Rounding each tick to
        // a whole multiple of step removes accumulated error. The count check stops at thirteen
        // ticks.
        for (var index = 0; minimum + index * step <= maximum + step * 1e-9 && ticks.Count <= 12; index++) ticks.Add(Math.Round((minimum + index * step) / step) * step);

        return new ChartScale(minimum, maximum, ticks, step);
    }

    /// <summary>How a value reads on this axis — in the unit the chart was converted to, at the step's precision.</summary>
    /// <remarks>Fixed decimals rather than a rendered number format: a number format can't honour a step that isn't a plain power of ten, and a blood oxygen axis in 0.5 steps needs to.</remarks>
    public string Label(double value)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;

        if (value == 0) return 0.ToString(culture);              // not "0.0" — the axis shows one zero, not one per decimal the step needs

        // One figure for the whole axis, not one per tick: a step that passes through 1000 would otherwise print "0.005K" then "5K", and an axis reading in two units at once is
        // illegible. The furthest end of the axis decides the suffix.
        var reach = Math.Max(Math.Abs(Minimum), Math.Abs(Maximum));

        // The suffix follows the reach, not the value. An axis reaching 12,000 prints every tick
        // in K, while below 10,000 ticks print in full with the group separators the "N" format
        // adds.
        if (reach >= 1_000_000) return (value / 1_000_000).ToString(Decimals(Step / 1_000_000), culture) + "M";
        if (reach >= 10_000)    return (value / 1_000).ToString(Decimals(Step / 1_000), culture) + "K";

        return value.ToString(Decimals(Step), culture);
    }

    /// <summary>Where a tick falls along the plot, from 0 at the minimum to 1 at the maximum.</summary>
    public double Position(double value) => Math.Clamp((value - Minimum) / (Maximum - Minimum), 0, 1);

    /// <summary>
    /// The decimal precision that shows <paramref name="step"/> without padding it past what it needs.
    ///
    /// Up to four places, which a blood oxygen axis needs at 0.5; a 10-step heart rate axis prints whole numbers.
    /// </summary>
    private static string Decimals(double step)
    {
        var places = 0;
        // A step of 0.5 gives N1, 0.25 gives N2 and 10 gives N0. A step needing more than four
        // places is cut at four.
        for (var scaled = step; places < 4 && Math.Abs(scaled - Math.Round(scaled)) > 1e-6; places++, scaled *= 10) { }
        return "N" + places.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The nice step at least as large as <paramref name="rough"/> — 1, 2, 5 or 10 times a power of ten, in whatever unit it was given.
    /// </summary>
    private static double RoundStep(double rough)
    {
        // This also catches NaN, since every comparison with NaN is false.
        if (!(rough > 0) || double.IsInfinity(rough)) return 1;

        // A rough step of 240 gives magnitude 100 and normalised 2.4, so the step becomes 500.
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        var normalised = rough / magnitude;

        foreach (var nice in RoundSteps)
            if (normalised <= nice + 1e-9) return nice * magnitude;

        return 10 * magnitude;
    }

    private static void Take(double value, ref double lowest, ref double highest)
    {
        // NaN and infinities never move either bound.
        if (!double.IsFinite(value)) return;
        lowest = Math.Min(lowest, value);
        highest = Math.Max(highest, value);
    }
}
