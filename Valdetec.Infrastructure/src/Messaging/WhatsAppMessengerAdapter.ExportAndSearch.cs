/*
 * Streams one conversation's messages as export records with resolved media, and builds one search
 * document per non-notice message across every conversation. Both methods page through
 * ReadPageAsync 250 items at a time. The export reads the conversation twice: first to collect
 * page cursors, then to replay the pages last to first. That way it can yield items in the reverse
 * of the order ReadPageAsync returns them.
 */
using System.Runtime.CompilerServices;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class WhatsAppMessengerAdapter
{
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(string conversationId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The leading null stands for the first page, and each non-null Next is appended after it.
        // For three pages the list ends as [null, c1, c2], so cursors[i] re-reads page i.
        var cursors = new List<MessengerCursor?> { null };
        MessengerCursor? cursor = null;
        do
        {
            cursor = (await ReadPageAsync(conversationId, 250, false, cursor, cancellationToken, null).ConfigureAwait(false)).Next;
            if (cursor is not null) cursors.Add(cursor);
        }
        while (cursor is not null);

        // Walking pages from last to first, and items within a page from last to first, reverses
        // the whole page sequence.
        for (var pageIndex = cursors.Count - 1; pageIndex >= 0; pageIndex--)
        {
            // A fresh map is handed to each page read, so lookups only ever see that page's
            // entries.
            var mediaReferences = new Dictionary<string, MediaReference>(StringComparer.Ordinal);
            var page = await ReadPageAsync(conversationId, 250, false, cursors[pageIndex], cancellationToken, mediaReferences).ConfigureAwait(false);
            for (var itemIndex = page.Items.Count - 1; itemIndex >= 0; itemIndex--)
            {
                var e = page.Items[itemIndex];
                var media = new List<MessengerMedia>();
                foreach (var attachment in e.Content?.Attachments ?? Array.Empty<MessageAttachmentContent>())
                {
                    // A media id found in this page's map goes to CompleteMediaAsync; any other id
                    // is resolved from its id alone.
                    media.Add(mediaReferences.TryGetValue(attachment.MediaId, out var reference)
                        ? await CompleteMediaAsync(reference, attachment.MediaId, cancellationToken).ConfigureAwait(false)
                        : await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                }
                yield return new MessengerExportRecord(e, media, _profile.SchemaFingerprint, MessengerCompleteness.CompleteLocalStore);
            }
        }
    }

    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        MessengerCursor? conversationCursor = null;
        do
        {
            var conversations = await ListConversationsAsync(null, conversationCursor, 100, cancellationToken).ConfigureAwait(false);
            foreach (var conversation in conversations.Items)
            {
                MessengerCursor? cursor = null;
                do
                {
                    var page = await ReadPageAsync(conversation.Id, 250, false, cursor, cancellationToken, null).ConfigureAwait(false);
                    foreach (var e in page.Items)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // System notices produce no search document.
                        if (e.Kind == TimelineEventKind.SystemNotice) continue;
                        var attachments = string.Join(' ', e.Content?.Attachments.Select(a => a.FileName) ?? Array.Empty<string>());
                        // Text "hi" with attachments a.jpg and b.pdf gives "hi a.jpg b.pdf"; no
                        // text and no attachments joins to " ", which trims to "".
                        var text = string.Join(' ', e.Content?.Text ?? string.Empty, attachments).Trim();
                        var mime = new List<string>();
                        // Attachments without a MIME type are listed as application/octet-stream.
                        mime.AddRange(e.Content?.Attachments.Select(a => a.MimeType ?? "application/octet-stream") ?? Array.Empty<string>());
                        yield return new MessengerSearchDocument(e.Id, conversation.Id, e.Timestamp, MessengerReaderSupport.SearchSender(e), text, new ReadOnlyListView<string>(mime), e.IsFromOwner, e.IsStarred);
                    }
                    cursor = page.Next;
                }
                while (cursor is not null);
            }
            // Conversations are paged 100 at a time until Next is null.
            conversationCursor = conversations.Next;
        }
        while (conversationCursor is not null);
    }
}
