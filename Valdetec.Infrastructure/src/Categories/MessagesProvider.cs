/*
 * Reads the message database of a backup through SQLite and serves category summaries,
 * conversation lists, paged and anchored message windows, a streaming export, an activity stream,
 * recently deleted messages and search. Every public member that does work first takes an
 * operation lease from EnterOperation and uses the lease's token from then on. The schema, the
 * conversation list and the search index are each loaded by a lazy task that all callers share.
 * Each method that queries directly opens its own connection from the schema and ties an interrupt
 * to the token. It then passes the rows to MaterializeMessagesAsync to build Message values, and
 * the paging methods ask for one row more than they return to learn whether another page exists.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>The iMessage read provider.</summary>
public sealed partial class MessagesProvider : IMessagesProvider, IAsyncDisposable
{
    private const int MaximumInlineBody = 262144;
    private const int MaximumParameters = 900;

    private readonly SessionDatabases _databases;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    /// <summary>
    /// The load runs under Task.Run with CancellationToken.None, so a caller that cancels only
    /// stops its own WaitAsync. It never cancels the shared load that later callers reuse.
    /// </summary>
    private readonly Lazy<Task<Schema>> _schema;
    private readonly Lazy<Task<IReadOnlyList<Conversation>>> _conversations;
    /// <summary>
    /// Unlike the schema and conversation loads, the index build gets the disposal token, so only
    /// disposing the provider stops it, not any single caller.
    /// </summary>
    private readonly Lazy<Task<SearchIndex>> _searchIndex;
    private int _activeOperations;
    private bool _stopping;
    private TaskCompletionSource? _operationsDrained;
    private Task? _disposeTask;
    private int _retainedReactionIds;
    /// <summary>
    /// SearchStatus reads this with Interlocked.Read, so the 64-bit count cannot be read
    /// half-written on 32-bit platforms.
    /// </summary>
    private long _indexedSearchMessages;
    /// <summary>
    /// Used as a flag: nonzero means the index build has finished. SearchStatus reads it with
    /// Volatile.Read.
    /// </summary>
    private int _searchComplete;
    private readonly CancellationTokenSource _disposeCancellation = new();
    private readonly Lock _operationGate = new();
    private readonly Lock _pageOrderGate = new();
    private readonly Dictionary<long, PageReadPlan> _pagePlans = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes the index.
    /// </summary>
    private readonly TaskCompletionSource<SearchIndex> _searchReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public MessagesProvider(
        SessionDatabases databases,
        IBackupCatalog catalog,
        IBackupFileSystem files)
    {
        ArgumentNullException.ThrowIfNull(databases);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        _databases = databases;
        _catalog = catalog;
        _files = files;
        // Nothing is loaded here. Each lazy starts its task only when something first reads its
        // Value.
        _schema = new Lazy<Task<Schema>>(() => Task.Run(LoadSchemaAsync, CancellationToken.None));
        _conversations = new Lazy<Task<IReadOnlyList<Conversation>>>(
            () => Task.Run(LoadConversationsAsync, CancellationToken.None));
        _searchIndex = new Lazy<Task<SearchIndex>>(
            () => Task.Run(() => BuildSearchIndexAsync(_disposeCancellation.Token), CancellationToken.None));
    }

    public CategoryId Id => CategoryId.Messages;

    /// <summary>
    /// The first value is true once the lazy index task has been started, even if it is still
    /// running. The second is true only after completion. The third is the number of messages
    /// indexed so far.
    /// </summary>
    public MessageSearchStatus SearchStatus => new(
        _searchIndex.IsValueCreated,
        Volatile.Read(ref _searchComplete) != 0,
        Interlocked.Read(ref _indexedSearchMessages));

    public async Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        using var operation = EnterOperation(cancellationToken);
        return await _databases.ProbeAsync(KnownDatabases.Messages, operation.Token).ConfigureAwait(false);
    }

    public async Task<CategorySummary?> SummarizeAsync(CancellationToken cancellationToken)
    {
        using var operation = EnterOperation(cancellationToken);
        cancellationToken = operation.Token;
        var schema = await StartShared(_schema).WaitAsync(cancellationToken).ConfigureAwait(false);
        return await GuardAsync(async () =>
        {
            await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
            await using var command = connection.CreateCommand();
            // Messages listed in chat_recoverable_message_join are left out of the count. The
            // clause is added only when that table has a message_id column, and an empty string
            // keeps the query valid otherwise.
            var recoverableExclusion = schema.RecoverableColumns.Contains("message_id")
                ? " AND m.ROWID NOT IN (SELECT message_id FROM chat_recoverable_message_join WHERE message_id IS NOT NULL)"
                : string.Empty;
            command.CommandText = $"SELECT count(*) FROM message m WHERE {VisiblePredicate(schema)}{recoverableExclusion}";
            // A null scalar is treated as zero. The cast to long matches SQLite returning count(*)
            // as a 64-bit integer.
            var count = (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? 0L);
            return new CategorySummary(count, "message", schema.Note);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Conversation>> ListConversationsAsync(CancellationToken cancellationToken)
    {
        using var operation = EnterOperation(cancellationToken);
        cancellationToken = operation.Token;
        return await StartShared(_conversations).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<Message> EnumerateExportAsync(
        long chatRowId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Because this is an iterator, the lease, connection and interrupt stay alive for the
        // whole enumeration. They are released when the loop ends or when the consumer disposes
        // the enumerator early.
        using var lease = EnterOperation(cancellationToken);
        var token = lease.Token;
        var schema = await StartShared(_schema).WaitAsync(token).ConfigureAwait(false);
        await using var connection = await schema.Connections.OpenAsync(token).ConfigureAwait(false);
        using var interrupt = SqliteInterrupt.Attach(connection, token);
        var date = await DateExpressionAsync(connection, schema, chatRowId, token).ConfigureAwait(false);

        SqliteCommand? command;
        // A yield return cannot sit inside a try that has a catch, so only the opening of the
        // command is wrapped. Only corruption failures become MessagesCorruptionException, and all
        // other exceptions pass through unchanged.
        try
        {
            command = MessagesSql.OpenExportCommand(connection, schema, chatRowId, date, token);
        }
        catch (Exception exception) when (SqliteFailure.IsCorruption(exception))
        {
            throw new MessagesCorruptionException();
        }

        await using (command)
        {
            var reader = await MessagesSql.ReadExportAsync(command, token).ConfigureAwait(false);
            // A null reader means the first batch is empty, so the export ends without yielding
            // anything.
            if (reader is null)
            {
                yield break;
            }

            // Only this first batch is built with emitReactions set to true. Later batches pass
            // false.
            var bodyStore = await MaterializeMessagesAsync(
                connection, schema, chatRowId, reader, emitReactions: true, token).ConfigureAwait(false);

            // Holds the last ReversalCursor value applied to the command. It starts at zero, so
            // the command is repositioned only after the store reports a different cursor.
            var currentCursor = 0L;
            try
            {
                async Task<MaterializedMessages?> ReadNextAsync()
                {
                    // The cursor is read with Interlocked.Read because the store's field may be
                    // written from elsewhere. When it has changed, the command is repositioned
                    // from ExportAfterRowId and that cursor before the next read.
                    var cursor = Interlocked.Read(ref bodyStore.ReversalCursor);
                    if (cursor != currentCursor)
                    {
                        currentCursor = cursor;
                        MessagesSql.PositionForNextBatch(command, bodyStore.ExportAfterRowId, cursor);
                    }

                    var nextReader = await MessagesSql.ReadExportAsync(command, token).ConfigureAwait(false);
                    if (nextReader is null)
                    {
                        return null;
                    }

                    return await MaterializeMessagesAsync(
                        connection, schema, chatRowId, nextReader, emitReactions: false, token).ConfigureAwait(false);
                }

                var items = bodyStore.Items;
                var index = 0;
                while (true)
                {
                    if (index >= items.Count)
                    {
                        var next = await ReadNextAsync().ConfigureAwait(false);
                        if (next is null)
                        {
                            break;
                        }

                        // The old store is disposed only after the next batch has loaded, so if
                        // that read throws, the finally block still disposes the old store exactly
                        // once.
                        DisposeStore(bodyStore);
                        bodyStore = next;
                        items = bodyStore.Items;
                        index = 0;
                        continue;
                    }

                    yield return items[index];
                    // The slot is cleared once yielded, so the batch list no longer holds a
                    // message the consumer has already received.
                    items[index] = null!;
                    index++;
                }
            }
            finally
            {
                // This also runs when the consumer stops early, disposing whichever store is
                // current at that moment.
                DisposeStore(bodyStore);
            }
        }
    }

    public async IAsyncEnumerable<MessageActivity> EnumerateActivityAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var lease = EnterOperation(cancellationToken);
        var token = lease.Token;
        var schema = await StartShared(_schema).WaitAsync(token).ConfigureAwait(false);
        await using var connection = await schema.Connections.OpenAsync(token).ConfigureAwait(false);
        using var interrupt = SqliteInterrupt.Attach(connection, token);

        SqliteCommand? command;
        try
        {
            // When the schema needs a handle but the message table has no handle_id column, the
            // command builder is told about the missing column. Otherwise it gets an empty array.
            var missingHandles = schema.RequiresHandle && !schema.Columns.Contains("handle_id")
                ? new[] { new MissingColumn("message", "handle_id") }
                : [];
            command = MessagesSql.OpenActivityCommand(connection, schema, missingHandles, token);
        }
        catch (Exception exception) when (SqliteFailure.IsCorruption(exception))
        {
            throw new MessagesCorruptionException();
        }

        await using (command)
        {
            var reader = await MessagesSql.ReadBatchAsync(command, token).ConfigureAwait(false);
            // Batches are read until ReadBatchAsync returns null, and each batch's items are
            // yielded in the order given.
            while (reader is not null)
            {
                foreach (var item in reader)
                {
                    yield return item;
                }

                reader = await MessagesSql.ReadBatchAsync(command, token).ConfigureAwait(false);
            }
        }
    }

    public async Task<MessagePage> GetMessagesAsync(
        long chatRowId,
        MessageCursor? before,
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        using var operation = EnterOperation(cancellationToken);
        cancellationToken = operation.Token;
        var schema = await StartShared(_schema).WaitAsync(cancellationToken).ConfigureAwait(false);
        return await GuardAsync(async () =>
        {
            await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
            var date = await DateExpressionAsync(connection, schema, chatRowId, cancellationToken).ConfigureAwait(false);
            // One extra row is asked for to see whether an older page exists. For example, with
            // limit 50 and 51 rows returned, the 51st is dropped and the cursor of the 50th
            // becomes the older cursor. With 50 or fewer rows, older stays null.
            var rows = await ReadOlderRowsAsync(connection, schema, chatRowId, date, before,
                limit + 1, cancellationToken).ConfigureAwait(false);
            MessageCursor? older = null;
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                older = CursorOf(rows[^1]);
            }

            var messages = await MaterializeMessagesAsync(connection, schema, chatRowId, rows,
                emitReactions: true, cancellationToken).ConfigureAwait(false);
            // This method only moves toward older messages, so the newer cursor is always null.
            return new MessagePage(messages, older, null);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MessagePage> GetNewerMessagesAsync(
        long chatRowId,
        MessageCursor after,
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(after);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        using var operation = EnterOperation(cancellationToken);
        cancellationToken = operation.Token;
        var schema = await StartShared(_schema).WaitAsync(cancellationToken).ConfigureAwait(false);
        return await GuardAsync(async () =>
        {
            await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
            var date = await DateExpressionAsync(connection, schema, chatRowId, cancellationToken).ConfigureAwait(false);
            var rows = await ReadNewerRowsAsync(connection, schema, chatRowId, date, after,
                limit + 1, cancellationToken).ConfigureAwait(false);
            MessageCursor? newer = null;
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                // The cursor is taken before the reversal, while rows[^1] is still the kept row
                // farthest from after.
                newer = CursorOf(rows[^1]);
            }

            // The reversal puts the rows newest first, the same order that GetMessagesAsync
            // returns.
            rows.Reverse();
            var messages = await MaterializeMessagesAsync(connection, schema, chatRowId, rows,
                emitReactions: true, cancellationToken).ConfigureAwait(false);
            return new MessagePage(messages, null, newer);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<MessagePage> GetMessagesAroundAsync(
        long chatRowId,
        long anchorRowId,
        int before,
        int after,
        CancellationToken cancellationToken)
    {
        // A zero is allowed for either side and means no rows are wanted in that direction.
        ArgumentOutOfRangeException.ThrowIfNegative(before);
        ArgumentOutOfRangeException.ThrowIfNegative(after);
        using var operation = EnterOperation(cancellationToken);
        cancellationToken = operation.Token;
        var schema = await StartShared(_schema).WaitAsync(cancellationToken).ConfigureAwait(false);
        return await GuardAsync(async () =>
        {
            await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);

            var date = await DateExpressionAsync(connection, schema, chatRowId, cancellationToken).ConfigureAwait(false);
            var anchor = await ReadAnchorAsync(connection, schema, chatRowId, anchorRowId, date,
                cancellationToken).ConfigureAwait(false);
            // If the anchor is not found in this chat, the latest window is returned instead. For
            // example, with before 10 and after 10, it reads 22 rows, keeps 21, and sets only an
            // older cursor if the 22nd row existed.
            if (anchor is null)
            {
                var rows = await ReadOlderRowsAsync(connection, schema, chatRowId, date, null,
                    before + after + 2, cancellationToken).ConfigureAwait(false);
                MessageCursor? next = null;
                if (rows.Count > before + after + 1)
                {
                    rows.RemoveAt(rows.Count - 1);
                    next = CursorOf(rows[^1]);
                }

                var orphaned = await MaterializeMessagesAsync(connection, schema, chatRowId, rows,
                    emitReactions: true, cancellationToken).ConfigureAwait(false);
                return new MessagePage(orphaned, next, null);
            }

            var anchorCursor = CursorOf(anchor);
            // The anchor's own cursor bounds both reads. The anchor row is placed separately in
            // the page, between the two sides.
            var older = await ReadOlderRowsAsync(connection, schema, chatRowId, date, anchorCursor,
                before + 1, cancellationToken).ConfigureAwait(false);
            var moreOlder = older.Count > before;
            if (moreOlder)
            {
                older.RemoveAt(older.Count - 1);
            }

            var newer = await ReadNewerRowsAsync(connection, schema, chatRowId, date, anchorCursor,
                after + 1, cancellationToken).ConfigureAwait(false);
            var moreNewer = newer.Count > after;
            if (moreNewer)
            {
                newer.RemoveAt(newer.Count - 1);
            }

            // If no rows were kept on a side but more exist, the cursor comes from the anchor. For
            // example, with before 0, one older row is read and then dropped, so older is empty
            // and the older cursor is the anchor's.
            var olderCursor = moreOlder ? CursorOf(older.Count > 0 ? older[^1] : anchor) : null;
            var newerCursor = moreNewer ? CursorOf(newer.Count > 0 ? newer[^1] : anchor) : null;
            newer.Reverse();
            // The page runs from newest to oldest: the newer rows reversed, then the anchor, then
            // the older rows, nearest first.
            List<MessageRow> displayRows = [.. newer, anchor, .. older];
            var messages = await MaterializeMessagesAsync(connection, schema, chatRowId, displayRows,
                emitReactions: true, cancellationToken).ConfigureAwait(false);
            return new MessagePage(messages, olderCursor, newerCursor);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<DeletedMessage>> ListRecentlyDeletedAsync(
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        using var operation = EnterOperation(cancellationToken);
        cancellationToken = operation.Token;
        var schema = await StartShared(_schema).WaitAsync(cancellationToken).ConfigureAwait(false);
        // Without both join columns there is no way to link deleted rows to chats, so an empty
        // list is returned without opening a connection.
        if (!schema.RecoverableColumns.Contains("chat_id")
            || !schema.RecoverableColumns.Contains("message_id"))
        {
            return [];
        }

        return await GuardAsync(async () =>
        {
            await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
            // If delete_date is missing, NULL is used for ordering and for column 1, so the rows
            // fall back to ROWID DESC order.
            var deletedOrder = schema.RecoverableColumns.Contains("delete_date") ? "r.delete_date" : "NULL";
            var rows = new List<(long ChatId, long DeletedDate, MessageRow Row)>();
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = $"""
                    SELECT r.chat_id, {deletedOrder}, {SelectMessageColumns(schema, includeBody: false)}
                    FROM chat_recoverable_message_join r
                    JOIN message m ON m.ROWID = r.message_id
                    LEFT JOIN handle h ON h.ROWID = m.handle_id
                    WHERE {VisiblePredicate(schema)}
                    ORDER BY {deletedOrder} DESC, m.ROWID DESC
                    LIMIT $limit
                    """;
                command.Parameters.AddWithValue("$limit", limit);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Column 0 is the chat id and column 1 is the delete date, so the message
                    // columns start at ordinal 2.
                    rows.Add((IntAt(reader, 0), IntAt(reader, 1), ReadMessageRow(reader, 2)));
                }
            }

            // The query has no chat filter, so rows may come from different chats, and 0 is passed
            // in place of a single chat id.
            var messages = await MaterializeMessagesAsync(connection, schema, 0, rows.Select(item => item.Row).ToList(),
                emitReactions: false, cancellationToken).ConfigureAwait(false);

            var result = new List<DeletedMessage>(rows.Count);
            for (var index = 0; index < rows.Count; index++)
            {
                // Results are matched to rows by index, which relies on MaterializeMessagesAsync
                // returning one message per input row in the same order. A delete date of zero or
                // less gives a null DeletedAt.
                var deletedAt = rows[index].DeletedDate <= 0 ? null
                    : AppleTime(rows[index].DeletedDate);
                result.Add(new DeletedMessage(rows[index].ChatId, messages[index] with { DeletedAt = deletedAt }));
            }

            return result;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards to the four-argument overload with its boolean argument set to true.
    /// </summary>
    public Task<IReadOnlyList<MessageHit>> SearchAsync(
        string term,
        int limit,
        CancellationToken cancellationToken) =>
        SearchAsync(term, limit, true, cancellationToken);

}
