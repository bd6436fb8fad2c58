using System.Globalization;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Suggested file names for saves, stamped so that repeated saves stay apart. No character in them
/// is refused by a file system.
/// </summary>
public static class SaveNames
{
    /// <summary>"Contacts 2024-05-12 10.15": what is saved, then the minute of the save.</summary>
    public static string Stamped(string what, DateTimeOffset now) => what + " " + Minute(now);

    /// <summary>The minute in local time, with a dot for the colon a file name can't hold.</summary>
    public static string Minute(DateTimeOffset moment) =>
        moment.ToLocalTime().ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture);

    /// <summary>"Steps, 2024-05-01 to 2024-05-31": a name and the days it covers.</summary>
    public static string Covering(string name, DateOnly from, DateOnly to) => name + ", " + Days(from, to);

    /// <summary>One day, or the first and last day of a span, in either order.</summary>
    public static string Days(DateOnly from, DateOnly to)
    {
        if (to < from)
            (from, to) = (to, from);
        var first = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return from == to ? first : first + " to " + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
