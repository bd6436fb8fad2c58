/*
 * Wraps another messenger adapter and passes most calls straight through, but limits what is
 * visible of history older than a cutoff taken from the injected clock. Conversation previews are
 * replaced, timeline pages drop older events and end with one synthetic notice that counts them,
 * search documents lose their text, and exports drop older records. Counting older items walks the
 * rest of a timeline through the inner adapter, and the result is cached per conversation id.
 * HistorySummary reads the notice's total back out of a list of events.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Demo;

internal sealed class DemoMessengerAdapter(IMessengerAdapter inner, TimeProvider clock) : IMessengerAdapter
{
    /// <summary>
    /// Page size requested while walking older history for a count; CountPageLimit caps how many
    /// such pages are fetched.
    /// </summary>
    private const int CountPageSize = 1000;
    private const int CountPageLimit = 100_000;
    /// <summary>
    /// Notice ids are this prefix plus the conversation id, which is how HistorySummary tells the
    /// synthetic notice apart from real events.
    /// </summary>
    private const string NoticePrefix = "valdetec-demo-older:";
    private const string OlderTotalField = "olderTotal";
    /// <summary>
    /// Cached per conversation id and never removed here, so a count stays fixed for the adapter's
    /// lifetime even as the clock moves the cutoff.
    /// </summary>
    private readonly ConcurrentDictionary<string, OlderItems> _olderCounts = new(StringComparer.Ordinal);

    public MessengerAppId App => inner.App;
    public IReadOnlySet<string> BundleIdentifiers => inner.BundleIdentifiers;
    public IReadOnlySet<string> SchemaFingerprints => inner.SchemaFingerprints;

    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
        => inner.ProbeAsync(cancellationToken);

    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
        => inner.GetCapabilitiesAsync(cancellationToken);

    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
        => inner.ListNodesAsync(parentNodeId, after, limit, cancellationToken);

    public async Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        var page = await inner
            .ListConversationsAsync(parentNodeId, after, limit, cancellationToken)
            .ConfigureAwait(false);
        var cutoff = DemoRules.Cutoff(clock);
        // Only conversations whose latest event is not recent and that have a preview get the
        // placeholder; a null preview stays null.
        return page with
        {
            Items =
            [
                .. page.Items.Select(conversation =>
                    !DemoRules.IsRecent(conversation.LatestEventTime, cutoff)
                    && conversation.LatestEventPreview is not null
                        ? conversation with { LatestEventPreview = "Older than 30 days" }
                        : conversation),
            ],
        };
    }

    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId,
        MessengerCursor? before,
        int limit,
        CancellationToken cancellationToken)
    {
        var page = await inner.GetTimelineAsync(conversationId, before, limit, cancellationToken)
            .ConfigureAwait(false);
        var cutoff = DemoRules.Cutoff(clock);
        var recent = page.Items
            .Where(item => DemoRules.IsRecent(item.Timestamp, cutoff))
            .Select(Hide)
            .ToList();
        // Takes the first event in page order whose timestamp is before the cutoff; its timestamp
        // becomes the notice's timestamp.
        var newestOlder = page.Items.FirstOrDefault(item => item.Timestamp is { } value && value < cutoff);
        if (newestOlder is null)
        {
            // With nothing older on this page, the inner cursor is kept so paging continues
            // normally.
            return new MessengerPage<TimelineEvent>(recent, page.Next);
        }

        var count = await OlderCountAsync(
            conversationId,
            before,
            page,
            cutoff,
            cancellationToken).ConfigureAwait(false);
        recent.Add(Notice(conversationId, newestOlder.Timestamp, count));
        // Next is null because the notice stands in for all older history, so callers stop paging
        // here.
        return new MessengerPage<TimelineEvent>(recent, null);
    }

    /// <summary>
    /// Every event that is not a recognised notice counts as shown; if several notices parse, the
    /// last total wins. For example, three events plus a notice with olderTotal "42" give shown 3
    /// and hidden 42, while no valid notice or a total of 0 returns null. NumberStyles.None rejects
    /// signs and whitespace.
    /// </summary>
    public static string? HistorySummary(IEnumerable<TimelineEvent> events)
    {
        long shown = 0;
        long hidden = 0;
        foreach (var item in events)
        {
            if (item.Kind == TimelineEventKind.SystemNotice
                && item.Id.StartsWith(NoticePrefix, StringComparison.Ordinal)
                && item.AppFields.TryGetValue(OlderTotalField, out var total)
                && long.TryParse(total, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            {
                hidden = value;
            }
            else
            {
                shown++;
            }
        }

        return hidden <= 0 ? null : DemoRules.HistorySummary(shown, hidden);
    }

    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var cutoff = DemoRules.Cutoff(clock);
        await foreach (var document in inner.EnumerateSearchDocumentsAsync(cancellationToken)
                 .ConfigureAwait(false))
        {
            // Older documents stay in the stream but with empty search text, so they can't match a
            // query.
            yield return DemoRules.IsRecent(document.Timestamp, cutoff)
                ? document
                : document with { SearchText = string.Empty };
        }
    }

    public Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
        => inner.ResolveMediaAsync(mediaId, cancellationToken);

    public Task<Stream> OpenMediaAsync(string mediaId, CancellationToken cancellationToken)
        => inner.OpenMediaAsync(mediaId, cancellationToken);

    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var cutoff = DemoRules.Cutoff(clock);
        // An active DemoExport switches from streaming every record to keeping only the last ten.
        var collectSkips = DemoExport.Current is not null;
        var shown = new Queue<MessengerExportRecord>();
        long counted = 0;
        await foreach (var record in inner.EnumerateExportAsync(conversationId, cancellationToken)
                 .ConfigureAwait(false))
        {
            // Records that are not recent are dropped outright; deleted recent ones are hidden and
            // lose their media.
            if (!DemoRules.IsRecent(record.Event.Timestamp, cutoff)) continue;
            var hidden = record.Event.IsDeleted
                ? record with { Event = Hide(record.Event), Media = [] }
                : record;
            if (!collectSkips)
            {
                yield return hidden;
                continue;
            }

            counted++;
            shown.Enqueue(hidden);
            // Rolling window: with 25 recent records, counted ends at 25, the queue holds records
            // 16 to 25, and a note is recorded for 10 of 25.
            if (shown.Count > 10) shown.Dequeue();
        }

        if (counted > 10)
        {
            DemoExport.Note(DemoRules.SavedPart(10, counted, "message"));
        }
        // When not collecting, the queue is empty and this loop yields nothing.
        foreach (var record in shown)
        {
            yield return record;
        }
    }

    private async Task<OlderItems> OlderCountAsync(
        string conversationId,
        MessengerCursor? before,
        MessengerPage<TimelineEvent> boundary,
        DateTimeOffset cutoff,
        CancellationToken cancellationToken)
    {
        // A cached count skips the whole walk, including for a later page of the same
        // conversation.
        if (_olderCounts.TryGetValue(conversationId, out var cached))
        {
            return cached;
        }

        // Counting starts from the boundary page already fetched, so its older items are included
        // without a second request.
        var count = await CountPageAsync(boundary.Items, cutoff, default, cancellationToken)
            .ConfigureAwait(false);
        var cursor = before;
        var next = boundary.Next;
        // The walk stops when there is no next cursor, when the next cursor equals the one just
        // used, or after CountPageLimit pages.
        for (var pages = 0; next is not null && next != cursor && pages < CountPageLimit; pages++)
        {
            cursor = next;
            var page = await inner
                .GetTimelineAsync(conversationId, cursor, CountPageSize, cancellationToken)
                .ConfigureAwait(false);
            count = await CountPageAsync(page.Items, cutoff, count, cancellationToken)
                .ConfigureAwait(false);
            // An empty page ends the walk even if the inner adapter still returns a cursor.
            next = page.Items.Count == 0 ? null : page.Next;
        }

        // Whatever was counted is stored, including a count cut short by the page limit.
        _olderCounts[conversationId] = count;
        return count;
    }

    /// <summary>
    /// Older events split into three groups; Total is what the notice's olderTotal field carries.
    /// </summary>
    private readonly record struct OlderItems(long Readable, long Notifications, long Other)
    {
        public long Total => Readable + Notifications + Other;
    }

    private async Task<OlderItems> CountPageAsync(
        IReadOnlyList<TimelineEvent> items,
        DateTimeOffset cutoff,
        OlderItems count,
        CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            // Events without a timestamp and recent events are skipped, which matters because the
            // boundary page mixes both.
            if (item.Timestamp is not { } timestamp || timestamp >= cutoff)
            {
                continue;
            }

            // Readable is checked first, so an event marked text-not-in-backup that still has a
            // resolvable attachment counts as readable.
            if (await HasReadableContentAsync(item, cancellationToken).ConfigureAwait(false))
            {
                count = count with { Readable = count.Readable + 1 };
            }
            else if (HasPayloadState(item, "text-not-in-backup"))
            {
                count = count with { Notifications = count.Notifications + 1 };
            }
            else
            {
                count = count with { Other = count.Other + 1 };
            }
        }

        return count;
    }

    private async ValueTask<bool> HasReadableContentAsync(
        TimelineEvent item,
        CancellationToken cancellationToken)
    {
        if (item.Content is not { } content)
        {
            return false;
        }

        // Text counts only when no payload state marks it as absent from the backup, encrypted and
        // unavailable, or undecodable.
        if (!string.IsNullOrWhiteSpace(content.Text)
            && !HasPayloadState(item, "text-not-in-backup")
            && !HasPayloadState(item, "encrypted-unavailable")
            && !HasPayloadState(item, "undecodable"))
        {
            return true;
        }

        foreach (var attachment in content.Attachments)
        {
            // Remote-only and iCloud attachments are skipped without a call; each other one is
            // resolved through the inner adapter until one comes back Resolved.
            if (attachment.IsRemoteOnly || attachment.IsInICloud)
            {
                continue;
            }
            var media = await inner.ResolveMediaAsync(attachment.MediaId, cancellationToken)
                .ConfigureAwait(false);
            if (media.State is MessengerMediaState.Resolved)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks at the event's own fields first, then the content's; the payloadState value is
    /// compared case-insensitively.
    /// </summary>
    private static bool HasPayloadState(TimelineEvent item, string state)
    => IsState(item.AppFields, state) || item.Content is { } content && IsState(content.AppFields, state);

    private static bool IsState(IReadOnlyDictionary<string, string> fields, string state)
        => fields.TryGetValue("payloadState", out var value)
            && string.Equals(value, state, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the summary notice: its id is unique per conversation, its text comes from the three
    /// counts, and olderTotal holds the invariant-culture total that HistorySummary parses.
    /// </summary>
    private static TimelineEvent Notice(string conversationId, DateTimeOffset? at, OlderItems older)
        => new(
            NoticePrefix + conversationId,
            conversationId,
            TimelineEventKind.SystemNotice,
            at,
            SenderId: null,
            SenderDisplayName: null,
            IsFromOwner: false,
            Content: Text(DemoRules.OlderMessengerItems(
                older.Readable,
                older.Notifications,
                older.Other)),
            RelatedEventId: null,
            IsEdited: false,
            IsDeleted: false,
            ExpiresAt: null,
            AppFields: new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
            {
                [OlderTotalField] = older.Total.ToString(CultureInfo.InvariantCulture),
            }));

    /// <summary>
    /// Only deleted events with content change; their app fields are cleared too, so payload states
    /// from the hidden content are gone.
    /// </summary>
    internal static TimelineEvent Hide(TimelineEvent item) =>
        item.IsDeleted && item.Content is not null
            ? item with
              {
                  Content = Text("Deleted message details are limited in ValdeTec Demo"),
                  AppFields = ReadOnlyDictionary<string, string>.Empty,
              }
            : item;

    /// <summary>
    /// Message content with just this text and every other part empty.
    /// </summary>
    private static MessageContent Text(string text)
        => new(text, [], [], [], [], null, ReadOnlyDictionary<string, string>.Empty);

}
