/*
 * Holds the settings of a repeating calendar rule as one immutable positional record.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Valdetec.Core;

namespace Valdetec.Core.Categories;

/// <summary>
/// Interval defaults to 1 and WeekStart to Monday; all other optional members default to null.
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record CalendarRecurrence(
    CalendarFrequency Frequency,
    int Interval = 1,
    int? Count = null,
    DateTimeOffset? Until = null,
    DayOfWeek WeekStart = DayOfWeek.Monday,
    IReadOnlyList<CalendarWeekday>? ByDay = null,
    IReadOnlyList<int>? ByMonthDay = null,
    IReadOnlyList<int>? ByMonth = null,
    IReadOnlyList<int>? BySetPosition = null,
    string? Specifier = null,
    IReadOnlyList<DateTimeOffset>? CachedStarts = null);
