using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One cell of the month grid. It can be a day from outside the current month, when the grid must fill its own weeks, and it knows whether that day holds the backup being inspected so the cell can carry its copy of the marker.
/// </summary>
public sealed partial class CalendarDayViewModel : ViewModelBase {
	/// <summary>Built by the owning view model so the row layout happens once per refresh rather than on every property read during rendering.</summary>
	internal CalendarDayViewModel(
		DateTime date,
		IReadOnlyList<CalendarEventViewModel> events,
		bool inCurrentMonth,
		IReadOnlyList<CalendarSlotViewModel> slots) {
		Date = date;
		Events = events;
		IsInCurrentMonth = inCurrentMonth;
		Slots = slots;
		// Spacers are skipped, so PreviewEvents lists only the events that won a row on this tile,
		// in row order.
		var items = new List<CalendarEventViewModel>();
		items.AddRange(slots.Where(slot => slot.Event is not null).Select(slot => slot.Event!));
		// The read-only wrapper keeps callers from casting back to the list and changing the
		// preview.
		PreviewEvents = new ReadOnlyCollection<CalendarEventViewModel>(items);
	}

	public DateTime Date { get; }

	/// <summary>Day-of-month text, kept separate so the view can lay it out on its own line.</summary>
	public string DayNumber => Date.Day.ToString(CultureInfo.CurrentCulture);

	/// <summary>Abbreviated weekday name for the tile's header.</summary>
	public string DayName => Date.ToString("ddd", CultureInfo.CurrentCulture);

	/// <summary>Full weekday and date, the sentence used to announce a tile's contents.</summary>
	public string LongTitle => Date.ToString("dddd, MMMM d", CultureInfo.CurrentCulture);

	/// <summary>
	/// Checked against the clock on every read, with no change notification. It matches only when
	/// Date has no time part.
	/// </summary>
	public bool IsToday => Date == DateTime.Today;

	public bool IsWeekend => Date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

	/// <summary>Padding days from the neighboring months are dimmed rather than hidden, so the grid stays rectangular and date-complete.</summary>
	public bool IsInCurrentMonth { get; }

	/// <summary>True for the day the inspected backup was made.</summary>
	public bool IsBackupDay { get; init; }

	public IReadOnlyList<CalendarEventViewModel> Events { get; }

	/// <summary>The placed row-segments behind the tile, shared with the siblings the same bars landed on.</summary>
	public IReadOnlyList<CalendarSlotViewModel> Slots { get; }

	/// <summary>The events that occupy the tile's slots, in slot order.</summary>
	public IReadOnlyList<CalendarEventViewModel> PreviewEvents { get; }

	/// <summary>
	/// Counts every event of the day, including those with no slot, so the spoken total matches the
	/// "+n" badge.
	/// </summary>
	public string AccessibleName => IsBackupDay
		? $"{Date:D} · {SizeFormat.Count(Events.Count, "event")} · the day this backup was made"
		: $"{Date:D} · {SizeFormat.Count(Events.Count, "event")}";

	/// <summary>
	/// The only mutable state on the tile. It is observable so selection can move without
	/// rebuilding the grid.
	/// </summary>
	[ObservableProperty]
	public partial bool IsSelected { get; set; }

	/// <summary>
	/// Events that got no slot. For example, 5 events with 3 placed gives 2. It is clamped so the
	/// badge never goes negative.
	/// </summary>
	public int HiddenCount => Math.Max(0, Events.Count - PreviewEvents.Count);

	public bool HasHidden => HiddenCount > 0;
}
