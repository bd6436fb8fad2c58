/*
 * Renders a ChartModel into an Avalonia DrawingContext as bars, stacked bars or lines, and returns
 * the ChartLayout that fixed the plot rectangle and per-period slot width. Draw measures the tick
 * labels to size the value axis and sets the plot area. It then paints in a fixed order, each
 * layer over the last: legend, grid, band, hover column, the form's marks, period labels and the
 * hover readout panel. The same readout lines are available to callers through Readout. IsRegular
 * and LineRuns decide where a line breaks, and the line and band drawing share that choice.
 * PeriodLabels thins date labels by trying strides until the widest label fits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace Valdetec.Desktop.Charts;

// Draws a ChartModel with the Avalonia drawing API.
//   * rounded bar corners use DrawRectangle with a radius;
//   * one-sided rounding is not expressible that way, so the top is a rounded rect over a square body;
//   * 1 px lines are anchored to half pixels to stay crisp;
//   * numeric text uses tnum so digits keep one advance width while scrubbing.
public static class ChartRenderer
{
    /// <summary>
    /// BarLimit is also the smallest plot width or height that gets drawn. ReadoutTextSize is also
    /// the slot width at which BarSpan switches rules.
    /// </summary>
    const double AxisTextSize = 11, ReadoutTextSize = 12, LegendHeight = 22, AxisBand = 20;
    const double BarLimit = 24, BarGap = 2;
    /// <summary>
    /// RingedDotGap is also reused as label padding in PeriodLabels and LabelSpan, and as the
    /// swatch indent in the readout panel.
    /// </summary>
    const double RingedDotGap = 14, SmallDotSpacing = 7;

    // On a regular series, this many missing readings in a row break the line.
    const int GapThatBreaks = 3;

    /// <summary>
    /// Shared by every numeric FormattedText built in Text, so digits keep one advance width.
    /// </summary>
    static readonly FontFeatureCollection Tabular = new() { FontFeature.Parse("tnum") };
    /// <summary>
    /// Label strides tried smallest first, in months for monthly charts and in years for yearly
    /// ones; month strides of 12 and above label January only, every keep/12 years.
    /// </summary>
    static readonly int[] MonthSteps = { 1, 2, 3, 6, 12, 24, 60, 120 };
    static readonly int[] YearSteps = { 1, 2, 5, 10, 20, 50 };

    /// <summary>
    /// hover is a period index. Of cursor only the Y is used, to place the readout vertically. The
    /// layout is returned even when nothing is drawn.
    /// </summary>
    public static ChartLayout Draw(DrawingContext context, Rect bounds, ChartModel model, ChartPalette palette, int? hover = null, Point? cursor = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(palette);

        var scale = ChartScale.For(model);
        var labels = scale.Ticks.Select(tick => Text(scale.Label(tick), palette, AxisTextSize, palette.TextSecondary)).ToArray();
        // Axis width is the widest tick label rounded up plus an 8 px gap; labels are later drawn
        // right-aligned at plot.X - 8.
        var axis = Math.Ceiling(labels.Max(label => label.Width)) + 8;
        // A legend row is reserved only when there is more than one series, plus 8 px of top
        // padding in every case.
        var top = bounds.Y + (model.Series.Count > 1 ? LegendHeight : 0) + 8;
        // 10 px is kept free on the right and AxisBand below for period labels; both sizes clamp
        // at zero.
        var plot = new Rect(bounds.X + axis, top, Math.Max(0, bounds.Width - axis - 10), Math.Max(0, bounds.Bottom - AxisBand - top));
        var layout = new ChartLayout(plot, model.Count);
        // A plot under 24 px in either direction, or a model with no periods, gets nothing drawn,
        // not even the grid.
        if (plot.Width < BarLimit || plot.Height < BarLimit || model.Count is 0)
            return layout;

        if (model.Series.Count > 1)
            DrawLegend(context, new Point(plot.X, bounds.Y), plot.Right, model, palette);

        var grid = new Pen(palette.Grid);
        var baseline = new Pen(palette.Axis);
        for (var i = 0; i < scale.Ticks.Count; i++)
        {
            // Rounding then adding 0.5 centres the 1 px line on a pixel row: with bottom 300,
            // height 200 and position 0.25 the line sits at 250.5.
            var y = Math.Round(plot.Bottom - scale.Position(scale.Ticks[i]) * plot.Height) + 0.5;
            // Line charts give the axis pen to the lowest tick, whatever its value; bar charts
            // give it to the tick whose value is exactly zero.
            var zero = model.Form == ChartForm.Line ? i is 0 : scale.Ticks[i] is 0;
            context.DrawLine(zero ? baseline : grid, new Point(plot.X, y), new Point(plot.Right, y));
            var label = labels[i];
            context.DrawText(label, new Point(plot.X - 8 - label.Width, y - label.Height / 2));
        }

        if (model.Band is { } band)
        {
            // Item2 is taken as the band's upper value and Item1 as its lower; screen Y grows
            // downward, so high is the smaller coordinate.
            var high = plot.Bottom - scale.Position(band.Item2) * plot.Height;
            var lower = plot.Bottom - scale.Position(band.Item1) * plot.Height;
            // The opacity applies only inside this block and is popped when the using scope ends.
            using var _ = context.PushOpacity(0.45);
            // The height is at least 1 px, so a band whose ends coincide still shows as a line.
            context.FillRectangle(palette.Grid, new Rect(plot.X, high, plot.Width, Math.Max(1, lower - high)));
        }

        // Only bar forms get the shaded hover column; lines get a vertical cursor line in DrawLine
        // instead. It is painted before the marks so bars sit over it.
        if (hover is { } selected && selected >= 0 && selected < model.Count && model.Form is not ChartForm.Line)
            context.FillRectangle(palette.Hover, new Rect(plot.X + selected * layout.Slot, plot.Y, layout.Slot, plot.Height));

        switch (model.Form)
        {
            case ChartForm.StackedBars: DrawStacks(context, layout, scale, model, palette); break;
            case ChartForm.Line: DrawLine(context, layout, scale, model, palette, hover); break;
            default: DrawBars(context, layout, scale, model, palette); break;
        }

        // The readout comes last so its panel covers the marks and labels.
        DrawPeriodLabels(context, bounds, layout, model, palette);
        if (hover is { } index && index >= 0 && index < model.Count)
            DrawReadout(context, bounds, layout, model, palette, index, cursor);
        return layout;
    }

    // Every series reading on the period, plus the period total for stacked bars. Each line
    // carries its value and its label; stacked lines keep their series colour.
    public static IReadOnlyList<ChartReadoutLine> Readout(ChartModel model, int index)
    {
        // index is not range-checked here; Draw only calls this with 0 <= index < Count.
        ArgumentNullException.ThrowIfNull(model);
        var lines = new List<ChartReadoutLine>();
        if (model.Form is ChartForm.StackedBars)
        {
            // Only finite, strictly positive parts are listed, matching what DrawStacks paints.
            foreach (var series in model.Series)
                if (double.IsFinite(series.Values[index]) && series.Values[index] > 0)
                    lines.Add(new ChartReadoutLine(model.Describe(series.Values[index]), series.Name, series.Color));
            // The total is added only when a total name exists, TotalAt gives a value and at least
            // one part was listed. Its null colour means no swatch.
            if (model.TotalName is { } total && model.TotalAt(index) is { } sum && lines.Count > 0)
                lines.Add(new ChartReadoutLine(model.Describe(sum), total, null));
        }
        else
        {
            foreach (var series in model.Series)
            {
                // A gap is no reading.
                if (!double.IsFinite(series.Values[index]))
                    continue;

                // Every non-stacked series line carries the model's ValueNote as its label, not
                // the series name.
                lines.Add(new ChartReadoutLine(model.Describe(series.Values[index]), model.ValueNote, null));
                // The range line appears only when both bounds are finite and strictly apart, so a
                // collapsed range is not repeated.
                if (series.Lowest is not null && series.Highest is not null && double.IsFinite(series.Lowest[index]) && double.IsFinite(series.Highest[index])
                    && series.Highest[index] > series.Lowest[index])
                    lines.Add(new ChartReadoutLine($"{model.Describe(series.Lowest[index])} – {model.Describe(series.Highest[index])}", "lowest to highest", null));
            }
        }
        // The band text is appended only under real readings, never under the empty placeholder.
        if (lines.Count is 0)
            lines.Add(new ChartReadoutLine("Nothing recorded", null, null));
        else if (model.BandText is { } band)
            lines.Add(new ChartReadoutLine(band, model.BandName, null));
        return lines;
    }

    static void DrawBars(DrawingContext context, ChartLayout layout, ChartScale scale, ChartModel model, ChartPalette palette)
    {
        var plot = layout.Plot;
        // Bars grow from the screen Y of value zero: upward for positive values, downward for
        // negative ones.
        var zero = plot.Bottom - scale.Position(0) * plot.Height;
        var (inset, width) = BarSpan(layout.Slot);
        // Every series uses the same slot position, so a later series paints over an earlier one
        // at the same period.
        foreach (var series in model.Series)
        {
            var brush = palette.SeriesBrush(series.Color);
            for (var index = 0; index < model.Count; index++)
            {
                if (series.Values[index] is var value && double.IsFinite(value) && value is not 0)
                {
                    var top = plot.Bottom - scale.Position(value) * plot.Height;
                    // At least 1 px tall, so a tiny non-zero value stays visible.
                    var height = Math.Max(1, Math.Abs(zero - top));
                    var left = BarLeft(plot.X + index * layout.Slot + inset, width);
                    // Only positive bars round their top. Negative bars are drawn square, because
                    // Bar only rounds the upper edge.
                    Bar(context, brush, new Rect(left, value > 0 ? zero - height : zero, width, height), value > 0);
                }
            }
        }
    }

    static void DrawStacks(DrawingContext context, ChartLayout layout, ChartScale scale, ChartModel model, ChartPalette palette)
    {
        var plot = layout.Plot;
        var (inset, width) = BarSpan(layout.Slot);
        var brushes = model.Series.Select(series => palette.SeriesBrush(series.Color)).ToArray();
        // Segment heights are scaled from the scale's full range, and the stack grows from
        // plot.Bottom upward.
        var pixelsPerUnit = plot.Height / (scale.Maximum - scale.Minimum);
        for (var index = 0; index < model.Count; index++)
        {
            // top ends as the last series with a positive value, and only that segment gets
            // rounded corners. For [3, NaN, 2, 0], top is 2.
            var top = -1;
            for (var series = 0; series < model.Series.Count; series++)
                if (double.IsFinite(model.Series[series].Values[index]) && model.Series[series].Values[index] > 0) top = series;
            var left = BarLeft(plot.X + index * layout.Slot + inset, width);
            var cursor = plot.Bottom;
            var first = true;
            for (var series = 0; series <= top; series++)
            {
                var value = model.Series[series].Values[index];
                if (!double.IsFinite(value) || value <= 0)
                    continue;

                var height = value * pixelsPerUnit;
                // Each segment after the first that is taller than 3 px loses 2 px at its top as a
                // separator. The cursor still moves by the full height, so the stack total keeps
                // its scaled height.
                var gap = !first && height > 3 ? 2.0 : 0.0;
                Bar(context, brushes[series], new Rect(left, cursor - height, width, Math.Max(0.5, height - gap)), series == top);
                cursor -= height;
                first = false;
            }
        }
    }

    // Connected runs of readings, an optional low-to-high band behind them, markers sized by
    // how crowded the points are, and a vertical cursor line at the hovered period.
    static void DrawLine(DrawingContext context, ChartLayout layout, ChartScale scale, ChartModel model, ChartPalette palette, int? hover)
    {
        var plot = layout.Plot;
        double Y(double value) => plot.Bottom - scale.Position(value) * plot.Height;

        foreach (var series in model.Series)
        {
            // A colour index outside the palette falls back to its first or last entry.
            var colour = palette.Series[Math.Clamp(series.Color, 0, palette.Series.Count - 1)];
            var brush = new SolidColorBrush(colour);
            // A regular series' band follows its line runs. An irregular series gets a separate
            // band piece per reading, so no filled area spans its long gaps, even though its line
            // stays connected.
            var regular = IsRegular(series.Values);
            var runs = LineRuns(series.Values);

            // Variation around a smoothed estimate, behind the line that it qualifies.
            if (series.Lowest is { } lows && series.Highest is { } highs)
            {
                var bandBrush = new SolidColorBrush(colour, 0.18);

                foreach (var (start, end) in regular ? runs : Singles(series.Values))
                {
                    var top = new List<Point>();
                    var bottom = new List<Point>();
                    for (var index = start; index <= end; index++)
                    {
                        // A point joins the band only when the reading and both bounds are finite.
                        if (!double.IsFinite(series.Values[index]) || !double.IsFinite(lows[index]) || !double.IsFinite(highs[index]))
                            continue;

                        var x = layout.Center(index);
                        top.Add(new Point(x, Y(highs[index])));
                        bottom.Add(new Point(x, Y(lows[index])));
                    }

                    // A piece with a single point becomes a short 3 px vertical stroke, and only
                    // if the bounds are at least 1 px apart. Wider pieces become a closed polygon.
                    if (top.Count is 1 && bottom[0].Y - top[0].Y >= 1)
                        context.DrawLine(new Pen(new SolidColorBrush(colour, 0.3), 3, lineCap: PenLineCap.Round), top[0], bottom[0]);
                    else if (top.Count > 1)
                    {
                        var geometry = new StreamGeometry();
                        using (var path = geometry.Open())
                        {
                            // The outline runs along the highs left to right, then back along the
                            // lows right to left, so it closes without crossing.
                            path.BeginFigure(top[0], isFilled: true);
                            foreach (var point in top.Skip(1))
                                path.LineTo(point);
                            for (var index = bottom.Count - 1; index >= 0; index--)
                                path.LineTo(bottom[index]);
                            path.EndFigure(isClosed: true);
                        }

                        context.DrawGeometry(bandBrush, null, geometry);
                    }
                }
            }

            // armed collects every plotted point across all runs; the dot-size tests measure
            // spacing from it.
            var armed = new List<Point>();
            var stroke = new Pen(brush, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            foreach (var (start, end) in runs)
            {
                var points = new List<Point>();
                for (var index = start; index <= end; index++)
                    if (double.IsFinite(series.Values[index]))
                        points.Add(new Point(layout.Center(index), Y(series.Values[index])));

                armed.AddRange(points);
                // A run with one point is not stroked; the dot pass below marks it.
                if (points.Count > 1)
                {
                    var geometry = new StreamGeometry();
                    using (var path = geometry.Open())
                    {
                        path.BeginFigure(points[0], isFilled: false);
                        foreach (var point in points.Skip(1))
                            path.LineTo(point);
                        path.EndFigure(isClosed: false);
                    }

                    context.DrawGeometry(null, stroke, geometry);
                }
            }

            // Ringed dots when neighbours are far enough apart, small dots when the average
            // spacing allows, and a small dot for a lone reading either way.
            var closest = double.PositiveInfinity;
            // closest is the smallest horizontal gap between consecutive plotted points, even
            // across run breaks; spacing is the mean gap. For x = 10, 30, 34: closest is 4 and
            // spacing 12, so small dots are drawn, not ringed ones.
            for (var index = 1; index < armed.Count; index++)
                closest = Math.Min(closest, Math.Abs(armed[index].X - armed[index - 1].X));
            var spacing = armed.Count > 1 ? Math.Abs(armed[^1].X - armed[0].X) / (armed.Count - 1) : double.PositiveInfinity;

            foreach (var (start, end) in runs)
            {
                for (var index = start; index <= end; index++)
                {
                    if (!double.IsFinite(series.Values[index]))
                        continue;

                    var point = new Point(layout.Center(index), Y(series.Values[index]));
                    if (closest >= RingedDotGap)
                        Dot(context, point, brush, palette);
                    else if (spacing >= SmallDotSpacing || start == end)
                        context.DrawEllipse(brush, null, point, 3, 3);
                }
            }

            // The hovered reading always gets a ringed dot on top, even when the other points get
            // no marker.
            if (hover is { } selected && selected >= 0 && selected < model.Count && double.IsFinite(series.Values[selected]))
                Dot(context, new Point(layout.Center(selected), Y(series.Values[selected])), brush, palette);
        }

        if (hover is { } cursor && cursor >= 0 && cursor < model.Count)
        {
            // Placed after all series so the cursor line lies over them, snapped to a half pixel
            // for a crisp 1 px stroke.
            var x = Math.Round(layout.Center(cursor)) + 0.5;
            context.DrawLine(new Pen(palette.Axis), new Point(x, plot.Y), new Point(x, plot.Bottom));
        }
    }

    // More than one reading, covering at least half of the span between the first and the last.
    internal static bool IsRegular(IReadOnlyList<double> values)
    {
        var first = -1;
        var last = -1;
        var readings = 0;
        for (var index = 0; index < values.Count; index++)
            if (double.IsFinite(values[index]))
            {
                first = first < 0 ? index : first;
                last = index;
                readings++;
            }

        // For readings at 0, 1 and 4: three readings over a span of five gives 6 >= 5, so the
        // series is regular. None or one reading is never regular.
        return readings > 1 && readings * 2 >= last - first + 1;
    }

    // Inclusive index runs. Only a regular series is broken at wide gaps.
    internal static List<(int Start, int End)> LineRuns(IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        var regular = IsRegular(values);

        var runs = new List<(int Start, int End)>();
        var start = -1;
        var end = -1;
        for (var index = 0; index < values.Count; index++)
        {
            if (!double.IsFinite(values[index]))
                continue;

            if (start < 0)
                start = index;
            else if (regular && index - end - 1 >= GapThatBreaks)
            {
                runs.Add((start, end));
                start = index;
            }
            end = index;
        }

        // With no finite reading the list stays empty.
        if (start >= 0)
            runs.Add((start, end));
        return runs;
    }

    /// <summary>
    /// One single-index run per finite reading, used for the band of an irregular series.
    /// </summary>
    static IEnumerable<(int Start, int End)> Singles(IReadOnlyList<double> values)
    {
        for (var index = 0; index < values.Count; index++)
            if (double.IsFinite(values[index]))
                yield return (index, index);
    }

    // A filled dot with a surface-coloured ring.
    static void Dot(DrawingContext context, Point center, IBrush fill, ChartPalette palette)
    {
        // The surface disc of radius 6 under the radius-4 fill leaves a 2 px ring.
        context.DrawEllipse(palette.Surface, null, center, 6, 6);
        context.DrawEllipse(fill, null, center, 4, 4);
    }

    // Bar width for a slot; narrow bars are rounded to whole pixels so a thin bar never vanishes.
    static (double Inset, double Width) BarSpan(double slot)
    {
        // Slot 50 gives min(24, 34) = 24; slot 20 gives round(13.6) = 14; slot 8 gives 6; slot 3
        // gives 2; slot 1.5 gives 1.
        var width = slot >= ReadoutTextSize ? Math.Min(BarLimit, Math.Round(slot * 0.68)) : slot >= 4 ? slot - 2 : Math.Max(1, slot - 1);
        if (width < 6)
            width = Math.Max(1, Math.Round(width));
        // The inset centres the bar within its slot: slot 20 with width 14 gives an inset of 3.
        return ((slot - width) / 2, width);
    }

    /// <summary>
    /// Only narrow bars snap their left edge to a whole pixel, matching their whole-pixel width so
    /// both edges stay sharp.
    /// </summary>
    static double BarLeft(double x, double width) => width < 6 ? Math.Round(x) : x;

    // Rounds only the data end.
    static void Bar(DrawingContext context, IBrush brush, Rect rect, bool roundTop)
    {
        // The radius is capped at 4 px, half the width and the full height; below 1 px the bar is
        // drawn square.
        var radius = Math.Min(4, Math.Min(rect.Width / 2, rect.Height));
        if (!roundTop || radius < 1)
        {
            context.FillRectangle(brush, rect);
            return;
        }

        context.DrawRectangle(brush, null, rect, radius, radius);
        // Covering the rounded rectangle from radius down squares off the bottom corners, leaving
        // only the top rounded.
        if (rect.Height > radius)
            context.FillRectangle(brush, new Rect(rect.X, rect.Y + radius, rect.Width, rect.Height - radius));
    }

    // Keys carry the series colour, in series order.
    static void DrawLegend(DrawingContext context, Point origin, double right, ChartModel model, ChartPalette palette)
    {
        var x = origin.X;
        foreach (var series in model.Series)
        {
            var text = Text(series.Name, palette, AxisTextSize, palette.TextSecondary, numeric: false);
            // Stops at the first name that would pass the right edge; later series get no key,
            // even shorter ones.
            if (x + 14 + text.Width > right)
                break;

            var y = origin.Y + AxisTextSize - 2;
            context.DrawRectangle(palette.SeriesBrush(series.Color), null, new Rect(x, y - 4, 9, 9), 2, 2);
            context.DrawText(text, new Point(x + 14, y - text.Height / 2 + 0.5));
            // Each key advances by the 14 px swatch indent, the text width and a further 14 px
            // gap.
            x += 14 + text.Width + 14;
        }
    }

    // Each label claims its own measured span and is dropped if it would collide with the last one kept.
    static void DrawPeriodLabels(DrawingContext context, Rect bounds, ChartLayout layout, ChartModel model, ChartPalette palette)
    {
        var y = layout.Plot.Bottom + 6;
        var right = double.NegativeInfinity;
        foreach (var pick in PeriodLabels(model, layout.Slot, palette))
        {
            var index = pick.Index;
            var label = Text(pick.Text, palette, AxisTextSize, palette.TextSecondary);
            // Each label is centred under its slot and kept inside the card horizontally.
            var x = Math.Clamp(layout.Center(index) - label.Width / 2, bounds.X, Math.Max(bounds.X, bounds.Right - label.Width));
            // A label is kept only if it starts at least 8 px past the right edge of the last one
            // drawn.
            if (x >= right + 8)
            {
                context.DrawText(label, new Point(x, y));
                right = x + label.Width;
            }
        }
    }

    // Exposed for tests: which periods keep their label, and at what text.
    internal static IReadOnlyList<(int Index, string Text)> PeriodLabels(ChartModel model, double slot, ChartPalette palette)
    {
        var culture = CultureInfo.CurrentCulture;
        if (model.Period is ChartPeriod.Month or ChartPeriod.Year)
        {
            var steps = model.Period == ChartPeriod.Month ? MonthSteps : YearSteps;
            // The culture's year-month pattern with full month names shortened to abbreviations.
            var monthPattern = culture.DateTimeFormat.YearMonthPattern.Replace("MMMM", "MMM", StringComparison.Ordinal);
            foreach (var keep in steps)
            {
                var picks = new List<(int Index, string Text)>();
                for (var index = 0; index < model.Count; index++)
                {
                    var start = model.Starts[index];
                    // Year stride: the year divides by keep. Month stride below 12: the zero-based
                    // month divides by keep, so keep 3 gives Jan, Apr, Jul and Oct. Longer
                    // strides: January of years dividing by keep/12.
                    var due = model.Period == ChartPeriod.Year ? start.Year % keep == 0 : keep < 12 ? (start.Month - 1) % keep == 0 : start.Month == 1 && start.Year % (keep / 12) == 0;
                    if (due)
                    {
                        // Year charts and multi-year strides show only the year. Otherwise the
                        // first pick and each January carry the year, and other months show only
                        // their abbreviation.
                        var text = model.Period == ChartPeriod.Year || keep >= 12 ? start.ToString("yyyy", culture) : picks.Count == 0 || start.Month == 1 ? start.ToString(monthPattern, culture) : start.ToString("MMM", culture);
                        picks.Add((index, text));
                    }
                }

                // The first stride whose widest label plus 14 px fits in keep slots wins. With
                // slot 10 and a widest label of 40 px, 54 <= 10 * keep first holds at keep 6.
                if (picks.Count > 0 && (picks.Max(pick => Text(pick.Text, palette, AxisTextSize, palette.TextSecondary).Width) + RingedDotGap) <= slot * keep)
                    return picks;
            }

            // When no stride fits, only the first period is labelled. Starts[0] exists because
            // Draw returns early on an empty model.
            var fallback = model.Starts[0];
            return new[] { (0, fallback.ToString(model.Period == ChartPeriod.Year ? "yyyy" : monthPattern, culture)) };
        }

        // Daily: the first label carries its year, and later labels only when the year changes.
        var monthDay = culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM", StringComparison.Ordinal);
        // The year is appended after a comma to the culture's abbreviated month-day text.
        static string Day(DateOnly start, bool withYear, CultureInfo culture, string pattern) => withYear ? $"{start.ToString(pattern, culture)}, {start:yyyy}" : start.ToString(pattern, culture);

        // Label every n-th day, where n is how many slots the widest (first, full) label needs.
        var ladder = Math.Clamp((int)Math.Ceiling(LabelSpan(new[] { (0, Day(model.Starts[0], withYear: true, culture, monthDay)) }, palette) / Math.Max(slot, 0.01)), 1, model.Count);

        // If the first full label plus padding measures 84 px and the slot is 12 px, the ladder is
        // ceil(7) = 7, so every seventh day is labelled.
        var labels = new List<(int Index, string Text)>();
        // The sentinel makes the first label always carry its year; later ones carry it when it
        // differs from the previous labelled day.
        var year = int.MinValue;
        for (var index = 0; index < model.Count; index += ladder)
        {
            var start = model.Starts[index];
            labels.Add((index, Day(start, start.Year != year, culture, monthDay)));
            year = start.Year;
        }

        return labels;
    }

    // Widest label plus the gap between two of them.
    static double LabelSpan(IReadOnlyList<(int Index, string Text)> labels, ChartPalette palette)
    {
        // Applied to the single first, year-bearing label, taken as the widest.
        var widest = 0.0;
        foreach (var (_, text) in labels)
            widest = Math.Max(widest, Text(text, palette, AxisTextSize, palette.TextSecondary).Width);
        return widest + RingedDotGap;
    }

    // The floating panel: anchors beside the hovered period and clamps inside the card bounds, so a
    // period on the right edge opens leftwards instead of falling off the chart.
    static void DrawReadout(DrawingContext context, Rect bounds, ChartLayout layout, ChartModel model, ChartPalette palette, int index, Point? cursor)
    {
        var date = Text(model.PeriodName(index), palette, AxisTextSize, palette.TextSecondary);
        var lines = Readout(model, index);

        var content = new List<(FormattedText Value, FormattedText? Label, int? Color)>(lines.Count);
        var width = date.Width;
        // When any line has a colour swatch, every line is indented by 14 px so the values stay
        // aligned.
        var marked = lines.Any(line => line.Color is not null);
        foreach (var line in lines)
        {
            var value = Text(line.Value, palette, ReadoutTextSize, palette.TextPrimary, strong: true);
            var label = line.Label is null ? null : Text(line.Label, palette, AxisTextSize, palette.TextSecondary, numeric: false);
            content.Add((value, label, line.Color));
            width = Math.Max(width, (marked ? RingedDotGap : 0) + value.Width + (label is null ? 0 : 7 + label.Width));
        }

        // 9 px padding on each side, 4 px under the date and 18 px per line.
        var body = new Size(Math.Ceiling(width) + 2 * 9, 2 * 9 + date.Height + 4 + content.Count * 18);
        var x = layout.Center(index) + 12;
        // If the panel would pass the right edge it flips left of the period. The clamp then keeps
        // it inside; a panel wider than the card starts at its left edge.
        if (x + body.Width > bounds.Right)
            x = layout.Center(index) - 12 - body.Width;
        x = Math.Max(bounds.X, Math.Min(x, bounds.Right - body.Width));
        // Vertically centred on the pointer, or 12 px below the plot top without one, then clamped
        // inside the card.
        var y = (cursor?.Y ?? layout.Plot.Y + 12) - body.Height / 2;
        y = Math.Max(bounds.Y, Math.Min(y, bounds.Bottom - body.Height));
        // Half-pixel origins keep the 1 px border crisp.
        var panel = new Rect(Math.Round(x) + 0.5, Math.Round(y) + 0.5, body.Width, body.Height);

        context.DrawRectangle(palette.Raised, new Pen(palette.Axis), panel, 6, 6);
        context.DrawText(date, new Point(panel.X + 9, panel.Y + 9 - 1));

        var lineY = panel.Y + 9 + date.Height + 4;
        foreach (var (value, label, color) in content)
        {
            var lineX = panel.X + 9;
            var lineCenter = lineY + 9;
            if (color is { } swatch)
                context.DrawLine(new Pen(palette.SeriesBrush(swatch), 3, lineCap: PenLineCap.Round), new Point(lineX + 1.5, lineCenter), new Point(lineX + 8.5, lineCenter));
            if (marked)
                lineX += RingedDotGap;

            context.DrawText(value, new Point(lineX, lineCenter - value.Height / 2));
            if (label is not null)
                context.DrawText(label, new Point(lineX + value.Width + 7, lineCenter - label.Height / 2 + 0.5));
            lineY += 18;
        }
    }

    // Text in the palette's font; numeric text gets tabular digits.
    internal static FormattedText Text(string text, ChartPalette palette, double size, IBrush brush, bool strong = false, bool numeric = true)
    {
        // Strong text uses SemiBold. Text is laid out left to right in the current culture.
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(palette.Font, weight: strong ? FontWeight.SemiBold : FontWeight.Normal), size, brush);
        if (numeric)
            formatted.SetFontFeatures(Tabular);
        return formatted;
    }
}
