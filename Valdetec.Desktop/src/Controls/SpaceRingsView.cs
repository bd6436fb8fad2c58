/*
 * Draws a ring chart of a tree of sized nodes. The root fills a central disc, and each ring
 * outward splits a parent's wedge among its children in proportion to their bytes. EnsureLayout
 * builds the list of arcs, with their geometry, brush and label, and keeps it until the size
 * changes or InvalidateLayoutCache clears the flag. Drawing, hit testing, Arcs and PointOf all
 * call EnsureLayout first, so they work from the same layout. HitTest reverses the polar mapping
 * used by Polar and Segment.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Controls;

public sealed class SpaceRingsView : SpaceChart
{
    private const int MaxRings = 4;
    private const double MinSweep = 0.25;   // degrees; thinner wedges are left out
    /// <summary>
    /// With a usable radius of 200 the hole is 52; it never drops below 28, so small charts keep a
    /// clickable centre.
    /// </summary>
    private const double CentreShare = 0.26; // share of the radius kept for the inner hole

    private readonly List<Arc> _arcs = [];
    private bool _laidOut;
    /// <summary>
    /// Cache key: the layout is rebuilt whenever the size differs from this one.
    /// </summary>
    private Size _laidOutFor;
    private Point _centre;
    private double _inner;
    /// <summary>
    /// Radial thickness of each ring; it is zero when there is no layout, and HitTest relies on
    /// that.
    /// </summary>
    private double _ring;
    private int _rings;

    internal IReadOnlyList<(SpaceNode Node, int Ring, double Start, double Sweep)> Arcs
    {
        get
        {
            EnsureLayout(new Rect(Bounds.Size));
            // Returns a copy as tuples, so callers never see the geometry or brushes.
            return [.. _arcs.Select(a => (a.Node, a.Ring, a.Start, a.Sweep))];
        }
    }

    internal Point PointOf(SpaceNode node)
    {
        EnsureLayout(new Rect(Bounds.Size));
        var arc = _arcs.FirstOrDefault(a => ReferenceEquals(a.Node, node));
        // Points to the middle of the wedge at half its ring's depth, so ring 1 uses radius _inner
        // + _ring / 2. The centre is returned for the root, for a wedge too thin to be placed, and
        // for any node that has no arc.
        return arc is null ? _centre : Polar(arc.Start + arc.Sweep / 2, _inner + (arc.Ring - 0.5) * _ring);
    }

    protected override void InvalidateLayoutCache() => _laidOut = false;

    protected override SpaceNode? HitTest(Point point)
    {
        EnsureLayout(new Rect(Bounds.Size));
        var dx = point.X - _centre.X;
        var dy = point.Y - _centre.Y;
        var radius = Math.Sqrt(dx * dx + dy * dy);

        if (radius <= _inner)
            return Root;
        // Without rings there is nothing to hit outside the hole, and the division below would be
        // by zero.
        if (_ring <= 0)
            return null;

        // Rings are numbered from 1; with _inner 52 and _ring 37, radius 100 gives floor(48 / 37)
        // + 1 = 2.
        var ring = (int)Math.Floor((radius - _inner) / _ring) + 1;
        if (ring > _rings)
            return null;

        // Atan2(dx, -dy) measures clockwise from twelve o'clock, matching Polar; a point straight
        // to the right gives 90, and the +360 % 360 maps negatives into [0, 360).
        var degrees = (Math.Atan2(dx, -dy) * 180 / Math.PI + 360) % 360;
        foreach (var arc in _arcs)
        {
            // A half-open range puts a shared edge in exactly one wedge; the full sweep counts,
            // including the gap Segment trims off.
            if (arc.Ring == ring && degrees >= arc.Start && degrees < arc.Start + arc.Sweep)
                return arc.Node;
        }
        return null;
    }

    protected override void DrawChart(DrawingContext context, Rect bounds)
    {
        EnsureLayout(bounds);
        var palette = Palette;

        // Chosen and hovered wedges are drawn last so their outlines read over the neighbours.
        Arc? chosen = null;
        Arc? hover = null;
        foreach (var arc in _arcs)
        {
            // All fills come first and labels second, so no neighbouring fill can cover a name.
            context.DrawGeometry(arc.Fill, null, arc.Shape);
            if (IsChosen(arc.Node)) chosen = arc;
            if (ReferenceEquals(arc.Node, HoverNode)) hover = arc;
        }

        foreach (var arc in _arcs)
        {
            if (arc.Label is not null)
                context.DrawText(arc.Label, arc.LabelAt);
        }

        // A hovered wedge that is also chosen gets only the accent outline drawn after it.
        if (hover is not null && !ReferenceEquals(hover, chosen))
        {
            context.DrawGeometry(new ImmutableSolidColorBrush(Color.FromArgb(36, 255, 255, 255)),
                new ImmutablePen(palette.TextPrimary.ToImmutable(), 1.5), hover.Shape);
        }
        if (chosen is not null)
        {
            context.DrawGeometry(null, new ImmutablePen(palette.Accent.ToImmutable(), 3), chosen.Shape);
        }

        // The centre goes last, above every wedge.
        DrawCentre(context, palette);
    }

    private void DrawCentre(DrawingContext context, SpaceTheme palette)
    {
        var root = Root;
        if (root is null || _inner <= 0)
            return;

        // Hovering the centre adds an outline and changes the hint text.
        var back = ReferenceEquals(HoverNode, root);
        context.DrawEllipse(palette.CentreFill,
            back ? new ImmutablePen(palette.TextSecondary.ToImmutable(), 1) : null,
            _centre, _inner - 2, _inner - 2);

        // With a hole of radius 52 this gives (52 - 10) * 1.7 = 71.4.
        var width = (_inner - 10) * 1.7;
        var name = Text(root.Name, 13, palette.TextPrimary, width, FontWeight.SemiBold);
        var size = Text(root.BytesText, 18, palette.TextPrimary, width, FontWeight.SemiBold);
        // The hint appears only when there is a parent to go back to and the hole is large enough
        // to hold a third line.
        var hint = root.Parent is not null && _inner > 52
            ? Text(back ? "Click to go back out" : "Back: click here", 11, palette.TextSecondary, width, FontWeight.Normal)
            : null;

        var height = name.Height + size.Height + (hint?.Height ?? 0);
        // The block is centred vertically, with the size above the name and the hint below, each
        // centred horizontally.
        var y = _centre.Y - height / 2;
        context.DrawText(size, new Point(_centre.X - size.WidthIncludingTrailingWhitespace / 2, y));
        y += size.Height;
        context.DrawText(name, new Point(_centre.X - name.WidthIncludingTrailingWhitespace / 2, y));
        y += name.Height;
        if (hint is not null)
            context.DrawText(hint, new Point(_centre.X - hint.WidthIncludingTrailingWhitespace / 2, y));
    }

    private void EnsureLayout(Rect bounds)
    {
        if (_laidOut && _laidOutFor == bounds.Size)
            return;

        _arcs.Clear();
        _laidOut = true;
        _laidOutFor = bounds.Size;
        _centre = bounds.Center;

        var radius = Math.Min(bounds.Width, bounds.Height) / 2 - MarginSize;
        var root = Root;
        // The arc list stays empty and both radii are zero, so drawing, DrawCentre and HitTest
        // find nothing to do.
        if (root is null || radius <= 20)
        {
            _inner = 0;
            _ring = 0;
            return;
        }

        // A root without loaded children yields depth 0, which still gets one ring.
        _rings = Math.Clamp(DepthOf(root, 0), 1, MaxRings);
        _inner = Math.Max(28, radius * CentreShare);
        _ring = (radius - _inner) / _rings;

        // The root's children share the full circle in ring 1.
        Place(root, 0, 360, 1, SpacePalette.Remainder);
    }

    private const double MarginSize = 6;

    /// <summary>
    /// Counts a level for every loaded node that has children, even if none of them are loaded; it
    /// stops once MaxRings is reached.
    /// </summary>
    private static int DepthOf(SpaceNode node, int depth)
    {
        if (depth >= MaxRings || !node.IsLoaded || node.Children.Count == 0)
            return depth;

        var deepest = depth + 1;
        foreach (var child in node.Children)
        {
            if (!child.IsLoaded)
                continue;
            deepest = Math.Max(deepest, DepthOf(child, depth + 1));
            if (deepest >= MaxRings)
                break;
        }
        return deepest;
    }

    private void Place(SpaceNode parent, double start, double sweep, int ring, Color family)
    {
        var children = parent.Children;
        // Dividing by the larger total leaves unused angle when the children add up to less than
        // the parent. For example, a parent of 100 with children of 30 and 20 gives wedges of 108
        // and 72 degrees, leaving 180 degrees blank.
        var total = Math.Max(parent.Bytes, children.Sum(child => child.Bytes));
        if (total <= 0 || ring > _rings)
            return;

        var cursor = start;
        for (var i = 0; i < children.Count; i++)
        {
            var child = children[i];
            var share = sweep * child.Bytes / total;
            // A wedge below MinSweep is dropped along with its subtree, but the cursor still
            // advances, so its siblings keep their true angles.
            if (share >= MinSweep)
            {
                var fill = FamilyOf(child, i, ring, family);
                var color = FillOf(child, fill, ring);
                var inner = _inner + (ring - 1) * _ring;
                var outer = inner + _ring;

                var (label, at) = Label(child, cursor, share, inner, outer, color);
                _arcs.Add(new Arc(child, ring, cursor, share,
                    Segment(cursor, share, inner + 1, outer - 1),
                    new ImmutableSolidColorBrush(color), label, at));

                // The child's subdivision stays inside its own wedge and inherits its family
                // colour.
                if (child.IsLoaded && ring < _rings)
                    Place(child, cursor, share, ring + 1, fill);
            }
            cursor += share;
        }
    }

    /// <summary>The folder's name sits at the middle of its wedge, where the angle has
    /// room, and is left out when the wedge is too small or too skinny to hold it.</summary>
    private (FormattedText? Label, Point At) Label(SpaceNode node, double start, double sweep, double inner, double outer, Color fill)
    {
        var middle = (inner + outer) / 2;
        var arcLength = middle * sweep * Math.PI / 180;
        var thickness = outer - inner;
        // Remainder wedges need twice the arc length before they get a name.
        if (thickness < 18 || arcLength < 40 || (node.IsRemainder && arcLength < 80))
            return (null, default);

        // The widest single-line run of the name along the label's own direction, against the
        // space left across (one label has to fit inside one wedge).
        var angle = (start + sweep / 2) * Math.PI / 180;
        var sin = Math.Abs(Math.Sin(angle));
        var cos = Math.Abs(Math.Cos(angle));
        var along = double.MaxValue;
        // The label is horizontal text about 15 high, tilted against the wedge's middle direction.
        // Radially it needs width·sin + 15·cos within the thickness minus 6, so at three o'clock
        // the width is limited to thickness - 6.
        if (sin > 0.01)
            along = Math.Min(along, (thickness - 6 - 15 * cos) / sin);
        if (cos > 0.01)
            along = Math.Min(along, (Math.Min(arcLength, 2 * middle) - 8 - 15 * sin) / cos);
        // Under 28 px no useful name fits, and the second test catches a line height too tall for
        // the ring.
        if (along < 28 || 15 * cos + 4 > thickness)
            return (null, default);

        var label = Text(node.Name, 11.5, new ImmutableSolidColorBrush(SpacePalette.TextOn(fill)), along, FontWeight.SemiBold);

        var at = Polar(start + sweep / 2, middle);
        // The text is centred on the wedge's middle point.
        return (label, new Point(at.X - label.WidthIncludingTrailingWhitespace / 2, at.Y - label.Height / 2));
    }

    private StreamGeometry Segment(double start, double sweep, double inner, double outer)
    {
        // Each side loses up to 0.4 degrees, or 12% of the sweep for thin wedges: a 2-degree sweep
        // loses 0.24 per side.
        var gap = Math.Min(0.4, sweep * 0.12);
        var start0 = start + gap;
        var sweep0 = Math.Max(0.01, sweep - 2 * gap);

        var geometry = new StreamGeometry();
        using var c = geometry.Open();

        if (sweep0 >= 359.9)
        {
            // A single folder that fills the whole ring: each circle is drawn as two half-circles.
            c.BeginFigure(Polar(0, outer), true);
            c.ArcTo(Polar(180, outer), new Size(outer, outer), 0, false, SweepDirection.Clockwise);
            c.ArcTo(Polar(0, outer), new Size(outer, outer), 0, false, SweepDirection.Clockwise);
            c.EndFigure(true);

            c.BeginFigure(Polar(0, inner), true);
            c.ArcTo(Polar(180, inner), new Size(inner, inner), 0, false, SweepDirection.CounterClockwise);
            c.ArcTo(Polar(0, inner), new Size(inner, inner), 0, false, SweepDirection.CounterClockwise);
            c.EndFigure(true);
            return geometry;
        }

        // The large-arc flag chooses the longer way round once the sweep passes 180 degrees.
        var large = sweep0 > 180;
        // The outline runs out along the start edge, clockwise along the outer rim, in along the
        // end edge, and back counterclockwise along the inner rim.
        c.BeginFigure(Polar(start0, inner), true);
        c.LineTo(Polar(start0, outer), true);
        c.ArcTo(Polar(start0 + sweep0, outer), new Size(outer, outer), 0, large, SweepDirection.Clockwise);
        c.LineTo(Polar(start0 + sweep0, inner), true);
        c.ArcTo(Polar(start0, inner), new Size(inner, inner), 0, large, SweepDirection.CounterClockwise);
        c.EndFigure(true);
        return geometry;
    }

    /// <summary>Degrees run clockwise from twelve o'clock.</summary>
    private Point Polar(double degrees, double radius)
    {
        var angle = degrees * Math.PI / 180;
        // Y subtracts because screen y grows downward: 0 degrees is straight up and 90 is to the
        // right.
        return new Point(_centre.X + radius * Math.Sin(angle), _centre.Y - radius * Math.Cos(angle));
    }

    /// <summary>
    /// Geometry, brush and label are built once during layout, so DrawChart only replays them.
    /// </summary>
    private sealed record Arc(SpaceNode Node, int Ring, double Start, double Sweep,
        Geometry Shape, IBrush Fill, FormattedText? Label, Point LabelAt);
}
