using Avalonia;

namespace Valdetec.Desktop.Charts;

/// <summary>
/// Squarified treemap layout (Bruls, Huijsen and van Wijk, 2000): the rectangle is
/// cut into strips a row at a time, and a row keeps its next value only while that
/// makes its tiles more nearly square — so the tiles stay comparable in shape as well
/// as in area, where a plain slice-and-dice leaves sliver after sliver.
/// </summary>
public static class TreemapLayout
{
    public static Rect[] Layout(IReadOnlyList<double> values, Rect bounds)
    {
        ArgumentNullException.ThrowIfNull(values);

        var rects = new Rect[values.Count];
        var total = 0.0;
        var last = -1;
        for (var index = 0; index < values.Count; index++)
        {
            // Non-positive values get no area, and their Rect stays default. last is the final
            // positive index, so the last row can be recognised.
            if (values[index] <= 0) continue;

            total += values[index];
            last = index;
        }

        // Nothing to share out, or nowhere to put it, leaves every tile empty.
        if (total <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return rects;

        // Areas are the values scaled so that together they fill the bounds.
        var scale = bounds.Width * bounds.Height / total;
        var rest = bounds;
        var start = 0;
        while (start <= last)
        {
            if (values[start] <= 0)
            {
                start++;
                continue;
            }

            // The row lies along the shorter side of what is left, the side Worst measures
            // against.
            var side = Math.Min(rest.Width, rest.Height);
            var rowArea = 0.0;
            var worst = double.MaxValue;
            var largest = 0.0;
            var smallest = double.MaxValue;
            var end = start;
            while (end <= last)
            {
                var area = Math.Max(0.0, values[end]) * scale;
                if (area <= 0)
                {
                    end++;
                    continue;
                }

                var bigger = rowArea + area;
                var runLargest = Math.Max(largest, area);
                var runSmallest = Math.Min(smallest, area);
                var trial = Worst(bigger, runLargest, runSmallest, side);
                // The first tile of a row is always taken, whatever it makes of the
                // shape; beyond that a tile that would leave the row's worst tile
                // rounder is taken, and one that would not starts the next row.
                if (end > start && trial > worst) break;

                rowArea = bigger;
                largest = runLargest;
                smallest = runSmallest;
                worst = trial;
                end++;
            }

            // The row holding the last positive value takes all that remains, so rounding never
            // leaves a strip unfilled.
            rest = PlaceRow(values, start, end, rowArea, scale, rest, rects, end > last);
            start = end;
        }

        return rects;
    }

    /// <summary>
    /// The squarified heuristic: of a row of tiles, with the area they share, the
    /// shape of the worst-proportioned one. Only the extremes matter — a row between
    /// them cannot be worse than both.
    /// </summary>
    private static double Worst(double area, double largest, double smallest, double side)
    {
        var squared = side * side;
        var whole = area * area;
        // The row's area s and side w give w²·largest/s² and s²/(w²·smallest). Side 100 with one
        // tile of 5,000 gives 10,000·5,000/25,000,000 = 2 against 0.5, so the worst is 2: a 100 ×
        // 50 tile.
        return Math.Max(squared * largest / whole, whole / (squared * smallest));
    }

    /// <summary>
    /// Cuts one strip off what is left and fills it with the row's tiles, returning
    /// the rest of the rectangle. The last tile takes whatever the row did not, and
    /// the last row takes the whole of what is left.
    /// </summary>
    private static Rect PlaceRow(
        IReadOnlyList<double> values, int start, int end, double rowArea, double scale, Rect rest, Rect[] rects, bool isLast)
    {
        if (rest.Width >= rest.Height)
        {
            // Math.Min keeps a strip from rounding past what is left.
            var strip = isLast ? rest.Width : Math.Min(rest.Width, rowArea / rest.Height);
            var y = rest.Y;
            // The row's last positive tile runs to the strip's far edge, so rounding leaves
            // neither gap nor overlap.
            var largest = LastPositive(values, start, end);
            for (var index = start; index < end; index++)
            {
                if (values[index] <= 0) continue;

                var height = index == largest ? rest.Bottom - y : values[index] * scale / strip;
                rects[index] = new Rect(rest.X, y, strip, Math.Max(0, height));
                y += height;
            }
            return new Rect(rest.X + strip, rest.Y, Math.Max(0, rest.Width - strip), rest.Height);
        }

        var band = isLast ? rest.Height : Math.Min(rest.Height, rowArea / rest.Width);
        var x = rest.X;
        var last = LastPositive(values, start, end);
        for (var index = start; index < end; index++)
        {
            if (values[index] <= 0) continue;

            var width = index == last ? rest.Right - x : values[index] * scale / band;
            rects[index] = new Rect(x, rest.Y, Math.Max(0, width), band);
            x += width;
        }
        return new Rect(rest.X, rest.Y + band, rest.Width, Math.Max(0, rest.Height - band));
    }

    private static int LastPositive(IReadOnlyList<double> values, int start, int end)
    {
        for (var index = end - 1; index >= start; index--)
        {
            if (values[index] > 0) return index;
        }
        return -1;
    }
}
