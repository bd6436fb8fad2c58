using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Core.Categories;

/// <summary>
/// Reads the iMessage conversations in an iPhone backup.
/// </summary>
public interface IMessagesProvider : ICategoryProvider
{
    /// <summary>Every conversation, newest first.</summary>
    Task<IReadOnlyList<Conversation>> ListConversationsAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// The newest messages in one conversation, a page at a time.
    /// </summary>
    Task<MessagePage> GetMessagesAsync(
        long chatRowId, MessageCursor? before, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Searches every conversation for a piece of text, newest first.
    /// </summary>
    Task<IReadOnlyList<MessageHit>> SearchAsync(
        string term, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Walks every message in one conversation, from its oldest page to its newest, a page at a
    /// time.
    /// </summary>
    public async IAsyncEnumerable<Message> EnumerateExportAsync(
        long chatRowId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The list starts with the null cursor so that the newest page, fetched without a cursor,
        // is replayed last. Each later entry is the cursor that opens the next older page.
        var pageCursors = new List<MessageCursor?> { null };
        MessageCursor? before = null;

        // This first pass only records where each page begins and discards the messages, so every
        // page is requested twice.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var page = await GetMessagesAsync(chatRowId, before, 250, cancellationToken)
                .ConfigureAwait(false);

            before = page.OlderMessages;

            // An empty or single-page conversation ends here with only the null cursor recorded,
            // and the second pass fetches that one page.
            if (before is not null)
            {
                pageCursors.Add(before);
            }

            if (before is null)
            {
                break;
            }
        }

        // Replays the recorded cursors from the oldest page back to the newest.
        for (var index = pageCursors.Count - 1; index >= 0; index--)
        {
            // The page size must match the first pass. Otherwise a replayed page would not end
            // where the next recorded cursor begins, and messages would be repeated or dropped.
            var page = await GetMessagesAsync(
                chatRowId, pageCursors[index], 250, cancellationToken).ConfigureAwait(false);

            // Each page is read from its last message to its first, so the order within a page
            // runs the same way as the walk across pages.
            for (var messageIndex = page.Messages.Count - 1;
                messageIndex >= 0;
                messageIndex--)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return page.Messages[messageIndex];
            }
        }
    }

    /// <summary>
    /// Walks every message of every conversation, conversation by conversation, as activity
    /// entries, a page at a time.
    /// </summary>
    public async IAsyncEnumerable<MessageActivity> EnumerateActivityAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var conversations = await ListConversationsAsync(cancellationToken).ConfigureAwait(false);

        foreach (var conversation in conversations)
        {
            MessageCursor? before = null;

            // A do-while is needed because the first request carries no cursor but must still run.
            // A page without an older cursor ends the conversation.
            do
            {
                var page = await GetMessagesAsync(conversation.ChatRowId, before, 500, cancellationToken)
                    .ConfigureAwait(false);

                foreach (var message in page.Messages)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return MessageActivity.From(conversation.ChatRowId, message, null);
                }

                before = page.OlderMessages;
            }
            while (before is not null);
        }
    }

    /// <summary>
    /// The messages in one conversation that are newer than a position. None unless the provider
    /// can page forwards.
    /// </summary>
    public Task<MessagePage> GetNewerMessagesAsync(
        long chatRowId, MessageCursor after, int limit, CancellationToken cancellationToken)
        => Task.FromResult(new MessagePage(Array.Empty<Message>(), null, null));

    /// <summary>
    /// The messages around one message in a conversation. Unless the provider can do better, the
    /// newest page large enough to hold them.
    /// </summary>
    public Task<MessagePage> GetMessagesAroundAsync(
        long chatRowId, long anchorRowId, int before, int after, CancellationToken cancellationToken)
        => GetMessagesAsync(chatRowId, null, before + after + 1, cancellationToken);

    /// <summary>
    /// Messages that are no longer visible, newest first. None unless the provider can find them.
    /// </summary>
    public Task<IReadOnlyList<DeletedMessage>> ListRecentlyDeletedAsync(
        int limit, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<DeletedMessage>>(Array.Empty<DeletedMessage>());

    /// <summary>
    /// Searches every conversation for a piece of text, newest first. When <paramref name="waitForCompletion"/>
    /// is true the call never returns a partial result.
    /// </summary>
    public Task<IReadOnlyList<MessageHit>> SearchAsync(
        string term, int limit, bool waitForCompletion, CancellationToken cancellationToken)
        => SearchAsync(term, limit, cancellationToken);

    /// <summary>
    /// The positions of the messages in one conversation that match a piece of text, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<MessageMatch>> FindInConversationAsync(
        long chatRowId, string term, int limit, CancellationToken cancellationToken)
    {
        // Wait for the full search (at least 500 hits), then filter to the one conversation.
        var whole = await SearchAsync(term, Math.Max(limit, 500), waitForCompletion: true, cancellationToken)
            .ConfigureAwait(false);

        var matches = new List<MessageMatch>();
        // Only hits within the first Math.Max(limit, 500) results across all conversations are
        // seen. For example, with limit 20, the search returns up to 500 hits. If 60 of them are
        // in this chat, the result is the oldest 20 of those 60.
        matches.AddRange(from hit in whole
            where hit.ChatRowId == chatRowId
            select new MessageMatch(hit.Message.RowId, hit.Message.Time));

        // The explicit type argument picks the LINQ Reverse. Calling Reverse() on the List itself
        // would reverse it in place and return nothing.
        return matches.Reverse<MessageMatch>().Take(limit).ToArray();
    }

    /// <summary>
    /// What this backup's search data looks like right now.
    /// </summary>
    public MessageSearchStatus SearchStatus => new(false, true, 0);
}
