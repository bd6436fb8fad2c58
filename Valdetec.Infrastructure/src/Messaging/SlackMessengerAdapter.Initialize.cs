/*
 * Builds the adapter's conversation list from every store. For each store it loads users, files
 * and the workspace name, counts content it cannot interpret, reads conversation rows, and sums up
 * message statistics per conversation. It then merges rows and statistics into ConversationEntry
 * objects. Entries from all stores collect in _byId and _conversations, and the list is sorted
 * once at the end. Missing optional columns are replaced with NULL, 0 or -1 literals, so the same
 * queries work on schemas that lack them.
 */
using System.Globalization;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The loop index also serves as the store number in entry ids, so conversation C1 in store
        // 0 gets the id "0:C1".
        for (var index = 0; index < _stores.Count; index++)
        {
            var store = _stores[index];
            // Users and files load first, ahead of the queries below that use store.NameOf and
            // store.Files.
            await ReadUsersAsync(store, cancellationToken).ConfigureAwait(false);
            await ReadFilesAsync(store, cancellationToken).ConfigureAwait(false);
            // A null workspace name is stored as an empty string.
            store.WorkspaceName = await ReadWorkspaceNameAsync(store, cancellationToken).ConfigureAwait(false) ?? string.Empty;

            // A table counts once per store when it exists in the schema and holds at least one
            // row. EXISTS yields 1 or 0.
            foreach (var table in UninterpretedContentTables)
            {
                if (!store.Schema.Tables.Contains(table)) continue;
                using var command = store.Database.Connection.CreateCommand();
                command.CommandText = $"SELECT EXISTS (SELECT 1 FROM {MessengerReaderSupport.Quote(table)});";
                if (Convert.ToInt64(
                        await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                        CultureInfo.InvariantCulture) != 0)
                    _unknownTables++;
            }

            // Counts messages whose subtype is not handled. COALESCE maps NULL to -1, and -1 is in
            // the list, so messages with no subtype are not counted.
            if (store.Schema.Message("ZSUBTYPE") is { } subtypeColumn)
            {
                using var records = store.Database.Connection.CreateCommand();
                records.CommandText = $"""
                    SELECT count(*) FROM {MessagesTable}
                    WHERE COALESCE({subtypeColumn}, -1) NOT IN ({-1L}, {SubtypeJoin}, {SubtypeRename}, {SubtypeThreadBroadcast});
                    """;
                _unknownRecords += Convert.ToInt64(
                    await records.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture);
            }

            // Keys are compared ordinally. If a ZTSID repeats, the later row overwrites the
            // earlier one.
            var rows = new Dictionary<string, ConversationRow>(StringComparer.Ordinal);

            using (var command = store.Database.Connection.CreateCommand())
            {
                // Absent columns become literals: NULL for text and type, 0 for flags and badge
                // count.
                command.CommandText = $"""
                    SELECT ZTSID, {store.Schema.Conversation("ZNAME") ?? "NULL"}, {store.Schema.Conversation("ZTYPE") ?? "NULL"}, {store.Schema.Conversation("ZIMUSERID") ?? "NULL"},
                           {store.Schema.Conversation("ZISARCHIVED") ?? "0"}, {store.Schema.Conversation("ZISSTARRED") ?? "0"}, {store.Schema.Conversation("ZBADGECOUNT") ?? "0"},
                           {store.Schema.Conversation("ZISPRIVATE") ?? "0"}, {store.Schema.Conversation("ZPURPOSETEXT") ?? "NULL"}, {store.Schema.Conversation("ZTOPICTEXT") ?? "NULL"},
                           {store.Schema.Conversation("ZCREATED") ?? "NULL"}, {store.Schema.Conversation("ZCONTEXTTEAMID") ?? "NULL"}
                    FROM {ConversationsTable} WHERE ZTSID IS NOT NULL;
                    """;
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The WHERE clause excludes null ZTSID values, so the id is never null.
                    var id = MessengerReaderSupport.GetText(reader, 0)!;
                    rows[id] = new ConversationRow(
                        id, MessengerReaderSupport.GetText(reader, 1), reader.IsDBNull(2) ? null : MessengerReaderSupport.GetInt64(reader, 2),
                        MessengerReaderSupport.GetText(reader, 3), MessengerReaderSupport.GetInt64(reader, 4) != 0,
                        MessengerReaderSupport.GetInt64(reader, 5) != 0, MessengerReaderSupport.GetInt64(reader, 6),
                        MessengerReaderSupport.GetInt64(reader, 7) != 0, MessengerReaderSupport.GetText(reader, 8),
                        MessengerReaderSupport.GetText(reader, 9), MessengerReaderSupport.FromSqliteValue(reader.GetValue(10)),
                        MessengerReaderSupport.GetText(reader, 11));
                }
            }

            var stats = new Dictionary<string, ConversationStats>(StringComparer.Ordinal);
            using (var command = store.Database.Connection.CreateCommand())
            {
                // Rows are ordered by time and then Z_PK, so the per-conversation values
                // overwritten below end up holding the last message's data.
                command.CommandText = $"""
                    SELECT ZCONVERSATIONID, ZUSERID, ZTEXT, {store.Schema.TimeExpression}, {store.Schema.Message("ZFILEIDS") ?? "NULL"}, {store.Schema.Message("ZSUBTYPE") ?? "-1"}
                    FROM {MessagesTable} WHERE ZCONVERSATIONID IS NOT NULL
                    ORDER BY {store.Schema.TimeExpression}, Z_PK;
                    """;
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var conversation = MessengerReaderSupport.GetText(reader, 0)!;
                    if (!stats.TryGetValue(conversation, out var value)) stats[conversation] = value = new();
                    value.Count++;
                    // Latest is overwritten on every row, leaving the time of the last message in
                    // that order.
                    value.Latest = TimeOf(reader.GetValue(3));
                    var user = MessengerReaderSupport.GetText(reader, 1);
                    // Empty user ids and the store owner are left out of the sender set.
                    if (!string.IsNullOrEmpty(user) && !store.IsOwner(user)) value.Senders.Add(user);
                    var rendered = Render(MessengerReaderSupport.GetText(reader, 2), store.NameOf);
                    // The preview uses the trimmed text, cut to 240 characters. Otherwise it uses
                    // the file name of the first known file id. If neither applies, the previous
                    // message's preview stays.
                    if (!string.IsNullOrWhiteSpace(rendered.Text)) value.Preview = MessengerReaderSupport.Truncate(rendered.Text.Trim(), 240);
                    else if (FileIds(MessengerReaderSupport.GetText(reader, 4)).FirstOrDefault() is { } fileId && store.Files.TryGetValue(fileId, out var file))
                        value.Preview = file.FileName;
                }
            }

            // The union yields entries for conversations that have messages but no row, and for
            // rows that have no messages.
            foreach (var id in rows.Keys.Union(stats.Keys, StringComparer.Ordinal))
            {
                rows.TryGetValue(id, out var row);
                var statistic = stats.GetValueOrDefault(id) ?? new ConversationStats();
                // When there is no row or the type is unknown, the id prefix decides: "D42"
                // becomes Direct, "C7" becomes Channel, anything else Unknown.
                var kind = row?.Type switch
                {
                    0 => MessengerConversationKind.Channel,
                    1 => MessengerConversationKind.Group,
                    2 => MessengerConversationKind.Direct,
                    _ => id.StartsWith('D') ? MessengerConversationKind.Direct : id.StartsWith('C') ? MessengerConversationKind.Channel : MessengerConversationKind.Unknown,
                };
                // A direct conversation with a recipient lists only that user. Other conversations
                // list distinct sender names in culture order, capped at 50.
                string[] senders = kind == MessengerConversationKind.Direct && row?.ImUser is { Length: > 0 } recipient
                    ? [store.NameOf(recipient)]
                    : statistic.Senders.Select(store.NameOf).Distinct(StringComparer.Ordinal).Order(StringComparer.CurrentCulture).Take(50).ToArray();
                // Title precedence is "#name", then the joined senders, then the raw id.
                var title = row?.Name is { Length: > 0 } name ? $"#{name}" : senders.Length > 0 ? string.Join(", ", senders) : id;
                // For direct conversations, the peer's name replaces that title, with " (you)"
                // added for the owner.
                if (kind == MessengerConversationKind.Direct && row?.ImUser is { Length: > 0 } peer)
                    title = store.IsOwner(peer) ? $"{store.NameOf(peer)} (you)" : store.NameOf(peer);
                // Conversations without messages fall back to their creation time.
                var latest = statistic.Latest ?? row?.Created;
                var entry = new ConversationEntry($"{index.ToString(CultureInfo.InvariantCulture)}:{id}", index, id, title, senders, kind, latest, MessengerReaderSupport.TimeSortKey(latest), statistic.Preview, statistic.Count, row);
                // If an id is already present, the first entry is kept.
                if (_byId.TryAdd(entry.Id, entry)) _conversations.Add(entry);
            }
        }
        // Sorts by SortKey in descending ordinal order, with ties broken by Id, also descending.
        _conversations.Sort((left, right) => string.CompareOrdinal(right.SortKey, left.SortKey) is 0 ? string.CompareOrdinal(right.Id, left.Id) : string.CompareOrdinal(right.SortKey, left.SortKey));
    }
}
