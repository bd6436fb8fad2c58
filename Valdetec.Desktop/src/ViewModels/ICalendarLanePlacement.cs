namespace Valdetec.Desktop.Controls;

/// <summary>
/// Where a bar sits in the all-day lanes of a day or week: its first day column, how many columns
/// it spans, its lane from the top, and how many day columns the row has.
/// </summary>
public interface ICalendarLanePlacement
{
    int Column { get; }

    int Span { get; }

    int Lane { get; }

    int Columns { get; }
}
