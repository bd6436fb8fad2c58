/*
 * Reads DeepSeek chat history from SQLite databases in a backup's app container and serves it
 * through the IMessengerAdapter interface. DiscoverAsync picks up to eight Documents .db files and
 * keeps those whose chat_session_list table has the needed columns. It then builds an in-memory
 * index once, with one entry per session holding the chain of message ids along that chat's
 * current branch. Timelines are read on demand from each session's own chat_message_ table and
 * kept in a small recently-used cache. Timeline reads of a store's single connection go one at a
 * time through that store's semaphore, and disposing the adapter closes every store.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class DeepSeekMessengerAdapter : IMessengerAdapter
{
    private const string BundleIdentifier = "com.deepseek.chat";
    private const string AppName = "DeepSeek";
    /// <summary>
    /// Each session in chat_session_list keeps its messages in its own table, named by this prefix
    /// plus the session id; for example, session abc lives in chat_message_abc.
    /// </summary>
    private const string SessionsTable = "chat_session_list";
    private const string SessionTablePrefix = "chat_message_";
    /// <summary>
    /// Prefix for the ids of the notice events that stand in for chats with no readable messages,
    /// so they never collide with real message ids.
    /// </summary>
    private const string NoticePrefix = "deepseek-notice:";
    private readonly IReadOnlyList<DeepSeekStore> _stores;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string? _appVersion;
    /// <summary>
    /// BuildIndexAsync fills these counters and ProbeAsync reports them: message tables with
    /// unrecognized columns, messages whose role is neither USER nor ASSISTANT, and rows left off
    /// each chat's current branch.
    /// </summary>
    private long _unknownTables;
    private long _unknownRecords;
    private long _offBranch;
    /// <summary>
    /// Set by DiscoverAsync when more store files matched than the eight that were read.
    /// </summary>
    private bool _truncated;
    /// <summary>
    /// A table is read only if these columns exist. The other columns each lookup asks for are
    /// optional and are selected as SQL NULL when absent.
    /// </summary>
    private static readonly string[] RequiredSessionColumns = ["id", "title"];
    private static readonly string[] RequiredMessageColumns = ["id", "parentId", "role", "content"];
    /// <summary>
    /// _conversations is sorted newest first once BuildIndexAsync ends and drives paging. _byId
    /// maps the composite store:session id to the same entries for direct lookup.
    /// </summary>
    private readonly List<ConversationEntry> _conversations = [];
    private readonly Dictionary<string, ConversationEntry> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Attachment details registered by Files while timelines are built, so a media id resolves
    /// only after its chat's events have been produced. Guarded by _cacheGate.
    /// </summary>
    private readonly Dictionary<string, DeepSeekMedia> _media = new(StringComparer.Ordinal);
    /// <summary>
    /// Recently used timelines, most recent first, capped at eight chats by EventsAsync. Item1 is
    /// the conversation id and Item2 its event list.
    /// </summary>
    private readonly LinkedList<(string, IReadOnlyList<TimelineEvent>)> _cache = new();
    /// <summary>
    /// One lock guards both _cache and _media, since timelines may be built for several callers at
    /// once.
    /// </summary>
    private readonly Lock _cacheGate = new();
    private bool _disposed;
    private DeepSeekMessengerAdapter(
        IReadOnlyList<DeepSeekStore> stores,
        IReadOnlyList<MessengerContainer> containers,
        string? appVersion)
    {
        _stores = stores;
        _containers = containers;
        _appVersion = appVersion;
        // Every store kept by discovery adds its schema hash, so any of them identifies this
        // adapter; Fingerprint below reports only the first store's hash.
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>(stores.Select(store => store.Database.Schema.Sha256),
            StringComparer.Ordinal);
    }

    public MessengerAppId App => MessengerAppId.DeepSeek;

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }

    private string Fingerprint => _stores[0].Database.Schema.Sha256;

    /// <summary>
    /// Matches a .db file directly inside Documents, in any letter case. Files in deeper folders,
    /// such as Documents/x/y.db, do not match.
    /// </summary>
    [GeneratedRegex("^Documents/[^/]+\\.db$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex StorePath();

    /// <summary>
    /// Returns Ready only when at least one store has a usable chat list and its index builds.
    /// Otherwise it reports the most specific failure seen: a schema mismatch first, then a file
    /// that would not open, then absence. The finally block disposes any database not handed to an
    /// adapter, so on failure the caller owns nothing.
    /// </summary>
    internal static async Task<MessengerStoreDiscovery> DiscoverAsync(
        IReadOnlyList<MessengerContainer> containers,
        string? appVersion,
        IBackupCatalog catalog,
        MessengerProtectedDatabaseMaterializer databases,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(containers);
        ArgumentNullException.ThrowIfNull(catalog); ArgumentNullException.ThrowIfNull(databases);
        var chosen = await FindStoreFilesAsync(catalog, containers, cancellationToken).ConfigureAwait(false);
        var stores = new List<DeepSeekStore>();
        // mismatchedFingerprint keeps the first reason text and mismatchedColumns the first schema
        // hash of a rejected store, matching the order of NewSchema's arguments. Table counts are
        // summed across all rejected stores.
        string? mismatchedFingerprint = null, mismatchedColumns = null;
        long mismatchedTables = 0;
        var damaged = false;
        var succeeded = false;
        try
        {
            foreach (var entry in chosen.Entries)
            {
                MessengerSqliteDatabase database;
                // A file that cannot be opened only marks the set as damaged; the remaining files
                // are still tried.
                try
                {
                    database = await databases.OpenPlainAsync(entry, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException)
                {
                    damaged = true;
                    continue;
                }

                DeepSeekColumns? columns = null;
                string? unsupportedColumns = null;
                var tables = (IReadOnlyList<string>)Array.Empty<string>();
                try
                {
                    tables = await MessengerReaderSupport.TableNamesAsync(database.Connection,
                        cancellationToken).ConfigureAwait(false);
                    // A database without chat_session_list leaves both columns and the reason
                    // null. It is dropped quietly and counts toward neither the mismatch outcome
                    // nor the damaged one.
                    if (tables.Contains(SessionsTable, StringComparer.Ordinal))
                        (columns, unsupportedColumns) = await ResolveSessionColumnsAsync(database.Connection,
                            cancellationToken).ConfigureAwait(false);
                }
                catch (SqliteException exception)
                {
                    unsupportedColumns = $"its tables could not be inspected ({exception.SqliteErrorCode.ToString(CultureInfo.InvariantCulture)}).";
                }

                // Each rejected database is disposed here, because only stores added to the list
                // are cleaned up later.
                if (columns is null)
                {
                    if (unsupportedColumns is not null)
                    {
                        mismatchedFingerprint ??= unsupportedColumns;
                        mismatchedColumns ??= database.Schema.Sha256;
                        mismatchedTables += database.Schema.TableCount;
                    }

                    await database.DisposeAsync().ConfigureAwait(false);
                    continue;
                }

                stores.Add(new DeepSeekStore(database, columns, entry.RelativePath,
                    tables.ToHashSet(StringComparer.Ordinal)));
            }

            // Outcome order example: if one file failed to open and another has a chat list
            // missing title, the result is NewSchema, not Damaged.
            if (stores.Count == 0)
            {
                if (mismatchedFingerprint is not null)
                {
                    return MessengerStoreDiscovery.NewSchema(
                        $"DeepSeek's chat database is readable SQLite, but {mismatchedFingerprint} Valdetec will not guess at records; all files remain available in File System.",
                        mismatchedColumns, mismatchedTables);
                }

                return damaged
                    ? MessengerStoreDiscovery.Damaged("DeepSeek's chat database is present, but its private session copy could not be opened as ordinary SQLite. Valdetec did not interpret records; all files remain available in File System.")
                    : MessengerStoreDiscovery.StoreNotBackedUp("DeepSeek's app container is present, but no chat list (a Documents database with chat_session_list) is included in this backup. DeepSeek keeps chat history on its servers, so this does not mean the account has no chats. All included files remain available in File System.");
            }

            // The truncation flag is carried into the adapter so ProbeAsync can say that only
            // eight files were read.
            var adapter = new DeepSeekMessengerAdapter(stores, containers, appVersion) { _truncated = chosen.Truncated };
            try
            {
                await adapter.BuildIndexAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SqliteException exception) when (!SqliteInterrupt.IsInterrupt(exception))
            {
                // A read error while building the index means the columns exist but the rows do
                // not fit the expected shape. Interrupts are not caught here and reach the caller,
                // and the finally block disposes the stores.
                return MessengerStoreDiscovery.NewSchema(
                    "DeepSeek's chat database has the expected chat list, but its rows could not be read with the recognized column contract. Valdetec will not guess at records; all files remain available in File System.",
                    stores[0].Database.Schema.Sha256, stores[0].Database.Schema.TableCount);
            }

            // From this point the stores belong to the adapter, so the finally block leaves them
            // open.
            succeeded = true;
            return MessengerStoreDiscovery.Ready(adapter);
        }
        finally
        {
            if (!succeeded)
            {
                foreach (var store in stores) await store.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Lists at most eight matching .db files across the containers; the returned set also says
    /// whether more existed.
    /// </summary>
    private static Task<MessengerContainerFileSet> FindStoreFilesAsync(
        IBackupCatalog catalog,
        IReadOnlyList<MessengerContainer> containers,
        CancellationToken cancellationToken) =>
        MessengerReaderSupport.FindFilesAsync(catalog, containers, ".db",
            entry => StorePath().IsMatch(entry.RelativePath), maximumEntries: 8, cancellationToken);

    /// <summary>
    /// Builds the status text from counters gathered when the index was built. withMessages counts
    /// chats whose current branch has at least one message. The eight in the last sentence is the
    /// same cap that FindStoreFilesAsync applies.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var withMessages = _conversations.Count(item => item.PathIds.Count > 0);
        return Task.FromResult(new MessengerProbeResult(App, BundleIdentifier, _appVersion, Fingerprint,
            MessengerSchemaState.Recognized, MessengerProtectedStoreState.NotRequired,
            MessengerCompleteness.PartialSynchronizedCache, _containers, UnknownCountsAreExact: true, _unknownTables,
            _unknownRecords,
            "DeepSeek chats are readable from the app's local database (" +
            $"{_conversations.Count.ToString(CultureInfo.InvariantCulture)} chats). " +
            "DeepSeek keeps chat history on its servers and keeps messages on the phone only for some chats: " +
            $"{withMessages.ToString(CultureInfo.InvariantCulture)} of {_conversations.Count.ToString(CultureInfo.InvariantCulture)} have " +
            "messages in this backup; the others show their title only. " +
            "DeepSeek does not store a time for each message, only when each chat started and last changed. " +
            "Uploaded files are listed by name only; their bytes are not in the backup." +
            (_offBranch > 0
                ? " Each chat shows its current branch; " + _offBranch.ToString(CultureInfo.InvariantCulture) +
                  " earlier edited or regenerated messages on other branches remain in the database."
                : string.Empty) +
            (_unknownRecords > 0
                ? " " + _unknownRecords.ToString(CultureInfo.InvariantCulture) +
                  " messages have a role Valdetec does not recognize; they are shown as unrecognized content and counted as unknown records."
                : string.Empty) +
            (_unknownTables > 0
                ? " " + _unknownTables.ToString(CultureInfo.InvariantCulture) +
                  " chat tables have columns Valdetec does not recognize and are not interpreted; they remain available in File System."
                : string.Empty) +
            (_truncated ? $" More than {8.ToString(CultureInfo.InvariantCulture)} DeepSeek databases exist; only the first {8.ToString(CultureInfo.InvariantCulture)} were read." : string.Empty)));
    }

    /// <summary>
    /// Advertises fixed node kinds, event kinds, search fields and export formats; none of them
    /// depend on the data read.
    /// </summary>
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind> { MessengerNodeKind.Inbox, MessengerNodeKind.Conversation },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message,
                TimelineEventKind.Attachment,
                TimelineEventKind.SystemNotice,
                TimelineEventKind.Unknown,
            },
            new HashSet<string>(["text", "sender", "conversation", "attachment"], StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Text, MessengerExportFormat.RichHtmlSingleFile,
                MessengerExportFormat.Json, MessengerExportFormat.Csv,
                MessengerExportFormat.OriginalMedia, MessengerExportFormat.RichHtmlPortableFolder,
            },
            MessengerCompleteness.PartialSynchronizedCache));
    }

    /// <summary>
    /// The tree is flat: one inbox node at the top level holds every chat. Any parent id or cursor
    /// asks for a level or page that does not exist, so an empty page comes back.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        if (parentNodeId is not null || after is not null)
        {
            return Task.FromResult(new MessengerPage<MessengerNode>(
                Array.Empty<MessengerNode>(), null));
        }

        return Task.FromResult(new MessengerPage<MessengerNode>(
            [new MessengerNode(
                "inbox", null, MessengerNodeKind.Inbox, "Chats", null, null, _conversations.Count,
                false, false, false, MessengerReaderSupport.EmptyFields)],
            null));
    }

    /// <summary>
    /// Keyset paging over _conversations, which is sorted by sort key and then id, both descending.
    /// A null parent and the inbox parent both mean all chats.
    /// </summary>
    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        if (parentNodeId is not null && !string.Equals(parentNodeId, "inbox", StringComparison.Ordinal))
        {
            return Task.FromResult(new MessengerPage<ConversationSummary>(
                Array.Empty<ConversationSummary>(), null));
        }

        // The cursor carries the sort key and id of the last chat returned. Only chats strictly
        // after it in that descending order pass the filter.
        var cursor = after is null ? (ValueTuple<string, string>?)null : MessengerReaderSupport.ParseCursor(after, AppName);
        var rows = _conversations.Where(item => !cursor.HasValue ||
            string.CompareOrdinal(item.SortKey, cursor.Value.Item1) < 0 ||
            (string.Equals(item.SortKey, cursor.Value.Item1, StringComparison.Ordinal) &&
             string.CompareOrdinal(item.Id, cursor.Value.Item2) < 0)).Take(limit + 1).ToArray();
        // One extra row is fetched to learn whether another page exists. With limit 2 and five
        // chats, three rows come back; the page is rows 0 and 1, and the cursor is built from row
        // 1.
        var next = rows.Length > limit
            ? MessengerReaderSupport.Cursor(rows[limit - 1].SortKey, rows[limit - 1].Id) : null;
        return Task.FromResult(new MessengerPage<ConversationSummary>(
            [.. rows.Take(limit).Select(ToSummary)], next));
    }

    /// <summary>
    /// Events are held oldest first, but pages are returned newest first, walking backward by
    /// offset. The cursor's first part is the offset of the oldest event already returned.
    /// </summary>
    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId, MessengerCursor? before, int limit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        MessengerReaderSupport.ValidateLimit(limit);
        if (!_byId.TryGetValue(conversationId, out var conversation))
            return new MessengerPage<TimelineEvent>(Array.Empty<TimelineEvent>(), null);
        var events = await EventsAsync(conversation, cancellationToken).ConfigureAwait(false);
        // Without a cursor, the page ends at the newest event.
        var offset = events.Count;
        if (before is not null)
        {
            // NumberStyles.None accepts only digits, so signs and spaces are rejected. Zero-padded
            // values such as 0000000015 parse to 15.
            if (!int.TryParse(MessengerReaderSupport.ParseCursor(before, AppName).Item1,
                    NumberStyles.None, CultureInfo.InvariantCulture, out offset) ||
                offset < 0 || offset > events.Count)
            {
                throw new ArgumentException("The DeepSeek timeline cursor is invalid.", nameof(before));
            }
        }

        // Example with 25 events and limit 10: the first page is events 15 to 24 reversed, with
        // cursor 15. The second is events 5 to 14, with cursor 5. The third is events 0 to 4 with
        // no cursor, because start reaches zero.
        var start = Math.Max(0, offset - limit);
        var page = events.Skip(start).Take(offset - start).Reverse().ToArray();
        // The cursor's second part is the id of the oldest event on this page; only the offset is
        // read back.
        var next = start > 0
            ? MessengerReaderSupport.Cursor(start.ToString("D10", CultureInfo.InvariantCulture), events[start].Id)
            : null;
        return new MessengerPage<TimelineEvent>(page, next);
    }

    /// <summary>
    /// Only chats with messages on their current branch are enumerated, so title-only notice events
    /// are never searched. Each chat's events come through the same cache that timelines use.
    /// </summary>
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var conversation in _conversations.Where(item => item.PathIds.Count > 0))
        {
            foreach (var item in await EventsAsync(conversation, cancellationToken).ConfigureAwait(false))
                yield return MessengerReaderSupport.ToSearchDocument(item);
        }
    }

    /// <summary>
    /// Every result is Unsupported because file bytes are never in the store. A media id registered
    /// by Files carries its name, type and size; any other id gets a generic reference.
    /// </summary>
    public Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        cancellationToken.ThrowIfCancellationRequested();
        DeepSeekMedia? item;
        // Read under _cacheGate because Files may be adding entries from another timeline build at
        // the same time.
        using (_cacheGate.EnterScope()) _media.TryGetValue(mediaId, out item);
        return Task.FromResult(item is null
            ? new MessengerMedia(mediaId, MessengerMediaState.Unsupported, "attachment", null, null, null,
                null, "This DeepSeek file reference is not present in the local chat store.")
            : new MessengerMedia(mediaId, MessengerMediaState.Unsupported, item.FileName, item.MimeType,
                item.ByteLength, null, null, "DeepSeek keeps uploaded files on its servers. Its local chat store " +
                "records only the file's name and size, so the file's bytes are not part of this backup. " +
                "Valdetec does not download remote content."));
    }

    /// <summary>
    /// Yields one record per timeline event, oldest first, each with its attachments resolved
    /// through ResolveMediaAsync. A conversation id that is not indexed yields nothing.
    /// </summary>
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string? conversationId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!_byId.TryGetValue(conversationId!, out var conversation)) yield break;
        var events = await EventsAsync(conversation, cancellationToken).ConfigureAwait(false);
        foreach (var item in events)
        {
            var media = new List<MessengerMedia>();
            foreach (var attachment in item.Content?.Attachments ?? [])
                media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
            yield return new MessengerExportRecord(item, media, Fingerprint,
                MessengerCompleteness.PartialSynchronizedCache);
        }
    }


    /// <summary>
    /// A second call returns at once. Each store waits for its own gate before closing its
    /// connection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var store in _stores) await store.DisposeAsync().ConfigureAwait(false);
    }


    /// <summary>
    /// Checks chat_session_list for the required columns and names every missing one in a reason
    /// sentence, such as "its chat list is missing required columns: chat_session_list.title."
    /// DiscoverAsync later places that text inside the NewSchema message. Optional columns resolve
    /// to null when absent.
    /// </summary>
    private static async Task<(DeepSeekColumns? Columns, string? Unsupported)> ResolveSessionColumnsAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        var session = await MessengerReaderSupport.TableColumnsAsync(connection, SessionsTable,
            cancellationToken).ConfigureAwait(false);
        var missing = RequiredSessionColumns.Where(name => !session.ContainsKey(name))
            .Select(name => "chat_session_list." + name).ToArray();
        if (missing.Length > 0)
            return (null, "its chat list is missing required columns: " + string.Join(", ", missing) + ".");
        return (new DeepSeekColumns(session["id"], session["title"],
            session.GetValueOrDefault("createdAt"), session.GetValueOrDefault("updatedAt"),
            session.GetValueOrDefault("currentMessageId"), session.GetValueOrDefault("agentId"),
            session.GetValueOrDefault("seqId")), null);
    }

    /// <summary>
    /// Runs once during discovery, before the adapter is returned, so it reads without taking the
    /// store gates. For each store it reads every session row, then builds each session's branch
    /// from its message table. Finally it sorts all chats newest first.
    /// </summary>
    private async Task BuildIndexAsync(CancellationToken cancellationToken)
    {
        for (var storeIndex = 0; storeIndex < _stores.Count; storeIndex++)
        {
            var store = _stores[storeIndex];
            var columns = store.Columns;
            var sessions = new List<SessionRow>();
            using (var command = store.Database.Connection.CreateCommand())
            {
                // Absent optional columns are selected as the NULL literal, so positions 0 to 5
                // stay fixed for the reader below whatever the schema holds.
                command.CommandText = $"SELECT {MessengerReaderSupport.Quote(columns.Id)}, {MessengerReaderSupport.Quote(columns.Title)}, {Optional(columns.Created)}, {Optional(columns.Updated)},\r\n       {Optional(columns.CurrentMessage)}, {Optional(columns.Agent)}\r\nFROM {MessengerReaderSupport.Quote(SessionsTable)}\r\nWHERE {MessengerReaderSupport.Quote(columns.Id)} IS NOT NULL;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var id = MessengerReaderSupport.GetText(reader, 0);
                    // Rows whose id reads as empty text are skipped, since the id names both the
                    // message table and the conversation.
                    if (string.IsNullOrEmpty(id)) continue;
                    sessions.Add(new SessionRow(id, MessengerReaderSupport.GetText(reader, 1),
                        MessengerReaderSupport.FromSqliteValue(reader.GetValue(2)),
                        MessengerReaderSupport.FromSqliteValue(reader.GetValue(3)),
                        MessengerReaderSupport.GetText(reader, 4), MessengerReaderSupport.GetText(reader, 5)));
                }
            }

            foreach (var session in sessions)
            {
                var table = SessionTablePrefix + session.Id;
                MessageColumns? messageColumns = null;
                var tree = MessageTree.Empty;
                // A session without its own table is still listed, with an empty tree, and later
                // shows the title-only notice.
                if (store.Tables.Contains(table))
                {
                    messageColumns = await ResolveMessageColumnsAsync(store.Database.Connection, table,
                        cancellationToken).ConfigureAwait(false);
                    // A table missing id, parentId, role or content is counted as unknown and not
                    // read; the chat still keeps its title.
                    if (messageColumns is null) _unknownTables++;
                    else
                    {
                        tree = await ReadTreeAsync(store.Database.Connection, messageColumns,
                            session.CurrentMessageId, cancellationToken).ConfigureAwait(false);
                        _offBranch += tree.OffBranch;
                        _unknownRecords += tree.UnknownRoles;
                    }
                }

                // Chats with no update time sort by their creation time. If both are missing,
                // latest is null and is passed to TimeSortKey as is.
                var latest = session.Updated ?? session.Created;
                // The id prefixes the store index; for example, session abc in the second store
                // becomes 1:abc, so equal session ids in different databases stay apart.
                var entry = new ConversationEntry(
                    storeIndex.ToString(CultureInfo.InvariantCulture) + ":" + session.Id, storeIndex, session.Id,
                    string.IsNullOrWhiteSpace(session.Title) ? "Untitled chat" : session.Title.Trim(),
                    session.Created, latest, MessengerReaderSupport.TimeSortKey(latest),
                    session.Agent, messageColumns, tree.PathIds, tree.OffBranch, tree.LatestPreview,
                    store.Tables.Contains(table));
                // If a session id repeats within one store, its first row is kept.
                if (_byId.TryAdd(entry.Id, entry)) _conversations.Add(entry);
            }
        }

        // Sorts descending by sort key, breaking ties by descending id. ListConversationsAsync's
        // cursor depends on this order.
        _conversations.Sort((left, right) =>
        {
            var time = string.CompareOrdinal(right.SortKey, left.SortKey);
            return time != 0 ? time : string.CompareOrdinal(right.Id, left.Id);
        });
    }

    /// <summary>
    /// Returns null when any required message column is missing, which marks the table as
    /// unrecognized. Optional columns resolve to null.
    /// </summary>
    private static async Task<MessageColumns?> ResolveMessageColumnsAsync(
        SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        var columns = await MessengerReaderSupport.TableColumnsAsync(connection, table, cancellationToken)
            .ConfigureAwait(false);
        if (RequiredMessageColumns.Any(name => !columns.ContainsKey(name))) return null;
        return new MessageColumns(table, columns["id"], columns["parentId"], columns["role"], columns["content"],
            columns.GetValueOrDefault("thinkContent"), columns.GetValueOrDefault("thinkTime"),
            columns.GetValueOrDefault("files"), columns.GetValueOrDefault("status"),
            columns.GetValueOrDefault("searchResult"));
    }

    /// <summary>
    /// A row whose id is the text of long.MinValue, or whose parent is the text of long.MaxValue,
    /// is treated as a root placeholder. It is left out of the tree, so it never appears in a path
    /// or counts as off-branch.
    /// </summary>
    private static bool IsRootPlaceholder(string id, string parent) =>
        id == long.MinValue.ToString(CultureInfo.InvariantCulture) ||
        parent == long.MaxValue.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Rebuilds the parent links of one chat. Returns the path from root to the chosen leaf, the
    /// number of kept rows off that path, a preview, and the count of rows with an unrecognized
    /// role.
    /// </summary>
    private static async Task<MessageTree> ReadTreeAsync(
        SqliteConnection connection, MessageColumns columns, string? currentMessageId,
        CancellationToken cancellationToken)
    {
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new List<string>();
        var previews = new Dictionary<string, string>(StringComparer.Ordinal);
        var unknownRoles = 0;
        using (var command = connection.CreateCommand())
        {
            // Only the first 400 characters of content are fetched for previews. The role test
            // runs in SQL and yields 1 or 0 after trimming and upper-casing. Ordering by id and
            // then rowid makes the first copy of a repeated id the one kept.
            command.CommandText = $"SELECT {MessengerReaderSupport.Quote(columns.Id)}, {MessengerReaderSupport.Quote(columns.Parent)}, substr({MessengerReaderSupport.Quote(columns.Content)}, 1, 400),\r\n       upper(trim(CAST({MessengerReaderSupport.Quote(columns.Role)} AS TEXT))) IN ('USER', 'ASSISTANT')\r\nFROM {MessengerReaderSupport.Quote(columns.Table)} ORDER BY {MessengerReaderSupport.Quote(columns.Id)}, rowid;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var id = MessengerReaderSupport.GetText(reader, 0);
                var parent = MessengerReaderSupport.GetText(reader, 1);
                // Empty ids, repeated ids and root placeholders are skipped before anything is
                // counted.
                if (string.IsNullOrEmpty(id) || parents.ContainsKey(id) || IsRootPlaceholder(id, parent)) continue;
                parents[id] = parent; previews[id] = MessengerReaderSupport.GetText(reader, 2);
                // Counted over all kept rows, off-branch rows included.
                if (MessengerReaderSupport.GetInt64(reader, 3) == 0) unknownRoles++;
                order.Add(id);
            }
        }

        if (order.Count == 0) return MessageTree.Empty;
        // The leaf is the session's current message if that id exists in the table. Otherwise it
        // is the last id in read order that no row names as its parent. If every id is some row's
        // parent, it is the last id read.
        var leaf = currentMessageId is not null && parents.ContainsKey(currentMessageId)
            ? currentMessageId
            : order.LastOrDefault(id => !parents.Values.Contains(id, StringComparer.Ordinal)) ?? order[^1];
        var path = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var cursor = leaf;
        // Walks parent links toward the root. The walk stops at a parent that is not a kept id,
        // such as an empty value or a placeholder, and the seen set stops it on a cycle. Example:
        // 2's parent is 1, 3 and 4 both have parent 2, and current is 4; the path is 1, 2, 4 with
        // one off-branch row.
        while (cursor is not null && parents.TryGetValue(cursor, out var parent) && seen.Add(cursor))
        {
            path.Add(cursor); cursor = parent;
        }

        path.Reverse();
        // The preview is the newest non-blank message on the path, trimmed and cut to 240
        // characters.
        var preview = path.Select(id => previews[id]).LastOrDefault(text => !string.IsNullOrWhiteSpace(text));
        return new MessageTree(path, order.Count - path.Count,
            preview is null ? null : MessengerReaderSupport.Truncate(preview.Trim(), 240), unknownRoles);
    }

    /// <summary>
    /// Returns a chat's events from the cache when present and moves that entry to the front.
    /// Otherwise it builds them outside the lock, since the read may wait on the store gate and the
    /// database. It then inserts them at the front and drops the oldest entries beyond eight.
    /// </summary>
    private async Task<IReadOnlyList<TimelineEvent>> EventsAsync(
        ConversationEntry conversation, CancellationToken cancellationToken)
    {
        using (_cacheGate.EnterScope())
        {
            for (var node = _cache.First; node is not null; node = node.Next)
            {
                if (!string.Equals(node.Value.Item1, conversation.Id, StringComparison.Ordinal)) continue;
                _cache.Remove(node);
                _cache.AddFirst(node);
                return node.Value.Item2;
            }
        }

        // A chat with no path, or whose table had unrecognized columns, is shown as a single
        // notice event instead of messages.
        IReadOnlyList<TimelineEvent> result = conversation.PathIds.Count == 0 || conversation.Columns is null
            ? [NotOnPhoneNotice(conversation)]
            : await ReadEventsAsync(conversation, conversation.Columns, cancellationToken).ConfigureAwait(false);
        using (_cacheGate.EnterScope())
        {
            _cache.AddFirst((conversation.Id, result));
            while (_cache.Count > 8) _cache.RemoveLast();
        }

        return result;
    }

    /// <summary>
    /// Reads every row of the chat's table under the store's gate. It then emits events only for
    /// ids on the current branch, in root-to-leaf order, skipping any id missing from the rows.
    /// </summary>
    private async Task<IReadOnlyList<TimelineEvent>> ReadEventsAsync(
        ConversationEntry conversation, MessageColumns c, CancellationToken cancellationToken)
    {
        var store = _stores[conversation.StoreIndex];
        var rows = new Dictionary<string, MessageRow>(StringComparer.Ordinal);
        // The gate serializes use of the store's one connection among timelines, search and
        // export.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Attach ties the token to the connection, so cancelling interrupts a running query.
            // The resulting interrupt error is rethrown below as a cancellation.
            using var attachment = SqliteInterrupt.Attach(store.Database.Connection, cancellationToken);
            using var command = store.Database.Connection.CreateCommand();
            command.CommandText = $"SELECT {MessengerReaderSupport.Quote(c.Id)}, {MessengerReaderSupport.Quote(c.Role)}, {MessengerReaderSupport.Quote(c.Content)}, {Optional(c.Thinking)}, {Optional(c.ThinkTime)},\r\n       {Optional(c.Files)}, {Optional(c.Status)}, {Optional(c.SearchResult)}\r\nFROM {MessengerReaderSupport.Quote(c.Table)};";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var id = MessengerReaderSupport.GetText(reader, 0);
                if (!string.IsNullOrEmpty(id))
                {
                    // The first row read for an id wins. Think time is kept only when its column
                    // holds a value.
                    rows.TryAdd(id, new MessageRow(id, MessengerReaderSupport.GetText(reader, 1),
                        MessengerReaderSupport.GetText(reader, 2), MessengerReaderSupport.GetText(reader, 3),
                        reader.IsDBNull(4) ? null : MessengerReaderSupport.GetInt64(reader, 4),
                        MessengerReaderSupport.GetText(reader, 5), MessengerReaderSupport.GetText(reader, 6),
                        MessengerReaderSupport.GetText(reader, 7)));
                }
            }
        }
        catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
        {
            throw new OperationCanceledException("The DeepSeek chat read was cancelled.", exception,
                cancellationToken);
        }
        finally { store.Gate.Release(); }

        // Room for two events per message, since an assistant reply may add a reasoning event
        // before its answer.
        var events = new List<TimelineEvent>(conversation.PathIds.Count * 2);
        foreach (var id in conversation.PathIds)
        {
            if (rows.TryGetValue(id, out var row)) AddEvents(conversation, row, events);
        }

        return events;
    }

    /// <summary>
    /// Turns one stored message into one or two events: an optional reasoning event for assistant
    /// rows with thinking text, then the message itself. No event has a time, because the store
    /// keeps none per message; the timeState metadata records this.
    /// </summary>
    private void AddEvents(
        ConversationEntry conversation, MessageRow row, List<TimelineEvent> events)
    {
        var role = row.Role?.Trim() ?? string.Empty;
        // Roles are matched after trimming and ignoring case, the same test ReadTreeAsync applied
        // in SQL.
        var outgoing = role.Equals("USER", StringComparison.OrdinalIgnoreCase);
        var assistant = role.Equals("ASSISTANT", StringComparison.OrdinalIgnoreCase);
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["role"] = role.Length == 0 ? "unknown" : role, ["direction"] = outgoing ? "outgoing" : "incoming",
            ["timeState"] = "not-retained"
        };
        if (!string.IsNullOrWhiteSpace(row.Status)) metadata["status"] = row.Status;
        if (assistant && !string.IsNullOrWhiteSpace(row.Thinking))
        {
            // A missing or non-positive think time falls back to the plain label. Example: 12
            // gives Thought for 12 seconds, and 1 gives Thought for 1 second.
            var seconds = row.ThinkSeconds is > 0 and var value ? value : 0;
            var label = seconds > 0
                ? "Thought for " + seconds.ToString(CultureInfo.InvariantCulture) + " second" +
                  (seconds == 1 ? string.Empty : "s")
                : "Thinking";
            // The reasoning event copies the metadata as it stands here, including status but not
            // the search result count added later.
            var reasoningMetadata = new Dictionary<string, string>(metadata, StringComparer.Ordinal)
            {
                ["part"] = "reasoning"
            };
            var reasoning = label + "\n\n" + row.Thinking.Trim();
            events.Add(new TimelineEvent(
                row.Id + ":thinking", conversation.Id, TimelineEventKind.Message, null,
                "assistant", AppName, false, new MessageContent(reasoning, [], [], [], [], null,
                    reasoningMetadata), row.Id, false, false, null, reasoningMetadata));
        }

        var files = Files(conversation, row);
        var searchLinks = SearchLinks(row.SearchResult, out var sourceCount);
        if (sourceCount > 0) metadata["searchResults"] = sourceCount.ToString(CultureInfo.InvariantCulture);
        var text = row.Content?.Trim();
        var kind = TimelineEventKind.Message;
        // Kind is chosen in order. An unrecognized role always gives Unknown with fallback text.
        // Otherwise, text gives Message, attachments alone give Attachment, and nothing at all
        // gives a notice marked empty.
        if (!outgoing && !assistant)
        {
            kind = TimelineEventKind.Unknown;
            metadata["contentState"] = "unrecognized";
            text = string.IsNullOrWhiteSpace(text) ? "Unrecognized DeepSeek content" : text;
        }
        else if (!string.IsNullOrEmpty(text))
        {
            kind = TimelineEventKind.Message;
        }
        else if (files.Count > 0)
        {
            kind = TimelineEventKind.Attachment;
        }
        else
        {
            kind = TimelineEventKind.SystemNotice;
            text = assistant ? "No answer was saved for this message" : "Empty message";
            metadata["contentState"] = "empty";
        }

        // Sender id and name follow the role: user and You, assistant and DeepSeek, or the raw
        // role text for anything else. Links from the text and from search results are merged,
        // with exact duplicates removed.
        events.Add(new TimelineEvent(
            row.Id, conversation.Id, kind, null, outgoing ? "user" : assistant ? "assistant" : role,
            outgoing ? "You" : assistant ? AppName : role, outgoing,
            new MessageContent(string.IsNullOrEmpty(text) ? null : text,
                Array.Empty<MessageMention>(),
                [.. MessengerReaderSupport.ExtractLinks(text).Concat(searchLinks).Distinct(StringComparer.Ordinal)],
                Array.Empty<string>(), files, null, metadata),
            null, false, false, null, metadata));
    }

    /// <summary>
    /// Parses the row's files JSON into attachments and registers each under a media id for
    /// ResolveMediaAsync. Blank text, a non-array root, or JSON that does not parse gives no
    /// attachments.
    /// </summary>
    private List<MessageAttachmentContent> Files(ConversationEntry conversation, MessageRow row)
    {
        var result = new List<MessageAttachmentContent>();
        if (string.IsNullOrWhiteSpace(row.Files)) return result;
        try
        {
            using var document = JsonDocument.Parse(row.Files);
            if (document.RootElement.ValueKind != JsonValueKind.Array) return result;
            var index = 0;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                // Three spellings of each field are tried in turn, and the first one present wins.
                var name = MessengerReaderSupport.JsonString(item, "file_name") ??
                    MessengerReaderSupport.JsonString(item, "fileName") ??
                    MessengerReaderSupport.JsonString(item, "name");
                var size = MessengerReaderSupport.JsonInt64(item, "file_size") ??
                    MessengerReaderSupport.JsonInt64(item, "fileSize") ??
                    MessengerReaderSupport.JsonInt64(item, "size");
                // A missing or unusable name falls back to file-<index>; for example, file-2 for
                // the third entry.
                var safe = MessengerReaderSupport.SafeFileName(name, "file-" + index.ToString(CultureInfo.InvariantCulture));
                // Example: entry 0 of message 42 in chat 0:abc gets deepseek:0:abc:42:0. The index
                // counts every array element, named or not.
                var mediaId = string.Create(CultureInfo.InvariantCulture,
                    $"deepseek:{conversation.Id}:{row.Id}:{index}");
                var mime = MessengerReaderSupport.MimeFromName(safe);
                using (_cacheGate.EnterScope()) _media[mediaId] = new DeepSeekMedia(safe, mime, size);
                // Marked remote-only because the bytes are never in the backup; image types are
                // labelled Photo.
                var attachmentMetadata = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["availability"] = "remote-only",
                    ["mediaLabel"] = mime?.StartsWith("image/", StringComparison.Ordinal) == true ? "Photo" : "File"
                };
                result.Add(new MessageAttachmentContent(mediaId, safe, mime, size, null,
                    attachmentMetadata));
                index++;
            }
        }
        catch (JsonException) { }

        return result;
    }

    /// <summary>
    /// Accepts either an object whose results property is an array, or a top-level array. count is
    /// every entry seen, while the list holds only absolute http or https url values. JSON that
    /// does not parse returns an empty list.
    /// </summary>
    private static List<string> SearchLinks(string? json, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(json)) return [];
        var result = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(json);
            var rows = document.RootElement.ValueKind == JsonValueKind.Object &&
                       document.RootElement.TryGetProperty("results", out var results) &&
                       results.ValueKind == JsonValueKind.Array
                ? results.EnumerateArray()
                : document.RootElement.ValueKind == JsonValueKind.Array
                    ? document.RootElement.EnumerateArray()
                    : default;
            foreach (var row in rows)
            {
                count++;
                var url = MessengerReaderSupport.JsonString(row, "url");
                if (url is not null && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    uri.Scheme is "http" or "https") result.Add(url);
            }
        }
        catch (JsonException) { return []; }

        return result;
    }

    /// <summary>
    /// The text tells two cases apart: a table that exists but has unrecognized columns, or
    /// messages that are not on the phone. The second case also covers a present table whose branch
    /// came out empty. The notice carries the chat's latest time, since messages have none.
    /// </summary>
    private static TimelineEvent NotOnPhoneNotice(ConversationEntry conversation)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["contentState"] = "not-retained"
        };
        var state = conversation.HasTable && conversation.Columns is null
            ? "Valdetec does not recognize how this chat's messages are stored, so they are not shown. " +
              "The chat's table is still in File System."
            : "DeepSeek kept only this chat's title on the phone. Its messages " +
              "are stored on DeepSeek's servers, so they are not in this backup.";
        return new TimelineEvent(NoticePrefix + conversation.Id, conversation.Id,
            TimelineEventKind.SystemNotice, conversation.LatestTime, null, null, false,
            new MessageContent(state, Array.Empty<MessageMention>(), Array.Empty<string>(),
                Array.Empty<string>(), Array.Empty<MessageAttachmentContent>(), null, metadata), null,
            false, false, null, metadata);
    }

    /// <summary>
    /// messageCount is the length of the current branch, not the table's row count; off-branch rows
    /// are reported separately. Chats with no local messages get a fixed preview and a
    /// localMessages marker.
    /// </summary>
    private ConversationSummary ToSummary(ConversationEntry item)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["assistant"] = AppName, ["messageCount"] = item.PathIds.Count.ToString(CultureInfo.InvariantCulture),
            ["unreadState"] = "not-retained",
            ["sourcePath"] = _stores[item.StoreIndex].RelativePath
        };
        if (item.PathIds.Count == 0) metadata["localMessages"] = "none";
        if (item.OffBranch > 0) metadata["offBranchMessages"] = item.OffBranch.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(item.Agent)) metadata["agent"] = item.Agent;
        if (item.Created is { } created) metadata["createdAt"] = created.ToString("O", CultureInfo.InvariantCulture);
        return new ConversationSummary(item.Id, "inbox", item.Title, [AppName], null, item.LatestTime,
            item.PathIds.Count == 0 ? "Messages kept on DeepSeek's servers" : item.LatestPreview, 0, false,
            false, false, null, MessengerCompleteness.PartialSynchronizedCache, metadata);
    }

    /// <summary>
    /// Quotes a resolved column name, or yields the SQL NULL literal for an absent one, so column
    /// positions in a SELECT stay fixed.
    /// </summary>
    private static string Optional(string? column) => column is null ? "NULL" : MessengerReaderSupport.Quote(column);

    /// <summary>
    /// Actual column names found in chat_session_list; each optional one is null when the table
    /// lacks it.
    /// </summary>
    private sealed record DeepSeekColumns(
        string Id, string Title, string? Created, string? Updated, string? CurrentMessage,
        string? Agent, string? Sequence);

    /// <summary>
    /// Resolved column names of one chat_message_ table, together with the table name itself, used
    /// to build that table's SELECTs.
    /// </summary>
    private sealed record MessageColumns(
        string Table, string Id, string Parent, string Role, string Content, string? Thinking,
        string? ThinkTime, string? Files, string? Status, string? SearchResult);

    private sealed record SessionRow(
        string Id, string Title, DateTimeOffset? Created, DateTimeOffset? Updated,
        string? CurrentMessageId, string? Agent);

    /// <summary>
    /// PathIds run root to leaf along the chat's current branch; Empty stands for a chat with no
    /// readable messages.
    /// </summary>
    private sealed record MessageTree(
        IReadOnlyList<string> PathIds, int OffBranch, string? LatestPreview, int UnknownRoles)
    {
        public static readonly MessageTree Empty = new([], 0, null, 0);
    }

    private sealed record MessageRow(
        string Id, string? Role, string? Content, string? Thinking, long? ThinkSeconds,
        string? Files, string? Status, string? SearchResult);

    /// <summary>
    /// Id is the store index and session id joined by a colon; RawId is the session id alone.
    /// HasTable records whether the message table existed, even when its columns were not
    /// recognized.
    /// </summary>
    private sealed record ConversationEntry(
        string Id, int StoreIndex, string RawId, string Title, DateTimeOffset? Created,
        DateTimeOffset? LatestTime, string SortKey, string? Agent, MessageColumns? Columns,
        IReadOnlyList<string> PathIds, int OffBranch, string? LatestPreview, bool HasTable);

    private sealed record DeepSeekMedia(string FileName, string? MimeType, long? ByteLength);

    /// <summary>
    /// Owns one opened database, its resolved columns, its path in the container, and the table
    /// names found at discovery. Its gate lets only one read use the connection at a time.
    /// </summary>
    private sealed class DeepSeekStore(
        MessengerSqliteDatabase database, DeepSeekColumns columns, string relativePath,
        IReadOnlySet<string> tables) : IAsyncDisposable
    {
        public MessengerSqliteDatabase Database { get; } = database;

        public DeepSeekColumns Columns { get; } = columns;

        public string RelativePath { get; } = relativePath;

        public IReadOnlySet<string> Tables { get; } = tables;

        public SemaphoreSlim Gate { get; } = new(1, 1);

        /// <summary>
        /// Waits for the gate so a read in progress finishes before the connection closes, then
        /// releases and disposes the semaphore.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try { await Database.DisposeAsync().ConfigureAwait(false); }
            finally { Gate.Release(); Gate.Dispose(); }
        }
    }
}
