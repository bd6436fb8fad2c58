/*
 * Reads a Threema chat database from a phone backup without writing to it, and serves it through
 * the messenger-reader interface. DiscoverAsync finds candidate store files, picks one by priority
 * and opens it as plain SQLite. It then resolves the schema and returns either a diagnostic state
 * (not backed up, damaged, unknown schema, Remote Secret) or an adapter whose BuildIndexAsync has
 * loaded contacts, memberships and conversations into memory once. Conversation lists are then
 * paged from memory, while timelines and media blobs are queried on demand through one shared
 * connection that a one-slot semaphore serialises. Building a timeline page registers its media
 * identifiers in a shared map, so an attachment can be resolved or opened only after a page that
 * contains it has been read.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Reads Threema's local chat database without changing it.
///
/// Threema's database is plain SQLite. A store that uses Threema Work's <c>Remote Secret</c> keeps message
/// text, captions, file names and media encrypted with a key that no backup holds, so it is reported as
/// unsupported instead of being read.
/// </summary>
internal sealed partial class ThreemaMessengerAdapter : IMessengerAdapter
{
    /// <summary>
    /// The fallback bundle in DetectBundle and one of the three identifiers every adapter reports
    /// in BundleIdentifiers.
    /// </summary>
    public const string BundleIdentifier = "ch.threema.iapp";
    /// <summary>
    /// IsStore accepts a file with this name only at a container's root or directly inside its
    /// Documents folder.
    /// </summary>
    public const string StoreName = "ThreemaData.sqlite";

    /// <summary>
    /// The app-group container names used by the Threema app variants, in the order their stores are preferred.
    /// </summary>
    public static readonly IReadOnlyList<string> AppGroups = ["group.ch.threema", "group.ch.threema.work", "group.ch.threema.onprem"];

    /// <summary>
    /// Passed with every conversation and timeline cursor to the shared cursor parser.
    /// </summary>
    private const string AppName = "Threema";
    /// <summary>
    /// Relative to the store's own folder: Decode prefixes it with _storeFolder, so a store kept in
    /// Documents resolves its external files under Documents/.ThreemaData_SUPPORT/_EXTERNAL_DATA/.
    /// </summary>
    private const string ExternalDataFolder = ".ThreemaData_SUPPORT/_EXTERNAL_DATA/";

    // A file in the external-data folder is named by a UUID.
    [GeneratedRegex(@"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$", RegexOptions.CultureInvariant)]
    private static partial Regex ExternalName();

    /// <summary>
    /// Ends in one of several states: no store, damaged copy, non-SQLite content, unrecognised
    /// schema, Remote Secret store, or Ready with an indexed adapter. Only the Ready path hands the
    /// opened connection to the adapter. Every other path, including an exception, closes it in the
    /// finally block below. appVersion and names may be null. A null names only means that
    /// address-book names are not added.
    /// </summary>
    internal static async Task<MessengerStoreDiscovery> DiscoverAsync(
        IReadOnlyList<MessengerContainer> containers,
        string? appVersion,
        IBackupCatalog catalog,
        MessengerProtectedDatabaseMaterializer databases,
        AddressBookNames? names,
        CancellationToken cancellationToken)
    {
        // Only the collections and services that are used on every path are checked. The two
        // optional arguments are allowed to be null.
        ArgumentNullException.ThrowIfNull(containers);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(databases);

        // Collects every entry in the given containers whose name is StoreName and that passes
        // IsStore. This can be more than one file when several Threema variants or an old
        // Documents copy are present.
        var files = await MessengerReaderSupport.FindFilesAsync(
                catalog,
                containers,
                StoreName,
                IsStore,
                16,
                cancellationToken)
            .ConfigureAwait(false);
        // No matching entry means nothing was opened, so the method can return without any
        // cleanup.
        if (files.Entries.Count == 0)
            return MessengerStoreDiscovery.StoreNotBackedUp(
                "Threema's containers are present, but no ThreemaData.sqlite message database is " +
                "included in this backup. Threema normally includes it; a Threema Work administrator " +
                "can turn that off. This does not mean the account has no history; all included files " +
                "remain available in File System.");

        // The lowest StorePriority wins, and ordinal domain order breaks ties so the choice is
        // stable. For example, a root store in group.ch.threema.work (priority 1) beats a
        // Documents copy in group.ch.threema (priority 4).
        var entry = files.Entries.OrderBy(StorePriority).ThenBy(entry => entry.Domain, StringComparer.Ordinal).First();
        // Built only when more than one store exists. For example, with three entries it reads " 2
        // other Threema stores are also in this backup…", and with two it uses the singular "store
        // is".
        var otherStoresNote = files.Entries.Count > 1
            ? string.Create(
                CultureInfo.InvariantCulture,
                $" {files.Entries.Count - 1} other Threema {(files.Entries.Count == 2 ? "store is" : "stores are")} also in this backup (another Threema app, or an older copy in the app's Documents folder); Valdetec shows the current one and leaves the rest in File System.")
            : null;
        // Declared outside the try so that the later try/finally can dispose it. From here on,
        // this method owns the connection until the adapter takes it.
        MessengerSqliteDatabase connection;
        // OpenPlainAsync materialises the backup entry and opens it as ordinary SQLite. Failures
        // are sorted by exception type in the two catch blocks below.
        try { connection = await databases.OpenPlainAsync(entry, cancellationToken).ConfigureAwait(false); }
        catch (BackupException)
        {
            // A BackupException means the file could not be taken out of the backup folder at all.
            // The store is reported as damaged, and no database was ever opened.
            return MessengerStoreDiscovery.Damaged(
                "Threema's ThreemaData.sqlite is listed in this backup, but its contents could not be read " +
                "from the backup folder (missing, damaged, or locked to the original iPhone). " +
                "\"Check this backup\" on the Overview names the cause. Valdetec did not interpret records, " +
                "and all other files remain available in File System.");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException)
        {
            // The bytes were obtained but SQLite or the file layer rejected them. The state is
            // DatabaseAbsent with an unknown schema and no fingerprint, because no schema could be
            // hashed.
            return new(
                null,
                MessengerSchemaState.DatabaseAbsent,
                MessengerProtectedStoreState.NotRequired,
                MessengerCompleteness.UnknownSchema,
                "Threema's ThreemaData.sqlite is present but is not readable as ordinary SQLite. " +
                "Threema's published client stores it as plain SQLite, so this copy is either " +
                "damaged or protected in a way Valdetec has not seen; it did not interpret records, " +
                "and all files remain available in File System.",
                null,
                0,
                0,
                false);
        }
        // Becomes true only after the adapter has been built and indexed. The finally block uses
        // it to decide whether this method still has to close the connection.
        var transferred = false;
        try
        {
            // ResolveAsync returns either a recognised schema or a null schema with a sentence
            // fragment in why. It also returns how many tables fall outside the recognised model,
            // which the adapter later reports.
            var (schema, why, unknownTables) =
                await ThreemaSchema.ResolveAsync(connection.Connection, cancellationToken).ConfigureAwait(false);
            // The why text is placed in the middle of the message, so it has to read as the end of
            // a sentence that starts "…is readable SQLite, but".
            if (schema is null)
                return MessengerStoreDiscovery.NewSchema(
                    $"Threema's ThreemaData.sqlite is readable SQLite, but {why} " +
                    "Valdetec will not guess at records; all files remain available in File System.",
                    connection.Schema.Sha256,
                    connection.Schema.TableCount,
                    0,
                    false);
            // For a Remote Secret store only the row count is read. No adapter is created, and the
            // connection is closed in finally because transferred is still false.
            if (schema.IsRemoteSecretModel)
            {
                // Passes the message count both into the sentence and into the discovery result,
                // so the user sees how much history is locked away.
                var messages = await CountAsync(connection.Connection, "SELECT count(*) FROM ZMESSAGE;", cancellationToken).ConfigureAwait(false);
                return new MessengerStoreDiscovery(
                    null,
                    MessengerSchemaState.DatabaseAbsent,
                    MessengerProtectedStoreState.DeviceBound,
                    MessengerCompleteness.UnknownSchema,
                    "This Threema store uses Threema Work's \"Remote Secret\": an administrator turned it on, and message text, " +
                    "captions, file names and media are encrypted with a key held by the organisation's Threema server, which no " +
                    "backup contains. The store holds " + messages.ToString("N0", CultureInfo.InvariantCulture) +
                    " messages; showing their dates without their content would look like " +
                    "an empty history, so no reader is offered. All files remain available in File System.",
                    connection.Schema.Sha256,
                    unknownTables,
                    messages,
                    true);
            }
            // _unknownTables is set through an object initializer, because it is an ordinary field
            // rather than a constructor parameter.
            var adapter = new ThreemaMessengerAdapter(connection, schema, entry, containers, appVersion, catalog, databases.FileSystem, otherStoresNote)
            {
                _unknownTables = unknownTables
            };
            // The index must be complete before the adapter is handed out. ProbeAsync and the list
            // methods read only the in-memory state that this call fills.
            await adapter.BuildIndexAsync(names, cancellationToken).ConfigureAwait(false);
            // Set only after indexing succeeded. If BuildIndexAsync throws, the connection is
            // still closed by finally.
            transferred = true;
            return MessengerStoreDiscovery.Ready(adapter);
        }
        catch (SqliteException exception) when (!SqliteInterrupt.IsInterrupt(exception))
        {
            // A SQLite error while reading rows means the tables exist but do not fit the
            // recognised columns. Interrupt errors are excluded by the filter and propagate as
            // cancellation.
            return MessengerStoreDiscovery.NewSchema(
                "Threema's ThreemaData.sqlite has Threema's tables, but its rows could not be read with the recognized column contract. Valdetec will not guess at records; all files remain available in File System.",
                connection.Schema.Sha256,
                connection.Schema.TableCount,
                0,
                false);
        }
        finally
        {
            // Any outcome other than Ready, including propagated exceptions and cancellation,
            // lands here and closes the connection.
            if (!transferred)
                await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For example, "ThreemaData.sqlite" and "Documents/ThreemaData.sqlite" are accepted, while
    /// "Library/ThreemaData.sqlite" or a differently named file are rejected. Both comparisons are
    /// case-sensitive.
    /// </summary>
    private static bool IsStore(BackupEntry entry)
        => entry.Name.Equals(StoreName, StringComparison.Ordinal)
           && (entry.RelativePath.Equals(StoreName, StringComparison.Ordinal)
               || entry.RelativePath.Equals("Documents/" + StoreName, StringComparison.Ordinal));

    /// <summary>
    /// The bundle identifier of the app that owns this store. An app domain names it directly
    /// (<c>AppDomain-ch.threema.iapp</c>, <c>AppDomain-ch.threema.work.iapp</c>); otherwise the
    /// domain's suffix selects the Work or OnPrem variant.
    /// </summary>
    private static string DetectBundle(string domain)
    {
        // The prefix test is case-sensitive and returns the rest verbatim. For example,
        // "AppDomain-ch.threema.work.iapp" gives "ch.threema.work.iapp".
        if (domain.StartsWith("AppDomain-", StringComparison.Ordinal))
            return domain["AppDomain-".Length..];
        // The suffix tests ignore case, so "AppDomainGroup-group.ch.threema.Work" still selects
        // the Work bundle.
        if (domain.EndsWith(".work", StringComparison.OrdinalIgnoreCase))
            return "ch.threema.work.iapp";
        if (domain.EndsWith(".onprem", StringComparison.OrdinalIgnoreCase))
            return "ch.threema.onprem.iapp";
        // Any other domain, including the plain app group, falls back to the standard app's
        // bundle.
        return BundleIdentifier;
    }

    /// <summary>
    /// Worked values: the root of group.ch.threema gives 0, group.ch.threema.work gives 1 and
    /// group.ch.threema.onprem gives 2. A root store in any other domain gives 3. Any Documents
    /// copy gives 4, even inside one of the three groups, because the relative path must equal
    /// StoreName exactly.
    /// </summary>
    private static int StorePriority(BackupEntry entry)
    {
        // A store at the top of an app group ranks by the group's order; any other top-level store
        // follows, and a copy in a Documents folder comes last.
        for (var index = 0; index < AppGroups.Count; index++)
        {
            // The domain comparison ignores case, but the relative path must match exactly.
            if (entry.Domain.Equals("AppDomainGroup-" + AppGroups[index], StringComparison.OrdinalIgnoreCase)
                && entry.RelativePath.Equals(StoreName, StringComparison.Ordinal))
                return index;
        }
        // AppGroups.Count is 3 here, so the ranks run from 0 to 4.
        return entry.RelativePath.Equals(StoreName, StringComparison.Ordinal) ? AppGroups.Count : AppGroups.Count + 1;
    }

    /// <summary>
    /// Owned by the adapter once DiscoverAsync returns Ready. DisposeAsync closes it.
    /// </summary>
    private readonly MessengerSqliteDatabase _database;
    private readonly ThreemaSchema _schema;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string? _appVersion;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    /// <summary>
    /// _storeFolder is empty for a root store and "Documents/" for a Documents copy.
    /// _otherStoresNote is null when there is only one store, and ProbeAsync treats null as no
    /// extra text.
    /// </summary>
    private readonly string _storeDomain, _storeFolder, _otherStoresNote, _detectedBundle;
    /// <summary>
    /// Built once from the schema, because the set of columns present never changes for an opened
    /// store.
    /// </summary>
    private readonly string _timelineSql;
    /// <summary>
    /// Serialises every use of the shared connection after indexing: timeline reads, blob reads and
    /// disposal. BuildIndexAsync runs before the adapter is published and does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by ZCONTACT.Z_PK. Entries are replaced, never removed, when address-book names are
    /// applied.
    /// </summary>
    private readonly Dictionary<long, ThreemaContact> _contacts = [];
    /// <summary>
    /// Filled by AddConversation and sorted newest first at the end of indexing. Paging relies on
    /// that order.
    /// </summary>
    private readonly List<ConversationEntry> _conversations = [];
    /// <summary>
    /// Maps the decimal text of a conversation's Z_PK to its entry. Timelines and exports look
    /// conversations up here.
    /// </summary>
    private readonly Dictionary<string, ConversationEntry> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled by AddConversation for avatars and by Attachment while timeline pages are built.
    /// Resolve and Open read it without taking the gate, hence the concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<string, ThreemaMedia> _media = new(StringComparer.Ordinal);
    /// <summary>
    /// Set once by BuildIndexAsync and reported by ProbeAsync.
    /// </summary>
    private long _unknownRecords;
    /// <summary>
    /// Assigned by DiscoverAsync through the object initializer, from the schema resolution.
    /// </summary>
    private long _unknownTables;
    /// <summary>
    /// The total row count of ZMESSAGE, including rows counted as unknown records.
    /// </summary>
    private long _messageCount;
    /// <summary>
    /// Makes a second DisposeAsync call return at once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Only copies and derives values. It runs no query, so the adapter is usable only after
    /// BuildIndexAsync.
    /// </summary>
    private ThreemaMessengerAdapter(
        MessengerSqliteDatabase database,
        ThreemaSchema schema,
        BackupEntry store,
        IReadOnlyList<MessengerContainer> containers,
        string? appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files,
        string? otherStoresNote)
    {
        _database = database;
        _schema = schema;
        _containers = containers;
        _appVersion = appVersion;
        _catalog = catalog;
        _files = files;
        _storeDomain = store.Domain;
        // For example, "Documents/ThreemaData.sqlite" gives "Documents/", and "ThreemaData.sqlite"
        // gives an empty string.
        _storeFolder = store.RelativePath.Contains('/', StringComparison.Ordinal)
            ? store.RelativePath[..(store.RelativePath.LastIndexOf('/') + 1)]
            : string.Empty;
        _otherStoresNote = otherStoresNote;
        // The bundle of the store actually chosen, as opposed to the full set reported below.
        _detectedBundle = DetectBundle(store.Domain);
        // Built once here and used as the command text for every timeline page.
        _timelineSql = BuildTimelineSql(schema);
        // All three Threema variants are claimed, whichever one the store came from.
        BundleIdentifiers = new HashSet<string>([BundleIdentifier, "ch.threema.work.iapp", "ch.threema.onprem.iapp"], StringComparer.Ordinal);
        // Exactly one fingerprint: the hash of the opened store's schema.
        SchemaFingerprints = new HashSet<string>([database.Schema.Sha256], StringComparer.Ordinal);
    }

    public MessengerAppId App => MessengerAppId.Threema;
    public IReadOnlySet<string> BundleIdentifiers { get; }
    public IReadOnlySet<string> SchemaFingerprints { get; }

    /// <summary>
    /// Touches no database. The text is assembled from counts fixed at index time, so the result is
    /// the same on every call.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var privateConversations = _conversations.Count(item => item.IsPrivate);
        // For example, 0 private chats add nothing, 1 uses the singular sentence and 3 gives " 3
        // private chats, which Threema hides…".
        var privateNote = privateConversations == 0
            ? string.Empty
            : privateConversations == 1
                ? " 1 private chat, which Threema hides behind its own passcode in the app, is included and labelled."
                : string.Create(
                    CultureInfo.InvariantCulture,
                    $" {privateConversations:N0} private chats, which Threema hides behind its own passcode in the app, are included and labelled.");
        // Each optional clause starts with a space, so the sentences join correctly whichever ones
        // are present. For example, with 12 conversations and 3,400 messages the text begins "(12
        // conversations, 3,400 messages)".
        var detected = string.Create(
                            CultureInfo.InvariantCulture,
                            $"Threema chats stored on the phone are readable from ThreemaData.sqlite ({_conversations.Count:N0} conversations, {_messageCount:N0} messages). ")
                       + "Media is shown when the phone kept the file; files Threema never downloaded, or that are not in the backup, are marked as such."
                       + privateNote
                       + (_unknownRecords <= 0 ? string.Empty : " "
                           + _unknownRecords.ToString("N0", CultureInfo.InvariantCulture)
                           + " message rows are of a kind Valdetec does not recognise or have no conversation; they are counted as unknown records.")
                       + (_unknownTables <= 0 ? string.Empty : " "
                           + _unknownTables.ToString("N0", CultureInfo.InvariantCulture)
                           + " other tables (reactions, edit history, settings and similar) are not interpreted as chat history; they remain available in File System.")
                       + (_otherStoresNote ?? string.Empty);
        // The completeness is always a partial cache, because only messages the phone kept are in
        // the store.
        return Task.FromResult(new MessengerProbeResult(
            App,
            _detectedBundle,
            _appVersion,
            _database.Schema.Sha256,
            MessengerSchemaState.Recognized,
            MessengerProtectedStoreState.NotRequired,
            MessengerCompleteness.PartialSynchronizedCache,
            _containers,
            false,
            _unknownTables,
            _unknownRecords,
            detected));
    }

    /// <summary>
    /// Fixed sets that do not depend on the store's contents.
    /// </summary>
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var roots = new HashSet<MessengerNodeKind> { MessengerNodeKind.Group, MessengerNodeKind.Conversation, MessengerNodeKind.Folder };
        var events = new HashSet<TimelineEventKind>
        {
            TimelineEventKind.Message, TimelineEventKind.Attachment, TimelineEventKind.Attachment, TimelineEventKind.Attachment,
            TimelineEventKind.Poll, TimelineEventKind.Call, TimelineEventKind.Membership, TimelineEventKind.Unknown,
            TimelineEventKind.Attachment, TimelineEventKind.Location
        };
        var fields = new HashSet<string>(StringComparer.Ordinal) { "text", "sender", "conversation", "attachment" };
        var formats = new HashSet<MessengerExportFormat>
        {
            MessengerExportFormat.Csv, MessengerExportFormat.Json, MessengerExportFormat.Json,
            MessengerExportFormat.RichHtmlSingleFile, MessengerExportFormat.Text, MessengerExportFormat.Text, MessengerExportFormat.RichHtmlPortableFolder
        };
        return Task.FromResult(new MessengerCapabilities(
            roots, events, fields, formats, MessengerCompleteness.PartialSynchronizedCache));
    }

    /// <summary>
    /// Offers exactly one root node, "inbox", on the first request with no parent. Any parent or
    /// cursor gives an empty page, so a client stops after one call.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        // The limit is checked even though this page always holds at most one node.
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(parentNodeId is null && after is null
            ? new MessengerPage<MessengerNode>(
                [
                    new MessengerNode(
                        "inbox",
                        null,
                        MessengerNodeKind.Group,
                        "Chats",
                        null,
                        null,
                        _conversations.Count,
                        _conversations.Any(item => item.Unread > 0),
                        false,
                        false,
                        MessengerReaderSupport.EmptyFields)
                ],
                null)
            : new MessengerPage<MessengerNode>([], null));
    }

    /// <summary>
    /// Keyset paging over the in-memory list, which is sorted by SortKey descending and then RowId
    /// descending. The cursor holds the last returned item's sort key and id.
    /// </summary>
    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // Only a null parent or the "inbox" node have conversations. Any other node id gives an
        // empty page rather than an error.
        if (parentNodeId is not null && !string.Equals(parentNodeId, "inbox", StringComparison.Ordinal))
            return Task.FromResult(new MessengerPage<ConversationSummary>([], null));
        (string Time, string Id)? cursor = after is null ? null : MessengerReaderSupport.ParseCursor(after, AppName);
        // The cursor id is the conversation Id, which is the decimal Z_PK, so it is parsed back to
        // a number. Malformed text throws from long.Parse.
        var cursorRow = cursor is null ? 0 : long.Parse(cursor.Value.Id, NumberStyles.Integer, CultureInfo.InvariantCulture);
        // Keeps items strictly after the cursor in the list's own order: a smaller sort key, or
        // the same key with a smaller row id. Taking limit + 1 shows whether another page follows.
        var selected = _conversations
            .Where(item =>
                cursor is null || string.CompareOrdinal(item.SortKey, cursor.Value.Time) < 0 ||
                (string.Equals(item.SortKey, cursor.Value.Time, StringComparison.Ordinal) &&
                 item.RowId < cursorRow))
            .Take(limit + 1)
            .ToArray();
        // With limit 2 and three items selected, the cursor comes from item index 1, the last one
        // returned. The third item then starts the next page.
        var next = selected.Length > limit ? MessengerReaderSupport.Cursor(selected[limit - 1].SortKey, selected[limit - 1].Id) : null;
        var items = new List<ConversationSummary>();
        items.AddRange(selected.Take(limit).Select(ToSummary));
        return Task.FromResult(new MessengerPage<ConversationSummary>(items, next));
    }

    /// <summary>
    /// Reads one page of a conversation newest first, using keyset paging on (date, Z_PK). The
    /// cursor text is the last row's raw date and row id.
    /// </summary>
    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId, MessengerCursor? before, int limit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        MessengerReaderSupport.ValidateLimit(limit);
        // An unknown conversation id gives an empty final page, not an exception.
        if (!_byId.TryGetValue(conversationId, out var conversation))
            return new MessengerPage<TimelineEvent>([], null);
        (string Time, string Row)? cursor = before is null ? null : MessengerReaderSupport.ParseCursor(before, AppName);
        // The -1 default matches COALESCE(ZDATE, -1) in the query, so dateless rows sort after
        // every dated one and still page correctly.
        double cursorDate = -1;
        long cursorRow = 0;
        // Both parts of a supplied cursor must parse. Otherwise ArgumentException names the before
        // argument.
        if (cursor is not null
            && (!double.TryParse(cursor.Value.Time, NumberStyles.Float, CultureInfo.InvariantCulture, out cursorDate)
                || !long.TryParse(cursor.Value.Row, NumberStyles.Integer, CultureInfo.InvariantCulture, out cursorRow)))
            throw new ArgumentException("The Threema timeline cursor is invalid.", nameof(before));
        // Acquired before any use of the shared connection and released in finally. A cancelled
        // wait throws before the gate is held.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Ties the token to the connection for the length of this read. An interrupt shows up
            // as a SqliteException, which is turned into a cancellation below.
            using var attachment = SqliteInterrupt.Attach(_database.Connection, cancellationToken);
            await using var command = _database.Connection.CreateCommand();
            command.CommandText = _timelineSql;
            command.Parameters.AddWithValue("$conversation", conversation.RowId);
            // With $hasCursor 0 the query ignores $date and $row, so their placeholder values have
            // no effect on the first page.
            command.Parameters.AddWithValue("$hasCursor", cursor is null ? 0 : 1);
            command.Parameters.AddWithValue("$date", cursorDate);
            command.Parameters.AddWithValue("$row", cursorRow);
            // One row beyond the limit is read only to learn whether an older page exists.
            command.Parameters.AddWithValue("$limit", limit + 1);
            var rows = new List<MessageRow>(limit + 1);
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    rows.Add(MessageRow.From(reader));
            MessengerCursor? next = null;
            // The extra row is dropped, and the cursor points at the last row kept.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                // The "R" format keeps the double exact, so equality against ZDATE in SQL still
                // holds. For example, a last row with date 712345678.125 and Z_PK 42 makes the
                // next page hold rows dated earlier, or at the same date with Z_PK below 42.
                next = MessengerReaderSupport.Cursor(rows[^1].RawDate.ToString("R", CultureInfo.InvariantCulture), rows[^1].RowId.ToString(CultureInfo.InvariantCulture));
            }
            var items = new List<TimelineEvent>();
            // ToTimeline registers each attachment's media id in _media as a side effect, still
            // under the gate.
            items.AddRange(rows.Select(row => ToTimeline(conversation, row)));
            return new MessengerPage<TimelineEvent>(items, next);
        }
        catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
        {
            // Callers see an interrupted read as ordinary cancellation, with the SQLite error kept
            // as the inner exception.
            throw new OperationCanceledException("The Threema conversation read was cancelled.", exception, cancellationToken);
        }
        finally
        {
            // Released on every path, including the early cancellation conversion above.
            _gate.Release();
        }
    }

    /// <summary>
    /// Walks a snapshot of the conversation list in 250-row pages. Each page takes and releases the
    /// gate on its own, so the gate is never held while a document is yielded.
    /// </summary>
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var conversation in _conversations.ToArray())
        {
            MessengerCursor? cursor = null;
            do
            {
                var page = await GetTimelineAsync(conversation.Id, cursor, 250, cancellationToken).ConfigureAwait(false);
                foreach (var item in page.Items)
                    yield return MessengerReaderSupport.ToSearchDocument(item);
                cursor = page.Next;
            }
            while (cursor is not null);
        }
    }

    /// <summary>
    /// Before anything is read, the result depends on whether a timeline or the index has
    /// registered this id. A known id with stored data is then decoded to inline bytes, an external
    /// file or nothing.
    /// </summary>
    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // An id not yet registered, for example one whose conversation has never been paged, gets
        // a notice instead of an exception.
        if (!_media.TryGetValue(mediaId, out var media))
            return new MessengerMedia(mediaId, MessengerMediaState.Encrypted, "attachment", null, null, null, null,
                "Load the containing conversation before resolving this Threema attachment.");
        // A null table marks an entry created for a row with neither data nor thumbnail, so there
        // is nothing to read.
        if (media.Table is null)
            return new MessengerMedia(mediaId, MessengerMediaState.Encrypted, media.FileName,
                media.MimeType, media.ByteLength, null, null,
                $"Threema recorded this {media.Noun}, but the phone never stored its data (it was not downloaded, or was removed in Threema).");
        // Reads the data row under the gate, then decodes its marker byte.
        var blob = await ReadBlobAsync(media, cancellationToken).ConfigureAwait(false);
        // Preview entries come from a thumbnail row, so they resolve as cached previews rather
        // than as full media.
        var present = media.IsPreview ? MessengerMediaState.CachedPreview : MessengerMediaState.Resolved;
        var previewNote = media.IsPreview ? $"Only Threema's small preview of this {media.Noun} is on the phone." : null;
        switch (blob.Kind)
        {
            // The size reported is the decoded byte length, not the size Threema recorded for the
            // message.
            case StoredBlobKind.Inline:
                return new MessengerMedia(
                    mediaId, present, media.FileName, media.MimeType, blob.Bytes!.Length, null, null,
                    previewNote ?? "Stored inside ThreemaData.sqlite.");
            // The external file is looked up in the store's own domain. It counts only when the
            // catalog lists it as a file.
            case StoredBlobKind.External:
                var entry = await _catalog.FindAsync(_storeDomain, blob.RelativePath!, cancellationToken).ConfigureAwait(false);
                return entry is null || entry.Kind != NodeKind.File
                    ? new MessengerMedia(
                        mediaId, MessengerMediaState.Missing, media.FileName, media.MimeType, media.ByteLength, null, null,
                        $"Threema kept this {media.Noun} in a separate file next to its database, and that file is not included in this backup.")
                    : new MessengerMedia(
                        mediaId, present, media.FileName, media.MimeType, entry.Size, entry.Domain, entry.RelativePath,
                        previewNote);
            // Absent: an empty data column, or a name after marker 2 that is not a valid file
            // name.
            default:
                return new MessengerMedia(
                    mediaId, MessengerMediaState.Encrypted, media.FileName, media.MimeType, media.ByteLength, null,
                    null,
                    $"Threema recorded this {media.Noun}, but the phone never stored its data (it was not downloaded, or was removed in Threema).");
        }
    }

    /// <summary>
    /// Returns null wherever ResolveMediaAsync would report the media as unregistered, never
    /// stored, absent or missing. Inline content is served from memory, and external content from
    /// the backup's file system.
    /// </summary>
    public async Task<Stream?> OpenMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        if (!_media.TryGetValue(mediaId, out var media) || media.Table is null)
            return null;
        var blob = await ReadBlobAsync(media, cancellationToken).ConfigureAwait(false);
        if (blob.Kind == StoredBlobKind.Inline)
            return new MemoryStream(blob.Bytes!, writable: false);
        if (blob.Kind != StoredBlobKind.External)
            return null;
        var entry = await _catalog.FindAsync(_storeDomain, blob.RelativePath!, cancellationToken).ConfigureAwait(false);
        return entry is not null && entry.Kind == NodeKind.File
            ? await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false)
            : null;
    }

    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string? conversationId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A null id exports every conversation from a snapshot. An unknown id yields nothing.
        foreach (var selected in conversationId is null ? _conversations.ToArray() : _byId.TryGetValue(conversationId, out var one) ? [one] : [])
        {
            MessengerCursor? cursor = null;
            do
            {
                var page = await GetTimelineAsync(selected.Id, cursor, 250, cancellationToken).ConfigureAwait(false);
                foreach (var item in page.Items)
                {
                    var media = new List<MessengerMedia>();
                    // GetTimelineAsync has just registered these media ids, so each lookup finds
                    // its entry. Each resolve reads its blob again under the gate.
                    foreach (var attachment in item.Content?.Attachments ?? [])
                        media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                    yield return new MessengerExportRecord(item, media, _database.Schema.Sha256, MessengerCompleteness.PartialSynchronizedCache);
                }
                cursor = page.Next;
            }
            while (cursor is not null);
        }
    }

    /// <summary>Where a stored blob's content is: inline bytes, a file in the external-data folder, or nowhere.</summary>
    internal sealed record StoredBlob(StoredBlobKind Kind, byte[]? Bytes, string? RelativePath);

    /// <summary>
    /// Absent means there is no content to show, Inline that Bytes holds it, and External that
    /// RelativePath names a backup file.
    /// </summary>
    internal enum StoredBlobKind { Absent, Inline, External }

    /// <summary>
    /// A blob column holds either the raw content, or a leading byte <c>1</c> followed by the content,
    /// or a leading byte <c>2</c> followed by the name of a file inside the store's
    /// <c>.ThreemaData_SUPPORT/_EXTERNAL_DATA</c> folder.
    /// </summary>
    internal static StoredBlob Decode(byte[]? value, string storeFolder)
    {
        // A null or zero-length column means the data row exists but holds nothing.
        if (value is null || value.Length == 0)
            return new StoredBlob(StoredBlobKind.Absent, null, null);
        // Only the first byte is examined. Marker bytes are recognised at position 0 only.
        switch (value[0])
        {
            case 2:
                // The file name ends at the first zero byte after the marker, or at the end of the
                // value when there is none.
                var terminator = Array.IndexOf(value, (byte)0, 1);
                // For example, bytes 2 'a' 'b' 0 give the name "ab". That fails the pattern below,
                // so the blob is treated as Absent.
                var name = Encoding.ASCII.GetString(value, 1, (terminator < 0 ? value.Length : terminator) - 1);
                // Only a 36-character hexadecimal name with hyphens is accepted. The resulting
                // path is then one file name directly inside the external-data folder, such as
                // "Documents/.ThreemaData_SUPPORT/_EXTERNAL_DATA/<uuid>" for a Documents store.
                return ExternalName().IsMatch(name)
                    ? new StoredBlob(StoredBlobKind.External, null, storeFolder + ExternalDataFolder + name)
                    : new StoredBlob(StoredBlobKind.Absent, null, null);
            case 1:
                // The marker byte is stripped, so a value holding only the byte 1 decodes to empty
                // inline content.
                return new StoredBlob(StoredBlobKind.Inline, value[1..], null);
            default:
                // Any other leading byte is part of the raw content.
                return new StoredBlob(StoredBlobKind.Inline, value, null);
        }
    }

    /// <summary>
    /// Order matters. Contacts are loaded first, because address-book names, conversation titles
    /// and avatars depend on them. Memberships and distribution-list names come before the
    /// conversation query that uses them. The counts and the final sort come last.
    /// </summary>
    private async Task BuildIndexAsync(AddressBookNames? names, CancellationToken cancellationToken)
    {
        // A short alias, because nearly every query below is built from the schema's column
        // lookups.
        var s = _schema;
        var connection = _database.Connection;

        // One row per contact; columns the schema lacks are selected as NULL.
        await using (var command = connection.CreateCommand())
        {
            // The positions 0 to 8 are fixed whatever the schema holds, because each missing
            // column is selected as NULL. The image column is NULL as well when the schema has no
            // image-data table.
            command.CommandText =
                $"SELECT k.Z_PK, k.ZIDENTITY, {ThreemaSchema.Optional("k", s.Contact("ZFIRSTNAME"))}, {ThreemaSchema.Optional("k", s.Contact("ZLASTNAME"))},\r\n       {ThreemaSchema.Optional("k", s.Contact("ZPUBLICNICKNAME"))}, {ThreemaSchema.Optional("k", s.Contact("ZCNCONTACTID"))},\r\n       {ThreemaSchema.Optional("k", s.Contact("ZVERIFIEDMOBILENO"))}, {ThreemaSchema.Optional("k", s.Contact("ZVERIFIEDEMAIL"))},\r\n       {(s.ImageDataTable is null ? "NULL" : ThreemaSchema.Optional("k", s.Contact("ZCONTACTIMAGE")))}\r\nFROM ZCONTACT AS k;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // First and last names are trimmed separately and joined with one space only when
                // both are present. For example, "Ana" and null give "Ana", and two blanks give
                // null.
                var first = MessengerReaderSupport.GetText(reader, 2)?.Trim();
                var last = MessengerReaderSupport.GetText(reader, 3)?.Trim();
                // A repeated Z_PK would overwrite the earlier entry, so the last row read wins.
                _contacts[reader.GetInt64(0)] = new ThreemaContact(
                    MessengerReaderSupport.GetText(reader, 1)?.Trim(),
                    FirstMeaningful(string.Join(' ', new[] { first, last }.Where(part => !string.IsNullOrWhiteSpace(part)))),
                    MessengerReaderSupport.GetText(reader, 4)?.Trim(),
                    MessengerReaderSupport.GetText(reader, 5),
                    MessengerReaderSupport.GetText(reader, 6),
                    MessengerReaderSupport.GetText(reader, 7),
                    reader.IsDBNull(8) ? null : MessengerReaderSupport.GetInt64(reader, 8));
            }
        }
        // Runs after all contacts are loaded. It only adds AddressBookName to contacts without a
        // name of their own.
        await ApplyAddressBookAsync(names, cancellationToken).ConfigureAwait(false);

        // Group membership; a duplicate (conversation, contact) row is collapsed so a member is not counted twice.
        var members = new Dictionary<long, List<long>>();
        // The membership table is optional. Without it, group members come only from message
        // senders.
        if (s.Members is { } membership)
        {
            await using var command = connection.CreateCommand();
            // Sorted by conversation and then contact, so each list starts in ascending contact
            // order.
            command.CommandText =
                $"SELECT {MessengerReaderSupport.Quote(membership.Group)}, {MessengerReaderSupport.Quote(membership.Contact)} FROM {MessengerReaderSupport.Quote(membership.Table)} ORDER BY 1, 2;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                AddMember(members, MessengerReaderSupport.GetInt64(reader, 0), MessengerReaderSupport.GetInt64(reader, 1));
        }
        // The senders of a conversation's messages count as its members too.
        if (s.Message("ZSENDER") is { } sender)
        {
            await using var command = connection.CreateCommand();
            // GROUP BY returns each (conversation, sender) pair once, however many messages the
            // sender wrote.
            command.CommandText =
                $"SELECT ZCONVERSATION, {MessengerReaderSupport.Quote(sender)} FROM ZMESSAGE WHERE ZCONVERSATION IS NOT NULL AND {MessengerReaderSupport.Quote(sender)} IS NOT NULL GROUP BY 1, 2 ORDER BY 1, 2;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                AddMember(members, MessengerReaderSupport.GetInt64(reader, 0), MessengerReaderSupport.GetInt64(reader, 1));
        }

        // Maps a distribution list's Z_PK to its trimmed name, which may be null. AddConversation
        // uses it for titles.
        var lists = new Dictionary<long, string?>();
        // Skipped when the schema has no distribution-list table. Such conversations then fall
        // back to the generic title.
        if (s.DistributionListTable is { } distributionList)
        {
            await using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT Z_PK, ZNAME FROM " + MessengerReaderSupport.Quote(distributionList) + ";";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                lists[reader.GetInt64(0)] = MessengerReaderSupport.GetText(reader, 1)?.Trim();
        }

        // Each conversation's latest message gives its entity and preview text for the conversation list.
        var previewExpression = PreviewExpression(s);
        await using (var command = connection.CreateCommand())
        {
            // The columns 0 to 13 line up with the ordinals AddConversation reads. The two
            // latest-message subqueries order by COALESCE(ZDATE, -1) and Z_PK descending, the same
            // order the timeline uses.
            command.CommandText =
            $"SELECT c.Z_PK, {ThreemaSchema.Optional("c", s.Conversation("ZCONTACT"))}, {ThreemaSchema.Optional("c", s.Conversation("ZGROUPID"))},\r\n       {ThreemaSchema.Optional("c", s.Conversation("ZGROUPNAME"))}, {ThreemaSchema.Optional("c", s.Conversation("ZUNREADMESSAGECOUNT"))},\r\n       {ThreemaSchema.Optional("c", s.Conversation("ZVISIBILITY"))}, {ThreemaSchema.Optional("c", s.Conversation("ZMARKED"))},\r\n       {ThreemaSchema.Optional("c", s.Conversation("ZCATEGORY"))}, {ThreemaSchema.Optional("c", s.Conversation("ZDISTRIBUTIONLIST"))},\r\n       {(s.ImageDataTable is null ? "NULL" : ThreemaSchema.Optional("c", s.Conversation("ZGROUPIMAGE")))},\r\n       (SELECT count(*) FROM ZMESSAGE AS m WHERE m.ZCONVERSATION = c.Z_PK),\r\n       (SELECT max(m.ZDATE) FROM ZMESSAGE AS m WHERE m.ZCONVERSATION = c.Z_PK),\r\n       (SELECT m.Z_ENT FROM ZMESSAGE AS m WHERE m.ZCONVERSATION = c.Z_PK ORDER BY COALESCE(m.ZDATE, -1) DESC, m.Z_PK DESC LIMIT 1),\r\n       (SELECT {previewExpression} FROM ZMESSAGE AS m WHERE m.ZCONVERSATION = c.Z_PK ORDER BY COALESCE(m.ZDATE, -1) DESC, m.Z_PK DESC LIMIT 1)\r\nFROM ZCONVERSATION AS c;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Adds one entry per conversation row to _conversations and _byId.
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                AddConversation(reader, members, lists);
        }

        // Rows of an entity the reader does not know, or without a conversation, are counted as unknown records.
        var structureTypes = string.Join(
            ", ",
            ThreemaSchema.MessageEntities.Select(s.Entity).Where(value => value is not null)
            .Select(value => value!.Value.ToString(CultureInfo.InvariantCulture)));
        // When no known entity exists, "-1" keeps the SQL valid, and every row with a real entity
        // then counts as unknown. Rows without a conversation, or pointing at a missing one, count
        // too.
        var unknownRecords = await CountAsync(
            connection,
            "SELECT count(*) FROM ZMESSAGE AS m\r\nWHERE m.Z_ENT NOT IN (" +
            (structureTypes.Length == 0 ? "-1" : structureTypes) + ")\r\n   OR m.ZCONVERSATION IS NULL\r\n" +
            "   OR NOT EXISTS (SELECT 1 FROM ZCONVERSATION AS c WHERE c.Z_PK = m.ZCONVERSATION);",
            cancellationToken).ConfigureAwait(false);
        _unknownRecords = unknownRecords;
        // Counts every message row, known or not, for the totals in the probe text.
        var messageTotal = await CountAsync(connection, "SELECT count(*) FROM ZMESSAGE;", cancellationToken).ConfigureAwait(false);
        _messageCount = messageTotal;
        // Newest sort key first, and the larger row id first when two keys are equal. The paging
        // filter in ListConversationsAsync assumes exactly this order.
        _conversations.Sort((left, right) =>
        {
            var comparison = string.CompareOrdinal(right.SortKey, left.SortKey);
            return comparison != 0 ? comparison : right.RowId.CompareTo(left.RowId);
        });
    }

    /// <summary>
    /// Adds names from the phone's address book to contacts Threema left unnamed. It returns at
    /// once when no source is given or every contact already has a name.
    /// </summary>
    private async Task ApplyAddressBookAsync(AddressBookNames? names, CancellationToken cancellationToken)
    {
        if (names is null || _contacts.Values.All(contact => contact.Name is not null))
            return;
        HandleResolver? byHandle = null;
        var byIdentifier = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The handle resolver is tried for both the phone number and the e-mail address below.
            byHandle = await names.GetAsync(cancellationToken).ConfigureAwait(false);
            if (names.Contacts is { } contacts)
            {
                // The contacts category is probed and listed only if an unnamed contact carries an
                // address-book id that could match.
                var needed = _contacts.Values.Any(contact => contact.Name is null && contact.AddressBookId is not null);
                if (needed && (await contacts.ProbeAsync(cancellationToken).ConfigureAwait(false)).Availability == CategoryAvailability.Available)
                    foreach (var contact in await contacts.ListAsync(cancellationToken).ConfigureAwait(false))
                        if (contact.ContactIdentifier is { Length: > 0 } identifier && !string.IsNullOrWhiteSpace(contact.DisplayName))
                            byIdentifier.TryAdd(NormalizeIdentifier(identifier), contact.DisplayName);
            }
        }
        catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // A blocked or damaged address book loses names only; the conversation stays readable.
        }
        // Iterates a copy, because matched entries are replaced in the dictionary during the loop.
        foreach (var (key, contact) in _contacts.ToArray())
        {
            if (contact.Name is not null)
                continue;
            // The tries run in order: address-book id, then verified phone, then verified email.
            // The first name found wins.
            var name = (contact.AddressBookId is not null ? byIdentifier.GetValueOrDefault(NormalizeIdentifier(contact.AddressBookId)) : null)
                       ?? byHandle?.ResolveName(contact.VerifiedPhone)
                       ?? byHandle?.ResolveName(contact.VerifiedEmail);
            if (name is not null)
                _contacts[key] = contact with { AddressBookName = name };
        }
    }

    /// <summary>
    /// Drops everything from the first colon onward and trims the rest. For example,
    /// "ABC-123:ABPerson" gives "ABC-123". A colon at position 0 leaves the identifier whole, apart
    /// from trimming.
    /// </summary>
    private static string NormalizeIdentifier(string identifier)
    {
        var at = identifier.IndexOf(':', StringComparison.Ordinal);
        return (at > 0 ? identifier[..at] : identifier).Trim();
    }

    /// <summary>
    /// Creates the conversation's list on first use and ignores a contact already present, so
    /// repeated rows never add a member twice.
    /// </summary>
    private static void AddMember(Dictionary<long, List<long>> members, long conversation, long contact)
    {
        if (!members.TryGetValue(conversation, out var list))
            members[conversation] = list = [];
        if (!list.Contains(contact))
            list.Add(contact);
    }

    /// <summary>
    /// Reads one row of the conversation query by ordinal. It turns the row into a title, kind,
    /// participants, avatar and preview, and records the entry once.
    /// </summary>
    private void AddConversation(
        SqliteDataReader reader,
        Dictionary<long, List<long>> members,
        Dictionary<long, string?> lists)
    {
        var rowId = reader.GetInt64(0);
        var contact = reader.IsDBNull(1) ? (long?)null : MessengerReaderSupport.GetInt64(reader, 1);
        // A conversation counts as a group whenever ZGROUPID is not NULL, whatever the other
        // columns hold.
        var isGroup = reader.IsDBNull(2) == false;
        var groupName = MessengerReaderSupport.GetText(reader, 3)?.Trim();
        // Unread counts below zero are clamped to 0.
        var unread = Math.Max(0, MessengerReaderSupport.GetInt64(reader, 4));
        var visibility = MessengerReaderSupport.GetInt64(reader, 5);
        var isPinned = MessengerReaderSupport.GetInt64(reader, 6) != 0;
        // Only category 1 marks a private chat.
        var isPrivate = MessengerReaderSupport.GetInt64(reader, 7) == 1;
        var distributionList = reader.IsDBNull(8) ? (long?)null : MessengerReaderSupport.GetInt64(reader, 8);
        var photoPk = reader.IsDBNull(9) ? (long?)null : MessengerReaderSupport.GetInt64(reader, 9);
        var messageCount = MessengerReaderSupport.GetInt64(reader, 10);
        // ZDATE may come back as an integer or a real, so it is converted through Convert rather
        // than read as a double.
        double? sortDate = reader.IsDBNull(11) ? null : Convert.ToDouble(reader.GetValue(11), CultureInfo.InvariantCulture);
        var latestEntity = reader.IsDBNull(12) ? (long?)null : MessengerReaderSupport.GetInt64(reader, 12);
        var entityPreview = MessengerReaderSupport.GetText(reader, 13);
        // A copy, so that inserting the direct contact leaves the shared membership list
        // unchanged.
        var participants = (members.GetValueOrDefault(rowId) ?? []).ToList();
        // In a one-to-one chat the partner is put first, unless membership or sender rows already
        // listed them.
        if (contact is { } direct && !isGroup && !participants.Contains(direct))
            participants.Insert(0, direct);
        // Distinct labels: two contacts that share a display label appear once.
        var labels = participants.Select(ContactLabel).Distinct(StringComparer.Ordinal).ToArray();
        var isList = distributionList is not null;
        // Checked in order: a group, then a distribution list, then a direct chat with a contact.
        // A list, or a chat without any of these, has the Unknown kind.
        var kind = isGroup ? MessengerConversationKind.Group : isList ? MessengerConversationKind.Unknown
            : contact is null ? MessengerConversationKind.Unknown : MessengerConversationKind.Direct;
        // A group without a name takes up to four participant labels. For example, labels A to E
        // give "A, B, C, D". With no labels it becomes "Threema group".
        var title = isGroup
            ? (FirstMeaningful(groupName, labels.Length == 0 ? null : string.Join(", ", labels.Take(4))) ?? "Threema group")
            : isList
                ? (FirstMeaningful(lists.GetValueOrDefault(distributionList!.Value)) ?? "Distribution list")
                : contact is { } directContact ? ContactLabel(directContact)
                : "Threema chat";
        string? avatar = null;
        // A group uses its own picture column. A direct chat uses its contact's image key, and a
        // missing contact gives no avatar.
        var avatarPk = isGroup ? photoPk : contact is { } byContact && _contacts.TryGetValue(byContact, out var found) ? found.ImagePk : null;
        // Registered only when the schema has an image-data table to read the picture from later.
        if (avatarPk is { } pk && _schema.ImageDataTable is { } imageTable)
        {
            avatar = "threema:avatar:" + pk.ToString(CultureInfo.InvariantCulture);
            _media[avatar] = new ThreemaMedia(imageTable, pk, "avatar-" + pk.ToString(CultureInfo.InvariantCulture) + ".jpg", "image/jpeg", null, false, "picture");
        }
        // A conversation without dated messages gets no time. Its sort key comes from
        // TimeSortKey(null).
        var timeValue = sortDate is null ? null : AppleTime(sortDate.Value);
        var key = rowId.ToString(CultureInfo.InvariantCulture);
        // The preview prefers the latest row's text, trimmed and cut to 240 characters. Without
        // text, it names the row's kind, such as "Photo". Visibility 2 or the marked flag pins the
        // chat, and visibility 1 archives it.
        var item = new ConversationEntry(
            key,
            rowId,
            title,
            labels,
            isGroup ? null : contact is { } address && _contacts.TryGetValue(address, out var addressContact) ? addressContact.Identity : null,
            timeValue,
            MessengerReaderSupport.TimeSortKey(timeValue),
            entityPreview is { Length: > 0 } previewText ? MessengerReaderSupport.Truncate(previewText.Trim(), 240) : EntityPreview(latestEntity),
            kind,
            visibility == 2 || isPinned,
            visibility == 1,
            isPrivate,
            isList,
            unread,
            messageCount,
            avatar,
            isGroup ? null : contact);
        // A key already present keeps its first entry, and the repeat is not added to the list.
        if (_byId.TryAdd(key, item))
            _conversations.Add(item);
    }

    /// <summary>
    /// A preview naming the kind of the latest row, for when that row has no text, caption or name.
    /// </summary>
    private string? EntityPreview(long? entity)
    {
        // A conversation with no messages has no latest entity and so no preview.
        if (entity is not { } value)
            return null;
        // Entity ids differ between stores, so the id is first turned back into its entity name.
        // Names without a mapping give null.
        return EntityName(value) switch
        {
            "ImageMessage" => "Photo",
            "VideoMessage" => "Video",
            "AudioMessage" => "Voice message",
            "FileMessage" => "File",
            "LocationMessage" => "Location",
            "BallotMessage" => "Poll",
            "SystemMessage" => "Chat event",
            _ => null
        };
    }

    /// <summary>
    /// A reverse lookup of the schema's name-to-id map. It gives null for an unknown id, and the
    /// first matching name if ids repeat.
    /// </summary>
    private string? EntityName(long entity)
        => _schema.Entities.FirstOrDefault(pair => pair.Value == entity).Key;

    /// <summary>
    /// A text preview for the conversation list: the message text, then its caption, then the file name,
    /// then a place's name. Each column name is quoted.
    /// </summary>
    private static string PreviewExpression(ThreemaSchema s)
    {
        // Each available column becomes nullif(trim(...), '') so blank values fall through to the
        // next one. Missing columns are left out.
        var usable = new[] { s.Message("ZTEXT"), s.Message("ZCAPTION"), s.Message("ZFILENAME"), s.Message("ZPOINAME") }
            .Where(column => column is not null)
            .Select(column => "nullif(trim(m." + MessengerReaderSupport.Quote(column!) + "), '')")
            .ToArray();
        // For example, with only ZTEXT and ZCAPTION present this gives COALESCE over the two. With
        // none of them the preview is NULL.
        return usable.Length switch
        {
            0 => "NULL",
            1 => usable[0],
            _ => "COALESCE(" + string.Join(", ", usable) + ")"
        };
    }

    /// <summary>
    /// The select list has 36 columns, in the exact order MessageRow.From reads them. Adding or
    /// moving a column means changing both places together.
    /// </summary>
    private static string BuildTimelineSql(ThreemaSchema s)
    {
        // Selects the message column when the schema has it, and NULL otherwise, so every position
        // stays filled.
        string O(string column) => ThreemaSchema.Optional("m", s.Message(column));
        // Picks the thumbnail key of whichever media entity the row is. Each ForEntity part
        // applies only to rows of its own entity.
        var thumbnail = "COALESCE(" + string.Join(", ", [
            s.ForEntity("m", "FileMessage", s.FileThumbnail),
            s.ForEntity("m", "ImageMessage", s.ImageThumbnail),
            s.ForEntity("m", "VideoMessage", s.VideoThumbnail)
        ]) + ")";
        // Audio and video rows each take the duration from their own column.
        var duration = "COALESCE(" + string.Join(", ", [
            s.ForEntity("m", "AudioMessage", s.AudioDuration),
            s.ForEntity("m", "VideoMessage", s.VideoDuration)
        ]) + ")";
        // Finds the quoted message's Z_PK by matching its message id inside the same conversation.
        // It is NULL when either column is missing or no match exists.
        var quotedRow = s.Message("ZQUOTEDMESSAGEID") is { } referenceColumn && s.Message("ZID") is { } idColumn
            ? $"(SELECT q.Z_PK FROM ZMESSAGE AS q WHERE q.ZCONVERSATION = m.ZCONVERSATION AND q.{MessengerReaderSupport.Quote(idColumn)} = m.{MessengerReaderSupport.Quote(referenceColumn)} LIMIT 1)"
            : "NULL";
        // The poll title comes from the ballot table through the row's ballot key.
        var ballotTitle = s.BallotTable is { } ballotTable && s.Message("ZBALLOT") is { } ballotColumn
            ? $"(SELECT b.ZTITLE FROM {MessengerReaderSupport.Quote(ballotTable)} AS b WHERE b.Z_PK = m.{MessengerReaderSupport.Quote(ballotColumn)})"
            : "NULL";
        // Uses ZPOIADDRESS when the schema has it, and the reverse-geocoding result otherwise.
        var poiAddress = s.Message("ZPOIADDRESS") is not null ? O("ZPOIADDRESS") : O("ZREVERSEGEOCODINGRESULT");
        // The WHERE clause is the keyset half of the paging: with a cursor, only rows strictly
        // older than (date, Z_PK) pass. Each media data column is NULL when its table is absent.
        return $"SELECT m.Z_PK, m.Z_ENT, COALESCE(m.ZDATE, -1), m.ZISOWN,\r\n       {O("ZTEXT")}, {O("ZCAPTION")}, {O("ZFILENAME")}, {O("ZFILESIZE")}, {O("ZMIMETYPE")}, {O("ZJSON")},\r\n       {(s.FileDataTable is null ? "NULL" : O("ZDATA"))}, {(s.ImageDataTable is null ? "NULL" : O("ZIMAGE"))},\r\n       {(s.VideoDataTable is null ? "NULL" : O("ZVIDEO"))}, {(s.AudioDataTable is null ? "NULL" : O("ZAUDIO"))},\r\n       {O("ZIMAGESIZE")}, {O("ZVIDEOSIZE")}, {O("ZAUDIOSIZE")},\r\n       {O("ZLATITUDE")}, {O("ZLONGITUDE")}, {O("ZPOINAME")}, {poiAddress},\r\n       {O("ZARG")}, {ballotTitle}, {O("ZSENDER")},\r\n       {O("ZREAD")}, {O("ZREADDATE")}, {O("ZDELIVERED")}, {O("ZDELIVERYDATE")}, {O("ZREMOTESENTDATE")},\r\n       {O("ZDELETEDAT")}, {O("ZLASTEDITEDAT")},\r\n       {s.ForEntity("m", "FileMessage", s.FileType)}, {s.ForEntity("m", "SystemMessage", s.SystemType)},\r\n       {(s.ImageDataTable is null ? "NULL" : thumbnail)}, {duration}, {quotedRow}\r\nFROM ZMESSAGE AS m\r\nWHERE m.ZCONVERSATION = $conversation\r\n  AND ($hasCursor = 0 OR COALESCE(m.ZDATE, -1) < $date\r\n       OR (COALESCE(m.ZDATE, -1) = $date AND m.Z_PK < $row))\r\nORDER BY COALESCE(m.ZDATE, -1) DESC, m.Z_PK DESC\r\nLIMIT $limit;";
    }

    /// <summary>
    /// An unknown contact key still gets a label that includes the number, such as "Threema contact
    /// 17".
    /// </summary>
    private string ContactLabel(long contact)
        => _contacts.TryGetValue(contact, out var item)
            ? item.Label
            : "Threema contact " + contact.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Metadata values are text. The address is written under two keys, private and
    /// distribution-list markers are added only when true, and the parent is always "inbox".
    /// </summary>
    private ConversationSummary ToSummary(ConversationEntry item)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["messageCount"] = item.MessageCount.ToString(CultureInfo.InvariantCulture),
            ["isGroup"] = (item.Kind == MessengerConversationKind.Group).ToString(CultureInfo.InvariantCulture)
        };
        // Present only for direct chats whose contact has a Threema identity.
        if (item.Address is not null)
        {
            metadata["address"] = item.Address;
            metadata["threemaId"] = item.Address;
        }
        if (item.IsPrivate)
            metadata["private"] = "true";
        if (item.IsDistributionList)
            metadata["threemaKind"] = "distribution-list";
        return new ConversationSummary(
            item.Id,
            "inbox",
            item.Title,
            item.Participants,
            item.AvatarMediaId,
            item.LatestTime,
            item.LatestPreview,
            item.Unread,
            item.IsPinned,
            false,
            item.IsArchived,
            null,
            MessengerCompleteness.PartialSynchronizedCache,
            metadata,
            item.Kind);
    }

    /// <summary>
    /// One timeline event from a message row, by the row's Core Data entity: media rows carry their
    /// attachment and caption, locations their place and coordinates, polls their title and chat
    /// events their described text. The owner's rows have no sender.
    /// </summary>
    private TimelineEvent ToTimeline(ConversationEntry conversation, MessageRow row)
    {
        // The entity name chooses the branch below. An unknown entity is kept as a plain message
        // with no "entity" field.
        var entity = EntityName(row.Entity);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        if (entity is not null)
            fields["entity"] = entity;
        var attachments = new List<MessageAttachmentContent>();
        var kind = TimelineEventKind.Message;
        var text = row.Text;
        // The caption column is preferred, and the "d" value in ZJSON is the fallback.
        var caption = FirstMeaningful(row.Caption, JsonCaption(row.Json));
        switch (entity)
        {
            case "ImageMessage":
                kind = TimelineEventKind.Attachment;
                text = caption;
                // Media rows show their caption in place of the message text, and get exactly one
                // attachment.
                attachments.Add(Attachment(row, _schema.ImageDataTable, row.ImagePk, "image", ".jpg", "image/jpeg", row.ImageSize, "image"));
                break;
            case "VideoMessage":
                kind = TimelineEventKind.Attachment;
                text = caption;
                attachments.Add(Attachment(row, _schema.VideoDataTable, row.VideoPk, "video", ".mp4", "video/mp4", row.VideoSize, "video"));
                break;
            case "AudioMessage":
                kind = TimelineEventKind.Attachment;
                text = caption;
                attachments.Add(Attachment(row, _schema.AudioDataTable, row.AudioPk, "audio", ".m4a", "audio/mp4", row.AudioSize, "voice message"));
                break;
            case "FileMessage":
                kind = TimelineEventKind.Attachment;
                text = caption;
                // A stored file name is sanitised, with "file-<row id>" as the fallback name. A
                // missing name keeps fileName null, so Attachment builds "file-<row id>" with no
                // extension.
                var fileName = row.FileName is null ? null : MessengerReaderSupport.SafeFileName(row.FileName, "file-" + row.RowId.ToString(CultureInfo.InvariantCulture));
                // The extension comes from the sanitised name. The MIME type recorded on the row
                // wins over one guessed from that name.
                attachments.Add(Attachment(row, _schema.FileDataTable, row.FilePk, "file", Path.GetExtension(fileName ?? string.Empty),
                    row.MimeType ?? MessengerReaderSupport.MimeFromName(fileName), row.FileSize, "file", fileName));
                break;
            case "LocationMessage":
                kind = TimelineEventKind.Location;
                // Coordinates are stored only when both are present, in round-trip format.
                if (row.Latitude is { } latitude && row.Longitude is { } longitude)
                {
                    fields["latitude"] = latitude.ToString("R", CultureInfo.InvariantCulture);
                    fields["longitude"] = longitude.ToString("R", CultureInfo.InvariantCulture);
                }
                // The text is the place name, then the address, then "lat, lon", then "Location".
                // For example, 47.5 and 8.25 with no name or address give "47.5, 8.25".
                text = FirstMeaningful(row.PoiName, row.PoiAddress, fields.TryGetValue("latitude", out var lat) ? lat + ", " + fields["longitude"] : null) ?? "Location";
                break;
            case "BallotMessage":
                kind = TimelineEventKind.Poll;
                // A missing or blank ballot title gives "Poll".
                text = FirstMeaningful(row.BallotTitle) ?? "Poll";
                break;
            case "SystemMessage":
                (kind, text) = SystemText(row.SystemType, row.Arg);
                break;
        }
        // The quoted message's Z_PK as text is used as the reply reference.
        var quoted = row.QuotedRow?.ToString(CultureInfo.InvariantCulture);
        // Only a plain message becomes a Reply. A quoting media or location row keeps its own
        // kind.
        if (quoted is not null && kind == TimelineEventKind.Message)
            kind = TimelineEventKind.Reply;
        // Own rows have no sender. Otherwise the row's sender is used, falling back to the direct
        // chat's contact. A group row without a sender stays senderless.
        long? sender = row.IsOwn ? null : row.Sender ?? conversation.ContactPk;
        // A raw date of -1 means no date, which gives a null time. Edited and deleted flags depend
        // only on whether their timestamps are present.
        return new TimelineEvent(
            row.RowId.ToString(CultureInfo.InvariantCulture),
            conversation.Id,
            kind,
            row.RawDate >= 0 ? AppleTime(row.RawDate) : null,
            sender?.ToString(CultureInfo.InvariantCulture),
            sender is { } contact ? ContactLabel(contact) : null,
            row.IsOwn,
            new MessageContent(text, Array.Empty<MessageMention>(), MessengerReaderSupport.ExtractLinks(text), Array.Empty<string>(),
                attachments, quoted, fields),
            quoted,
            row.LastEditedAt is not null,
            row.DeletedAt is not null,
            null,
            fields,
            row.DeliveryDate is { } delivered ? AppleTime(delivered) : null,
            row.ReadDate is { } read ? AppleTime(read) : null,
            sender is { } address && _contacts.TryGetValue(address, out var known) ? known.Identity : null);
    }

    // A missing column, blob or file is recorded as undecrypted or as a notice, never inferred.
    private MessageAttachmentContent Attachment(
        MessageRow row, string? table, long? dataPk, string stem, string extension, string? mimeType, long? size,
        string noun, string? fileName = null)
    {
        // Without a given file name the name is built from the stem, the row id and the extension.
        // For example, "image-42.jpg".
        var name = fileName ?? stem + "-" + row.RowId.ToString(CultureInfo.InvariantCulture) + extension;
        // Zero or negative recorded sizes are reported as unknown.
        var byteLength = size is > 0 ? size : null;
        string mediaId;
        // With both a data table and a data key, the id names that row, so the same data shared by
        // two messages maps to one entry.
        if (table is not null && dataPk is { } pk)
        {
            mediaId = "threema:" + table + ":" + pk.ToString(CultureInfo.InvariantCulture);
            _media[mediaId] = new ThreemaMedia(table, pk, name, mimeType, byteLength, false, noun);
        }
        else if (_schema.ImageDataTable is { } previewTable && row.ThumbnailPk is { } previewPk)
        {
            // With no data row but a thumbnail, the thumbnail becomes the attachment itself,
            // flagged as a preview.
            mediaId = "threema:preview:" + previewPk.ToString(CultureInfo.InvariantCulture);
            _media[mediaId] = new ThreemaMedia(
                previewTable,
                previewPk,
                Path.GetFileNameWithoutExtension(name) + "-preview.jpg",
                "image/jpeg",
                null,
                true,
                noun);
        }
        else
        {
            // Threema itself has no media for this row (a download that never happened) and there is no
            // thumbnail to show either: name the file, state plainly that the binary was never fetched.
            mediaId = "threema:none:" + row.RowId.ToString(CultureInfo.InvariantCulture);
            // The entry has no table and stores the message row id. ResolveMediaAsync reports it
            // as never stored, and OpenMediaAsync returns null for it.
            _media[mediaId] = new ThreemaMedia(null, row.RowId, name, mimeType, byteLength, false, noun);
        }
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["kind"] = noun };
        // Full media with a thumbnail also registers that thumbnail and links it through
        // previewMediaId.
        if (table is not null && dataPk is not null && _schema.ImageDataTable is { } primaryPreviewTable && row.ThumbnailPk is { } primaryPreviewPk)
        {
            var previewId = "threema:preview:" + primaryPreviewPk.ToString(CultureInfo.InvariantCulture);
            _media[previewId] = new ThreemaMedia(primaryPreviewTable, primaryPreviewPk,
                Path.GetFileNameWithoutExtension(name) + "-preview.jpg", "image/jpeg", null, true, noun);
            metadata["previewMediaId"] = previewId;
        }
        // The duration is written with at most three decimals. For example, 12.34567 seconds gives
        // "12.346".
        if (row.Duration is { } seconds && seconds > 0)
            metadata["durationSeconds"] = seconds.ToString("0.###", CultureInfo.InvariantCulture);
        return new MessageAttachmentContent(mediaId, name, mimeType, byteLength, null, metadata);
    }

    /// <summary>The caption Threema stores in ZJSON (<c>{"d":"..."}</c>), or null.</summary>
    private static string? JsonCaption(string? json)
    {
        // Anything that does not start with '{' after leading whitespace is not treated as JSON.
        if (string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{')
            return null;
        try
        {
            // The depth limit keeps parsing of an unexpected deep document bounded. A parse error
            // gives null.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
            return MessengerReaderSupport.JsonString(document.RootElement, "d");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The timeline kind and text of a Threema chat event, by its system-message type. A name or call time
    /// from the event's argument is added where the argument holds one.
    /// </summary>
    private static (TimelineEventKind Kind, string Text) SystemText(long? type, byte[]? arg)
    {
        // Decodes the argument once. Named and Call then use the name or call time it yields.
        var argText = ArgText(arg, out var callTime);
        // With a name, it is inserted into the sentence. Without one, the generic sentence is
        // used.
        string Named(string withName, string without)
            => argText is { Length: > 0 } named ? string.Format(CultureInfo.InvariantCulture, withName, named) : without;
        // For example, a call time of "03:12" gives "Call (03:12)", and no call time gives "Call".
        string Call(string label)
            => callTime is { Length: > 0 } time ? label + " (" + time + ")" : label;
        // Each known type maps to a fixed kind and sentence. Any other number, or a missing type,
        // becomes an Unknown event that names the number when there is one.
        return type switch
        {
            1 => (TimelineEventKind.Unknown, Named("Group renamed to “{0}”", "Group renamed")),
            2 => (TimelineEventKind.Membership, Named("{0} left the group", "A member left the group")),
            3 => (TimelineEventKind.Membership, Named("{0} was added to the group", "A member was added to the group")),
            4 => (TimelineEventKind.Membership, Named("{0} was removed from the group", "A member was removed from the group")),
            5 => (TimelineEventKind.Membership, "You were added to the group"),
            6 => (TimelineEventKind.Membership, "You were removed from the group"),
            16 => (TimelineEventKind.Membership, "You left the group"),
            19 => (TimelineEventKind.Membership, "The group's creator left the group"),
            17 => (TimelineEventKind.Unknown, "This group has no other members (a notes group)"),
            18 => (TimelineEventKind.Unknown, "This group is no longer a notes group"),
            20 => (TimelineEventKind.Poll, "Poll vote"),
            30 => (TimelineEventKind.Poll, "Poll vote changed"),
            7 => (TimelineEventKind.Call, "Missed call"),
            8 => (TimelineEventKind.Call, "Call declined"),
            9 => (TimelineEventKind.Call, "Call declined (busy)"),
            10 => (TimelineEventKind.Call, "Call not answered"),
            11 => (TimelineEventKind.Call, Call("Call")),
            12 => (TimelineEventKind.Call, "Call declined (calls turned off)"),
            13 => (TimelineEventKind.Call, "Call declined"),
            15 => (TimelineEventKind.Call, "Call declined (outside working hours)"),
            14 => (TimelineEventKind.Unknown, "This contact uses a different Threema app"),
            32 => (TimelineEventKind.Unknown, "Group picture changed"),
            33 => (TimelineEventKind.Call, Named("{0} started a group call", "Group call started")),
            34 => (TimelineEventKind.Call, "Group call started"),
            35 => (TimelineEventKind.Call, "Group call ended"),
            31 => (TimelineEventKind.Unknown, "A message this version of Threema could not show"),
            22 or 23 => (TimelineEventKind.Unknown, "Forward secrecy established"),
            25 => (TimelineEventKind.Unknown, "Forward secrecy reset"),
            27 => (TimelineEventKind.Unknown, "Forward secrecy turned on"),
            28 => (TimelineEventKind.Unknown, "Forward secrecy turned off"),
            21 or 24 or 26 or 29 or 36 or 37 => (TimelineEventKind.Unknown, "Forward secrecy notice"),
            _ => (TimelineEventKind.Unknown, type is { } value
                ? "Threema chat event (type " + value.ToString(CultureInfo.InvariantCulture) + ")"
                : "Threema chat event")
        };
    }

    /// <summary>
    /// An event's argument as text: plain text (such as a name) is returned; a JSON object yields its
    /// call time instead, and no text.
    /// </summary>
    private static string? ArgText(byte[]? arg, out string? callTime)
    {
        // Always assigned first, so every early return leaves callTime null.
        callTime = null;
        // Empty arguments, and arguments over 4096 bytes, give no text.
        if (arg is not { Length: > 0 } || arg.Length > 4096)
            return null;
        string text;
        // The decoder throws on invalid UTF-8 instead of replacing bytes, so undecodable data
        // gives null rather than mangled text.
        try { text = new UTF8Encoding(false, true).GetString(arg).Trim(); }
        catch (DecoderFallbackException) { return null; }
        // A JSON object never counts as a name. Only its "CallTime" string is taken.
        if (text.StartsWith('{'))
        {
            try
            {
                using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
                callTime = MessengerReaderSupport.JsonString(document.RootElement, "CallTime");
            }
            catch (JsonException)
            {
                // Malformed: the generic message is still correct.
            }
            // Returns null text even when a call time was found, so Named uses its generic
            // sentence.
            return null;
        }
        // Text containing any control character is rejected. Otherwise it is cut to 120
        // characters.
        return text.Any(char.IsControl) ? null : MessengerReaderSupport.Truncate(text, 120);
    }

    /// <summary>
    /// Threema stores dates as seconds since 2001-01-01, which is 978307200 seconds after the Unix epoch.
    /// Values that are not finite or fall outside the range of <see cref="DateTimeOffset"/> give null.
    /// </summary>
    private static DateTimeOffset? AppleTime(double seconds)
    {
        // For example, 700000000 seconds gives 1678307200 Unix seconds and so 1678307200000
        // milliseconds.
        var unixSeconds = seconds + 978307200d;
        // The finiteness test is on the input. Infinite or NaN values also fail the comparisons on
        // the sum.
        return double.IsFinite(seconds) && unixSeconds > 0 && unixSeconds < 253402300799d
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(unixSeconds * 1000d))
            : null;
    }

    /// <summary>The first value that is not blank, so one sentence serves every kind of row.</summary>
    private static string? FirstMeaningful(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private sealed record ThreemaContact(
        string? Identity,
        string? Name,
        string? Nickname,
        string? AddressBookId,
        string? VerifiedPhone,
        string? VerifiedEmail,
        long? ImagePk,
        string? AddressBookName = null)
    {
        /// <summary>
        /// Threema's own name comes first, then the address-book name, nickname and identity, and
        /// finally a generic label.
        /// </summary>
        public string Label => FirstMeaningful(Name, AddressBookName, Nickname, Identity) ?? "Threema contact";
    }

    /// <summary>
    /// Table is null only for a row with no stored data. RowId is the data row's key, or the
    /// message row id when Table is null.
    /// </summary>
    private sealed record ThreemaMedia(
        string? Table, long RowId, string FileName, string? MimeType, long? ByteLength, bool IsPreview, string Noun);

    /// <summary>
    /// One in-memory conversation. Id is the text form of RowId, and SortKey orders the list newest
    /// first.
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
        bool IsPinned,
        bool IsArchived,
        bool IsPrivate,
        bool IsDistributionList,
        long Unread,
        long MessageCount,
        string? AvatarMediaId,
        long? ContactPk);

    /// <summary>
    /// One timeline query row. RawDate is -1 for dateless rows. Arg keeps a blob as it is, and
    /// converts any other value to its UTF-8 text bytes.
    /// </summary>
    private sealed record MessageRow(
        long RowId,
        long Entity,
        double RawDate,
        bool IsOwn,
        string? Text,
        string? Caption,
        string? FileName,
        long? FileSize,
        string? MimeType,
        string? Json,
        long? FilePk,
        long? ImagePk,
        long? VideoPk,
        long? AudioPk,
        long? ImageSize,
        long? VideoSize,
        long? AudioSize,
        double? Latitude,
        double? Longitude,
        string? PoiName,
        string? PoiAddress,
        byte[]? Arg,
        string? BallotTitle,
        long? Sender,
        long? Read,
        double? ReadDate,
        long? Delivered,
        double? DeliveryDate,
        double? RemoteSent,
        double? DeletedAt,
        double? LastEditedAt,
        long? FileType,
        long? SystemType,
        long? ThumbnailPk,
        double? Duration,
        long? QuotedRow)
    {
        /// <summary>
        /// Reads one row of the timeline query by column position, in the order that query selects them.
        /// </summary>
        public static MessageRow From(SqliteDataReader reader)
            => new(
                reader.GetInt64(0),
                MessengerReaderSupport.GetInt64(reader, 1),
                Real(reader, 2) ?? -1,
                MessengerReaderSupport.GetInt64(reader, 3) != 0,
                MessengerReaderSupport.GetText(reader, 4),
                MessengerReaderSupport.GetText(reader, 5),
                MessengerReaderSupport.GetText(reader, 6),
                Long(reader, 7),
                MessengerReaderSupport.GetText(reader, 8),
                MessengerReaderSupport.GetText(reader, 9),
                Long(reader, 10),
                Long(reader, 11),
                Long(reader, 12),
                Long(reader, 13),
                Long(reader, 14),
                Long(reader, 15),
                Long(reader, 16),
                Real(reader, 17),
                Real(reader, 18),
                MessengerReaderSupport.GetText(reader, 19),
                MessengerReaderSupport.GetText(reader, 20),
                reader.IsDBNull(21)
                    ? null
                    : reader.GetValue(21) as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(reader.GetValue(21), CultureInfo.InvariantCulture) ?? string.Empty),
                MessengerReaderSupport.GetText(reader, 22),
                Long(reader, 23),
                Long(reader, 24),
                Real(reader, 25),
                Long(reader, 26),
                Real(reader, 27),
                Real(reader, 28),
                Real(reader, 29),
                Real(reader, 30),
                Long(reader, 31),
                Long(reader, 32),
                Long(reader, 33),
                Real(reader, 34),
                Long(reader, 35));

        /// <summary>
        /// NULL gives null, and any other value goes through the shared integer reader.
        /// </summary>
        private static long? Long(SqliteDataReader reader, int ordinal)
            => reader.IsDBNull(ordinal) ? null : MessengerReaderSupport.GetInt64(reader, ordinal);

        /// <summary>
        /// Accepts a real, an integer, or text that parses as a number. Any other value gives null
        /// rather than an exception.
        /// </summary>
        private static double? Real(SqliteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
                return null;
            var value = reader.GetValue(ordinal);
            return value switch
            {
                double number => number,
                long whole => whole,
                string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => null
            };
        }
    }

    /// <summary>
    /// The flag is set before waiting, so a second call returns at once. The gate is awaited
    /// without a token so that an in-flight read finishes before the connection closes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await _database.DisposeAsync().ConfigureAwait(false); }
        finally
        {
            _gate.Release();
            // Disposed only after release. Any later timeline or blob read would fail on the
            // disposed gate.
            _gate.Dispose();
        }
    }
    /// <summary>
    /// Runs a single-value query and converts the result to a 64-bit count. The callers pass
    /// count(*) statements.
    /// </summary>
    private static async Task<long> CountAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the ZDATA column of the media's data row under the gate. Any non-blob result becomes
    /// null, which decodes as Absent. Decoding happens after the gate is released.
    /// </summary>
    private async Task<StoredBlob> ReadBlobAsync(ThreemaMedia media, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        byte[]? value;
        try
        {
            using var command = _database.Connection.CreateCommand();
            // The table name comes from the registered media entry. Those entries are only created
            // from the schema's own data-table names.
            command.CommandText = "SELECT ZDATA FROM " + MessengerReaderSupport.Quote(media.Table!) + " WHERE Z_PK = $pk;";
            command.Parameters.AddWithValue("$pk", media.RowId);
            value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as byte[];
        }
        finally
        {
            _gate.Release();
        }
        return Decode(value, _storeFolder);
    }
}
