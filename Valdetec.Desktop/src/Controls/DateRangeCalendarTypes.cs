using System;

namespace Valdetec.Desktop.Controls;

/// <summary>What a click on a <see cref="DateRangeCalendar"/> completes, and the view it resets to.</summary>
public enum DateRangeCalendarPick
{
    /// <summary>Two days, or a drag, make a range.</summary>
    Range,

    /// <summary>One day is the whole range.</summary>
    Day,

    /// <summary>A month is picked from the months view.</summary>
    Month,

    /// <summary>A year is picked from the years view.</summary>
    Year,
}

/// <summary>Which grid a <see cref="DateRangeCalendar"/> shows.</summary>
public enum DateRangeCalendarView
{
    Days,
    Months,
    Years,
}

/// <summary>How a <see cref="DateRangeCalendarCell"/> is drawn; several can hold at once.</summary>
[Flags]
public enum DateRangeCellStates
{
    None = 0,
    Today = 1 << 0,
    OutsideMonth = 1 << 1,
    OutsideData = 1 << 2,
    RowStart = 1 << 3,
    RowEnd = 1 << 4,
    Cap = 1 << 5,
    BandLeft = 1 << 6,
    BandRight = 1 << 7,
    PreviewCap = 1 << 8,
    PreviewLeft = 1 << 9,
    PreviewRight = 1 << 10,
}

/// <summary>The first and last day of a range or period picked on a <see cref="DateRangeCalendar"/>.</summary>
public sealed class DateRangePickedEventArgs(DateTime start, DateTime end) : EventArgs
{
    public DateTime Start { get; } = start;

    public DateTime End { get; } = end;
}
