using Avalonia;
using Avalonia.Controls;

namespace Valdetec.Desktop.Controls;

/// <summary>
/// Absolutely positions calendar cards without creating a layout feedback loop.
/// </summary>
/// <remarks>
/// Each card's DataContext gives its placement. The panel is 24 hours tall, and every card
/// is measured and arranged in the slot its column, lane, start and end give it.
/// </remarks>
public sealed class CalendarTimePanel : Panel
{
    public static readonly StyledProperty<double> HourHeightProperty =
        AvaloniaProperty.Register<CalendarTimePanel, double>(nameof(HourHeight), 48);

    public const double MinimumHeight = 20;

    /// <summary>
    /// A new hour height re-measures the panel, which also re-arranges every card.
    /// </summary>
    static CalendarTimePanel() =>
        AffectsMeasure<CalendarTimePanel>(HourHeightProperty);

    /// <summary>The height of one hour.</summary>
    public double HourHeight
    {
        get => GetValue(HourHeightProperty);
        set => SetValue(HourHeightProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite width becomes 0, so the panel reports a finite size. Cards then get the
        // 4-pixel minimum width.
        double width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
        // Measure every card against its own column and overlap lane.
        foreach (Control child in Children)
        {
            // A child whose DataContext is not a placement is never measured or arranged.
            if (child.DataContext is ICalendarTimePlacement placement)
            {
                Rect slot = SlotFor(placement, width);
                child.Measure(slot.Size);
            }
        }

        // The height depends only on HourHeight and never on a card, so a card's size cannot feed
        // back into this measure. At the default 48, that is 1152.
        return new Size(width, HourHeight * 24);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (Control child in Children)
        {
            if (child.DataContext is ICalendarTimePlacement placement)
            {
                // Arrange uses the final width, which may differ from the width measured with.
                child.Arrange(SlotFor(placement, finalSize.Width));
            }
        }

        return finalSize;
    }

    /// <summary>The card's column, then its lane within that column, over its time span.</summary>
    private Rect SlotFor(ICalendarTimePlacement placement, double width)
    {
        // Math.Max keeps a zero column or lane count from dividing by zero.
        double columnWidth = width / Math.Max(1, placement.Columns);
        double laneWidth = columnWidth / Math.Max(1, placement.SubColumns);
        // The 1-pixel inset and the 3-pixel width cut below leave a 2-pixel gap between
        // neighbouring lanes.
        double x = (placement.Column * columnWidth) + (placement.SubColumn * laneWidth) + 1;
        double y = placement.StartMinutes / 60d * HourHeight;
        // Minutes map to pixels. At 48 per hour, 9:00 to 9:30 gives y = 432 and height 24 - 1 =
        // 23, and a shorter span still gets 20.
        double height = Math.Max(MinimumHeight, ((placement.EndMinutes - placement.StartMinutes) / 60d * HourHeight) - 1);
        // The card is cut at the end of the day, but never below MinimumHeight. A card starting at
        // minute 1435 keeps 20 pixels and runs past the panel.
        height = Math.Min(height, Math.Max(MinimumHeight, (HourHeight * 24) - y));
        return new Rect(x, y, Math.Max(4, laneWidth - 3), height);
    }
}
