/*
 * Converts a page of message rows into Message objects. It batch-loads payloads, attachments,
 * tapbacks and reply targets into lookup maps first, then assembles each message from those maps
 * in row order.
 */
using System.IO.Compression;
using Valdetec.Core;
using Valdetec.Core.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class MessagesProvider : IMessagesProvider, IAsyncDisposable
{
    /// <summary>
    /// Output order and count match the input rows. Tapbacks are loaded only when requested and the
    /// message table has an associated_message_guid column.
    /// </summary>
    private async Task<List<Message>> MaterializeAsync(SqliteConnection connection, Schema schema, long chatRowId, List<MessageRow> rows, CancellationToken cancellationToken, bool withTapbacks)
    {
        // An empty page returns at once, before any of the batch reads run.
        if (rows.Count == 0)
        {
            return new List<Message>();
        }

        var payloadsByRowId = await ReadPayloadsAsync(connection, schema, rows, cancellationToken).ConfigureAwait(false);
        var attachmentsByRowId = await ReadRawAttachmentsAsync(connection, schema, rows.Select(row => row.RowId).ToArray(), cancellationToken).ConfigureAwait(false);
        var tapbacksByGuid = withTapbacks && schema.MessageColumns.Contains("associated_message_guid")
            ? await ReadTapbacksAsync(connection, schema, chatRowId, rows, cancellationToken).ConfigureAwait(false)
            : new Dictionary<string, List<TapbackSummary>>();
        var repliesByGuid = await ReadRepliesAsync(connection, schema, rows, cancellationToken).ConfigureAwait(false);

        var messages = new List<Message>(rows.Count);
        foreach (var row in rows)
        {
            // If no separately read payload exists for this row, the payload carried on the row is
            // used.
            var payload = payloadsByRowId.GetValueOrDefault(row.RowId) ?? row.Payload;
            // previewIndex is set here and used below to choose the link preview attachment.
            var appContent = DecodeApp(row, payload, out var previewIndex);
            var rowAttachments = attachmentsByRowId.TryGetValue(row.RowId, out var found) ? found : new List<RawAttachment>();
            var attachments = new List<MessageAttachment>(rowAttachments.Count);
            foreach (var attachment in rowAttachments)
            {
                // Hidden and plugin-payload attachments are left out of the visible list. The
                // unfiltered rowAttachments is still passed to PreviewAttachment, so a preview can
                // come from them.
                if (attachment.Hidden || attachment.IsPluginPayload)
                {
                    continue;
                }

                attachments.Add(await ToAttachmentAsync(attachment, row.IsAudioMessage, cancellationToken).ConfigureAwait(false));
            }

            if (appContent is not null && appContent.Kind == MessageAppKind.Link)
            {
                var preview = PreviewAttachment(rowAttachments, previewIndex);
                if (preview is not null)
                {
                    appContent = appContent with { Preview = await ToAttachmentAsync(preview, false, cancellationToken).ConfigureAwait(false) };
                }
            }

            var originatorGuid = row.ThreadOriginatorGuid;
            // This is null when the message is not a reply or its originator was not found among
            // the loaded replies.
            var replyTo = originatorGuid != null ? repliesByGuid.GetValueOrDefault(originatorGuid) : null;
            // Messages without a guid, or with no reactions, get an empty list rather than null.
            var tapbacks = row.Guid != null && tapbacksByGuid.TryGetValue(row.Guid, out var summaries) ? summaries : new List<TapbackSummary>();
            messages.Add(ToMessage(row, attachments, tapbacks, appContent, replyTo));
        }

        return messages;
    }
}
