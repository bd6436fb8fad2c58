// One day of the timeline view-model: its date, its heading and how many entries it holds.

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One day in the calendar column on the timeline: the local date to switch to, the heading shown
/// for it, and how many activity entries it has.
/// </summary>
public sealed class TimelineDayViewModel
{
    public TimelineDayViewModel(DateOnly day, string countText)
    {
        Day = day;
        // The long date pattern of the current culture is fixed at construction. A later culture
        // change does not update it.
        Title = day.ToString("D", System.Globalization.CultureInfo.CurrentCulture);
        // Stored as given. Formatting the count is left to the caller.
        CountText = countText;
    }

    /// <summary>The local day this row switches to.</summary>
    public DateOnly Day { get; }

    /// <summary>The day's own date, shown in full.</summary>
    public string Title { get; }

    /// <summary>How many activity entries the day has, as text.</summary>
    public string CountText { get; }
}
