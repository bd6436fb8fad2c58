using System.Globalization;
using System.Text.RegularExpressions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// How a table column sorts: by typed values where the column holds dates, durations or numbers,
/// and by text the way a person reads it otherwise. Rows with no value go last in both directions,
/// and rows with equal values keep their order.
/// </summary>
internal static partial class TableSort
{
    /// <summary>Text compared as the current culture does, ignoring case, with numbers by value ("2" before "10").</summary>
    public static readonly IComparer<string> Text = StringComparer.Create(CultureInfo.CurrentCulture,
        CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);

    public static List<TRow> Order<TRow, TKey>(IReadOnlyList<TRow> rows, Func<TRow, TKey?> key, bool descending)
        where TKey : struct, IComparable<TKey>
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(key);
        var keyed = rows.Select(row => (Row: row, Key: key(row))).ToList();
        var valued = keyed.Where(item => item.Key.HasValue);
        var ordered = descending
            ? valued.OrderByDescending(item => item.Key!.Value)
            : valued.OrderBy(item => item.Key!.Value);
        return [.. ordered.Select(item => item.Row), .. keyed.Where(item => !item.Key.HasValue).Select(item => item.Row)];
    }

    public static List<TRow> OrderText<TRow>(IReadOnlyList<TRow> rows, Func<TRow, string?> key, bool descending)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(key);
        var keyed = rows.Select(row => (Row: row, Key: key(row))).ToList();
        var valued = keyed.Where(item => !string.IsNullOrWhiteSpace(item.Key));
        var ordered = descending
            ? valued.OrderByDescending(item => item.Key!, Text)
            : valued.OrderBy(item => item.Key!, Text);
        return [.. ordered.Select(item => item.Row), .. keyed.Where(item => string.IsNullOrWhiteSpace(item.Key)).Select(item => item.Row)];
    }

    /// <summary>A date as the table shows it, read back in the current culture.</summary>
    public static DateTimeOffset? ParseDate(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var value) ? value : null;

    /// <summary>A duration shown as "1:02:03" or "2:03", or in units such as "1 h 2 min 3 s".</summary>
    public static TimeSpan? ParseDuration(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        string[] parts = text.Trim().Split(':');
        if (parts.Length > 1 && parts.All(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            double seconds = parts.Aggregate(0d, (total, part) => total * 60 + int.Parse(part, CultureInfo.InvariantCulture));
            return TimeSpan.FromSeconds(seconds);
        }

        var units = DurationUnit().Matches(text);
        if (units.Count == 0)
        {
            return null;
        }

        double total = 0;
        foreach (Match unit in units)
        {
            double amount = double.Parse(unit.Groups[1].Value, CultureInfo.InvariantCulture);
            total += char.ToLowerInvariant(unit.Groups[2].Value[0]) switch
            {
                'd' => amount * 86400,
                'h' => amount * 3600,
                'm' => amount * 60,
                _ => amount,
            };
        }

        return TimeSpan.FromSeconds(total);
    }

    /// <summary>The first number in a cell, with the current culture's separators ("1,234 MB" is 1234).</summary>
    public static double? ParseNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        Match number = Number().Match(text);
        return number.Success && double.TryParse(number.Value.TrimEnd(' ', '.', ',', '\u00A0', '\u202F'), NumberStyles.Number, CultureInfo.CurrentCulture, out double value)
            ? value
            : null;
    }

    [GeneratedRegex(@"(\d+(?:\.\d+)?)\s*([dhms])", RegexOptions.IgnoreCase)]
    private static partial Regex DurationUnit();

    [GeneratedRegex(@"-?\d[\d.,\u00A0\u202F ]*")]
    private static partial Regex Number();
}
