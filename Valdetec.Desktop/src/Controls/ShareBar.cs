using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Controls;

/// <summary>
/// A thin bar split into its segments' shares, left to right, over the track; each segment's
/// label is the bar's tooltip where the pointer rests.
/// </summary>
public sealed class ShareBar : Control
{
    public static readonly StyledProperty<IReadOnlyList<ShareSegment>?> SegmentsProperty =
        AvaloniaProperty.Register<ShareBar, IReadOnlyList<ShareSegment>?>(nameof(Segments));

    public static readonly StyledProperty<IBrush?> TrackProperty =
        AvaloniaProperty.Register<ShareBar, IBrush?>(nameof(Track));

    static ShareBar() => AffectsRender<ShareBar>(SegmentsProperty, TrackProperty);

    public IReadOnlyList<ShareSegment>? Segments
    {
        get => GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    public IBrush? Track
    {
        get => GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        var radius = bounds.Height / 2;
        using (context.PushClip(new RoundedRect(bounds, radius)))
        {
            if (Track is { } track)
                context.FillRectangle(track, bounds);
            double x = 0;
            foreach (var segment in Segments ?? [])
            {
                var width = Math.Clamp(segment.Share, 0, 1) * bounds.Width;
                if (width <= 0)
                    continue;
                context.FillRectangle(segment.Brush, new Rect(x, 0, Math.Min(width, bounds.Width - x), bounds.Height));
                x += width;
                if (x >= bounds.Width)
                    break;
            }
        }
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this).X / Math.Max(1, Bounds.Width);
        double start = 0;
        string? label = null;
        foreach (var segment in Segments ?? [])
        {
            if (at >= start && at < start + segment.Share)
            {
                label = segment.Label;
                break;
            }
            start += segment.Share;
        }
        ToolTip.SetTip(this, label);
    }
}
