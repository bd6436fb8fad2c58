/*
 * Reads conversations cached in one or more SQLite cache files inside an app container in a backup
 * and serves them through the messenger adapter interface. DiscoverAsync finds candidate files and
 * opens each as plain SQLite. It resolves each file's column names with ResolveColumnsAsync and
 * builds an adapter only if at least one store passes, after which BuildIndexAsync loads every
 * conversation header into memory, sorted newest first. Conversation paging runs over that
 * in-memory list, while timelines and media rows are queried on demand, with each store's
 * semaphore held so its single connection is never used by two calls at once. Attachment
 * references from each message's files JSON go into a shared media map, keyed by ids that encode
 * store index, row id and position, so ResolveMediaAsync can reload a row when an id is not yet in
 * the map.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class ClaudeMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Appears in the probe summary when the file search reports truncation; the search call in
    /// DiscoverAsync passes its own limit of 8.
    /// </summary>
    private const int MaximumDatabases = 8;

    private const string BundleIdentifier = "com.anthropic.claude";
    private const string AppName = "Claude";
    /// <summary>
    /// ResolveColumnsAsync rejects a store whose conversations or messages table lacks any of these
    /// names; every other column it uses (model, isTemporary, isStarred, files, uuid or id) is
    /// optional.
    /// </summary>
    private static readonly string[] RequiredConversationColumns = { "id", "name", "createdAt", "updatedAt" };
    private static readonly string[] RequiredMessageColumns = { "conversationId", "sender", "createdAt", "content" };

    /// <summary>
    /// Headers from all stores, sorted newest first by BuildIndexAsync; ListConversationsAsync's
    /// cursor filter assumes this order, so the list must stay sorted.
    /// </summary>
    private readonly List<ConversationEntry> _conversations = new();
    /// <summary>
    /// Same entries keyed by the store-qualified id; the TryAdd on this map is what drops duplicate
    /// ids during indexing.
    /// </summary>
    private readonly Dictionary<string, ConversationEntry> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Attachment name and MIME type per media id, filled by RegisterFiles whenever a timeline page
    /// is built or a row is reloaded; the per-store gates do not serialize writes from different
    /// stores, hence a concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClaudeMedia> _media = new(StringComparer.Ordinal);
    /// <summary>
    /// The position of each store in this list is the store index embedded in conversation ids and
    /// media ids, so the list must not be reordered after indexing.
    /// </summary>
    private readonly IReadOnlyList<ClaudeStore> _stores;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    /// <summary>
    /// Tables beyond conversations and messages in accepted stores, plus all tables of rejected
    /// stores; only reported in the probe.
    /// </summary>
    private readonly long _unknownTables;
    private bool _truncated;
    /// <summary>
    /// Running sum across stores of message rows whose content or sender fails the checks in
    /// BuildIndexAsync.
    /// </summary>
    private long _unknownRecords;
    private bool _disposed;

    /// <summary>
    /// Private, so within this class only DiscoverAsync creates an adapter; BuildIndexAsync must
    /// run before any listing method has data to return.
    /// </summary>
    private ClaudeMessengerAdapter(
        IReadOnlyList<ClaudeStore> stores,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        long unknownTables)
    {
        _stores = stores;
        _containers = containers;
        _appVersion = appVersion;
        _unknownTables = unknownTables;
        BundleIdentifiers = new HashSet<string>(
            new[] { BundleIdentifier },
            StringComparer.Ordinal);
        // One hash per opened store; stores with identical schemas collapse into a single entry.
        SchemaFingerprints = new HashSet<string>(
            stores.Select(static store => store.Database.Schema.Sha256),
            StringComparer.Ordinal);
    }

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }

    public MessengerAppId App => MessengerAppId.Claude;

    /// <summary>
    /// The first store's schema hash stands for the whole adapter in probe results and export
    /// records.
    /// </summary>
    private string Fingerprint => _stores[0].Database.Schema.Sha256;

    /// <summary>
    /// Matches a file named cache_*.sqlite directly inside a ClaudeCache folder at any depth,
    /// ignoring case; "Library/ClaudeCache/cache_a.sqlite" matches, while
    /// "ClaudeCache/sub/cache_a.sqlite" does not, because [^/]* cannot cross a slash.
    /// </summary>
    [GeneratedRegex(@"(^|/)ClaudeCache/cache_[^/]*\.sqlite$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CachePath();

    /// <summary>
    /// Returns either a ready adapter or a discovery result explaining why none could be built.
    /// Ownership rule: each opened database is disposed here on rejection, or handed to a
    /// ClaudeStore, and the finally block disposes those stores unless an adapter was successfully
    /// returned.
    /// </summary>
    internal static async Task<MessengerStoreDiscovery> DiscoverAsync(
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        MessengerProtectedDatabaseMaterializer databases,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(containers);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(databases);
        // Searches only entries under "ClaudeCache/" that match CachePath, reading at most 8
        // files; files.Truncated tells whether more existed.
        MessengerContainerFileSet files = await MessengerReaderSupport.FindFilesAsync(
            catalog,
            containers,
            "ClaudeCache/",
            static entry => CachePath().IsMatch(entry.RelativePath),
            8,
            cancellationToken).ConfigureAwait(false);
        // With the container present but no cache file, the result is "not backed up" rather than
        // damaged or unknown schema.
        if (files.Entries.Count == 0)
            return MessengerStoreDiscovery.StoreNotBackedUp(
                "Claude's app container is present, but no ClaudeCache/cache_*.sqlite conversation cache is included in this backup. Claude keeps history on Anthropic's servers and caches conversations on the phone, so this does not mean the account has no conversations. All included files remain available in File System.");

        var opened = new List<ClaudeStore>();
        var schemaFailures = new List<string>();
        string? schemaFingerprint = null;
        long tableCount = 0;
        // protectedStore records that some file failed to open; readable tells the finally block
        // whether the stores now belong to a returned adapter.
        var protectedStore = false;
        var readable = false;
        try
        {
            foreach (BackupEntry file in files.Entries)
            {
                MessengerSqliteDatabase database;
                try
                {
                    // Only IOException, InvalidDataException and SqliteException mark the file as
                    // protected and move to the next one; any other exception escapes, and the
                    // finally block still disposes stores opened so far.
                    database = await databases.OpenPlainAsync(file, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException)
                {
                    protectedStore = true;
                    continue;
                }

                ClaudeColumns? columns;
                string? failure;
                try
                {
                    (columns, failure, long recognizedTables) = await ResolveColumnsAsync(
                        database.Connection,
                        cancellationToken).ConfigureAwait(false);
                    tableCount += recognizedTables;
                }
                catch (SqliteException exception)
                {
                    columns = null;
                    failure = "its tables could not be inspected (" +
                              exception.SqliteErrorCode.ToString(CultureInfo.InvariantCulture) +
                              ").";
                }
                // A rejected file contributes its reason, the first rejected schema hash seen and
                // all of its tables, and its database is disposed here since no ClaudeStore owns
                // it.
                if (columns is null)
                {
                    schemaFailures.Add(failure ?? "its table contract is unrecognized.");
                    schemaFingerprint ??= database.Schema.Sha256;
                    tableCount += database.Schema.TableCount;
                    await database.DisposeAsync().ConfigureAwait(false);
                    continue;
                }

                opened.Add(new ClaudeStore(database, columns, file.RelativePath));
            }

            // Each file either failed to open or failed its schema check, so when none opened at
            // least one list is non-empty; Damaged is chosen only when every failure was an open
            // failure, otherwise NewSchema quotes the first schema reason. Example: one unopenable
            // file plus one with missing columns yields NewSchema.
            if (opened.Count == 0)
            {
                MessengerStoreDiscovery unavailable = protectedStore && schemaFailures.Count == 0
                    ? MessengerStoreDiscovery.Damaged(
                        "Claude's ClaudeCache database is present, but its private session copy could not be opened as ordinary SQLite. Valdetec did not interpret records; all files remain available in File System.")
                    : MessengerStoreDiscovery.NewSchema(
                        "Claude's ClaudeCache database is readable SQLite, but " + schemaFailures[0] +
                        " Valdetec will not guess at records; all files remain available in File System.",
                        schemaFingerprint,
                        tableCount,
                        0,
                        false);
                return unavailable;
            }

            // _truncated is not readonly, so the initializer sets it right after construction from
            // the file search result.
            var adapter = new ClaudeMessengerAdapter(opened, containers, appVersion, tableCount)
            {
                _truncated = files.Truncated
            };
            // A read failure other than a cancellation interrupt becomes NewSchema with the first
            // store's hash; an interrupt propagates. In both cases readable stays false, so
            // finally disposes the stores.
            try
            {
                await adapter.BuildIndexAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SqliteException exception) when (!SqliteInterrupt.IsInterrupt(exception))
            {
                return MessengerStoreDiscovery.NewSchema(
                    "Claude's ClaudeCache database has the expected tables, but its rows could not be read with the recognized column contract. Valdetec will not guess at records; all files remain available in File System.",
                    opened[0].Database.Schema.Sha256,
                    tableCount,
                    0,
                    false);
            }
            // Ownership of the opened stores passes to the adapter only once this flag is set.
            readable = true;
            return MessengerStoreDiscovery.Ready(adapter);
        }
        finally
        {
            if (!readable)
            {
                foreach (ClaudeStore store in opened)
                    await store.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Built entirely from in-memory counts without touching the databases; each optional sentence
    /// appears only for nonzero unknown records, nonzero unknown tables, or a truncated file
    /// search.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string summary = "Claude conversations cached on the phone are readable from the app's ClaudeCache SQLite store (" +
                         _conversations.Count.ToString(CultureInfo.InvariantCulture) +
                         " conversations). Claude keeps history on Anthropic's servers, so this local cache may not be the complete account history. Uploaded files are listed by name only; their bytes are not in the backup. Tool-use and reasoning blocks are summarized rather than shown in full." +
                         (_unknownRecords > 0
                             ? " " + _unknownRecords.ToString(CultureInfo.InvariantCulture) +
                               " message rows have content or a sender Valdetec does not recognize; they are shown as unrecognized content and counted as unknown records."
                             : string.Empty) +
                         (_unknownTables > 0
                             ? " " + _unknownTables.ToString(CultureInfo.InvariantCulture) +
                               " other tables (for example projects) are not interpreted; they remain available in File System."
                             : string.Empty) +
                         (_truncated
                             ? " More than " + MaximumDatabases.ToString(CultureInfo.InvariantCulture) +
                               " ClaudeCache databases exist; only the first " +
                               MaximumDatabases.ToString(CultureInfo.InvariantCulture) +
                               " were read."
                             : string.Empty);
        return Task.FromResult(new MessengerProbeResult(
            App, BundleIdentifier, _appVersion, Fingerprint,
            MessengerSchemaState.Recognized,
            MessengerProtectedStoreState.NotRequired,
            MessengerCompleteness.CompleteLocalStore,
            _containers, false, _unknownTables, _unknownRecords, summary));
    }

    /// <summary>
    /// Fixed capabilities: one inbox level, and the four event kinds that ToTimeline can produce.
    /// </summary>
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind>
            {
                MessengerNodeKind.Folder,
                MessengerNodeKind.Inbox
            },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message,
                TimelineEventKind.Attachment,
                TimelineEventKind.SystemNotice,
                TimelineEventKind.Unknown
            },
            new HashSet<string>(new[] { "text", "sender", "conversation", "attachment" }, StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Csv,
                MessengerExportFormat.Json,
                MessengerExportFormat.Text,
                MessengerExportFormat.Json,
                MessengerExportFormat.RichHtmlPortableFolder,
                MessengerExportFormat.OriginalMedia
            },
            MessengerCompleteness.CompleteLocalStore));
    }

    /// <summary>
    /// The node tree is a single "inbox" root, returned only on the first top-level page; any
    /// parent id or cursor yields an empty page. Its count is the number of conversations indexed
    /// in memory.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(parentNodeId is null && after is null
            ? new MessengerPage<MessengerNode>(
                new[]
                {
                    new MessengerNode(
                        "inbox", null, MessengerNodeKind.Inbox,
                        "Chats", null, null, _conversations.Count,
                        false, false, false, MessengerReaderSupport.EmptyFields)
                },
                null)
            : new MessengerPage<MessengerNode>(Array.Empty<MessengerNode>(), null));
    }

    /// <summary>
    /// Keyset paging over the sorted in-memory list; the cursor holds (SortKey, Id) of the last
    /// item returned, and the next page starts strictly after it.
    /// </summary>
    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // Any parent other than null or "inbox" has no conversations.
        if (parentNodeId is not null && !string.Equals(parentNodeId, "inbox", StringComparison.Ordinal))
            return Task.FromResult(new MessengerPage<ConversationSummary>(Array.Empty<ConversationSummary>(), null));

        (string SortKey, string Id)? cursor = after is null ? null : MessengerReaderSupport.ParseCursor(after, AppName);
        // && binds tighter than ||, so this keeps items when there is no cursor, when the key is
        // smaller, or when the key is equal and the id smaller, matching the descending sort in
        // BuildIndexAsync. One extra item is taken to learn whether another page exists.
        ConversationEntry[] page = _conversations
            .Where(item => cursor is null ||
                           string.CompareOrdinal(item.SortKey, cursor.Value.SortKey) < 0 ||
                           string.Equals(item.SortKey, cursor.Value.SortKey, StringComparison.Ordinal) &&
                           string.CompareOrdinal(item.Id, cursor.Value.Id) < 0)
            .Take(limit + 1)
            .ToArray();
        // The cursor comes from the last item actually returned. Example: limit 2 with three
        // entries left gives three items here, returns the first two and builds the cursor from
        // the second.
        MessengerCursor? next = page.Length > limit
            ? MessengerReaderSupport.Cursor(page[limit - 1].SortKey, page[limit - 1].Id)
            : null;
        var items = new List<ConversationSummary>();
        items.AddRange(page.Take(limit).Select(ToSummary));
        return Task.FromResult(new MessengerPage<ConversationSummary>(items, next));
    }

    /// <summary>
    /// Reads one page of a conversation newest first directly from its store; the cursor's Id is
    /// the rowid and its SortKey the sort text of the last row returned. An unknown conversation id
    /// gives an empty page rather than an error.
    /// </summary>
    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId,
        MessengerCursor? before,
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        MessengerReaderSupport.ValidateLimit(limit);
        if (!_byId.TryGetValue(conversationId, out ConversationEntry? conversation))
            return new MessengerPage<TimelineEvent>(Array.Empty<TimelineEvent>(), null);

        (string SortKey, string Id)? cursor = before is null ? null : MessengerReaderSupport.ParseCursor(before, AppName);
        // A cursor whose id is not an integer rowid is rejected instead of being treated as a
        // first page.
        var cursorRow = 0L;
        if (cursor is not null &&
            !long.TryParse(cursor.Value.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out cursorRow))
            throw new ArgumentException("The Claude timeline cursor is invalid.", nameof(before));
        ClaudeStore store = _stores[conversation.StoreIndex];
        ClaudeColumns columns = store.Columns;
        // The gate serializes use of this store's single connection and is released in finally,
        // including on error and cancellation.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using IDisposable _1 = SqliteInterrupt.Attach(store.Database.Connection, cancellationToken);
            using SqliteCommand command = store.Database.Connection.CreateCommand();
            // Created-at is cast to text with NULL replaced by '', so rows without a timestamp
            // sort last in descending order and numeric timestamps are compared in their text
            // form; rowid breaks ties.
            string sortKey = SortKeyExpression("m", columns);
            // Column positions are fixed (0 rowid, 1 sort key, 2 sender, 3 content, 4 files or
            // NULL, 5 raw created, 6 message id or NULL) and the reader below depends on them;
            // identifiers pass through Quote and values only through parameters.
            command.CommandText =
                $"SELECT m.rowid, {sortKey}, m.{MessengerReaderSupport.Quote(columns.MessageSender)}, m.{MessengerReaderSupport.Quote(columns.MessageContent)},\r\n" +
                $"       {Optional("m", columns.MessageFiles)}, m.{MessengerReaderSupport.Quote(columns.MessageCreated)}, {Optional("m", columns.MessageId)}\r\n" +
                $"FROM {MessengerReaderSupport.Quote(columns.MessagesTable)} AS m\r\n" +
                $"WHERE m.{MessengerReaderSupport.Quote(columns.MessageConversation)} = $conversation\r\n" +
                $"  AND ($hasCursor = 0 OR {sortKey} < $key OR ({sortKey} = $key AND m.rowid < $row))\r\n" +
                $"ORDER BY {sortKey} DESC, m.rowid DESC\r\n" +
                "LIMIT $limit;";
            command.Parameters.AddWithValue("$conversation", conversation.RawId);
            command.Parameters.AddWithValue("$hasCursor", cursor is null ? 0 : 1);
            command.Parameters.AddWithValue("$key", cursor?.SortKey ?? string.Empty);
            command.Parameters.AddWithValue("$row", cursorRow);
            // One row beyond the limit is fetched only to detect an older page.
            command.Parameters.AddWithValue("$limit", limit + 1);
            var rows = new List<MessageRow>(limit + 1);
            await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    rows.Add(new MessageRow(
                        reader.GetInt64(0),
                        MessengerReaderSupport.GetText(reader, 1) ?? string.Empty,
                        MessengerReaderSupport.GetText(reader, 2),
                        MessengerReaderSupport.GetText(reader, 3),
                        MessengerReaderSupport.GetText(reader, 4),
                        reader.IsDBNull(5) ? null : reader.GetValue(5),
                        MessengerReaderSupport.GetText(reader, 6)));
            }
            MessengerCursor? next = null;
            // When the extra row arrived it is dropped and the cursor is built from the last kept
            // row. Example: limit 250 returning 251 rows keeps 250, and the next call resumes
            // after row 250.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                next = MessengerReaderSupport.Cursor(
                    rows[^1].SortKey,
                    rows[^1].RowId.ToString(CultureInfo.InvariantCulture));
            }
            var events = new List<TimelineEvent>();
            // Events stay newest first; EnumerateExportAsync reverses them for chronological
            // output.
            events.AddRange(rows.Select(row => ToTimeline(conversation, row)));
            return new MessengerPage<TimelineEvent>(events, next);
        }
        catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
        {
            throw new OperationCanceledException("The Claude conversation read was cancelled.", exception, cancellationToken);
        }
        finally
        {
            store.Gate.Release();
        }
    }

    /// <summary>
    /// Pages each conversation's timeline 250 rows at a time until no cursor remains; every page
    /// takes and releases the store gate within GetTimelineAsync, so no gate is held across a
    /// yield.
    /// </summary>
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (ConversationEntry conversation in _conversations)
        {
            MessengerCursor? cursor = null;
            do
            {
                MessengerPage<TimelineEvent> page = await GetTimelineAsync(
                    conversation.Id, cursor, 250, cancellationToken).ConfigureAwait(false);
                foreach (TimelineEvent item in page.Items)
                    yield return MessengerReaderSupport.ToSearchDocument(item);
                cursor = page.Next;
            } while (cursor is not null);
        }
    }

    /// <summary>
    /// When the id is not yet mapped, such as when its message's timeline has not been read, the
    /// row is reloaded to register its files. A found attachment is still reported Missing with its
    /// name and MIME type, because the cache holds no file bytes.
    /// </summary>
    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        if (!_media.TryGetValue(mediaId, out ClaudeMedia? media))
        {
            await LoadMediaRowAsync(mediaId, cancellationToken).ConfigureAwait(false);
            _media.TryGetValue(mediaId, out media);
        }
        if (media is null)
            return new MessengerMedia(
                mediaId, MessengerMediaState.Missing, "attachment", null, null, null, null,
                "This Claude attachment reference is not present in the local cache.");
        return new MessengerMedia(
            mediaId, MessengerMediaState.Missing, media.FileName, media.MimeType,
            null, null, null,
            "Claude keeps uploaded files on Anthropic's servers. Its local cache records only the file name, so the file's bytes are not part of this backup. Valdetec does not download remote content.");
    }

    /// <summary>
    /// Streams one conversation oldest first. The first pass walks pages newest to oldest only to
    /// collect cursors, null standing for the first page; the second pass re-reads pages from the
    /// last cursor back and walks each page backwards. Example: 600 messages give cursors [null,
    /// c1, c2], and reading c2, c1, null yields the oldest 100, then 250, then the newest 250.
    /// </summary>
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string? conversationId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var cursors = new List<MessengerCursor?> { null };
        MessengerCursor? cursor = null;
        do
        {
            MessengerPage<TimelineEvent> page = await GetTimelineAsync(
                conversationId!, cursor, 250, cancellationToken).ConfigureAwait(false);
            cursor = page.Next;
            if (cursor is not null)
                cursors.Add(cursor);
        } while (cursor is not null);

        for (int pageIndex = cursors.Count - 1; pageIndex >= 0; --pageIndex)
        {
            MessengerPage<TimelineEvent> page = await GetTimelineAsync(
                conversationId!, cursors[pageIndex], 250, cancellationToken).ConfigureAwait(false);
            for (int itemIndex = page.Items.Count - 1; itemIndex >= 0; --itemIndex)
            {
                TimelineEvent evidence = page.Items[itemIndex];
                var media = new List<MessengerMedia>();
                // Each attachment is resolved individually, so every export record carries its
                // media entries next to the event.
                foreach (MessageAttachmentContent attachment in evidence.Content?.Attachments ?? Array.Empty<MessageAttachmentContent>())
                    media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                yield return new MessengerExportRecord(
                    evidence, media, Fingerprint, MessengerCompleteness.CompleteLocalStore);
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly; each store's own disposal waits on its gate, so a query running on
    /// that store completes first.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (ClaudeStore store in _stores)
            await store.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Per store, one query reads every conversation header and a second counts unrecognized
    /// message rows; only after all stores are read is the combined list sorted.
    /// </summary>
    private async Task BuildIndexAsync(CancellationToken cancellationToken)
    {
        for (var storeIndex = 0; storeIndex < _stores.Count; ++storeIndex)
        {
            ClaudeStore store = _stores[storeIndex];
            ClaudeColumns columns = store.Columns;
            SqliteConnection connection = store.Database.Connection;
            string sortKey = SortKeyExpression("m", columns);
            // Shared tail of two correlated subqueries that pick a conversation's newest message
            // with the same ordering GetTimelineAsync uses, so the preview and latest time come
            // from the row heading its timeline.
            string latestSelect =
                $"FROM {MessengerReaderSupport.Quote(columns.MessagesTable)} AS m WHERE m.{MessengerReaderSupport.Quote(columns.MessageConversation)} = x.conversation_id " +
                $"ORDER BY {sortKey} DESC, m.rowid DESC LIMIT 1";
            using (SqliteCommand command = connection.CreateCommand())
            {
                // Result columns are 0 id, 1 name, 2 model, 3 created, 4 updated, 5 temporary, 6
                // starred, 7 has_metadata, 8 message count, 9 latest content, 10 latest created.
                // The UNION ALL branch adds conversation ids that appear only in messages, with
                // NULL metadata and has_metadata 0.
                command.CommandText =
                    $"WITH x AS (\r\n    SELECT c.{MessengerReaderSupport.Quote(columns.ConversationId)} AS conversation_id, c.{MessengerReaderSupport.Quote(columns.ConversationName)} AS name,\r\n" +
                    $"           {Optional("c", columns.ConversationModel)} AS model, c.{MessengerReaderSupport.Quote(columns.ConversationCreated)} AS created,\r\n" +
                    $"           c.{MessengerReaderSupport.Quote(columns.ConversationUpdated)} AS updated, {Optional("c", columns.ConversationTemporary)} AS temporary,\r\n" +
                    $"           {Optional("c", columns.ConversationStarred)} AS starred, 1 AS has_metadata\r\n" +
                    $"    FROM {MessengerReaderSupport.Quote(columns.ConversationsTable)} AS c\r\n" +
                    $"    WHERE c.{MessengerReaderSupport.Quote(columns.ConversationId)} IS NOT NULL\r\n" +
                    "    UNION ALL\r\n" +
                    $"    SELECT DISTINCT m.{MessengerReaderSupport.Quote(columns.MessageConversation)}, NULL, NULL, NULL, NULL, NULL, NULL, 0\r\n" +
                    $"    FROM {MessengerReaderSupport.Quote(columns.MessagesTable)} AS m\r\n" +
                    $"    WHERE m.{MessengerReaderSupport.Quote(columns.MessageConversation)} IS NOT NULL\r\n" +
                    "      AND NOT EXISTS (\r\n" +
                    "          SELECT 1 FROM " + MessengerReaderSupport.Quote(columns.ConversationsTable) + " AS c\r\n" +
                    $"          WHERE c.{MessengerReaderSupport.Quote(columns.ConversationId)} = m.{MessengerReaderSupport.Quote(columns.MessageConversation)})\r\n" +
                    ")\r\n" +
                    "SELECT x.conversation_id, x.name, x.model, x.created, x.updated, x.temporary, x.starred, x.has_metadata,\r\n" +
                    $"       (SELECT count(*) FROM {MessengerReaderSupport.Quote(columns.MessagesTable)} AS m WHERE m.{MessengerReaderSupport.Quote(columns.MessageConversation)} = x.conversation_id),\r\n" +
                    $"       (SELECT m.{MessengerReaderSupport.Quote(columns.MessageContent)} {latestSelect}),\r\n" +
                    $"       (SELECT m.{MessengerReaderSupport.Quote(columns.MessageCreated)} {latestSelect})\r\n" +
                    "FROM x;";
                await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    string? raw = MessengerReaderSupport.GetText(reader, 0);
                    // Rows without a usable conversation id are skipped.
                    if (string.IsNullOrEmpty(raw)) continue;
                    DateTimeOffset? metadataCreated = MessengerReaderSupport.FromSqliteValue(reader.GetValue(3));
                    DateTimeOffset? metadataUpdated = MessengerReaderSupport.FromSqliteValue(reader.GetValue(4));
                    DateTimeOffset? latestCreated = MessengerReaderSupport.FromSqliteValue(reader.GetValue(10));
                    // The greatest non-null of updated, newest message and created; Max over
                    // nullable values returns null when all three are null. Example: updated 10:00
                    // and newest message 10:05 give 10:05.
                    DateTimeOffset? latestTime = new DateTimeOffset?[] { metadataUpdated, latestCreated, metadataCreated }
                        .Where(static value => value.HasValue).Max();
                    // The preview is the newest message's text after ParseContent, trimmed and cut
                    // to 240 characters; no text means no preview.
                    ContentParts latest = ParseContent(MessengerReaderSupport.GetText(reader, 9));
                    string? preview = latest.Text is { Length: > 0 } text
                        ? MessengerReaderSupport.Truncate(text.Trim(), 240)
                        : null;
                    // The id is prefixed with the store index, for example "1:abc", so equal raw
                    // ids in two stores stay separate; a blank or missing name becomes "Untitled
                    // chat".
                    var entry = new ConversationEntry(
                        storeIndex.ToString(CultureInfo.InvariantCulture) + ":" + raw,
                        storeIndex,
                        raw,
                        MessengerReaderSupport.GetText(reader, 1) is { Length: > 0 } title &&
                        !string.IsNullOrWhiteSpace(title)
                            ? title.Trim()
                            : "Untitled chat",
                        MessengerReaderSupport.GetText(reader, 2),
                        metadataCreated,
                        latestTime,
                        MessengerReaderSupport.TimeSortKey(latestTime),
                        preview,
                        MessengerReaderSupport.GetInt64(reader, 5) != 0,
                        MessengerReaderSupport.GetInt64(reader, 6) != 0,
                        MessengerReaderSupport.GetInt64(reader, 7) != 0,
                        MessengerReaderSupport.GetInt64(reader, 8));
                    // Only the first entry for an id is kept; later duplicates are dropped from
                    // both collections.
                    if (_byId.TryAdd(entry.Id, entry))
                        _conversations.Add(entry);
                }
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                // A row counts as unknown when its content is NULL, invalid JSON, neither a JSON
                // array nor a string, or its sender is not exactly 'human' or 'assistant', which
                // correspond to the cases ToTimeline shows as Unknown; COALESCE turns the NULL sum
                // of an empty table into 0.
                command.CommandText =
                    "SELECT COALESCE(sum(CASE\r\n" +
                    $"    WHEN m.{MessengerReaderSupport.Quote(columns.MessageContent)} IS NULL THEN 1\r\n" +
                    $"    WHEN json_valid(m.{MessengerReaderSupport.Quote(columns.MessageContent)}) = 0 THEN 1\r\n" +
                    $"    WHEN json_type(m.{MessengerReaderSupport.Quote(columns.MessageContent)}) NOT IN ('array', 'text') THEN 1\r\n" +
                    $"    WHEN m.{MessengerReaderSupport.Quote(columns.MessageSender)} IS NULL OR m.{MessengerReaderSupport.Quote(columns.MessageSender)} NOT IN ('human', 'assistant') THEN 1\r\n" +
                    "    ELSE 0 END), 0)\r\n" +
                    $"FROM {MessengerReaderSupport.Quote(columns.MessagesTable)} AS m;";
                _unknownRecords += Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            }
        }
        // Descending by SortKey and then by Id, the order that ListConversationsAsync's cursor
        // comparisons assume.
        _conversations.Sort((left, right) =>
        {
            int comparison = string.CompareOrdinal(right.SortKey, left.SortKey);
            return comparison != 0 ? comparison : string.CompareOrdinal(right.Id, left.Id);
        });
    }

    /// <summary>
    /// Flags are written with bool.ToString ("True"/"False"); model and createdAt appear only when
    /// present, and headers built only from messages are marked conversationMetadata
    /// "not-retained". Unread count is 0 for every conversation.
    /// </summary>
    private ConversationSummary ToSummary(ConversationEntry item)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["assistant"] = AppName,
            ["isTemporary"] = item.IsTemporary.ToString(CultureInfo.InvariantCulture),
            ["isStarred"] = item.IsStarred.ToString(CultureInfo.InvariantCulture),
            ["messageCount"] = item.MessageCount.ToString(CultureInfo.InvariantCulture),
            ["unreadState"] = "not-retained",
            ["sourcePath"] = _stores[item.StoreIndex].RelativePath
        };
        {
            if (!string.IsNullOrWhiteSpace(item.Model))
                metadata["model"] = item.Model;
            if (item.Created is { } created)
                metadata["createdAt"] = created.ToString("O", CultureInfo.InvariantCulture);
            if (!item.HasMetadata)
                metadata["conversationMetadata"] = "not-retained";
        }
        return new ConversationSummary(
            item.Id, "inbox", item.Title,
            new[] { AppName }, null, item.LatestTime, item.LatestPreview,
            0, item.IsStarred, false, false,
            null, MessengerCompleteness.CompleteLocalStore, metadata, MessengerConversationKind.Direct);
    }

    /// <summary>
    /// Turns one message row into an event, registering its attachments in the media map as a side
    /// effect. The kind is chosen in this order: unrecognized content or sender gives Unknown, then
    /// text gives Message, attachments give Attachment, tool use gives a SystemNotice, omitted
    /// blocks give a SystemNotice, and anything else gives "Empty message". Example: an assistant
    /// row whose content is only a tool_use block named web_search becomes the notice "Tool use:
    /// web_search".
    /// </summary>
    private TimelineEvent ToTimeline(ConversationEntry conversation, MessageRow row)
    {
        ContentParts content = ParseContent(row.Content);
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["sender"] = row.Sender ?? "unknown"
        };
        var attachments = new List<MessageAttachmentContent>();
        // A false result means the files value was not a JSON array; the event still builds,
        // flagged in its metadata.
        if (!RegisterFiles(conversation.StoreIndex, row.RowId, row.Files, attachments))
            metadata["filesState"] = "unrecognized";
        if (content.Omitted.Count > 0)
            metadata["omittedBlocks"] = string.Join(", ", content.Omitted.OrderBy(static pair => pair.Key, StringComparer.Ordinal)
                .Select(static pair => pair.Key + ":" + pair.Value.ToString(CultureInfo.InvariantCulture)));
        if (content.Tools.Count > 0)
            metadata["tools"] = string.Join(", ", content.Tools.Distinct(StringComparer.Ordinal));

        bool human = string.Equals(row.Sender, "human", StringComparison.Ordinal);
        bool assistant = string.Equals(row.Sender, "assistant", StringComparison.Ordinal);
        string? text = content.Text?.Trim();
        TimelineEventKind kind;
        // Unknown events keep whatever text was parsed and fall back to a fixed label only when
        // none exists.
        if (!content.Recognized || (!human && !assistant))
        {
            kind = TimelineEventKind.Unknown;
            metadata["contentState"] = "unrecognized";
            text = string.IsNullOrWhiteSpace(text) ? "Unrecognized Claude content" : text;
        }
        else if (!string.IsNullOrEmpty(text))
            kind = TimelineEventKind.Message;
        else if (attachments.Count > 0)
            kind = TimelineEventKind.Attachment;
        else if (content.Tools.Count > 0)
        {
            kind = TimelineEventKind.SystemNotice;
            text = "Tool use: " + string.Join(", ", content.Tools.Distinct(StringComparer.Ordinal));
        }
        else if (content.Omitted.Count > 0)
        {
            kind = TimelineEventKind.SystemNotice;
            text = "Content not shown: " + string.Join(", ", content.Omitted.Keys.Order(StringComparer.Ordinal));
        }
        else
        {
            kind = TimelineEventKind.SystemNotice;
            text = "Empty message";
            metadata["contentState"] = "empty";
        }
        // Every non-human sender, including unrecognized ones, is marked incoming.
        metadata["direction"] = human ? "outgoing" : "incoming";
        return new TimelineEvent(
            string.IsNullOrWhiteSpace(row.MessageId) ? "r" + row.RowId.ToString(CultureInfo.InvariantCulture) : row.MessageId!,
            conversation.Id, kind,
            MessengerReaderSupport.FromSqliteValue(row.Created),
            human ? "human" : row.Sender,
            human ? "You" : assistant ? AppName : row.Sender,
            human,
            new MessageContent(
                string.IsNullOrEmpty(text) ? null : text,
                Array.Empty<MessageMention>(),
                MessengerReaderSupport.ExtractLinks(text),
                Array.Empty<string>(), attachments, null, metadata),
            null, false, false, null, metadata);
    }

    /// <summary>
    /// Registers one media entry per element of the files JSON array, with id
    /// claude:store:row:index and a name taken from fileName, file_name or name, falling back to
    /// "file-N". Returns true for empty input or an array and false for any other JSON value or
    /// invalid JSON. Re-registering a row writes the same ids again, overwriting the earlier
    /// entries.
    /// </summary>
    private bool RegisterFiles(int storeIndex, long rowId, string? files, List<MessageAttachmentContent> attachments)
    {
        if (string.IsNullOrWhiteSpace(files)) return true;
        try
        {
            using JsonDocument document = JsonDocument.Parse(files);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return false;
            int index = 0;
            foreach (JsonElement reference in document.RootElement.EnumerateArray())
            {
                string? rawFileName = MessengerReaderSupport.JsonString(reference, "fileName") ??
                                      MessengerReaderSupport.JsonString(reference, "file_name") ??
                                      MessengerReaderSupport.JsonString(reference, "name");
                string mediaId = string.Create(
                    CultureInfo.InvariantCulture,
                    $"claude:{storeIndex}:{rowId}:{index}");
                string fileName = MessengerReaderSupport.SafeFileName(
                    rawFileName,
                    "file-" + index.ToString(CultureInfo.InvariantCulture));
                string? mime = MessengerReaderSupport.JsonString(reference, "mimeType") ??
                               MessengerReaderSupport.JsonString(reference, "mime_type") ??
                               MessengerReaderSupport.MimeFromName(fileName);
                _media[mediaId] = new ClaudeMedia(fileName, mime);
                attachments.Add(new MessageAttachmentContent(
                    mediaId, fileName, mime, null, null,
                    MessageAttachmentContent.RemoteOnlyFields));
                // The index advances for every element, named or not, so media ids stay aligned
                // with array positions.
                ++index;
            }
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses the id format built by RegisterFiles, reads that row's files column under the store
    /// gate and re-registers all of the row's files, so the caller's second lookup can succeed. A
    /// malformed id, a store index beyond the list or a store without a files column returns
    /// without effect, and the caller then reports Missing. NumberStyles.None rejects a sign, so
    /// the store index cannot be negative.
    /// </summary>
    private async Task LoadMediaRowAsync(string mediaId, CancellationToken cancellationToken)
    {
        string[] parts = mediaId.Split(':');
        if (parts.Length != 4 || !string.Equals(parts[0], "claude", StringComparison.Ordinal) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int storeIndex) ||
            storeIndex >= _stores.Count ||
            !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long rowId))
            return;
        ClaudeStore store = _stores[storeIndex];
        if (store.Columns.MessageFiles is null) return;
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? files;
        try
        {
            using SqliteCommand command = store.Database.Connection.CreateCommand();
            command.CommandText =
                $"SELECT {MessengerReaderSupport.Quote(store.Columns.MessageFiles)} FROM {MessengerReaderSupport.Quote(store.Columns.MessagesTable)} WHERE rowid = $row;";
            command.Parameters.AddWithValue("$row", rowId);
            // A NULL column or a missing row is not a string, so files becomes null and
            // RegisterFiles registers nothing.
            files = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        }
        finally
        {
            store.Gate.Release();
        }
        RegisterFiles(storeIndex, rowId, files, new List<MessageAttachmentContent>());
    }

    /// <summary>
    /// Content is either a JSON string, taken whole, or an array of blocks: strings and text blocks
    /// are joined with blank lines, dropping empty pieces; tool_use and server_tool_use record the
    /// tool name, and any other type is counted by name ("unknown" when absent). Example: ["hi",
    /// {"type":"text","text":"there"}, {"type":"thinking"}] gives "hi\n\nthere" with thinking:1
    /// omitted. Other JSON values, invalid JSON or nesting deeper than 128 give Recognized false.
    /// </summary>
    internal static ContentParts ParseContent(string? json)
    {
        var omitted = new Dictionary<string, int>(StringComparer.Ordinal);
        var tools = new List<string>();
        if (string.IsNullOrWhiteSpace(json)) return new ContentParts(null, tools, omitted, false);
        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 128
            });
            JsonElement root = document.RootElement;
            if (root.ValueKind == JsonValueKind.String)
                return new ContentParts(root.GetString(), tools, omitted, true);
            if (root.ValueKind != JsonValueKind.Array)
                return new ContentParts(null, tools, omitted, false);
            var pieces = new List<string?>();
            foreach (JsonElement element in root.EnumerateArray())
            {
                if (element.ValueKind == JsonValueKind.String)
                {
                    pieces.Add(element.GetString());
                    continue;
                }
                string kind = MessengerReaderSupport.JsonString(element, "type") ?? "unknown";
                if (kind == "text" && MessengerReaderSupport.JsonString(element, "text") is { } text)
                    pieces.Add(text);
                else if (kind is "tool_use" or "server_tool_use")
                    tools.Add(MessengerReaderSupport.JsonString(element, "name") ?? kind);
                else
                    omitted[kind] = omitted.GetValueOrDefault(kind) + 1;
            }
            // If every piece was empty the text is "" rather than null, which ToTimeline treats
            // the same as no text.
            return new ContentParts(
                pieces.Count == 0 ? null : string.Join("\n\n", pieces.Where(static value => value is { Length: > 0 })),
                tools, omitted, true);
        }
        catch (JsonException)
        {
            return new ContentParts(null, tools, omitted, false);
        }
    }

    /// <summary>
    /// Recognized false means the content shape was not understood; Text can still be null when
    /// Recognized is true, for example for an array of tool blocks only.
    /// </summary>
    internal sealed record ContentParts(
        string? Text,
        IReadOnlyList<string> Tools,
        IReadOnlyDictionary<string, int> Omitted,
        bool Recognized);

    /// <summary>
    /// Finds the conversations and messages tables ignoring case, but keeps their stored names for
    /// SQL. Each missing required column is reported as table.column. Optional columns resolve to
    /// null, and the message id column prefers uuid over id. The dictionary values are what later
    /// get quoted into queries.
    /// </summary>
    private static async Task<(ClaudeColumns? Columns, string? Failure, long RecognizedTables)> ResolveColumnsAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
        string? conversations = tables.FirstOrDefault(static name => name.Equals("conversations", StringComparison.OrdinalIgnoreCase));
        string? messages = tables.FirstOrDefault(static name => name.Equals("messages", StringComparison.OrdinalIgnoreCase));
        if (conversations is null || messages is null)
            return (null, "it has no conversations and messages tables.", 0);

        IReadOnlyDictionary<string, string> conversation =
            await MessengerReaderSupport.TableColumnsAsync(connection, conversations, cancellationToken).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> message =
            await MessengerReaderSupport.TableColumnsAsync(connection, messages, cancellationToken).ConfigureAwait(false);
        string[] missing = RequiredConversationColumns
            .Where(name => !conversation.ContainsKey(name)).Select(name => conversations + "." + name)
            .Concat(RequiredMessageColumns.Where(name => !message.ContainsKey(name)).Select(name => messages + "." + name))
            .ToArray();
        if (missing.Length > 0)
            return (null, "it is missing required columns: " + string.Join(", ", missing) + ".", 0);
        // Selecting rowid fails on a SQLite WITHOUT ROWID table, and timeline paging and media
        // reloads depend on rowid, so such a store is rejected here.
        try
        {
            using var rowid = connection.CreateCommand();
            rowid.CommandText = "SELECT rowid FROM " + MessengerReaderSupport.Quote(messages) + " LIMIT 0;";
            await rowid.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            return (null, "its messages table has no rowid for stable paging.", 0);
        }

        var columns = new ClaudeColumns(
            conversations, messages,
            conversation["id"], conversation["name"],
            conversation.GetValueOrDefault("model"),
            conversation["createdAt"], conversation["updatedAt"],
            conversation.GetValueOrDefault("isTemporary"),
            conversation.GetValueOrDefault("isStarred"),
            message["conversationId"], message["sender"], message["createdAt"],
            message["content"], message.GetValueOrDefault("files"),
            message.GetValueOrDefault("uuid") ?? message.GetValueOrDefault("id"));
        // Every table besides the two interpreted ones is counted as unknown.
        return (columns, null, tables.Count - 2);
    }

    /// <summary>
    /// Used by both the timeline query and the index query; they must agree so cursors and the
    /// index's choice of newest message match.
    /// </summary>
    private static string SortKeyExpression(string alias, ClaudeColumns columns) =>
        "COALESCE(CAST(" + alias + "." + MessengerReaderSupport.Quote(columns.MessageCreated) + " AS TEXT), '')";

    /// <summary>
    /// A missing optional column becomes literal NULL, so the select keeps its column positions.
    /// </summary>
    private static string Optional(string alias, string? column) =>
        column is null ? "NULL" : alias + "." + MessengerReaderSupport.Quote(column);

    /// <summary>
    /// Actual table and column names as found in one store; nullable members are optional columns.
    /// </summary>
    private sealed record ClaudeColumns(
        string ConversationsTable,
        string MessagesTable,
        string ConversationId,
        string ConversationName,
        string? ConversationModel,
        string ConversationCreated,
        string ConversationUpdated,
        string? ConversationTemporary,
        string? ConversationStarred,
        string MessageConversation,
        string MessageSender,
        string MessageCreated,
        string MessageContent,
        string? MessageFiles,
        string? MessageId);

    /// <summary>
    /// Only a name and MIME type are known; no bytes exist for any attachment.
    /// </summary>
    private sealed record ClaudeMedia(string FileName, string? MimeType);

    /// <summary>
    /// Owns one opened database, its resolved columns and backup path, and a one-slot semaphore
    /// that every query on its connection must hold.
    /// </summary>
    private sealed class ClaudeStore : IAsyncDisposable
    {
        public ClaudeStore(
            MessengerSqliteDatabase database,
            ClaudeColumns columns,
            string relativePath)
        {
            Database = database;
            Columns = columns;
            RelativePath = relativePath;
            Gate = new SemaphoreSlim(1, 1);
        }

        public MessengerSqliteDatabase Database { get; }

        public ClaudeColumns Columns { get; }

        public string RelativePath { get; }

        public SemaphoreSlim Gate { get; }

        /// <summary>
        /// Waiting on the gate first keeps disposal from closing the connection under a running
        /// query; the semaphore itself is disposed last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try { await Database.DisposeAsync().ConfigureAwait(false); }
            finally { Gate.Release(); Gate.Dispose(); }
        }
    }

    /// <summary>
    /// Id is store-qualified, while RawId is the store's own value used in queries; SortKey is
    /// derived from LatestTime.
    /// </summary>
    private sealed record ConversationEntry(
        string Id,
        int StoreIndex,
        string RawId,
        string Title,
        string? Model,
        DateTimeOffset? Created,
        DateTimeOffset? LatestTime,
        string SortKey,
        string? LatestPreview,
        bool IsTemporary,
        bool IsStarred,
        bool HasMetadata,
        long MessageCount);

    /// <summary>
    /// SortKey is the text produced by SortKeyExpression and goes into cursors; Created keeps the
    /// raw SQLite value for FromSqliteValue.
    /// </summary>
    private sealed record MessageRow(
        long RowId,
        string SortKey,
        string? Sender,
        string? Content,
        string? Files,
        object? Created,
        string? MessageId);
}
