/*
 * Reads a legacy Messenger cache database and exposes it through IMessengerAdapter as a single
 * inbox of conversations with paged, newest-first timelines. CreateAsync validates the schema
 * profile. BuildIndexAsync then scans every thread summary and message row once, building a
 * time-sorted in-memory list of ConversationRow values and the counters that ProbeAsync reports.
 * Later calls page conversations from that list and re-query the messages table for timelines,
 * decoding each blob into a message. A semaphore serializes those queries on the shared
 * connection, and attachments are cached under synthetic media ids so ResolveMediaAsync can
 * describe them.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class FacebookMessengerLegacyAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Upper bound for clamping raw timestamps. It is the largest millisecond value
    /// DateTimeOffset.FromUnixTimeMilliseconds accepts, so larger stored values cannot make the
    /// conversion throw.
    /// </summary>
    private const long MaxUnixMilliseconds = 253402300799999L;
    private const string BundleIdentifier = "com.facebook.Messenger";
    private const string InboxNodeId = "inbox";
    private const string MediaPrefix = "messenger-legacy:";
    private const string UnknownPersonLabel = "Messenger user";
    /// <summary>
    /// Every attachment that resolves to a known entry gets this text, because ResolveMediaAsync
    /// reports all media as Missing.
    /// </summary>
    private const string RemoteMediaExplanation =
        "Messenger keeps this attachment on its servers; the local cache records only its name and type, so the file is not part of this backup. Valdetec does not download remote content.";
    /// <summary>
    /// Shared empty field map, used for the single inbox node so a new dictionary is not built on
    /// each call.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyFields =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Serializes queries on the one database connection after construction, and lets DisposeAsync
    /// wait for an in-flight query. BuildIndexAsync runs before the adapter is handed out, so it
    /// does not take this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Filled once by BuildIndexAsync and then sorted newest first (RawTime descending, then Key
    /// descending ordinal). ListConversationsAsync relies on this exact order for its cursor
    /// filter.
    /// </summary>
    private readonly List<ConversationRow> _conversations = new();
    /// <summary>
    /// Thread key to row lookup. GetTimelineAsync uses it to reject ids that were not indexed.
    /// </summary>
    private readonly Dictionary<string, ConversationRow> _byKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Attachment cache keyed by MediaId values. It is written by ToTimeline inside the gate and by
    /// LoadAttachmentAsync outside it, so it needs a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, FacebookLegacyAttachment> _media = new(StringComparer.Ordinal);
    private readonly MessengerSqliteDatabase _database;
    private readonly FacebookMessengerLegacySchemaProfile _profile;
    private readonly FacebookMessengerLegacyDirectory _directory;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    /// <summary>
    /// Counts message rows that have both an id and a thread key, whether or not their blob
    /// decodes.
    /// </summary>
    private long _messageCount;
    /// <summary>
    /// Includes rows with a missing id or thread key as well as rows whose blob is empty or fails
    /// to decode.
    /// </summary>
    private long _undecodableMessages;
    private long _unregisteredMessages;
    private long _undecodableThreads;
    private long _reactionRows;
    private long _summaryOnlyThreads;
    private long _unnamedPeople;
    private bool _disposed;

    /// <summary>
    /// Factory that never returns an unindexed adapter. It validates the schema first, so an
    /// unsupported database fails before any table is scanned, and then builds the conversation
    /// index.
    /// </summary>
    internal static async Task<FacebookMessengerLegacyAdapter> CreateAsync(
        MessengerSqliteDatabase database,
        FacebookMessengerLegacySchemaProfile profile,
        FacebookMessengerLegacyDirectory directory,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(directory);
        await profile.ValidateAsync(database, cancellationToken).ConfigureAwait(false);
        FacebookMessengerLegacyAdapter adapter = new(database, profile, directory, containers, appVersion);
        await adapter.BuildIndexAsync(cancellationToken).ConfigureAwait(false);
        return adapter;
    }

    private FacebookMessengerLegacyAdapter(
        MessengerSqliteDatabase database,
        FacebookMessengerLegacySchemaProfile profile,
        FacebookMessengerLegacyDirectory directory,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion)
    {
        _database = database;
        _profile = profile;
        _directory = directory;
        _containers = containers;
        _appVersion = appVersion;
        // Each set holds exactly one entry: the fixed bundle id and the profile's fingerprint.
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>([profile.SchemaFingerprint], StringComparer.Ordinal);
    }

    public MessengerAppId App => MessengerAppId.FacebookMessenger;

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }
    internal long MessageCount => _messageCount;
    /// <summary>
    /// Sums unknown tables' records with the per-row counters from BuildIndexAsync. This makes the
    /// value meaningful only after indexing, which CreateAsync guarantees.
    /// </summary>
    internal long UnknownRecordCount => _profile.UnknownTableRecordCount + _undecodableMessages +
        _unregisteredMessages + _undecodableThreads + _reactionRows;
    internal FacebookMessengerLegacyDirectory Directory => _directory;

    /// <summary>
    /// Builds its answer entirely from the index and counters, so it does not touch the database.
    /// The Limitation text is rebuilt on each call.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerProbeResult(
            App, BundleIdentifier, _appVersion, _profile.SchemaFingerprint,
            MessengerSchemaState.Recognized, MessengerProtectedStoreState.NotRequired,
            MessengerCompleteness.PartialSynchronizedCache, _containers, UnknownCountsAreExact: true,
            _profile.UnknownTableCount, UnknownRecordCount, Limitation()));
    }

    /// <summary>
    /// Static description of what this adapter can return. The completeness level is always the
    /// partial synchronized cache.
    /// </summary>
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind> { MessengerNodeKind.Inbox, MessengerNodeKind.Conversation },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message, TimelineEventKind.Attachment, TimelineEventKind.Call,
                TimelineEventKind.Unknown, TimelineEventKind.Unknown, TimelineEventKind.Deletion,
                TimelineEventKind.Edit, TimelineEventKind.Unknown
            },
            new HashSet<string>(new[] { "text", "sender", "conversation", "attachment" }, StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Text, MessengerExportFormat.Json, MessengerExportFormat.Csv,
                MessengerExportFormat.RichHtmlSingleFile, MessengerExportFormat.Text, MessengerExportFormat.RichHtmlPortableFolder
            },
            MessengerCompleteness.PartialSynchronizedCache));
    }

    /// <summary>
    /// The hierarchy is a single level. Only a root request (no parent, no cursor) returns the
    /// inbox node, carrying the indexed conversation count; any other request gets an empty page
    /// with no next cursor.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(parentNodeId is null && after is null
            ? new MessengerPage<MessengerNode>([
                new MessengerNode(InboxNodeId, null, MessengerNodeKind.Inbox, "Chats", null, null,
                    _conversations.Count, false, false, false, EmptyFields)
            ], null)
            : new MessengerPage<MessengerNode>(Array.Empty<MessengerNode>(), null));
    }

    /// <summary>
    /// Pages through the pre-sorted conversation list in memory. A cursor keeps rows that sort
    /// strictly after it: an older RawTime, or the same RawTime with a smaller key.
    /// </summary>
    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        (long Time, string Key)? position = after is null ? null : ParseCursor(after, "conversation");
        // For example, after cursor (1000, "k5") a row (1000, "k3") is kept, while (1000, "k7")
        // and (1200, "k1") are skipped because they came earlier in descending order.
        IEnumerable<ConversationRow> source = position is null
            ? _conversations
            : _conversations.Where(row => row.RawTime < position.Value.Time ||
                row.RawTime == position.Value.Time &&
                string.CompareOrdinal(row.Key, position.Value.Key) < 0);
        // Taking one extra row reveals whether another page exists without counting the rest. With
        // limit 2 and three rows left, two are returned and the cursor points at the second.
        ConversationRow[] page = source.Take(limit + 1).ToArray();
        MessengerCursor? next = null;
        if (page.Length > limit)
        {
            page = page[..limit];
            next = ToCursor(page[^1].RawTime, page[^1].Key);
        }
        return Task.FromResult(new MessengerPage<ConversationSummary>(
            [.. page.Select(ToConversation)], next));
    }

    /// <summary>
    /// Keyset-paginates one conversation's messages straight from SQLite, newest first. The cursor
    /// holds the last returned (timestamp, msg_id) pair, and rows are decoded into events only
    /// after the reader closes.
    /// </summary>
    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId, MessengerCursor? before, int limit, CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        // Only thread keys indexed at creation are accepted, so a thread added to the database
        // later cannot be read.
        if (!_byKey.TryGetValue(conversationId, out ConversationRow? conversation))
        {
            throw new ArgumentException(
                "The Messenger conversation identifier is not part of this store.", nameof(conversationId));
        }
        (long Time, string Key)? cursor = before is null ? null : ParseCursor(before, "message");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked after acquiring the gate, so a call that waited while DisposeAsync ran fails
            // instead of using a disposed connection.
            ObjectDisposedException.ThrowIf(_disposed, this);
            using SqliteCommand command = _database.Connection.CreateCommand();
            // Missing timestamps are read as 0 in both the filter and the ORDER BY, matching the
            // COALESCE used in BuildIndexAsync. The tuple comparison mirrors the ordering, so a
            // page resumes exactly after the cursor row.
            command.CommandText = """
                SELECT msg_id, COALESCE(timestamp, 0), msg_blob
                FROM messages
                WHERE fbid_from_thread_key = $thread AND msg_id IS NOT NULL
                  AND ($hasCursor = 0 OR COALESCE(timestamp, 0) < $time
                       OR (COALESCE(timestamp, 0) = $time AND msg_id < $id))
                ORDER BY COALESCE(timestamp, 0) DESC, msg_id DESC LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$thread", conversation.Key);
            // When there is no cursor, $hasCursor = 0 short-circuits the filter, and the $time and
            // $id placeholder values are never compared.
            command.Parameters.AddWithValue("$hasCursor", cursor is null ? 0 : 1);
            command.Parameters.AddWithValue("$time", (object?)cursor?.Time ?? long.MaxValue);
            command.Parameters.AddWithValue("$id", cursor?.Key ?? string.Empty);
            // As in ListConversationsAsync, one extra row signals that a following page exists.
            // That row is removed before returning.
            command.Parameters.AddWithValue("$limit", limit + 1);
            List<(string Id, long Time, byte[]? Blob)> rows = new(limit + 1);
            await using (SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // A blob column that holds a non-blob value becomes null through the as cast.
                    // ToTimeline then reports it as undecodable.
                    rows.Add((reader.GetString(0), reader.GetInt64(1),
                        reader.IsDBNull(2) ? null : reader.GetValue(2) as byte[]));
                }
            }
            MessengerCursor? next = null;
            // The cursor is taken from the last row kept after trimming, so the next call starts
            // just past it.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                next = ToCursor(rows[^1].Time, rows[^1].Id);
            }
            return new MessengerPage<TimelineEvent>(
                [.. rows.Select(row => ToTimeline(conversation, row.Id, row.Time, row.Blob))], next);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Streams one search document per indexed message, walking every conversation page by page in
    /// 250-event pages. Summary-only threads are skipped because they have no local rows.
    /// </summary>
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (ConversationRow conversation in _conversations)
        {
            if (conversation.MessageCount == 0) continue;
            MessengerCursor? cursor = null;
            do
            {
                MessengerPage<TimelineEvent> page = await GetTimelineAsync(conversation.Key, cursor, 250, cancellationToken)
                    .ConfigureAwait(false);
                foreach (TimelineEvent item in page.Items)
                {
                    // Sender names are left out for the owner's own messages. The searchable text
                    // joins the message text with the attachment file names and is trimmed, so a
                    // text-less attachment yields just its names.
                    yield return new MessengerSearchDocument(
                        item.Id,
                        item.ConversationId,
                        item.Timestamp,
                        item.IsFromOwner ? null : item.SenderDisplayName,
                        string.Join(' ', [
                            item.Content?.Text ?? string.Empty,
                            string.Join(' ', item.Content?.Attachments.Select(value => value.FileName) ?? [])
                        ]).Trim(),
                        [.. item.Content?.Attachments.Select(value => value.MimeType ?? "application/octet-stream")
                            ?? []],
                        item.IsFromOwner,
                        false);
                }
                cursor = page.Next;
            } while (cursor is not null);
        }
    }

    /// <summary>
    /// Always reports media as Missing, because the files are not in the backup. A cached or
    /// reloaded attachment supplies its name, type and size; an unknown or malformed id gets a
    /// generic description.
    /// </summary>
    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // The cache is filled as timelines are read, so ids from an already-read page avoid a
        // database query.
        FacebookLegacyAttachment? attachment = _media.TryGetValue(mediaId, out FacebookLegacyAttachment? cached)
            ? cached : await LoadAttachmentAsync(mediaId, cancellationToken).ConfigureAwait(false);
        return attachment is null
            ? new MessengerMedia(mediaId, MessengerMediaState.Missing, "Messenger attachment", null, null, null, null,
                "This attachment reference is not part of the local Messenger cache.")
            : new MessengerMedia(mediaId, MessengerMediaState.Missing, attachment.FileName, attachment.MimeType,
                attachment.ByteLength, null, null, RemoteMediaExplanation);
    }

    /// <summary>
    /// Yields a conversation's events oldest first, while GetTimelineAsync pages newest first. The
    /// first loop only collects every page's starting cursor; the second loop re-reads those pages
    /// in reverse and walks each page backwards.
    /// </summary>
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        MessengerCursor? cursor = null;
        // The null entry stands for the first, newest page. With 600 messages in 250-row pages,
        // the list becomes [null, c1, c2], and c2's page holds the oldest 100.
        List<MessengerCursor?> cursors = [null];
        do
        {
            cursor = (await GetTimelineAsync(conversationId, cursor, 250, cancellationToken)
                .ConfigureAwait(false)).Next;
            if (cursor is not null) cursors.Add(cursor);
        } while (cursor is not null);
        // Each page is queried a second time here, so an export costs two passes over the
        // conversation's rows.
        for (int cursorIndex = cursors.Count - 1; cursorIndex >= 0; cursorIndex--)
        {
            MessengerPage<TimelineEvent> page = await GetTimelineAsync(conversationId, cursors[cursorIndex],
                250, cancellationToken).ConfigureAwait(false);
            for (int index = page.Items.Count - 1; index >= 0; index--)
            {
                TimelineEvent item = page.Items[index];
                // The attachments were just cached by ToTimeline, so these lookups usually do not
                // reach the database.
                List<MessengerMedia> media = [];
                foreach (MessageAttachmentContent attachment in item.Content?.Attachments ?? [])
                    media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                yield return new MessengerExportRecord(item, media, _profile.SchemaFingerprint,
                    MessengerCompleteness.PartialSynchronizedCache);
            }
        }
    }

    /// <summary>
    /// One-time scan that must finish before the adapter is used. It counts reaction rows, reads
    /// thread summaries, infers the viewer, then scans messages. The viewer must be known before
    /// the message scan, so that the owner's own sender id is kept out of each thread's Senders.
    /// </summary>
    private async Task BuildIndexAsync(CancellationToken cancellationToken)
    {
        using (SqliteCommand command = _database.Connection.CreateCommand())
        {
            // Every row of this table is counted as an unknown record, and its contents are not
            // read.
            command.CommandText = "SELECT count(*) FROM extensible_message_properties;";
            object scalar = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)!;
            _reactionRows = Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
        }
        Dictionary<string, ThreadInfo> threads = new(StringComparer.Ordinal);
        using (SqliteCommand command = _database.Connection.CreateCommand())
        {
            command.CommandText = """
                SELECT fbid_from_thread_key, COALESCE(timestamp, 0), folder_type, is_archived,
                       is_group_thread, custom_group_name, thread_summary_blob
                FROM thread_summaries WHERE fbid_from_thread_key IS NOT NULL;
                """;
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                ThreadInfo info = ReadThreadSummary(reader);
                // A repeated thread key overwrites the earlier summary, so only the last row read
                // for a key is kept.
                threads[info.Key] = info;
            }
        }
        // This has to run before the message scan below, which calls IsViewer while collecting
        // senders.
        AdoptViewerFromParticipation(threads.Values);

        using (SqliteCommand command = _database.Connection.CreateCommand())
        {
            command.CommandText = "SELECT msg_id, fbid_from_thread_key, COALESCE(timestamp, 0), msg_blob FROM messages;";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string? id = reader.IsDBNull(0) ? null : reader.GetString(0);
                string? threadKey = reader.IsDBNull(1) ? null : reader.GetString(1);
                // Such rows can join no thread. They count as undecodable but not toward
                // _messageCount.
                if (id is null || threadKey is null) { _undecodableMessages++; continue; }
                long time = reader.GetInt64(2);
                FacebookLegacyMessage? message = TryParse(reader.IsDBNull(3) ? null : reader.GetValue(3) as byte[]);
                _messageCount++;
                if (message is null) _undecodableMessages++;
                else if (!message.IsRegistered) _unregisteredMessages++;
                // Messages whose thread has no summary still get a thread. Its subtype comes from
                // the message's thread-key flag, or Unknown when the blob did not decode.
                if (!threads.TryGetValue(threadKey, out ThreadInfo? thread))
                {
                    thread = new ThreadInfo(threadKey)
                    {
                        Subtype = message?.IsGroupThreadKey is true
                            ? ThreadSubtype.Group
                            : message?.IsGroupThreadKey is false
                                ? ThreadSubtype.Canonical
                                : ThreadSubtype.Unknown
                    };
                    // For a canonical thread without a summary, the thread key itself stands in as
                    // the other user's id.
                    if (thread.Subtype == ThreadSubtype.Canonical) thread.OtherUserId = threadKey;
                    threads[threadKey] = thread;
                }
                thread.MessageCount++;
                // Keeps the newest message as the thread's latest, with ties on time broken by the
                // larger ordinal id. This matches the descending msg_id order used in
                // GetTimelineAsync.
                if (thread.LatestId is null || time > thread.LatestTime ||
                    time == thread.LatestTime && string.CompareOrdinal(id, thread.LatestId) > 0)
                {
                    thread.LatestId = id;
                    thread.LatestTime = time;
                    thread.LatestPreview = message?.Preview ?? "Unrecognized Messenger event";
                }
                // Senders add people who never appear in a summary's participant list, which feeds
                // titles and the unnamed-person count.
                if (message?.SenderId is { } senderId && !IsViewer(senderId)) thread.Senders.Add(senderId);
            }
        }
        // A set, so a person present in several threads is counted once as unnamed.
        HashSet<string> unknownPeople = new(StringComparer.Ordinal);
        foreach (ThreadInfo thread in threads.Values)
        {
            ConversationRow row = ToRow(thread);
            _conversations.Add(row);
            _byKey[row.Key] = row;
            // Threads known only from a summary, with no cached messages; Limitation reports how
            // many there are.
            if (thread.MessageCount == 0) _summaryOnlyThreads++;
            foreach (string id in thread.PeopleIds())
            {
                if (!IsViewer(id) && _directory.NameFor(id) is null) unknownPeople.Add(id);
            }
        }
        _unnamedPeople = unknownPeople.Count;
        // Newest first, with ties broken by descending ordinal key. ListConversationsAsync's
        // cursor filter depends on this exact order.
        _conversations.Sort((left, right) =>
        {
            int byTime = right.RawTime.CompareTo(left.RawTime);
            return byTime != 0 ? byTime : string.CompareOrdinal(right.Key, left.Key);
        });
    }

    /// <summary>
    /// Builds a ThreadInfo from one thread_summaries row. Column values come first, and the decoded
    /// summary blob then sets the subtype, other user, montage author, mute time and participants.
    /// </summary>
    private ThreadInfo ReadThreadSummary(SqliteDataReader reader)
    {
        ThreadInfo thread = new(reader.GetString(0))
        {
            SummaryTime = reader.GetInt64(1),
            FolderType = reader.IsDBNull(2) ? null : reader.GetInt64(2),
            IsArchived = !reader.IsDBNull(3) && reader.GetInt64(3) != 0,
            IsGroupColumn = !reader.IsDBNull(4) && reader.GetInt64(4) != 0,
            CustomName = reader.IsDBNull(5) ? null : NullIfBlank(Convert.ToString(reader.GetValue(5), CultureInfo.InvariantCulture)),
            HasSummary = true
        };
        FacebookObjectValue? root = null;
        if (!reader.IsDBNull(6) && reader.GetValue(6) is byte[] blob)
        {
            // Only InvalidDataException is treated as a bad blob. Any other exception from the
            // decoder propagates and aborts indexing.
            try { root = FacebookMessengerObjectDecoder.DecodeRoot(blob); }
            catch (InvalidDataException) { root = null; }
        }
        // Without a decodable blob, the is_group_thread column is the only remaining hint for the
        // subtype.
        if (root is null)
        {
            _undecodableThreads++;
            thread.Subtype = thread.IsGroupColumn ? ThreadSubtype.Group : ThreadSubtype.Unknown;
            return thread;
        }
        FacebookObjectValue? properties = root.MapField("typeProperties");
        string? codedSubtype = properties?.TextField("codedSubtype");
        FacebookObjectValue? group = properties?.MapField("group");
        FacebookObjectValue? montage = properties?.MapField("montage");
        string? otherUserId = properties?.Field("otherUserId")?.Identifier;
        // An explicit coded subtype wins. Otherwise the presence of a montage map, then a group
        // map, then an other-user id decides, before falling back to the group column.
        thread.Subtype = codedSubtype switch
        {
            "SUBTYPE_MONTAGE" => ThreadSubtype.Montage,
            "SUBTYPE_GROUP" => ThreadSubtype.Group,
            "SUBTYPE_CANONICAL" => ThreadSubtype.Canonical,
            _ when montage is not null => ThreadSubtype.Montage,
            _ when group is not null => ThreadSubtype.Group,
            _ when otherUserId is not null => ThreadSubtype.Canonical,
            _ => thread.IsGroupColumn ? ThreadSubtype.Group : ThreadSubtype.Unknown
        };
        thread.OtherUserId = otherUserId;
        thread.MontageAuthorId = montage?.Field("montageAuthorFbId")?.Identifier;
        // The custom_group_name column takes precedence. The blob's group name is used only when
        // the column is null or blank.
        thread.CustomName ??= group?.TextField("customName");
        // A missing mutedUntil becomes 0, and ToRow treats any nonzero value as muted.
        thread.MutedUntil = root.IntegerField("mutedUntil") ?? 0;
        if (root.MapField("participationInfoCollection")?.MapField("userIdToParticipationInfoMap") is
            { } participationMap)
        {
            foreach (KeyValuePair<FacebookObjectValue, FacebookObjectValue> pair in
                participationMap.DictionaryPairs())
            {
                // A participant id comes from the map key, or else from the value's userId field.
                // Entries with neither are skipped.
                string? key = pair.Key.Identifier ?? pair.Value.Field("userId")?.Identifier;
                if (key is not null) thread.Participants.Add(key);
            }
        }
        foreach (FacebookObjectValue value in group?.ListField("otherParticipantIds") ?? [])
        {
            if (value.Identifier is { } id) thread.Participants.Add(id);
        }
        return thread;
    }

    /// <summary>
    /// Infers the account owner when the directory has none: the one person who appears in every
    /// two-person direct thread. For example, {V,A} and {V,B} intersect to {V}. A single such
    /// thread leaves two ids, so at least two threads are required.
    /// </summary>
    private void AdoptViewerFromParticipation(IEnumerable<ThreadInfo> threads)
    {
        if (_directory.ViewerId is not null) return;
        HashSet<string>? intersection = null;
        int twoPersonThreads = 0;
        foreach (ThreadInfo thread in threads)
        {
            // Only canonical threads with exactly two known participants are used. Groups and
            // incomplete participant lists could hide or add people.
            if (thread.Subtype != ThreadSubtype.Canonical || thread.Participants.Count != 2) continue;
            twoPersonThreads++;
            intersection ??= new HashSet<string>(thread.Participants, StringComparer.Ordinal);
            intersection.IntersectWith(thread.Participants);
        }
        // Nothing is adopted unless the intersection is exactly one id; zero or several ids leave
        // the owner unknown.
        if (twoPersonThreads >= 2 && intersection?.Count == 1)
            _directory.AdoptParticipationViewer(intersection.First());
    }

    /// <summary>
    /// Turns an accumulated ThreadInfo into the immutable row that listings and timelines use. The
    /// viewer is excluded from the participants, and the row's time and preview come from the
    /// latest cached message, or from the summary when there are no messages.
    /// </summary>
    private ConversationRow ToRow(ThreadInfo thread)
    {
        List<string> participantIds = thread.PeopleIds().Where(id => !IsViewer(id)).ToList();
        // Montage threads are listed as group conversations; ToRow also flags them as montage, and
        // ToTimeline uses that flag.
        MessengerConversationKind kind = thread.Subtype switch
        {
            ThreadSubtype.Canonical => MessengerConversationKind.Direct,
            ThreadSubtype.Group => MessengerConversationKind.Group,
            ThreadSubtype.Montage => MessengerConversationKind.Group,
            _ => MessengerConversationKind.Unknown
        };
        // Extra descriptive fields returned with each conversation summary. The isGroup field is
        // added only when the kind is known.
        Dictionary<string, string> fields = new(StringComparer.Ordinal)
        {
            ["threadSubtype"] = thread.Subtype.ToString().ToLowerInvariant(),
            ["localMessages"] = thread.MessageCount.ToString(CultureInfo.InvariantCulture),
            ["localHistory"] = thread.MessageCount == 0 ? "summary-only" : "partial-cache",
            ["unreadState"] = "not-retained"
        };
        if (kind is MessengerConversationKind.Direct or MessengerConversationKind.Group)
            fields["isGroup"] = (kind == MessengerConversationKind.Group).ToString(CultureInfo.InvariantCulture);
        if (thread.FolderType is { } folder)
            fields["folderType"] = folder.ToString(CultureInfo.InvariantCulture);
        if (thread.Subtype == ThreadSubtype.Canonical && thread.OtherUserId is not null)
            fields["otherUserFbid"] = thread.OtherUserId;
        // Marks threads that exist only because messages referenced them, with no summary row.
        if (!thread.HasSummary) fields["threadSummary"] = "absent";

        string title = Title(thread, participantIds);
        return new ConversationRow(
            thread.Key,
            title,
            [.. participantIds.Select(id => _directory.NameFor(id) ?? UnknownPersonLabel)],
            kind,
            thread.MessageCount > 0 ? thread.LatestTime : thread.SummaryTime,
            thread.MessageCount > 0 ? thread.LatestPreview : null,
            thread.MessageCount,
            thread.IsArchived,
            thread.MutedUntil != 0,
            thread.Subtype == ThreadSubtype.Montage,
            fields);
    }

    /// <summary>
    /// Picks a display title in priority order: montage labels, then a custom group name, then the
    /// other person's name for direct threads, then up to three resolved names for anything else.
    /// </summary>
    private string Title(ThreadInfo thread, List<string> people)
    {
        if (thread.Subtype == ThreadSubtype.Montage)
        {
            if (thread.MontageAuthorId is not null && IsViewer(thread.MontageAuthorId)) return "Your Messenger Day";
            return _directory.NameFor(thread.MontageAuthorId) is { } montageName
                ? $"Messenger Day: {montageName}"
                : "Messenger Day";
        }
        // A custom name wins over participant names for every subtype except montage.
        if (thread.CustomName is not null) return thread.CustomName;
        if (thread.Subtype == ThreadSubtype.Canonical)
            return _directory.NameFor(thread.OtherUserId ?? thread.Key) ?? UnknownPersonLabel;
        // Only people with a stored name are listed. Unresolved ids still count in the "+N"
        // remainder below.
        string[] names = people.Select(_directory.NameFor).OfType<string>().ToArray();
        if (names.Length == 0)
        {
            if (people.Count > 0)
                return string.Create(CultureInfo.InvariantCulture, $"Group chat ({people.Count + 1} people)");
            return thread.Subtype == ThreadSubtype.Group ? "Group chat" : "Messenger conversation";
        }
        string joined = string.Join(", ", names.Take(3));
        // With five people and two resolved names, this gives "A, B +3", because only the names
        // actually shown are subtracted.
        int remaining = people.Count - Math.Min(3, names.Length);
        return remaining > 0 ? string.Create(CultureInfo.InvariantCulture, $"{joined} +{remaining}") : joined;
    }

    /// <summary>
    /// Maps a row to the public summary. A RawTime of zero or less means no known time and produces
    /// a null timestamp, while larger values are clamped before conversion. The unread count is
    /// always zero, since unread state is not kept.
    /// </summary>
    private ConversationSummary ToConversation(ConversationRow row) => new(
        row.Key,
        InboxNodeId,
        row.Title,
        row.Participants,
        null,
        row.RawTime > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(row.RawTime, MaxUnixMilliseconds)) : null,
        row.Preview,
        0,
        false,
        row.IsMuted,
        row.IsArchived,
        null,
        MessengerCompleteness.PartialSynchronizedCache,
        row.Fields,
        row.Kind);

    /// <summary>
    /// Decodes one message row into a timeline event. Any attachments it finds are registered in
    /// the media cache under ids that LoadAttachmentAsync can later parse back.
    /// </summary>
    private TimelineEvent ToTimeline(ConversationRow conversation, string messageId, long time, byte[]? blob)
    {
        FacebookLegacyMessage? message = TryParse(blob);
        DateTimeOffset? timestamp = time > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(Math.Min(time, MaxUnixMilliseconds))
            : null;
        // A blob that fails to decode still yields an event, so paging counts and cursors stay
        // aligned with the database rows.
        if (message is null)
        {
            Dictionary<string, string> undecodableFields = new(StringComparer.Ordinal)
            {
                ["payloadState"] = "undecodable"
            };
            // The direction field flags that IsFromOwner cannot be trusted when no owner id is
            // known, because it is then always false.
            if (_directory.ViewerId is null) undecodableFields["direction"] = "unknown-owner";
            return new TimelineEvent(
                messageId,
                conversation.Key,
                TimelineEventKind.Unknown,
                timestamp,
                null,
                null,
                false,
                null,
                null,
                false,
                false,
                null,
                undecodableFields,
                null,
                null,
                null,
                false);
        }
        string? senderId = message.SenderId;
        bool fromOwner = senderId is not null && IsViewer(senderId);
        Dictionary<string, string> fields = new(message.Fields, StringComparer.Ordinal);
        if (_directory.ViewerId is null) fields["direction"] = "unknown-owner";
        TimelineEventKind kind = message.Kind;
        // Message and attachment events in montage threads are downgraded to Unknown, while other
        // kinds such as calls keep their kind.
        if (conversation.IsMontage && kind is TimelineEventKind.Message or TimelineEventKind.Attachment)
            kind = TimelineEventKind.Unknown;
        List<MessageAttachmentContent> attachments = new(message.Attachments.Count);
        foreach (FacebookLegacyAttachment attachment in message.Attachments)
        {
            // The id embeds the escaped message id and the attachment index. Storing it here is
            // what lets ResolveMediaAsync answer without re-reading the row.
            string id = MediaId(messageId, attachment.Index);
            _media[id] = attachment;
            attachments.Add(new MessageAttachmentContent(
                id, attachment.FileName, attachment.MimeType, attachment.ByteLength, null, attachment.Fields));
        }
        // Sender id and name are omitted for the owner's messages and for messages without a
        // sender. A sender missing from the directory gets the generic label.
        return new TimelineEvent(
            messageId,
            conversation.Key,
            kind,
            timestamp,
            senderId is null || fromOwner ? null : senderId,
            senderId is null || fromOwner ? null : _directory.NameFor(senderId) ?? UnknownPersonLabel,
            fromOwner,
            new MessageContent(message.Text, [], message.Links, [], attachments, null, fields),
            null,
            false,
            false,
            null,
            fields,
            null,
            null,
            null,
            false);
    }

    /// <summary>
    /// Recovers an attachment from a media id that is not cached, by reversing MediaId and
    /// re-decoding the message row. It returns null for any id that does not parse, names no row,
    /// or has no attachment at that index.
    /// </summary>
    private async Task<FacebookLegacyAttachment?> LoadAttachmentAsync(
        string mediaId, CancellationToken cancellationToken)
    {
        if (!mediaId.StartsWith(MediaPrefix, StringComparison.Ordinal)) return null;
        string encoded = mediaId[MediaPrefix.Length..];
        // The last colon separates the index, because escaping turns any colon inside the message
        // id into %3A. For example, "messenger-legacy:m%3A1:2" yields message "m:1" and index 2.
        int index = encoded.LastIndexOf(':');
        // The index must be positive so the message id is not empty, and NumberStyles.None rejects
        // signs and whitespace in the index.
        if (index <= 0 || !int.TryParse(encoded[(index + 1)..], NumberStyles.None,
            CultureInfo.InvariantCulture, out int wanted)) return null;
        string messageId = Uri.UnescapeDataString(encoded[..index]);
        byte[]? blob;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            using SqliteCommand command = _database.Connection.CreateCommand();
            command.CommandText = "SELECT msg_blob FROM messages WHERE msg_id = $id LIMIT 1;";
            command.Parameters.AddWithValue("$id", messageId);
            blob = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as byte[];
        }
        finally { _gate.Release(); }
        FacebookLegacyMessage? message = TryParse(blob);
        // A successful lookup is cached, so repeated resolution of the same id skips the query.
        FacebookLegacyAttachment? attachment = message?.Attachments.FirstOrDefault(value => value.Index == wanted);
        if (attachment is not null) _media[mediaId] = attachment;
        return attachment;
    }

    /// <summary>
    /// Returns null for a null or empty blob, for a root object of an unexpected class, and for
    /// InvalidDataException from decoding. Callers count or render all three cases as undecodable.
    /// </summary>
    private static FacebookLegacyMessage? TryParse(byte[]? blob)
    {
        if (blob is null || blob.Length == 0) return null;
        try
        {
            FacebookObjectValue root = FacebookMessengerObjectDecoder.DecodeRoot(blob);
            // A root with no class name is still handed to the message parser. Only a different,
            // named class is rejected.
            return root.ClassName is null or "FBMCoreMessageProperties"
                ? FacebookMessengerLegacyMessageParser.Parse(root)
                : null;
        }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Builds the human-readable limitation text shown by ProbeAsync from the indexing counters and
    /// the directory state. Extra sentences are appended when the contact store was unreadable or
    /// the owner is unknown.
    /// </summary>
    private string Limitation()
    {
        long summaryOnly = _summaryOnlyThreads;
        string value = $"Messenger's legacy orca2 message cache is readable. It holds only the " +
            $"{Count(_messageCount)} messages Messenger had cached on this device across " +
            $"{Count(_conversations.Count - summaryOnly)} threads; {Count(summaryOnly)} more threads have an " +
            $"inbox summary but no cached messages. Older history stayed on Facebook's servers. Photos, videos, " +
            $"stickers and files were stored online only and are not in this backup; Valdetec never downloads them. " +
            $"{Count(UnknownRecordCount)} records (reactions, and messages or threads with unregistered or " +
            $"undecodable shapes) are counted as unknown. Names come only from Messenger's local user and contact " +
            $"stores; {Count(_unnamedPeople)} people without a stored name are shown as \"Facebook user\".";
        if (_directory.ContactStoreState != FacebookContactStoreState.Read)
            value += " Messenger's contact store (fbomnistore.db) was not readable, so fewer names are available.";
        if (_directory.ViewerId is null)
            value += " The account owner could not be proven from local data, so message direction is shown as unknown.";
        return value;
    }

    /// <summary>
    /// Formats a number with invariant group separators, so 12345 becomes "12,345".
    /// </summary>
    private static string Count(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Always false while no owner id is known, which makes every message appear not to be from the
    /// owner.
    /// </summary>
    private bool IsViewer(string id) => _directory.ViewerId is { } viewer && id.Equals(viewer, StringComparison.Ordinal);

    /// <summary>
    /// Builds the media id that LoadAttachmentAsync parses. The message id is escaped so any colon
    /// it contains cannot be confused with the index separator.
    /// </summary>
    private static string MediaId(string messageId, int index)
        => string.Create(CultureInfo.InvariantCulture,
            $"{MediaPrefix}{Uri.EscapeDataString(messageId)}:{index}");

    /// <summary>
    /// Encodes a (time, key) pair as "time:escapedKey". For example, (1700, "a:b") becomes
    /// "1700:a%3Ab", which ParseCursor splits at the first colon.
    /// </summary>
    private static MessengerCursor ToCursor(long time, string key)
        => new(string.Create(CultureInfo.InvariantCulture, $"{time}:{Uri.EscapeDataString(key)}"));

    /// <summary>
    /// Reverses ToCursor. The first colon must follow a non-empty signed integer and be followed by
    /// a non-empty key; anything else throws an ArgumentException that names the kind of cursor.
    /// </summary>
    private static (long Time, string Key) ParseCursor(MessengerCursor cursor, string kind)
    {
        ArgumentNullException.ThrowIfNull(cursor);
        int separator = cursor.Token.IndexOf(':', StringComparison.Ordinal);
        if (separator > 0 && long.TryParse(cursor.Token.AsSpan(0, separator), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out long time))
        {
            string key = Uri.UnescapeDataString(cursor.Token[(separator + 1)..]);
            // An empty key is rejected, so a cursor of "5:" does not parse.
            if (key.Length > 0) return (time, key);
        }
        throw new ArgumentException($"The Messenger {kind} cursor is invalid.", nameof(cursor));
    }

    /// <summary>
    /// Blank values become null and others are trimmed, so a whitespace-only custom name does not
    /// block the blob's name.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Rejects limits below 1. Paging then adds one to the limit to detect a following page.
    /// </summary>
    private static void ValidateLimit(int limit) => ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

    /// <summary>
    /// Sets the flag before waiting, so calls that acquire the gate afterwards throw
    /// ObjectDisposedException. Waiting for the gate lets an in-flight query finish before the
    /// connection is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await _database.DisposeAsync().ConfigureAwait(false); }
        finally { _gate.Release(); _gate.Dispose(); }
    }

    /// <summary>
    /// Thread type resolved from the summary blob, the group column or a message's thread-key flag.
    /// ToRow maps it to a conversation kind.
    /// </summary>
    private enum ThreadSubtype
    {
        Unknown,
        Canonical,
        Group,
        Montage
    }

    /// <summary>
    /// Mutable accumulator used only during BuildIndexAsync. Summary fields are set by
    /// ReadThreadSummary, and message statistics are added during the message scan.
    /// </summary>
    private sealed class ThreadInfo
    {
        public readonly string Key;
        public readonly HashSet<string> Participants;
        public readonly HashSet<string> Senders;
        public ThreadSubtype Subtype;
        public long SummaryTime;
        public long? FolderType;
        public bool IsArchived;
        public bool IsGroupColumn;
        public string? CustomName;
        public bool HasSummary;
        public string? OtherUserId;
        public string? MontageAuthorId;
        public long MutedUntil;
        public long MessageCount;
        public string? LatestId;
        public long LatestTime;
        public string? LatestPreview;

        public ThreadInfo(string key)
        {
            Key = key;
            Participants = new HashSet<string>(StringComparer.Ordinal);
            Senders = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Union of participants, the other user, the montage author and observed senders, without
        /// duplicates. It can include the viewer, so callers filter with IsViewer.
        /// </summary>
        public IEnumerable<string> PeopleIds()
        {
            IEnumerable<string> values = Participants;
            if (OtherUserId is not null) values = values.Append(OtherUserId);
            if (MontageAuthorId is not null) values = values.Append(MontageAuthorId);
            return values.Concat(Senders).Distinct(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Immutable indexed view of one conversation. RawTime is the listing sort key and cursor time,
    /// and it is 0 when neither a message nor the summary provided a time.
    /// </summary>
    private sealed record ConversationRow(
        string Key,
        string Title,
        IReadOnlyList<string> Participants,
        MessengerConversationKind Kind,
        long RawTime,
        string? Preview,
        long MessageCount,
        bool IsArchived,
        bool IsMuted,
        bool IsMontage,
        IReadOnlyDictionary<string, string> Fields);
}
