using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Valdetec.Desktop.Charts;

namespace Valdetec.Desktop.Views;

/// <summary>
/// One chart drawn from its <see cref="ChartModel"/> in the theme's chart palette, with the main
/// series in <see cref="Accent"/> where one is given, and the slot under the pointer read out.
/// </summary>
public sealed class ChartView : Control
{
    public static readonly StyledProperty<ChartModel?> ModelProperty =
        AvaloniaProperty.Register<ChartView, ChartModel?>(nameof(Model));

    public static readonly StyledProperty<Color?> AccentProperty =
        AvaloniaProperty.Register<ChartView, Color?>(nameof(Accent));

    /// <summary>
    /// This is the layout from the last draw. It is null when nothing was drawn, so hovering finds
    /// no slot.
    /// </summary>
    private ChartLayout? _layout;
    /// <summary>
    /// This is the slot under the pointer, or null when there is none.
    /// </summary>
    private int? _hover;
    private Point? _cursor;

    static ChartView()
    {
        // A new Model or Accent redraws the chart without a layout pass.
        AffectsRender<ChartView>(ModelProperty, AccentProperty);
        // Charts are focusable by default, so the keyboard can reach them.
        FocusableProperty.OverrideDefaultValue<ChartView>(true);
    }

    public ChartModel? Model
    {
        get => GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    public Color? Accent
    {
        get => GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // The transparent fill makes the whole bounds hit-testable, so pointer moves arrive over
        // the empty parts of the chart too.
        context.FillRectangle(Brushes.Transparent, bounds);
        // An empty model or a zero-sized control draws nothing and clears the layout, which stops
        // hover lookups.
        if (Model is not { Count: > 0 } model || bounds.Width <= 0 || bounds.Height <= 0)
        {
            _layout = null;
            return;
        }
        // The palette is resolved on every draw, so a switch of theme variant shows on the next
        // render.
        var palette = ChartPalette.For(this, ActualThemeVariant).WithMain(Accent);
        _layout = ChartRenderer.Draw(context, bounds, model, palette, _hover, _cursor);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        _cursor = e.GetPosition(this);
        // The slot is looked up in the geometry of the last draw.
        var hover = _layout?.IndexAt(_cursor.Value);
        _hover = hover;
        // The cursor position is drawn as well, so every move redraws, even within the same slot.
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _hover = null;
        _cursor = null;
        InvalidateVisual();
    }
}

/// <summary>
/// Lays its children out in equal columns, as many as fit at <see cref="MinColumnWidth"/>,
/// row after row, <see cref="Spacing"/> apart.
/// </summary>
public sealed class ChartGridPanel : Panel
{
    public static readonly StyledProperty<double> MinColumnWidthProperty =
        AvaloniaProperty.Register<ChartGridPanel, double>(nameof(MinColumnWidth), 270);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<ChartGridPanel, double>(nameof(Spacing), 12);

    static ChartGridPanel() => AffectsMeasure<ChartGridPanel>(MinColumnWidthProperty, SpacingProperty);

    public double MinColumnWidth
    {
        get => GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>
    /// n columns need n·min + (n−1)·spacing, so adding spacing to both sides gives n. For example,
    /// width 852, min 270 and spacing 12 give (852+12)/282 = 3.06, so 3 columns. The result is
    /// always at least 1.
    /// </summary>
    internal static int ColumnsFor(double width, double minColumn, double spacing) =>
        double.IsInfinity(width) || minColumn <= 0 ? 1 : Math.Max(1, (int)((width + spacing) / (minColumn + spacing)));

    /// <summary>
    /// For example, width 852 and 3 columns with spacing 12 give (852−24)/3 = 276 each. An
    /// unbounded width uses MinColumnWidth.
    /// </summary>
    private double ColumnWidth(double width, int columns) =>
        double.IsInfinity(width) ? MinColumnWidth : Math.Max(0, (width - (columns - 1) * Spacing) / columns);

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = ColumnsFor(availableSize.Width, MinColumnWidth, Spacing);
        var columnWidth = ColumnWidth(availableSize.Width, columns);
        double height = 0, row = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(columnWidth, double.PositiveInfinity));
            row = Math.Max(row, Children[i].DesiredSize.Height);
            // A row closes at its last column or at the last child, so a short final row still
            // counts.
            if (i % columns == columns - 1 || i == Children.Count - 1)
            {
                // Spacing goes above every row but the first.
                height += row + (i >= columns ? Spacing : 0);
                row = 0;
            }
        }
        // Fewer children than columns gives a narrower desired width. For example, 2 cards at 276
        // with spacing 12 give 564. With no children the width is still one column.
        var used = Math.Min(columns, Math.Max(1, Children.Count));
        return new Size(used * columnWidth + (used - 1) * Spacing, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = ColumnsFor(finalSize.Width, MinColumnWidth, Spacing);
        var columnWidth = ColumnWidth(finalSize.Width, columns);
        double y = 0;
        for (int start = 0; start < Children.Count; start += columns)
        {
            var end = Math.Min(start + columns, Children.Count);
            double row = 0;
            for (int i = start; i < end; i++)
                row = Math.Max(row, Children[i].DesiredSize.Height);
            for (int i = start; i < end; i++)
                Children[i].Arrange(new Rect((i - start) * (columnWidth + Spacing), y, columnWidth, row));
            y += row + Spacing;
        }
        return finalSize;
    }
}

/// <summary>
/// Holds its DataContext back from its template until it is first scrolled into view, so a long
/// page builds only the charts that are seen.
/// </summary>
public class DeferredUntilSeen : ContentControl
{
    private bool _seen;

    public DeferredUntilSeen()
    {
        EffectiveViewportChanged += (_, e) =>
        {
            // A zero-sized viewport, as when collapsed or not yet laid out, does not count as
            // seen. Once seen, content is never withdrawn.
            if (!_seen && e.EffectiveViewport.Width > 0 && e.EffectiveViewport.Height > 0
                && e.EffectiveViewport.Intersects(new Rect(Bounds.Size)))
            {
                _seen = true;
                // Setting Content is what lets ContentTemplate build the tree.
                Content = DataContext;
            }
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Before the first sighting, DataContext changes stay out of Content.
        if (_seen)
            Content = DataContext;
    }
}

/// <summary>
/// A section's grid of chart cards, deferred until seen; before that it keeps the height its
/// <see cref="Count"/> cards will take, so the page's scroll length does not jump.
/// </summary>
public sealed class DeferredChartGrid : DeferredUntilSeen
{
    public static readonly StyledProperty<int> CountProperty =
        AvaloniaProperty.Register<DeferredChartGrid, int>(nameof(Count));

    public static readonly StyledProperty<double> CardHeightProperty =
        AvaloniaProperty.Register<DeferredChartGrid, double>(nameof(CardHeight), 118);

    /// <summary>
    /// The property is shared with ChartGridPanel, so the placeholder computes columns from the
    /// same values and style setters.
    /// </summary>
    public static readonly StyledProperty<double> MinColumnWidthProperty =
        ChartGridPanel.MinColumnWidthProperty.AddOwner<DeferredChartGrid>();

    public static readonly StyledProperty<double> SpacingProperty =
        ChartGridPanel.SpacingProperty.AddOwner<DeferredChartGrid>();

    static DeferredChartGrid() =>
        AffectsMeasure<DeferredChartGrid>(CountProperty, CardHeightProperty, MinColumnWidthProperty, SpacingProperty);

    public int Count
    {
        get => GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public double CardHeight
    {
        get => GetValue(CardHeightProperty);
        set => SetValue(CardHeightProperty, value);
    }

    public double MinColumnWidth
    {
        get => GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = base.MeasureOverride(availableSize);
        // Once content is built, or with no cards, the real measured size is used.
        if (Content is not null || Count <= 0)
            return size;
        var columns = ChartGridPanel.ColumnsFor(availableSize.Width, MinColumnWidth, Spacing);
        // This is a ceiling division. For example, 7 cards in 3 columns give 3 rows, and with card
        // height 118 and spacing 12 that is 3·118 + 2·12 = 378.
        var rows = (Count + columns - 1) / columns;
        return new Size(size.Width, Math.Max(size.Height, rows * CardHeight + (rows - 1) * Spacing));
    }
}
