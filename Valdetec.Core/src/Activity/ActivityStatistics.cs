/*
 * Builds one ActivityStatistics in a single pass over the log's events, counting messages,
 * messenger-app chats, calls and photos into local counters and per-key dictionaries, then turning
 * them into the four statistics records. Instants stay as UTC ticks while counting and are
 * converted to the log's zone only at the end through At. The weekday, hour and day buckets are
 * the exception: they are computed per event on local time. First and last bounds start at
 * long.MaxValue and long.MinValue, so an untouched pair reads back as null. Rankings keep at most
 * TopCount entries and break count ties by name.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Core.Activity;

/// <summary>Message, application, call and photo statistics of an activity log.</summary>
public sealed record ActivityStatistics(
    MessageStatistics Messages,
    IReadOnlyList<AppMessageStatistics> Apps,
    CallStatistics Calls,
    PhotoStatistics Photos)
{
    /// <summary>
    /// Most entries Top keeps per ranking, for conversations and callers alike.
    /// </summary>
    public const int TopCount = 5;

    /// <summary>Counts the log's messages, other apps' chats, calls and photos, each on the log's own clock.</summary>
    public static ActivityStatistics From(ActivityLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        var zone = log.Zone;

        // Message tallies; notices are counted apart and stay out of sent, received and the
        // service counts.
        long sent = 0, received = 0, notices = 0, iMessage = 0, sms = 0, rcs = 0;
        // An unchanged pair means no message was seen, and At turns either sentinel into null.
        long messageFirst = long.MaxValue, messageLast = long.MinValue;
        // Per-key counts filled through Add: conversation index, weekday number, local hour and
        // DateOnly day number.
        var byConversation = new Dictionary<int, long>();
        var byWeekday = new Dictionary<int, long>();
        var byHour = new Dictionary<int, long>();
        var byDay = new Dictionary<int, long>();

        // One AppTally per messenger app, created on that app's first event.
        var apps = new Dictionary<MessengerAppId, AppTally>();

        long calls = 0, incoming = 0, outgoing = 0, missed = 0, answered = 0, phone = 0, faceTime = 0, otherApps = 0;
        // Seconds as double, summed only from call records with a positive duration.
        double totalSeconds = 0, longestSeconds = 0;
        long callFirst = long.MaxValue, callLast = long.MinValue;
        // Calls per person index, ranked later through Top.
        var byCaller = new Dictionary<int, long>();

        long photos = 0, videos = 0, favorites = 0;
        long photoFirst = long.MaxValue, photoLast = long.MinValue;

        // Events are read by readonly reference, so none is copied; kinds without a case here,
        // such as Voicemail, Note and WebVisit, are skipped.
        foreach (ref readonly var item in log.Span)
        {
            switch (item.Kind)
            {
                case ActivityKind.Message:
                    // A notice counts only in notices and skips every other message bucket.
                    if (item.Is(ActivityTraits.Notice))
                    {
                        notices++;
                        break;
                    }
                    // Any direction other than Outgoing, None included, counts as received.
                    if (item.Direction == ActivityDirection.Outgoing) sent++; else received++;
                    // One service per message, checked in this order: a message flagged both
                    // IMessage and Sms counts only as iMessage, and one with none of the three
                    // counts in no service.
                    if (item.Is(ActivityTraits.IMessage)) iMessage++;
                    else if (item.Is(ActivityTraits.Rcs)) rcs++;
                    else if (item.Is(ActivityTraits.Sms)) sms++;
                    // A negative index means no conversation, so the message counts everywhere
                    // except the conversation ranking.
                    if (item.Conversation >= 0) Add(byConversation, item.Conversation);
                    // Weekday and day come from the local time log.When gives, the hour from
                    // HourOf on the UTC ticks with the log's zone, and the bounds below stay in
                    // UTC ticks.
                    var local = log.When(in item);
                    Add(byWeekday, (int)local.DayOfWeek);
                    Add(byHour, HourOf(item.UtcTicks, zone));
                    Add(byDay, DateOnly.FromDateTime(local.DateTime).DayNumber);
                    messageFirst = Math.Min(messageFirst, item.UtcTicks);
                    messageLast = Math.Max(messageLast, item.UtcTicks);
                    break;

                // Messenger events for which AppOf gives no app match no case and go uncounted.
                case ActivityKind.Messenger when log.AppOf(in item) is { } app:
                    if (!apps.TryGetValue(app, out var tally)) apps[app] = tally = new AppTally();
                    tally.Total++;
                    if (item.Direction == ActivityDirection.Outgoing) tally.Sent++;
                    if (item.Conversation >= 0) tally.Conversations.Add(item.Conversation);
                    tally.First = Math.Min(tally.First, item.UtcTicks);
                    tally.Last = Math.Max(tally.Last, item.UtcTicks);
                    break;

                case ActivityKind.Call:
                    calls++;
                    // Direction None adds to calls but to none of incoming, outgoing or missed.
                    switch (item.Direction)
                    {
                        case ActivityDirection.Incoming: incoming++; break;
                        case ActivityDirection.Outgoing: outgoing++; break;
                        case ActivityDirection.Missed: missed++; break;
                    }
                    if (item.Is(ActivityTraits.Answered)) answered++;
                    // Call service goes by precedence: AppCall, then FaceTime, and anything else
                    // counts as a phone call.
                    if (item.Is(ActivityTraits.AppCall)) otherApps++;
                    else if (item.Is(ActivityTraits.FaceTime)) faceTime++;
                    else phone++;
                    // A call with no record or a zero duration still counts as a call, just not
                    // toward the seconds.
                    if (log.Call(in item) is { } record && record.DurationSeconds > 0)
                    {
                        totalSeconds += record.DurationSeconds;
                        longestSeconds = Math.Max(longestSeconds, record.DurationSeconds);
                    }
                    if (item.Person >= 0) Add(byCaller, item.Person);
                    callFirst = Math.Min(callFirst, item.UtcTicks);
                    callLast = Math.Max(callLast, item.UtcTicks);
                    break;

                case ActivityKind.Photo:
                    // Each photo event counts as exactly one of video or photo, while favorites
                    // overlap both.
                    if (item.Is(ActivityTraits.Video)) videos++; else photos++;
                    if (item.Is(ActivityTraits.Favorite)) favorites++;
                    photoFirst = Math.Min(photoFirst, item.UtcTicks);
                    photoLast = Math.Max(photoLast, item.UtcTicks);
                    break;
            }
        }

        // Converts UTC ticks into the log's zone; either sentinel means the bound was never set
        // and gives null.
        DateTimeOffset? At(long ticks) => ticks is long.MaxValue or long.MinValue
            ? null
            : TimeZoneInfo.ConvertTime(new DateTimeOffset(ticks, TimeSpan.Zero), zone);
        // Falls back to the person's Key when Name is null.
        string PersonName(int person) => log.People[person].Name ?? log.People[person].Key;
        // Prefers a non-blank title, then the linked person's name, then a fixed label.
        string ConversationName(int index) => log.Conversations[index] is var conversation && !string.IsNullOrWhiteSpace(conversation.Title)
            ? conversation.Title
            : conversation.Person >= 0 ? PersonName(conversation.Person) : "Unnamed conversation";
        // Ties go to the smallest key, so the answer does not depend on the order events were read.
        static int? Busiest(Dictionary<int, long> counts) => counts.Count == 0
            ? null
            : counts.OrderByDescending(static entry => entry.Value).ThenBy(static entry => entry.Key).First().Key;

        // Notices are excluded so the per-day average covers real messages, while the total passed
        // below adds notices back.
        var messagesRead = sent + received;
        var busiestDay = Busiest(byDay);
        // Inclusive count of local calendar days from first to last message: first on day number
        // 100 and last on 102 gives 3, and 30 messages then average 10 per day; it is 0 when no
        // message was seen.
        var days = messageFirst == long.MaxValue ? 0
            : DateOnly.FromDateTime(At(messageLast)!.Value.DateTime).DayNumber - DateOnly.FromDateTime(At(messageFirst)!.Value.DateTime).DayNumber + 1;
        // Every conversation with at least one counted message, split below into one-to-one and
        // group counts.
        var conversations = byConversation.Keys.Select(index => log.Conversations[index]).ToArray();
        // The per-day average falls back to 0 when no day was counted, so there is no division by
        // zero.
        var messages = new MessageStatistics(
            messagesRead + notices, sent, received, notices, iMessage, sms, rcs,
            conversations.Count(static conversation => !conversation.IsGroup),
            conversations.Count(static conversation => conversation.IsGroup),
            Top(byConversation, ConversationName),
            Busiest(byWeekday) is { } weekday ? (DayOfWeek)weekday : null,
            Busiest(byHour),
            busiestDay is { } day ? DateOnly.FromDayNumber(day) : null,
            busiestDay is { } busiest ? byDay[busiest] : 0,
            days > 0 ? (double)messagesRead / days : 0,
            At(messageFirst), At(messageLast));

        // Apps ordered by event total, ties by name ignoring case in the current culture; received
        // is total minus sent.
        var appStatistics = apps
            .Select(pair => new AppMessageStatistics(pair.Key, log.AppName(pair.Key), pair.Value.Total, pair.Value.Sent,
                pair.Value.Total - pair.Value.Sent, pair.Value.Conversations.Count, At(pair.Value.First), At(pair.Value.Last)))
            .OrderByDescending(static app => app.Total)
            .ThenBy(static app => app.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        var callStatistics = new CallStatistics(calls, incoming, outgoing, missed, answered, totalSeconds, longestSeconds,
            phone, faceTime, otherApps, Top(byCaller, PersonName), At(callFirst), At(callLast));

        return new ActivityStatistics(messages, appStatistics, callStatistics,
            new PhotoStatistics(photos, videos, favorites, At(photoFirst), At(photoLast)));
    }

    /// <summary>
    /// Adds one to the key's count, starting a missing key at zero.
    /// </summary>
    private static void Add(Dictionary<int, long> counts, int key)
        => counts[key] = counts.GetValueOrDefault(key) + 1;

    /// <summary>The local hour of a UTC instant, zero to 23.</summary>
    private static int HourOf(long utcTicks, TimeZoneInfo zone)
    {
        // The offset is taken for that instant, so daylight-saving changes apply event by event.
        var offset = zone.GetUtcOffset(new DateTimeOffset(utcTicks, TimeSpan.Zero)).Ticks;
        // The double modulo keeps negative local times in range: 01:30 UTC at -5 hours is -3:30,
        // which becomes 20:30 after adding a day, so the hour is 20.
        return (int)(((utcTicks + offset) % TimeSpan.TicksPerDay
            + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay / TimeSpan.TicksPerHour);
    }

    /// <summary>
    /// Names each key, orders by count descending then name ignoring case, and keeps at most
    /// TopCount; keys that resolve to the same name stay separate entries.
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
        /// Starts at the extremes so the first event sets both bounds, as in From's own counters.
        /// </summary>
        public long First { get; set; } = long.MaxValue;
        public long Last { get; set; } = long.MinValue;
    }
}
