using System.Globalization;

namespace Valdetec.Core.Categories;

/// <summary>
/// The text of a data-set cell: for the screen in this machine's culture and time zone, for a file
/// in the invariant culture with dates in ISO 8601.
/// </summary>
public static class DataSetText
{
    /// <summary>
    /// Type cases come before kind checks, so a bool or TimeSpan ignores the column kind; a plain
    /// number under Duration counts as seconds.
    /// </summary>
    public static string ForScreen(object? value, DataSetValueKind kind) => value switch
    {
        null => string.Empty,
        DateTimeOffset moment => moment.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
        DateTime moment => moment.ToString("g", CultureInfo.CurrentCulture),
        DateOnly day => day.ToString("d", CultureInfo.CurrentCulture),
        bool flag => flag ? "Yes" : "No",
        TimeSpan span => Duration(span),
        _ when kind == DataSetValueKind.Duration && AsNumber(value) is { } seconds => Duration(TimeSpan.FromSeconds(seconds)),
        _ when kind == DataSetValueKind.Size && AsNumber(value) is { } bytes => Bytes(bytes),
        _ when kind == DataSetValueKind.Boolean && AsNumber(value) is { } number => number != 0 ? "Yes" : "No",
        IFormattable formattable => formattable.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Durations and sizes stay raw numbers here, so a file keeps full precision; a TimeSpan of 90
    /// seconds writes "90".
    /// </summary>
    public static string ForFile(object? value, DataSetValueKind kind) => value switch
    {
        null => string.Empty,
        DateTimeOffset moment => moment.ToString("o", CultureInfo.InvariantCulture),
        DateTime moment => moment.ToString("o", CultureInfo.InvariantCulture),
        DateOnly day => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        bool flag => flag ? "true" : "false",
        TimeSpan span => span.TotalSeconds.ToString(CultureInfo.InvariantCulture),
        _ when kind == DataSetValueKind.Boolean && AsNumber(value) is { } number => number != 0 ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>A cell as a number for sorting: numbers as they are, durations in seconds, text parsed when it can be; otherwise null.</summary>
    public static double? AsNumber(object? value) => value switch
    {
        null => null,
        bool flag => flag ? 1 : 0,
        TimeSpan span => span.TotalSeconds,
        DateTimeOffset moment => moment.ToUnixTimeMilliseconds(),
        string text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null,
        IConvertible convertible and not char => convertible.ToDouble(CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>
    /// 90 seconds shows "1:30" and 3725 seconds "1:02:05"; hours are total hours, so 26 hours show
    /// "26:00:00".
    /// </summary>
    private static string Duration(TimeSpan span) =>
        span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";

    /// <summary>
    /// Units step by 1000: 1536000 shows "1.5 MB" and 999 shows "999 bytes".
    /// </summary>
    private static string Bytes(double bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        var unit = 0;
        // The bound stops at TB, so larger values print as thousands of TB.
        while (bytes >= 1000 && unit < units.Length - 1)
        {
            bytes /= 1000;
            unit++;
        }
        return unit == 0 ? $"{bytes:N0} bytes" : $"{bytes:0.#} {units[unit]}";
    }
}
