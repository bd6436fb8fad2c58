using System.Collections.ObjectModel;
using System.Globalization;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>An all-day bar placed across columns in the lanes above the time grid; a bar cut off on its left says that it continues.</summary>
public sealed class CalendarSpanItemViewModel : Valdetec.Desktop.Controls.ICalendarLanePlacement {
	/// <summary>True when the bar ends in the visible window, which rounds its right corners.</summary>
	private readonly bool roundRight;

	public CalendarSpanItemViewModel(
		CalendarEventViewModel item,
		int column,
		int span,
		int lane,
		int columns,
		bool roundLeft,
		bool roundRight) {
		// Kept private because it only shapes the corners and the ring. Callers read RoundLeft to
		// tell a continued bar.
		this.roundRight = roundRight;
		Event = item;
		Column = column;
		Span = span;
		Lane = lane;
		Columns = columns;
		RoundLeft = roundLeft;
	}

	public CalendarEventViewModel Event { get; }

	public int Column { get; }

	public int Span { get; }

	public int Lane { get; }

	public int Columns { get; }

	public bool RoundLeft { get; }

	/// <summary>
	/// Only the right corners round, and only when the bar ends inside the window.
	/// </summary>
	public Avalonia.CornerRadius BarCorners => roundRight ? new(0, 4, 4, 0) : new(0);

	public Avalonia.Thickness BarBorder => new(RoundLeft ? 3 : 0, 0, 0, 0);

	public Avalonia.Thickness RingThickness => new(
		RoundLeft ? 2 : 0,
		2,
		roundRight ? 2 : 0,
		2);

	/// <summary>
	/// A bar cut off on its left starts with "Continues · " because its true start lies before the
	/// visible columns.
	/// </summary>
	public string Text => RoundLeft ? Event.Title : "Continues · " + Event.Title;
}

/// <summary>A timed event placed on the day-time grid as a rectangle.</summary>
public sealed class CalendarTimedItemViewModel : Valdetec.Desktop.Controls.ICalendarTimePlacement {
	public CalendarTimedItemViewModel(
		CalendarEventViewModel item,
		int column,
		int columns,
		double startMinutes,
		double endMinutes,
		int subColumn,
		int subColumns) {
		Event = item;
		Column = column;
		Columns = columns;
		StartMinutes = startMinutes;
		EndMinutes = endMinutes;
		SubColumn = subColumn;
		SubColumns = subColumns;
	}

	public CalendarEventViewModel Event { get; }

	public int Column { get; }

	public int Columns { get; }

	public double StartMinutes { get; }

	public double EndMinutes { get; }

	public int SubColumn { get; }

	public int SubColumns { get; }

	/// <summary>True when the rectangle is too short for a time line beneath its title.</summary>
	public bool IsShort => EndMinutes - StartMinutes < 45;

	public bool IsTall => !IsShort;

	/// <summary>
	/// Wraps while the grid has fewer than 21 narrow sub-columns in total. Seven days with 3
	/// sub-columns gives 21, so the title stays on one line. One day with 4 gives 4, so it wraps.
	/// </summary>
	public Avalonia.Media.TextWrapping TitleWrapping =>
		Columns * SubColumns < 21 ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap;

	/// <summary>
	/// The place line appears only on blocks of at least 75 minutes that have a place.
	/// </summary>
	public bool ShowsPlace => EndMinutes - StartMinutes >= 75 && Event.HasPlace;

	/// <summary>The full range for the accessible name; the rectangle's own time line says only the start.</summary>
	public string TimeText
		=> Event.LocalStart is { } start && Event.LocalEnd is { } end && end > start
			? $"{start:t} – {end:t}"
			: Event.ShortTimeText;

	/// <summary>A short timed event's line joined onto its title, so the only place that hour appears is not clipped out of view.</summary>
	public string InlineTimeText => Event.LocalStart is { } start
		? ", " + start.ToString("t", CultureInfo.CurrentCulture)
		: string.Empty;
}

/// <summary>
/// An overflow marker in one day's column of the all-day lanes, counting the bars that found no lane.
/// </summary>
public sealed class CalendarSpanMoreViewModel : Valdetec.Desktop.Controls.ICalendarLanePlacement {
	public CalendarSpanMoreViewModel(CalendarDayViewModel day, int column, int lane, int columns, int count) {
		Day = day;
		Column = column;
		Lane = lane;
		Columns = columns;
		Count = count;
	}

	public CalendarDayViewModel Day { get; }

	public int Column { get; }

	/// <summary>
	/// The overflow marker always fills exactly one day column.
	/// </summary>
	public int Span => 1;

	public int Lane { get; }

	public int Columns { get; }

	public int Count { get; }

	public string Text => $"+{Count} more";

	public string AccessibleName => $"{Count} more all-day events on {Day.LongTitle}";
}

/// <summary>The shared day-time grid behind Week and Day.</summary>
public sealed class CalendarTimeGridViewModel {
	/// <summary>Hour labels across the 24-hour axis, written in the reader's own time format.</summary>
	public static IReadOnlyList<string> HourLabels { get; } = new ReadOnlyCollection<string>(
		Enumerable.Range(0, 24).Select(HourLabel).ToList());

	/// <summary>
	/// Hour 0 is blank, so the top edge of the grid has no label. HourLabels calls this once per
	/// process, so a later culture change is not reflected.
	/// </summary>
	internal static string HourLabel(int hour) {
		if (hour == 0) {
			return string.Empty;
		}
		var pattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
		// A short-time pattern with no "t" means a 24-hour culture, giving "13:00". Otherwise the
		// designator keeps the culture's side, giving "1 PM" or "PM 1".
		var format = !pattern.Contains('t', StringComparison.Ordinal) ? "HH:mm"
			: pattern.TrimStart().StartsWith('t') ? "tt h" : "h tt";
		return DateTime.Today.AddHours(hour).ToString(format, CultureInfo.CurrentCulture);
	}

	public CalendarTimeGridViewModel(
		IReadOnlyList<CalendarDayViewModel> days,
		IReadOnlyList<Valdetec.Desktop.Controls.ICalendarLanePlacement> spans,
		int spanLanes,
		IReadOnlyList<CalendarTimedItemViewModel> timed,
		int todayColumn,
		double nowMinutes,
		double firstMinutes) {
		Days = days;
		Spans = spans;
		SpanLanes = spanLanes;
		Timed = timed;
		TodayColumn = todayColumn;
		NowMinutes = nowMinutes;
		FirstMinutes = firstMinutes;
	}

	public IReadOnlyList<CalendarDayViewModel> Days { get; }

	public int Columns => Days.Count;

	public IReadOnlyList<Valdetec.Desktop.Controls.ICalendarLanePlacement> Spans { get; }

	public int SpanLanes { get; }

	public bool HasSpans => Spans.Count > 0;

	public IReadOnlyList<CalendarTimedItemViewModel> Timed { get; }

	public int TodayColumn { get; }

	public double NowMinutes { get; }

	public double FirstMinutes { get; }
}

/// <summary>One day of the year overview, a heat square whose shade steps carry the count rather than leaving it to a tooltip or color alone.</summary>
public sealed class CalendarYearDayViewModel {
	public CalendarYearDayViewModel(DateTime date, bool isInMonth, int count, bool isToday, bool isBackupDay) {
		Date = date;
		IsInMonth = isInMonth;
		Count = count;
		IsToday = isToday;
		IsBackupDay = isBackupDay;
	}

	public DateTime Date { get; }

	/// <summary>
	/// Padding days carry no number and, through the IsLevel flags, no shade.
	/// </summary>
	public string DayNumber => IsInMonth ? Date.Day.ToString(CultureInfo.CurrentCulture) : string.Empty;

	public bool IsInMonth { get; }

	public int Count { get; }

	public bool IsToday { get; }

	/// <summary>True for the day the backup was made.</summary>
	public bool IsBackupDay { get; }

	/// <summary>0 has no event, then one, two to three, four or more.</summary>
	public int Level => Count switch {
		0 => 0,
		1 => 1,
		<= 3 => 2,
		_ => 3,
	};

	public bool IsLevel1 => IsInMonth && Level == 1;

	public bool IsLevel2 => IsInMonth && Level == 2;

	public bool IsLevel3 => IsInMonth && Level == 3;

	public string AccessibleName => $"{Date:D} · {SizeFormat.Count(Count, "event")}";
}

/// <summary>
/// One month of the year overview, tappable as a whole so a wide card behaves as a single large target.
/// </summary>
public sealed class CalendarYearMonthViewModel {
	public CalendarYearMonthViewModel(
		DateTime month,
		IReadOnlyList<CalendarYearDayViewModel> days,
		int count) {
		Month = month;
		Days = days;
		Count = count;
	}

	public DateTime Month { get; }

	public string Title => Month.ToString("MMMM", CultureInfo.CurrentCulture);

	public IReadOnlyList<CalendarYearDayViewModel> Days { get; }

	public int Count { get; }

	/// <summary>
	/// Empty when the month has no events, while AccessibleName still says the count aloud.
	/// </summary>
	public string CountText => Count == 0 ? string.Empty : SizeFormat.Count(Count, "event");

	public string AccessibleName => $"{Month:MMMM yyyy}, {SizeFormat.Count(Count, "event")}. Open the month";
}

/// <summary>The header of one day group in the year overview's rolling agenda.</summary>
public sealed class CalendarAgendaHeaderViewModel {
	private readonly int count;

	public CalendarAgendaHeaderViewModel(
		DateTime date,
		bool isToday,
		bool isBackupDay,
		int count) {
		this.count = count;
		Date = date;
		IsToday = isToday;
		IsBackupDay = isBackupDay;
	}

	public DateTime Date { get; }

	public string Title => Date.ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture);

	public bool IsToday { get; }

	public bool IsBackupDay { get; }

	/// <summary>
	/// When the day is both today and the backup day, "Today" wins the badge.
	/// </summary>
	public string Badge => IsToday ? "Today" : IsBackupDay ? "Backup made" : string.Empty;

	public bool HasBadge => IsToday || IsBackupDay;

	public string CountText => SizeFormat.Count(count, "event");

	/// <summary>A header only announces the beginning of its group.</summary>
	public bool IsSelectable => false;
}
