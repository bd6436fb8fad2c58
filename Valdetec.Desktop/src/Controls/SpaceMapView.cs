/*
 * Draws a nested treemap of the root node's children. The boxes are laid out once for each size
 * into one flat list, with every parent before its children, and drawing, hit testing and zoom
 * lookups all walk that list. The layout recurses into loaded children that have room for a header
 * strip, down to a depth cap. When Root is swapped on a chart that is already laid out, a zoom
 * starts: the new layout is drawn under a transform that eases from the old box's rectangle to the
 * full bounds, and frames are requested until the zoom ends. Hover and chosen highlights are drawn
 * after every box, so they sit on top.
 */
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valdetec.Desktop.ViewModels;

using Valdetec.Desktop.Charts;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.Controls;

/// <summary>
/// Squarified treemap of a <see cref="SpaceNode"/>'s children.
/// </summary>
public sealed class SpaceMapView : SpaceChart
{
    /// <summary>
    /// Each cell is deflated by half of this on every side, so neighbouring boxes end up Gap apart;
    /// the hover rim also uses it as its pen width.
    /// </summary>
    private const double Gap = 1.5;
    private const double Header = 18;
    /// <summary>
    /// A box must be at least 54 by 40 to nest its children; Labels also uses MinNestHeight as the
    /// smallest width that gets any label.
    /// </summary>
    private const double MinNestWidth = 54, MinNestHeight = 40, MinBox = 2.5;
    /// <summary>
    /// Depth starts at 1 for the root's children, so boxes are at most six levels deep.
    /// </summary>
    private const int MaxDepth = 6;
    private static readonly TimeSpan ZoomDuration = TimeSpan.FromMilliseconds(240);

    /// <summary>
    /// Boxes are added before recursing, so a parent always comes before its descendants.
    /// </summary>
    private readonly List<Box> _boxes = new();
    /// <summary>
    /// Cleared by InvalidateLayoutCache and by StartZoom when backing out; EnsureLayout also
    /// rebuilds when the size differs from _laidOutFor.
    /// </summary>
    private bool _laidOut;
    private Size _laidOutFor;
    private Rect? _zoomFrom; // old bounds; progress 0 -> 1 toward the current bounds
    /// <summary>
    /// Stopwatch timestamp of the zoom start, read only while _zoomFrom is set.
    /// </summary>
    private long _zoomStarted;

    /// <summary>Laid out boxes, exposed for tests.</summary>
    internal IReadOnlyList<(SpaceNode Node, Rect Rect)> Boxes
    {
        get
        {
            EnsureLayout(new Rect(Bounds.Size));
            return [.. _boxes.Select(box => (box.Node, box.Rect))];
        }
    }

    /// <summary>While zooming, the crumb and the size header would describe the
    /// pre-zoom view; the live chart's own header holds the truth.</summary>
    protected override bool ShowsReadout => _zoomFrom is null;

    protected override void InvalidateLayoutCache() => _laidOut = false;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // Only a swap between two non-null roots on a laid-out chart with area animates; StartZoom
        // runs while _boxes still holds the old root's layout.
        if (change.Property == RootProperty
            && change.OldValue is SpaceNode oldRoot
            && change.NewValue is SpaceNode newRoot
            && _laidOut && Bounds.Width > 0 && Bounds.Height > 0)
        {
            StartZoom(oldRoot, newRoot);
        }

        base.OnPropertyChanged(change);
    }

    protected override SpaceNode HitTest(Point point)
    {
        EnsureLayout(new Rect(Bounds.Size));
        // Later boxes are children, which are drawn over their parent's label space.
        for (int i = _boxes.Count - 1; i >= 0; i--)
            if (_boxes[i].Rect.Contains(point))
                return _boxes[i].Node;
        // A point outside every box resolves to the root itself.
        return Root!;
    }

    protected override void DrawChart(DrawingContext context, Rect bounds)
    {
        EnsureLayout(bounds);

        if (_zoomFrom is { } from)
        {
            // Elapsed time divided by 240 ms gives progress; the cubic ease-out turns t = 0.5 into
            // 1 - 0.125 = 0.875.
            double t = Math.Clamp(Stopwatch.GetElapsedTime(_zoomStarted) / ZoomDuration, 0, 1);
            double eased = 1 - Math.Pow(1 - t, 3);
            // Scaling and then translating maps the full bounds onto this rectangle, so at eased 0
            // the whole new layout fits inside the old box's rectangle.
            Rect mapped = Lerp(from, bounds, eased);
            using (context.PushClip(bounds))
            using (context.PushTransform(Matrix.CreateScale(mapped.Width / bounds.Width,
                                mapped.Height / bounds.Height)
                            * Matrix.CreateTranslation(mapped.X, mapped.Y)))
            {
                // Hover is not drawn during a zoom.
                DrawBoxes(context, null);
            }

            // Frames are requested until t reaches 1; that final frame clears _zoomFrom, so the
            // next draw is normal and shows hover.
            if (t < 1)
                TopLevel.GetTopLevel(this)?.RequestAnimationFrame(_ => InvalidateVisual());
            else
                _zoomFrom = null;
            return;
        }

        DrawBoxes(context, HoverNode);
    }

    private void DrawBoxes(DrawingContext context, SpaceNode? hover)
    {
        SpaceTheme theme = Palette;
        Box? chosen = null;
        Box? hovered = null;
        foreach (Box box in _boxes)
        {
            // The corner radius is 3, or a quarter of the short side if that is smaller, so tiny
            // boxes are not overrounded.
            var geometry = new RoundedRect(box.Rect, Math.Min(3, Math.Min(box.Rect.Width, box.Rect.Height) / 4));
            context.DrawRectangle(box.Fill, null, geometry);

            if (box.Nested)
            {
                // Vertically centres the header text in the Header strip.
                if (box.Name is { } head)
                    context.DrawText(head, new Point(box.Rect.X + 6, box.Rect.Y + (Header - head.Height) / 2 + .5));
            }
            else
            {
                double y = box.Rect.Y + 4;
                if (box.Name is { } name)
                {
                    context.DrawText(name, new Point(box.Rect.X + 5, y));
                    y += name.Height;
                }

                if (box.Size is { } size)
                    context.DrawText(size, new Point(box.Rect.X + 5, y));
            }

            if (IsChosen(box.Node)) chosen = box;
            if (hover is not null && ReferenceEquals(box.Node, hover)) hovered = box;
        }

        // When the hovered box is also the chosen one, the accent outline replaces the hover rim.
        if (hovered is not null && !ReferenceEquals(hovered, chosen))
        {
            Color seen = SpacePalette.TextOn(hovered.FillColour);
            var rim = new ImmutablePen(
                new ImmutableSolidColorBrush(Color.FromArgb(220, seen.R, seen.G, seen.B)), Gap,
                null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            context.DrawRectangle(new ImmutableSolidColorBrush(Color.FromArgb(28, 255, 255, 255)), rim,
                new RoundedRect(hovered.Rect.Deflate(.75), 3));
        }

        if (chosen is not null)
        {
            // A 3 px accent outline inset by Gap, then a 1 px surface-coloured line inside it at
            // 3.5.
            context.DrawRectangle(null, new ImmutablePen(theme.Accent.ToImmutable(), 3,
                    null, PenLineCap.Flat, PenLineJoin.Miter, 10),
                new RoundedRect(chosen.Rect.Deflate(Gap), 3));
            context.DrawRectangle(null, new ImmutablePen(new ImmutableSolidColorBrush(theme.SurfaceColour), 1,
                    null, PenLineCap.Flat, PenLineJoin.Miter, 10),
                new RoundedRect(chosen.Rect.Deflate(3.5), 2));
        }
    }

    private void EnsureLayout(Rect bounds)
    {
        // The cache is keyed on size only; a new root relies on InvalidateLayoutCache.
        if (_laidOut && _laidOutFor == bounds.Size) return;
        _boxes.Clear();
        // Marked as laid out even with no root or no area, so the empty result is cached too.
        _laidOut = true;
        _laidOutFor = bounds.Size;
        if (Root is null || bounds.Width <= 0 || bounds.Height <= 0) return;

        LayOut(Root, bounds, depth: 1, SpacePalette.Remainder);
    }

    private void LayOut(SpaceNode parent, Rect area, int depth, Color family)
    {
        IReadOnlyList<SpaceNode> children = parent.Children;
        // Recursion stops when there are no children or the area is too small.
        if (children.Count == 0 || area.Width < MinBox || area.Height < MinBox) return;

        // Children arrive already in byte order; the layout reorders a working
        // copy and hands the boxes back in the order they were given.
        Rect[] cells = TreemapLayout.Layout(
            [.. children.Select(static child => (double)child.Bytes)], area);

        for (int i = 0; i < children.Count; i++)
        {
            SpaceNode child = children[i];
            Rect rect = cells[i].Deflate(Gap / 2);
            if (rect.Width < MinBox || rect.Height < MinBox) continue;

            Color own = FamilyOf(child, i, depth, family);
            Color fill = FillOf(child, own, depth);
            // Nesting needs loaded children, a depth under MaxDepth and a box at least 54 by 40.
            bool nested = child.IsLoaded && child.Children.Count > 0
                && depth < MaxDepth && rect.Width >= MinNestWidth && rect.Height >= MinNestHeight;

            (FormattedText? name, FormattedText? size) = Labels(child, rect, fill, nested);

            var brush = new ImmutableSolidColorBrush(fill);
            _boxes.Add(new Box(child, rect, depth, nested, brush, fill, name, size));

            if (nested)
                LayOut(child, new Rect(rect.X + 2, rect.Y + Header,
                        rect.Width - 4, rect.Height - Header - 2), depth + 1, own);
        }
    }

    private (FormattedText? Name, FormattedText? Size) Labels(SpaceNode node, Rect rect, Color fill, bool nested)
    {
        Color text = SpacePalette.TextOn(fill);
        var ink = new ImmutableSolidColorBrush(text);
        var muted = new ImmutableSolidColorBrush(Color.FromArgb(205, text.R, text.G, text.B));

        // A nested box gets a one-line header holding both name and size, and only if it is at
        // least 40 wide.
        if (nested)
            return rect.Width < MinNestHeight
                ? (null, null)
                : (Text(node.Name + "  " + node.BytesText, 11.5, ink, rect.Width - 12, FontWeight.SemiBold), null);

        // A leaf needs a width of at least 40 and a height of at least 17 for its name; the size
        // line also needs a height of at least 34.
        if (rect.Width < MinNestHeight || rect.Height < 17) return (null, null);
        FormattedText name = Text(node.Name, 12, ink, rect.Width - 10, FontWeight.SemiBold);
        FormattedText? size = rect.Height >= 34 ? Text(node.BytesText, 11, muted, rect.Width - 10, FontWeight.Normal) : null;
        return (name, size);
    }

    private void StartZoom(SpaceNode from, SpaceNode to)
    {
        var bounds = new Rect(Bounds.Size);
        Rect? zoom = null;

        // Drilling down uses the target's own box, or else the last box that contains it, which is
        // the deepest one drawn.
        if (from.Contains(to))
        {
            // Drilling down: the child's current rectangle grows to fill the chart.
            Rect? rect = _boxes.FirstOrDefault(b => ReferenceEquals(b.Node, to))?.Rect
                         ?? _boxes.LastOrDefault(b => b.Node.Contains(to))?.Rect;
            if (rect is { } r) zoom = r;
        }
        else if (to.Contains(from))
        {
            // Backing out: the old root shrinks into whichever child was the way in.
            _laidOut = false;
            EnsureLayout(bounds);
            if (_boxes.LastOrDefault(b => b.Node.Contains(from) || ReferenceEquals(b.Node, from)) is { } outer
                && outer.Rect.Width > 1 && outer.Rect.Height > 1)
            {
                // Scales the new layout so the outer box fills the chart; with bounds of 800x600
                // and outer at (200,150) sized 200x150, sx = sy = 4 and zoom =
                // (-800,-600,3200,2400).
                double sx = bounds.Width / outer.Rect.Width;
                double sy = bounds.Height / outer.Rect.Height;
                zoom = new Rect(-outer.Rect.X * sx, -outer.Rect.Y * sy, bounds.Width * sx, bounds.Height * sy);
            }
        }

        // No zoom runs when neither root contains the other or the rectangle is degenerate.
        if (zoom is { } z && z.Width > 1 && z.Height > 1)
        {
            _zoomFrom = z;
            _zoomStarted = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Linear interpolation per component: t = 0 gives a and t = 1 gives b.
    /// </summary>
    private static Rect Lerp(Rect a, Rect b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
            a.Width + (b.Width - a.Width) * t, a.Height + (b.Height - a.Height) * t);

    /// <summary>
    /// One laid-out cell with its brush and text already built, so drawing does no formatting.
    /// </summary>
    private sealed record Box(
        SpaceNode Node, Rect Rect, int Depth, bool Nested,
        IBrush Fill, Color FillColour, FormattedText? Name, FormattedText? Size);
}
