/*
 * Exposes TikTok direct messages from one or more SQLite message stores as a read-only messenger
 * source. The private constructor takes already-opened stores, contacts and containers, and
 * creates the conversation list, id lookup and media cache empty. Probe and capability calls
 * describe the source. Node listing offers a single inbox. Conversations are paged from the
 * in-memory list, while each timeline page is queried live from the SQLite store that owns the
 * conversation, under that store's gate. Media ids are resolved through a concurrent cache that is
 * filled on demand, and ResolveColumnsAsync checks that a database has the message table and
 * columns the timeline query depends on.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class TikTokMessengerAdapter : IMessengerAdapter
{
    private TikTokMessengerAdapter(IReadOnlyList<TikTokStore> stores, IReadOnlyDictionary<string, TikTokContact> contacts,
        IReadOnlyList<MessengerContainer> containers, string appVersion, long unknownTables, string? contactsNote)
    {
        _conversations = new List<ConversationEntry>();
        _byId = new Dictionary<string, ConversationEntry>(StringComparer.Ordinal);
        _media = new ConcurrentDictionary<string, TikTokMedia>(StringComparer.Ordinal);
        _stores = stores;
        _contacts = contacts;
        _containers = containers;
        _appVersion = appVersion;
        _unknownTables = unknownTables;
        _contactsNote = contactsNote;
        BundleIdentifiers = new HashSet<string>(new[] { BundleIdentifier }, StringComparer.Ordinal);
        // One schema hash per store, so stores with identical schemas collapse into a single
        // fingerprint entry.
        SchemaFingerprints = new HashSet<string>(stores.Select(store => store.Database.Schema.Sha256), StringComparer.Ordinal);
    }

    public MessengerAppId App => MessengerAppId.TikTok;

    /// <summary>
    /// Uses only the first store's hash, so at least one store must exist whenever a probe is run.
    /// </summary>
    private string Fingerprint => _stores[0].Database.Schema.Sha256;

    /// <summary>
    /// Matches a path ending in ChatFiles/&lt;one segment&gt;/db.sqlite, either at the start or
    /// after a slash; group 2 captures that single segment, which cannot contain a slash.
    /// </summary>
    [GeneratedRegex(@"(^|/)ChatFiles/([^/]+)/db\.sqlite$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ChatPath();

    /// <summary>
    /// Matches AwemeIM.db only as a whole final path segment, so a name such as XAwemeIM.db does
    /// not match.
    /// </summary>
    [GeneratedRegex(@"(^|/)AwemeIM\.db$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ContactsPath();

    /// <summary>
    /// Requires exactly four colon-separated numbers with a literal 1 second; for "12:1:34:56"
    /// group 1 is "34" and group 2 is "56".
    /// </summary>
    [GeneratedRegex(@"^[0-9]+:1:([0-9]+):([0-9]+)$", RegexOptions.CultureInvariant)]
    private static partial Regex DirectConversation();

    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Each optional sentence is appended only when its note is set, its counter is positive or
        // the truncation flag is set, so a clean store yields just the first two sentences.
        var detail = "TikTok direct messages stored on the phone are readable from ChatFiles (" + _conversations.Count.ToString(CultureInfo.InvariantCulture) +
            " conversations). TikTok keeps messages on its servers, so this local store may not be the complete history. Shared videos, GIFs and stickers are displayed by the app from remote URLs; they are listed but their bytes are not in the backup." +
            (_contactsNote is null ? string.Empty : " " + _contactsNote) +
            (_unknownRecords > 0 ? " " + _unknownRecords.ToString(CultureInfo.InvariantCulture) +
            " message rows have content Valdetec does not recognize; they are shown as unrecognized content and counted as unknown records." : string.Empty) +
            (_unknownTables > 0 ? " " + _unknownTables.ToString(CultureInfo.InvariantCulture) +
            " other tables in the message store are not interpreted; they remain available in File System." : string.Empty) +
            (!_truncated ? string.Empty : $" More than {MaximumDatabases.ToString(CultureInfo.InvariantCulture)} ChatFiles account stores exist; only the first {MaximumDatabases.ToString(CultureInfo.InvariantCulture)} were read.");
        return Task.FromResult(new MessengerProbeResult(App, BundleIdentifier, _appVersion, Fingerprint,
            MessengerSchemaState.Recognized, MessengerProtectedStoreState.Available, MessengerCompleteness.CompleteLocalStore,
            _containers, false, _unknownTables, _unknownRecords, detail));
    }

    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind> { MessengerNodeKind.Thread, MessengerNodeKind.Folder },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message, TimelineEventKind.Attachment, TimelineEventKind.Unknown,
                TimelineEventKind.Attachment, TimelineEventKind.Call,
            },
            new HashSet<string>(["text", "sender", "conversation", "attachment"], StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Json, MessengerExportFormat.Json, MessengerExportFormat.Csv,
                MessengerExportFormat.RichHtmlSingleFile, MessengerExportFormat.Text, MessengerExportFormat.Text,
            }, MessengerCompleteness.CompleteLocalStore));
    }

    public Task<MessengerPage<MessengerNode>> ListNodesAsync(string? parentNodeId, MessengerCursor? after, int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // Only the first request for the root returns a node, the single "inbox" thread carrying
        // the conversation count. A parent id or a cursor yields an empty page with no next
        // cursor, so callers stop after one page.
        return Task.FromResult(parentNodeId is null && after is null
            ? new MessengerPage<MessengerNode>([new MessengerNode("inbox", null, MessengerNodeKind.Thread, "Messages", null,
                null, _conversations.Count, false, false, false, MessengerReaderSupport.EmptyFields)], null)
            : new MessengerPage<MessengerNode>([], null));
    }

    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(string? parentNodeId, MessengerCursor? after,
        int limit, CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // A null parent and "inbox" both list every conversation; any other parent has no
        // children.
        if (parentNodeId is not null && !string.Equals(parentNodeId, "inbox", StringComparison.Ordinal))
        {
            return Task.FromResult(new MessengerPage<ConversationSummary>([], null));
        }
        var cursor = after is null ? ((string Text, string Id)?)null : MessengerReaderSupport.ParseCursor(after, AppName);
        // Keyset paging over a list ordered descending by SortKey and then Id: an item follows the
        // cursor when its key is smaller, or when the key is equal and its Id is smaller, so items
        // that share a key are neither skipped nor repeated.
        var items = _conversations.Where(item => cursor is null ||
            string.CompareOrdinal(item.SortKey, cursor.Value.Text) < 0 ||
            (string.Equals(item.SortKey, cursor.Value.Text, StringComparison.Ordinal) && string.CompareOrdinal(item.Id, cursor.Value.Id) < 0))
            .Take(limit + 1).ToArray();
        // One extra item is taken to detect another page. With limit 2 and three matches, the
        // cursor is built from items[1], the last item returned, and only two items are returned.
        var next = items.Length > limit ? MessengerReaderSupport.Cursor(items[limit - 1].SortKey, items[limit - 1].Id) : null;
        return Task.FromResult(new MessengerPage<ConversationSummary>(items.Take(limit).Select(ToSummary).ToArray(), next));
    }

    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(string conversationId, MessengerCursor? before,
        int limit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        MessengerReaderSupport.ValidateLimit(limit);
        // An unknown conversation id gives an empty page rather than an error.
        if (!_byId.TryGetValue(conversationId, out var conversation))
        {
            return new MessengerPage<TimelineEvent>([], null);
        }
        var cursor = before is null ? ((string Time, string Row)?)null : MessengerReaderSupport.ParseCursor(before, AppName);
        double cursorTime = 0;
        long cursorRow = 0;
        // Both cursor parts must parse, the time as a floating-point number and the row as an
        // integer, otherwise the cursor is rejected.
        if (cursor is not null && (!double.TryParse(cursor.Value.Time, NumberStyles.Float, CultureInfo.InvariantCulture, out cursorTime) ||
            !long.TryParse(cursor.Value.Row, NumberStyles.Integer, CultureInfo.InvariantCulture, out cursorRow)))
        {
            throw new ArgumentException("The TikTok timeline cursor is invalid.", nameof(before));
        }
        var store = _stores[conversation.StoreIndex];
        var table = store.Columns;
        // The gate serialises use of this store's single connection, and it is released in the
        // finally block even when the read fails or is cancelled.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Ties cancellation to the connection so a running query can be interrupted; the
            // interrupt surfaces as the SqliteException handled below.
            using var interrupt = SqliteInterrupt.Attach(store.Database.Connection, cancellationToken);
            using var command = store.Database.Connection.CreateCommand();
            // The same sort expression is used in the SELECT, WHERE and ORDER BY clauses, so the
            // cursor compares exactly the value rows are ordered by.
            var sortTime = SortKeyExpression("m", table.LocalCreated);
            // `sortTime < $time OR (sortTime = $time AND rowid < $row)` prevents equal timestamps from losing or
            // repeating a message.
            command.CommandText = $"""
SELECT m.rowid, {sortTime}, m.{MessengerReaderSupport.Quote(table.Sender)}, m.{MessengerReaderSupport.Quote(table.Content)}, {Optional("m", table.ServerCreated)},
       {Optional("m", table.ContentPb)}, {Optional("m", table.Type)}, {Optional("m", table.Deleted)}
FROM {MessengerReaderSupport.Quote(table.Table)} AS m
WHERE m.{MessengerReaderSupport.Quote(table.Conversation)} = $conversation
  AND ($hasCursor = 0 OR {sortTime} < $time OR ({sortTime} = $time AND m.rowid < $row))
ORDER BY {sortTime} DESC, m.rowid DESC
LIMIT $limit;
""";
            command.Parameters.AddWithValue("$conversation", conversation.RawId);
            command.Parameters.AddWithValue("$hasCursor", cursor is null ? 0 : 1);
            // When there is no cursor these bind as 0 and are ignored, because $hasCursor = 0
            // satisfies the condition.
            command.Parameters.AddWithValue("$time", cursorTime);
            command.Parameters.AddWithValue("$row", cursorRow);
            command.Parameters.AddWithValue("$limit", limit + 1);
            var rows = new List<MessageRow>(limit + 1);
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // A null sort time becomes 0. The protobuf column is kept only when it is a
                    // blob, the type only when it is an integer, and deleted is true only for a
                    // non-zero integer.
                    rows.Add(new MessageRow(reader.GetInt64(0), reader.IsDBNull(1) ? 0 : reader.GetDouble(1),
                        MessengerReaderSupport.GetText(reader, 2), MessengerReaderSupport.GetText(reader, 3),
                        reader.IsDBNull(4) ? null : reader.GetValue(4), reader.IsDBNull(5) ? null : reader.GetValue(5) as byte[],
                        reader.IsDBNull(6) ? null : reader.GetValue(6) is long kind ? kind : null,
                        !reader.IsDBNull(7) && reader.GetValue(7) is long deleted && deleted != 0));
                }
            }
            MessengerCursor? next = null;
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                // The "R" round-trip format keeps the double exact, so the next query's equality
                // test on the sort time still matches the boundary row.
                next = MessengerReaderSupport.Cursor(rows[^1].SortSeconds.ToString("R", CultureInfo.InvariantCulture),
                    rows[^1].RowId.ToString(CultureInfo.InvariantCulture));
            }
            return new MessengerPage<TimelineEvent>(rows.Select(row => ToTimeline(conversation, store, row)).ToArray(), next);
        }
        catch (SqliteException ex) when (SqliteInterrupt.IsInterrupt(ex))
        {
            // Interrupts are reported as cancellation so callers see the same outcome as any other
            // cancelled read.
            throw new OperationCanceledException("The TikTok conversation read was cancelled.", ex, cancellationToken);
        }
        finally
        {
            store.Gate.Release();
        }
    }

    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // On a cache miss the loader is expected to add the entry, so the second lookup can still
        // leave media null when the id is unknown.
        if (!_media.TryGetValue(mediaId, out var media))
        {
            await LoadMediaAsync(mediaId, cancellationToken).ConfigureAwait(false);
            _media.TryGetValue(mediaId, out media);
        }
        if (media is null)
        {
            return new MessengerMedia(mediaId, MessengerMediaState.Missing, "attachment", null, null, null, null,
                "This TikTok media reference is not present in the local message store.");
        }
        // Known media is also reported as missing, with its file name and MIME type, because only
        // the remote reference exists locally.
        return new MessengerMedia(mediaId, MessengerMediaState.Missing, media.FileName, media.MimeType, null, null, null,
            "TikTok displays this item from a remote URL recorded in the message. Its bytes are not part of this backup, and Valdetec does not fetch remote content.");
    }

    public async ValueTask DisposeAsync()
    {
        // The flag makes repeat calls no-ops so stores are not disposed twice.
        if (_disposed) return;
        _disposed = true;
        foreach (var store in _stores) await store.DisposeAsync().ConfigureAwait(false);
    }

    private static async Task<(TikTokColumns? Columns, string? Reason, long OtherTables)> ResolveColumnsAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        var tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
        // The message table is found case-insensitively, and its stored spelling is then used in
        // every query.
        var table = tables.FirstOrDefault(name => name.Equals(MessageTable, StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            return (null, "it has no TIMMessageORM table.", 0);
        }
        var columns = await MessengerReaderSupport.TableColumnsAsync(connection, table, cancellationToken).ConfigureAwait(false);
        var missing = RequiredMessageColumns.Where(name => !columns.ContainsKey(name)).ToArray();
        if (missing.Length > 0)
        {
            // Lists every absent required column at once so the reason shows the full gap.
            return (null, $"TIMMessageORM is missing required columns: {string.Join(", ", missing)}.", 0);
        }
        try
        {
            using var rowid = connection.CreateCommand();
            // LIMIT 0 reads no rows. The statement only fails if rowid cannot be selected, and
            // timeline paging relies on rowid as its tie-breaker.
            rowid.CommandText = $"SELECT rowid FROM {MessengerReaderSupport.Quote(table)} LIMIT 0;";
            await rowid.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            return (null, "TIMMessageORM has no rowid for stable paging.", 0);
        }
        // Column values are the names used in SQL. Optional columns become null when absent, and
        // the other-table count excludes the message table itself.
        return (new TikTokColumns(table, columns["belongingConversationIdentifier"], columns["sender"], columns["content"],
            columns["localcreatedat"], columns.GetValueOrDefault("servercreatedat"), columns.GetValueOrDefault("contentpb"),
            columns.GetValueOrDefault("type"), columns.GetValueOrDefault("deleted")), null, tables.Count - 1);
    }
}
