/*
 * Reads Xiaohongshu direct messages from one or more opened SQLite message stores and serves them
 * through the messenger reader interface. It exposes a single inbox node, a paged conversation
 * list, paged timelines, search documents and media lookups. Conversation entries, an id lookup
 * and a media map are held in memory, while message rows are queried from the store on demand.
 * Timeline reads and search passes wait on the store's gate before using its connection and
 * release it afterwards. Cancellation is tied to the connection, and an interrupted SQLite call
 * surfaces as OperationCanceledException.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Xiaohongshu (RedNote) direct messages from a decrypted <c>PrivateMessage.db</c>.
/// </summary>
/// <remarks>
/// Xiaohongshu keeps messages on its servers, so the store records only what the app had
/// loaded on the device, and a photo sent in a chat is kept only as its web address. That
/// limit is stated in the probe summary instead of being discovered as missing rows.
/// </remarks>
internal sealed partial class XiaohongshuMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public MessengerAppId App => MessengerAppId.XiaohongshuDirectMessages;

    /// <summary>
    /// Only the first store's schema hash is reported, so an empty store list would make this
    /// indexing throw.
    /// </summary>
    private string Fingerprint => _stores[0].Database.Schema.Sha256;

    /// <summary>
    /// The conversation list, id map and media map start empty here. SchemaFingerprints is a set,
    /// so two stores sharing a schema hash contribute one entry.
    /// </summary>
    private XiaohongshuMessengerAdapter(
        IReadOnlyList<XiaohongshuStore> stores,
        IReadOnlyList<MessengerContainer> containers,
        IBackupCatalog catalog,
        string appVersion)
    {
        _conversations = new List<ConversationEntry>();
        _byId = new Dictionary<string, ConversationEntry>(StringComparer.Ordinal);
        _media = new ConcurrentDictionary<string, XiaohongshuMedia>(StringComparer.Ordinal);
        _stores = stores;
        _containers = containers;
        _catalog = catalog;
        _appVersion = appVersion;
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>(
            stores.Select(static store => store.Database.Schema.Sha256),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Anchored at both ends, and each [^/]+ matches exactly one path segment. So
    /// "Documents/XYStorageCoreRoot/a/storage.b.defaultDataBase/Files/PrivateMessage.db" matches,
    /// but the same path with an extra folder after XYStorageCoreRoot/a does not.
    /// </summary>
    [GeneratedRegex(
        "^Documents/XYStorageCoreRoot/[^/]+/storage\\.[^/]+\\.defaultDataBase/Files/PrivateMessage\\.db$",
        RegexOptions.CultureInvariant)]
    private static partial Regex StorePath();

    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The message total is the sum of the per-conversation counts, not a fresh query against
        // the stores.
        long messages = _conversations.Sum(static item => item.MessageCount);
        // The note about missing sides is added only when some store holds messages but names no
        // owner. A store with neither messages nor owners does not trigger it.
        bool ownerless = _stores.Any(static store => store.Owners.Count == 0 && store.MessageCount > 0);
        // Optional sentences follow the fixed text: the ownerless note, the count of uninterpreted
        // tables, and the truncation note when more than MaximumStores stores were found. Each one
        // collapses to an empty string when its condition is false.
        string summary = string.Concat(
            $"Xiaohongshu direct messages are readable from the app's local message store ",
            $"({_conversations.Count.ToString(CultureInfo.InvariantCulture)} chats, ",
            $"{messages.ToString(CultureInfo.InvariantCulture)} messages). Xiaohongshu keeps messages on its ",
            "servers, so the phone holds only what the app had loaded. Photos sent in chats are shown from ",
            "Xiaohongshu's servers, so the phone keeps only their web address; photos, videos and voice ",
            "messages kept on the phone are shown when their files are in this backup. Messages Valdetec cannot ",
            "read yet are shown as a line saying so.",
            ownerless ? " The store does not say which account is the phone's own, so messages are shown without a side." : string.Empty,
            _unknownTables > 0
                ? $" {_unknownTables.ToString(CultureInfo.InvariantCulture)} other tables are not interpreted; they remain available in File System."
                : string.Empty,
            _truncated
                ? $" More than {MaximumStores.ToString(CultureInfo.InvariantCulture)} Xiaohongshu message stores exist; only the first {MaximumStores.ToString(CultureInfo.InvariantCulture)} were read."
                : string.Empty);
        // Schema state and completeness are reported as recognized and partial cache no matter
        // what the counts are.
        return Task.FromResult(new MessengerProbeResult(
            App,
            BundleIdentifier,
            _appVersion,
            Fingerprint,
            MessengerSchemaState.Recognized,
            MessengerProtectedStoreState.Available,
            MessengerCompleteness.PartialSynchronizedCache,
            _containers,
            true,
            _unknownTables,
            0,
            summary));
    }

    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The capability sets are fixed and do not depend on what the loaded stores contain.
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind> { MessengerNodeKind.Inbox, MessengerNodeKind.Conversation },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message,
                TimelineEventKind.Attachment,
                TimelineEventKind.Call,
                TimelineEventKind.SystemNotice,
                TimelineEventKind.SystemNotice
            },
            new HashSet<string>(["text", "sender", "conversation", "attachment"], StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Csv,
                MessengerExportFormat.Json,
                MessengerExportFormat.RichHtmlSingleFile,
                MessengerExportFormat.Text,
                MessengerExportFormat.Csv,
                MessengerExportFormat.Text
            },
            MessengerCompleteness.PartialSynchronizedCache));
    }

    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // Only a root request without a cursor yields the single "inbox" node, whose child count
        // is the number of conversations. Any parent id or cursor returns an empty page, so the
        // tree is one level deep and the limit only needs validating.
        MessengerPage<MessengerNode> page = parentNodeId is null && after is null
            ? new MessengerPage<MessengerNode>(
                [
                    new MessengerNode(
                        "inbox",
                        null,
                        MessengerNodeKind.Inbox,
                        "Messages",
                        null,
                        null,
                        _conversations.Count,
                        false,
                        false,
                        false,
                        MessengerReaderSupport.EmptyFields)
                ],
                null)
            : new MessengerPage<MessengerNode>([], null);
        return Task.FromResult(page);
    }

    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // A null parent and "inbox" both mean the inbox. Any other parent id gets an empty page
        // rather than an error.
        if (parentNodeId is not null && !string.Equals(parentNodeId, "inbox", StringComparison.Ordinal))
        {
            return Task.FromResult(new MessengerPage<ConversationSummary>([], null));
        }

        (string Activity, string Id)? cursor = after is null
            ? null
            : MessengerReaderSupport.ParseCursor(after, AppName);
        // This is keyset paging, and it relies on _conversations being ordered by SortKey
        // descending, then Id descending. The filter keeps only items that come strictly after the
        // cursor in that order, using SortKey first and Id to break ties. Taking limit + 1 reveals
        // whether another page exists without counting.
        ConversationEntry[] page = _conversations
            .Where(item => cursor is null ||
                string.CompareOrdinal(item.SortKey, cursor.Value.Activity) < 0 ||
                string.Equals(item.SortKey, cursor.Value.Activity, StringComparison.Ordinal) &&
                string.CompareOrdinal(item.Id, cursor.Value.Id) < 0)
            .Take(limit + 1)
            .ToArray();
        // The cursor comes from the last item returned, at index limit - 1, not from the extra
        // probe item. For example, with limit 2 and three items fetched, the cursor is page[1] and
        // the next call starts at what was page[2].
        MessengerCursor? next = page.Length > limit
            ? MessengerReaderSupport.Cursor(page[limit - 1].SortKey, page[limit - 1].Id)
            : null;
        return Task.FromResult(new MessengerPage<ConversationSummary>(
            page.Take(limit).Select(ToSummary).ToArray(),
            next));
    }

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

        // These zeros are never compared, because $hasCursor is 0 when no cursor was given.
        double cursorTime = 0;
        long cursorRow = 0;
        if (before is not null)
        {
            (string time, string row) = MessengerReaderSupport.ParseCursor(before, AppName);
            // Both cursor parts must parse with invariant culture, the time as a double and the
            // row as a long. Otherwise the call fails with ArgumentException.
            if (!double.TryParse(
                time,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out cursorTime) ||
                !long.TryParse(
                    row,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out cursorRow))
            {
                throw new ArgumentException("The Xiaohongshu timeline cursor is invalid.", nameof(before));
            }
        }

        // StoreIndex selects the store that holds this conversation, since several stores can be
        // open at once.
        XiaohongshuStore store = _stores[conversation.StoreIndex];
        // The wait sits outside the try, so a cancellation during the wait does not reach the
        // finally and does not release a gate that was never taken.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using IDisposable interruptRegistration =
                SqliteInterrupt.Attach(store.Database.Connection, cancellationToken);
            using SqliteCommand command = store.Database.Connection.CreateCommand();
            // RowsSql builds an inner query over the store's columns that yields chat, sort time k
            // and row id rid. Rows come newest first. The cursor test compares k, then uses rid as
            // a tie-break so rows sharing a timestamp are neither skipped nor repeated. Setting
            // $hasCursor to 0 turns the cursor test off.
            command.CommandText =
                $"""
                SELECT * FROM ({RowsSql(store.Columns)})
                WHERE chat = $chat
                  AND ($hasCursor = 0 OR k < $time OR (k = $time AND rid < $row))
                ORDER BY k DESC, rid DESC
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$chat", conversation.Key);
            command.Parameters.AddWithValue("$hasCursor", before is null ? 0 : 1);
            command.Parameters.AddWithValue("$time", cursorTime);
            command.Parameters.AddWithValue("$row", cursorRow);
            // One extra row is requested so the code can tell whether an older page exists.
            command.Parameters.AddWithValue("$limit", limit + 1);

            List<MessageRow> rows = new(limit + 1);
            try
            {
                await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken)
                    .ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(ReadRow(reader));
                }
            }
            catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
            {
                throw new OperationCanceledException(
                    "The Xiaohongshu message read was cancelled.",
                    exception,
                    cancellationToken);
            }

            MessengerCursor? next = null;
            // For example, with limit 50 and 51 rows read, the 51st is dropped and the cursor
            // takes the 50th row's time and row id. The "R" format lets the double parse back to
            // the exact same value, which keeps the k = $time comparison exact.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                next = MessengerReaderSupport.Cursor(
                    rows[^1].SortTime.ToString("R", CultureInfo.InvariantCulture),
                    rows[^1].RowId.ToString(CultureInfo.InvariantCulture));
            }

            // Rows become timeline events while the gate is still held and the reader is already
            // closed.
            return new MessengerPage<TimelineEvent>(
                rows.Select(row => ToTimeline(conversation, store, row)).ToArray(),
                next);
        }
        finally
        {
            store.Gate.Release();
        }
    }

    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // Conversations are visited in list order, and one store's gate covers all documents of
        // one conversation. Because the yield sits inside the try, the gate stays taken while the
        // consumer handles each document.
        foreach (ConversationEntry conversation in _conversations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            XiaohongshuStore store = _stores[conversation.StoreIndex];

            await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                foreach (MessengerSearchDocument document in SearchDocuments(conversation, store, cancellationToken))
                {
                    yield return document;
                }
            }
            finally
            {
                store.Gate.Release();
            }

            // Yielding after each release gives other work waiting on the gate a chance to run
            // between conversations.
            await Task.Yield();
        }
    }

    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // An id not yet in the media map is reported as missing, with a hint to load its
        // conversation first.
        if (!_media.TryGetValue(mediaId, out XiaohongshuMedia? media))
        {
            return new MessengerMedia(
                mediaId,
                MessengerMediaState.Missing,
                "attachment",
                null,
                null,
                null,
                null,
                "Load the containing conversation before resolving this Xiaohongshu attachment.");
        }

        // Remote-only photos have no file in the backup, so the catalog search is skipped.
        if (media.RemoteOnly)
        {
            return new MessengerMedia(
                mediaId,
                MessengerMediaState.Missing,
                media.FileName,
                media.MimeType,
                null,
                null,
                null,
                "Xiaohongshu shows this photo from its servers. The phone keeps only its web address, so the " +
                "file is not part of this backup. Valdetec does not download remote content.");
        }

        // A catalog lookup happens only when the stored local name produces a usable file name. If
        // no match is found, the code falls through to the generic missing result.
        if (media.LocalName is string token &&
            MessengerReaderSupport.FileNameFromCandidate(token) is string fileName)
        {
            // Matches are limited to the domains of this app's containers, so a same-named file
            // from another app is not taken.
            HashSet<string> domains = _containers.Select(static container => container.Domain)
                .ToHashSet(StringComparer.Ordinal);
            // At most 200 file hits are considered. FindUnambiguousMediaMatch returns a match only
            // when it can settle on one entry for this token.
            IReadOnlyList<BackupEntry> found = await _catalog.SearchAsync(
                    fileName,
                    new SearchOptions(Kind: NodeKind.File, Limit: 200),
                    cancellationToken)
                .ConfigureAwait(false);
            BackupEntry? match = MessengerReaderSupport.FindUnambiguousMediaMatch(found, domains, token);
            if (match is not null)
            {
                return new MessengerMedia(
                    mediaId,
                    MessengerMediaState.Resolved,
                    match.Name,
                    media.MimeType ?? MessengerReaderSupport.MimeFromName(match.Name),
                    match.Size,
                    match.Domain,
                    match.RelativePath,
                    null);
            }
        }

        // Noun is placed in the message so the missing-file text names the kind of attachment.
        return new MessengerMedia(
            mediaId,
            MessengerMediaState.Missing,
            media.FileName,
            media.MimeType,
            null,
            null,
            null,
            $"Xiaohongshu recorded this {media.Noun}, but its file is not included in this backup. " +
            "Valdetec does not download remote content.");
    }

    /// <summary>
    /// Runs an export step and turns an interrupted SQLite call into OperationCanceledException.
    /// Any other exception passes through unchanged.
    /// </summary>
    private static async Task<T> ExportInterruptibleAsync<T>(
        Func<Task<T>> operation,
        CancellationToken cancellationToken)
    {
        try
        {
            return await operation().ConfigureAwait(false);
        }
        catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
        {
            throw new OperationCanceledException(
                "The Xiaohongshu message export was cancelled.",
                exception,
                cancellationToken);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The flag makes a second call a no-op, so stores are not disposed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (XiaohongshuStore store in _stores)
        {
            await store.DisposeAsync().ConfigureAwait(false);
        }
    }
}
