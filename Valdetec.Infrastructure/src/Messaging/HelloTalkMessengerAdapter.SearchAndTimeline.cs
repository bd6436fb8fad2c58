/*
 * Reads HelloTalk chat messages from SQLite stores as newest-first pages and turns every
 * conversation into search documents. EnumerateSearchDocumentsAsync walks _conversations and calls
 * GetTimelineAsync in pages of 250, following each page's Next cursor until it is null.
 * GetTimelineAsync holds the store's Gate semaphore for the whole read, so one query at a time
 * runs per store. It also attaches an interrupt so that cancellation aborts a running query.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class HelloTalkMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var conversation in _conversations)
        {
            MessengerCursor? cursor = null;
            do
            {
                var page = await GetTimelineAsync(conversation.Id, cursor, 250, cancellationToken).ConfigureAwait(false);
                foreach (var timelineEvent in page.Items)
                {
                    yield return MessengerReaderSupport.ToSearchDocument(timelineEvent);
                }

                cursor = page.Next;
            }
            while (cursor is not null);
        }
    }

    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(string conversationId, MessengerCursor? before, int limit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId, "conversationId");
        MessengerReaderSupport.ValidateLimit(limit);
        if (!_byId.TryGetValue(conversationId, out var conversation))
        {
            // An unknown conversation id gives an empty page with no cursor instead of an error.
            return new MessengerPage<TimelineEvent>(Array.Empty<TimelineEvent>(), null);
        }

        double beforeTime = 0d;
        long beforeRow = 0L;
        if (before is not null)
        {
            var (timeText, rowText) = MessengerReaderSupport.ParseCursor(before, AppName);
            // The cursor text is parsed with the invariant culture, matching how it is written
            // below, so a malformed cursor throws here.
            if (!double.TryParse(timeText, NumberStyles.Float, CultureInfo.InvariantCulture, out beforeTime) || !long.TryParse(rowText, NumberStyles.Integer, CultureInfo.InvariantCulture, out beforeRow))
            {
                throw new ArgumentException("The HelloTalk timeline cursor is invalid.", nameof(before));
            }
        }

        var store = _stores[conversation.StoreIndex];
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var interrupt = SqliteInterrupt.Attach(store.Database.Connection, cancellationToken);
            using var command = store.Database.Connection.CreateCommand();
            // The keyset condition keeps rows strictly older than the cursor, with rid breaking
            // ties on equal k; for cursor (100, 7), k=99 passes with any rid, but k=100 passes
            // only with rid below 7. When $hasCursor is 0, the time and row values are ignored.
            command.CommandText = "SELECT * FROM (" + RowsSql(store.Columns) + ")\r\nWHERE chat = $chat\r\n  AND ($hasCursor = 0 OR k < $time OR (k = $time AND rid < $row))\r\nORDER BY k DESC, rid DESC\r\nLIMIT $limit;";
            command.Parameters.AddWithValue("$chat", conversation.Key);
            command.Parameters.AddWithValue("$hasCursor", (before is not null) ? 1 : 0);
            command.Parameters.AddWithValue("$time", beforeTime);
            command.Parameters.AddWithValue("$row", beforeRow);
            // One extra row is fetched so the code can tell whether another page exists without a
            // count query.
            command.Parameters.AddWithValue("$limit", limit + 1);

            var rows = new List<MessageRow>(limit + 1);
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(ReadRow(reader));
                }
            }

            MessengerCursor? next = null;
            // With limit 3 and 4 rows read, the fourth is dropped and the cursor is built from the
            // third, the oldest row returned.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                next = MessengerReaderSupport.Cursor(
                    rows[rows.Count - 1].SortTime.ToString("R", CultureInfo.InvariantCulture),
                    rows[rows.Count - 1].RowId.ToString(CultureInfo.InvariantCulture));
            }

            return new MessengerPage<TimelineEvent>([.. rows.Select(row => ToTimeline(conversation, store, row))], next);
        }
        catch (SqliteException ex) when (SqliteInterrupt.IsInterrupt(ex))
        {
            // SQLite's interrupt error is turned into a normal cancellation for callers.
            throw new OperationCanceledException("The HelloTalk chat read was cancelled.", ex, cancellationToken);
        }
        finally
        {
            // Releasing in finally keeps a failed or cancelled read from leaving the store locked.
            store.Gate.Release();
        }
    }
}
