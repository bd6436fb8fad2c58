/*
 * Streams the visible messages of one chat, oldest ROWID first, from a SQLite connection taken
 * from the shared schema's connection source. Opening, executing and each batch read go through
 * GuardAsync with the operation's token. The rows are pulled in batches and yielded one at a time
 * until a batch comes back empty.
 */
using Microsoft.Data.Sqlite;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class MessagesProvider : IMessagesProvider
{
    public async IAsyncEnumerable<Message> ReadChatMessagesAsync(
        long chatRowId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var operation = EnterOperation(cancellationToken);
        // From here on, the operation's token replaces the caller's token for every await and
        // check.
        cancellationToken = operation.Token;
        var schema = await StartShared(_schema).WaitAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await GuardAsync(() => schema.Connections.OpenAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        using var interruptRegistration = SqliteInterrupt.Attach(connection, cancellationToken);
        await using var command = connection.CreateCommand();
        // Schemas without cache_has_attachments get a constant 0, so the second column exists
        // either way.
        command.CommandText = $"SELECT j.chat_id, {(schema.MessageColumns.Contains("cache_has_attachments") ? "m.cache_has_attachments" : "0")}, {SelectMessageColumns(schema)}\r\nFROM chat_message_join j\r\nJOIN message m ON m.ROWID = j.message_id\r\nLEFT JOIN handle h ON h.ROWID = m.handle_id\r\nWHERE j.chat_id = $chat AND {VisiblePredicate(schema)}\r\nORDER BY m.ROWID ASC";
        command.Parameters.AddWithValue("$chat", chatRowId);
        await using var reader = await GuardAsync(() => command.ExecuteReaderAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        IReadOnlyList<Message> batch;
        while ((batch = await GuardAsync(() => ReadMessageBatchAsync(reader, cancellationToken), cancellationToken).ConfigureAwait(false)).Count > 0)
        {
            foreach (var item in batch)
            {
                // Checking each item means cancellation is noticed between yields, without waiting
                // for the next batch read.
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
            }
        }
    }
}
