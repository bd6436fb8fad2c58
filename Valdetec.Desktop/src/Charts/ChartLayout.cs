using Avalonia;

namespace Valdetec.Desktop.Charts;

/// <summary>The geometry every chart shares — the inner rectangle a series is drawn inside and the
/// count of evenly-spaced items it carries. The three charts each drew their own version of this,
/// and that is exactly how they drifted apart; the shared pieces live here once.</summary>
public sealed record ChartLayout(Rect Plot, int Count)
{
    /// <summary>The width one item takes, mapped over the plot. Zero for an empty plot so a caller
    /// is never dividing by nothing.</summary>
    public double Slot => Count <= 0 ? 0 : Plot.Width / Count;

    /// <summary>The centre line of one item. Between two of these a thin line carries the meaning
    /// the midpoint dots cannot, so this is public rather than buried in a particular draw.</summary>
    public double Center(int index) => Plot.X + ((index + 0.5) * Slot);

    /// <summary>The item a point is over, or <c>null</c> off the plot. The band runs a little above
    /// the plot and further below it, so the axis text under a slot reads as part of it rather than
    /// "nothing".</summary>
    public int? IndexAt(Point point)
    {
        // Zero or negative width is rejected here, so the division below never sees a zero Slot.
        if (Count <= 0 || Plot.Width <= 0 || point.X < Plot.X || point.X > Plot.Right ||
            point.Y < Plot.Y - 8 || point.Y > Plot.Bottom + 20)
        {
            return null;
        }

        // With Plot.X 0, width 100 and Count 4, Slot is 25 and X 30 gives 1. X 100 gives 4, which
        // is clamped to 3 because the right edge is inclusive.
        return System.Math.Clamp((int)((point.X - Plot.X) / Slot), 0, Count - 1);
    }
}
