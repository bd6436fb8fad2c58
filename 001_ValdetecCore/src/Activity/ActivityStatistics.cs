using Valdetec.Core.Messaging;

namespace Valdetec.Core.Activity;

/// <summary>Message, application, call and photo statistics of an activity log.</summary>
public sealed record ActivityStatistics(
    MessageStatistics Messages,
    IReadOnlyList<AppMessageStatistics> Apps,
    CallStatistics Calls,
    PhotoStatistics Photos)
{
    public const int TopCount = 5;

    private static void Add(Dictionary<int, long> counts, int key)
        => counts[key] = counts.GetValueOrDefault(key) + 1;

    /// <summary>The local hour of a UTC instant, zero to 23.</summary>
    private static int HourOf(long utcTicks, TimeZoneInfo zone)
    {
        // The offset is looked up at the UTC instant itself, so a daylight-saving change falls on
        // the right hour.
        var offset = zone.GetUtcOffset(new DateTimeOffset(utcTicks, TimeSpan.Zero)).Ticks;
        // The double modulo keeps the hour in 0 to 23 when local ticks go negative. For example,
        // -1 hour of ticks gives -1h % day = -1h, then +day = 23h, then % day = 23h, so the hour
        // is 23.
        return (int)(((utcTicks + offset) % TimeSpan.TicksPerDay
            + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay / TimeSpan.TicksPerHour);
    }

    /// <summary>
    /// Equal counts are ordered by name, ignoring case. At most TopCount entries come back.
    /// </summary>
    private static ActivityRanked[] Top(
        Dictionary<int, long> counts, Func<int, string> name)
        => [.. counts
            .Select(entry => new ActivityRanked(name(entry.Key), entry.Value))
            .OrderByDescending(entry => entry.Count)
            .ThenBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(TopCount)];

    /// <summary>Accumulates one application's messages.</summary>
    private sealed class AppTally
    {
        public long Total { get; set; }
        public long Sent { get; set; }
        public HashSet<int> Conversations { get; } = [];
        /// <summary>
        /// These extremes lose to any real tick value in a Min or Max, so the first message sets
        /// both.
        /// </summary>
        public long First { get; set; } = long.MaxValue;
        public long Last { get; set; } = long.MinValue;
    }
}
