namespace Valdetec.Desktop.ViewModels;

using System.Globalization;

/// <summary>
/// The divider the transcript draws between message days. The text is the
/// day's local-time long date.
/// </summary>
public sealed class DayMarkerViewModel
{
    public DayMarkerViewModel(DateTimeOffset day)
    {
        Day = day;
    }

    public DateTimeOffset Day { get; }

    /// <summary>
    /// Converted to local time first, so the long date can differ from the date in Day's own
    /// offset.
    /// </summary>
    public string Text => Day.ToLocalTime().ToString("D", CultureInfo.CurrentCulture);
}
