/*
 * Builds an in-memory index of Slack conversations across every opened SQLite store, and reads one
 * conversation's timeline on demand through a small most-recently-used cache. BuildIndexAsync
 * handles the stores in list order. For each store it loads users, files and the workspace name,
 * counts content it cannot interpret, then merges conversation rows with statistics gathered from
 * messages into ConversationEntry objects, which go into both _conversations and _byId.
 * EventsAsync serves cached events or calls ReadEventsAsync, which holds the store's gate while it
 * queries messages and link previews and then turns each row into timeline events. Optional
 * columns come from the store's schema, and a literal default stands in where a column is absent.
 */
using System.Globalization;
using Valdetec.Core;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    private async Task BuildIndexAsync(CancellationToken cancellationToken)
    {
        // The store index becomes the prefix of each entry Id, so equal raw conversation ids from
        // different stores stay distinct: "C1" in store 1 becomes "1:C1".
        for (var storeIndex = 0; storeIndex < _stores.Count; storeIndex++)
        {
            var store = _stores[storeIndex];
            var schema = store.Schema;
            var connection = store.Database.Connection;
            // Users and files are read before the message pass below, because that pass calls
            // store.NameOf and store.IsOwner and looks up store.Files.
            await ReadUsersAsync(store, cancellationToken).ConfigureAwait(false);
            await ReadFilesAsync(store, cancellationToken).ConfigureAwait(false);
            // A missing workspace name is stored as an empty string, never null.
            store.WorkspaceName = await ReadWorkspaceNameAsync(store, cancellationToken).ConfigureAwait(false) ?? string.Empty;

            // Each listed table that exists in the schema is probed once with EXISTS, so
            // _unknownTables counts non-empty tables, not rows, and keeps adding up across stores.
            foreach (var unknownTable in UninterpretedContentTables.Where(schema.Tables.Contains))
            {
                using var count = connection.CreateCommand();
                // Table names cannot be bound as parameters, so the name is quoted into the SQL
                // text.
                count.CommandText = $"SELECT EXISTS (SELECT 1 FROM {MessengerReaderSupport.Quote(unknownTable)});";
                if (Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture) != 0)
                {
                    _unknownTables++;
                }
            }

            // Counts messages whose subtype is set and is none of the three handled subtypes; a
            // NULL subtype is coalesced to -1 and so excluded. If the column is absent, nothing is
            // counted.
            var subtypeColumn = schema.Message("ZSUBTYPE");
            if (subtypeColumn is not null)
            {
                using var count = connection.CreateCommand();
                count.CommandText = $"""
                    SELECT count(*) FROM {MessagesTable}
                    WHERE COALESCE({subtypeColumn}, -1) NOT IN (-1, {SubtypeJoin}, {SubtypeRename}, {SubtypeThreadBroadcast});
                    """;
                _unknownRecords += Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            }

            // The dictionary is keyed by raw ZTSID with ordinal comparison. If two rows share an
            // id, the later row replaces the earlier one.
            var conversations = new Dictionary<string, ConversationRow>(StringComparer.Ordinal);
            using (var command = connection.CreateCommand())
            {
                // Absent columns are replaced by NULL or 0 literals so the reader positions used
                // below stay fixed. A 0 default reads as false or as a zero badge count.
                command.CommandText = $"""
                    SELECT ZTSID, {schema.Conversation("ZNAME") ?? "NULL"}, {schema.Conversation("ZTYPE") ?? "NULL"}, {schema.Conversation("ZIMUSERID") ?? "NULL"},
                           {schema.Conversation("ZISARCHIVED") ?? "0"}, {schema.Conversation("ZISSTARRED") ?? "0"}, {schema.Conversation("ZBADGECOUNT") ?? "0"},
                           {schema.Conversation("ZISPRIVATE") ?? "0"}, {schema.Conversation("ZPURPOSETEXT") ?? "NULL"}, {schema.Conversation("ZTOPICTEXT") ?? "NULL"},
                           {schema.Conversation("ZCREATED") ?? "NULL"}, {schema.Conversation("ZCONTEXTTEAMID") ?? "NULL"}
                    FROM {ConversationsTable} WHERE ZTSID IS NOT NULL;
                    """;
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The query excludes NULL ZTSID values, so the id is treated as non-null.
                    var id = MessengerReaderSupport.GetText(reader, 0)!;
                    // Type stays null when the column is NULL, which sends the kind switch below
                    // to its fallback on the id prefix.
                    conversations[id] = new(id, MessengerReaderSupport.GetText(reader, 1),
                        reader.IsDBNull(2) ? null : MessengerReaderSupport.GetInt64(reader, 2), MessengerReaderSupport.GetText(reader, 3),
                        MessengerReaderSupport.GetInt64(reader, 4) != 0, MessengerReaderSupport.GetInt64(reader, 5) != 0,
                        MessengerReaderSupport.GetInt64(reader, 6), MessengerReaderSupport.GetInt64(reader, 7) != 0,
                        MessengerReaderSupport.GetText(reader, 8), MessengerReaderSupport.GetText(reader, 9),
                        MessengerReaderSupport.FromSqliteValue(reader.GetValue(10)), MessengerReaderSupport.GetText(reader, 11));
                }
            }

            // Messages arrive in ascending time and then Z_PK order, so the last row of each
            // conversation decides its Latest value and usually its Preview.
            var stats = new Dictionary<string, ConversationStats>(StringComparer.Ordinal);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"""
                    SELECT ZCONVERSATIONID, ZUSERID, ZTEXT, {schema.TimeExpression}, {schema.Message("ZFILEIDS") ?? "NULL"}, {schema.Message("ZSUBTYPE") ?? "-1"}
                    FROM {MessagesTable} WHERE ZCONVERSATIONID IS NOT NULL
                    ORDER BY {schema.TimeExpression}, Z_PK;
                    """;
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var conversationId = MessengerReaderSupport.GetText(reader, 0)!;
                    if (!stats.TryGetValue(conversationId, out var stat))
                    {
                        stats[conversationId] = stat = new();
                    }
                    stat.Count++;
                    // This is overwritten on every row, so it ends as the time of that
                    // conversation's last row in query order.
                    stat.Latest = TimeOf(reader.GetValue(3));
                    var userId = MessengerReaderSupport.GetText(reader, 1);
                    // The store owner's own messages are left out of Senders, so participant lists
                    // name only other users.
                    if (userId is { Length: > 0 } && !store.IsOwner(userId))
                    {
                        stat.Senders.Add(userId);
                    }
                    // A message with visible text sets the preview, trimmed and cut to 240
                    // characters. A message with no text falls back to the name of its first file
                    // if that file is known. Otherwise the previous message's preview is kept.
                    var rendered = Render(MessengerReaderSupport.GetText(reader, 2), store.NameOf);
                    if (!string.IsNullOrWhiteSpace(rendered.Text))
                    {
                        stat.Preview = MessengerReaderSupport.Truncate(rendered.Text.Trim(), 240);
                    }
                    else if (FileIds(MessengerReaderSupport.GetText(reader, 4)).FirstOrDefault() is { } fileId && store.Files.TryGetValue(fileId, out var storedFile))
                    {
                        stat.Preview = storedFile.FileName;
                    }
                }
            }

            // The union also indexes conversations that have messages but no conversation row (row
            // is null) and rows that have no messages (stat is empty).
            foreach (var id in conversations.Keys.Union(stats.Keys, StringComparer.Ordinal))
            {
                conversations.TryGetValue(id, out var row);
                var stat = stats.GetValueOrDefault(id) ?? new();
                // Type 2 maps to Group, and types 0 and 1 map to Channel. Any other type, or a
                // missing row, falls back on the id: "D0AB" gives Group, "C0AB" gives Channel, and
                // anything else gives Unknown.
                var kind = row?.Type switch { 2 => MessengerConversationKind.Group, 1 => MessengerConversationKind.Channel, 0 => MessengerConversationKind.Channel, _ => id.StartsWith('D') ? MessengerConversationKind.Group : id.StartsWith('C') ? MessengerConversationKind.Channel : MessengerConversationKind.Unknown };
                string[] participants;
                string name;
                // A group with an IM user is named after that user, with " (you)" appended when
                // the user is the owner; the participant list holds just that name.
                if (kind == MessengerConversationKind.Group && row?.ImUser is { Length: > 0 } imUser)
                {
                    name = store.IsOwner(imUser) ? $"{store.NameOf(imUser)} (you)" : store.NameOf(imUser);
                    participants = [store.NameOf(imUser)];
                }
                else
                {
                    // Sender names are de-duplicated, sorted by current culture and capped at 50.
                    // The name prefers "#channel", then the joined participants, then the raw id;
                    // for example, no channel name and senders named Bo and Al gives "Al, Bo".
                    participants = [.. stat.Senders.Select(store.NameOf).Distinct(StringComparer.Ordinal).Order(StringComparer.CurrentCulture).Take(50)];
                    name = row?.Name is { Length: > 0 } channelName ? $"#{channelName}" : participants.Length > 0 ? string.Join(", ", participants) : id;
                }
                // Conversations whose messages yield no time fall back to the creation time, and
                // the sort key is derived from whichever value results.
                var latest = stat.Latest ?? row?.Created;
                var entry = new ConversationEntry($"{storeIndex.ToString(CultureInfo.InvariantCulture)}:{id}", storeIndex, id, name, participants, kind,
                    latest, MessengerReaderSupport.TimeSortKey(latest), stat.Preview, stat.Count, row);
                // TryAdd keeps the first entry for an Id, and the list only grows when the
                // dictionary accepted the entry, so both collections hold the same entries.
                if (_byId.TryAdd(entry.Id, entry))
                {
                    _conversations.Add(entry);
                }
            }
        }

        // Sorts in descending ordinal order of SortKey, which is newest first as far as
        // TimeSortKey strings order like the times. Ties are broken by descending Id.
        _conversations.Sort((left, right) =>
        {
            var byTime = string.CompareOrdinal(right.SortKey, left.SortKey);
            return byTime != 0 ? byTime : string.CompareOrdinal(right.Id, left.Id);
        });
    }

    /// <summary>
    /// Returns without reading anything when the user table has no ZTSID column. The display name
    /// is preferred, then the real name, then the username: the first non-blank value, trimmed. A
    /// user with all three blank gets no Names entry.
    /// </summary>
    private static async Task ReadUsersAsync(SlackStore store, CancellationToken cancellationToken)
    {
        var schema = store.Schema;
        if (schema.User("ZTSID") is null)
        {
            return;
        }

        using var command = store.Database.Connection.CreateCommand();
        command.CommandText = $"""
            SELECT ZTSID, {schema.User("ZDISPLAYNAME") ?? "NULL"}, {schema.User("ZREALNAME") ?? "NULL"}, {schema.User("ZNAME") ?? "NULL"},
                   {schema.User("ZISME") ?? "0"}
            FROM {UsersTable} WHERE ZTSID IS NOT NULL;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id = MessengerReaderSupport.GetText(reader, 0)!;
            var name = new[] { MessengerReaderSupport.GetText(reader, 1), MessengerReaderSupport.GetText(reader, 2), MessengerReaderSupport.GetText(reader, 3) }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
            if (name is not null)
            {
                store.Names[id] = name;
            }
            if (MessengerReaderSupport.GetInt64(reader, 4) != 0)
            {
                // Every user flagged by a nonzero ZISME value is recorded as an owner, so a store
                // can have more than one.
                store.Owners.Add(id);
            }
        }
    }

    /// <summary>
    /// Returns early when the file table lacks ZTSID. A later row with the same id replaces the
    /// earlier one in store.Files.
    /// </summary>
    private static async Task ReadFilesAsync(SlackStore store, CancellationToken cancellationToken)
    {
        var schema = store.Schema;
        if (schema.File("ZTSID") is null)
        {
            return;
        }

        using var command = store.Database.Connection.CreateCommand();
        command.CommandText = $"""
            SELECT ZTSID, {schema.File("ZNAME") ?? "NULL"}, {schema.File("ZTITLE") ?? "NULL"}, {schema.File("ZMIMETYPE") ?? "NULL"},
                   {schema.File("ZSIZE") ?? "NULL"}, {schema.File("ZMODESTRING") ?? "NULL"}, {schema.File("ZTYPESTRING") ?? "NULL"}
            FROM {FilesTable} WHERE ZTSID IS NOT NULL;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id = MessengerReaderSupport.GetText(reader, 0)!;
            // A file counts as a tombstone when ZMODESTRING equals "tombstone" in any letter case.
            var tombstone = string.Equals(MessengerReaderSupport.GetText(reader, 5), "tombstone", StringComparison.OrdinalIgnoreCase);
            var typeString = MessengerReaderSupport.GetText(reader, 6);
            // The fallback name is "Deleted file" for tombstones and "file" otherwise, with the
            // type string as an extension when there is one: type "pdf" gives "file.pdf".
            var fallback = tombstone ? "Deleted file" : $"file{(string.IsNullOrWhiteSpace(typeString) ? string.Empty : $".{typeString}")}";
            // The name is taken from ZNAME, then ZTITLE, and passed through SafeFileName with the
            // fallback above.
            var name = MessengerReaderSupport.SafeFileName(new[] { MessengerReaderSupport.GetText(reader, 1), MessengerReaderSupport.GetText(reader, 2) }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)), fallback);
            var mime = MessengerReaderSupport.GetText(reader, 3);
            if (string.IsNullOrEmpty(mime))
            {
                // When the row has no MIME type, it is guessed from the chosen name.
                mime = MessengerReaderSupport.MimeFromName(name);
            }
            // Only positive sizes are kept; NULL, zero or negative sizes become null.
            var size = !reader.IsDBNull(4) && MessengerReaderSupport.GetInt64(reader, 4) > 0 ? MessengerReaderSupport.GetInt64(reader, 4) : (long?)null;
            store.Files[id] = new(name, mime, size, tombstone);
        }
    }

    /// <summary>
    /// Returns null when either column is missing, when no workspace matches the store's team id,
    /// or when the value is not a string.
    /// </summary>
    private static async Task<string?> ReadWorkspaceNameAsync(SlackStore store, CancellationToken cancellationToken)
    {
        var schema = store.Schema;
        if (schema.Workspace("ZTSID") is null || schema.Workspace("ZNAME") is null)
        {
            return null;
        }
        using var command = store.Database.Connection.CreateCommand();
        command.CommandText = "SELECT ZNAME FROM ZCOREDATAWORKSPACE WHERE ZTSID = $team LIMIT 1;";
        command.Parameters.AddWithValue("$team", store.TeamId);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    /// <summary>
    /// Holds up to 8 conversations in a linked list, with the most recently used at the front. A
    /// hit moves its node to the front. The read on a miss runs outside _cacheGate, so a slow
    /// database read does not block lookups for other conversations.
    /// </summary>
    private async Task<IReadOnlyList<TimelineEvent>> EventsAsync(ConversationEntry conversation, CancellationToken cancellationToken)
    {
        using (_cacheGate.EnterScope())
        {
            for (var node = _cache.First; node is not null; node = node.Next)
            {
                if (string.Equals(node.Value.Id, conversation.Id, StringComparison.Ordinal))
                {
                    _cache.Remove(node);
                    _cache.AddFirst(node);
                    return node.Value.Events;
                }
            }
        }

        var events = await ReadEventsAsync(conversation, cancellationToken).ConfigureAwait(false);
        using (_cacheGate.EnterScope())
        {
            _cache.AddFirst((conversation.Id, events));
            // Trimming from the tail drops the least recently used conversations once the count
            // passes 8.
            while (_cache.Count > 8)
            {
                _cache.RemoveLast();
            }
        }
        return events;
    }

    private async Task<IReadOnlyList<TimelineEvent>> ReadEventsAsync(ConversationEntry conversation, CancellationToken cancellationToken)
    {
        var store = _stores[conversation.StoreIndex];
        var schema = store.Schema;
        var rows = new List<MessageRow>();
        var previews = new Dictionary<long, List<LinkPreview>>();
        // The store's gate serialises use of its single connection. It is released in the finally
        // block whatever the outcome.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The interrupt ties cancellation to the connection. The SqliteException an interrupt
            // raises is rethrown below as OperationCanceledException carrying the token.
            using var interrupt = SqliteInterrupt.Attach(store.Database.Connection, cancellationToken);
            using (var command = store.Database.Connection.CreateCommand())
            {
                command.CommandText = $"""
                    SELECT Z_PK, {schema.Message("ZTSID") ?? "NULL"}, ZUSERID, ZTEXT, {schema.TimeExpression}, ZTIMESTAMP,
                           {schema.Message("ZSUBTYPE") ?? "-1"}, {schema.Message("ZTHREADTIMESTAMP") ?? "NULL"}, {schema.Message("ZREPLYCOUNT") ?? "0"},
                           {schema.Message("ZEDITEDTIMESTAMP") ?? "NULL"}, {schema.Message("ZDELETEDTIMESTAMP") ?? "NULL"},
                           {schema.Message("ZFILEIDS") ?? "NULL"}, {schema.Message("ZREACTIONS") ?? "NULL"}
                    FROM {MessagesTable} WHERE ZCONVERSATIONID = $conversation
                    ORDER BY {schema.TimeExpression}, Z_PK;
                    """;
                command.Parameters.AddWithValue("$conversation", conversation.RawId);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // A NULL subtype is stored as -1, the same value the SQL default uses when the
                    // column is absent.
                    rows.Add(new(reader.GetInt64(0), MessengerReaderSupport.GetText(reader, 1), MessengerReaderSupport.GetText(reader, 2), MessengerReaderSupport.GetText(reader, 3),
                        TimeOf(reader.GetValue(4)), MessengerReaderSupport.GetText(reader, 5),
                        reader.IsDBNull(6) ? -1 : MessengerReaderSupport.GetInt64(reader, 6), MessengerReaderSupport.GetText(reader, 7), MessengerReaderSupport.GetInt64(reader, 8),
                        MessengerReaderSupport.GetText(reader, 9), MessengerReaderSupport.GetText(reader, 10), MessengerReaderSupport.GetText(reader, 11), MessengerReaderSupport.GetText(reader, 12)));
                }
            }
            // Link previews are read only when the link table has a ZMESSAGE column. They are
            // grouped by message Z_PK and kept in link-table order.
            if (schema.Link("ZMESSAGE") is not null)
            {
                using var command = store.Database.Connection.CreateCommand();
                command.CommandText = $"""
                    SELECT a.ZMESSAGE, {schema.Link("ZTITLE", "a") ?? "NULL"}, {schema.Link("ZTITLEURL", "a") ?? "NULL"}, {schema.Link("ZFROMURL", "a") ?? "NULL"},
                           {schema.Link("ZSERVICENAME", "a") ?? "NULL"}
                    FROM {LinksTable} AS a JOIN {MessagesTable} AS m ON m.Z_PK = a.ZMESSAGE
                    WHERE m.ZCONVERSATIONID = $conversation ORDER BY a.Z_PK;
                    """;
                command.Parameters.AddWithValue("$conversation", conversation.RawId);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var key = reader.GetInt64(0);
                    if (!previews.TryGetValue(key, out var messagePreviews))
                    {
                        previews[key] = messagePreviews = [];
                    }
                    messagePreviews.Add(new(MessengerReaderSupport.GetText(reader, 1), MessengerReaderSupport.GetText(reader, 2), MessengerReaderSupport.GetText(reader, 3), MessengerReaderSupport.GetText(reader, 4)));
                }
            }
        }
        catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
        {
            throw new OperationCanceledException("The Slack conversation read was cancelled.", exception, cancellationToken);
        }
        finally
        {
            store.Gate.Release();
        }

        // The map is built over all rows before any conversion, so ToTimeline gets the full map
        // even for rows later in order. When raw timestamps repeat, the first row's event id is
        // kept.
        var eventIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (row.RawTimestamp is { } raw)
            {
                eventIds.TryAdd(raw, EventId(row));
            }
        }

        // Each row adds its primary event, followed by any reaction events derived from it. The
        // capacity covers only the primary events.
        var values = new List<TimelineEvent>(rows.Count);
        foreach (var row in rows)
        {
            var primary = ToTimeline(conversation, store, row, previews.GetValueOrDefault(row.Key) ?? [], eventIds);
            values.Add(primary);
            values.AddRange(Reactions(conversation, store, row, primary));
        }
        return values;
    }
}
