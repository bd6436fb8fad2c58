/*
 * Presents a Messenger Lightspeed SQLite database as a read-only messenger source. CreateAsync
 * loads the column map, and BuildIndexAsync then decides which of the two message stores can be
 * read. It counts their messages and unreadable rows and builds an in-memory conversation list,
 * newest first. Conversation listing pages that list with opaque time-and-key cursors, while
 * GetTimelineAsync runs keyset SQL pages against the chosen store behind a one-at-a-time gate and
 * registers each attachment it returns in a media map. Media resolution only knows ids a timeline
 * read has registered. Search and export are built from repeated GetTimelineAsync pages.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Reads Facebook Messenger's Lightspeed database (<c>lightspeed-*.db</c>). The schema is matched by column
/// presence rather than by fingerprint, and every query is gated on the columns it needs. Two stores are read:
/// the plaintext <c>thread_*</c> cache and the <c>client_*</c> store, whose end-to-end-encrypted
/// (<c>AdvancedCrypto</c>) chats Messenger kept locally in plaintext.
/// </summary>
public sealed class FacebookMessengerLightspeedAdapter :
    IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Reported by the probe as the bundle id and placed in BundleIdentifiers.
    /// </summary>
    public const string BundleIdentifier = "com.facebook.Messenger";

    /// <summary>
    /// Written into the transport field of encrypted conversations and events; the transport-filter
    /// SQL in BuildIndexAsync spells the same value as a literal.
    /// </summary>
    internal const string EncryptedTransport = "AdvancedCrypto";
    /// <summary>
    /// Store prefixes keep ids from the two stores apart: thread key 5 becomes "t:5" and client
    /// thread pk 5 becomes "e:5", so _byKey and event ids cannot collide.
    /// </summary>
    private const string EncryptedPrefix = "e:";
    private const string ThreadPrefix = "t:";
    /// <summary>
    /// The only node id; every conversation summary names it as its parent.
    /// </summary>
    private const string InboxNodeId = "inbox";
    /// <summary>
    /// Used for participants and senders whose id has no resolvable name.
    /// </summary>
    private const string UnknownPersonLabel = "Facebook user";

    /// <summary>
    /// Shared empty field map for the inbox node and for attachments that have a persisted path.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyFields =
        new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly MessengerSqliteDatabase _database;
    private readonly FacebookMessengerLightspeedSchema _schema;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    /// <summary>
    /// Serializes timeline reads on the single shared SQLite connection; DisposeAsync also waits on
    /// it before closing the database.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Built once by AddConversation during indexing and then sorted newest first; listing and
    /// search read it without locking.
    /// </summary>
    private readonly List<ConversationRow> _conversations = [];
    /// <summary>
    /// Maps the prefixed conversation id to its row, so GetTimelineAsync can reject ids from other
    /// stores.
    /// </summary>
    private readonly Dictionary<string, ConversationRow> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled by ToTimeline as timeline pages are read and read by ResolveMediaAsync, which takes
    /// no gate, hence the concurrent map.
    /// </summary>
    private readonly ConcurrentDictionary<string, MediaReference> _media = new(StringComparer.Ordinal);
    /// <summary>
    /// Server or user id to display name from the contacts table; the first name seen for an id
    /// wins.
    /// </summary>
    private readonly Dictionary<string, string> _contactNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Client contact pk to server contact id, so encrypted senders stored as "contact:pk" can be
    /// compared with the viewer id and looked up in _contactNames.
    /// </summary>
    private readonly Dictionary<long, string> _clientContactServerIds = [];
    /// <summary>
    /// Client contact pk to name, the last fallback for encrypted sender names.
    /// </summary>
    private readonly Dictionary<long, string> _clientContactNames = [];
    /// <summary>
    /// Sentences collected during indexing and appended to the probe message and to the CreateAsync
    /// failure message.
    /// </summary>
    private readonly List<string> _notes = [];
    /// <summary>
    /// Set only when _user_info yields exactly one distinct id; null means owner direction cannot
    /// be decided.
    /// </summary>
    private string? _viewerId;
    private bool _encryptedEnabled;
    private bool _threadsEnabled;
    /// <summary>
    /// Count of rows reachable through _encryptedSource, which is every client_messages row unless
    /// the transport join is applied.
    /// </summary>
    private long _encryptedMessages;
    private long _threadMessages;
    /// <summary>
    /// FROM clause for every encrypted-store query; BuildIndexAsync may replace it with a join
    /// restricted to the encrypted transport, and all queries alias the message table as m.
    /// </summary>
    private string _encryptedSource = "\"client_messages\" AS m";
    /// <summary>
    /// SQL expression for a client message's time; stays "0" until BuildIndexAsync builds a CASE
    /// expression from the timestamp columns present.
    /// </summary>
    private string _encryptedTime = "0";
    /// <summary>
    /// Tables outside the known set; _unknownRecords adds rows of conversation-like unknown tables,
    /// unreadable messages and skipped stores.
    /// </summary>
    private long _unknownTables;
    private long _unknownRecords;
    private bool _disposed;

    /// <summary>
    /// Only CreateAsync calls this; the conversation index stays empty until BuildIndexAsync has
    /// run.
    /// </summary>
    private FacebookMessengerLightspeedAdapter(
        MessengerSqliteDatabase database,
        FacebookMessengerLightspeedSchema schema,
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
        // The fingerprint set holds the loaded database's own schema hash, so it matches whatever
        // Lightspeed schema was opened.
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>([database.Schema.Sha256], StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds a ready adapter: null checks, then the column map, then the full index, all before
    /// the caller gets the object, so the index needs no gate.
    /// </summary>
    internal static async Task<FacebookMessengerLightspeedAdapter> CreateAsync(
        MessengerSqliteDatabase database,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        // The schema must exist first because every later query checks it for the columns it
        // names.
        var schema = await FacebookMessengerLightspeedSchema.LoadAsync(database.Connection, cancellationToken)
            .ConfigureAwait(false);
        var adapter = new FacebookMessengerLightspeedAdapter(database, schema, containers, appVersion,
            catalog, files);
        await adapter.BuildIndexAsync(cancellationToken).ConfigureAwait(false);
        // Fails when neither store passed its column and row checks; the notes explain which
        // columns were missing.
        if (!adapter._encryptedEnabled && !adapter._threadsEnabled)
            throw new InvalidDataException(
                "Messenger's Lightspeed database has no message path with both rows and every column Valdetec reads. "
                + string.Join(" ", adapter._notes));
        return adapter;
    }

    public MessengerAppId App => MessengerAppId.FacebookMessengerLightspeed;
    public IReadOnlySet<string> BundleIdentifiers { get; }
    public IReadOnlySet<string> SchemaFingerprints { get; }
    /// <summary>
    /// Counters set by BuildIndexAsync; they stay zero for a store that was not enabled.
    /// </summary>
    internal long EncryptedMessageCount => _encryptedMessages;
    internal long ThreadMessageCount => _threadMessages;

    /// <summary>
    /// Reports the schema as recognized and the store as complete regardless of which stores were
    /// enabled; the counts and notes in the message describe what was actually read.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var message = "Messenger's Lightspeed database was read by column name rather than by an exact "
            + "schema fingerprint, because Messenger changes this schema often. It holds "
            + Count(_encryptedMessages) + " end-to-end-encrypted chat messages that Messenger kept locally "
            + "in plaintext and " + Count(_threadMessages) + " messages from its ordinary thread cache, "
            + "across " + Count(_conversations.Count) + " conversations; history beyond that cache stayed on "
            + "Facebook's servers. This reader follows published forensic research and synthetic fixtures "
            + "and has not yet been verified against a real backup from this Messenger version. "
            + Count(_unknownTables)
            + " tables it does not interpret are counted as unknown, with " + Count(_unknownRecords)
            + " rows in conversation-shaped tables or messages without readable content. Ordinary-chat media "
            + "is stored online only; Valdetec never downloads it.";
        // Without a single proven owner id every event carries direction "unknown-owner", so the
        // probe says so.
        if (_viewerId is null)
            message += " The account owner could not be proven from local data, so message direction is "
                + "shown as unknown.";
        if (_notes.Count > 0)
            message += " " + string.Join(" ", _notes);
        return Task.FromResult(new MessengerProbeResult(App, BundleIdentifier, _appVersion,
            _database.Schema.Sha256, MessengerSchemaState.Recognized,
            MessengerProtectedStoreState.NotRequired, MessengerCompleteness.CompleteLocalStore,
            _containers, false, _unknownTables, _unknownRecords, message));
    }

    /// <summary>
    /// Static capability set; it does not depend on which stores were enabled.
    /// </summary>
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind> { MessengerNodeKind.Inbox, MessengerNodeKind.Folder },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message, TimelineEventKind.Attachment, TimelineEventKind.Unknown
            },
            new HashSet<string>(new[] { "text", "sender", "conversation", "attachment" }, StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.RichHtmlSingleFile, MessengerExportFormat.Text, MessengerExportFormat.Csv,
                MessengerExportFormat.Json, MessengerExportFormat.Json, MessengerExportFormat.Text,
                MessengerExportFormat.Text
            },
            MessengerCompleteness.CompleteLocalStore));
    }

    /// <summary>
    /// The node tree is flat: one inbox node at the root and nothing below it or after it.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        cancellationToken.ThrowIfCancellationRequested();
        // A child listing or any follow-up cursor returns an empty page with no next cursor.
        if (parentNodeId is not null || after is not null)
            return Task.FromResult(new MessengerPage<MessengerNode>([], null));
        return Task.FromResult(new MessengerPage<MessengerNode>([
            new MessengerNode(InboxNodeId, null, MessengerNodeKind.Inbox, "Chats", null, null,
                _conversations.Count, false, false, false, EmptyFields)
        ], null));
    }

    /// <summary>
    /// Pages the pre-sorted conversation list in memory; cursors encode the last row's time and
    /// prefixed id.
    /// </summary>
    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        cancellationToken.ThrowIfCancellationRequested();
        // A malformed cursor throws ArgumentException from ParseCursor.
        var cursor = after is null ? ((long Time, string Key)?)null : ParseCursor(after);
        IEnumerable<ConversationRow> page = _conversations;
        // Keeps only rows after the cursor in the sort order (time descending, id descending):
        // with cursor (1500, "t:9"), a row at 1400 passes, and a row at 1500 passes only if its id
        // sorts below "t:9".
        if (cursor is (var time, var key))
            page = page.Where(row => row.RawTime < time || (row.RawTime == time
                && string.CompareOrdinal(row.Id, key) < 0));
        // Taking one row beyond the limit shows whether another page exists without counting the
        // rest.
        var rows = page.Take(limit + 1).ToArray();
        MessengerCursor? next = null;
        if (rows.Length > limit)
        {
            rows = rows[..limit];
            next = ToCursor(rows[^1].RawTime, rows[^1].Id);
        }
        var items = new List<ConversationSummary>();
        // ToConversation clamps times and fills the fixed summary fields for each row.
        items.AddRange(rows.Select(ToConversation));
        return Task.FromResult(new MessengerPage<ConversationSummary>(items, next));
    }

    /// <summary>
    /// Reads one page of messages, newest first, from the store the conversation belongs to and
    /// attaches media for each message.
    /// </summary>
    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId,
        MessengerCursor? before,
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        // Only ids built by AddConversation are accepted, including their "t:" or "e:" prefix.
        if (!_byKey.TryGetValue(conversationId, out var conversation))
            throw new ArgumentException("The Messenger conversation identifier is not part of this store.",
                nameof(conversationId));
        // The cursor key is the message id as text; encrypted pages parse it back to a pk.
        var cursor = before is null ? ((long Time, string Key)?)null : ParseCursor(before);
        // Keep prepare and materialize inside the serialized read boundary.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked after acquiring the gate, so a read that starts after DisposeAsync has set
            // the flag fails instead of touching the closed database.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Asks for limit + 1 rows; the extra row only signals that a next page exists and is
            // dropped below.
            var rows = conversation.Encrypted
                ? await ReadEncryptedPageAsync(conversation, cursor, limit + 1, cancellationToken).ConfigureAwait(false)
                : await ReadThreadPageAsync(conversation, cursor, limit + 1, cancellationToken).ConfigureAwait(false);
            MessengerCursor? next = null;
            // The next cursor is taken from the last kept row, so the following page starts
            // strictly after it.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                next = ToCursor(rows[^1].Time, rows[^1].SortKey);
            }
            var events = new List<TimelineEvent>(rows.Count);
            foreach (var row in rows)
            {
                // Attachments are queried per message while the gate is still held, so they share
                // the serialized connection.
                var media = conversation.Encrypted
                    ? await ReadEncryptedAttachmentsAsync(row, cancellationToken).ConfigureAwait(false)
                    : await ReadThreadAttachmentsAsync(row, cancellationToken).ConfigureAwait(false);
                // ToTimeline registers each attachment's media id in _media as a side effect.
                events.Add(ToTimeline(conversation, row, media));
            }
            return new MessengerPage<TimelineEvent>(events, next);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Streams every message of every conversation as a search document, walking each timeline in
    /// pages of 250 from newest to oldest.
    /// </summary>
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var conversation in _conversations)
        {
            // Conversations without local messages are skipped, so no timeline query is run for
            // them.
            if (conversation.MessageCount == 0) continue;
            MessengerCursor? cursor = null;
            do
            {
                var page = await GetTimelineAsync(conversation.Id, cursor, 250, cancellationToken)
                    .ConfigureAwait(false);
                foreach (var item in page.Items)
                {
                    // Owner messages get no sender name; the searchable text is the message text
                    // followed by attachment file names, trimmed, and attachments without a MIME
                    // type are listed as application/octet-stream.
                    yield return new MessengerSearchDocument(item.Id, item.ConversationId, item.Timestamp,
                        item.IsFromOwner ? null : item.SenderDisplayName,
                        string.Join(' ', item.Content?.Text ?? string.Empty,
                            string.Join(' ', item.Content?.Attachments.Select(value => value.FileName)
                                ?? Array.Empty<string>())).Trim(),
                        item.Content?.Attachments.Select(value => value.MimeType ?? "application/octet-stream")
                            .ToArray() ?? Array.Empty<string>(), item.IsFromOwner, false);
                }
                cursor = page.Next;
            }
            while (cursor is not null);
        }
    }

    /// <summary>
    /// Answers only for media ids a timeline read has registered; the result is missing,
    /// online-only, not found in the backup, or resolved to a catalog entry.
    /// </summary>
    public async Task<MessengerMedia?> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // Unknown ids are not an error; the reason tells the caller to load the conversation
        // first.
        if (!_media.TryGetValue(mediaId, out var reference))
            return new MessengerMedia(mediaId, MessengerMediaState.Missing, "Messenger attachment", null,
                null, null, null, "Load the containing conversation before resolving this media.");
        // No persisted path means the row held only metadata, which is the case for thread-cache
        // attachments.
        if (reference.PersistedPath is null)
            return new MessengerMedia(mediaId, MessengerMediaState.Missing, reference.FileName,
                reference.MimeType, reference.ByteLength, null, null,
                "Stored online only on Facebook's servers; Messenger did not keep this file in the backup. "
                + "Valdetec does not download it.");
        // Searches the backup for the path Messenger recorded for an encrypted-chat attachment.
        var entry = await LocatePersistedFileAsync(reference.PersistedPath, cancellationToken).ConfigureAwait(false);
        return entry is null
            ? new MessengerMedia(mediaId, MessengerMediaState.Missing, reference.FileName, reference.MimeType,
                reference.ByteLength, null, null,
                "Messenger recorded this encrypted-chat attachment in its local media bank, but the file is not "
                + "in this backup.")
            : new MessengerMedia(mediaId, MessengerMediaState.Resolved, reference.FileName,
                reference.MimeType ?? MimeFromName(entry.Name), entry.Size, entry.Domain, entry.RelativePath, null);
    }

    /// <summary>
    /// Opens a resolved attachment's bytes through the catalog and file system; any other state
    /// returns null.
    /// </summary>
    public async Task<Stream?> OpenMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        var resolved = await ResolveMediaAsync(mediaId, cancellationToken).ConfigureAwait(false);
        // ResolveMediaAsync never returns null here, and a resolved result needs both domain and
        // relative path to be found again.
        if (resolved!.State != MessengerMediaState.Resolved || resolved.Domain is null
            || resolved.RelativePath is null)
            return null;
        var entry = await _catalog.FindAsync(resolved.Domain, resolved.RelativePath, cancellationToken)
            .ConfigureAwait(false);
        return entry is null ? null : await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Yields a conversation's messages oldest first, although timeline pages run newest first.
    /// </summary>
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // First pass: collects the cursor that starts every page; null stands for the first,
        // newest page.
        var cursors = new List<MessengerCursor?> { null };
        MessengerCursor? cursor = null;
        do
        {
            var page = await GetTimelineAsync(conversationId, cursor, 250, cancellationToken)
                .ConfigureAwait(false);
            cursor = page.Next;
            if (cursor is not null) cursors.Add(cursor);
        }
        while (cursor is not null);

        // Second pass: replays the pages from the last, oldest one back to the first and walks
        // each page backwards, so records come out in ascending time. Each page is read twice.
        for (var pageIndex = cursors.Count - 1; pageIndex >= 0; pageIndex--)
        {
            var page = await GetTimelineAsync(conversationId, cursors[pageIndex], 250, cancellationToken)
                .ConfigureAwait(false);
            for (var index = page.Items.Count - 1; index >= 0; index--)
            {
                var evt = page.Items[index];
                var attachments = new List<MessengerMedia>();
                // Every attachment is resolved here so each export record carries its media state
                // and location.
                foreach (var attachment in evt.Content?.Attachments ?? Array.Empty<MessageAttachmentContent>())
                    attachments.Add((await ResolveMediaAsync(attachment.MediaId, cancellationToken)
                        .ConfigureAwait(false))!);
                yield return new MessengerExportRecord(evt, attachments, _database.Schema.Sha256,
                    MessengerCompleteness.CompleteLocalStore);
            }
        }
    }

    private SqliteConnection Connection => _database.Connection;

    /// <summary>
    /// Decides which stores are readable and builds the conversation index. The order matters:
    /// people and the viewer id come first because AddConversation uses them, _threadsEnabled must
    /// be known before the transport filter is chosen, and CountUnknownAsync needs the final
    /// _encryptedSource.
    /// </summary>
    private async Task BuildIndexAsync(CancellationToken cancellationToken)
    {
        // Loads viewer id and name maps before any conversation is built.
        await LoadPeopleAsync(cancellationToken).ConfigureAwait(false);
        // Returns 0 when the view is absent or SQLite cannot evaluate it.
        var threadRows = await CountThreadMessagesAsync(cancellationToken).ConfigureAwait(false);
        var clientRows = _schema.Exists("client_messages")
            ? await FacebookMessengerLightspeedSchema.CountAsync(Connection, "client_messages", cancellationToken)
                .ConfigureAwait(false)
            : 0;

        // thread_messages may lack a sender_id column, so that column is optional.
        var missing = _schema.Missing("thread_messages", "thread_key", "message_id", "timestamp_ms", "text");
        // A thread_messages view with rows but missing required columns adds all its rows to the
        // unknown count and is not read.
        if (threadRows > 0 && missing.Count > 0)
        {
            _unknownRecords += threadRows;
            _notes.Add("The thread_messages view has rows but lacks the columns " + string.Join(", ", missing)
                + "; those rows are counted as unknown.");
        }
        // The thread store is read only with at least one row and every required column.
        _threadsEnabled = threadRows > 0 && missing.Count == 0;

        // A client store also needs at least one of the two timestamp columns, checked next.
        var clientMissing = _schema.Missing("client_messages", "pk", "thread_pk", "text");
        // Read either timestamp when present.
        var displayTime = _schema.FirstColumn("client_messages", "display_ts_ms");
        var authoritativeTime = _schema.FirstColumn("client_messages", "authoritative_ts_ms");
        // Missing columns or no timestamp column at all turn every client_messages row into an
        // unknown record.
        if (clientRows > 0 && (clientMissing.Count > 0 || (displayTime is null && authoritativeTime is null)))
        {
            _unknownRecords += clientRows;
            // The note lists the missing columns and adds "display_ts_ms" only when neither
            // timestamp column exists; OfType drops the null otherwise. Example: missing text and
            // both times gives "text, display_ts_ms".
            _notes.Add("The client_messages table has rows but lacks the columns "
                + string.Join(", ", clientMissing.Append(displayTime is null && authoritativeTime is null
                    ? "display_ts_ms" : null).OfType<string>())
                + "; those rows are counted as unknown.");
        }
        else if (clientRows > 0)
        {
            // Prefer display time because it is the conversational order; keep the authoritative timestamp
            // as a fallback without double counting either column.
            var timeExpression = displayTime is not null && authoritativeTime is not null
                ? $"(CASE WHEN m.{displayTime} > 0 THEN m.{displayTime} WHEN m.{authoritativeTime} > 0 "
                  + $"THEN m.{authoritativeTime} ELSE 0 END)"
                : displayTime is not null ? $"(CASE WHEN m.{displayTime} > 0 THEN m.{displayTime} ELSE 0 END)"
                : $"(CASE WHEN m.{authoritativeTime!} > 0 THEN m.{authoritativeTime} ELSE 0 END)";
            // With both columns, a row with display 0 and authoritative 1500 gets time 1500; a row
            // with both at 0 gets 0, which ToTimeline shows as no timestamp.
            _encryptedTime = timeExpression;
            // When the thread cache is read too, client_messages rows on other transports would duplicate it,
            // so only the encrypted transport is taken from this store.
            var filterTransport = _threadsEnabled && _schema.HasAll("client_threads", "pk", "transport_key");
            // The join is only used when the thread cache is also read and client_threads has both
            // pk and transport_key; otherwise every client_messages row is treated as the
            // encrypted store.
            if (filterTransport)
                _encryptedSource = "\"client_messages\" AS m JOIN \"client_threads\" AS ct "
                    + "ON ct.\"pk\" = m.\"thread_pk\" AND ct.\"transport_key\" = 'AdvancedCrypto'";
            // The encrypted count is taken through the final source, so it already excludes
            // filtered transports.
            _encryptedMessages = await ScalarAsync("SELECT count(*) FROM " + _encryptedSource + ";",
                cancellationToken).ConfigureAwait(false);
            // Example: 100 client rows of which 30 are on the encrypted transport adds 70 unknown
            // records.
            if (filterTransport && clientRows > _encryptedMessages)
            {
                _unknownRecords += clientRows - _encryptedMessages;
                _notes.Add("client_messages rows on non-encrypted transports are not shown, to avoid duplicating "
                    + "the thread cache; they are counted as unknown.");
            }
            // The filter can leave zero rows, in which case the encrypted store stays disabled.
            _encryptedEnabled = _encryptedMessages > 0;
        }

        // _threadMessages is set only for an enabled store, so the probe reports zero otherwise.
        if (_threadsEnabled)
        {
            _threadMessages = threadRows;
            await BuildThreadConversationsAsync(cancellationToken).ConfigureAwait(false);
        }
        if (_encryptedEnabled)
            await BuildEncryptedConversationsAsync(cancellationToken).ConfigureAwait(false);
        // Runs after both stores are built because it counts unreadable messages only in enabled
        // stores.
        await CountUnknownAsync(cancellationToken).ConfigureAwait(false);

        // Newest first by RawTime with prefixed id descending as tiebreak;
        // ListConversationsAsync's cursor filter depends on exactly this order.
        _conversations.Sort((left, right) =>
        {
            var comparison = right.RawTime.CompareTo(left.RawTime);
            return comparison == 0 ? string.CompareOrdinal(right.Id, left.Id) : comparison;
        });
    }

    /// <summary>
    /// Counts the thread_messages view, returning 0 when it is missing or cannot be evaluated.
    /// </summary>
    private async Task<long> CountThreadMessagesAsync(CancellationToken cancellationToken)
    {
        if (!_schema.Exists("thread_messages")) return 0;
        try
        {
            return await FacebookMessengerLightspeedSchema.CountAsync(Connection, "thread_messages", cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            // A view that SQLite cannot evaluate is reported in the notes rather than failing the
            // whole adapter.
            _notes.Add("The thread_messages view exists but could not be evaluated by SQLite.");
            return 0;
        }
    }

    /// <summary>
    /// Loads the owner id and the three name and id maps used to label senders and participants.
    /// </summary>
    private async Task LoadPeopleAsync(CancellationToken cancellationToken)
    {
        // Reads at most two distinct ids: one id proves the owner, while two make ownership
        // ambiguous and leave _viewerId null.
        if (_schema.Has("_user_info", "facebook_user_id"))
        {
            // Only public/profile identifiers can be compared with message senders. Private tokens and Messenger
            // account rows are deliberately not retained by this reader.
            var viewers = new HashSet<string>(StringComparer.Ordinal);
            await using var command = Connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT facebook_user_id FROM \"_user_info\" "
                + "WHERE facebook_user_id IS NOT NULL LIMIT 2;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var value = Identifier(reader, 0);
                if (value is not null) viewers.Add(value);
            }
            _viewerId = viewers.Count == 1 ? viewers.First() : null;
        }

        // Contact ids are converted to text so they compare with thread_messages senders and
        // server contact ids.
        if (_schema.HasAll("contacts", "id", "name"))
        {
            await using var command = Connection.CreateCommand();
            command.CommandText = "SELECT id, name FROM \"contacts\" WHERE id IS NOT NULL;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var id = Identifier(reader, 0);
                var name = id is null ? null : Text(reader, 1);
                // Blank names are dropped by Text and duplicates keep the first name read.
                if (id is not null && name is not null) _contactNames.TryAdd(id, name.Trim());
            }
        }

        // Rows without a client pk are skipped; the server id is kept as text, the first mapping
        // per pk wins.
        if (_schema.HasAll("fb_transport_contacts", "client_contact_pk", "server_contact_id"))
        {
            await using var command = Connection.CreateCommand();
            command.CommandText = "SELECT client_contact_pk, server_contact_id FROM \"fb_transport_contacts\";";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (reader.IsDBNull(0)) continue;
                var server = Identifier(reader, 1);
                if (server is not null) _clientContactServerIds.TryAdd(Int64(reader, 0), server);
            }
        }

        // Uses the first name-like column present, so the same code reads any of the three column
        // names.
        var clientName = _schema.FirstColumn("client_contacts", "name", "display_name", "full_name");
        if (clientName is not null && _schema.Has("client_contacts", "pk"))
        {
            await using var command = Connection.CreateCommand();
            command.CommandText = $"SELECT pk, {clientName} FROM \"client_contacts\";";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (reader.IsDBNull(0)) continue;
                var name = Text(reader, 1);
                if (name is not null) _clientContactNames.TryAdd(Int64(reader, 0), name.Trim());
            }
        }
    }

    /// <summary>
    /// Builds one conversation per thread_key in the thread cache, with counts, latest time,
    /// optional title, participants, senders and a preview.
    /// </summary>
    private async Task BuildThreadConversationsAsync(CancellationToken cancellationToken)
    {
        var threads = new Dictionary<string, ThreadAccumulator>(StringComparer.Ordinal);
        await using (var command = Connection.CreateCommand())
        {
            // One grouped pass gives message count and latest time per thread; a NULL timestamp
            // counts as 0.
            command.CommandText = $"""
                SELECT thread_key, count(*), max(COALESCE(timestamp_ms, 0))
                FROM "thread_messages" WHERE thread_key IS NOT NULL GROUP BY thread_key;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The WHERE clause excludes NULL keys, so Identifier returns text here.
                var key = Identifier(reader, 0)!;
                // The raw key value is kept next to its text form so later parameters bind the
                // same SQLite type as the stored column.
                threads[key] = new ThreadAccumulator(key, reader.GetValue(0))
                {
                    MessageCount = Int64(reader, 1),
                    LatestTime = Int64(reader, 2)
                };
            }
        }

        // A thread title is only read when threads has thread_key and one activity time column,
        // taking last_activity_timestamp_ms before updated_timestamp_ms.
        var summaryTime = _schema.Has("threads", "thread_key") && _schema.Has("threads", "last_activity_timestamp_ms")
            ? "last_activity_timestamp_ms"
            : _schema.Has("threads", "thread_key") && _schema.Has("threads", "updated_timestamp_ms")
                ? "updated_timestamp_ms" : null;
        var threadTitle = summaryTime is not null
            ? _schema.FirstColumn("threads", "name", "thread_name", "title") : null;
        if (threadTitle is not null)
        {
            await using var command = Connection.CreateCommand();
            command.CommandText = $"SELECT thread_key, {threadTitle}, {summaryTime} FROM \"threads\";";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var key = Identifier(reader, 0);
                // Rows in threads for keys without messages are ignored.
                if (key is null || !threads.TryGetValue(key, out var row)) continue;
                row.Name = Text(reader, 1);
                row.SummaryTime = Int64(reader, 2);
            }
        }

        // thread_users is the only source of explicit participants; when it is absent
        // AddConversation falls back to senders.
        if (_schema.Has("thread_users", "thread_key") && _schema.Has("thread_users", "user_key"))
        {
            await using var command = Connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT thread_key, user_key FROM \"thread_users\" "
                + "WHERE thread_key IS NOT NULL AND user_key IS NOT NULL;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                if (threads.TryGetValue(Identifier(reader, 0)!, out var row))
                    row.Participants.Add(Identifier(reader, 1)!);
        }
        // Senders are collected only when the optional sender_id column exists.
        if (_schema.HasAll("thread_messages", "thread_key", "sender_id"))
        {
            await using var command = Connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT thread_key, sender_id FROM \"thread_messages\" "
                + "WHERE thread_key IS NOT NULL AND sender_id IS NOT NULL;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                if (threads.TryGetValue(Identifier(reader, 0)!, out var row))
                    row.Senders.Add(Identifier(reader, 1)!);
        }

        // One query per thread picks the newest message's text; its ordering matches the timeline
        // page order, so the preview is the first timeline item's text, or null when that message
        // has no text.
        foreach (var thread in threads.Values)
        {
            await using (var command = Connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT text FROM "thread_messages" WHERE thread_key = $key
                    ORDER BY COALESCE(timestamp_ms, 0) DESC,
                             CAST(message_id AS TEXT) DESC LIMIT 1;
                    """;
                command.Parameters.AddWithValue("$key", thread.RawKey);
                thread.Preview = Text(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            }
            // Thread-cache ids are looked up directly in the contacts names.
            AddConversation(thread, false, name => _contactNames.GetValueOrDefault(name));
        }
    }

    /// <summary>
    /// Builds one conversation per client thread pk reached through _encryptedSource, with counts,
    /// latest time, title, senders and preview.
    /// </summary>
    private async Task BuildEncryptedConversationsAsync(CancellationToken cancellationToken)
    {
        var threads = new Dictionary<string, ThreadAccumulator>(StringComparer.Ordinal);
        await using (var command = Connection.CreateCommand())
        {
            // Uses the same time expression as the pages, so LatestTime and message order agree.
            command.CommandText = $"""
                SELECT m.thread_pk, count(*), max({_encryptedTime})
                FROM {_encryptedSource} WHERE m.thread_pk IS NOT NULL GROUP BY m.thread_pk;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var key = Identifier(reader, 0)!;
                threads[key] = new ThreadAccumulator(key, reader.GetValue(0))
                {
                    MessageCount = Int64(reader, 1),
                    LatestTime = Int64(reader, 2)
                };
            }
        }

        // Titles need client_threads.pk plus one of the name-like columns, taking the first
        // present.
        var title = _schema.Has("client_threads", "pk")
            ? _schema.FirstColumn("client_threads", "thread_name", "name", "display_name", "title") : null;
        if (title is not null)
        {
            await using var command = Connection.CreateCommand();
            command.CommandText = $"SELECT pk, {title} FROM \"client_threads\";";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var key = Identifier(reader, 0);
                if (key is not null && threads.TryGetValue(key, out var row)) row.Name = Text(reader, 1);
            }
        }

        // Senders become "contact:pk" strings, the same form ReadEncryptedPageAsync produces, so
        // ServerIdForSender and EncryptedSenderName handle both.
        if (_schema.Has("client_messages", "sender_contact_pk"))
        {
            await using var command = Connection.CreateCommand();
            command.CommandText = $"""
                SELECT DISTINCT m.thread_pk, m.sender_contact_pk FROM {_encryptedSource}
                WHERE m.thread_pk IS NOT NULL AND m.sender_contact_pk IS NOT NULL;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                if (threads.TryGetValue(Identifier(reader, 0)!, out var row))
                    row.Senders.Add("contact:" + Int64(reader, 1).ToString(CultureInfo.InvariantCulture));
        }

        // Chat-list preview is the latest ordinary stored text; attachment-only messages have no plaintext
        // body and must not invent a preview from the file name.
        foreach (var thread in threads.Values)
        {
            await using (var command = Connection.CreateCommand())
            {
                command.CommandText = $"""
                    SELECT m.text FROM {_encryptedSource} WHERE m.thread_pk = $key
                    ORDER BY {_encryptedTime} DESC, m.pk DESC LIMIT 1;
                    """;
                command.Parameters.AddWithValue("$key", thread.RawKey);
                thread.Preview = Text(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                // Encrypted conversations have no explicit participants, so AddConversation
                // derives them from senders and marks the kind unknown.
                AddConversation(thread, true, EncryptedSenderName);
            }
        }
    }

    /// <summary>
    /// Turns an accumulated thread into a ConversationRow, resolving participants, title, kind and
    /// fields, and registers it in both the list and the id map.
    /// </summary>
    private void AddConversation(ThreadAccumulator thread, bool encrypted, Func<string, string?> names)
    {
        // The prefix separates the two stores, which can share key values.
        var id = (encrypted ? EncryptedPrefix : ThreadPrefix) + thread.Key;
        // The owner is removed from participants; without a proven viewer id nothing is removed.
        var participants = thread.Participants.Where(value => !IsViewer(value)).ToList();
        var participantsKnown = participants.Count > 0;
        // Encrypted senders are mapped to server ids before the owner check; an unmapped contact
        // yields null, which is never the viewer.
        var ownerSenders = thread.Senders.Where(value => !IsViewer(encrypted ? ServerIdForSender(value) : value)).ToList();
        // Without participant rows the non-owner senders stand in, but participantsKnown stays
        // false, which makes the kind Unknown.
        if (!participantsKnown) participants = ownerSenders.ToList();
        // Participants without a resolvable name are left out of the title but still counted.
        var participantNames = participants.Select(names).OfType<string>().ToArray();
        var title = thread.Name;
        if (title is null)
        {
            if (participantNames.Length == 0) title = encrypted ? "Encrypted chat" : "Messenger chat";
            else
            {
                // Up to three names, plus the number of remaining participants: five participants
                // with four known names gives "A, B, C +2".
                title = string.Join(", ", participantNames.Take(3)) +
                    (participants.Count > 3 ? string.Create(CultureInfo.InvariantCulture, $" +{participants.Count - 3}") : string.Empty);
            }
        }
        // One other participant means direct, more means group; zero known participants or
        // sender-derived lists give Unknown.
        var kind = participantsKnown
            ? participants.Count == 1 ? MessengerConversationKind.Direct : MessengerConversationKind.Group
            : MessengerConversationKind.Unknown;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["transport"] = encrypted ? EncryptedTransport : "thread-cache",
            ["localMessages"] = thread.MessageCount.ToString(CultureInfo.InvariantCulture),
            ["unreadState"] = "not-retained"
        };
        if (kind != MessengerConversationKind.Unknown)
            fields["isGroup"] = (kind == MessengerConversationKind.Group)
                .ToString(CultureInfo.InvariantCulture);
        // Unnamed participants are listed as "Facebook user"; RawTime is the newest message time
        // when messages exist, otherwise the summary time.
        var row = new ConversationRow(id, thread.RawKey, encrypted, title!, participants.Select(value => names(value) ?? UnknownPersonLabel).ToArray(),
            kind, thread.MessageCount > 0 ? thread.LatestTime : thread.SummaryTime, thread.Preview,
            thread.MessageCount, fields);
        _conversations.Add(row);
        _byKey[id] = row;
    }

    /// <summary>
    /// Counts tables this reader does not interpret and messages with neither text nor attachments.
    /// </summary>
    private async Task CountUnknownAsync(CancellationToken cancellationToken)
    {
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "_user_info",
            "contacts", "fb_transport_contacts", "client_contacts", "client_threads", "client_messages",
            "client_attachments", "client_attachment_store_keys", "threads", "participants",
            "attachments"
        };
        // Tables behind the thread_messages view also count as known, since their rows are read
        // through it.
        known.UnionWith(_schema.ViewSources("thread_messages"));
        foreach (var table in _schema.Tables)
        {
            if (known.Contains(table)) continue;
            _unknownTables++;
            // Only tables that the store probe treats as conversation state contribute their rows
            // to the unknown count.
            if (FacebookMessengerStoreProbe.IsConversationStateTable(table))
                _unknownRecords += await FacebookMessengerLightspeedSchema.CountAsync(Connection, table,
                    cancellationToken).ConfigureAwait(false);
        }

        if (_threadsEnabled)
        {
            // A message with a set has_attachment flag, or with an attachments row when there is
            // no flag column, is not counted; when neither exists every empty-text row counts.
            var malformed = _schema.Has("thread_messages", "has_attachment")
                ? " AND COALESCE(has_attachment, 0) = 0"
                : _schema.HasAll("attachments", "message_id")
                    ? " AND NOT EXISTS (SELECT 1 FROM \"attachments\" AS a WHERE a.message_id = "
                        + "thread_messages.message_id)"
                    : string.Empty;
            // Empty means NULL or an empty string; whitespace-only text is not counted here
            // although ToTimeline classifies it as Unknown.
            _unknownRecords += await ScalarAsync("SELECT count(*) FROM \"thread_messages\" WHERE (text IS NULL OR "
                + "text = '')" + malformed + ";", cancellationToken).ConfigureAwait(false);
        }
        if (_encryptedEnabled)
        {
            // Empty-text client messages count as unknown unless they have a client_attachments
            // row.
            var malformed = _schema.HasAll("client_attachments", "message_pk")
                ? " AND NOT EXISTS (SELECT 1 FROM \"client_attachments\" AS a WHERE a.message_pk = m.pk)"
                : string.Empty;
            _unknownRecords += await ScalarAsync($"SELECT count(*) FROM {_encryptedSource} WHERE (m.text IS NULL "
                + $"OR m.text = ''){malformed};", cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads one keyset page of thread-cache messages, newest first.
    /// </summary>
    private async Task<List<MessageRow>> ReadThreadPageAsync(
        ConversationRow conversation, (long Time, string Key)? cursor, int take, CancellationToken cancellationToken)
    {
        // Missing optional columns become the literals NULL and 0 so the result always has five
        // columns.
        var senderColumn = _schema.FirstColumn("thread_messages", "sender_id") ?? "NULL";
        var attachmentColumn = _schema.FirstColumn("thread_messages", "has_attachment") ?? "0";
        await using var command = Connection.CreateCommand();
        // The cursor condition matches the ORDER BY exactly, comparing message ids as text, so a
        // page never repeats or skips a row. With $hasCursor = 0 the condition is off.
        command.CommandText = $"""
            SELECT message_id, COALESCE(timestamp_ms, 0), text, {senderColumn}, {attachmentColumn}
            FROM "thread_messages"
            WHERE thread_key = $thread AND message_id IS NOT NULL
              AND ($hasCursor = 0 OR COALESCE(timestamp_ms, 0) < $time
                   OR (COALESCE(timestamp_ms, 0) = $time AND CAST(message_id AS TEXT) < $id))
            ORDER BY COALESCE(timestamp_ms, 0) DESC, CAST(message_id AS TEXT) DESC LIMIT $limit;
            """;
        // Binds thread, cursor and limit; take is limit + 1 from GetTimelineAsync.
        AddPageParameters(command, conversation, cursor, take);
        var rows = new List<MessageRow>(take);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id = Identifier(reader, 0)!;
            // Id and sort key are the id text; the raw id value is kept for binding the attachment
            // query.
            rows.Add(new MessageRow(id, id, reader.GetValue(0), Int64(reader, 1), Text(reader, 2),
                Identifier(reader, 3), null, Int64(reader, 4) != 0));
        }
        return rows;
    }

    /// <summary>
    /// Reads one keyset page of client-store messages, newest first, ordering ties by the numeric
    /// pk.
    /// </summary>
    private async Task<List<MessageRow>> ReadEncryptedPageAsync(
        ConversationRow conversation, (long Time, string Key)? cursor, int take, CancellationToken cancellationToken)
    {
        var senderColumn = _schema.FirstColumn("client_messages", "sender_contact_pk");
        var sender = senderColumn is null ? "NULL" : "m." + senderColumn;
        var contentType = _schema.FirstColumn("client_messages", "message_content_type");
        var contentTypeColumn = contentType is null ? "NULL" : "m." + contentType;
        await using var command = Connection.CreateCommand();
        // Same shape as the thread page; optional sender and content type columns become NULL when
        // absent.
        command.CommandText = $"""
            SELECT m.pk, {_encryptedTime}, m.text, {sender}, {contentTypeColumn}
            FROM {_encryptedSource}
            WHERE m.thread_pk = $thread
              AND ($hasCursor = 0 OR {_encryptedTime} < $time OR ({_encryptedTime} = $time AND m.pk < $pk))
            ORDER BY {_encryptedTime} DESC, m.pk DESC LIMIT $limit;
            """;
        AddPageParameters(command, conversation, cursor, take);
        // The cursor key is parsed back to a pk for numeric comparison; an unparsable key gives
        // long.MaxValue, which lets every row at the cursor time through.
        command.Parameters.AddWithValue("$pk", cursor is { Key: var key }
            && long.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? value : long.MaxValue);
        var rows = new List<MessageRow>(take);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var raw = Int64(reader, 0);
            var id = raw.ToString(CultureInfo.InvariantCulture);
            // Senders are stored as "contact:pk"; HasAttachmentFlag is false because encrypted
            // attachments are found by querying client_attachments.
            rows.Add(new MessageRow(id, id, raw, Int64(reader, 1), Text(reader, 2),
                reader.IsDBNull(3) ? null : "contact:" + Int64(reader, 3).ToString(CultureInfo.InvariantCulture),
                reader.IsDBNull(4) ? null : Convert.ToString(reader.GetValue(4), CultureInfo.InvariantCulture),
                false));
        }
        return rows;
    }

    /// <summary>
    /// Binds the parameters both page queries share. Without a cursor, time and id get values that
    /// would pass any row, although $hasCursor = 0 already disables the filter.
    /// </summary>
    private static void AddPageParameters(
        SqliteCommand command, ConversationRow conversation, (long Time, string Key)? cursor, int take)
    {
        command.Parameters.AddWithValue("$thread", conversation.RawKey);
        command.Parameters.AddWithValue("$hasCursor", cursor is null ? 0 : 1);
        command.Parameters.AddWithValue("$time", cursor?.Time ?? long.MaxValue);
        command.Parameters.AddWithValue("$id", cursor?.Key ?? string.Empty);
        command.Parameters.AddWithValue("$limit", take);
    }

    /// <summary>
    /// Returns metadata for a thread-cache message's attachments; none carry a persisted path, so
    /// they resolve as online-only.
    /// </summary>
    private async Task<IReadOnlyList<MediaReference>> ReadThreadAttachmentsAsync(
        MessageRow row, CancellationToken cancellationToken)
    {
        var media = new List<MediaReference>();
        if (_schema.HasAll("attachments", "message_id"))
        {
            // Each column falls back to NULL so the query runs on any variant of the attachments
            // table.
            var nameColumn = _schema.FirstColumn("attachments", "filename", "title_text") ?? "NULL";
            var sizeColumn = _schema.FirstColumn("attachments", "filesize") ?? "NULL";
            var mimeColumn = _schema.FirstColumn("attachments", "attachment_mime_type", "mime_type") ?? "NULL";
            await using var command = Connection.CreateCommand();
            command.CommandText = $"SELECT {nameColumn}, {sizeColumn}, {mimeColumn} "
                + "FROM \"attachments\" WHERE message_id = $id;";
            command.Parameters.AddWithValue("$id", row.RawId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var name = Text(reader, 0) ?? "Attachment";
                // The name is cut to its last path segment after turning backslashes into slashes;
                // MIME falls back to the extension and a size of 0 or less becomes null.
                media.Add(new MediaReference(Path.GetFileName(name.Replace('\\', '/')),
                    Text(reader, 2) ?? MimeFromName(name), PositiveOrNull(Int64(reader, 1)), null));
            }
        }
        // A set has_attachment flag without attachment rows still yields one placeholder
        // attachment.
        if (media.Count == 0 && row.HasAttachmentFlag)
            media.Add(new MediaReference("Attachment", null, null, null));
        return media;
    }

    /// <summary>
    /// Returns an encrypted message's attachments, including the persisted file path when the
    /// store-keys table can supply it.
    /// </summary>
    private async Task<IReadOnlyList<MediaReference>> ReadEncryptedAttachmentsAsync(
        MessageRow row, CancellationToken cancellationToken)
    {
        // Without the message_pk link the message is shown without attachments.
        if (!_schema.HasAll("client_attachments", "message_pk"))
            return Array.Empty<MediaReference>();
        var nameColumn = _schema.FirstColumn("client_attachments", "filename") ?? "NULL";
        var sizeColumn = _schema.FirstColumn("client_attachments", "filesize") ?? "NULL";
        var mimeColumn = _schema.FirstColumn("client_attachments", "mime_type", "attachment_mime_type") ?? "NULL";
        // The row holds content_token, which joins to client_attachment_store_keys.content_token for the
        // file path that ResolveMediaAsync looks up in the backup.
        var pathExpression = _schema.HasAll("client_attachments", "content_token")
            && _schema.HasAll("client_attachment_store_keys", "content_token", "persisted_path")
            ? "(SELECT k.persisted_path FROM \"client_attachment_store_keys\" AS k "
              + "WHERE k.content_token = a.content_token LIMIT 1)"
            : "NULL";
        await using var command = Connection.CreateCommand();
        command.CommandText = $"SELECT {nameColumn}, {sizeColumn}, {mimeColumn}, "
            + $"{pathExpression} FROM \"client_attachments\" AS a WHERE a.message_pk = $pk;";
        command.Parameters.AddWithValue("$pk", row.RawId);
        var media = new List<MediaReference>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Without a filename column the name comes from the persisted path's last segment; a
            // blank result becomes "Attachment".
            var name = Text(reader, 0) ?? Path.GetFileName(Text(reader, 3)?.Replace('\\', '/') ?? string.Empty);
            name = string.IsNullOrWhiteSpace(name) ? "Attachment" : Path.GetFileName(name.Replace('\\', '/'));
            // The path is kept unchanged for LocatePersistedFileAsync.
            media.Add(new MediaReference(name, Text(reader, 2) ?? MimeFromName(name),
                PositiveOrNull(Int64(reader, 1)), Text(reader, 3)));
        }
        return media;
    }

    /// <summary>
    /// Builds one timeline event: decides owner direction and sender name, registers attachment
    /// media ids, picks the event kind and clamps the timestamp.
    /// </summary>
    private TimelineEvent ToTimeline(
        ConversationRow conversation, MessageRow row, IReadOnlyList<MediaReference> media)
    {
        // Encrypted senders are mapped to server ids first, since the viewer id is a server-side
        // id.
        var sender = conversation.Encrypted && row.Sender is not null ? ServerIdForSender(row.Sender) : row.Sender;
        var fromOwner = sender is not null && IsViewer(sender);
        // Owner messages and messages without a sender get no name; others fall back to "Facebook
        // user".
        var name = fromOwner || row.Sender is null ? null :
            (conversation.Encrypted ? EncryptedSenderName(row.Sender)
                : _contactNames.GetValueOrDefault(row.Sender)) ?? UnknownPersonLabel;
        var attachments = new List<MessageAttachmentContent>(media.Count);
        for (var index = 0; index < media.Count; index++)
        {
            var reference = media[index];
            // Media ids combine the conversation id, escaped message id and attachment position,
            // so re-reading a page produces the same ids.
            var id = string.Create(CultureInfo.InvariantCulture,
                $"fbm-ls:{conversation.Id}:{Uri.EscapeDataString(row.Id)}:{index}");
            // Re-registering overwrites the same id with the same reference, so repeated page
            // reads are harmless.
            _media[id] = reference;
            attachments.Add(new MessageAttachmentContent(id, reference.FileName, reference.MimeType,
                reference.ByteLength, null,
                reference.PersistedPath is null
                    ? MessageAttachmentContent.RemoteOnlyFields : EmptyFields));
        }
        // Attachments decide the kind first; otherwise blank text gives Unknown and other text
        // gives Message.
        var kind = attachments.Count > 0 ? TimelineEventKind.Attachment
            : string.IsNullOrWhiteSpace(row.Text) ? TimelineEventKind.Unknown : TimelineEventKind.Message;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["transport"] = conversation.Encrypted ? EncryptedTransport : "thread-cache",
            ["payloadState"] = conversation.Encrypted ? "local-plaintext" : "decoded"
        };
        if (row.ContentType is not null) fields["messageContentType"] = row.ContentType;
        if (_viewerId is null) fields["direction"] = "unknown-owner";
        // Times of 0 or less give no timestamp; larger values are capped at the largest
        // millisecond value DateTimeOffset.FromUnixTimeMilliseconds accepts. Sender id is null for
        // the owner, else the server id or the unmapped "contact:pk" form.
        return new TimelineEvent((conversation.Encrypted ? EncryptedPrefix : ThreadPrefix) + row.Id,
            conversation.Id, kind, row.Time > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(row.Time, 253402300799999L))
                : null, fromOwner ? null : sender ?? row.Sender, name, fromOwner,
            new MessageContent(row.Text, Array.Empty<MessageMention>(),
                FacebookMessengerLegacyMessageParser.ExtractLinks(row.Text), Array.Empty<string>(),
                attachments, null, fields),
            null, false, false, null, fields, null, null, null, false);
    }

    /// <summary>
    /// "contact:17" gives the server id mapped to pk 17, or null when unmapped; any other string is
    /// already an id and is returned unchanged.
    /// </summary>
    private string? ServerIdForSender(string sender) => sender.StartsWith("contact:", StringComparison.Ordinal)
        && long.TryParse(sender.AsSpan("contact:".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var clientPk)
            ? _clientContactServerIds.GetValueOrDefault(clientPk) : sender;

    /// <summary>
    /// Prefers the contacts name for the mapped server id, then the client_contacts name for the
    /// pk, else null.
    /// </summary>
    private string? EncryptedSenderName(string sender)
    {
        var serverId = ServerIdForSender(sender);
        if (serverId is not null && _contactNames.TryGetValue(serverId, out var directory)) return directory;
        return sender.StartsWith("contact:", StringComparison.Ordinal)
            && long.TryParse(sender.AsSpan("contact:".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var clientPk)
                ? _clientContactNames.GetValueOrDefault(clientPk) : null;
    }

    /// <summary>
    /// Finds the backup file for a recorded attachment path inside the app's container domains.
    /// </summary>
    private async Task<BackupEntry?> LocatePersistedFileAsync(
        string persistedPath, CancellationToken cancellationToken)
    {
        var normalized = persistedPath.Replace('\\', '/');
        // Everything from "lightspeed-TAMStorage/" on is treated as the path relative to a
        // container: "a/b/lightspeed-TAMStorage/c/x.jpg" gives "lightspeed-TAMStorage/c/x.jpg".
        var start = normalized.IndexOf("lightspeed-TAMStorage/", StringComparison.Ordinal);
        var tail = start >= 0 ? normalized[start..] : null;
        // Exact lookup in each container domain, accepting only file entries.
        if (tail is not null)
            foreach (var container in _containers)
            {
                var entry = await _catalog.FindAsync(container.Domain, tail, cancellationToken).ConfigureAwait(false);
                if (entry is not null && entry.Kind is NodeKind.File) return entry;
            }
        // Fallback: a catalog search by bare file name.
        var fileName = Path.GetFileName(normalized);
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var domains = _containers.Select(value => value.Domain).ToHashSet(StringComparer.Ordinal);
        // Up to 200 search hits are filtered to the containers' domains and the exact name; when a
        // tail exists, the hit's path must end with it or lie under "media_bank/".
        return (await _catalog.SearchAsync(fileName, new SearchOptions(
                ScopeId: null, Kind: NodeKind.File, Limit: 200), cancellationToken)
            .ConfigureAwait(false))
            .FirstOrDefault(entry => domains.Contains(entry.Domain)
                && entry.Name.Equals(fileName, StringComparison.Ordinal)
                && (tail is null || entry.RelativePath.EndsWith(tail, StringComparison.Ordinal)
                    || entry.RelativePath.Contains("media_bank/", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Runs a scalar query, used here for count(*) results, and converts the value to long.
    /// </summary>
    private async Task<long> ScalarAsync(string sql, CancellationToken cancellationToken)
    {
        await using var command = Connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// False whenever no owner was proven, so direction is never guessed.
    /// </summary>
    private bool IsViewer(string? id) => id is not null && _viewerId is not null
        && id.Equals(_viewerId, StringComparison.Ordinal);

    /// <summary>
    /// Any non-null value becomes invariant text, so integer keys compare as digits.
    /// </summary>
    private static string? Identifier(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static string? Text(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Text(reader.GetValue(ordinal));

    /// <summary>
    /// Only non-blank strings count as text; numbers, blobs and whitespace give null.
    /// </summary>
    private static string? Text(object? value) => value is string text && !string.IsNullOrWhiteSpace(text) ? text : null;

    /// <summary>
    /// NULL and unconvertible values give 0; finite doubles in range are truncated and numeric
    /// strings parsed.
    /// </summary>
    private static long Int64(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal)
        ? 0
        : reader.GetValue(ordinal) switch
        {
            long value => value,
            double value when double.IsFinite(value) && value is >= long.MinValue and <= long.MaxValue => (long)value,
            string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) => value,
            _ => 0L
        };

    private static long? PositiveOrNull(long value) => value > 0 ? value : null;

    /// <summary>
    /// Case-insensitive extension lookup; unlisted extensions give null.
    /// </summary>
    private static string? MimeFromName(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".pdf" => "application/pdf",
        _ => null
    };

    /// <summary>
    /// Formats counts with grouping, so 1234567 becomes "1,234,567".
    /// </summary>
    private static string Count(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Token "time:escapedKey"; escaping removes colons from the key, so the first colon always
    /// separates: (1500, "t:9") becomes "1500:t%3A9".
    /// </summary>
    private static MessengerCursor ToCursor(long time, string key) =>
        new(string.Create(CultureInfo.InvariantCulture, $"{time}:{Uri.EscapeDataString(key)}"));

    /// <summary>
    /// Splits at the first colon, needs a parsable time before it and a non-empty key after it, and
    /// throws ArgumentException otherwise.
    /// </summary>
    private static (long Time, string Key) ParseCursor(MessengerCursor cursor)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        var separator = cursor.Token.IndexOf(':', StringComparison.Ordinal);
        if (separator > 0 && long.TryParse(cursor.Token.AsSpan(0, separator), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var time))
        {
            var key = Uri.UnescapeDataString(cursor.Token[(separator + 1)..]);
            if (key.Length > 0) return (time, key);
        }
        throw new ArgumentException("The Messenger cursor is invalid.", nameof(cursor));
    }

    /// <summary>
    /// Summaries get the inbox as parent, zero unread and the same time clamp as timeline events.
    /// </summary>
    private ConversationSummary ToConversation(ConversationRow row) => new(row.Id, InboxNodeId, row.Title,
        row.Participants, null,
        row.RawTime > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(row.RawTime, 253402300799999L)) : null,
        row.Preview, 0, false, false, false, null, MessengerCompleteness.CompleteLocalStore, row.Fields, row.Kind);

    /// <summary>
    /// Marks the adapter disposed, waits for any running timeline read to release the gate, then
    /// closes the database and the gate.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set before waiting so a second call returns at once and reads that get the gate
        // afterwards throw.
        _disposed = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await _database.DisposeAsync().ConfigureAwait(false); }
        finally { _gate.Release(); _gate.Dispose(); }
    }

    /// <summary>
    /// Mutable per-thread data gathered by the two Build methods before AddConversation turns it
    /// into a row.
    /// </summary>
    private sealed class ThreadAccumulator(string key, object rawKey)
    {
        public string Key { get; } = key;
        /// <summary>
        /// The key as SQLite returned it, bound unchanged in preview and page queries.
        /// </summary>
        public object RawKey { get; } = rawKey;
        public long MessageCount { get; init; }
        public long LatestTime { get; init; }
        /// <summary>
        /// Only set from the threads table; AddConversation uses it when the thread has no
        /// messages.
        /// </summary>
        public long SummaryTime { get; set; }
        public string? Name { get; set; }
        public string? Preview { get; set; }
        public HashSet<string> Participants { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Senders { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Immutable index entry; Id is prefixed, RawKey is the unprefixed value bound in page queries.
    /// </summary>
    private sealed record ConversationRow(
        string Id,
        object RawKey,
        bool Encrypted,
        string Title,
        IReadOnlyList<string> Participants,
        MessengerConversationKind Kind,
        long RawTime,
        string? Preview,
        long MessageCount,
        IReadOnlyDictionary<string, string> Fields);

    /// <summary>
    /// One message from either store; SortKey is the cursor key, RawId binds attachment lookups.
    /// </summary>
    private sealed record MessageRow(
        string Id,
        string SortKey,
        object RawId,
        long Time,
        string? Text,
        string? Sender,
        string? ContentType,
        bool HasAttachmentFlag);

    /// <summary>
    /// PersistedPath is non-null only for encrypted-store attachments whose store key was found.
    /// </summary>
    private sealed record MediaReference(string FileName, string? MimeType, long? ByteLength, string? PersistedPath);
}
