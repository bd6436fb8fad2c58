using System.Globalization;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using Valdetec.Core.Search;

namespace Valdetec.Core.Activity;

/// <summary>
/// Everything the device knows about the owner's life - messages, calls, notes, visits, photos - gathered into one
/// time-ordered timeline that the control center reads with no I/O, and the profile it grows around every person it
/// sees.
/// </summary>
/// <remarks>
/// Built once when the device opens, then immutable: the calendar, the timeline and the people list are all indexes
/// over the same events, so a gesture is a constant-time lookup rather than a scan of year-range queries.
/// </remarks>
public sealed class ActivityLog
{
    private readonly ActivityEvent[] _events;
    private readonly ActivityPerson[] _people;
    // Each person's handles, kept beside the profiles so matching a search against a person's texts and calls never
    // calls a method just to reach data the profile already holds.
    private readonly string[][] _handles;
    private readonly ActivityConversation[] _conversations;
    private readonly ActivitySourceBlock[] _blocks;
    private readonly ActivitySourceStatus[] _sources;
    private readonly Func<MessengerAppId, string> _appName;
    private readonly Lazy<IReadOnlyList<ActivityPersonSummary>> _peopleSummaries;
    private readonly Lazy<Dictionary<string, int>> _peopleByKey;
    /// <summary>
    /// One slot per ActivityKind, indexed by its integer value, so every kind must be in 0..6.
    /// </summary>
    private readonly long[] _kindCounts = new long[7];
    private readonly long[] _firstTicks = new long[7];
    private readonly long[] _lastTicks = new long[7];

    internal ActivityLog(ActivityEvent[] events, ActivityPerson[] people, ActivityConversation[] conversations,
        ActivitySourceBlock[] blocks, ActivitySourceStatus[] sources, TimeZoneInfo zone, Func<MessengerAppId, string> appName, bool isComplete)
    {
        _events = events;
        _people = people;
        // Copied once here so Matches can index handles by person without touching the profile.
        _handles = people.Select(static person => person.Handles.ToArray()).ToArray();
        _conversations = conversations;
        _blocks = blocks;
        _sources = sources;
        _appName = appName;
        Zone = zone;
        IsComplete = isComplete;

        // The sentinels stay put for a kind with no events, and Earliest and Latest read that as
        // absent.
        Array.Fill(_firstTicks, long.MaxValue);
        Array.Fill(_lastTicks, long.MinValue);
        foreach (ref var item in events.AsSpan())
        {
            var index = (int)item.Kind;
            _kindCounts[index]++;
            _firstTicks[index] = Math.Min(_firstTicks[index], item.UtcTicks);
            _lastTicks[index] = Math.Max(_lastTicks[index], item.UtcTicks);
        }

        // Built on first use and shared with every copy made by With, so the summaries are
        // computed once per set of events.
        _peopleSummaries = new Lazy<IReadOnlyList<ActivityPersonSummary>>(SummarizePeople);
        _peopleByKey = new Lazy<Dictionary<string, int>>(() =>
        {
            var map = new Dictionary<string, int>(_people.Length, StringComparer.Ordinal);
            // TryAdd keeps the first, best-ranked profile when two share a key, instead of
            // throwing.
            for (var i = 0; i < _people.Length; i++) map.TryAdd(_people[i].Key, i);
            return map;
        });
    }

    // A copy with new source statuses: the same events and profiles, so their precomputed summaries, kind counts and
    // date bounds come along instead of being rebuilt.
    private ActivityLog(ActivityLog other, ActivitySourceStatus[] sources, bool isComplete)
    {
        _events = other._events;
        _people = other._people;
        _handles = other._handles;
        _conversations = other._conversations;
        _blocks = other._blocks;
        _sources = sources;
        _appName = other._appName;
        _kindCounts = other._kindCounts;
        _firstTicks = other._firstTicks;
        _lastTicks = other._lastTicks;
        _peopleSummaries = other._peopleSummaries;
        _peopleByKey = other._peopleByKey;
        Zone = other.Zone;
        IsComplete = isComplete;
    }

    internal ActivityLog With(ActivitySourceStatus[] sources, bool isComplete) => new(this, sources, isComplete);

    /// <summary>The time zone every event's wall-clock day is computed against.</summary>
    public TimeZoneInfo Zone { get; }

    /// <summary>False while some section is still being read, so an empty day is not mistaken for a quiet one.</summary>
    public bool IsComplete { get; }

    /// <summary>Every event, newest first.</summary>
    public IReadOnlyList<ActivityEvent> Events => _events;

    internal ReadOnlySpan<ActivityEvent> Span => _events;

    /// <summary>What the decoded text cost to hold - the real weight of the timeline, as asked in bytes.</summary>
    internal long TextBytes => _blocks.Sum(static block => block.Texts?.Size ?? 0);

    /// <summary>How many events there are in all.</summary>
    public int Count => _events.Length;

    /// <summary>Every profile the timeline touched, best contact first.</summary>
    public IReadOnlyList<ActivityPerson> People => _people;

    /// <summary>Every message group the timeline holds.</summary>
    public IReadOnlyList<ActivityConversation> Conversations => _conversations;

    /// <summary>How the last read of each part of the timeline went.</summary>
    public IReadOnlyList<ActivitySourceStatus> Sources => _sources;

    /// <summary>How the last read of one section went; absent when that section was never asked for.</summary>
    public ActivitySourceStatus? StatusOf(ActivityKind kind) =>
        _sources.FirstOrDefault(status => status.Source.Kind == kind && status.Source.App is null);

    /// <summary>How many events of one kind the timeline holds.</summary>
    public long CountOf(ActivityKind kind) => _kindCounts[(int)kind];

    /// <summary>The readable name of <paramref name="app"/>.</summary>
    public string AppName(MessengerAppId app) => _appName(app);

    /// <summary>The moment an event happened, on the log's own clock.</summary>
    public DateTimeOffset When(in ActivityEvent item) => TimeZoneInfo.ConvertTime(new DateTimeOffset(item.UtcTicks, TimeSpan.Zero), Zone);

    /// <summary>The first day anything happened; absent on a device with nothing to show.</summary>
    public DateTimeOffset? Earliest(ActivityKindSet kinds = ActivityKindSet.All)
    {
        var first = long.MaxValue;
        foreach (var kind in ActivityKinds.All)
            if (ActivityKinds.Has(kinds, kind)) first = Math.Min(first, _firstTicks[(int)kind]);
        return first == long.MaxValue ? null : TimeZoneInfo.ConvertTime(new DateTimeOffset(first, TimeSpan.Zero), Zone);
    }

    /// <summary>The last day anything happened.</summary>
    public DateTimeOffset? Latest(ActivityKindSet kinds = ActivityKindSet.All)
    {
        var last = long.MinValue;
        foreach (var kind in ActivityKinds.All)
            if (ActivityKinds.Has(kinds, kind)) last = Math.Max(last, _lastTicks[(int)kind]);
        return last == long.MinValue ? null : TimeZoneInfo.ConvertTime(new DateTimeOffset(last, TimeSpan.Zero), Zone);
    }

    /// <summary>The call behind an event, from the section that asked for it; absent when that section does not hold it.</summary>
    internal CallRecord? Call(in ActivityEvent item) =>
        item.Kind == ActivityKind.Call && _blocks[item.Source].Calls is { } calls && item.SourceId >= 0 &&
        item.SourceId < calls.Count ? calls[(int)item.SourceId] : null;

    /// <summary>The index of the profile whose <see cref="ActivityPerson.Key"/> is <paramref name="key"/>, or -1.</summary>
    public int FindPerson(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // An unknown key gives -1, matching the "no person" value that events use.
        return _peopleByKey.Value.GetValueOrDefault(key, -1);
    }

    /// <summary>Who a person is, and how much the timeline holds on them.</summary>
    public IReadOnlyList<ActivityPersonSummary> PeopleSummaries => _peopleSummaries.Value;

    /// <summary>Everything of one event, read out - the panel's reading, with the profile beside it.</summary>
    public ActivityEntry Describe(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _events.Length);
        ref readonly var item = ref _events[index];
        var block = _blocks[item.Source];
        var at = When(in item);
        var person = item.Person >= 0 ? _people[item.Person].Name : null;

        switch (item.Kind)
        {
            case ActivityKind.Message:
            case ActivityKind.Messenger:
            {
                var conversation = item.Conversation >= 0 ? _conversations[item.Conversation] : null;
                var body = block.Texts?.Get(item.Text) ?? string.Empty;
                var app = item.Kind == ActivityKind.Messenger ? block.AppName ?? "Another app"
                    : item.Is(ActivityTraits.IMessage) ? "iMessage"
                    : item.Is(ActivityTraits.Rcs) ? "RCS"
                    : item.Is(ActivityTraits.Sms) ? "Text message" : "Messages";
                // A notice is labelled by its conversation. An outgoing message in a group is
                // labelled by the group, because the person there is not the sender. Otherwise the
                // sender's name comes first.
                var from = item.Is(ActivityTraits.Notice)
                    ? conversation?.Title ?? person ?? app
                    : item.Direction == ActivityDirection.Outgoing && conversation is { IsGroup: true }
                        ? conversation.Title ?? person ?? app : person ?? conversation?.Title ?? app;
                var direction = item.Direction switch
                {
                    ActivityDirection.Incoming => "Received",
                    ActivityDirection.Outgoing => "Sent",
                    _ => null,
                };
                // The group title is added to the detail line only when it is not already the
                // heading, so it never shows twice.
                var thread = conversation is { IsGroup: true } active && active.Title != from ? active.Title : null;
                return new ActivityEntry(index, item, at, from, body.Length > 0 ? body : "No text",
                    Join(direction, app, thread), person, conversation?.Title, app);
            }

            // When the record is missing from its section, the guard fails and the event falls to
            // the default case, which shows only the kind's name.
            case ActivityKind.Call when block.Calls is { } calls && item.SourceId < calls.Count:
            {
                var record = calls[(int)item.SourceId];
                var number = PhoneNumberDisplay.Format(record.Address);
                // A person name that only repeats the formatted number is dropped, so the number
                // is never shown twice.
                var address = !string.IsNullOrWhiteSpace(record.Name) ? record.Name
                    : person is not null && person != number ? person : null;
                var kind = record.Direction switch
                {
                    CallDirection.Incoming => "Incoming",
                    CallDirection.Outgoing => "Outgoing",
                    _ => "Missed",
                };
                // With no name, a matched person shows the number; an unmatched call reads
                // "Unknown caller".
                return new ActivityEntry(index, item, at, address ?? (item.Person >= 0 ? number : "Unknown caller"), string.Empty,
                    Join(kind, record.Kind,
                        record.Direction == CallDirection.Missed ? null : Duration(record.DurationSeconds),
                        address is null ? null : number, record.Location),
                    address ?? person, null, record.Kind);
            }

            case ActivityKind.Voicemail when block.Voicemails is { } voicemails && item.SourceId < voicemails.Count:
            {
                var record = voicemails[(int)item.SourceId];
                var number = PhoneNumberDisplay.Format(record.From);
                // The number goes in the detail line only when the heading is a real name rather
                // than the number itself.
                var named = person is not null && person != number;
                return new ActivityEntry(index, item, at, person ?? (string.IsNullOrWhiteSpace(number) ? "Unknown caller" : number),
                    string.Empty,
                    Join("Voicemail", Duration(record.DurationSeconds), named ? number : null,
                        record.AudioInBackup ? null : "Recording not in the backup"),
                    person, null, null);
            }

            case ActivityKind.Note when block.Notes is { } notes && item.SourceId < notes.Count:
            {
                var note = notes[(int)item.SourceId];
                return new ActivityEntry(index, item, at, string.IsNullOrWhiteSpace(note.Title) ? "Untitled note" : note.Title,
                    note.IsLocked ? string.Empty : Line(note.Body ?? note.Snippet, note.Title),
                    Join("Note", note.Folder, note.IsLocked ? "Locked" : null), null, null, null);
            }

            case ActivityKind.WebVisit when block.Pages is { } pages && item.SourceId < pages.Count:
            {
                var bookmark = pages[(int)item.SourceId];
                var titled = !string.IsNullOrWhiteSpace(bookmark.Title);
                return new ActivityEntry(index, item, at, titled ? bookmark.Title! : bookmark.Url, titled ? bookmark.Url : string.Empty,
                    Join(bookmark.Browser, bookmark.VisitCount > 1 ? $"{bookmark.VisitCount:N0} visits" : null),
                    null, null, bookmark.Browser);
            }

            case ActivityKind.Photo:
            {
                var caption = block.Texts?.Get(item.Text) ?? string.Empty;
                return new ActivityEntry(index, item, at, caption.Length > 0 ? caption : item.Is(ActivityTraits.Video) ? "Video" : "Photo",
                    string.Empty, Join(item.Is(ActivityTraits.Video) ? "Video" : "Photo", item.Is(ActivityTraits.Favorite) ? "Favorite" : null),
                    null, null, null);
            }

            default:
                return new ActivityEntry(index, item, at, item.Kind.ToString(), string.Empty, string.Empty, person, null, null);
        }
    }

    /// <summary>Where an event opens: the message that happened, the call that was made, the note that was written.</summary>
    public ActivityTarget? Locate(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _events.Length);
        ref readonly var item = ref _events[index];
        var block = _blocks[item.Source];
        var at = When(in item);

        switch (item.Kind)
        {
            // The chat must parse as an integer; any other grouping key has no message to open, so
            // the result is null.
            case ActivityKind.Message when item.Conversation >= 0:
            {
                // iMessage's own chat identifiers are plain numbers; any other source's grouping key is not.
                var conversation = _conversations[item.Conversation];
                return long.TryParse(conversation.SourceId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var chat)
                    ? new MessageTarget(chat, item.SourceId, conversation.Title, at, item.Direction == ActivityDirection.Outgoing,
                        block.Texts?.Get(item.Text))
                    : null;
            }

            case ActivityKind.Messenger when item.Conversation >= 0 && block.Source.App is { } app:
            {
                var conversation = _conversations[item.Conversation];
                // With the TextId trait, SourceId indexes the section's text id list; otherwise
                // SourceId is the message id itself, written in invariant digits.
                var text = item.Is(ActivityTraits.TextId)
                    ? block.TextIds is { } ids && item.SourceId < ids.Count ? ids[(int)item.SourceId] : null
                    : item.SourceId.ToString(CultureInfo.InvariantCulture);
                return text is null ? null
                    : new MessengerTarget(app, conversation.SourceId, text, at,
                        item.Direction == ActivityDirection.Outgoing || item.Person < 0 ? null : _people[item.Person].Name,
                        item.Direction == ActivityDirection.Outgoing, block.Texts?.Get(item.Text) ?? string.Empty);
            }

            case ActivityKind.Call:
            case ActivityKind.Voicemail:
            case ActivityKind.Note:
            case ActivityKind.WebVisit:
                return new RecordTarget(item.Kind, (int)item.SourceId);

            case ActivityKind.Photo:
                return new PhotoTarget(item.SourceId, at, block.Texts?.Get(item.Text) ?? string.Empty);

            default:
                return null;
        }
    }

    /// <summary>
    /// The events a filter leaves in, in log order, with how many of each kind there are: kinds,
    /// the From/To range, the person, the messenger app and the words.
    /// </summary>
    public ActivityView Query(ActivityFilter filter, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(filter);
        var (start, end) = Range(filter);
        var indices = new List<int>();
        var kindCounts = new long[ActivityKinds.Count];
        for (var index = start; index < end; index++)
        {
            if ((index & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            ref readonly var item = ref _events[index];
            if (!filter.Kinds.Has(item.Kind) || !Passes(in item, filter)) continue;
            indices.Add(index);
            kindCounts[(int)item.Kind]++;
        }

        return new ActivityView(this, [.. indices], kindCounts);
    }

    /// <summary>
    /// For each local day (in <see cref="Zone"/>) with an event the filter leaves in, how many of
    /// each kind it holds, indexed by the kind's value.
    /// </summary>
    public IReadOnlyDictionary<DateOnly, IReadOnlyList<int>> CountDays(ActivityFilter filter, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(filter);
        var (start, end) = Range(filter);
        var days = new Dictionary<DateOnly, int[]>();
        for (var index = start; index < end; index++)
        {
            if ((index & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            ref readonly var item = ref _events[index];
            if (!filter.Kinds.Has(item.Kind) || !Passes(in item, filter)) continue;
            var day = DateOnly.FromDateTime(When(in item).DateTime);
            if (!days.TryGetValue(day, out var counts)) days[day] = counts = new int[ActivityKinds.Count];
            counts[(int)item.Kind]++;
        }

        return days.ToDictionary(static pair => pair.Key, static pair => (IReadOnlyList<int>)pair.Value);
    }

    /// <summary>The messenger app of the section an event was read from, or null for the phone's own kinds.</summary>
    internal MessengerAppId? AppOf(in ActivityEvent item) => _blocks[item.Source].Source.App;

    /// <summary>The range of events a filter leaves in, walked without loading any section again.</summary>
    private (int Start, int End) Range(ActivityFilter filter)
    {
        // Events run newest first, so the To bound gives the lower index and the From bound the
        // higher one. For ticks [50, 40, 30, 20, 10] with From 20 and To 40 the range is [2, 4),
        // which keeps 30 and 20: an event exactly at To is left out and one exactly at From is
        // kept.
        var end = filter.To is { } to ? FirstBefore(to.UtcTicks) : 0;
        var start = filter.From is { } from ? FirstBefore(from.UtcTicks) : _events.Length;
        // Max keeps the range empty rather than inverted when From is later than To.
        return (end, Math.Max(end, start));
    }

    // The first index whose event is earlier than `ticks`, by binary search over the one ordering every event shares.
    private int FirstBefore(long ticks)
    {
        var low = 0;
        var high = _events.Length;
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            // Searching for "earlier than" runs the opposite way to the usual lower bound because
            // ticks fall as the index rises.
            if (_events[middle].UtcTicks >= ticks) low = middle + 1;
            else high = middle;
        }

        return low;
    }

    private bool Passes(in ActivityEvent item, ActivityFilter filter)
    {
        if (filter.Person is { } wanted && item.Person != wanted) return false;
        if (filter.App is { } app && item.Kind == ActivityKind.Messenger && _blocks[item.Source].Source.App != app) return false;
        return filter.Words is not { } words || Matches(in item, words);
    }

    private bool Matches(in ActivityEvent item, SearchWords words)
    {
        var block = _blocks[item.Source];
        // A person's handles sit beside the profiles, so matching a search against their texts and calls never
        // calls a method just to reach data the profile already holds.
        var person = item.Person >= 0 ? _people[item.Person].Name : null;
        // Messages match on the person's handles. Calls and voicemails match on the record's own
        // raw number instead, so an unmatched caller can still be found by number.
        var handles = item.Person >= 0 ? _handles[item.Person] : [];
        switch (item.Kind)
        {
            case ActivityKind.Message:
            case ActivityKind.Messenger:
            {
                ReadOnlySpan<string?> parts = [person, item.Conversation >= 0 ? _conversations[item.Conversation].Title : null,
                    block.Texts?.Get(item.Text), block.AppName];
                return words.Matches(parts, handles);
            }

            case ActivityKind.Call when block.Calls is { } calls && item.SourceId < calls.Count:
            {
                var record = calls[(int)item.SourceId];
                ReadOnlySpan<string?> parts = [person, record.Name, PhoneNumberDisplay.Format(record.Address), record.Kind, record.Location];
                return words.Matches(parts, [record.Address]);
            }

            case ActivityKind.Voicemail when block.Voicemails is { } voicemails && item.SourceId < voicemails.Count:
            {
                var record = voicemails[(int)item.SourceId];
                ReadOnlySpan<string?> parts = [person, PhoneNumberDisplay.Format(record.From), "Voicemail"];
                return words.Matches(parts, [record.From]);
            }

            case ActivityKind.Note when block.Notes is { } notes && item.SourceId < notes.Count:
            {
                var note = notes[(int)item.SourceId];
                ReadOnlySpan<string?> parts = [note.Title, note.IsLocked ? null : note.Body ?? note.Snippet, note.Folder];
                return words.Matches(parts);
            }

            case ActivityKind.WebVisit when block.Pages is { } pages && item.SourceId < pages.Count:
            {
                var bookmark = pages[(int)item.SourceId];
                ReadOnlySpan<string?> parts = [bookmark.Title, bookmark.Url, bookmark.Browser];
                return words.Matches(parts);
            }

            // A photo's searchable text is its caption.
            case ActivityKind.Photo:
                // This section has no braces, so its local shares the switch's scope; it is named
                // apart from the braced sections' `parts` to avoid a clash.
                ReadOnlySpan<string?> photoParts = [block.Texts?.Get(item.Text), item.Is(ActivityTraits.Video) ? "Video" : "Photo"];
                return words.Matches(photoParts);

            default:
                return false;
        }
    }

    private ActivityPersonSummary[] SummarizePeople()
    {
        var perPerson = new long[_people.Length][];
        Span<long> first = new long[_people.Length];
        Span<long> last = new long[_people.Length];
        first.Fill(long.MaxValue);
        last.Fill(long.MinValue);

        foreach (ref readonly var item in Span)
        {
            // Events with no matched person count toward no one.
            if (item.Person < 0) continue;
            (perPerson[item.Person] ??= new long[7])[(int)item.Kind]++;
            first[item.Person] = Math.Min(first[item.Person], item.UtcTicks);
            last[item.Person] = Math.Max(last[item.Person], item.UtcTicks);
        }

        var summaries = new ActivityPersonSummary[_people.Length];
        for (var i = 0; i < summaries.Length; i++)
        {
            var counts = perPerson[i] ?? new long[7];
            // A person with no events gets a zero total and null first and last times.
            summaries[i] = new ActivityPersonSummary(i, counts.Sum(), counts,
                first[i] == long.MaxValue ? null : TimeZoneInfo.ConvertTime(new DateTimeOffset(first[i], TimeSpan.Zero), Zone),
                last[i] == long.MinValue ? null : TimeZoneInfo.ConvertTime(new DateTimeOffset(last[i], TimeSpan.Zero), Zone));
        }

        return summaries;
    }

    // ---------------------------------------------------------------------------------------------------------------

    // One line of text for a preview, cut at 160 characters and never in the middle of a surrogate pair.
    private static string Line(string? text, string? title)
    {
        var line = SearchWords.OneLine(text);
        // A Notes note the note list already prints as its title starts its own body with it again; say it once.
        if (!string.IsNullOrWhiteSpace(title) && line.StartsWith(title, StringComparison.Ordinal)) line = line[title.Length..].TrimStart();
        if (line.Length <= 160) return line;
        // When index 159 starts a surrogate pair, the cut moves back one so the pair is not split.
        // A 200-character line with a high surrogate at 159 becomes 159 characters plus "…".
        var cut = char.IsHighSurrogate(line[159]) ? 159 : 160;
        return string.Concat(line.AsSpan(0, cut), "…");
    }

    internal static string Join(params ReadOnlySpan<string?> parts)
    {
        var kept = new List<string>(parts.Length);
        foreach (var part in parts)
            if (!string.IsNullOrWhiteSpace(part)) kept.Add(part.Trim());
        return string.Join(" · ", kept);
    }

    /// <summary>A call's length as m:ss, or h:mm:ss for one an hour or more long; empty when there is none.</summary>
    public static string Duration(double seconds)
    {
        // Zero, negative, NaN and infinite lengths all give an empty string, which Join then
        // leaves out.
        if (seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return string.Empty;
        // Rounds to whole seconds first: 3725.4 gives 1:02:05, and 65 gives 1:05.
        var span = TimeSpan.FromSeconds(Math.Round(seconds));
        return span.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(long)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{span.Minutes}:{span.Seconds:00}");
    }
}
