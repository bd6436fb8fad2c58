/*
 * Expands calendar events into concrete occurrences that overlap a UTC window, and returns them in
 * one sorted, size-capped list. Events without a rule go straight to a shared Collector. Recurring
 * events first build an Exclusions set from their exception dates and from the starts that
 * detached overrides replace. They then walk RuleDates (or the rule's cached starts) in wall-clock
 * order. A per-series Series object turns each wall time into an instant and applies UNTIL, COUNT,
 * the window and the exclusions before it adds the occurrence. The Collector sorts by a comparable
 * key, keeps only the earliest `maximum` occurrences, and tells series to stop early once later
 * keys can no longer survive.
 */
namespace Valdetec.Core.Categories;

/// <summary>
/// Expands Calendar events into concrete occurrences for a UTC window. Recurrences are
/// computed from event-zone (or UTC-floating) wall clock.
/// </summary>
public static class CalendarOccurrences
{
    /// <summary>
    /// Caps how many periods RuleDates walks for one series, so that a rule whose filters never
    /// yield a date in range still ends.
    /// </summary>
    private const int MaxPeriods = 400000;

    /// <summary>
    /// The result holds at most `maximum` occurrences, ordered by window key, then all-day first,
    /// then event Id. It is empty when the window is empty or inverted, when `maximum` is not
    /// positive, or when there are no events.
    /// </summary>
    public static IReadOnlyList<CalendarOccurrence> Expand(
        IReadOnlyList<CalendarEvent> events,
        DateTimeOffset from,
        DateTimeOffset to,
        int maximum = 100000)
    {
        ArgumentNullException.ThrowIfNull(events);
        if (maximum <= 0 || to <= from || events.Count == 0)
            return [];
        var window = new Window(from, to);
        // Maps a master event Id to the original starts that its detached overrides replace; it is
        // only created if some event is detached.
        Dictionary<long, List<DateTimeOffset>>? detached = null;
        foreach (var item in events)
            if (item.DetachedFromId is { } masterId && item.DetachedFromStart is { } replaced)
            {
                detached ??= [];
                if (!detached.TryGetValue(masterId, out var starts))
                    detached[masterId] = starts = [];
                starts.Add(replaced);
            }
        var collector = new Collector(maximum);
        foreach (var item in events)
        {
            // Events without a start produce nothing.
            if (item.Start is not { } start)
                continue;
            if (item.Rule is not { } rule)
            {
                var floating = IsFloating(item);
                // A missing end, or one not after the start, is treated as zero length for the
                // overlap test; the occurrence still reports the raw End.
                var end = item.End is { } value && value > start ? value : start;
                if (window.Overlaps(start, end, floating))
                    collector.Add(window.Key(start, floating), new(item, start, item.End, item.DetachedFromStart));
                continue;
            }
            List<DateTimeOffset>? replaced = null;
            // The master's replaced starts join its exception dates, so an overridden instance is
            // suppressed in the series and reported only through its detached event.
            detached?.TryGetValue(item.Id, out replaced);
            ExpandSeries(item, start, window, new(item, replaced), collector);
        }
        return collector.Result();
    }

    private static bool IsFloating(CalendarEvent item)
        => item.AllDay || item.IsFloating;

    private static void ExpandSeries(
        CalendarEvent item,
        DateTimeOffset start,
        Window window,
        Exclusions exclusions,
        Collector collector)
    {
        var rule = item.Rule!;
        var floating = IsFloating(item);
        // A null zone means the wall clock is read as UTC: this covers floating and all-day events
        // as well as zone ids that cannot be resolved.
        var zone = floating || !CalendarTimeZones.TryFind(item.TimeZoneId, out var found) ? null : found;
        // A non-positive or missing span gives zero duration; each occurrence end is its start
        // plus this span.
        var duration = item.End is { } end && end > start ? end - start : TimeSpan.Zero;
        var local = zone is null
            ? DateTime.SpecifyKind(start.UtcDateTime, DateTimeKind.Unspecified)
            : CalendarTimeZones.ToLocal(start, zone);
        var emitter = new Series(item, start, duration, floating, zone, rule, window, exclusions, collector);
        // The anchor itself is a recurrence datum (RFC 5545): it is emitted even when a BYxxx rule
        // would not generate it. The cached series starts already carry the anchor and RDATE.
        if (!emitter.Offer(local, start))
            return;
        if (rule.CachedStarts is { } cachedStarts)
        {
            // Cached starts are exact instants, so no wall time is passed; they are offered in
            // ascending order because Offer stops at the first start past the window.
            foreach (var cached in cachedStarts.Where(value => value > start).Order())
                if (!emitter.Offer(DateTime.MinValue, cached))
                    return;
            return;
        }

        // Window edges are converted to the same wall clock the rule dates are generated in;
        // floating series use the window's own wall time rather than its UTC time.
        var firstWall = zone is null
                ? DateTime.SpecifyKind((floating ? window.FromWall : window.From).UtcDateTime, DateTimeKind.Unspecified)
                : CalendarTimeZones.ToLocal(window.From, zone);
        var lastWall = zone is null
                ? DateTime.SpecifyKind((floating ? window.ToWall : window.To).UtcDateTime, DateTimeKind.Unspecified)
                : CalendarTimeZones.ToLocal(window.To, zone);
        // The walk starts two days (plus the duration) before the window and ends two days after it.
        var walkFrom = SafeAdd(SafeAdd(firstWall, -duration), TimeSpan.FromDays(-2));
        // The two-day margins and the backward duration cover zone-offset differences and
        // occurrences that begin before the window but still run into it.
        var limit = SafeAdd(lastWall, TimeSpan.FromDays(2));
        // With COUNT, every occurrence from the anchor must be counted, so the walk cannot skip
        // ahead to walkFrom and starts at the anchor itself.
        var bounded = rule.Count is null;
        foreach (var date in RuleDates(rule, local, bounded ? walkFrom : local, limit))
        {
            // Dates at or before the anchor are skipped because the anchor has already been
            // offered and COUNT has already counted it.
            if (date <= local) continue;
            if (date > limit) break;
            if (!emitter.Offer(date)) break;
        }
    }

    /// <summary>
    /// Clamps to DateTime.MinValue or MaxValue instead of throwing when a duration or margin pushes
    /// a value out of range.
    /// </summary>
    private static DateTime SafeAdd(DateTime value, TimeSpan delta)
    {
        var ticks = value.Ticks + delta.Ticks;
        if (ticks <= DateTime.MinValue.Ticks)
            return DateTime.MinValue;
        return ticks >= DateTime.MaxValue.Ticks
            ? DateTime.MaxValue
            : new(ticks, DateTimeKind.Unspecified);
    }

    private static IEnumerable<DateTime> RuleDates(
        CalendarRecurrence rule,
        DateTime start,
        DateTime walkFrom,
        DateTime limit)
    {
        // An interval of zero or less is treated as 1; timeOfDay is later added to every generated
        // date.
        var interval = Math.Max(1, rule.Interval);
        var timeOfDay = start.TimeOfDay;
        var dates = new List<DateTime>(8);
        var picked = new List<DateTime>(8);
        // Day count, month index or year offset of the first walked interval.
        long frontier;
        Func<long, DateTime?> periodStart;
        Action<long, List<DateTime>> periodDates;
        var firstDay = start.Date;
        switch (rule.Frequency)
        {
            case CalendarFrequency.Daily:
                // Example: interval 3 with walkFrom 10 days after the anchor day gives frontier 9,
                // so the walk stays on the anchor's phase of 0, 3, 6, 9 and so on.
                frontier = Aligned((walkFrom.Date - firstDay).Days, interval);
                periodStart = index => AddDays(firstDay, index);
                periodDates = (index, into) => { if (AddDays(firstDay, index) is { } day) DailyDates(rule, day, into); };
                break;
            case CalendarFrequency.Weekly:
                var weekStart = rule.WeekStart;
                // Days back from the anchor to the configured week start; for example, a Thursday
                // anchor with Monday as week start gives (4 - 1 + 7) % 7 = 3.
                var offset = ((int)firstDay.DayOfWeek - (int)weekStart + 7) % 7;
                // The anchor's own week is period 0. Near the lowest representable date, where
                // backing up would go below tick zero, the anchor day itself is used.
                var firstWeek = firstDay.Ticks >= offset * TimeSpan.TicksPerDay ? firstDay.AddDays(-offset) : firstDay;
                frontier = Aligned(FloorDiv((walkFrom.Date - firstWeek).Days, 7), interval);
                periodStart = index => AddDays(firstWeek, index * 7);
                periodDates = (index, into) => { if (AddDays(firstWeek, index * 7) is { } week) WeeklyDates(rule, week, start.DayOfWeek, into); };
                break;
            case CalendarFrequency.Monthly:
                var firstMonth = start.Year * 12L + start.Month - 1;
                // Months are numbered as year * 12 + month - 1, so the frontier is the month
                // distance from the anchor's month.
                frontier = Aligned(walkFrom.Year * 12L + walkFrom.Month - 1 - firstMonth, interval);
                periodStart = month => MonthStart(firstMonth + month);
                periodDates = (index, into) =>
                {
                    if (MonthStart(firstMonth + index) is not { } month ||
                        !MonthAllowed(rule, month.Month))
                    {
                        return;
                    }

                    MonthDates(rule, month.Year, month.Month, start.Day, into);
                };
                break;
            default:
                // Every frequency other than daily, weekly or monthly is walked as yearly, with
                // the period index being the year offset from the anchor's year.
                frontier = Aligned(walkFrom.Year - start.Year, interval);
                periodStart = offset =>
                {
                    var value = start.Year + offset;
                    return value is < 1 or > 9999 ? null : new DateTime((int)(start.Year + offset), 1, 1);
                };
                periodDates = (offset, into) =>
                {
                    var value = start.Year + offset;
                    if (value is >= 1 and <= 9999)
                        YearDates(rule, (int)(start.Year + offset), start, into);
                };
                break;
        }
        var periods = 0;
        // A negative frontier (walkFrom before the anchor) starts at period 0. The loop ends when
        // the period cap is reached, a period start cannot be represented, or a period begins
        // after the limit.
        for (var index = Math.Max(0L, frontier); periods < MaxPeriods; index += interval, periods++)
        {
            if (periodStart(index) is not { } first || first > limit) break;

            dates.Clear();
            periodDates(index, dates);
            if (dates.Count == 0) continue;
            dates.Sort();
            IReadOnlyList<DateTime> emitted = dates;
            if (rule.BySetPosition is { Count: > 0 } positions)
            {
                picked.Clear();
                foreach (var position in positions)
                {
                    // Positive positions are 1-based from the front and negative positions count
                    // from the back. With 5 sorted dates, -1 picks index 4 and 2 picks index 1;
                    // zero and out-of-range positions are dropped.
                    var at = position > 0 ? position - 1 : dates.Count + position;
                    if (position != 0 && at >= 0 && at < dates.Count) picked.Add(dates[at]);
                }
                picked.Sort();
                emitted = picked;
            }
            var previous = DateTime.MinValue;
            foreach (var date in emitted)
            {
                // Dates are sorted, so duplicates are adjacent and skipped. A date whose time of
                // day would overflow DateTime is also skipped.
                if (date == previous || date.Ticks + timeOfDay.Ticks > DateTime.MaxValue.Ticks) continue;
                previous = date;
                yield return date + timeOfDay;
            }
        }
    }

    // Interval phase is anchored to the first occurrence's period.
    private static long Aligned(long periodsFromStart, int interval)
        => periodsFromStart > 0 ? periodsFromStart - periodsFromStart % interval : 0;

    /// <summary>
    /// Rounds toward negative infinity so that days before the first week land in week -1: for
    /// example, -3 days gives -1, not 0.
    /// </summary>
    private static long FloorDiv(long value, long divisor)
        => value < 0 ? -((-value + divisor - 1) / divisor) : value / divisor;

    /// <summary>
    /// Returns null rather than throwing when the result would fall outside the DateTime range. One
    /// day of headroom is kept below MaxValue, and huge day counts are refused before their tick
    /// product can matter.
    /// </summary>
    private static DateTime? AddDays(DateTime day, long days)
    {
        var ticks = day.Ticks + days * TimeSpan.TicksPerDay;
        return days <= 3_700_000 && ticks >= 0 && ticks <= DateTime.MaxValue.Ticks - TimeSpan.TicksPerDay
            ? new(ticks, DateTimeKind.Unspecified) : null;
    }

    /// <summary>
    /// Only years 1 through 9998 produce a month start; any other index returns null, which ends
    /// the monthly walk.
    /// </summary>
    private static DateTime? MonthStart(long monthIndex)
        => monthIndex is < 12 or >= 12 * 10_000 - 12 ? null : new((int)(monthIndex / 12), (int)(monthIndex % 12) + 1, 1);

    private static bool MonthAllowed(CalendarRecurrence rule, int month)
        => rule.ByMonth is not { Count: > 0 } list || list.Contains(month);

    /// <summary>
    /// Negative month days count from the end; in a 30-day month, -1 matches day 30 and -2 matches
    /// day 29.
    /// </summary>
    private static bool MonthDayMatches(IReadOnlyList<int> monthDays, DateTime date)
    {
        var length = DateTime.DaysInMonth(date.Year, date.Month);
        foreach (var monthDay in monthDays)
        {
            if (monthDay > 0 && date.Day == monthDay) return true;
            if (monthDay < 0 && date.Day == length + monthDay + 1) return true;
        }
        return false;
    }

    private static bool WeekdayMatches(IReadOnlyList<CalendarWeekday> days, DayOfWeek day)
    {
        foreach (var value in days)
            if (value.Day == day) return true;
        return false;
    }

    // DAILY ignores BYDAY's ordinals but honours it as a weekday filter (RFC 5545).
    private static void DailyDates(CalendarRecurrence rule, DateTime day, List<DateTime> into)
    {
        // Month, month-day and weekday filters must all pass for the single day of a daily period.
        if (!MonthAllowed(rule, day.Month)) return;
        if (rule.ByMonthDay is { Count: > 0 } monthDays && !MonthDayMatches(monthDays, day)) return;
        if (rule.ByDay is { Count: > 0 } weekdays && !WeekdayMatches(weekdays, day.DayOfWeek)) return;
        into.Add(day);
    }

    private static void WeeklyDates(
        CalendarRecurrence rule,
        DateTime weekStart,
        DayOfWeek startDay,
        List<DateTime> into)
    {
        for (var offset = 0; offset < 7; offset++)
        {
            var day = weekStart.AddDays(offset);
            // Without BYDAY, a week yields only the anchor's weekday; with BYDAY, any listed
            // weekday in the seven days qualifies, and ordinals are ignored.
            var selected = rule.ByDay is { Count: > 0 } weekdays
                    ? WeekdayMatches(weekdays, day.DayOfWeek)
                    : day.DayOfWeek == startDay;
            if (!selected || !MonthAllowed(rule, day.Month)) continue;
            if (rule.ByMonthDay is { Count: > 0 } monthDays && !MonthDayMatches(monthDays, day)) continue;
            into.Add(day);
        }
    }

    private static void MonthDates(
        CalendarRecurrence rule,
        int year,
        int month,
        int startDay,
        List<DateTime> into)
    {
        var length = DateTime.DaysInMonth(year, month);
        if (rule.ByMonthDay is { Count: > 0 } monthDays)
        {
            foreach (var monthDay in monthDays)
            {
                // A negative month day resolves from the end of the month. Zero, and days past the
                // month's length (such as 31 in April), are skipped.
                var day = monthDay > 0 ? monthDay : length + monthDay + 1;
                if (monthDay != 0 && day >= 1 && day <= length)
                {
                    var date = new DateTime(year, month, day);
                    // When BYMONTHDAY is present, BYDAY only narrows it, using the weekday's
                    // ordinal position within the month.
                    if (rule.ByDay is not { Count: > 0 } weekdays || NthWeekdayMatches(weekdays, date, length))
                        into.Add(date);
                }
            }
            return;
        }
        if (rule.ByDay is { Count: > 0 } ordinals)
        {
            foreach (var ordinalDay in ordinals)
            {
                // Day of month of the first matching weekday; for a month that begins on
                // Wednesday, a Monday rule gives 1 + (1 - 3 + 7) % 7 = 6.
                var first = 1 + ((int)ordinalDay.Day - (int)new DateTime(year, month, 1).DayOfWeek + 7) % 7;
                if (ordinalDay.Ordinal == 0)
                {
                    for (var day = first; day <= length; day += 7) into.Add(new(year, month, day));
                    continue;
                }
                var last = first + (length - first) / 7 * 7;
                // Ordinal n counts from the first match; -1 is the last match and -2 the one
                // before it. A fifth Monday in a month with only four is dropped by the range
                // check below.
                var value = ordinalDay.Ordinal > 0 ? first + (ordinalDay.Ordinal - 1) * 7 : last + (ordinalDay.Ordinal + 1) * 7;
                if (value >= 1 && value <= length) into.Add(new(year, month, value));
            }
            return;
        }
        // With no BY rules, the anchor's day of month is used, and months too short for it are
        // skipped.
        if (startDay <= length) into.Add(new(year, month, startDay));
    }

    private static bool NthWeekdayMatches(IReadOnlyList<CalendarWeekday> weekdays, DateTime date, int length)
    {
        foreach (var item in weekdays)
        {
            if (item.Day != date.DayOfWeek) continue;
            // The nth weekday from the start is (day - 1) / 7 + 1 and from the end is (length -
            // day) / 7 + 1; for example, day 29 of a 31-day month is the first from the end.
            if (item.Ordinal == 0 || item.Ordinal > 0 && (date.Day - 1) / 7 + 1 == item.Ordinal
                || item.Ordinal < 0 && (length - date.Day) / 7 + 1 == -item.Ordinal)
                return true;
        }
        return false;
    }

    private static void YearDates(CalendarRecurrence rule, int year, DateTime start, List<DateTime> into)
    {
        // With BYMONTH, BYDAY ordinals are resolved inside each listed month; month numbers
        // outside 1 to 12 are ignored.
        if (rule.ByMonth is { Count: > 0 } months)
        {
            foreach (var month in months)
                if (month is >= 1 and <= 12) MonthDates(rule, year, month, start.Day, into);
            return;
        }
        if (rule.ByMonthDay is { Count: > 0 })
        {
            for (var month = 1; month <= 12; month++) MonthDates(rule, year, month, start.Day, into);
            return;
        }
        if (rule.ByDay is { Count: > 0 } ordinals)
        {
            var length = DateTime.IsLeapYear(year) ? 366 : 365;
            var firstDay = new DateTime(year, 1, 1);
            foreach (var ordinal in ordinals)
            {
                // In yearly BYDAY, offsets are zero-based days from January 1, so ordinals count
                // across the whole year rather than within a month.
                var first = ((int)ordinal.Day - (int)firstDay.DayOfWeek + 7) % 7;
                if (ordinal.Ordinal == 0)
                {
                    for (var day = first; day < length; day += 7) into.Add(firstDay.AddDays(day));
                    continue;
                }
                var last = first + (length - 1 - first) / 7 * 7;
                var value = ordinal.Ordinal > 0 ? first + (ordinal.Ordinal - 1) * 7 : last + (ordinal.Ordinal + 1) * 7;
                if (value >= 0 && value < length) into.Add(firstDay.AddDays(value));
            }
            return;
        }
        // Without BY rules, the anchor's month and day are used; an anchor on February 29 yields
        // nothing in non-leap years.
        if (start.Day <= DateTime.DaysInMonth(year, start.Month)) into.Add(new(year, start.Month, start.Day));
    }

    private readonly record struct Window(DateTimeOffset From, DateTimeOffset To)
    {
        // A floating event carries its wall clock as the DateTime part of its UTC-stamped offset.
        // The window itself is retagged the same way, so comparisons stay plain offset arithmetic.
        public DateTimeOffset FromWall { get; } = new(From.DateTime.Ticks, TimeSpan.Zero);
        public DateTimeOffset ToWall { get; } = new(To.DateTime.Ticks, TimeSpan.Zero);

        public bool Overlaps(DateTimeOffset start, DateTimeOffset end, bool floating)
        {
            var from = floating ? FromWall : From;
            var to = floating ? ToWall : To;
            // A zero-length occurrence that starts exactly at the window's start still overlaps,
            // because the second test accepts start >= from.
            return start < to && (end > from || start >= from);
        }

        /// <summary>
        /// The end of the window is exclusive, so an occurrence starting exactly at To is already
        /// past.
        /// </summary>
        public bool IsPast(DateTimeOffset start, bool floating) => start >= (floating ? ToWall : To);

        /// <summary>
        /// Floating starts are shifted by the window's offset, so they sort against fixed instants;
        /// with a +02:00 window, floating 09:00 gets the key of 07:00 UTC.
        /// </summary>
        public long Key(DateTimeOffset start, bool floating)
            => floating ? start.UtcTicks - From.Offset.Ticks : start.UtcTicks;
    }

    private sealed class Exclusions
    {
        /// <summary>
        /// Excluded timed starts, rounded to the nearest whole second, so sub-second differences
        /// still match.
        /// </summary>
        private readonly HashSet<long> _seconds;
        /// <summary>
        /// Excluded UTC day numbers, used only when the master is all-day; any occurrence on such a
        /// day is excluded.
        /// </summary>
        private readonly HashSet<long>? _days;

        public Exclusions(CalendarEvent master, IReadOnlyList<DateTimeOffset>? replaced)
        {
            var all = (master.ExceptionDates ?? []).Concat(replaced ?? []);
            if (master.AllDay)
            {
                _days = [];
                foreach (var value in all.Select(static value => value.UtcDateTime.Date.Ticks / TimeSpan.TicksPerDay))
                    _days.Add(value);
                // The seconds set is left unset for all-day masters; Contains checks the day set
                // first, so the seconds set is never read in that case.
                _seconds = null!;
                return;
            }
            _seconds = [];
            foreach (var value in all.Select(Seconds)) _seconds.Add(value);
        }

        public bool Contains(DateTimeOffset start)
        {
            if (_days is not null)
                return _days.Count > 0 && _days.Contains(start.UtcDateTime.Date.Ticks / TimeSpan.TicksPerDay);
            return _seconds.Count > 0 && _seconds.Contains(Seconds(start));
        }

        /// <summary>
        /// Adding half a second before dividing rounds to the nearest second; for example, 1.6 s
        /// becomes 2.
        /// </summary>
        private static long Seconds(DateTimeOffset value) => (value.UtcTicks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond;
    }

    private sealed class Series(
        CalendarEvent item,
        DateTimeOffset start,
        TimeSpan duration,
        bool floating,
        TimeZoneInfo? zone,
        CalendarRecurrence rule,
        Window window,
        Exclusions exclusions,
        Collector collector)
    {
        private int _emitted;
        private int _counted;

        public bool Offer(DateTime local, DateTimeOffset? exact = null)
        {
            // For a null zone the wall clock is stamped with a zero offset, matching how the
            // window treats floating and UTC times.
            var occurrenceStart = exact ?? (zone is null
                ? new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified).Ticks, TimeSpan.Zero)
                : CalendarTimeZones.ToInstant(local, zone));
            // UNTIL never removes the anchor; any later start after UNTIL ends the series, because
            // starts are offered in ascending order.
            if (occurrenceStart != start && rule.Until is { } until && occurrenceStart > until) return false;
            // Every candidate counts toward COUNT, including excluded ones and those before the
            // window; a COUNT below 1 is treated as 1.
            _counted++;
            if (rule.Count is { } count && _counted > Math.Max(1, count)) return false;
            if (window.IsPast(occurrenceStart, floating)) return false; // times after this are past too
            if (exclusions.Contains(occurrenceStart)) return true;
            var occurrenceEnd = occurrenceStart + duration;
            if (!window.Overlaps(occurrenceStart, occurrenceEnd, floating)) return true;
            var key = window.Key(occurrenceStart, floating);
            // Once the collector has trimmed, a key beyond its largest kept key would be
            // discarded, so the series stops here.
            if (key > collector.Cutoff) return false;
            collector.Add(key, new(item, occurrenceStart, item.End is null ? null : occurrenceEnd, occurrenceStart));
            // Returns false when this series alone has emitted `maximum` occurrences, since the
            // collector cannot keep more than that.
            return ++_emitted < collector.Maximum;
        }
    }

    private sealed class Collector(int maximum)
    {
        private readonly List<(long Key, CalendarOccurrence Occurrence)> _items = [];
        public int Maximum { get; } = maximum;
        public long Cutoff { get; private set; } = long.MaxValue;

        public void Add(long key, CalendarOccurrence occurrence)
        {
            _items.Add((key, occurrence));
            // Trimming in batches, at twice the cap (but at least 1024), avoids sorting on every
            // add while keeping memory bounded.
            if (_items.Count >= Math.Max(Maximum * 2, 1024)) Trim();
        }

        public IReadOnlyList<CalendarOccurrence> Result()
        {
            Trim();
            return [.. _items.Select(static item => item.Occurrence)];
        }

        private void Trim()
        {
            _items.Sort(Compare);
            if (_items.Count <= Maximum) return;
            _items.RemoveRange(Maximum, _items.Count - Maximum);
            // Cutoff becomes the largest key still kept. Equal keys may still be added later,
            // because the tie-break can rank them ahead of rows already kept.
            Cutoff = _items[^1].Key;
        }

        // Rows with equal keys put all-day occurrences first, then order by Id.
        private static int Compare((long Key, CalendarOccurrence Occurrence) left, (long Key, CalendarOccurrence Occurrence) right)
        {
            var value = left.Key.CompareTo(right.Key);
            if (value != 0) return value;
            // Operands are reversed here so that all-day occurrences (true) sort before timed ones
            // at the same key.
            value = right.Occurrence.Event.AllDay.CompareTo(left.Occurrence.Event.AllDay);
            return value == 0 ? left.Occurrence.Event.Id.CompareTo(right.Occurrence.Event.Id) : value;
        }
    }
}
