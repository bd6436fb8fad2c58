/*
 * Reads one Slack conversation out of a local SQLite store and turns its rows into timeline
 * events, and fills the store's file and user lookup collections. ReadConversationAsync holds the
 * store's gate only while it runs a message query and, when the schema allows, a link-preview
 * query. It releases the gate before building any events. A SQLite interrupt raised during those
 * queries is rethrown as OperationCanceledException. Optional columns that the schema lacks are
 * replaced by literal defaults in the SQL, so every reader ordinal stays fixed. LoadFilesAsync and
 * LoadUsersAsync fill the store's Files, Names and Owners collections and take no gate themselves.
 */
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using static Valdetec.Infrastructure.Messaging.MessengerReaderSupport;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public async Task<IReadOnlyList<TimelineEvent>> ReadConversationAsync(
        ConversationEntry conversation, CancellationToken cancellationToken)
    {
        // The conversation's StoreIndex picks which store, and so which connection, is queried.
        var store = _stores[conversation.StoreIndex];
        var schema = store.Schema;
        var rows = new List<MessageRow>();
        var linksByMessage = new Dictionary<long, List<LinkPreview>>();

        // The gate serializes use of the store's connection. It is awaited before the try, so the
        // finally releases it only once it has actually been taken, including on cancellation or
        // query errors.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            try
            {
                // Ties the cancellation token to the connection so that a running query can be
                // interrupted; it is disposed when the inner try block ends.
                using var cancellation = SqliteInterrupt.Attach(store.Database.Connection, cancellationToken);

                await using (var command = store.Database.Connection.CreateCommand())
                {
                    // Missing optional columns become NULL, -1 or 0 literals, which keeps ordinals
                    // 0 to 12 valid for every schema. Sorting by the time expression and then Z_PK
                    // gives a stable order to rows that share a time.
                    command.CommandText =
                        $"SELECT Z_PK, {schema.Message("ZTSID") ?? "NULL"}, ZUSERID, ZTEXT, {schema.TimeExpression}, ZTIMESTAMP,\r\n"
                        + $"       {schema.Message("ZSUBTYPE") ?? "-1"}, {schema.Message("ZTHREADTIMESTAMP") ?? "NULL"}, {schema.Message("ZREPLYCOUNT") ?? "0"},\r\n"
                        + $"       {schema.Message("ZEDITEDTIMESTAMP") ?? "NULL"}, {schema.Message("ZDELETEDTIMESTAMP") ?? "NULL"},\r\n"
                        + $"       {schema.Message("ZFILEIDS") ?? "NULL"}, {schema.Message("ZREACTIONS") ?? "NULL"}\r\n"
                        + $"FROM {MessagesTable} WHERE ZCONVERSATIONID = $conversation\r\n"
                        + $"ORDER BY {schema.TimeExpression}, Z_PK;";
                    command.Parameters.AddWithValue("$conversation", conversation.RawId);
                    await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // A null subtype maps to -1, the same value the SQL substitutes when the
                        // column is missing.
                        rows.Add(new MessageRow(
                            reader.GetInt64(0), GetText(reader, 1), GetText(reader, 2), GetText(reader, 3),
                            TimeOf(reader.GetValue(4)), GetText(reader, 5),
                            reader.IsDBNull(6) ? -1 : GetInt64(reader, 6), GetText(reader, 7), GetInt64(reader, 8),
                            GetText(reader, 9), GetText(reader, 10), GetText(reader, 11), GetText(reader, 12)));
                    }
                }

                // Link previews are queried only when the link table has a ZMESSAGE column to join
                // on; otherwise every message gets an empty preview list.
                if (schema.Link("ZMESSAGE") is not null)
                {
                    await using var command = store.Database.Connection.CreateCommand();
                    command.CommandText =
                        $"SELECT a.ZMESSAGE, {schema.Link("ZTITLE", "a") ?? "NULL"}, {schema.Link("ZTITLEURL", "a") ?? "NULL"}, {schema.Link("ZFROMURL", "a") ?? "NULL"},\r\n"
                        + $"       {schema.Link("ZSERVICENAME", "a") ?? "NULL"}\r\n"
                        + $"FROM {LinksTable} AS a JOIN {MessagesTable} AS m ON m.Z_PK = a.ZMESSAGE\r\n"
                        + "WHERE m.ZCONVERSATIONID = $conversation ORDER BY a.Z_PK;";
                    command.Parameters.AddWithValue("$conversation", conversation.RawId);
                    await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var id = reader.GetInt64(0);
                        // Groups previews by message primary key, keeping the a.Z_PK order within
                        // each message.
                        if (!linksByMessage.TryGetValue(id, out var links))
                        {
                            linksByMessage[id] = links = [];
                        }
                        links.Add(new LinkPreview(GetText(reader, 1), GetText(reader, 2), GetText(reader, 3), GetText(reader, 4)));
                    }
                }
            }
            catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
            {
                // Turns the interrupt into a cancellation that carries the caller's token.
                throw new OperationCanceledException("The Slack conversation read was cancelled.", exception, cancellationToken);
            }
        }
        finally
        {
            store.Gate.Release();
        }

        // Maps each raw timestamp to an event id using ordinal comparison.
        var conversationEventIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var timestamp = row.RawTimestamp;
            if (timestamp is not null)
            {
                // TryAdd keeps the first row in query order when timestamps repeat, and rows
                // without a raw timestamp get no entry.
                conversationEventIds.TryAdd(timestamp, EventId(row));
            }
        }

        // rows.Count is only the starting capacity, because reaction events are added on top.
        var events = new List<TimelineEvent>(rows.Count);
        foreach (var row in rows)
        {
            var timeline = ToTimeline(conversation, store, row, linksByMessage.GetValueOrDefault(row.Key) ?? [], conversationEventIds);
            events.Add(timeline);
            // Reaction events are placed directly after their message's event.
            events.AddRange(Reactions(conversation, store, row, timeline));
        }

        return events;
    }

    private static async Task LoadFilesAsync(SlackStore store, CancellationToken cancellationToken)
    {
        var schema = store.Schema;
        // Without a ZTSID column no files are loaded and store.Files is left as it was.
        if (schema.File("ZTSID") is null)
        {
            return;
        }

        await using var command = store.Database.Connection.CreateCommand();
        command.CommandText =
            $"SELECT ZTSID, {schema.File("ZNAME") ?? "NULL"}, {schema.File("ZTITLE") ?? "NULL"}, {schema.File("ZMIMETYPE") ?? "NULL"},\r\n"
            + $"       {schema.File("ZSIZE") ?? "NULL"}, {schema.File("ZMODESTRING") ?? "NULL"}, {schema.File("ZTYPESTRING") ?? "NULL"}\r\n"
            + $"FROM {FilesTable} WHERE ZTSID IS NOT NULL;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The query filters out null ids.
            var id = GetText(reader, 0)!;
            var mode = GetText(reader, 5) ?? string.Empty;
            // A mode of "tombstone", in any letter case, marks the file as deleted.
            var deleted = string.Equals(mode, "tombstone", StringComparison.OrdinalIgnoreCase);
            var type = GetText(reader, 6);
            // For example, type "pdf" gives "file.pdf", a blank type gives "file", and a deleted
            // file gives "Deleted file".
            var fallback = deleted ? "Deleted file" : "file" + (string.IsNullOrWhiteSpace(type) ? string.Empty : "." + type);
            // Uses the name first and falls back to the title, skipping blank values.
            var rawName = (new[] { GetText(reader, 1), GetText(reader, 2) }).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            // A later row with the same id overwrites an earlier one. When the MIME type is empty
            // it is guessed from the sanitized name, and the size is kept only when it is
            // positive, otherwise null.
            store.Files[id] = new SlackFile(
                SafeFileName(rawName, fallback),
                GetText(reader, 3) is { Length: > 0 } mime ? mime : MimeFromName(SafeFileName(rawName, fallback)),
                !reader.IsDBNull(4) && GetInt64(reader, 4) > 0 ? GetInt64(reader, 4) : null,
                deleted);
        }
    }

    private static async Task LoadUsersAsync(SlackStore store, CancellationToken cancellationToken)
    {
        var schema = store.Schema;
        if (schema.User("ZTSID") is null)
        {
            return;
        }

        await using var command = store.Database.Connection.CreateCommand();
        command.CommandText =
            $"SELECT ZTSID, {schema.User("ZDISPLAYNAME") ?? "NULL"}, {schema.User("ZREALNAME") ?? "NULL"}, {schema.User("ZNAME") ?? "NULL"},\r\n"
            + $"       {schema.User("ZISME") ?? "0"}\r\n"
            + $"FROM {UsersTable} WHERE ZTSID IS NOT NULL;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id = GetText(reader, 0)!;
            // Prefers the display name, then the real name, then the name, and trims the chosen
            // value.
            var name = (new[] { GetText(reader, 1), GetText(reader, 2), GetText(reader, 3) })
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
            if (name is not null)
            {
                // Users with no usable name get no entry in Names but can still be added to
                // Owners.
                store.Names[id] = name;
            }

            // A nonzero ZISME marks the user as an owner; when that column is missing the literal
            // 0 means no user is added.
            if (GetInt64(reader, 4) != 0)
            {
                store.Owners.Add(id);
            }
        }
    }
}
