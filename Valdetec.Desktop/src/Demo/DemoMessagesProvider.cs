/*
 * Wraps another messages provider and narrows what it returns to a recent window set by DemoRules.
 * Older messages, previews, activity text and search hits are dropped or blanked, and deleted
 * messages lose their details. Every paging call goes through WindowAsync, which appends one
 * synthetic notice when a page reaches past the cutoff and stops further backward paging. The
 * number in that notice comes from OlderCountAsync, which pages through the inner provider once
 * per chat and caches the result for HistorySummary. _conversations is filled by
 * ListConversationsAsync and is loaded on demand if counting needs it first.
 */
using System.Collections.Concurrent;
using Valdetec.Core.Categories;

namespace Valdetec.Desktop.Demo;

internal sealed class DemoMessagesProvider(IMessagesProvider inner, TimeProvider clock) : IMessagesProvider
{
    /// <summary>
    /// Page size used only by OlderCountAsync when walking a chat's history to count messages.
    /// </summary>
    private const int CountPageSize = 1000;
    /// <summary>
    /// Older-message count per chat row id. Once stored it is reused and never recomputed, and
    /// HistorySummary prefers it over its own estimate.
    /// </summary>
    private readonly ConcurrentDictionary<long, long> _olderCounts = new();
    /// <summary>
    /// Conversations keyed by ChatRowId. It is replaced on every ListConversationsAsync call and
    /// stays null until the first one.
    /// </summary>
    private IReadOnlyDictionary<long, Conversation>? _conversations;

    public CategoryId Id => inner.Id;
    public MessageSearchStatus SearchStatus => inner.SearchStatus;
    public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken) => inner.ProbeAsync(cancellationToken);
    public Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken) => inner.SummarizeAsync(cancellationToken);

    public async Task<IReadOnlyList<Conversation>> ListConversationsAsync(CancellationToken cancellationToken)
    {
        var conversations = await inner.ListConversationsAsync(cancellationToken).ConfigureAwait(false);
        // GroupBy then First keeps the first conversation for each ChatRowId, so duplicate ids
        // from the inner provider don't make ToDictionary throw.
        _conversations = conversations
            .GroupBy(static conversation => conversation.ChatRowId)
            .ToDictionary(static group => group.Key, static group => group.First());
        var cutoff = DemoRules.Cutoff(clock);
        // The preview is replaced only when the last message is not recent and a preview exists. A
        // null preview stays null.
        return conversations.Select(conversation => DemoRules.IsRecent(conversation.LastMessageTime, cutoff) ||
            conversation.LastMessagePreview is null
            ? conversation
            : conversation with { LastMessagePreview = "Older than 30 days" }).ToList();
    }

    public async Task<MessagePage> GetMessagesAsync(long chatRowId, MessageCursor? before, int limit, CancellationToken cancellationToken)
    {
        var page = await inner.GetMessagesAsync(chatRowId, before, limit, cancellationToken).ConfigureAwait(false);
        return await WindowAsync(chatRowId, page, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MessagePage> GetNewerMessagesAsync(long chatRowId, MessageCursor? after, int limit, CancellationToken cancellationToken)
    {
        var page = await inner.GetNewerMessagesAsync(chatRowId, after, limit, cancellationToken).ConfigureAwait(false);
        return await WindowAsync(chatRowId, page, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MessagePage> GetMessagesAroundAsync(long chatRowId, long anchorRowId, int before, int after, CancellationToken cancellationToken)
    {
        var page = await inner.GetMessagesAroundAsync(chatRowId, anchorRowId, before, after, cancellationToken).ConfigureAwait(false);
        return await WindowAsync(chatRowId, page, cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<Message> EnumerateExportAsync(long chatRowId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var cutoff = DemoRules.Cutoff(clock);
        // DemoExport.Current is read once, at the start. While collecting, only the last 10 recent
        // messages are kept, and they are yielded after the inner stream ends.
        var collecting = DemoExport.Current is not null;
        var sample = new Queue<Message>();
        var count = 0L;
        await foreach (var message in inner.EnumerateExportAsync(chatRowId, cancellationToken).ConfigureAwait(false))
        {
            if (!DemoRules.IsRecent(message.Time, cutoff)) continue;
            if (!collecting)
            {
                yield return Hide(message);
                continue;
            }
            count++;
            sample.Enqueue(Hide(message));
            // The queue keeps a sliding tail. For example, 25 recent messages leave messages 16 to
            // 25, count becomes 25, and a note is recorded.
            if (sample.Count > 10) sample.Dequeue();
        }
        // A note is added only when more than 10 recent messages were left out of the sample.
        if (count > 10) DemoExport.Note(DemoRules.SavedPart(10, count, "message"));
        foreach (var message in sample)
            yield return message;
    }

    public async IAsyncEnumerable<MessageActivity> EnumerateActivityAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var cutoff = DemoRules.Cutoff(clock);
        await foreach (var activity in inner.EnumerateActivityAsync(cancellationToken).ConfigureAwait(false))
            yield return DemoRules.IsRecent(activity.Time, cutoff)
                ? activity
                : activity with { Text = null, Event = null };
    }

    /// <summary>
    /// Every deleted item is stripped, whatever its age.
    /// </summary>
    public async Task<IReadOnlyList<DeletedMessage>> ListRecentlyDeletedAsync(int limit, CancellationToken cancellationToken)
        => (await inner.ListRecentlyDeletedAsync(limit, cancellationToken).ConfigureAwait(false))
            .Select(static item => item with { Message = HideDeleted(item.Message) })
            .ToList();

    public Task<IReadOnlyList<MessageHit>> SearchAsync(string term, int limit, CancellationToken cancellationToken)
        => SearchWindowAsync(term, limit, cap => inner.SearchAsync(term, cap, cancellationToken));

    public Task<IReadOnlyList<MessageHit>> SearchAsync(string term, int limit, bool waitForCompletion, CancellationToken cancellationToken)
        => SearchWindowAsync(term, limit, cap => inner.SearchAsync(term, cap, waitForCompletion, cancellationToken));

    public async Task<IReadOnlyList<MessageMatch>> FindInConversationAsync(long chatRowId, string term, int limit, CancellationToken cancellationToken)
    {
        // Up to 5000 matches are fetched whatever the limit, so that after dropping older ones up
        // to limit recent matches can remain. Matches past 5000 are never seen.
        var matches = await inner.FindInConversationAsync(chatRowId, term, 5000, cancellationToken).ConfigureAwait(false);
        var cutoff = DemoRules.Cutoff(clock);
        return matches.Where(match => DemoRules.IsRecent(match.Time, cutoff)).Take(limit).ToList();
    }

    private async Task<IReadOnlyList<MessageHit>> SearchWindowAsync(string term, int limit, Func<int, Task<IReadOnlyList<MessageHit>>> search)
    {
        var cap = 5000;
        var results = await search(cap).ConfigureAwait(false);
        var cutoff = DemoRules.Cutoff(clock);
        // Records how many hits were hidden for being older. The flag is set when the result count
        // reached the 5000 cap, so the hidden count may be short.
        DemoSearchCounts.RecordMessages(term, results.Count(hit => !DemoRules.IsRecent(hit.Message.Time, cutoff)), results.Count >= cap);
        return results
            .Where(hit => DemoRules.IsRecent(hit.Message.Time, cutoff))
            .Take(limit)
            .Select(hit => hit with { Message = Hide(hit.Message) })
            .ToList();
    }

    private async Task<MessagePage> WindowAsync(long chatRowId, MessagePage page, CancellationToken cancellationToken)
    {
        var cutoff = DemoRules.Cutoff(clock);
        var recent = page.Messages.Where(message => DemoRules.IsRecent(message.Time, cutoff)).Select(Hide).ToList();
        // The first message in page order whose Time is known and earlier than the cutoff. Its
        // presence means this page crosses the boundary.
        var newestOlder = page.Messages.FirstOrDefault(message => message.Time is { } time && time < cutoff);
        if (newestOlder is null)
            return page with { Messages = recent };

        var older = await OlderCountAsync(chatRowId, page, cutoff, cancellationToken).ConfigureAwait(false);
        recent.Add(Notice(chatRowId, newestOlder, older));
        // A null older cursor ends backward paging at the notice. The newer cursor is kept so
        // forward paging still works.
        return new MessagePage(recent, null, page.NewerMessages);
    }

    public string? HistorySummary(Conversation conversation)
    {
        // With no cached count, a conversation whose last message predates the cutoff is counted
        // as wholly older. One with no messages or no last time gets no summary.
        if (!_olderCounts.TryGetValue(conversation.ChatRowId, out var older))
        {
            if (conversation.MessageCount <= 0 || conversation.LastMessageTime is not { } last || last >= DemoRules.Cutoff(clock))
                return null;
            older = conversation.MessageCount;
        }
        // For example, MessageCount 120 with 100 older gives 20 recent and 100 older.
        return DemoRules.HistorySummary(Math.Max(0, conversation.MessageCount - older), older);
    }

    private async Task<long> OlderCountAsync(long chatRowId, MessagePage boundary, DateTimeOffset cutoff, CancellationToken cancellationToken)
    {
        if (_olderCounts.TryGetValue(chatRowId, out var cached))
            return cached;

        long olderInBoundary = boundary.Messages.Count(message => !DemoRules.IsRecent(message.Time, cutoff));
        if (_conversations is null)
            await ListConversationsAsync(cancellationToken).ConfigureAwait(false);

        // Known conversation: recent messages are counted from the newest page back. Older is then
        // MessageCount minus recent, but never fewer than the older messages seen in the boundary
        // page.
        if (_conversations?.TryGetValue(chatRowId, out var conversation) == true)
        {
            var recent = 0L;
            MessageCursor? cursor = null;
            do
            {
                var page = await inner.GetMessagesAsync(chatRowId, cursor, CountPageSize, cancellationToken).ConfigureAwait(false);
                recent += page.Messages.Count(message => DemoRules.IsRecent(message.Time, cutoff));
                // The walk stops at the first page containing a message before the cutoff, or when
                // there is no older page.
                cursor = page.Messages.Any(message => message.Time is { } time && time < cutoff) ? null : page.OlderMessages;
            }
            while (cursor is not null);
            // For example, MessageCount 500 and 40 recent store 460, unless the boundary page
            // alone held more older messages.
            _olderCounts[chatRowId] = Math.Max(conversation.MessageCount - recent, olderInBoundary);
            return _olderCounts[chatRowId];
        }

        // Unknown conversation: the boundary's older messages are counted, then every message on
        // each page behind it, stopping at an empty page or a null cursor.
        var count = olderInBoundary;
        for (var cursor = boundary.OlderMessages; cursor is not null;)
        {
            var page = await inner.GetMessagesAsync(chatRowId, cursor, CountPageSize, cancellationToken).ConfigureAwait(false);
            count += page.Messages.Count;
            cursor = page.Messages.Count == 0 ? null : page.OlderMessages;
        }
        _olderCounts[chatRowId] = count;
        return count;
    }

    /// <summary>
    /// The notice takes its date, time and service from the newest older message, so it sits at the
    /// boundary. Its id, long.MinValue + chatRowId, is negative and differs per chat for
    /// non-negative chat ids.
    /// </summary>
    internal static Message Notice(long chatRowId, Message newestOlder, long older) => new(
        long.MinValue + chatRowId, null, newestOlder.RawDate, newestOlder.Time, null, null, false, null, DemoRules.OlderMessages(older),
        TextOrigin.Plain, newestOlder.Service, false, false, true, [], [], null, null, null, null, null, null);

    /// <summary>
    /// Only messages with DeletedAt set are changed; all others pass through as is.
    /// </summary>
    internal static Message Hide(Message message) => message.DeletedAt is not null ? HideDeleted(message) : message;

    /// <summary>
    /// Keeps the time and ids, but clears the sender, content, attachments, tapbacks, app data,
    /// reply link and edit history.
    /// </summary>
    internal static Message HideDeleted(Message message) => message with
    {
        SenderId = null,
        Text = "Deleted message details are limited in ValdeTec Demo",
        Attachments = [],
        Tapbacks = [],
        App = null,
        ReplyTo = null,
        EditHistory = null
    };
}
