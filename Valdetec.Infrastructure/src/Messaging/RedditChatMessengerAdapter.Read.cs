/*
 * Exports one conversation by reading its timeline pages back in reverse order, and releases the
 * adapter's stores on disposal.
 */
using System.Runtime.CompilerServices;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class RedditChatMessengerAdapter
{
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The null entry stands for the first page; this first pass walks every 250-item page only
        // to collect each page's starting cursor.
        var cursors = new List<MessengerCursor?> { null };
        MessengerCursor? cursor = null;
        do
        {
            var timeline = await GetTimelineAsync(conversationId, cursor, 250, cancellationToken).ConfigureAwait(false);
            cursor = timeline.Next;
            if (cursor is not null) { cursors.Add(cursor); }
        }
        while (cursor is not null);

        // Pages are fetched from the last cursor back to null, and each page's items are taken
        // from last to first, so output runs opposite to GetTimelineAsync's order; every page is
        // read twice.
        for (var generation = cursors.Count - 1; generation >= 0; generation--)
        {
            var page = await GetTimelineAsync(conversationId, cursors[generation], 250, cancellationToken).ConfigureAwait(false);
            for (var index = page.Items.Count - 1; index >= 0; index--)
            {
                var message = page.Items[index];
                var media = new List<MessengerMedia>();
                foreach (var attachment in message.Content?.Attachments ?? Array.Empty<MessageAttachmentContent>())
                {
                    media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                }
                yield return new MessengerExportRecord(message, media, Fingerprint, MessengerCompleteness.CompleteLocalStore);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return early, so each store is disposed once.
        if (_disposed) { return; }
        _disposed = true;
        foreach (var store in _stores) { await store.DisposeAsync().ConfigureAwait(false); }
    }
}
