namespace Valdetec.Desktop.Controls;

/// <summary>
/// Where a timed item sits in a day or week grid: its day column of how many, its start and end
/// in minutes from midnight, and its lane among the items that overlap it.
/// </summary>
public interface ICalendarTimePlacement
{
    int Column { get; }

    int Columns { get; }

    double StartMinutes { get; }

    double EndMinutes { get; }

    int SubColumn { get; }

    int SubColumns { get; }
}
