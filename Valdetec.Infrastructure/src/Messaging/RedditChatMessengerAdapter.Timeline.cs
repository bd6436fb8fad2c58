/*
 * Pages through Reddit chat messages newest first, one conversation at a time, and loads image or
 * gif values on demand. GetTimelineAsync runs a keyset query against the store that owns a
 * conversation while holding that store's gate. It returns a cursor built from the last row's sort
 * time and rowid. EnumerateSearchDocumentsAsync walks every entry in _conversations, feeding each
 * page's cursor back in until none comes back, and turns every event into a search document.
 * LoadMediaAttachmentAsync parses a four-part media id, reads one column of the matching row under
 * the same gate and hands the value to AddRemote.
 */
using System.Globalization;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Reads one or more Reddit chat databases. Each store keeps its own
/// connection, gate and schema columns.
/// </summary>
internal sealed partial class RedditChatMessengerAdapter :
    IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Conversations are read in the order _conversations yields them, in pages of 250, and a page
    /// with a null Next ends that conversation; the enumerator's cancellation token reaches every
    /// page read.
    /// </summary>
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        foreach (ConversationEntry entry in _conversations)
        {
            MessengerCursor? cursor = null;
            while (true)
            {
                MessengerPage<TimelineEvent> page = await GetTimelineAsync(
                    entry.Id, cursor, 250, cancellationToken).ConfigureAwait(false);
                foreach (TimelineEvent item in page.Items)
                    yield return MessengerReaderSupport.ToSearchDocument(item);
                cursor = page.Next;
                if (cursor is null) break;
            }
        }
    }

    /// <summary>
    /// Returns up to limit events strictly older than the cursor position, newest first; an unknown
    /// conversation id yields an empty page with no cursor rather than an error.
    /// </summary>
    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId, MessengerCursor? before, int limit,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        MessengerReaderSupport.ValidateLimit(limit);
        if (!_byId.TryGetValue(conversationId, out ConversationEntry? conversation))
            return new([], null);
        // With no cursor these stay 0 and are ignored, because $hasCursor = 0 short-circuits the
        // filter.
        double offset = 0;
        long rowOffset = 0;
        if (before is not null)
        {
            var (time, row) = MessengerReaderSupport.ParseCursor(before, AppName);
            // A cursor whose parts do not parse as a double time and a long rowid throws, rather
            // than silently restarting from the newest message.
            if (!double.TryParse(time, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out offset) ||
                !long.TryParse(row, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out rowOffset))
            {
                throw new ArgumentException("The Reddit timeline cursor is invalid.",
                    nameof(before));
            }
        }
        RedditStore store = _stores[conversation.StoreIndex];
        RedditColumns c = store.Columns;
        // The gate serialises use of the store's one connection and is released in finally even
        // when the query fails or is cancelled.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using IDisposable _ = SqliteInterrupt.Attach(
                store.Database.Connection, cancellationToken);
            using var command = store.Database.Connection.CreateCommand();
            // The same expression is used in SELECT, WHERE and ORDER BY so paging compares exactly
            // the values it sorted on; a missing timestamp counts as 0 and such rows sort last.
            string time = $"COALESCE(CAST(m.{MessengerReaderSupport.Quote(c.Timestamp)} AS REAL), 0)";
            // Keyset paging: a row qualifies if its time is earlier, or equal with a smaller
            // rowid, so rows sharing a timestamp are neither skipped nor repeated across pages.
            command.CommandText = $"""
            SELECT m.rowid, {time}, m.{MessengerReaderSupport.Quote(c.Id)}, {Optional("m", c.Sender)}, {Optional("m", c.Body)},
                   {Optional("m", c.Image)}, {Optional("m", c.Gif)}, {Optional("m", c.Type)}, {Optional("m", c.State)},
                   {Optional("m", c.CustomType)}, {Optional("m", c.FailedReason)}, m.{MessengerReaderSupport.Quote(c.Timestamp)}
            FROM {MessengerReaderSupport.Quote(c.MessagesTable)} AS m
            WHERE m.{MessengerReaderSupport.Quote(c.Channel)} = $channel
              AND ($hasCursor = 0 OR {time} < $time OR ({time} = $time AND m.rowid < $row))
            ORDER BY {time} DESC, m.rowid DESC
            LIMIT $limit;
            """;
            command.Parameters.AddWithValue("$channel", conversation.RawKey);
            command.Parameters.AddWithValue("$hasCursor", before is null ? 0 : 1);
            command.Parameters.AddWithValue("$time", offset);
            command.Parameters.AddWithValue("$row", rowOffset);
            // One extra row shows whether another page exists without a count query; with limit
            // 50, a 51st row means more remain.
            command.Parameters.AddWithValue("$limit", limit + 1);
            var rows = new List<MessageRow>(limit + 1);
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(new MessageRow(
                        reader.GetInt64(0), reader.GetDouble(1),
                        MessengerReaderSupport.GetText(reader, 2)!,
                        MessengerReaderSupport.GetText(reader, 3),
                        MessengerReaderSupport.GetText(reader, 4),
                        MessengerReaderSupport.GetText(reader, 5),
                        MessengerReaderSupport.GetText(reader, 6),
                        MessengerReaderSupport.GetText(reader, 7),
                        MessengerReaderSupport.GetText(reader, 8),
                        MessengerReaderSupport.GetText(reader, 9),
                        MessengerReaderSupport.GetText(reader, 10),
                        reader.IsDBNull(11) ? null : reader.GetValue(11)));
                }
            }
            MessengerCursor? next = null;
            // The extra row is dropped and the cursor is taken from the last kept row, so the next
            // page starts just after it.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                double last = rows[^1].SortTime;
                // The "R" format round-trips the double, so the parsed value equals the stored
                // sort time and the equality branch of the filter still matches.
                next = MessengerReaderSupport.Cursor(
                    last.ToString("R", CultureInfo.InvariantCulture),
                    rows[^1].RowId.ToString(CultureInfo.InvariantCulture));
            }
            var events = new List<TimelineEvent>();
            events.AddRange(rows.Select(row => ToTimeline(conversation, store, row)));
            return new(new ReadOnlyListView<TimelineEvent>(events), next);
        }
        catch (Microsoft.Data.Sqlite.SqliteException exception)
            when (SqliteInterrupt.IsInterrupt(exception))
        {
            // An interrupted query surfaces as a SqliteException; rethrowing it as
            // OperationCanceledException with the token gives callers the usual cancellation
            // signal.
            throw new OperationCanceledException(
                "The Reddit chat read was cancelled.", exception, cancellationToken);
        }
        finally { store.Gate.Release(); }
    }

    private async Task LoadMediaAttachmentAsync(
        string mediaId, CancellationToken cancellationToken = default)
    {
        // The id must have four colon-separated parts beginning with "reddit"; NumberStyles.None
        // rejects a sign, so the store index cannot be negative, and any malformed id returns
        // silently.
        string[] parts = mediaId.Split(':');
        if (parts.Length != 4 || !string.Equals(parts[0], "reddit", StringComparison.Ordinal) ||
            !int.TryParse(parts[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out int storeIndex) ||
            storeIndex >= _stores.Count ||
            !long.TryParse(parts[2], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out long rowId))
        {
            return;
        }
        RedditStore store = _stores[storeIndex];
        string? column = parts[3] switch
        {
            "image" => store.Columns.Image,
            "gif" => store.Columns.Gif,
            _ => null,
        };
        // Only the kinds "image" and "gif" map to a column, and a store whose column is null has
        // nothing to read.
        if (column is null) return;
        string? v;
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var command = store.Database.Connection.CreateCommand();
            command.CommandText =
                $"SELECT {MessengerReaderSupport.Quote(column)} FROM {MessengerReaderSupport.Quote(store.Columns.MessagesTable)} WHERE rowid = $row;";
            command.Parameters.AddWithValue("$row", rowId);
            // A missing row or a non-text value leaves v null.
            v = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) as string;
        }
        finally { store.Gate.Release(); }
        // AddRemote runs after the gate is released and gets fresh empty lists along with the
        // possibly null value.
        AddRemote(storeIndex, rowId, v, parts[3],
            new List<MessageAttachmentContent>(), new List<string>());
    }
}
