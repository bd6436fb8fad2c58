using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class TikTokMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (ConversationEntry conversation in _conversations)
        {
            // Each conversation is paged in batches of 250 until no cursor remains.
            MessengerCursor? cursor = null;
            do
            {
                MessengerPage<TimelineEvent> page = await GetTimelineAsync(conversation.Id, cursor, 250, cancellationToken).ConfigureAwait(false);
                foreach (TimelineEvent item in page.Items)
                {
                    yield return MessengerReaderSupport.ToSearchDocument(item);
                }

                cursor = page.Next;
            }
            while (cursor is not null);
        }
    }

    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(string conversationId, MessengerCursor? before, int limit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        MessengerReaderSupport.ValidateLimit(limit);
        if (!_byId.TryGetValue(conversationId, out ConversationEntry? conversation))
        {
            // An unknown conversation yields an empty final page, not an error.
            return new MessengerPage<TimelineEvent>([], null);
        }

        (string, string)? cursor = before is not null ? MessengerReaderSupport.ParseCursor(before, AppName) : null;
        // Without a cursor these stay 0 and are ignored, because $hasCursor is 0.
        double time = 0d;
        long row = 0L;
        if (cursor.HasValue)
        {
            if (!double.TryParse(cursor.Value.Item1, NumberStyles.Float, CultureInfo.InvariantCulture, out time)
                || !long.TryParse(cursor.Value.Item2, NumberStyles.Integer, CultureInfo.InvariantCulture, out row))
            {
                throw new ArgumentException("The TikTok timeline cursor is invalid.", nameof(before));
            }
        }

        var store = _stores[conversation.StoreIndex];
        var columns = store.Columns;
        // The gate serialises use of the store's single connection. It is taken before the try, so
        // a cancelled wait never releases a gate it did not acquire.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cancellation interrupts the running statement, and the interrupt is turned into an
            // OperationCanceledException below.
            using var interrupt = SqliteInterrupt.Attach(store.Database.Connection, cancellationToken);
            using SqliteCommand command = store.Database.Connection.CreateCommand();
            string sortKey = SortKeyExpression("m", columns.LocalCreated);
            command.CommandText = $@"SELECT m.rowid, {sortKey}, m.{MessengerReaderSupport.Quote(columns.Sender)}, m.{MessengerReaderSupport.Quote(columns.Content)}, {Optional("m", columns.ServerCreated)},
       {Optional("m", columns.ContentPb)}, {Optional("m", columns.Type)}, {Optional("m", columns.Deleted)}
FROM {MessengerReaderSupport.Quote(columns.Table)} AS m
WHERE m.{MessengerReaderSupport.Quote(columns.Conversation)} = $conversation
  AND ($hasCursor = 0 OR {sortKey} < $time OR ({sortKey} = $time AND m.rowid < $row))
ORDER BY {sortKey} DESC, m.rowid DESC
LIMIT $limit;";
            command.Parameters.AddWithValue("$conversation", conversation.RawId);
            command.Parameters.AddWithValue("$hasCursor", cursor.HasValue ? 1 : 0);
            command.Parameters.AddWithValue("$time", time);
            command.Parameters.AddWithValue("$row", row);
            // Fetch one row beyond the limit so the presence of a further page is known without a
            // separate count query.
            command.Parameters.AddWithValue("$limit", limit + 1);

            var rows = new List<MessageRow>(limit + 1);
            await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(new MessageRow(
                        reader.GetInt64(0),
                        reader.IsDBNull(1) ? 0d : reader.GetDouble(1),
                        MessengerReaderSupport.GetText(reader, 2),
                        MessengerReaderSupport.GetText(reader, 3),
                        reader.IsDBNull(4) ? null : reader.GetValue(4),
                        reader.IsDBNull(5) ? null : reader.GetValue(5) as byte[],
                        !reader.IsDBNull(6) && reader.GetValue(6) is long type ? (long?)type : null,
                        !reader.IsDBNull(7) && reader.GetValue(7) is long deleted && deleted != 0L));
                }
            }

            MessengerCursor? next = null;
            if (rows.Count > limit)
            {
                // The extra row only signals that more exists. The cursor comes from the last row
                // actually returned, so the next page starts just after it.
                rows.RemoveAt(rows.Count - 1);
                next = MessengerReaderSupport.Cursor(
                    rows[^1].SortSeconds.ToString("R", CultureInfo.InvariantCulture),
                    rows[^1].RowId.ToString(CultureInfo.InvariantCulture));
            }

            return new MessengerPage<TimelineEvent>([.. rows.Select(message => ToTimelineEvent(conversation, store, message))], next);
        }
        catch (SqliteException ex) when (SqliteInterrupt.IsInterrupt(ex))
        {
            throw new OperationCanceledException("The TikTok conversation read was cancelled.", ex, cancellationToken);
        }
        finally
        {
            store.Gate.Release();
        }
    }

    private async Task LoadMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        string[] parts = mediaId.Split(':', StringSplitOptions.None);
        // The identifier must have exactly four colon-separated parts. NumberStyles.None rejects a
        // sign, so the store index cannot be negative.
        if (parts.Length != 4
            || !string.Equals(parts[0], "tiktok", StringComparison.Ordinal)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int storeIndex)
            || storeIndex >= _stores.Count
            || !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long rowId))
        {
            // Malformed or out-of-range identifiers return without caching anything.
            return;
        }

        var store = _stores[storeIndex];
        string? content;
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using (SqliteCommand command = store.Database.Connection.CreateCommand())
            {
                command.CommandText = $"SELECT {MessengerReaderSupport.Quote(store.Columns.Content)} FROM {MessengerReaderSupport.Quote(store.Columns.Table)} WHERE rowid = $row;";
                command.Parameters.AddWithValue("$row", rowId);
                content = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
            }
        }
        finally
        {
            store.Gate.Release();
        }

        ParsedContent parsed = ParseContent(content);
        // An entry is cached only when the content yields a URL.
        if (parsed.Url != null)
        {
            string fileName = UrlFileName(parsed.Url, parsed.DisplayName);
            _media[mediaId] = new TikTokMedia(fileName, MessengerReaderSupport.MimeFromName(fileName));
        }
    }
}
