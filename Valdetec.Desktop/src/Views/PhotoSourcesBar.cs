/*
 * Draws a horizontal bar split into three rounded segments whose widths follow three amounts, each
 * with its own brush. Render passes the control's current width and the three amounts to Widths.
 * It then walks the returned widths left to right, skipping empty parts and leaving a fixed gap
 * after each drawn one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Valdetec.Desktop.Views;

/// <summary>Proportional backup/library/source bar; small non-zero parts keep a minimum width.</summary>
public sealed class PhotoSourcesBar : Control
{
    public static readonly StyledProperty<double> InBackupProperty = AvaloniaProperty.Register<PhotoSourcesBar, double>(nameof(InBackup));
    public static readonly StyledProperty<double> FromICloudProperty = AvaloniaProperty.Register<PhotoSourcesBar, double>(nameof(FromICloud));
    public static readonly StyledProperty<double> NotSavedProperty = AvaloniaProperty.Register<PhotoSourcesBar, double>(nameof(NotSaved));
    public static readonly StyledProperty<IBrush?> InBackupBrushProperty = AvaloniaProperty.Register<PhotoSourcesBar, IBrush?>(nameof(InBackupBrush));
    public static readonly StyledProperty<IBrush?> FromICloudBrushProperty = AvaloniaProperty.Register<PhotoSourcesBar, IBrush?>(nameof(FromICloudBrush));
    public static readonly StyledProperty<IBrush?> NotSavedBrushProperty = AvaloniaProperty.Register<PhotoSourcesBar, IBrush?>(nameof(NotSavedBrush));

    /// <summary>
    /// Smallest width a positive part gets; it is lowered when the bar cannot fit that many parts
    /// at this size.
    /// </summary>
    private const double MinimumPart = 4;
    private const double Gap = 2;

    static PhotoSourcesBar()
    {
        // Redraw whenever any amount or brush changes, since Render reads all of them.
        AffectsRender<PhotoSourcesBar>(InBackupProperty, FromICloudProperty, NotSavedProperty,
            InBackupBrushProperty, FromICloudBrushProperty, NotSavedBrushProperty);
    }

    public double InBackup { get => GetValue(InBackupProperty); set => SetValue(InBackupProperty, value); }
    public double FromICloud { get => GetValue(FromICloudProperty); set => SetValue(FromICloudProperty, value); }
    public double NotSaved { get => GetValue(NotSavedProperty); set => SetValue(NotSavedProperty, value); }
    public IBrush? InBackupBrush { get => GetValue(InBackupBrushProperty); set => SetValue(InBackupBrushProperty, value); }
    public IBrush? FromICloudBrush { get => GetValue(FromICloudBrushProperty); set => SetValue(FromICloudBrushProperty, value); }
    public IBrush? NotSavedBrush { get => GetValue(NotSavedBrushProperty); set => SetValue(NotSavedBrushProperty, value); }

    /// <summary>Splits the width into proportional parts separated by gaps.</summary>
    internal static double[] Widths(double width, IReadOnlyList<double> counts)
    {
        ArgumentNullException.ThrowIfNull(counts);
        var result = new double[counts.Count];
        // Only positive counts get width and gaps; zero or negative ones come out as 0.
        var visible = counts.Count(count => count > 0);
        var sum = counts.Where(count => count > 0).Sum();
        if (visible == 0 || width <= 0 || sum <= 0) return result;
        var remaining = Math.Max(0, width - Gap * (visible - 1));
        // Gaps sit only between visible parts. For example, width 100 with counts [98, 1, 1] gives
        // remaining 96 and minimum 4.
        var minimum = Math.Min(MinimumPart, remaining / visible);
        var remainingWidth = remaining;
        var remainingSum = sum;
        var forced = new bool[counts.Count];
        var changed = true;
        // Repeats because forcing one part shrinks the pool left for the others, which can push
        // another part below the minimum. Trace: 1/100*96=0.96 forces part two (pool 92, sum 99),
        // then 1/99*92 forces part three (pool 88, sum 98). The next pass gives 98/98*88=88, so
        // the result is [88, 4, 4], which fills 100 with two gaps.
        while (changed)
        {
            changed = false;
            for (var i = 0; i < counts.Count; i++)
            {
                // The remainingSum check avoids dividing by zero once every part has been forced.
                if (counts[i] <= 0 || forced[i] || remainingSum <= 0 || counts[i] / remainingSum * remainingWidth >= minimum) continue;
                forced[i] = true;
                remainingWidth -= minimum;
                remainingSum -= counts[i];
                changed = true;
            }
        }
        for (var i = 0; i < counts.Count; i++)
            result[i] = counts[i] <= 0 ? 0 : forced[i] ? minimum : remainingSum > 0 ? Math.Max(0, counts[i] / remainingSum * remainingWidth) : 0;
        return result;
    }

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var bounds = Bounds;
        var height = bounds.Height;
        // Widths and brushes are indexed in the same order.
        var widths = Widths(bounds.Width, [InBackup, FromICloud, NotSaved]);
        var brushes = new[] { InBackupBrush, FromICloudBrush, NotSavedBrush };
        double x = 0;
        // A radius of half the height rounds the ends into a pill. It is capped at half the part's
        // width so narrow parts keep a valid corner.
        var radius = height / 2;
        for (var i = 0; i < widths.Length; i++)
        {
            if (widths[i] <= 0) continue;
            var brush = brushes[i];
            if (brush is not null)
                context.DrawRectangle(brush, null, new RoundedRect(new Rect(x, 0, widths[i], height), Math.Min(radius, widths[i] / 2)));
            // A part with a null brush still takes its width and gap, leaving a blank slot.
            x += widths[i] + Gap;
        }
    }
}
