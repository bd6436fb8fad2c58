using System.Globalization;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The plain words the pages print for sizes, counts, times and durations.
/// </summary>
public static class SizeFormat
{
    private static readonly string[] Units = ["bytes", "KB", "MB", "GB", "TB"];

    /// <summary>Base-1024 sizes with at most one decimal: 1536 gives "1.5 KB", 1 gives "1 byte".</summary>
    public static string Bytes(long value)
    {
        if (value < 1024)
            return value == 1 ? "1 byte" : value.ToString("N0", CultureInfo.CurrentCulture) + " " + Units[0];

        double size = value;
        var step = 0;
        while (size >= 1024 && step < Units.Length - 1)
        {
            size /= 1024d;
            step++;
        }
        return size.ToString("0.#", CultureInfo.CurrentCulture) + " " + Units[step];
    }

    /// <summary>A number grouped by the current culture: 12345 gives "12,345".</summary>
    public static string Count(long value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>A number with its noun, plural unless the number is exactly one: "1 file", "3 files".</summary>
    public static string Count(long value, string noun) =>
        Count(value) + " " + (value == 1 ? noun : Plural(noun));

    /// <summary>A moment in local time, short date and time; "—" when unknown.</summary>
    public static string DateTime(DateTimeOffset? value) =>
        value is { } moment ? moment.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : "—";

    /// <summary>A span in the largest two units: "45 s", "5 min 30 s", "2 h 5 min", "3 days 4 h".</summary>
    public static string Duration(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
            value = value.Negate();
        if (value.TotalDays >= 1)
            return Count((long)value.TotalDays, "day") + (value.Hours > 0 ? $" {value.Hours} h" : string.Empty);
        if (value.TotalHours >= 1)
            return $"{(int)value.TotalHours} h" + (value.Minutes > 0 ? $" {value.Minutes} min" : string.Empty);
        if (value.TotalMinutes >= 1)
            return $"{value.Minutes} min" + (value.Seconds > 0 ? $" {value.Seconds} s" : string.Empty);
        return $"{value.Seconds} s";
    }

    /// <summary>A file's Unix mode as the file type and its three permission triads: "-rw-r--r--".</summary>
    public static string Mode(uint mode)
    {
        var type = (mode & 0xF000) switch
        {
            0x4000 => 'd',
            0xA000 => 'l',
            _ => '-',
        };
        Span<char> text = stackalloc char[10];
        text[0] = type;
        const string letters = "rwx";
        for (var bit = 0; bit < 9; bit++)
            text[1 + bit] = (mode & (1u << (8 - bit))) != 0 ? letters[bit % 3] : '-';
        return new string(text);
    }

    /// <summary>
    /// A title that is the phone's own recording stamp ("20230512 101500", UTC) is shown as the
    /// local date and time it stands for; any other title is returned as it is.
    /// </summary>
    public static string LocalizeAutomaticTimestamp(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return title;
        var trimmed = title.Trim();
        var stamp = trimmed.Length > 15 && trimmed[15] == '-' ? trimmed[..15] : trimmed;
        return System.DateTime.TryParseExact(stamp, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc)
            ? DateTime(new DateTimeOffset(utc, TimeSpan.Zero))
            : title;
    }

    /// <summary>English plural of a noun's last word: "entry" to "entries", "pass" to "passes", "person" to "people".</summary>
    private static string Plural(string noun)
    {
        if (noun.Length == 0)
            return noun;
        var space = noun.LastIndexOf(' ');
        var head = noun[..(space + 1)];
        var word = noun[(space + 1)..];
        if (word.Equals("person", StringComparison.OrdinalIgnoreCase))
            return head + word[0] + "eople";
        if (word.Length > 1 && word.EndsWith('y') && !"aeiou".Contains(word[^2]))
            return head + word[..^1] + "ies";
        if (word.EndsWith('s') || word.EndsWith('x') || word.EndsWith('z') || word.EndsWith("ch", StringComparison.Ordinal) || word.EndsWith("sh", StringComparison.Ordinal))
            return head + word + "es";
        return head + word + "s";
    }
}
