/*
 * Reads Viber's Contacts.data SQLite store from a backup and serves its conversations, message
 * timelines, search documents, exports and attachment files through the messenger adapter
 * interface. DiscoverAsync finds exactly one store and opens it. It then maps the store's actual
 * table and column names into a ViberSchema and builds an in-memory index of members,
 * conversations and unrecognized-row counts before it hands the adapter out. Conversation lists
 * come from that sorted index. Timelines are queried page by page under a one-slot semaphore, so
 * only one query uses the single connection at a time. Attachment references are registered while
 * timeline rows are converted, so ResolveMediaAsync and OpenMediaAsync find a media id only after
 * a page containing it has been read.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Native Viber chat reader for its Core Data message store (Contacts.data).
///
/// Text, visible service metadata, attachment references, synchronized Recents
/// call metadata, coordinates and chronology are read from rows that satisfy
/// every required column contract and whose conversation can be joined to an
/// existing conversation row. Attachment references stay metadata only unless
/// the referenced file is present in the backup. All other tables remain
/// available and counted. Records without content Valdetec recognizes and rows
/// without a joinable conversation are never converted into chat messages.
/// </summary>
internal sealed partial class ViberMessengerAdapter : IMessengerAdapter
{
    /// <summary>
    /// Also the single entry of BundleIdentifiers.
    /// </summary>
    public const string BundleIdentifier = "com.viber";
    private const string AppName = "Viber";
    /// <summary>
    /// The adapter owns this connection once DiscoverAsync succeeds, and DisposeAsync closes it.
    /// </summary>
    private readonly MessengerSqliteDatabase _database;
    /// <summary>
    /// Holds the actual table and column names resolved at discovery; a null optional member makes
    /// the queries emit NULL in its place or skip its join.
    /// </summary>
    private readonly ViberSchema _schema;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    /// <summary>
    /// Counts message rows with no recognized content or no joinable conversation. BuildIndexAsync
    /// sets it once and ProbeAsync reports it.
    /// </summary>
    private long _unknownRecords;
    /// <summary>
    /// Counts tables that are neither interpreted nor Core Data "Z_" bookkeeping tables;
    /// DiscoverAsync sets it through the object initializer.
    /// </summary>
    private long _unknownTables;
    private bool _disposed;
    /// <summary>
    /// One-slot gate that serializes every timeline query and disposal on the shared connection, so
    /// a page read never overlaps another command or the closing of the connection.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by member Z_PK. BuildIndexAsync fills it once, and it supplies participant labels,
    /// direct-chat addresses and sender phones.
    /// </summary>
    private readonly Dictionary<long, ViberMember> _members = [];
    /// <summary>
    /// After BuildIndexAsync this list is sorted newest first by SortKey, with ties going to the
    /// higher RowId; the cursor filter in ListConversationsAsync depends on that order.
    /// </summary>
    private readonly List<ConversationEntry> _conversations = [];
    /// <summary>
    /// Holds the same entries as _conversations, keyed by the decimal Z_PK string that serves as
    /// the conversation id.
    /// </summary>
    private readonly Dictionary<string, ConversationEntry> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// ToTimeline fills it for each attachment row it converts, keyed "viber:" plus the message
    /// Z_PK. ResolveMediaAsync reads it without taking the gate.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ViberMedia> _media = new(StringComparer.Ordinal);

    /// <summary>
    /// If any of these columns is absent, ResolveSchemaAsync rejects the store; all other message
    /// columns are optional.
    /// </summary>
    private static readonly string[] RequiredMessageColumns =
        ["Z_PK", "ZCONVERSATION", "ZDATE", "ZSTATE", "ZTEXT"];

    private static readonly string[] RequiredConversationColumns = ["Z_PK", "ZNAME"];

    /// <summary>
    /// Only DiscoverAsync constructs the adapter, after the schema has resolved; the index stays
    /// empty until BuildIndexAsync runs.
    /// </summary>
    private ViberMessengerAdapter(
        MessengerSqliteDatabase database,
        ViberSchema schema,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files)
    {
        _database = database;
        _schema = schema;
        _containers = containers;
        _appVersion = appVersion;
        _catalog = catalog;
        _files = files;
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        // The fingerprint is the schema hash of the opened database, the same value ProbeAsync
        // reports and export records carry.
        SchemaFingerprints = new HashSet<string>([database.Schema.Sha256], StringComparer.Ordinal);
    }

    public MessengerAppId App => MessengerAppId.Viber;

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }

    /// <summary>
    /// Matches a path that ends in com.viber/database/Contacts.data, either at its start or after a
    /// slash, in any letter case. "Library/com.viber/database/Contacts.data" matches;
    /// "xcom.viber/database/Contacts.data" does not, because only a slash or nothing may come
    /// before com.viber.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"(^|/)com\.viber/database/Contacts\.data$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex StorePath();

    /// <summary>
    /// Returns a ready adapter only when exactly one store is found, it opens as plain SQLite, it
    /// passes the schema contract, and indexing raises no non-interrupt SQLite error. Every other
    /// outcome is a StoreNotBackedUp or NewSchema result explaining why no records were
    /// interpreted.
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
        MessengerContainerFileSet found = await MessengerReaderSupport.FindFilesAsync(
            catalog,
            containers,
            "Contacts.data",
            entry => StorePath().IsMatch(entry.RelativePath),
            maximumEntries: 8,
            cancellationToken).ConfigureAwait(false);
        // No match is reported as a store that was not backed up, kept separate from schema
        // problems.
        if (found.Entries.Count == 0)
        {
            return MessengerStoreDiscovery.StoreNotBackedUp(
                "Viber's containers are present, but no com.viber/database/Contacts.data " +
                    "message database is included in this backup. This does not mean the account " +
                    "has no history; all included files remain available in File System.");
        }

        // More than one candidate store is refused rather than choosing one of them.
        if (found.Entries.Count > 1)
        {
            return MessengerStoreDiscovery.NewSchema(
                "Viber's containers hold more than one com.viber/database/Contacts.data store, " +
                    "so Valdetec cannot tell which one is current and will not merge or guess. " +
                    "All files remain available in File System.");
        }

        MessengerSqliteDatabase database;
        try
        {
            database = await databases.OpenPlainAsync(
                found.Entries[0],
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or SqliteException)
        {
            // Only IO, invalid-data and SQLite failures while opening are reported as an
            // unreadable store; other exceptions propagate to the caller.
            return MessengerStoreDiscovery.NewSchema(
                "Viber's com.viber/database/Contacts.data is present, but it is not readable as " +
                    "ordinary SQLite. Its format or protection has not been fingerprinted; " +
                    "Valdetec did not interpret records, and all files remain available in File System.");
        }

        // Ownership flag: the finally block closes the database on every exit except a successful
        // return, after which the adapter owns the connection.
        var keepDatabase = false;
        try
        {
            (ViberSchema? schema, string compatibilityFailure, long unknownTables) =
                await ResolveSchemaAsync(database.Connection, cancellationToken)
                    .ConfigureAwait(false);
            // ResolveSchemaAsync returns a null schema together with a readable reason, which is
            // spliced into this message after "but".
            if (schema == null)
            {
                return MessengerStoreDiscovery.NewSchema(
                    $"Viber's Contacts.data is readable SQLite, but {compatibilityFailure} " +
                        "Valdetec will not guess at records; all files remain available in File System.",
                    database.Schema.Sha256,
                    database.Schema.TableCount,
                    0,
                    false);
            }

            // The unknown-table count goes through the initializer because the constructor does
            // not take it.
            var adapter = new ViberMessengerAdapter(
                database,
                schema,
                containers,
                appVersion,
                catalog,
                databases.FileSystem)
            {
                _unknownTables = unknownTables,
            };
            // The index must be complete before Ready is returned. A SQLite failure here lands in
            // the catch below, and the finally block closes the database.
            await adapter.BuildIndexAsync(cancellationToken).ConfigureAwait(false);
            keepDatabase = true;
            return MessengerStoreDiscovery.Ready(adapter);
        }
        catch (SqliteException exception) when (!SqliteInterrupt.IsInterrupt(exception))
        {
            // A file can pass the SQLite container check while Viber's records
            // still do not satisfy Valdetec's required contract.
            return MessengerStoreDiscovery.NewSchema(
                "Viber's Contacts.data has the expected tables, but its rows could not be read " +
                    "with the recognized column contract. Valdetec will not guess at records; " +
                    "all files remain available in File System.",
                database.Schema.Sha256,
                database.Schema.TableCount,
                0,
                false);
        }
        finally
        {
            if (!keepDatabase)
            {
                await database.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds the warning from counts fixed at discovery. The unknown-record and unknown-table
    /// sentences are added only when their counts are above zero, so a store with 12 conversations
    /// and no unknowns gets just the first two sentences.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var warning =
            "Viber history stored on the phone is readable from Contacts.data (" +
            _conversations.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " conversations). Attachments are shown when their files are in the backup; " +
            "missing files are reported as evicted." +
            (_unknownRecords > 0
                ? " " + _unknownRecords.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " message rows have no content Valdetec recognizes or no conversation; they are counted " +
                    "as unknown records."
                : string.Empty) +
            (_unknownTables > 0
                ? " " + _unknownTables.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " other tables (contacts, settings, stickers and similar) are not interpreted " +
                "as chat history; they remain available in File System."
                : string.Empty);
        return Task.FromResult(new MessengerProbeResult(
            App,
            BundleIdentifier,
            _appVersion,
            _database.Schema.Sha256,
            MessengerSchemaState.Recognized,
            MessengerProtectedStoreState.Available,
            MessengerCompleteness.CompleteLocalStore,
            _containers,
            false,
            _unknownTables,
            _unknownRecords,
            warning));
    }

    /// <summary>
    /// The capabilities are constant for this adapter, and every value of the export-format enum is
    /// offered.
    /// </summary>
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind>
            {
                MessengerNodeKind.Conversation,
                MessengerNodeKind.Folder,
                MessengerNodeKind.Conversation,
            },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message,
                TimelineEventKind.Attachment,
                TimelineEventKind.Location,
                TimelineEventKind.Call,
                TimelineEventKind.SystemNotice,
                TimelineEventKind.SystemNotice,
                TimelineEventKind.Unknown,
            },
            new HashSet<string>(["text", "sender", "conversation", "attachment"], StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>((MessengerExportFormat[])Enum.GetValues(typeof(MessengerExportFormat))),
            MessengerCompleteness.CompleteLocalStore));
    }

    /// <summary>
    /// Exposes a single flat level. Only a request with no parent and no cursor returns the "inbox"
    /// node, which carries the conversation count. Any parent id or cursor gives an empty page, so
    /// there is never a second page.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(parentNodeId == null && after == null
            ? new MessengerPage<MessengerNode>(
                [
                    new MessengerNode(
                        "inbox",
                        null,
                        MessengerNodeKind.Conversation,
                        "Chats",
                        null,
                        null,
                        _conversations.Count,
                        false,
                        false,
                        false,
                        MessengerReaderSupport.EmptyFields),
                ],
                null)
            : new MessengerPage<MessengerNode>([], null));
    }

    /// <summary>
    /// Pages through the presorted in-memory index. A parent id other than null or "inbox" gives an
    /// empty page.
    /// </summary>
    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        if (parentNodeId != null && !string.Equals(parentNodeId, "inbox", StringComparison.Ordinal))
        {
            return Task.FromResult(new MessengerPage<ConversationSummary>([], null));
        }

        (string SortKey, string RowId)? cursor = after == null
            ? null
            : MessengerReaderSupport.ParseCursor(after, AppName);
        // The cursor's row part is the conversation Id, the Z_PK written in decimal, so it parses
        // back to the RowId compared below. long.Parse throws FormatException if that part is not
        // a whole number.
        var cursorRow = cursor is null ? 0 : long.Parse(cursor.Value.RowId, System.Globalization.CultureInfo.InvariantCulture);
        // Keeps entries strictly after the cursor position in the descending list. An entry
        // qualifies on a lower sort key, or on an equal sort key with an id that is numerically
        // lower. It takes one extra entry to detect a further page.
        var page = _conversations
            .Where(item => !cursor.HasValue || string.CompareOrdinal(item.SortKey, cursor.Value.SortKey) < 0 ||
                (string.Equals(item.SortKey, cursor.Value.SortKey, StringComparison.Ordinal) &&
                    item.RowId < cursorRow))
            .Take(limit + 1)
            .ToArray();
        // Example with limit 2: the filter yields three entries A, B and C. C shows that another
        // page exists, so the cursor points at B (index limit − 1), only A and B are returned, and
        // the next call begins strictly after B, at C.
        var next = page.Length > limit
            ? MessengerReaderSupport.Cursor(page[limit - 1].SortKey, page[limit - 1].Id)
            : null;
        var items = new List<ConversationSummary>();
        items.AddRange(page.Take(limit).Select(ToSummary));
        return Task.FromResult(new MessengerPage<ConversationSummary>(items, next));
    }

    /// <summary>
    /// Returns one page of a conversation, newest first, read directly from SQLite under the gate.
    /// An unknown conversation id gives an empty page rather than an error; a malformed cursor
    /// throws ArgumentException.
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
        {
            return new MessengerPage<TimelineEvent>([], null);
        }

        (string SortKey, string RowId)? cursor = before == null
            ? null
            : MessengerReaderSupport.ParseCursor(before, AppName);
        // These defaults are bound even without a cursor; $hasCursor = 0 makes the query ignore
        // them.
        var cursorDate = -1.0;
        long cursorRow = 0;
        if (cursor != null && (!double.TryParse(
                cursor.Value.SortKey,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out cursorDate) ||
            !long.TryParse(
                cursor.Value.RowId,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out cursorRow)))
        {
            throw new ArgumentException("The Viber timeline cursor is invalid.", nameof(before));
        }

        ViberSchema s = _schema;
        // The wait honours cancellation. Once the gate is entered, the finally below always
        // releases it.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using IDisposable? interrupt = SqliteInterrupt.Attach(_database.Connection, cancellationToken);
            using SqliteCommand command = _database.Connection.CreateCommand();

            // A join is added only when ResolveSchemaAsync confirmed both the target table and the
            // message's link column. Joins match on the target's Z_PK, so each message matches at
            // most one attachment or location row.
            var attachmentJoin = s.AttachmentTable != null && s.MessageAttachment != null
                ? $"LEFT JOIN {MessengerReaderSupport.Quote(s.AttachmentTable)} AS a ON a.Z_PK = m.{MessengerReaderSupport.Quote(s.MessageAttachment)}"
                : string.Empty;
            var locationJoin = s.LocationTable != null && s.MessageLocation != null
                ? $"LEFT JOIN {MessengerReaderSupport.Quote(s.LocationTable)} AS l ON l.Z_PK = m.{MessengerReaderSupport.Quote(s.MessageLocation)}"
                : string.Empty;
            // Recents rows are collapsed to one row per referenced message, keeping the largest
            // call type and duration. The LEFT JOIN therefore never duplicates a message, even
            // when several recents point at the same message.
            var recentJoin = s.RecentTable != null
                ? $"""
                   LEFT JOIN (SELECT {MessengerReaderSupport.Quote(s.RecentMessage!)} AS message, max({MessengerReaderSupport.Quote(s.RecentCallType!)}) AS call_type,
                                     max({OptionalColumn(s.RecentDuration)}) AS duration
                              FROM {MessengerReaderSupport.Quote(s.RecentTable)} WHERE {MessengerReaderSupport.Quote(s.RecentMessage!)} IS NOT NULL
                              GROUP BY {MessengerReaderSupport.Quote(s.RecentMessage!)}) AS r ON r.message = m.Z_PK
                   """
                : string.Empty;

            // The column order fixes reader indexes 0 to 16 below. Absent optional columns and
            // joins emit NULL placeholders so positions never shift; without an attachment table,
            // for example, indexes 10 to 12 are NULL. Null dates become -1 both in the select and
            // in the keyset condition, so undated messages sort as oldest and still page
            // consistently.
            command.CommandText =
                $"""
                SELECT m.Z_PK, COALESCE(m.{MessengerReaderSupport.Quote(s.MessageDate)}, -1), m.{MessengerReaderSupport.Quote(s.MessageState)}, m.{MessengerReaderSupport.Quote(s.MessageText)},
                       {Optional("m", s.MessageSender)}, {Optional("m", s.MessageMetadata)}, {Optional("m", s.MessageSystemType)},
                       {Optional("m", s.MessageDeleted)}, {Optional("m", s.MessageTimeBomb)}, {Optional("m", s.MessageLikes)},
                       {(attachmentJoin.Length == 0 ? "NULL, NULL, NULL" : $"a.{MessengerReaderSupport.Quote(s.AttachmentName!)}, {Optional("a", s.AttachmentType)}, {Optional("a", s.AttachmentSize)}")},
                       {(locationJoin.Length == 0 ? "NULL, NULL" : "l." + MessengerReaderSupport.Quote(s.LocationLatitude!) + ", l." + MessengerReaderSupport.Quote(s.LocationLongitude!))},
                       {(recentJoin.Length == 0 ? "NULL, NULL" : "r.call_type, r.duration")}
                FROM {MessengerReaderSupport.Quote(s.MessageTable)} AS m
                {attachmentJoin}
                {locationJoin}
                {recentJoin}
                WHERE m.{MessengerReaderSupport.Quote(s.MessageConversation)} = $conversation
                  AND ($hasCursor = 0 OR COALESCE(m.{MessengerReaderSupport.Quote(s.MessageDate)}, -1) < $date
                       OR (COALESCE(m.{MessengerReaderSupport.Quote(s.MessageDate)}, -1) = $date AND m.Z_PK < $row))
                ORDER BY COALESCE(m.{MessengerReaderSupport.Quote(s.MessageDate)}, -1) DESC, m.Z_PK DESC
                LIMIT $limit;
                """;
            _ = command.Parameters.AddWithValue("$conversation", conversation.RowId);
            _ = command.Parameters.AddWithValue("$hasCursor", cursor == null ? 0 : 1);
            _ = command.Parameters.AddWithValue("$date", cursorDate);
            _ = command.Parameters.AddWithValue("$row", cursorRow);
            // One row beyond the limit is fetched only to learn whether an older page exists.
            _ = command.Parameters.AddWithValue("$limit", limit + 1);

            var rows = new List<MessageRow>(limit + 1);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The argument order matches MessageRow. Column 7 becomes Deleted, where any
                // non-zero value means true.
                rows.Add(new MessageRow(
                    reader.GetInt64(0),
                    reader.IsDBNull(1) ? -1d : Convert.ToDouble(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture),
                    MessengerReaderSupport.GetText(reader, 2),
                    MessengerReaderSupport.GetText(reader, 3),
                    reader.IsDBNull(4) ? null : MessengerReaderSupport.GetInt64(reader, 4),
                    MessengerReaderSupport.GetText(reader, 5),
                    MessengerReaderSupport.GetText(reader, 6),
                    MessengerReaderSupport.GetInt64(reader, 7) != 0,
                    reader.IsDBNull(8) ? null : MessengerReaderSupport.GetInt64(reader, 8),
                    MessengerReaderSupport.GetInt64(reader, 9),
                    MessengerReaderSupport.GetText(reader, 10),
                    MessengerReaderSupport.GetText(reader, 11),
                    reader.IsDBNull(12) ? null : MessengerReaderSupport.GetInt64(reader, 12),
                    reader.IsDBNull(13) ? null : Convert.ToDouble(reader.GetValue(13), System.Globalization.CultureInfo.InvariantCulture),
                    reader.IsDBNull(14) ? null : Convert.ToDouble(reader.GetValue(14), System.Globalization.CultureInfo.InvariantCulture),
                    MessengerReaderSupport.GetText(reader, 15),
                    reader.IsDBNull(16) ? null : MessengerReaderSupport.GetInt64(reader, 16)));
            }

            MessengerCursor? following = null;
            // Example with limit 2: three rows come back, the third is dropped, and the cursor
            // carries the second row's date and Z_PK, so the next query starts strictly below that
            // row.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                double date = rows[^1].RawDate;
                // The "R" round-trip format lets the next call parse back exactly the same double,
                // so the equal-date branch of the keyset condition still matches rows that share
                // this date.
                following = MessengerReaderSupport.Cursor(date.ToString("R", System.Globalization.CultureInfo.InvariantCulture), rows[^1].RowId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            var items = new List<TimelineEvent>();
            // ToTimeline runs inside the gate and registers attachment media ids as a side effect.
            items.AddRange(rows.Select(row => ToTimeline(conversation, row)));
            return new MessengerPage<TimelineEvent>(items, following);
        }
        catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
        {
            // A SQLite error classified as an interrupt is rethrown as cancellation; other SQLite
            // errors propagate unchanged.
            throw new OperationCanceledException(
                "The Viber conversation read was cancelled.",
                exception,
                cancellationToken);
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    /// <summary>
    /// Walks every indexed conversation in sorted order and pages each timeline 250 events at a
    /// time until no cursor remains, so events within each conversation arrive newest first. Each
    /// page takes the gate on its own; the enumeration as a whole does not hold it.
    /// </summary>
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (ConversationEntry conversation in _conversations)
        {
            MessengerCursor? cursor = null;
            do
            {
                MessengerPage<TimelineEvent> page = await GetTimelineAsync(
                    conversation.Id,
                    cursor,
                    250,
                    cancellationToken).ConfigureAwait(false);
                foreach (TimelineEvent item in page.Items)
                {
                    yield return MessengerReaderSupport.ToSearchDocument(item);
                }

                cursor = page.Next;
            }
            while (cursor != null);
        }
    }

    /// <summary>
    /// Resolution depends on ToTimeline having already registered the media id. Until a page
    /// containing the message has been read, the id is reported Missing with a hint to load the
    /// conversation.
    /// </summary>
    public async Task<MessengerMedia> ResolveMediaAsync(
        string mediaId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        if (!_media.TryGetValue(mediaId, out ViberMedia? media))
        {
            return new MessengerMedia(
                mediaId,
                MessengerMediaState.Missing,
                "attachment",
                null,
                null,
                null,
                null,
                "Load the containing conversation before resolving this Viber attachment.");
        }

        // A candidate must lie in one of the adapter's own container domains, carry exactly the
        // registered file name (case-sensitive), and sit outside any "/database/" folder.
        var domains = _containers.Select(container => container.Domain).ToHashSet(StringComparer.Ordinal);
        BackupEntry[] matches = [.. (await _catalog.SearchAsync(
            media.FileName,
            new SearchOptions(null, true, NodeKind.File, 200),
            cancellationToken).ConfigureAwait(false))
            .Where(entry => domains.Contains(entry.Domain) &&
                entry.Name.Equals(media.FileName, StringComparison.Ordinal) &&
                !entry.RelativePath.Contains("/database/", StringComparison.OrdinalIgnoreCase))];
        // Paths containing "Attachments/" sort first. A candidate is accepted when it is the only
        // match or lies under such a path. Two matches both outside Attachments/ count as
        // ambiguous and stay Missing; two matches with one under Attachments/ resolve to that one.
        BackupEntry? preferred = matches
            .OrderBy(entry => entry.RelativePath.Contains("Attachments/", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .FirstOrDefault();
        if (preferred != null &&
            (matches.Length == 1 ||
                preferred.RelativePath.Contains("Attachments/", StringComparison.OrdinalIgnoreCase)))
        {
            // The MIME type recorded from the message wins; the backup file's name serves only as
            // a fallback.
            return new MessengerMedia(
                mediaId,
                MessengerMediaState.Resolved,
                preferred.Name,
                media.MimeType ?? MessengerReaderSupport.MimeFromName(preferred.Name),
                preferred.Size,
                preferred.Domain,
                preferred.RelativePath,
                null);
        }

        // The Missing result still carries the registered name, MIME type and size, so exports can
        // describe the absent file.
        return new MessengerMedia(
            mediaId,
            MessengerMediaState.Missing,
            media.FileName,
            media.MimeType,
            media.ByteLength,
            null,
            null,
            "Viber recorded this attachment, but its file is not included in this backup.");
    }

    /// <summary>
    /// Opens only fully resolved media. The entry is looked up again by domain and path, and if it
    /// is no longer found the result is null rather than an exception.
    /// </summary>
    public async Task<Stream?> OpenMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        MessengerMedia media = await ResolveMediaAsync(mediaId, cancellationToken).ConfigureAwait(false);
        if (media.State != MessengerMediaState.Resolved || media.Domain == null || media.RelativePath == null)
        {
            return null;
        }

        BackupEntry? entry = await _catalog.FindAsync(
            media.Domain,
            media.RelativePath,
            cancellationToken).ConfigureAwait(false);
        return entry == null ? null : await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Yields a conversation oldest first even though GetTimelineAsync pages newest first, which is
    /// why it walks the pages twice.
    /// </summary>
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The first pass only records the cursor that starts each page, beginning with null for
        // the newest page. For example, 600 messages give pages of 250, 250 and 100, with cursors
        // [null, c1, c2].
        var cursors = new List<MessengerCursor?> { null };
        MessengerCursor? cursor = null;
        do
        {
            MessengerPage<TimelineEvent> probe = await GetTimelineAsync(
                conversationId,
                cursor,
                250,
                cancellationToken).ConfigureAwait(false);
            cursor = probe.Next;
            if (cursor != null)
            {
                cursors.Add(cursor);
            }
        }
        while (cursor != null);

        // The second pass replays the pages from the last cursor back to null, and each page's
        // items in reverse, so in the example the oldest 100 messages come first, earliest first.
        // Rereading each page also registers its attachment ids before ResolveMediaAsync is called
        // for them.
        for (int pageIndex = cursors.Count - 1; pageIndex >= 0; pageIndex--)
        {
            MessengerPage<TimelineEvent> page = await GetTimelineAsync(
                conversationId,
                cursors[pageIndex],
                250,
                cancellationToken).ConfigureAwait(false);
            for (int index = page.Items.Count - 1; index >= 0; index--)
            {
                TimelineEvent item = page.Items[index];
                var media = new List<MessengerMedia>();
                foreach (MessageAttachmentContent attachment in item.Content?.Attachments ?? [])
                {
                    media.Add(await ResolveMediaAsync(
                        attachment.MediaId,
                        cancellationToken).ConfigureAwait(false));
                }

                yield return new MessengerExportRecord(
                    item,
                    media,
                    _database.Schema.Sha256,
                    MessengerCompleteness.CompleteLocalStore);
            }
        }
    }

    /// <summary>
    /// Calls after the first return at once. Waiting on the gate lets an in-flight timeline query
    /// finish before the connection closes; the gate is then released and disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await _database.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _ = _gate.Release();
            _gate.Dispose();
        }
    }

    /// <summary>
    /// Finds the message and conversation tables by case-insensitive name and checks the required
    /// columns. Each optional table is enabled only when its key columns exist. A null schema
    /// always comes with a reason and zero unknown tables.
    /// </summary>
    private static async Task<(ViberSchema? Schema, string? Failure, long UnknownTables)> ResolveSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        // Returns the table name as the store spells it, so later SQL uses the store's own
        // spelling.
        string? name(string table) => tables.FirstOrDefault(value => value.Equals(table, StringComparison.OrdinalIgnoreCase));
        string? messages = name("ZVIBERMESSAGE");
        string? conversations = name("ZCONVERSATION");
        if (messages == null || conversations == null)
        {
            return (null, "it has no ZVIBERMESSAGE and ZCONVERSATION tables.", 0);
        }

        IReadOnlyDictionary<string, string> m = await MessengerReaderSupport.TableColumnsAsync(
            connection, messages, cancellationToken).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> c = await MessengerReaderSupport.TableColumnsAsync(
            connection, conversations, cancellationToken).ConfigureAwait(false);
        // Lists every missing column qualified by its table, for example "ZVIBERMESSAGE.ZSTATE",
        // so the reason names all gaps at once rather than only the first.
        var missing = RequiredMessageColumns
            .Where(name => !m.ContainsKey(name))
            .Select(name => messages + "." + name)
            .Concat(RequiredConversationColumns
                .Where(name => !c.ContainsKey(name))
                .Select(name => conversations + "." + name))
            .ToArray();
        if (missing.Length != 0)
        {
            return (null, "it is missing required columns: " + string.Join(", ", missing) + ".", 0);
        }

        string? memberTable = name("ZMEMBER");
        // A missing optional table becomes an empty column map, so the checks below simply turn
        // false.
        IReadOnlyDictionary<string, string> member = memberTable == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : await MessengerReaderSupport.TableColumnsAsync(
                connection,
                memberTable,
                cancellationToken).ConfigureAwait(false);
        string? phoneTable = name("ZPHONENUMBER");
        IReadOnlyDictionary<string, string> phone = phoneTable == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : await MessengerReaderSupport.TableColumnsAsync(
                connection,
                phoneTable,
                cancellationToken).ConfigureAwait(false);
        string? attachmentTable = name("ZATTACHMENT");
        IReadOnlyDictionary<string, string> attachment = attachmentTable == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : await MessengerReaderSupport.TableColumnsAsync(
                connection,
                attachmentTable,
                cancellationToken).ConfigureAwait(false);
        string? locationTable = name("ZVIBERLOCATION");
        IReadOnlyDictionary<string, string> location = locationTable == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : await MessengerReaderSupport.TableColumnsAsync(
                connection,
                locationTable,
                cancellationToken).ConfigureAwait(false);
        string? recentTable = name("ZRECENT");
        IReadOnlyDictionary<string, string> recent = recentTable == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : await MessengerReaderSupport.TableColumnsAsync(
                connection,
                recentTable,
                cancellationToken).ConfigureAwait(false);
        // An optional source is enabled only when its key columns exist. Otherwise its schema
        // fields stay null, and the queries substitute NULL or skip the join.
        var hasMember = memberTable != null && member.ContainsKey("Z_PK");
        var hasPhone = phoneTable != null && phone.ContainsKey("ZMEMBER") && phone.ContainsKey("ZPHONE");
        var hasAttachment = attachmentTable != null && attachment.ContainsKey("Z_PK") && attachment.ContainsKey("ZNAME");
        var hasLocation = locationTable != null && location.ContainsKey("Z_PK") &&
            location.ContainsKey("ZLATITUDE") && location.ContainsKey("ZLONGITUDE");
        var hasRecent = recentTable != null && recent.ContainsKey("ZCALLLOGMESSAGE") &&
            recent.ContainsKey("ZCALLTYPE");

        // The values taken from the column maps are what the queries quote as column names. The
        // message-side attachment and location links are kept only when their target table
        // qualified, so no join is built against an unusable table.
        var schema = new ViberSchema(
            MessageTable: messages,
            MessageConversation: m["ZCONVERSATION"],
            MessageDate: m["ZDATE"],
            MessageState: m["ZSTATE"],
            MessageText: m["ZTEXT"],
            MessageSender: m.GetValueOrDefault("ZPHONENUMINDEX"),
            MessageMetadata: m.GetValueOrDefault("ZMETADATA"),
            MessageSystemType: m.GetValueOrDefault("ZSYSTEMTYPE"),
            MessageDeleted: m.GetValueOrDefault("ZBEINGDELETED"),
            MessageTimeBomb: m.GetValueOrDefault("ZTIMEBOMBDURATION"),
            MessageLikes: m.GetValueOrDefault("ZLIKESCOUNT"),
            MessageAttachment: hasAttachment ? m.GetValueOrDefault("ZATTACHMENT") : null,
            MessageLocation: hasLocation ? m.GetValueOrDefault("ZLOCATION") : null,
            ConversationTable: conversations,
            ConversationName: c["ZNAME"],
            ConversationInterlocutor: c.GetValueOrDefault("ZINTERLOCUTOR"),
            ConversationFavorite: c.GetValueOrDefault("ZFAVORITE"),
            MemberTable: hasMember ? memberTable : null,
            MemberFullName: hasMember ? member.GetValueOrDefault("ZDISPLAYFULLNAME") : null,
            MemberShortName: hasMember ? member.GetValueOrDefault("ZDISPLAYSHORTNAME") : null,
            MemberName: hasMember ? member.GetValueOrDefault("ZNAME") : null,
            PhoneTable: hasPhone ? phoneTable : null,
            PhoneMember: hasPhone ? phone["ZMEMBER"] : null,
            PhoneNumber: hasPhone ? phone["ZPHONE"] : null,
            PhoneCanonical: hasPhone ? phone.GetValueOrDefault("ZCANONIZEDPHONENUM") : null,
            AttachmentTable: hasAttachment ? attachmentTable : null,
            AttachmentName: hasAttachment ? attachment["ZNAME"] : null,
            AttachmentType: hasAttachment ? attachment.GetValueOrDefault("ZTYPE") : null,
            AttachmentSize: hasAttachment ? attachment.GetValueOrDefault("ZFILESIZE") : null,
            LocationTable: hasLocation ? locationTable : null,
            LocationLatitude: hasLocation ? location["ZLATITUDE"] : null,
            LocationLongitude: hasLocation ? location["ZLONGITUDE"] : null,
            RecentTable: hasRecent ? recentTable : null,
            RecentMessage: hasRecent ? recent["ZCALLLOGMESSAGE"] : null,
            RecentCallType: hasRecent ? recent["ZCALLTYPE"] : null,
            RecentDuration: hasRecent ? recent.GetValueOrDefault("ZDURATION") : null);

        // These are the tables the adapter actually reads; disabled optional tables drop out as
        // nulls.
        string[] interpreted = [.. new[]
        {
            messages,
            conversations,
            schema.MemberTable,
            schema.PhoneTable,
            schema.AttachmentTable,
            schema.LocationTable,
            schema.RecentTable,
        }.Where(name => name != null).Select(name => name!)];
        // Counts tables that are neither interpreted nor prefixed "Z_" (case-sensitive). For
        // example, with 20 tables, of which four are Z_ bookkeeping tables and five are
        // interpreted, 11 are unknown.
        long unknownTables = tables.Count(name =>
            !interpreted.Contains(name, StringComparer.Ordinal) &&
                !name.StartsWith("Z_", StringComparison.Ordinal));
        return (schema, null, unknownTables);
    }

    /// <summary>
    /// Loads members first, then the distinct senders per conversation, then the conversation rows
    /// with their counts and latest message. It then counts unrecognized message rows and finally
    /// sorts the conversations. Members must load first because conversation labels and addresses
    /// read them.
    /// </summary>
    private async Task BuildIndexAsync(CancellationToken cancellationToken)
    {
        ViberSchema s = _schema;
        SqliteConnection connection = _database.Connection;

        if (s.MemberTable != null)
        {
            using SqliteCommand command = connection.CreateCommand();
            // The phone columns come from the member's phone row with the lowest Z_PK. Without a
            // phone table, two NULLs keep reader indexes 4 and 5 in place.
            var phoneCanonical = s.PhoneTable == null
                ? "NULL, NULL"
                : $"(SELECT {Optional("p", s.PhoneCanonical)} FROM {MessengerReaderSupport.Quote(s.PhoneTable)} AS p WHERE p.{MessengerReaderSupport.Quote(s.PhoneMember!)} = mem.Z_PK ORDER BY p.Z_PK LIMIT 1), " +
                  $"(SELECT p.{MessengerReaderSupport.Quote(s.PhoneNumber!)} FROM {MessengerReaderSupport.Quote(s.PhoneTable)} AS p WHERE p.{MessengerReaderSupport.Quote(s.PhoneMember!)} = mem.Z_PK ORDER BY p.Z_PK LIMIT 1)";
            command.CommandText =
                $"""
                SELECT mem.Z_PK, {Optional("mem", s.MemberFullName)}, {Optional("mem", s.MemberShortName)}, {Optional("mem", s.MemberName)}, {phoneCanonical}
                FROM {MessengerReaderSupport.Quote(s.MemberTable)} AS mem;
                """;
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The name is the first non-blank of the full, short and plain names; the phone
                // takes the canonical number before the raw one.
                string? name = FirstMeaningful(
                    MessengerReaderSupport.GetText(reader, 1),
                    MessengerReaderSupport.GetText(reader, 2),
                    MessengerReaderSupport.GetText(reader, 3));
                string? phone = FirstMeaningful(
                    MessengerReaderSupport.GetText(reader, 4),
                    MessengerReaderSupport.GetText(reader, 5));
                _members[reader.GetInt64(0)] = new ViberMember(name?.Trim(), phone?.Trim());
            }
        }

        // Maps each conversation Z_PK to its distinct non-null sender values in ascending order.
        // It stays empty when the message table has no sender column.
        var senders = new Dictionary<long, List<long>>();
        if (s.MessageSender != null)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                $"""
                SELECT {MessengerReaderSupport.Quote(s.MessageConversation)}, {MessengerReaderSupport.Quote(s.MessageSender)} FROM {MessengerReaderSupport.Quote(s.MessageTable)}
                WHERE {MessengerReaderSupport.Quote(s.MessageConversation)} IS NOT NULL AND {MessengerReaderSupport.Quote(s.MessageSender)} IS NOT NULL
                GROUP BY 1, 2 ORDER BY 1, 2;
                """;
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                long conversation = MessengerReaderSupport.GetInt64(reader, 0);
                if (!senders.TryGetValue(conversation, out List<long>? list))
                {
                    list = [];
                    senders[conversation] = list;
                }

                list.Add(MessengerReaderSupport.GetInt64(reader, 1));
            }
        }

        // Undated messages count as -1, so a dated message always wins the max and the
        // latest-message ordering.
        var latestDate = $"COALESCE(m.{MessengerReaderSupport.Quote(s.MessageDate)}, -1)";
        using (SqliteCommand command = connection.CreateCommand())
        {
            // The subqueries return, per conversation, the message count, the latest coalesced
            // date, and the text of the newest message by date and then Z_PK, matching the
            // timeline order.
            command.CommandText =
                $"""
                SELECT c.Z_PK, c.{MessengerReaderSupport.Quote(s.ConversationName)}, {Optional("c", s.ConversationInterlocutor)}, {Optional("c", s.ConversationFavorite)},
                       (SELECT count(*) FROM {MessengerReaderSupport.Quote(s.MessageTable)} AS m WHERE m.{MessengerReaderSupport.Quote(s.MessageConversation)} = c.Z_PK),
                       (SELECT max({latestDate}) FROM {MessengerReaderSupport.Quote(s.MessageTable)} AS m WHERE m.{MessengerReaderSupport.Quote(s.MessageConversation)} = c.Z_PK),
                       (SELECT m.{MessengerReaderSupport.Quote(s.MessageText)} FROM {MessengerReaderSupport.Quote(s.MessageTable)} AS m WHERE m.{MessengerReaderSupport.Quote(s.MessageConversation)} = c.Z_PK
                        ORDER BY {latestDate} DESC, m.Z_PK DESC LIMIT 1)
                FROM {MessengerReaderSupport.Quote(s.ConversationTable)} AS c;
                """;
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                long rowId = reader.GetInt64(0);
                long? interlocutor = reader.IsDBNull(2) ? null : MessengerReaderSupport.GetInt64(reader, 2);
                // The interlocutor, if not already among the senders, goes to the front.
                // Interlocutor 7 with senders [3, 7] gives [3, 7] and a group; interlocutor 7 with
                // no senders gives [7] and a direct chat; no interlocutor and no senders give an
                // empty list and the Unknown kind.
                var members = new List<long>(senders.GetValueOrDefault(rowId) ?? []);
                if (interlocutor != null && !members.Contains(interlocutor.Value))
                {
                    members.Insert(0, interlocutor.Value);
                }

                // Labels are deduplicated, so two member ids with the same name appear once, while
                // the kind still counts ids.
                var participants = members
                    .Select(MemberLabel)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                MessengerConversationKind kind = members.Count > 1 ? MessengerConversationKind.Group :
                    members.Count == 1 ? MessengerConversationKind.Direct : MessengerConversationKind.Unknown;
                double? rawDate = reader.IsDBNull(5) ? null : Convert.ToDouble(reader.GetValue(5), System.Globalization.CultureInfo.InvariantCulture);
                // A null max (no messages) or the -1 fallback (only undated messages) leaves the
                // latest time empty.
                DateTimeOffset? date = rawDate is >= 0 ? MessengerReaderSupport.FromFlexibleEpoch(rawDate.Value) : null;
                // Uses the stored name, then up to four participant labels, and finally "Viber
                // chat" when there are no participants and the joined labels are blank.
                string? title = FirstMeaningful(MessengerReaderSupport.GetText(reader, 1)?.Trim(), string.Join(", ", participants.Take(4))) ?? "Viber chat";
                string id = rowId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Only direct chats get an address: the phone of their single member, when that
                // member is known.
                string? address = kind == MessengerConversationKind.Direct &&
                    _members.TryGetValue(members[0], out ViberMember? only) ? only.Phone : null;
                string? preview = MessengerReaderSupport.GetText(reader, 6);
                var entry = new ConversationEntry(
                    id,
                    rowId,
                    title,
                    participants,
                    address,
                    date,
                    MessengerReaderSupport.TimeSortKey(date),
                    preview != null && preview.Length > 0 ? MessengerReaderSupport.Truncate(preview.Trim(), 240) : null,
                    kind,
                    MessengerReaderSupport.GetInt64(reader, 3) != 0,
                    MessengerReaderSupport.GetInt64(reader, 4));
                // The first entry for an id wins; a repeat is added to neither collection.
                if (_byId.TryAdd(id, entry))
                {
                    _conversations.Add(entry);
                }
            }
        }

        using (SqliteCommand command = connection.CreateCommand())
        {
            // A row counts as recognized when it has non-blank text or any enabled attachment,
            // location, system type, metadata or recents link.
            var required = new List<string> { "nullif(trim(COALESCE(m." + MessengerReaderSupport.Quote(s.MessageText) + ", '')), '') IS NOT NULL" };
            if (s.MessageAttachment != null)
            {
                required.Add("m." + MessengerReaderSupport.Quote(s.MessageAttachment) + " IS NOT NULL");
            }

            if (s.MessageLocation != null)
            {
                required.Add("m." + MessengerReaderSupport.Quote(s.MessageLocation) + " IS NOT NULL");
            }

            if (s.MessageSystemType != null)
            {
                required.Add("m." + MessengerReaderSupport.Quote(s.MessageSystemType) + " IS NOT NULL");
            }

            if (s.MessageMetadata != null)
            {
                required.Add("m." + MessengerReaderSupport.Quote(s.MessageMetadata) + " IS NOT NULL");
            }

            if (s.RecentTable != null)
            {
                required.Add($"EXISTS (SELECT 1 FROM {MessengerReaderSupport.Quote(s.RecentTable)} AS r WHERE r.{MessengerReaderSupport.Quote(s.RecentMessage!)} = m.Z_PK)");
            }

            // Counts rows that meet none of those conditions, or whose conversation is null or
            // names no conversation row. A row failing both tests is counted once.
            command.CommandText =
                $"""
                SELECT count(*) FROM {MessengerReaderSupport.Quote(s.MessageTable)} AS m
                WHERE NOT ({string.Join(" OR ", required)})
                   OR m.{MessengerReaderSupport.Quote(s.MessageConversation)} IS NULL
                   OR NOT EXISTS (SELECT 1 FROM {MessengerReaderSupport.Quote(s.ConversationTable)} AS c WHERE c.Z_PK = m.{MessengerReaderSupport.Quote(s.MessageConversation)});
                """;
            object? unknown = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            _unknownRecords = Convert.ToInt64(unknown, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Orders newest first by ordinal SortKey, with the higher Z_PK first on ties; the cursor
        // filter in ListConversationsAsync assumes exactly this order.
        _conversations.Sort((left, right) =>
        {
            int comparison = string.CompareOrdinal(right.SortKey, left.SortKey);
            return comparison == 0 ? right.RowId.CompareTo(left.RowId) : comparison;
        });
    }

    /// <summary>
    /// Unknown members, and known members with neither a name nor a phone, fall back to "Viber
    /// member " plus the id, for example "Viber member 42".
    /// </summary>
    private string MemberLabel(long member)
    {
        if (!_members.TryGetValue(member, out ViberMember? value))
        {
            return "Viber member " + member.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return FirstMeaningful(value.Name, value.Phone) ??
            "Viber member " + member.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The unread count is reported as 0 with unreadState "not-retained". The address field is
    /// added only for direct chats that have one.
    /// </summary>
    private ConversationSummary ToSummary(ConversationEntry item)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["messageCount"] = item.MessageCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["isGroup"] = (item.Kind == MessengerConversationKind.Group).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["unreadState"] = "not-retained",
        };
        if (item.Address != null)
        {
            fields["address"] = item.Address;
        }

        return new ConversationSummary(
            item.Id,
            "inbox",
            item.Title,
            item.Participants,
            null,
            item.LatestTime,
            item.LatestPreview,
            0,
            item.IsFavorite,
            false,
            false,
            null,
            MessengerCompleteness.CompleteLocalStore,
            fields,
            item.Kind);
    }

    /// <summary>
    /// Converts one row into an event and picks its kind in a fixed order: call, then non-zero
    /// location, attachment, system type, text, metadata service text or URL, and finally Unknown.
    /// Any attachment is registered in _media as a side effect.
    /// </summary>
    private TimelineEvent ToTimeline(ConversationEntry conversation, MessageRow row)
    {
        // The state string decides direction: "send" and "delivered" are outgoing, "received" is
        // incoming, and anything else, including null, is "unknown-owner".
        var outgoing = row.State is "send" or "delivered";
        var incoming = row.State == "received";
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["direction"] = outgoing ? "outgoing" : incoming ? "incoming" : "unknown-owner",
        };
        if (row.State != null)
        {
            fields["state"] = row.State;
        }

        if (row.TimeBomb is > 0)
        {
            fields["timeBombDuration"] = row.TimeBomb.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (row.Likes > 0)
        {
            fields["likes"] = row.Likes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        (string? serviceText, string? metadataUrl, string? fileName) = ParseMetadata(row.Metadata);
        var attachments = new List<MessageAttachmentContent>();
        // The attachment-table name is preferred for the file searched in the backup, while the
        // display name prefers the metadata FileName. Both pass through SafeFileName, with
        // "attachment-" plus the Z_PK as fallback.
        string? candidateName = FirstMeaningful(row.AttachmentName, fileName);
        if (!string.IsNullOrWhiteSpace(candidateName) && (row.AttachmentName != null || fileName != null))
        {
            string mediaId = "viber:" + row.RowId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string fallbackName = "attachment-" + row.RowId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string exactFileName = MessengerReaderSupport.SafeFileName(candidateName!, fallbackName);
            string displayName = MessengerReaderSupport.SafeFileName(
                FirstMeaningful(fileName, row.AttachmentName) ?? candidateName!,
                fallbackName);
            string? mime = MessengerReaderSupport.MimeFromName(exactFileName) ??
                MessengerReaderSupport.MimeFromName(displayName);
            // Zero or negative sizes become null.
            long? size = row.AttachmentSize is > 0 ? row.AttachmentSize : null;
            // Overwrites any earlier registration for the same message, so rereading a page
            // refreshes the entry.
            _media[mediaId] = new ViberMedia(exactFileName, mime, size);
            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            if (row.AttachmentType != null)
            {
                attributes["attachmentType"] = row.AttachmentType;
            }

            attachments.Add(new MessageAttachmentContent(
                mediaId,
                displayName,
                mime,
                size,
                null,
                attributes));
        }

        string? body = string.IsNullOrWhiteSpace(row.Text) ? null : row.Text;
        TimelineEventKind kind;
        if (row.CallType != null)
        {
            kind = TimelineEventKind.Call;
            // For example, call type "missed" with duration 65 gives "Missed audio call
            // (00:01:05)". A zero or missing duration adds nothing, and the call label replaces
            // any message text.
            string label = CallLabel(row.CallType);
            body = label + (row.CallDuration is > 0
                ? " (" + TimeSpan.FromSeconds(row.CallDuration.Value).ToString("c", System.Globalization.CultureInfo.InvariantCulture) + ")"
                : string.Empty);
            fields["callType"] = row.CallType;
        }
        else if (row.Latitude is double latitude && row.Longitude is double longitude && (latitude != 0 || longitude != 0))
        {
            // Coordinates of exactly 0,0 count as absent. Any text stays the body; otherwise
            // 48.8584, 2.2945 yields "Location: 48.8584, 2.2945" with at most six decimals, while
            // the fields keep the full round-trip values.
            kind = TimelineEventKind.Location;
            body ??= string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Location: {latitude:0.######}, {longitude:0.######}");
            fields["latitude"] = latitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            fields["longitude"] = longitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (attachments.Count > 0)
        {
            kind = TimelineEventKind.Attachment;
        }
        else if (row.SystemType != null)
        {
            // With no text, the system type value itself becomes the body.
            kind = TimelineEventKind.SystemNotice;
            body ??= row.SystemType;
            fields["systemType"] = row.SystemType;
        }
        else
        {
            if (body != null)
            {
                kind = TimelineEventKind.Message;
            }
            else if (serviceText != null || metadataUrl != null)
            {
                // Metadata service text (Text, else Title) is preferred over the metadata URL.
                kind = TimelineEventKind.SystemNotice;
                body = FirstMeaningful(serviceText, metadataUrl);
            }
            else
            {
                kind = TimelineEventKind.Unknown;
                fields["contentState"] = "unrecognized";
            }
        }

        // An incoming row without a sender in a one-participant direct chat gets senderScope
        // "conversation".
        if (!outgoing && !row.Sender.HasValue && conversation.Kind == MessengerConversationKind.Direct &&
            conversation.Participants.Count == 1)
        {
            fields["senderScope"] = "conversation";
        }

        ViberMember? member = row.Sender.HasValue ? _members.GetValueOrDefault(row.Sender.Value) : null;
        // The metadata URL is added to the links extracted from the body only if it is absolute,
        // uses http or https, and is not already listed.
        var links = new List<string>(MessengerReaderSupport.ExtractLinks(body));
        if (metadataUrl != null && !links.Contains(metadataUrl, StringComparer.Ordinal) &&
            Uri.TryCreate(metadataUrl, UriKind.Absolute, out Uri? metadataLink) &&
            metadataLink.Scheme is "http" or "https")
        {
            links.Add(metadataUrl);
        }

        // Sender id, label and phone are omitted for outgoing rows. A negative raw date, including
        // the -1 fallback for undated rows, gives no timestamp. The same fields dictionary
        // instance goes to both the content and the event.
        return new TimelineEvent(
            row.RowId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            conversation.Id,
            kind,
            row.RawDate >= 0 ? MessengerReaderSupport.FromFlexibleEpoch(row.RawDate) : null,
            outgoing || row.Sender == null ? null : row.Sender.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            outgoing || row.Sender == null ? null : MemberLabel(row.Sender.Value),
            outgoing,
            new MessageContent(
                body,
                [],
                links,
                [],
                attachments,
                null,
                fields),
            null,
            false,
            row.Deleted,
            null,
            fields,
            null,
            null,
            outgoing ? null : member?.Phone);
    }

    /// <summary>
    /// Returns three nulls for blank input, for text whose first non-space character is not '{',
    /// and for JSON that fails to parse. Otherwise it returns the service text from "Text" or else
    /// "Title", the "URL" value, and FileName inside "fileInfo".
    /// </summary>
    private static (string? Text, string? Url, string? FileName) ParseMetadata(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{')
        {
            return (null, null, null);
        }

        try
        {
            // Nesting deeper than this limit raises JsonException, which the catch below turns
            // into three nulls.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
            JsonElement root = document.RootElement;
            string? serviceText = FirstMeaningful(
                MessengerReaderSupport.JsonString(root, "Text"),
                MessengerReaderSupport.JsonString(root, "Title"));
            string? url = MessengerReaderSupport.JsonString(root, "URL");
            string? fileName = MessengerReaderSupport.JsonString(
                MessengerReaderSupport.JsonObject(root, "fileInfo"),
                "FileName");
            return (serviceText, url, fileName);
        }
        catch (JsonException)
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Call types not listed here are shown raw; a type "other", for example, becomes "Call
    /// (other)".
    /// </summary>
    private static string CallLabel(string callType) => callType switch
    {
        "missed" => "Missed audio call",
        "missed_with_video" => "Missed video call",
        "outgoing_viber" => "Outgoing audio call",
        "outgoing_viber_with_video" => "Outgoing video call",
        "incoming" => "Incoming audio call",
        "incoming_with_video" => "Incoming video call",
        _ => "Call (" + callType + ")",
    };

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, unchanged and untrimmed, or
    /// null when none qualifies.
    /// </summary>
    private static string? FirstMeaningful(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// A NULL literal keeps the select position when the column is absent.
    /// </summary>
    private static string Optional(string alias, string? column)
        => column == null ? "NULL" : alias + "." + MessengerReaderSupport.Quote(column);

    /// <summary>
    /// Unqualified form for the recents subquery, whose table has no alias.
    /// </summary>
    private static string OptionalColumn(string? column)
        => column == null ? "NULL" : MessengerReaderSupport.Quote(column);

    /// <summary>
    /// Holds the table and column names as the store spells them. The required ones are never null;
    /// a null optional one means that data is read as NULL.
    /// </summary>
    private sealed record ViberSchema(
        string MessageTable,
        string MessageConversation,
        string MessageDate,
        string MessageState,
        string MessageText,
        string? MessageSender,
        string? MessageMetadata,
        string? MessageSystemType,
        string? MessageDeleted,
        string? MessageTimeBomb,
        string? MessageLikes,
        string? MessageAttachment,
        string? MessageLocation,
        string ConversationTable,
        string ConversationName,
        string? ConversationInterlocutor,
        string? ConversationFavorite,
        string? MemberTable,
        string? MemberFullName,
        string? MemberShortName,
        string? MemberName,
        string? PhoneTable,
        string? PhoneMember,
        string? PhoneNumber,
        string? PhoneCanonical,
        string? AttachmentTable,
        string? AttachmentName,
        string? AttachmentType,
        string? AttachmentSize,
        string? LocationTable,
        string? LocationLatitude,
        string? LocationLongitude,
        string? RecentTable,
        string? RecentMessage,
        string? RecentCallType,
        string? RecentDuration);

    /// <summary>
    /// Both values are trimmed when loaded, and either may be null.
    /// </summary>
    private sealed record ViberMember(string? Name, string? Phone);

    /// <summary>
    /// FileName is the sanitized name searched for in the backup catalog; ByteLength is either
    /// positive or null.
    /// </summary>
    private sealed record ViberMedia(string FileName, string? MimeType, long? ByteLength);

    /// <summary>
    /// Id is RowId in decimal. SortKey comes from LatestTime and drives both ordering and paging.
    /// </summary>
    private sealed record ConversationEntry(
        string Id,
        long RowId,
        string Title,
        IReadOnlyList<string> Participants,
        string? Address,
        DateTimeOffset? LatestTime,
        string SortKey,
        string? LatestPreview,
        MessengerConversationKind Kind,
        bool IsFavorite,
        long MessageCount);

    /// <summary>
    /// The fields follow reader columns 0 to 16 of the timeline query in order; RawDate is -1 for
    /// undated rows.
    /// </summary>
    private sealed record MessageRow(
        long RowId,
        double RawDate,
        string? State,
        string? Text,
        long? Sender,
        string? Metadata,
        string? SystemType,
        bool Deleted,
        long? TimeBomb,
        long Likes,
        string? AttachmentName,
        string? AttachmentType,
        long? AttachmentSize,
        double? Latitude,
        double? Longitude,
        string? CallType,
        long? CallDuration);
}
