/*
 * Builds English display text from parsed calendar data: recurrence rules, alarm triggers,
 * participants and reply statuses. Recurrence first cleans the BY-lists, then picks a lead phrase
 * by frequency and hands day and month wording to AppendDayPattern and AppendYearPattern, which
 * all append to one shared StringBuilder, before adding the COUNT or UNTIL limit. Alarm turns a
 * relative offset into a duration, or into a day count plus clock time for all-day events.
 * Absolute instants go through CalendarTimeZones.ToLocal when a zone is given and otherwise stay
 * in UTC. Small helpers such as List, Ordinal, DayOfMonth and Count build the individual phrases.
 */
using System.Text;

namespace Valdetec.Core.Categories;

/// <summary>
/// Converts RFC 5545 calendar properties into English UI text. Instants are
/// shown in UTC unless a time zone is supplied.
/// </summary>
public static class CalendarText
{
    /// <summary>
    /// The invariant culture supplies English month names and plain digits, so the output does not
    /// change with the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo English = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// SameDays compares against this as a set, so the order here does not matter; exactly Monday
    /// to Friday is worded as "weekday" or "weekdays".
    /// </summary>
    private static readonly System.DayOfWeek[] Weekdays =
    [
        System.DayOfWeek.Monday,
        System.DayOfWeek.Tuesday,
        System.DayOfWeek.Wednesday,
        System.DayOfWeek.Thursday,
        System.DayOfWeek.Friday
    ];

    private static readonly System.DayOfWeek[] WeekendDays =
        [System.DayOfWeek.Saturday, System.DayOfWeek.Sunday];

    /// <summary>
    /// Renders the whole recurrence rule, followed by its COUNT or UNTIL limit.
    /// </summary>
    public static string Recurrence(
        CalendarRecurrence rule,
        System.DateTime? firstStart = null,
        System.TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // A rule with precomputed starts gets a fixed phrase, and none of its other fields are
        // read.
        if (rule.CachedStarts is not null) return "Repeats on a custom schedule";

        // An interval of zero or below is treated as 1.
        int interval = System.Math.Max(1, rule.Interval);
        var days = rule.ByDay ?? System.Array.Empty<CalendarWeekday>();
        // Month days outside ±31, and zero, are dropped here. Duplicates are kept because
        // MonthDayList removes them later. Months are deduplicated and sorted, while set positions
        // keep their order and duplicates.
        System.Collections.Generic.IReadOnlyList<int> monthDays =
            [.. (rule.ByMonthDay ?? System.Array.Empty<int>())
            .Where(day => day is >= -31 and <= 31 and not 0)];
        System.Collections.Generic.IReadOnlyList<int> months =
            [.. (rule.ByMonth ?? System.Array.Empty<int>())
            .Where(month => month is >= 1 and <= 12)
            .Distinct()
            .Order()];
        System.Collections.Generic.IReadOnlyList<int> setPositions =
            [.. (rule.BySetPosition ?? System.Array.Empty<int>()).Where(position => position != 0)];
        var text = new StringBuilder();

        switch (rule.Frequency)
        {
            case CalendarFrequency.Daily:
                // The short form needs interval 1 and exactly Monday–Friday with no ordinals.
                // Interval 2 with the same days gives "Every 2 days on weekdays".
                if (interval == 1 && days.Count > 0 && SameDays(days, Weekdays))
                    _ = text.Append("Every weekday");
                else
                {
                    _ = text.Append(Every(interval, "day", "days"));
                    if (days.Count > 0) _ = text.Append(" on ").Append(DayList(days));
                }
                AppendMonthDays(text, monthDays);
                AppendMonths(text, months, "in");
                break;

            case CalendarFrequency.Weekly:
                _ = text.Append(Every(interval, "week", "weeks"));
                // With no BYDAY, a weekly rule names the first start's weekday, e.g. "Every week
                // on Tuesday".
                if (days.Count > 0) _ = text.Append(" on ").Append(DayList(days));
                else if (firstStart is DateTime first) _ = text.Append(" on ").Append(first.DayOfWeek);
                AppendMonths(text, months, "in");
                break;

            case CalendarFrequency.Monthly:
                _ = text.Append(Every(interval, "month", "months"));
                AppendDayPattern(text, days, monthDays, setPositions, firstStart, inYear: false);
                AppendMonths(text, months, "in");
                break;

            // Every frequency not matched above, yearly included, is worded in years.
            default:
                _ = text.Append(Every(interval, "year", "years"));
                AppendYearPattern(text, days, monthDays, months, setPositions, firstStart);
                break;
        }

        // COUNT takes precedence over UNTIL, and a count of zero or below falls through to UNTIL.
        // Count 3 gives ", 3 times"; count 1 gives ", once".
        if (rule.Count is int count && count > 0)
            _ = text.Append(", ").Append(count == 1 ? "once" : count.ToString(English) + " times");
        else if (rule.Until is DateTimeOffset until)
        {
            // Only the date is shown, so UTC and the given zone can show different calendar days
            // for the same UNTIL.
            DateTime local = zone is null ? until.UtcDateTime : CalendarTimeZones.ToLocal(until, zone);
            _ = text.Append(" until ").Append(local.ToString("MMM d, yyyy", English));
        }

        return text.ToString();
    }

    /// <summary>
    /// Describes the timing half of an alert. A relative offset is shown as a
    /// duration before or after the event (or a clock time for all-day events);
    /// an absolute trigger is shown as a date and time, in UTC unless a zone is given.
    /// </summary>
    public static string Alarm(
        CalendarAlarm alarm,
        bool allDay,
        System.TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(alarm);
        if (alarm.Offset is TimeSpan offset)
        {
            // The offset is rounded to whole seconds before any day or duration split.
            long total = (long)System.Math.Round(offset.TotalSeconds);
            if (allDay)
            {
                // Floor moves negative offsets to the earlier day. For −15 h (−54000 s), days = −1
                // and the remainder is 32400 s, so the text is "1 day before at 9:00 AM".
                long days = (long)System.Math.Floor(total / 86400d);
                // The remainder is always between 0 and 86399 seconds, so adding it to MinValue
                // gives a clock time with no date part.
                DateTime time = DateTime.MinValue.AddSeconds(total - days * 86400L);
                string clock = time.ToString("h:mm tt", English);
                // Exactly −7 days is worded as one week; other negative counts read "N days
                // before".
                return days switch
                {
                    0 => "On day of event at " + clock,
                    -7 => "1 week before at " + clock,
                    < 0 => Count(-days, "day", "days") + " before at " + clock,
                    _ => Count(days, "day", "days") + " after at " + clock
                };
            }

            if (total == 0) return "At time of event";
            // For −5400 s, Duration(5400) gives "1 hour 30 minutes", so the text is "1 hour 30
            // minutes before".
            return Duration(System.Math.Abs(total)) + (total < 0 ? " before" : " after");
        }

        if (alarm.At is DateTimeOffset at)
        {
            DateTime local = zone is null ? at.UtcDateTime : CalendarTimeZones.ToLocal(at, zone);
            return local.ToString("MMM d, yyyy 'at' h:mm tt", English);
        }
        // An alarm with neither an offset nor an absolute time gets only the generic word.
        return "Alert";
    }

    /// <summary>
    /// Presents a parsed CAL-ADDRESS as a name and address line. A name equal to
    /// the address collapses to the address; a missing part leaves the other.
    /// </summary>
    public static string? Person(string? name, string? address)
    {
        // Blank values become null and the rest are trimmed before comparing, so surrounding
        // spaces do not stop a name from matching its address.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        address = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
        // If name and address are equal ignoring case, only the address is returned; otherwise the
        // form is "name <address>".
        return name is null ? address : address is null ? name :
            string.Equals(name, address, StringComparison.OrdinalIgnoreCase) ? address : name + " <" + address + ">";
    }

    /// <summary>
    /// Formats one calendar participant as a single line with its reply status.
    /// </summary>
    public static string? Participant(CalendarParticipant participant)
    {
        ArgumentNullException.ThrowIfNull(participant);
        string? person = Person(participant.Name, participant.Address);
        string? reply = Reply(participant.Status);
        // Without a name or address the result is null, even if a reply status exists.
        return person is null ? null : reply is null ? person : person + " · " + reply;
    }

    /// <summary>Returns null for statuses that have no reply text.</summary>
    public static string? Reply(CalendarParticipantStatus status) => status switch
    {
        CalendarParticipantStatus.Pending => "Pending",
        CalendarParticipantStatus.Accepted => "Accepted",
        CalendarParticipantStatus.Declined => "Declined",
        CalendarParticipantStatus.Tentative => "Tentative",
        CalendarParticipantStatus.Delegated => "Delegated",
        CalendarParticipantStatus.Completed => "Completed",
        CalendarParticipantStatus.InProcess => "In progress",
        _ => null
    };

    /// <summary>Formats a day number with its English ordinal suffix.</summary>
    public static string DayOfMonth(int day)
    {
        // Numbers ending in 11, 12 or 13 take "th", so 12 gives "12th", 22 gives "22nd" and 112
        // gives "112th". A negative day keeps its sign, e.g. "-1st".
        int last = System.Math.Abs(day) % 100;
        string suffix = last is >= 11 and <= 13 ? "th" : (System.Math.Abs(day) % 10) switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th"
        };
        return day.ToString(English) + suffix;
    }

    private static void AppendYearPattern(
        StringBuilder text,
        System.Collections.Generic.IReadOnlyList<CalendarWeekday> byDay,
        System.Collections.Generic.IReadOnlyList<int> byMonthDay,
        System.Collections.Generic.IReadOnlyList<int> byMonth,
        System.Collections.Generic.IReadOnlyList<int> setPositions,
        DateTime? firstStart)
    {
        // Months come in already sorted and distinct, and are joined with "and".
        string? months = byMonth.Count == 0 ? null :
            List(byMonth.Select(MonthName), "and");
        if (byDay.Count > 0 || setPositions.Count > 0)
        {
            // The length taken before the call shows whether anything was written, so " of months"
            // is appended only after real day text. When months exist, inYear is false and " of
            // the year" is left out.
            int start = text.Length;
            AppendDayPattern(text, byDay, byMonthDay, setPositions, firstStart, inYear: months is null);
            if (text.Length > start && months is not null)
                _ = text.Append(" of ").Append(months);
            return;
        }

        if (byMonthDay.Count > 0)
        {
            // One month with one positive day reads "on March 5". Anything else lists the days,
            // e.g. "on the 5th and 10th of every month".
            if (byMonth.Count == 1 && byMonthDay.Count == 1 && byMonthDay[0] > 0)
                _ = text.Append(" on ").Append(MonthName(byMonth[0])).Append(' ').Append(byMonthDay[0].ToString(English));
            else
                _ = text.Append(" on the ").Append(MonthDayList(byMonthDay)).Append(" of ").Append(months ?? "every month");
            return;
        }

        // With no day rules and no first start, only the months can be named.
        if (firstStart is not DateTime first)
        {
            if (months is not null) _ = text.Append(" in ").Append(months);
            return;
        }
        // The first start's date is used when no month is given or it matches the only month.
        // Otherwise the text reads e.g. "on the 14th of January and July".
        if (byMonth.Count == 0 || (byMonth.Count == 1 && byMonth[0] == first.Month))
            _ = text.Append(" on ").Append(MonthName(first.Month)).Append(' ').Append(first.Day.ToString(English));
        else
            _ = text.Append(" on the ").Append(DayOfMonth(first.Day)).Append(" of ").Append(months);
    }

    private static void AppendDayPattern(
        StringBuilder text,
        System.Collections.Generic.IReadOnlyList<CalendarWeekday> byDay,
        System.Collections.Generic.IReadOnlyList<int> byMonthDay,
        System.Collections.Generic.IReadOnlyList<int> setPositions,
        DateTime? firstStart,
        bool inYear)
    {
        string yearSuffix = inYear ? " of the year" : string.Empty;
        // Set positions are used only with BYDAY and no BYMONTHDAY; in every other case they are
        // ignored.
        if (setPositions.Count > 0 && byDay.Count > 0 && byMonthDay.Count == 0)
        {
            // BYSETPOS=-1 with Monday–Friday gives " on the last weekday". SameDays fails if any
            // day carries an ordinal, so such days are listed by name with "or".
            string target = SameDays(byDay, Weekdays) ? "weekday"
                : SameDays(byDay, WeekendDays) ? "weekend day"
                : byDay.Select(day => day.Day).Distinct().Count() == 7 ? "day"
                : List(byDay.Select(day => day.Day.ToString()).Distinct(), "or");
            _ = text.Append(" on the ").Append(List(setPositions.Select(Ordinal), "and"))
                .Append(' ').Append(target).Append(yearSuffix);
            return;
        }

        if (byMonthDay.Count > 0)
        {
            _ = text.Append(" on the ").Append(MonthDayList(byMonthDay));
            // Both filters apply here, e.g. 13 with Friday gives " on the 13th when it is a
            // Friday".
            if (byDay.Count > 0) _ = text.Append(" when it is a ").Append(List(byDay.Select(day => day.Day.ToString()).Distinct(), "or"));
            return;
        }

        if (byDay.Count > 0)
        {
            // With mixed ordinals, plain days read "every", e.g. "on the first Monday and every
            // Friday".
            if (byDay.All(day => day.Ordinal == 0))
                _ = text.Append(" on every ").Append(DayList(byDay)).Append(yearSuffix);
            else
                _ = text.Append(" on the ").Append(List(
                    byDay.Select(day => day.Ordinal == 0 ? "every " + day.Day : Ordinal(day.Ordinal) + " " + day.Day),
                    "and")).Append(yearSuffix);
            return;
        }

        // With no day rules, a monthly rule falls back to the first start's day; the yearly path
        // (inYear) appends nothing here.
        if (firstStart is DateTime first && !inYear)
            _ = text.Append(" on the ").Append(DayOfMonth(first.Day));
    }

    private static void AppendMonthDays(StringBuilder text, System.Collections.Generic.IReadOnlyList<int> byMonthDay)
    {
        if (byMonthDay.Count > 0) _ = text.Append(" on the ").Append(MonthDayList(byMonthDay));
    }

    private static void AppendMonths(StringBuilder text, System.Collections.Generic.IReadOnlyList<int> byMonth, string preposition)
    {
        if (byMonth.Count > 0) _ = text.Append(' ').Append(preposition).Append(' ').Append(List(byMonth.Select(MonthName), "and"));
    }

    /// <summary>
    /// Negative days sort after all positive ones (−1 ranks 101, −2 ranks 102), so the list reads
    /// "5th, 20th and last day", and −2 becomes "second-to-last day".
    /// </summary>
    private static string MonthDayList(System.Collections.Generic.IReadOnlyList<int> monthDays) =>
        List(monthDays.Distinct().OrderBy(day => day < 0 ? 100 - day : day)
            .Select(day => day > 0 ? DayOfMonth(day) : Ordinal(day) + " day"), "and");

    private static string DayList(System.Collections.Generic.IReadOnlyList<CalendarWeekday> days)
    {
        if (SameDays(days, Weekdays)) return "weekdays";
        if (SameDays(days, WeekendDays)) return "weekends";
        // ((int)day + 6) % 7 maps Monday to 0 and Sunday to 6, so lists start with Monday.
        return List(days.Select(day => day.Day).Distinct().OrderBy(day => ((int)day + 6) % 7)
            .Select(day => day.ToString()), "and");
    }

    private static bool SameDays(System.Collections.Generic.IReadOnlyList<CalendarWeekday> days, System.DayOfWeek[] set)
    {
        // Any ordinal disqualifies the list, so "first Monday" is never mistaken for plain Monday.
        if (!days.All(day => day.Ordinal == 0)) return false;
        var actual = days.Select(day => day.Day).ToHashSet();
        return actual.SetEquals(set);
    }

    private static string Ordinal(int value)
    {
        // Magnitudes above 5 fall back to numeric ordinals, e.g. −10 gives "10th-to-last".
        string ordinal = System.Math.Abs(value) switch
        {
            1 => "first",
            2 => "second",
            3 => "third",
            4 => "fourth",
            5 => "fifth",
            int day => DayOfMonth(day)
        };
        return value < 0 ? value == -1 ? "last" : ordinal + "-to-last" : ordinal;
    }

    private static string MonthName(int month) =>
        English.DateTimeFormat.GetMonthName(month);

    private static string Every(int interval, string one, string many) =>
        interval == 1 ? "Every " + one : string.Create(English, $"Every {interval} {many}");

    private static string Count(long value, string one, string many) =>
        value == 1 ? "1 " + one : string.Create(English, $"{value} {many}");

    private static string Duration(long seconds)
    {
        // Only exact multiples of a week are given in weeks: 1209600 s gives "2 weeks", while 8
        // days gives "8 days".
        if (seconds % 604800 == 0) return Count(seconds / 604800, "week", "weeks");
        var parts = new System.Collections.Generic.List<string>(3);
        long days = seconds / 86400;
        long hours = seconds % 86400 / 3600;
        // Leftover seconds round to the nearest minute: 89 s gives (89 + 30) / 60 = 1 minute.
        long minutes = (seconds % 3600 + 30) / 60;
        if (days > 0) parts.Add(Count(days, "day", "days"));
        if (hours > 0) parts.Add(Count(hours, "hour", "hours"));
        // At least one part is always produced, so under 30 seconds still reads "1 minute".
        if (minutes > 0 || parts.Count == 0) parts.Add(Count(System.Math.Max(1, minutes), "minute", "minutes"));
        return string.Join(' ', parts);
    }

    private static string List(System.Collections.Generic.IEnumerable<string> items, string conjunction)
    {
        string[] values = items.ToArray();
        // There is no comma before the conjunction: ["a", "b", "c"] with "and" gives "a, b and c";
        // an empty list gives an empty string.
        return values.Length switch
        {
            0 => string.Empty,
            1 => values[0],
            _ => string.Join(", ", values[..^1]) + " " + conjunction + " " + values[^1]
        };
    }
}
