using System.Globalization;
using System.Text;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The reading half of the provider: the schema load, the conversation list, message rows and
/// what they become, the search index and the operation lifetime.
/// </summary>
public sealed partial class MessagesProvider
{
    /// <summary>
    /// Reaction rows have an associated_message_type from 2000 to 3999. An addition is 2000 plus
    /// its kind, and a removal is the addition plus RemovalOffset. For example, 2001 adds kind 1
    /// and 3001 takes back that sender's reaction.
    /// </summary>
    private const int ReactionFirst = 2000;
    private const int ReactionLast = 3999;
    private const int RemovalOffset = 1000;
    /// <summary>
    /// Clip keeps at most this many characters and appends "…" when it cuts.
    /// </summary>
    private const int SnippetLength = 160;

    /// <summary>
    /// Raw message dates count from this instant, in seconds or in nanoseconds (see AppleTime).
    /// </summary>
    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The opened database and the columns of each table it holds; a column the query needs but
    /// the table lacks reads as NULL.
    /// </summary>
    private sealed partial record Schema(
        ReadOnlyConnectionFactory Connections,
        string? Note,
        HashSet<string> MessageColumns,
        HashSet<string> ChatColumns,
        HashSet<string> AttachmentColumns,
        HashSet<string> RecoverableColumns,
        HashSet<string> JoinColumns,
        bool RequiresHandle)
    {
        /// <summary>The message table's columns.</summary>
        public HashSet<string> Columns => MessageColumns;

        /// <summary>Whether chat_message_join keeps each message's date beside it.</summary>
        public bool HasJoinDate => JoinColumns.Contains("message_date");
    }

    /// <summary>A search of one conversation, run against the shared search index.</summary>
    private sealed partial class ConversationSearchContext
    {
        public required MessagesProvider provider;
        public required CancellationToken cancellationToken;
        public required string term;
        public required long chatRowId;
        public required int limit;
    }

    /// <summary>The messages this provider's read of one batch produced, in row order.</summary>
    private sealed class MaterializedMessages(List<Message> items, long exportAfterRowId) : IReadOnlyList<Message>
    {
        /// <summary>Where an export resumes when this batch moved it; 0 while it has not.</summary>
        public long ReversalCursor;

        public List<Message> Items { get; } = items;

        /// <summary>
        /// The row id of the batch's last row, or 0 for an empty batch.
        /// </summary>
        public long ExportAfterRowId { get; } = exportAfterRowId;

        public Message this[int index] => Items[index];

        public int Count => Items.Count;

        public IEnumerator<Message> GetEnumerator() => Items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A column a query needs that the table does not have.</summary>
    private sealed record MissingColumn(string Table, string Column);

    /// <summary>The work of one request, counted so disposal waits for it, with a token that disposal cancels.</summary>
    private sealed class OperationLease : IDisposable
    {
        /// <summary>
        /// Set to null on the first Dispose, so the operation count is lowered exactly once.
        /// </summary>
        private MessagesProvider? _owner;
        private readonly CancellationTokenSource _linked;

        public OperationLease(MessagesProvider owner, CancellationToken cancellationToken)
        {
            _owner = owner;
            // The token trips when either the caller's token or the provider's disposal token is
            // cancelled.
            _linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, owner._disposeCancellation.Token);
        }

        public CancellationToken Token => _linked.Token;

        public void Dispose()
        {
            // Exchange makes a second or concurrent Dispose do nothing. Without it, ExitOperation
            // could run twice and release disposal while work is still running.
            if (Interlocked.Exchange(ref _owner, null) is { } owner)
            {
                _linked.Dispose();
                owner.ExitOperation();
            }
        }
    }

    /// <summary>
    /// A null term or a limit below 1 throws. A blank term returns empty before an operation is
    /// entered, so that case does not throw even after disposal.
    /// </summary>
    public async Task<IReadOnlyList<MessageHit>> SearchAsync(
        string term,
        int limit,
        bool waitForCompletion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(term);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        if (string.IsNullOrWhiteSpace(term))
        {
            return [];
        }

        using var operation = EnterOperation(cancellationToken);
        cancellationToken = operation.Token;
        // Search waits for the whole index to be built. The index is started here if no one has
        // started it yet.
        var index = await StartShared(_searchIndex).WaitAsync(cancellationToken).ConfigureAwait(false);
        var schema = await StartShared(_schema).WaitAsync(cancellationToken).ConfigureAwait(false);
        var conversations = await StartShared(_conversations).WaitAsync(cancellationToken).ConfigureAwait(false);
        var names = conversations.ToDictionary(conversation => conversation.ChatRowId, conversation => conversation.DisplayName);

        List<(long Chat, long Message)> postings;
        // Read-only and unpooled, so no pooled handle keeps the index file open after this block.
        // That lets disposal delete the file.
        var builder = new SqliteConnectionStringBuilder { DataSource = index.DatabasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        await using (var search = new SqliteConnection(builder.ToString()))
        {
            await search.OpenAsync(cancellationToken).ConfigureAwait(false);
            postings = await ReadSearchAsync(search, term, limit, cancellationToken).ConfigureAwait(false);
        }

        // Nothing matched, so the Messages database is never opened.
        if (postings.Count == 0)
        {
            return [];
        }

        return await GuardAsync(async () =>
        {
            await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
            // ReadRowsByIdAsync returns rows in no particular order, so they are matched back to
            // postings by id.
            var rows = await ReadRowsByIdAsync(connection, schema, postings.Select(posting => posting.Message).ToArray(), cancellationToken).ConfigureAwait(false);
            var byId = rows.ToDictionary(row => row.RowId);
            // Postings whose message row is no longer there are dropped. ordered, messages and
            // hits must stay aligned by position, one message per row.
            var ordered = postings.Where(posting => byId.ContainsKey(posting.Message)).ToList();
            // Chat 0 is passed because the hits span chats. With emitReactions false, no reactions
            // are read.
            var messages = await MaterializeMessagesAsync(connection, schema, 0, ordered.Select(posting => byId[posting.Message]).ToList(),
                emitReactions: false, cancellationToken).ConfigureAwait(false);
            var hits = new List<MessageHit>(ordered.Count);
            for (var position = 0; position < ordered.Count; position++)
            {
                // A chat missing from the conversation list gets an empty name rather than failing
                // the search.
                hits.Add(new MessageHit(ordered[position].Chat, names.GetValueOrDefault(ordered[position].Chat) ?? string.Empty, messages[position]));
            }

            return (IReadOnlyList<MessageHit>)hits;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The matches in one conversation, oldest first, from the search index.</summary>
    public async Task<IReadOnlyList<MessageMatch>> FindInConversationAsync(
        long chatRowId, string term, int limit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(term);
        // Unlike SearchAsync, a limit below 1 yields an empty result instead of throwing.
        if (string.IsNullOrWhiteSpace(term) || limit < 1)
        {
            return [];
        }

        // The lease is held until the awaited search completes, because the await sits inside the
        // using scope.
        using var operation = EnterOperation(cancellationToken);
        return await new ConversationSearchContext
        {
            provider = this,
            cancellationToken = operation.Token,
            term = term,
            chatRowId = chatRowId,
            limit = limit,
        }.SearchMessagesAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        Task disposing;
        // _stopping is set under the same lock that EnterOperation checks, so no operation can
        // start once disposal begins.
        lock (_operationGate)
        {
            // Only the first call starts disposal. Later and concurrent calls await the same task.
            if (_disposeTask is null)
            {
                _stopping = true;
                _disposeTask = DisposeCoreAsync();
            }

            disposing = _disposeTask;
        }

        await disposing.ConfigureAwait(false);
    }

    private async Task DisposeCoreAsync()
    {
        // Cancelling first trips every lease's linked token, so running operations end sooner and
        // the wait below is short.
        await _disposeCancellation.CancelAsync().ConfigureAwait(false);
        Task drained;
        lock (_operationGate)
        {
            // This check and ExitOperation both hold the lock. Either the count is already zero
            // here, or the last exit will find the source created below.
            if (_activeOperations == 0)
            {
                drained = Task.CompletedTask;
            }
            else
            {
                // Continuations run asynchronously, so the rest of disposal does not run inline
                // inside the exiting operation's Dispose.
                _operationsDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                drained = _operationsDrained.Task;
            }
        }

        await drained.ConfigureAwait(false);
        // Checked so that disposal never starts an index build just to delete it.
        if (_searchIndex.IsValueCreated)
        {
            try
            {
                // Awaiting the build first means the file is no longer being written when it is
                // deleted.
                var index = await _searchIndex.Value.ConfigureAwait(false);
                File.Delete(index.DatabasePath);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException or BackupException or SqliteException)
            {
                // A search index that never finished, or can't be removed now, goes with the scratch folder.
            }
        }

        // Every lease has exited by now, so no linked source still depends on this token.
        _disposeCancellation.Dispose();
    }

    private OperationLease EnterOperation(CancellationToken cancellationToken)
    {
        lock (_operationGate)
        {
            // Throws as soon as disposal has begun, even before it finishes.
            ObjectDisposedException.ThrowIf(_stopping, this);
            _activeOperations++;
        }

        // The count is raised before the linked source is created, so disposal cannot dispose
        // _disposeCancellation while this lease reads its token.
        return new OperationLease(this, cancellationToken);
    }

    private void ExitOperation()
    {
        TaskCompletionSource? drained = null;
        lock (_operationGate)
        {
            // Outside disposal the count reaches zero routinely, and nothing waits for that.
            if (--_activeOperations == 0 && _stopping)
            {
                drained = _operationsDrained;
            }
        }

        // Completed outside the lock, so no continuation runs while the lock is held.
        drained?.TrySetResult();
    }

    /// <summary>The shared task; the first caller starts it.</summary>
    private Task<T> StartShared<T>(Lazy<Task<T>> shared) => shared.Value;

    /// <summary>Turns a database failure into the backup error the pages show.</summary>
    private static async Task<T> GuardAsync<T>(Func<Task<T>> query, CancellationToken cancellationToken)
    {
        try
        {
            // A SQLite failure raised after cancellation was requested passes through unchanged,
            // so a cancelled read is not reported as a damaged database.
            return await query().ConfigureAwait(false);
        }
        catch (SqliteException exception) when (!cancellationToken.IsCancellationRequested)
        {
            if (SqliteFailure.IsCorruption(exception))
            {
                throw new MessagesCorruptionException(exception);
            }

            throw SqliteFailure.ToBackupException(exception, "Messages database");
        }
    }

    private async Task<Schema> LoadSchemaAsync()
    {
        var handle = await SimpleCategoryDatabase.OpenAsync(_databases, KnownDatabases.Messages).ConfigureAwait(false);
        return await SimpleCategoryDatabase.GuardAsync("Messages database", async () =>
        {
            await using var connection = await handle.Connections.OpenAsync().ConfigureAwait(false);
            var message = await ReadTableColumnsAsync(connection, "message").ConfigureAwait(false);
            var join = await ReadTableColumnsAsync(connection, "chat_message_join").ConfigureAwait(false);
            // An empty column set means the table is not there. Without messages or their chat
            // links there is nothing to read.
            if (message.Count == 0 || join.Count == 0)
            {
                throw new BackupException(BackupErrorCode.DatabaseCorrupt, "The Messages database in this backup has no messages table, so Valdetec can't read it.");
            }

            return new Schema(
                handle.Connections,
                handle.Note,
                message,
                await ReadTableColumnsAsync(connection, "chat").ConfigureAwait(false),
                await ReadTableColumnsAsync(connection, "attachment").ConfigureAwait(false),
                await ReadTableColumnsAsync(connection, "chat_recoverable_message_join").ConfigureAwait(false),
                join,
                (await ReadTableColumnsAsync(connection, "handle").ConfigureAwait(false)).Contains("id"));
        }).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<Conversation>> LoadConversationsAsync()
    {
        var schema = await StartShared(_schema).ConfigureAwait(false);
        // The conversation list is shared by every caller, so it loads without a token. One caller
        // cancelling must not fail it for the others.
        return await GuardAsync(
            () => new ConversationLoadContext { schema = schema, cancellationToken = CancellationToken.None, Owner = this }.GetConversationsAsync(),
            CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>The handles in each chat, in the order they joined.</summary>
    private static async Task<Dictionary<long, List<string>>> ReadParticipantsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var participants = new Dictionary<long, List<string>>();
        // Without chat_handle_join every chat has no participants, and its name falls back to
        // display_name or the chat identifier.
        if ((await ReadTableColumnsAsync(connection, "chat_handle_join").ConfigureAwait(false)).Count == 0)
        {
            return participants;
        }

        await using var command = connection.CreateCommand();
        // Within a chat, participants follow handle ROWID order.
        command.CommandText = "SELECT j.chat_id, h.id FROM chat_handle_join j JOIN handle h ON h.ROWID = j.handle_id WHERE h.id IS NOT NULL ORDER BY j.chat_id, h.ROWID";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var chat = IntAt(reader, 0);
            if (!participants.TryGetValue(chat, out var list))
            {
                participants[chat] = list = [];
            }

            // The id is converted in case it is stored as a number. The null-forgiving operator
            // holds because the query excludes NULL ids.
            var id = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)!;
            // Ids that differ only in case are kept once, under the first spelling read.
            if (!list.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(id);
            }
        }

        return participants;
    }

    /// <summary>
    /// Every chat with at least one visible message, newest first, and the group photo guid of
    /// each chat whose properties name one.
    /// </summary>
    private static async Task<(List<Conversation> Conversations, Dictionary<long, string> GroupPhotos)> ReadConversationsAsync(
        SqliteConnection connection, Schema schema, Dictionary<long, List<string>> participants, CancellationToken cancellationToken)
    {
        var date = Column(schema.MessageColumns, "date", "m");
        // Only received messages count as unread. Without an is_read column every chat shows 0.
        var unread = schema.MessageColumns.Contains("is_read") ? "SUM(CASE WHEN m.is_from_me = 0 AND m.is_read = 0 THEN 1 ELSE 0 END)" : "0";
        var heads = new ConversationHeads { heads = new Dictionary<long, ConversationHead>() };
        await using (var command = connection.CreateCommand())
        {
            // SQLite takes the bare m.ROWID from the row that holds the MAX, the query's only aggregate of its kind.
            command.CommandText = $"""
                SELECT j.chat_id, COUNT(*), m.ROWID, MAX(IFNULL({date}, 0)), {unread}
                FROM chat_message_join j JOIN message m ON m.ROWID = j.message_id
                WHERE {VisiblePredicate(schema)}
                GROUP BY j.chat_id
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                heads.heads[IntAt(reader, 0)] = new ConversationHead(
                    IntAt(reader, 1), IntAt(reader, 2), reader.IsDBNull(3) ? null : IntAt(reader, 3), IntAt(reader, 4), null);
            }
        }

        await using (var command = connection.CreateCommand())
        {
            // NULLIF turns missing and zero dates into NULL, so MIN finds the earliest real date.
            // A chat whose messages are all undated keeps no FirstDate.
            command.CommandText = $"""
                SELECT j.chat_id, MIN(NULLIF(IFNULL({date}, 0), 0))
                FROM chat_message_join j JOIN message m ON m.ROWID = j.message_id
                WHERE {VisiblePredicate(schema)}
                GROUP BY j.chat_id
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!reader.IsDBNull(1) && heads.heads.TryGetValue(IntAt(reader, 0), out var head))
                {
                    heads.heads[IntAt(reader, 0)] = head with { FirstDate = IntAt(reader, 1) };
                }
            }
        }

        // Previews are read only for each chat's latest message.
        var previews = await ReadPreviewsAsync(connection, schema, heads.heads.Values.Select(head => head.MessageId).ToArray(), cancellationToken).ConfigureAwait(false);
        var conversations = new List<Conversation>();
        var photos = new Dictionary<long, string>();
        await using (var command = connection.CreateCommand())
        {
            var chat = schema.ChatColumns;
            // A null alias gives bare column names, since this query reads chat alone.
            command.CommandText = $"SELECT ROWID, {Column(chat, "chat_identifier", null)}, {Column(chat, "service_name", null)}, {Column(chat, "display_name", null)}, {Column(chat, "style", null)}, {Column(chat, "is_archived", null)}, {Column(chat, "is_filtered", null)}, {Column(chat, "properties", null)} FROM chat";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var id = IntAt(reader, 0);
                var count = heads.GetMessageCount(id);
                // Chats with no visible message are left out of the list.
                if (count == 0)
                {
                    continue;
                }

                var members = participants.GetValueOrDefault(id) ?? [];
                var identifier = reader.GetValue(1) as string;
                var name = reader.GetValue(3) as string;
                var isGroup = IntAt(reader, 4) == 43 || members.Count > 1;
                // The name is chosen in this order: the trimmed display_name, then the
                // participants joined by ", ", then the chat identifier, then "".
                var display = !string.IsNullOrWhiteSpace(name) ? name.Trim()
                    : members.Count > 0 ? string.Join(", ", members)
                    : identifier ?? string.Empty;
                // With no preview, last is (0, null). AppleTime then turns 0 into a null time, so
                // the chat sorts last.
                var last = heads.GetLastMessageId(id) is { } lastId ? previews.GetValueOrDefault(lastId) : default;
                conversations.Add(new Conversation(
                    id, display, reader.GetValue(2) as string ?? string.Empty, members, isGroup, count,
                    AppleTime((long?)last.RawDate), last.Preview, IntAt(reader, 5) != 0, !string.IsNullOrWhiteSpace(name),
                    heads.GetUnreadCount(id), null, IntAt(reader, 6) != 0,
                    heads.GetFirstDate(id) is { } first ? AppleTime(first) : null));
                if (MessagePayloads.GroupPhotoGuid(reader.GetValue(7) as byte[]) is { } photo)
                {
                    photos[id] = photo;
                }
            }
        }

        // Newest first. Nullable.Compare ranks null lowest, so chats with no time go to the end.
        conversations.Sort((left, right) => Nullable.Compare(right.LastMessageTime, left.LastMessageTime));
        return (conversations, photos);
    }

    /// <summary>Each listed message's date and a line of its text for the conversation list.</summary>
    private static async Task<Dictionary<long, (long RawDate, string? Preview)>> ReadPreviewsAsync(
        SqliteConnection connection, Schema schema, long[] ids, CancellationToken cancellationToken)
    {
        var previews = new Dictionary<long, (long, string?)>();
        // Chunking keeps each statement at no more than MaximumParameters bound values.
        foreach (var chunk in ids.Chunk(MaximumParameters))
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"SELECT m.ROWID, IFNULL({Column(schema.MessageColumns, "date", "m")}, 0), {Column(schema.MessageColumns, "text", "m")}, {Column(schema.MessageColumns, "attributedBody", "m")}, {Column(schema.MessageColumns, "cache_has_attachments", "m")} FROM message m WHERE m.ROWID IN ({Parameters(command, chunk)})";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The text column wins. The attributed body is the fallback when the text column
                // holds only placeholders or whitespace.
                var text = VisibleText(reader.GetValue(2) as string) ?? VisibleText(AttributedBody.Text(reader.GetValue(3) as byte[]));
                // With no text but attachments, the preview reads "Attachment". With neither, it
                // is null.
                var preview = text is not null ? Clip(text) : IntAt(reader, 4) != 0 ? "Attachment" : null;
                previews[IntAt(reader, 0)] = (IntAt(reader, 1), preview);
            }
        }

        return previews;
    }

    /// <summary>Attachment records by their guid, for group photos.</summary>
    private static async Task<Dictionary<string, RawAttachment>> ReadAttachmentsByGuidAsync(
        SqliteConnection connection, Schema schema, string[] guids, CancellationToken cancellationToken)
    {
        var found = new Dictionary<string, RawAttachment>(StringComparer.Ordinal);
        foreach (var chunk in guids.Chunk(MaximumParameters))
        {
            await using var command = connection.CreateCommand();
            // The leading 0 fills the message id at ordinal 0, where ReadAttachment expects it;
            // these rows are not joined to a message.
            command.CommandText = $"SELECT 0, {AttachmentColumns(schema)} FROM attachment a WHERE a.guid IN ({Parameters(command, chunk)})";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var raw = ReadAttachment(reader);
                if (raw.Guid is { } guid)
                {
                    // If two rows share a guid, the last one read wins.
                    found[guid] = raw;
                }
            }
        }

        return found;
    }

    /// <summary>Each message's attachment records, in the order they were attached.</summary>
    private static async Task<Dictionary<long, List<RawAttachment>>> ReadRawAttachmentsAsync(
        SqliteConnection connection, Schema schema, long[] messageIds, CancellationToken cancellationToken)
    {
        var found = new Dictionary<long, List<RawAttachment>>();
        // Without the attachment table or its join table, every message simply has no attachments
        // instead of failing the query.
        if (schema.AttachmentColumns.Count == 0 || (await ReadTableColumnsAsync(connection, "message_attachment_join").ConfigureAwait(false)).Count == 0)
        {
            return found;
        }

        foreach (var chunk in messageIds.Chunk(MaximumParameters))
        {
            await using var command = connection.CreateCommand();
            // Within a message, attachments follow attachment ROWID order.
            command.CommandText = $"SELECT j.message_id, {AttachmentColumns(schema)} FROM message_attachment_join j JOIN attachment a ON a.ROWID = j.attachment_id WHERE j.message_id IN ({Parameters(command, chunk)}) ORDER BY j.message_id, a.ROWID";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var raw = ReadAttachment(reader);
                if (!found.TryGetValue(raw.MessageId, out var list))
                {
                    found[raw.MessageId] = list = [];
                }

                list.Add(raw);
            }
        }

        return found;
    }

    private static string AttachmentColumns(Schema schema)
    {
        var columns = schema.AttachmentColumns;
        // This order must match ReadAttachment's ordinals 1 to 10. A missing ck_sync_state reads
        // as 0.
        return string.Join(", ",
            "a.ROWID", Column(columns, "filename", "a"), Column(columns, "transfer_name", "a"), Column(columns, "mime_type", "a"),
            Column(columns, "total_bytes", "a"), Column(columns, "is_sticker", "a"), Column(columns, "uti", "a"), Column(columns, "guid", "a"),
            Column(columns, "hide_attachment", "a"), columns.Contains("ck_sync_state") ? "a.ck_sync_state" : "0");
    }

    /// <summary>
    /// Only a sync state of exactly 1 sets the last flag.
    /// </summary>
    private static RawAttachment ReadAttachment(SqliteDataReader reader) => new(
        IntAt(reader, 0), IntAt(reader, 1), reader.GetValue(2) as string, reader.GetValue(3) as string, reader.GetValue(4) as string,
        IntAt(reader, 5), IntAt(reader, 6) != 0, reader.GetValue(7) as string, reader.GetValue(8) as string, IntAt(reader, 9) != 0,
        IntAt(reader, 10) == 1);

    /// <summary>
    /// Where an attachment's file is in the backup: its stored path "~/Library/SMS/Attachments/…"
    /// is MediaDomain's "Library/SMS/Attachments/…".
    /// </summary>
    private async Task<MessageAttachment> ToAttachmentAsync(RawAttachment raw, bool isAudioMessage, CancellationToken cancellationToken)
    {
        // Backslashes are normalized before the prefixes are compared. For example,
        // "/private/var/mobile/Library/SMS/Attachments/ab/x.jpg" becomes
        // "Library/SMS/Attachments/ab/x.jpg".
        var stored = (raw.Filename ?? string.Empty).Replace('\\', '/');
        var relative = stored.StartsWith("~/", StringComparison.Ordinal) ? stored[2..]
            : stored.StartsWith("/var/mobile/", StringComparison.Ordinal) ? stored["/var/mobile/".Length..]
            : stored.StartsWith("/private/var/mobile/", StringComparison.Ordinal) ? stored["/private/var/mobile/".Length..]
            : stored.TrimStart('/');
        const string domain = "MediaDomain";
        // An empty path is never looked up, so the attachment is reported as missing from the
        // backup.
        var entry = relative.Length == 0 ? null : await _catalog.FindAsync(domain, relative, cancellationToken).ConfigureAwait(false);
        // The transfer name wins. Otherwise the name is the path's file name, which is "" when
        // there is no path.
        var name = raw.TransferName is { Length: > 0 } transfer ? transfer : Path.GetFileName(relative);
        return new MessageAttachment(
            raw.RowId,
            name,
            raw.Mime ?? "application/octet-stream",
            raw.Bytes > 0 ? raw.Bytes : entry?.Size ?? 0,
            entry is { Kind: Valdetec.Core.Catalog.NodeKind.File } ? AttachmentState.Available : AttachmentState.MissingFromBackup,
            domain,
            relative,
            raw.IsSticker,
            isAudioMessage,
            raw.Uti,
            raw.Guid,
            raw.SyncedToICloud && entry is null);
    }

    /// <summary>The attachment a rich link names as its preview image, by its place among the message's attachments.</summary>
    private static RawAttachment? PreviewAttachment(List<RawAttachment> attachments, int? previewIndex) =>
        previewIndex is { } index && index >= 0 && index < attachments.Count ? attachments[index] : null;

    /// <summary>The app balloon a message carries, and which of its attachments a link preview shows.</summary>
    private static MessageAppContent? DecodeApp(MessageRow row, byte[]? payload, out int? previewIndex)
    {
        // Cleared first so the out value is set on the early return as well.
        previewIndex = null;
        if (string.IsNullOrWhiteSpace(row.BalloonBundleId))
        {
            return null;
        }

        var (content, richLinkIndex) = MessagePayloads.DecodeApp(row.BalloonBundleId, payload);
        previewIndex = richLinkIndex;
        return content;
    }

    /// <summary>The payloads too large to come with their row, read one at a time for the rows that carry one.</summary>
    private static async Task<Dictionary<long, byte[]?>> ReadPayloadsAsync(SqliteConnection connection, Schema schema, List<MessageRow> rows, CancellationToken cancellationToken)
    {
        var payloads = new Dictionary<long, byte[]?>();
        // Only app-balloon rows whose payload was too large to come inline, and at most 16 × 1024
        // × 1024 = 16,777,216 bytes, are fetched. Larger payloads are never read.
        var wanted = rows.Where(row => row.Payload is null && row.PayloadLength is > 0 and <= 16L * 1024 * 1024 && !string.IsNullOrEmpty(row.BalloonBundleId))
            .Select(row => row.RowId).ToArray();
        if (wanted.Length == 0 || !schema.MessageColumns.Contains("payload_data"))
        {
            return payloads;
        }

        foreach (var chunk in wanted.Chunk(MaximumParameters))
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"SELECT ROWID, payload_data FROM message WHERE ROWID IN ({Parameters(command, chunk)})";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A payload that no longer reads as a blob is stored as null.
                payloads[IntAt(reader, 0)] = reader.GetValue(1) as byte[];
            }
        }

        return payloads;
    }

    /// <summary>
    /// The reactions on the given messages: each sender's last word on each message counts, a
    /// removal taking back what that sender added.
    /// </summary>
    private async Task<Dictionary<string, List<TapbackSummary>>> ReadTapbacksAsync(
        SqliteConnection connection, Schema schema, long chatRowId, List<MessageRow> rows, CancellationToken cancellationToken)
    {
        var targets = rows.Where(row => row.Guid is { Length: > 0 }).Select(row => row.Guid).ToHashSet(StringComparer.Ordinal);
        var summaries = new Dictionary<string, List<TapbackSummary>>(StringComparer.Ordinal);
        // A chat id of 0 or less, as search passes, reads no reactions.
        if (targets.Count == 0 || chatRowId <= 0 || !schema.MessageColumns.Contains("associated_message_type"))
        {
            return summaries;
        }

        var reactions = new List<ReactionRow>();
        await using (var command = connection.CreateCommand())
        {
            var sender = schema.RequiresHandle ? "h.id" : "NULL";
            var handleJoin = schema.RequiresHandle ? "LEFT JOIN handle h ON h.ROWID = m.handle_id" : string.Empty;
            command.CommandText = $"""
                SELECT m.associated_message_guid, m.associated_message_type, {Column(schema.MessageColumns, "associated_message_emoji", "m")}, m.is_from_me, {sender}, m.ROWID
                FROM chat_message_join j JOIN message m ON m.ROWID = j.message_id {handleJoin}
                WHERE j.chat_id = $chat AND m.associated_message_type BETWEEN $first AND $last
                ORDER BY m.ROWID
                """;
            command.Parameters.AddWithValue("$chat", chatRowId);
            command.Parameters.AddWithValue("$first", ReactionFirst);
            command.Parameters.AddWithValue("$last", ReactionLast);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The associated guid in neither form below is taken whole as the target.
                var associated = reader.GetValue(0) as string ?? string.Empty;
                // "p:0/GUID" names part 0 of a message, "bp:GUID" the whole of it.
                var slash = associated.IndexOf('/');
                var target = slash >= 0 ? associated[(slash + 1)..] : associated.StartsWith("bp:", StringComparison.Ordinal) ? associated[3..] : associated;
                var part = slash >= 0 ? associated[..slash] : string.Empty;
                if (targets.Contains(target))
                {
                    // Reactions to messages outside this batch are ignored.
                    reactions.Add(new ReactionRow(target, part, IntAt(reader, 1), reader.GetValue(2) as string, IntAt(reader, 3) != 0, reader.GetValue(4) as string, IntAt(reader, 5)));
                }
            }
        }

        // Rows arrive in ROWID order and GroupBy keeps that order, so each sender's later reaction
        // overrides an earlier one.
        foreach (var byTarget in reactions.GroupBy(reaction => reaction.Target))
        {
            var slots = new Dictionary<string, ReactionSlot>(StringComparer.Ordinal);
            foreach (var reaction in byTarget)
            {
                // All of my reactions share the "" slot. Reactions whose sender is unknown share
                // the "?" slot.
                var who = reaction.FromMe ? string.Empty : reaction.Sender ?? "?";
                var kind = (int)reaction.Type;
                // A removal clears whatever that sender last added, whatever kind the removal
                // names. A later addition can fill the slot again.
                if (kind >= ReactionFirst + RemovalOffset)
                {
                    slots.Remove(who);
                }
                else
                {
                    // The kind is the offset into the range. For example, 2003 gives kind 3.
                    slots[who] = new ReactionSlot(kind - ReactionFirst, reaction.Emoji, reaction.FromMe, reaction.RowId);
                }
            }

            // Reactions are grouped by kind and emoji, ordered by their earliest surviving row.
            // Senders exclude me, and my part shows as the last flag.
            var list = slots.GroupBy(slot => (slot.Value.Kind, slot.Value.Emoji))
                .OrderBy(group => group.Min(slot => slot.Value.RowId))
                .Select(group => new TapbackSummary(
                    TapbackKindOf(group.Key.Kind),
                    group.Key.Emoji,
                    group.Where(slot => !slot.Value.FromMe).Select(slot => slot.Key).ToArray(),
                    null,
                    group.Any(slot => slot.Value.FromMe)))
                .ToList();
            // A message whose reactions were all removed gets no entry.
            if (list.Count > 0)
            {
                summaries[byTarget.Key] = list;
            }
        }

        return summaries;
    }

    /// <summary>
    /// Any kind above 6 maps to Sticker.
    /// </summary>
    private static TapbackKind TapbackKindOf(int kind) => kind switch
    {
        0 => TapbackKind.Loved,
        1 => TapbackKind.Liked,
        2 => TapbackKind.Disliked,
        3 => TapbackKind.Laughed,
        4 => TapbackKind.Emphasized,
        5 => TapbackKind.Questioned,
        6 => TapbackKind.Emoji,
        _ => TapbackKind.Sticker,
    };

    /// <summary>The messages that threaded replies answer, by guid.</summary>
    private static async Task<Dictionary<string, MessageReplyReference>> ReadRepliesAsync(
        SqliteConnection connection, Schema schema, List<MessageRow> rows, CancellationToken cancellationToken)
    {
        var replies = new Dictionary<string, MessageReplyReference>(StringComparer.Ordinal);
        // Each originator guid is looked up once, however many replies point to it.
        var wanted = rows.Select(row => row.ThreadOriginatorGuid).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        if (wanted.Length == 0)
        {
            return replies;
        }

        foreach (var chunk in wanted.Chunk(MaximumParameters))
        {
            await using var command = connection.CreateCommand();
            var sender = schema.RequiresHandle ? "h.id" : "NULL";
            var handleJoin = schema.RequiresHandle ? "LEFT JOIN handle h ON h.ROWID = m.handle_id" : string.Empty;
            command.CommandText = $"SELECT m.guid, m.ROWID, m.is_from_me, {sender}, {Column(schema.MessageColumns, "text", "m")}, {Column(schema.MessageColumns, "attributedBody", "m")} FROM message m {handleJoin} WHERE m.guid IN ({Parameters(command, chunk)})";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The cast holds because a row only matches IN through a non-null guid.
                var guid = (string)reader.GetValue(0);
                var text = VisibleText(reader.GetValue(4) as string) ?? VisibleText(AttributedBody.Text(reader.GetValue(5) as byte[]));
                // A replied-to message without text gets an empty snippet rather than null.
                replies[guid] = new MessageReplyReference(guid, IntAt(reader, 1), IntAt(reader, 2) != 0, reader.GetValue(3) as string ?? string.Empty, Clip(text ?? string.Empty));
            }
        }

        return replies;
    }

    /// <summary>One row as the pages show it: its text from the text column or the attributed body, its event, edits and effect.</summary>
    private static Message ToMessage(MessageRow row, List<MessageAttachment> attachments, List<TapbackSummary> tapbacks,
        MessageAppContent? app, MessageReplyReference? replyTo)
    {
        // origin stays TextColumn when neither the text column nor the body yields text and
        // nothing was oversized.
        string? text = VisibleText(row.Text);
        var origin = TextOrigin.TextColumn;
        if (text is null && row.Body is { Length: > 0 })
        {
            text = VisibleText(AttributedBody.Text(row.Body));
            // A body that decodes to nothing visible is marked Undecodable, not treated as having
            // no text.
            origin = text is null ? TextOrigin.Undecodable : TextOrigin.AttributedBody;
        }
        else if (text is null && row.HadOversizeBody)
        {
            origin = TextOrigin.Undecodable;
        }

        var summary = MessagePayloads.DecodeSummary(row.SummaryInfo);
        var messageEvent = EventOf(row);
        return new Message(
            row.RowId,
            row.Guid,
            row.RawDate,
            row.HasNullDate ? null : AppleTime(row.RawDate),
            row.RawDateDelivered > 0 ? AppleTime(row.RawDateDelivered) : null,
            row.RawDateRead > 0 ? AppleTime(row.RawDateRead) : null,
            row.IsFromMe,
            row.SenderId,
            text,
            origin,
            row.Service,
            row.DateEdited > 0 || summary?.HasEditHistory == true,
            row.DateRetracted > 0,
            messageEvent is not null,
            attachments,
            tapbacks,
            messageEvent,
            app,
            replyTo,
            summary is { HasEditHistory: true, EarlierVersions.Count: > 0 } ? summary.EarlierVersions : null,
            MessagePayloads.EffectName(row.ExpressiveSendStyleId));
    }

    /// <summary>A group or sharing event row: item_type 1 adds or removes someone, 2 renames, 3 changes the photo or leaves, 4 shares a location.</summary>
    private static MessageEvent? EventOf(MessageRow row)
    {
        // This mapping matches the summary above. Item types 5 and 6 are events too, and any other
        // type is not an event.
        MessageEventKind? kind = row.ItemType switch
        {
            1 => row.GroupActionType == 1 ? MessageEventKind.ParticipantRemoved : MessageEventKind.ParticipantAdded,
            2 => MessageEventKind.Renamed,
            3 => row.GroupActionType switch
            {
                1 => MessageEventKind.GroupPhotoChanged,
                2 => MessageEventKind.GroupPhotoRemoved,
                _ => MessageEventKind.ParticipantLeft,
            },
            4 => row.ShareStatus == 0 ? MessageEventKind.LocationSharingStarted : MessageEventKind.LocationSharingStopped,
            5 => MessageEventKind.AudioMessageKept,
            6 => MessageEventKind.FaceTimeOrSharePlay,
            _ => null,
        };
        return kind is { } known ? new MessageEvent(known, row.SenderId, row.IsFromMe, row.OtherHandleId, row.GroupTitle) : null;
    }

    /// <summary>
    /// The rows a conversation shows: not a reaction, which is shown on the message it reacts to.
    /// </summary>
    private static string VisiblePredicate(Schema schema) => schema.MessageColumns.Contains("associated_message_type")
        ? $"(m.associated_message_type IS NULL OR m.associated_message_type NOT BETWEEN {ReactionFirst} AND {ReactionLast})"
        : "1";

    /// <summary>
    /// Adds the search term and returns the table and condition that match it: the index keeps each
    /// message's text folded to lower case, matched anywhere within it.
    /// </summary>
    private static (string Table, string Where) AddMatchCondition(SqliteCommand command, string term)
    {
        // The term gets the same Fold as the indexed bodies, so both sides are compared in one
        // form.
        command.Parameters.AddWithValue("$term", Valdetec.Core.Manifest.LikePattern.Contains(Fold(term)));
        return ("search", "body LIKE $term" + Valdetec.Core.Manifest.LikePattern.EscapeClause);
    }

    /// <summary>
    /// NFKC followed by lower-casing. For example, full-width "ＡＢ" becomes "ab".
    /// </summary>
    private static string Fold(string text) => text.Normalize(NormalizationForm.FormKC).ToLowerInvariant();

    /// <summary>
    /// Builds this session's search index beside the copied database: every visible message's
    /// text, folded, with its chat and date.
    /// </summary>
    private async Task<SearchIndex> BuildSearchIndexAsync(CancellationToken cancellationToken)
    {
        var schema = await StartShared(_schema).ConfigureAwait(false);
        // The index has a fixed name in the database copy's folder. It is deleted first, so a file
        // left from before is never reused.
        var path = Path.Combine(Path.GetDirectoryName(schema.Connections.DatabasePath)!, "messages-search.db");
        File.Delete(path);
        // Unpooled, so no handle stays open once the build is done and disposal can delete the
        // file.
        var writer = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
        try
        {
            await using (var index = new SqliteConnection(writer.ToString()))
            await using (var source = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false))
            {
                await index.OpenAsync(cancellationToken).ConfigureAwait(false);
                await using (var create = index.CreateCommand())
                {
                    // The file is rebuilt from scratch on each build, so no journal is kept. The
                    // (chat_id, raw_date) index serves searches within one chat.
                    create.CommandText = "PRAGMA journal_mode=OFF; CREATE TABLE search (message_id INTEGER NOT NULL, chat_id INTEGER NOT NULL, raw_date INTEGER, body TEXT NOT NULL); CREATE INDEX search_chat ON search (chat_id, raw_date);";
                    await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                await using var read = source.CreateCommand();
                read.CommandText = $"""
                    SELECT m.ROWID, j.chat_id, IFNULL({Column(schema.MessageColumns, "date", "m")}, 0), {Column(schema.MessageColumns, "text", "m")}, {Column(schema.MessageColumns, "attributedBody", "m")}
                    FROM chat_message_join j JOIN message m ON m.ROWID = j.message_id
                    WHERE {VisiblePredicate(schema)}
                    """;
                await using var reader = await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                var batch = new List<SearchDocument>(1000);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var text = VisibleText(reader.GetValue(3) as string) ?? VisibleText(AttributedBody.Text(reader.GetValue(4) as byte[]));
                    if (text is null)
                    {
                        continue;
                    }

                    batch.Add(new SearchDocument(Fold(text), IntAt(reader, 0), IntAt(reader, 1), IntAt(reader, 2)));
                    // WriteDocumentsAsync clears the batch, so this test fires again after every
                    // further 1000 rows.
                    if (batch.Count == 1000)
                    {
                        await WriteDocumentsAsync(index, batch, cancellationToken).ConfigureAwait(false);
                    }
                }

                // Writes the remainder. An empty batch writes nothing.
                await WriteDocumentsAsync(index, batch, cancellationToken).ConfigureAwait(false);
            }

            var built = new SearchIndex(path);
            // The flag is set before the ready task completes, so anyone woken by _searchReady
            // sees 1.
            Volatile.Write(ref _searchComplete, 1);
            _searchReady.TrySetResult(built);
            return built;
        }
        catch (Exception exception)
        {
            // Waiters on _searchReady fail too instead of waiting forever. The rethrow also faults
            // the shared task.
            _searchReady.TrySetException(exception);
            throw;
        }
    }

    private async Task WriteDocumentsAsync(SqliteConnection index, List<SearchDocument> batch, CancellationToken cancellationToken)
    {
        if (batch.Count == 0)
        {
            return;
        }

        // One transaction per batch, with one prepared insert whose parameter values are reset for
        // each row.
        await using var transaction = (SqliteTransaction)await index.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using var insert = index.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO search (message_id, chat_id, raw_date, body) VALUES ($message, $chat, $date, $body)";
        var message = insert.Parameters.Add("$message", SqliteType.Integer);
        var chat = insert.Parameters.Add("$chat", SqliteType.Integer);
        var date = insert.Parameters.Add("$date", SqliteType.Integer);
        var body = insert.Parameters.Add("$body", SqliteType.Text);
        foreach (var document in batch)
        {
            message.Value = document.MessageId;
            chat.Value = document.ChatId;
            date.Value = document.RawDate;
            body.Value = document.Body;
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The progress count grows only after the batch is committed.
        Interlocked.Add(ref _indexedSearchMessages, batch.Count);
        batch.Clear();
    }

    /// <summary>The expression a chat's messages are ordered and paged by.</summary>
    private static Task<string> DateExpressionAsync(SqliteConnection connection, Schema schema, long chatRowId, CancellationToken cancellationToken) =>
        Task.FromResult(schema.MessageColumns.Contains("date") ? "IFNULL(m.date, 0)" : "0");

    /// <summary>The columns ReadMessageRow reads, from message m and handle h, in its order.</summary>
    private static string SelectMessageColumns(Schema schema, bool includeBody = true, bool withHandle = true)
    {
        var m = schema.MessageColumns;
        // Each call emits two columns: the value only when its length is at most
        // MaximumInlineBody, then that length. A larger value therefore reads as NULL with a
        // nonzero length.
        string Inline(string column) => m.Contains(column)
            ? $"CASE WHEN length(m.{column}) <= {MaximumInlineBody} THEN m.{column} END, IFNULL(length(m.{column}), 0)"
            : "NULL, 0";
        // other_handle is resolved to the handle's id text, or NULL when the column or handle.id
        // is missing.
        var otherHandle = m.Contains("other_handle") && schema.RequiresHandle
            ? "(SELECT id FROM handle WHERE ROWID = m.other_handle)"
            : "NULL";
        // This order and count must match ReadMessageRow exactly, so adding a column means
        // changing both. The literal 1 or 0 records whether share_direction exists.
        return string.Join(", ",
            "m.ROWID", Column(m, "guid", "m"), Column(m, "date", "m"), Column(m, "date_delivered", "m"), Column(m, "date_read", "m"),
            Column(m, "is_from_me", "m"), withHandle && schema.RequiresHandle ? "h.id" : "NULL", Column(m, "text", "m"),
            includeBody ? Inline("attributedBody") : "NULL, 0",
            Column(m, "service", "m"), Column(m, "date_edited", "m"), Column(m, "date_retracted", "m"), Column(m, "item_type", "m"),
            Column(m, "balloon_bundle_id", "m"), Inline("payload_data"), Column(m, "group_action_type", "m"), Column(m, "group_title", "m"),
            otherHandle, Column(m, "share_status", "m"), Column(m, "share_direction", "m"), m.Contains("share_direction") ? "1" : "0",
            Column(m, "thread_originator_guid", "m"), Column(m, "message_summary_info", "m"), Column(m, "expressive_send_style_id", "m"),
            Column(m, "is_audio_message", "m"));
    }

    /// <summary>Reads the columns SelectMessageColumns lists, starting at <paramref name="first"/>.</summary>
    private static MessageRow ReadMessageRow(SqliteDataReader reader, int first)
    {
        int at = first;
        var rowId = IntAt(reader, at++);
        var guid = reader.GetValue(at++) as string ?? string.Empty;
        // Checked before IntAt turns NULL into 0, so an undated row can be told apart from one
        // dated 0.
        var hasNullDate = reader.IsDBNull(at);
        var rawDate = IntAt(reader, at++);
        var delivered = IntAt(reader, at++);
        var read = IntAt(reader, at++);
        var fromMe = IntAt(reader, at++) != 0;
        // Converted in case the id is stored as a number.
        var sender = reader.IsDBNull(at) ? null : Convert.ToString(reader.GetValue(at), CultureInfo.InvariantCulture);
        at++;
        var text = reader.GetValue(at++) as string;
        var body = reader.GetValue(at++) as byte[];
        var bodyLength = IntAt(reader, at++);
        var service = reader.GetValue(at++) as string;
        var edited = IntAt(reader, at++);
        var retracted = IntAt(reader, at++);
        var itemType = IntAt(reader, at++);
        var balloon = reader.GetValue(at++) as string;
        var payload = reader.GetValue(at++) as byte[];
        var payloadLength = IntAt(reader, at++);
        var groupAction = IntAt(reader, at++);
        var groupTitle = reader.GetValue(at++) as string;
        var otherHandle = reader.GetValue(at++) as string;
        var shareStatus = IntAt(reader, at++);
        var shareDirection = IntAt(reader, at++);
        var hasShareDirection = IntAt(reader, at++) != 0;
        var originator = reader.GetValue(at++) as string;
        var summary = reader.GetValue(at++) as byte[];
        var style = reader.GetValue(at++) as string;
        // This is the last column, so the position is not advanced.
        var audio = IntAt(reader, at) != 0;
        return new MessageRow
        {
            RowId = rowId,
            Guid = guid,
            RawDate = rawDate,
            HasNullDate = hasNullDate,
            RawDateDelivered = delivered,
            RawDateRead = read,
            IsFromMe = fromMe,
            SenderId = sender,
            Text = text,
            Body = body,
            HadOversizeBody = body is null && bodyLength > 0,
            Service = service,
            DateEdited = edited,
            DateRetracted = retracted,
            ItemType = itemType,
            BalloonBundleId = balloon,
            PayloadLength = payloadLength,
            Payload = payload,
            GroupActionType = groupAction,
            GroupTitle = groupTitle,
            OtherHandleId = otherHandle,
            ShareStatus = shareStatus,
            ShareDirection = shareDirection,
            HasShareDirection = hasShareDirection,
            ThreadOriginatorGuid = string.IsNullOrEmpty(originator) ? null : originator,
            SummaryInfo = summary,
            ExpressiveSendStyleId = style,
            IsAudioMessage = audio,
        };
    }

    /// <summary>The rows before <paramref name="before"/>, newest first.</summary>
    private static Task<List<MessageRow>> ReadOlderRowsAsync(SqliteConnection connection, Schema schema, long chatRowId, string date,
        MessageCursor? before, int limit, CancellationToken cancellationToken) =>
        ReadPageAsync(connection, schema, chatRowId, date,
            before is null ? null : $"({date} < $date OR ({date} = $date AND m.ROWID < $row))", before, "DESC", limit, cancellationToken);

    /// <summary>The rows after <paramref name="after"/>, oldest first.</summary>
    private static Task<List<MessageRow>> ReadNewerRowsAsync(SqliteConnection connection, Schema schema, long chatRowId, string date,
        MessageCursor after, int limit, CancellationToken cancellationToken) =>
        ReadPageAsync(connection, schema, chatRowId, date,
            $"({date} > $date OR ({date} = $date AND m.ROWID > $row))", after, "ASC", limit, cancellationToken);

    /// <summary>
    /// Bounding and ordering on (date, ROWID) together gives keyset paging, with no duplicates or
    /// gaps among messages that share a date.
    /// </summary>
    private static async Task<List<MessageRow>> ReadPageAsync(SqliteConnection connection, Schema schema, long chatRowId, string date,
        string? bound, MessageCursor? cursor, string direction, int limit, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT {SelectMessageColumns(schema)}
            FROM chat_message_join j JOIN message m ON m.ROWID = j.message_id {HandleJoin(schema)}
            WHERE j.chat_id = $chat AND {VisiblePredicate(schema)}{(bound is null ? string.Empty : " AND " + bound)}
            ORDER BY {date} {direction}, m.ROWID {direction}
            LIMIT $limit
            """;
        command.Parameters.AddWithValue("$chat", chatRowId);
        command.Parameters.AddWithValue("$limit", limit);
        if (cursor is not null)
        {
            // An undated cursor binds 0 to match IFNULL(m.date, 0) in the date expression.
            command.Parameters.AddWithValue("$date", cursor.HasNullDate ? 0 : cursor.RawDate);
            command.Parameters.AddWithValue("$row", cursor.RowId);
        }

        return await ReadRowsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<MessageRow?> ReadAnchorAsync(SqliteConnection connection, Schema schema, long chatRowId, long anchorRowId,
        string date, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT {SelectMessageColumns(schema)}
            FROM chat_message_join j JOIN message m ON m.ROWID = j.message_id {HandleJoin(schema)}
            WHERE j.chat_id = $chat AND m.ROWID = $anchor AND {VisiblePredicate(schema)}
            """;
        command.Parameters.AddWithValue("$chat", chatRowId);
        command.Parameters.AddWithValue("$anchor", anchorRowId);
        // Null when the row is not in this chat or is a reaction.
        return (await ReadRowsAsync(command, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
    }

    private static async Task<List<MessageRow>> ReadRowsByIdAsync(SqliteConnection connection, Schema schema, long[] ids, CancellationToken cancellationToken)
    {
        var rows = new List<MessageRow>(ids.Length);
        foreach (var chunk in ids.Chunk(MaximumParameters))
        {
            await using var command = connection.CreateCommand();
            // Rows come back in whatever order SQLite returns for IN, not in the order of ids.
            command.CommandText = $"SELECT {SelectMessageColumns(schema)} FROM message m {HandleJoin(schema)} WHERE m.ROWID IN ({Parameters(command, chunk)})";
            rows.AddRange(await ReadRowsAsync(command, cancellationToken).ConfigureAwait(false));
        }

        return rows;
    }

    private static async Task<List<MessageRow>> ReadRowsAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        var rows = new List<MessageRow>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(ReadMessageRow(reader, 0));
        }

        return rows;
    }

    /// <summary>Up to a batch of rows from an open reader, as messages without their attachments.</summary>
    private static async Task<List<Message>> ReadMessageBatchAsync(SqliteDataReader reader, CancellationToken cancellationToken, int firstColumn = 2)
    {
        var batch = new List<Message>();
        // At most 500 rows per batch. An empty batch means the reader is exhausted.
        while (batch.Count < 500 && await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Attachments, reactions, app content and replies are not read for batch rows.
            batch.Add(ToMessage(ReadMessageRow(reader, firstColumn), [], [], null, null));
        }

        return batch;
    }

    private static MessageCursor CursorOf(MessageRow row) => new(row.RawDate, row.RowId) { HasNullDate = row.HasNullDate };

    private async Task<MaterializedMessages> MaterializeMessagesAsync(SqliteConnection connection, Schema schema, long chatRowId,
        List<MessageRow> rows, bool emitReactions, CancellationToken cancellationToken)
    {
        var messages = await MaterializeAsync(connection, schema, chatRowId, rows, cancellationToken, emitReactions).ConfigureAwait(false);
        // 0 when there are no rows.
        return new MaterializedMessages(messages, rows.Count == 0 ? 0 : rows[^1].RowId);
    }

    private static void DisposeStore(MaterializedMessages store) => store.Items.Clear();

    /// <summary>
    /// A message date: nanoseconds since 2001 in current databases, seconds in older ones. A
    /// value that is no representable date is null.
    /// </summary>
    internal static DateTimeOffset? AppleTime(long raw)
    {
        // Values above 100,000,000,000 in magnitude are nanoseconds. For example,
        // 700,000,000,000,000,000 becomes 700,000,000 seconds. Seconds since the epoch stay far
        // below that threshold.
        var seconds = Math.Abs(raw) > 100_000_000_000L ? raw / 1_000_000_000d : raw;
        // A one-day margin inside DateTimeOffset's range keeps AddSeconds from overflowing after
        // rounding.
        var earliest = (DateTimeOffset.MinValue - AppleEpoch).TotalSeconds + 86400;
        var latest = (DateTimeOffset.MaxValue - AppleEpoch).TotalSeconds - 86400;
        return seconds > earliest && seconds < latest ? AppleEpoch.AddSeconds(seconds) : null;
    }

    /// <summary>
    /// 0 means no date, so it gives null.
    /// </summary>
    private static DateTimeOffset? AppleTime(long? raw) => raw is { } value && value != 0 ? AppleTime(value) : null;

    /// <summary>
    /// NULL gives 0. Finite reals below about 9.2e18 are truncated, which keeps the cast inside
    /// long's range. Integer text is parsed. Anything else, such as a blob, gives 0.
    /// </summary>
    private static long IntAt(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal)
        ? 0
        : reader.GetValue(ordinal) switch
        {
            long value => value,
            double value when double.IsFinite(value) && Math.Abs(value) < 9.2e18 => (long)value,
            string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0,
        };

    /// <summary>The column of the table, or NULL in its place when the table lacks it.</summary>
    private static string Column(HashSet<string> columns, string name, string? alias) =>
        columns.Contains(name) ? (alias is null ? name : alias + "." + name) : "NULL";

    /// <summary>
    /// The handle is joined only when the handle table has id and message has handle_id.
    /// </summary>
    private static string HandleJoin(Schema schema) => schema.RequiresHandle && schema.MessageColumns.Contains("handle_id")
        ? "LEFT JOIN handle h ON h.ROWID = m.handle_id"
        : string.Empty;

    /// <summary>Binds each value as its own parameter and returns their names for an IN list.</summary>
    private static string Parameters<T>(SqliteCommand command, T[] values)
    {
        var names = new string[values.Length];
        for (var index = 0; index < values.Length; index++)
        {
            // Names restart at $p0 on each call, so each command binds one list only. That is why
            // every chunk gets its own command.
            names[index] = "$p" + index.ToString(CultureInfo.InvariantCulture);
            command.Parameters.AddWithValue(names[index], values[index]!);
        }

        return string.Join(", ", names);
    }

    /// <summary>Text without the placeholders that stand for attachments; null when nothing else is left.</summary>
    private static string? VisibleText(string? text) => CleanText(text);

    /// <summary>
    /// Message text as it is shown: without the U+FFFC placeholders that mark where attachments
    /// sit and without control characters other than line breaks and tabs; null when nothing is
    /// left. Unless <paramref name="allowMarkup"/> is set, direction marks are dropped as well.
    /// </summary>
    internal static string? CleanText(string? text, bool allowMarkup = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var clean = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            // These are the left-to-right and right-to-left marks, the embedding and override
            // characters U+202A to U+202E, and the isolates U+2066 to U+2069.
            var direction = character is '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');
            // Line breaks and tabs are kept. Every other control character and every U+FFFC
            // placeholder is dropped.
            if (character == '\uFFFC' || (char.IsControl(character) && character is not ('\n' or '\t' or '\r')) || (direction && !allowMarkup))
            {
                continue;
            }

            clean.Append(character);
        }

        // Whitespace-only text becomes null.
        var visible = clean.ToString().Trim();
        return visible.Length == 0 ? null : visible;
    }

    /// <summary>
    /// For example, a 200-character text becomes its first 160 characters plus "…".
    /// </summary>
    private static string Clip(string text) => text.Length <= SnippetLength ? text : text[..SnippetLength] + "…";

    /// <summary>The SQL of the export and activity reads, which go through a chat in batches.</summary>
    private static class MessagesSql
    {
        private const int BatchSize = 500;

        /// <summary>A chat's messages oldest first, a batch at a time after the last row read.</summary>
        public static SqliteCommand OpenExportCommand(SqliteConnection connection, Schema schema, long chatRowId, string date, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var command = connection.CreateCommand();
            command.CommandText = $"""
                SELECT {SelectMessageColumns(schema)}
                FROM chat_message_join j JOIN message m ON m.ROWID = j.message_id {HandleJoin(schema)}
                WHERE j.chat_id = $chat AND {VisiblePredicate(schema)} AND ({date} > $date OR ({date} = $date AND m.ROWID > $row))
                ORDER BY {date}, m.ROWID
                LIMIT {BatchSize}
                """;
            command.Parameters.AddWithValue("$chat", chatRowId);
            // Both bounds start at long.MinValue, so the first batch begins at the chat's first
            // row.
            command.Parameters.AddWithValue("$date", long.MinValue);
            command.Parameters.AddWithValue("$row", long.MinValue);
            return command;
        }

        /// <summary>The next batch, with the command moved past it; null once the chat is read.</summary>
        public static async Task<List<MessageRow>?> ReadExportAsync(SqliteCommand command, CancellationToken cancellationToken)
        {
            var rows = await ReadRowsAsync(command, cancellationToken).ConfigureAwait(false);
            if (rows.Count == 0)
            {
                return null;
            }

            // The next execution resumes after this batch's last row. An undated row binds 0 to
            // match IFNULL in the date expression.
            command.Parameters["$date"].Value = rows[^1].HasNullDate ? 0 : rows[^1].RawDate;
            command.Parameters["$row"].Value = rows[^1].RowId;
            return rows;
        }

        /// <summary>Moves the command to resume after the given row and date.</summary>
        public static void PositionForNextBatch(SqliteCommand command, long afterRowId, long afterDate)
        {
            // Used to resume from an explicit row and date instead of the last batch read.
            command.Parameters["$date"].Value = afterDate;
            command.Parameters["$row"].Value = afterRowId;
        }

        /// <summary>Every visible message of every chat, a batch at a time, by row id.</summary>
        public static SqliteCommand OpenActivityCommand(SqliteConnection connection, Schema schema, IReadOnlyList<MissingColumn> missing, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When message.handle_id is listed as missing, the handle is not joined and the sender
            // reads as NULL.
            var withHandle = !missing.Any(column => column.Table == "message" && column.Column == "handle_id");
            var command = connection.CreateCommand();
            command.CommandText = $"""
                SELECT j.chat_id, {Column(schema.MessageColumns, "cache_has_attachments", "m")}, {SelectMessageColumns(schema, includeBody: true, withHandle: withHandle)}
                FROM chat_message_join j JOIN message m ON m.ROWID = j.message_id {(withHandle ? HandleJoin(schema) : string.Empty)}
                WHERE {VisiblePredicate(schema)} AND m.ROWID > $after
                ORDER BY m.ROWID
                LIMIT {BatchSize}
                """;
            // The first batch starts at the lowest ROWID. Each later batch resumes after the last
            // ROWID read.
            command.Parameters.AddWithValue("$after", long.MinValue);
            return command;
        }

        /// <summary>The next batch of activity; null once every message is read.</summary>
        public static async Task<List<MessageActivity>?> ReadBatchAsync(SqliteCommand command, CancellationToken cancellationToken)
        {
            var batch = new List<MessageActivity>();
            // last is only used when the batch is not empty, so its starting 0 is never bound.
            long last = 0;
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var row = ReadMessageRow(reader, 2);
                    last = row.RowId;
                    batch.Add(MessageActivity.From(IntAt(reader, 0), ToMessage(row, [], [], null, null), IntAt(reader, 1) != 0));
                }
            }

            if (batch.Count == 0)
            {
                return null;
            }

            command.Parameters["$after"].Value = last;
            return batch;
        }
    }
}

/// <summary>The Messages database in this backup is damaged, so its messages can't be read.</summary>
public sealed class MessagesCorruptionException : BackupException
{
    public MessagesCorruptionException()
        : base(BackupErrorCode.DatabaseCorrupt, "The Messages database in this backup is damaged, so Valdetec can't read its messages. Everything else in this backup is still available.")
    {
    }

    public MessagesCorruptionException(Exception innerException)
        : base(BackupErrorCode.DatabaseCorrupt, "The Messages database in this backup is damaged, so Valdetec can't read its messages. Everything else in this backup is still available.", innerException: innerException)
    {
    }
}
