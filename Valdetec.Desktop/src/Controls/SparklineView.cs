using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Valdetec.Desktop.Controls;

/// <summary>A series of values drawn as a small chart, either as bars or as a line.</summary>
public sealed class SparklineView : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> ValuesProperty =
        AvaloniaProperty.Register<SparklineView, IReadOnlyList<double>?>(nameof(Values));

    public static readonly StyledProperty<bool> IsLineProperty =
        AvaloniaProperty.Register<SparklineView, bool>(nameof(IsLine));

    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<SparklineView, IBrush?>(nameof(Stroke));

    private const double WidestBar = 5;
    private const double EarlierOnLight = 0.55;
    private const double EarlierOnDark = 0.68;

    static SparklineView()
    {
        AffectsRender<SparklineView>(ValuesProperty, IsLineProperty, StrokeProperty);
    }

    public SparklineView()
    {
        // Dark and light themes use different opacities for earlier values, so a theme change
        // needs a redraw.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
    }

    public IReadOnlyList<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public bool IsLine
    {
        get => GetValue(IsLineProperty);
        set => SetValue(IsLineProperty, value);
    }

    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Nothing is drawn without values, with a stroke that is not a solid colour, or below 4 by
        // 4 pixels.
        if (Values is not { Count: > 0 } values || Stroke is not ISolidColorBrush ink
            || Bounds.Width < 4 || Bounds.Height < 4)
        {
            return;
        }

        // Only finite values count towards the scale.
        var shown = values.Where(double.IsFinite).ToArray();
        if (shown.Length == 0)
        {
            return;
        }

        // Earlier values use the same colour at a lower opacity, a little stronger on a dark
        // ground, so the newest one stands out on either.
        var tinted = ink.Color;
        var earlier = new SolidColorBrush(tinted,
            ActualThemeVariant == ThemeVariant.Dark ? EarlierOnDark : EarlierOnLight);
        var newest = new SolidColorBrush(tinted);

        // Slots count non-finite values too, so gaps keep their place. For example, width 100 with
        // 20 values gives 5-pixel slots centred at 2.5, 7.5 and so on.
        var slot = Bounds.Width / values.Count;
        double X(int index) => (index + 0.5) * slot;

        if (!IsLine)
        {
            // Each bar's height is its value against the highest, which fills the whole column.
            var most = Math.Max(shown.Max(), 0);
            if (most <= 0)
            {
                return; // no value above zero; there is nothing to draw
            }
            // For example, a 5-pixel slot gives a 3-pixel bar, capped at WidestBar.
            var bar = Math.Clamp(slot * 0.6, 1, WidestBar);
            for (var index = 0; index < values.Count; index++)
            {
                var value = values[index];
                if (!double.IsFinite(value) || value <= 0)
                {
                    continue;
                }
                // Tiny positive values still get a visible 1.5-pixel bar.
                var height = Math.Max(1.5, value / most * Bounds.Height);
                var rect = new Rect(X(index) - bar / 2, Bounds.Height - height, bar, height);
                context.DrawRectangle(index == values.Count - 1 ? newest : earlier, null, rect, Math.Min(1.5, bar / 2), Math.Min(1.5, bar / 2));
            }
            return;
        }

        // The vertical range is only what the shown values span, so a change shows as a change
        // in shape; padded a few pixels so an extreme does not sit against the edge.
        var low = shown.Min();
        var high = shown.Max();
        var span = high - low;
        // Equal values draw a flat line at mid-height. Otherwise, with height 30, the highest sits
        // at y 3 and the lowest at y 27.
        double Y(double value) => span <= 0 ? Bounds.Height / 2 : 3 + (high - value) / span * (Bounds.Height - 6);

        var geometry = new StreamGeometry();
        using (var c = geometry.Open())
        {
            // Non-finite values are skipped, and the line joins straight across them.
            var down = false;
            for (var index = 0; index < values.Count; index++)
            {
                if (!double.IsFinite(values[index]))
                {
                    continue;
                }
                var point = new Point(X(index), Y(values[index]));
                if (down)
                {
                    c.LineTo(point);
                }
                else
                {
                    c.BeginFigure(point, false);
                    down = true;
                }
            }
            if (down)
            {
                c.EndFigure(false);
            }
        }
        context.DrawGeometry(null, new Pen(earlier, 1.5, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), geometry);

        // At least one finite value exists here, so the index is never -1.
        var last = Array.FindLastIndex(values.ToArray(), double.IsFinite);
        context.DrawEllipse(newest, null, new Point(X(last), Y(values[last])), 3, 3);
    }
}
