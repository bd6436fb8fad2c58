/*
 * Streams the visible messages of one chat from the Messages SQLite database in date order, and
 * reads search postings newest first. GetMessagesAsync takes an operation lease whose token
 * replaces the caller's, waits for the shared schema, and opens a connection bound to an interrupt
 * helper. It then runs one query and pulls message batches through ReadMessageBatchAsync, yielding
 * them one at a time. ReadSearchAsync gets its source and filter from AddMatchCondition and
 * returns up to the limit of (chat, message) pairs.
 */
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// <see cref="ICategoryProvider"/> for Apple Messages.
/// </summary>
public sealed partial class MessagesProvider : IMessagesProvider, IAsyncDisposable
{
    public async IAsyncEnumerable<Message> GetMessagesAsync(
        long chatRowId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using OperationLease lease = EnterOperation(cancellationToken);
        // From here on the lease's token, not the caller's, governs every wait and cancellation
        // check.
        cancellationToken = lease.Token;
        Schema schema = await StartShared(_schema).WaitAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await GuardAsync(
            () => schema.Connections.OpenAsync(cancellationToken),
            cancellationToken).ConfigureAwait(false);
        using IDisposable sqliteInterrupt = SqliteInterrupt.Attach(connection, cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        // Sorting by ROWID after date keeps the order stable when two messages share the same date
        // value.
        command.CommandText =
            $"SELECT {SelectMessageColumns(schema)}\r\n" +
            "FROM chat_message_join j\r\n" +
            "JOIN message m ON m.ROWID = j.message_id\r\n" +
            "LEFT JOIN handle h ON h.ROWID = m.handle_id\r\n" +
            "WHERE j.chat_id = $chat AND " + VisiblePredicate(schema) + "\r\n" +
            "ORDER BY m.date ASC, m.ROWID ASC";
        command.Parameters.AddWithValue("$chat", chatRowId);
        await using SqliteDataReader reader = await GuardAsync(command.ExecuteReaderAsync, cancellationToken).ConfigureAwait(false);
        while (true)
        {
            List<Message> batch = await GuardAsync(
                () => ReadMessageBatchAsync(reader, cancellationToken, firstColumn: 0),
                cancellationToken).ConfigureAwait(false);
            // An empty batch is the only end condition, so the loop runs until the reader is
            // exhausted.
            if (batch.Count is 0)
                break;

            foreach (Message message in batch)
            {
                // Checked before each yield because a batch that is already read can still hold
                // many messages after cancellation.
                cancellationToken.ThrowIfCancellationRequested();
                yield return message;
            }
        }
    }

    /// <summary>Matching (chat, message) postings, newest first.</summary>
    private static async Task<List<(long Chat, long Message)>> ReadSearchAsync(SqliteConnection connection, string term, int limit, CancellationToken cancellationToken)
    {
        SqliteCommand command = connection.CreateCommand();
        await using var commandScope = command.ConfigureAwait(false);
        (string terms, string condition) = AddMatchCondition(command, term);
#pragma warning disable CA2100
        command.CommandText = string.Create(CultureInfo.InvariantCulture,
            $"SELECT chat_id, message_id\r\n" +
            $"FROM {terms}\r\n" +
            $"WHERE {condition}\r\n" +
            $"ORDER BY CAST(raw_date AS INTEGER) DESC, CAST(message_id AS INTEGER) DESC\r\n" +
            $"LIMIT $limit");
#pragma warning restore CA2100
        command.Parameters.AddWithValue("$limit", limit);
        List<(long Chat, long Message)> results = [];
        SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await using (reader.ConfigureAwait(false))
        {
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                results.Add((reader.GetInt64(0), reader.GetInt64(1)));
        }
        return results;
    }
}
