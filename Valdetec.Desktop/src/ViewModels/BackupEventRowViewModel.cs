/*
 * Models one cell of a year activity grid and the label for a month above it. A padding cell has
 * no day and is shared as one instance through Padding. A real day comes from Of, which stores its
 * per-kind counts, total and level as given. Level picks the cell's fill opacity. The tooltip
 * shows the date, then one of three lines: the kind breakdown, "Nothing recorded", or "Not in this
 * backup".
 */
using System.Globalization;
using Valdetec.Core.Backups;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One day cell of the year activity grid.</summary>
public sealed class YearDayViewModel
{
    /// <summary>
    /// Indexed by Level, so Level must be 0 to 4; level 2, for example, gives 0.50 opacity.
    /// </summary>
    private static readonly double[] Fills = [0, 0.30, 0.50, 0.75, 1.0];

    public DateOnly? Day { get; } // null = padding cell
    public bool IsPadding => Day == null;
    public bool IsInBackup { get; }
    public bool IsOutsideBackup => Day != null && !IsInBackup;
    public IReadOnlyList<int>? ByKind { get; }
    public int Total { get; }
    public int Level { get; }

    public double FillOpacity => Fills[Level];
    public bool HasActivity => Total > 0;

    /// <summary>What to read in the tooltip: day, kinds beneath it; for outside days, not in this backup.</summary>
    public string? ToolTip => Day is { } day
        ? $"{day.ToString("D", CultureInfo.CurrentCulture)}{Environment.NewLine}{(IsInBackup
            ? (Total != 0 && ByKind != null ? ActivityLooks.Breakdown([.. ByKind.Select(count => (long)count)]) : "Nothing recorded")
            : "Not in this backup")}"
        : null;

    /// <summary>
    /// Joins the tooltip's two lines with ": " so the name is a single line; padding cells give an
    /// empty string.
    /// </summary>
    public string AutomationName => ToolTip?.Replace(Environment.NewLine, ": ", StringComparison.Ordinal) ?? string.Empty;

    private YearDayViewModel(DateOnly? day, bool isInBackup, IReadOnlyList<int>? byKind, int total, int level)
    {
        Day = day;
        IsInBackup = isInBackup;
        ByKind = byKind;
        Total = total;
        Level = level;
    }

    internal static YearDayViewModel Padding { get; } = new YearDayViewModel(null, false, null, 0, 0);
    internal static YearDayViewModel Of(DateOnly day, bool isInBackup, IReadOnlyList<int>? byKind, int total, int level) => new(day, isInBackup, byKind, total, level);
}

public sealed record YearMonthLabel(string Name, double Left);
