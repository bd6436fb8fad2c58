namespace Valdetec.Desktop.ViewModels;

/// <summary>One cell of a month week: a spacer when no event occupies that cell on that row, else the event's slice in that cell.</summary>
public sealed class CalendarSlotViewModel {
	private CalendarSlotViewModel(
		CalendarEventViewModel? item,
		bool roundLeft,
		bool roundRight,
		bool showTitle) {
		Event = item;
		RoundLeft = roundLeft;
		RoundRight = roundRight;
		ShowTitle = showTitle;
	}

	/// <summary>One shared instance serves every spacer.</summary>
	public static CalendarSlotViewModel Spacer { get; } = new(null, false, false, false);

	/// <summary>
	/// Dots always show their title. A bar shows it on its first day and again at the start of each
	/// row, so a span that wraps into the next week is labeled on both rows.
	/// </summary>
	internal static CalendarSlotViewModel For(CalendarEventViewModel item, DateTime day, bool isRowStart)
		=> new(item,
			roundLeft: item.FirstDay == day,
			roundRight: item.LastDay == day,
			showTitle: (!item.ShowsAsBar || item.FirstDay == day) || isRowStart);

	/// <summary>Null renders an invisible square that keeps the other bars in their rows; width comes free from the grid's shared Auto column.</summary>
	public CalendarEventViewModel? Event { get; }

	public bool IsSpacer => Event is null;

	public bool IsBar => Event is { ShowsAsBar: true };

	public bool IsDot => Event is { ShowsAsBar: false };

	public bool RoundLeft { get; }

	public bool RoundRight { get; }

	public bool ShowTitle { get; }

	public string BarText => ShowTitle && Event is { } item ? item.Title : string.Empty;

	/// <summary>Pulls the bar flush across the column gaps so a span reads as one continuous capsule; the far edges keep their inset.</summary>
	public Avalonia.Thickness BarMargin => new(
		left: RoundLeft ? 0 : -4,
		top: 1,
		right: RoundRight ? 0 : -5,
		bottom: 1);

	/// <summary>Corners belong to the slice, not the event, or a week that starts mid-span would draw rounded edges on both sides.</summary>
	public Avalonia.CornerRadius BarCorners => RoundRight
		? new(0, 4, 4, 0)
		: new(0);

	/// <summary>The calendar's tint rail, drawn on the slice that opens the span.</summary>
	public Avalonia.Thickness BarBorder => new(RoundLeft ? 3 : 0, 0, 0, 0);

	/// <summary>
	/// Dots get a plain 1-unit vertical margin. Bars reuse BarMargin so the selection ring covers
	/// the same stretched extent as the bar.
	/// </summary>
	public Avalonia.Thickness RingMargin => IsBar ? BarMargin : new(0, 1);

	/// <summary>
	/// Left and right sides are drawn only on the span's first and last slices, so a multi-cell bar
	/// gets one continuous outline.
	/// </summary>
	public Avalonia.Thickness RingThickness => IsBar
		? new(RoundLeft ? 2 : 0, 2, RoundRight ? 2 : 0, 2)
		: new(2);

	/// <summary>
	/// CornerRadius runs top-left, top-right, bottom-right, bottom-left, so each end rounds only
	/// where the span actually starts or stops.
	/// </summary>
	public Avalonia.CornerRadius RingCorners => IsBar
		? new(RoundLeft ? 4 : 0, RoundRight ? 4 : 0, RoundRight ? 4 : 0, RoundLeft ? 4 : 0)
		: new(4);
}
