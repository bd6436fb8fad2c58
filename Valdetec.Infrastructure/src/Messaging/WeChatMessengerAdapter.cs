/*
 * Reads WeChat conversation history from backed-up SQLite message and contact databases and
 * exposes it as an inbox node, conversations, timeline events, search documents, export records
 * and media. CreateAsync inspects the schema, derives each message database's account root for
 * media lookup, loads contacts keyed by the MD5 hash of their user name, and reads the newest row
 * of every message table to build a sorted in-memory conversation index that conversation paging
 * walks. GetTimelineAsync queries one conversation table newest first under a single-entry
 * semaphore and turns rows into events; as a side effect it registers each attachment in a media
 * map, so ResolveMediaAsync and OpenMediaAsync only know media ids from events already loaded.
 * Media resolution tries candidate backup paths in order, sniffs photos and stickers, and caches
 * each result, while DisposeAsync closes the databases under the same semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Reads a backup's WCDB message databases and presents the local conversation
/// history through Valdetec' messenger domain model.
/// </summary>
public sealed class WeChatMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// The only bundle identifier placed in BundleIdentifiers by the constructor.
    /// </summary>
    public const string BundleIdentifier = "com.tencent.xin";

    /// <summary>
    /// Appended to a photo or video media id to form the id of its preview companion, so
    /// "wechat:&lt;hash&gt;:42" gets the preview "wechat:&lt;hash&gt;:42:poster".
    /// </summary>
    private const string PosterSuffix = ":poster";
    /// <summary>
    /// Shown as the event text when a payload decodes as DictionaryRequired and leaves no text, no
    /// attachment and a message, notice or unknown event kind.
    /// </summary>
    internal const string CompressedMessageText = "WeChat stored this message in a compressed form that only the WeChat app can open, so it can't be shown from a backup.";

    /// <summary>
    /// Indexed by WeChatMessageTable.DatabaseIndex; the same index selects the matching entry of
    /// _mediaRoots.
    /// </summary>
    private readonly IReadOnlyList<MessengerSqliteDatabase> _messageDatabases;
    /// <summary>
    /// Same length as the message databases; an entry is null when no account root could be
    /// derived, which turns off media lookup for that database.
    /// </summary>
    private readonly IReadOnlyList<MediaRoot> _mediaRoots;
    private readonly IReadOnlyList<MessengerSqliteDatabase> _contactDatabases;
    /// <summary>
    /// Schema inspection result: the message tables to index, the fingerprint and the
    /// unknown-record counts reported by ProbeAsync.
    /// </summary>
    private readonly WeChatSchemaProfile _profile;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    /// <summary>
    /// Serialises the SQLite reads of GetTimelineAsync, including the catalog lookups of
    /// FindStoredAppFilesAsync done while it is held, against each other and against DisposeAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Media id to reference, filled by ToTimeline each time an event is built; an id not yet in
    /// this map resolves to a Missing result that asks for the event to be loaded first.
    /// </summary>
    private readonly ConcurrentDictionary<string, MediaReference> _media = new(StringComparer.Ordinal);
    /// <summary>
    /// Resolution cache; two concurrent calls for the same id can both resolve, and the later write
    /// replaces the earlier.
    /// </summary>
    private readonly ConcurrentDictionary<string, MessengerMedia> _resolved = new(StringComparer.Ordinal);
    /// <summary>
    /// Media ids whose sniff found a HEIC length; OpenMediaAsync converts only these, so the flag
    /// exists only after ResolveMediaAsync has run for the id.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _heicPictures = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the lowercase hex MD5 of the user name so it matches a message table's
    /// ConversationHash directly; lookups ignore case.
    /// </summary>
    private readonly Dictionary<string, Contact> _contacts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the plain user name, for the sender prefixes found in group messages.
    /// </summary>
    private readonly Dictionary<string, Contact> _contactsByUserName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled once by BuildConversationIndexAsync and then only read, newest conversation first.
    /// </summary>
    private readonly List<ConversationRow> _conversations = [];
    /// <summary>
    /// These counters are written while contacts and conversations are loaded and only read by
    /// IdentityDiagnostic.
    /// </summary>
    private long _contactRowsRead;
    private long _contactIdentifiersDecoded;
    private long _resolvedConversationCount;
    private long _resolvedDisplayNameCount;
    private bool _disposed;

    /// <summary>
    /// Construction only stores the inputs; CreateAsync must run BuildConversationIndexAsync
    /// afterwards before the adapter is used.
    /// </summary>
    private WeChatMessengerAdapter(
        IReadOnlyList<MessengerSqliteDatabase> messageDatabases,
        IReadOnlyList<MediaRoot> mediaRoots,
        IReadOnlyList<MessengerSqliteDatabase> contactDatabases,
        WeChatSchemaProfile profile,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files)
    {
        _messageDatabases = messageDatabases;
        _mediaRoots = mediaRoots;
        _contactDatabases = contactDatabases;
        _profile = profile;
        _containers = containers;
        _appVersion = appVersion;
        _catalog = catalog;
        _files = files;
        // Fixed single-member sets; the schema fingerprint comes from the inspected profile.
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>([profile.SchemaFingerprint], StringComparer.Ordinal);
    }

    /// <summary>
    /// messageEntries, when given, must be in the same order as messageDatabases, because entry N
    /// supplies the domain and path used for media of database N.
    /// </summary>
    public static async Task<WeChatMessengerAdapter> CreateAsync(
        IReadOnlyList<MessengerSqliteDatabase> messageDatabases,
        IReadOnlyList<MessengerSqliteDatabase> contactDatabases,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files,
        CancellationToken cancellationToken,
        IReadOnlyList<BackupEntry>? messageEntries = null)
    {
        var profile = await WeChatSchemaProfile.InspectAsync(messageDatabases, contactDatabases, cancellationToken).ConfigureAwait(false);
        // messageEntries is parallel to messageDatabases; each database's own
        // directory is the account root for media lookup. A missing root simply
        // disables media resolution for that database rather than failing the
        // whole open.
        var roots = new MediaRoot?[messageDatabases.Count];
        // Stops at the shorter of the two lists; databases without a matching entry keep a null
        // root.
        for (var index = 0; index < messageDatabases.Count && messageEntries is not null && index < messageEntries.Count; index++)
        {
            // For "Documents/<32 hex digits>/DB/x.sqlite" the root is "Documents/<32 hex digits>/"
            // and the account name is the hex segment; for "DB/x.sqlite" the root is empty and the
            // account name is null.
            var accountRoot = AccountRoot(messageEntries[index].RelativePath);
            roots[index] = accountRoot is null ? null : new MediaRoot(messageEntries[index].Domain, accountRoot, AccountName(accountRoot));
        }

        // The index is built before the adapter is returned, so callers never see an empty
        // conversation list caused by a pending load.
        var adapter = new WeChatMessengerAdapter(messageDatabases, roots!, contactDatabases, profile, containers, appVersion, catalog, files);
        await adapter.BuildConversationIndexAsync(cancellationToken).ConfigureAwait(false);
        return adapter;
    }

    public MessengerAppId App => MessengerAppId.WeChat;
    public IReadOnlySet<string> BundleIdentifiers { get; }
    public IReadOnlySet<string> SchemaFingerprints { get; }

    /// <summary>
    /// Builds its explanation from the inspected profile: no unknown tables or records gives the
    /// first text, otherwise a positive dictionary-required count gives the second and anything
    /// else the third; each ends with the identity counters gathered at creation.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var coverage = _profile.UnknownTableCount == 0 && _profile.UnknownRecordCount == 0
            ? "Locally stored WeChat conversations are readable; media missing from the backup is reported as evicted. " + IdentityDiagnostic()
            : _profile.DictionaryRequiredRecordCount > 0
                ? "Locally stored WeChat conversations are readable. Some WCDB frames require an app compression dictionary not recovered from a supported backup-resident source; those and other unparsed records are counted and remain visible. " + IdentityDiagnostic()
                : "Locally stored WeChat conversations are readable. Unparsed companion tables, payloads, and message types are counted, while their rows remain visible as unknown events. " + IdentityDiagnostic();
        // Schema state, store state and completeness are constants here; only the version,
        // fingerprint, containers, counts and text vary.
        return Task.FromResult(new MessengerProbeResult(
            App: App,
            BundleIdentifier: BundleIdentifier,
            AppVersion: _appVersion,
            SchemaFingerprint: _profile.SchemaFingerprint,
            SchemaState: MessengerSchemaState.Recognized,
            ProtectedStoreState: MessengerProtectedStoreState.NotRequired,
            Completeness: MessengerCompleteness.CompleteLocalStore,
            Containers: _containers,
            UnknownCountsAreExact: true,
            UnknownTableCount: _profile.UnknownTableCount,
            UnknownRecordCount: _profile.UnknownRecordCount,
            Limitation: coverage));
    }

    /// <summary>
    /// Returns a fixed description that does not depend on the data opened.
    /// </summary>
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            Hierarchy: new HashSet<MessengerNodeKind>
            {
                MessengerNodeKind.Inbox,
                MessengerNodeKind.Conversation,
                MessengerNodeKind.Folder,
            },
            EventFamilies: new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message,
                TimelineEventKind.Attachment,
                TimelineEventKind.Call,
                TimelineEventKind.Location,
                TimelineEventKind.SystemNotice,
                TimelineEventKind.SystemNotice,
                TimelineEventKind.Unknown,
            },
            SearchFields: new HashSet<string>(["text", "sender", "conversation", "attachment"], StringComparer.Ordinal),
            ExportFormats: new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Json,
                MessengerExportFormat.Json,
                MessengerExportFormat.Csv,
                MessengerExportFormat.RichHtmlSingleFile,
                MessengerExportFormat.Text,
                MessengerExportFormat.Text,
                MessengerExportFormat.OriginalMedia,
            },
            Completeness: MessengerCompleteness.CompleteLocalStore));
    }

    /// <summary>
    /// Only the first call with no parent and no cursor yields a node: the single "inbox" whose
    /// child count is the number of indexed conversations; every other call returns an empty page
    /// with no next cursor.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        if (parentNodeId is null && after is null)
            return Task.FromResult(new MessengerPage<MessengerNode>([
                new MessengerNode("inbox", null, MessengerNodeKind.Inbox, "Chats", null, null, _conversations.Count, false, false, false, EmptyFields),
            ], null));
        return Task.FromResult(new MessengerPage<MessengerNode>([], null));
    }

    /// <summary>
    /// parentNodeId is not consulted; every conversation sits under the inbox, and paging is keyset
    /// based on the sort order of _conversations.
    /// </summary>
    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // A malformed cursor throws ArgumentException from ParseConversationCursor.
        var cursor = after is null ? null : ParseConversationCursor(after);
        var candidates = _conversations.AsEnumerable();
        if (cursor is not null)
            candidates = candidates.Where(row => IsAfter(row, cursor));
        // One extra row shows whether another page exists. With limit 2 and three candidates, the
        // cursor is taken from rows[1], the page is trimmed to two, and the next call keeps only
        // rows strictly after that cursor, starting at the third.
        var rows = candidates.Take(limit + 1).ToArray();
        var next = rows.Length > limit ? ToConversationCursor(rows[limit - 1]) : null;
        if (rows.Length > limit)
            rows = rows[..limit];
        return Task.FromResult(new MessengerPage<ConversationSummary>(rows.Select(ToConversation).ToArray(), next));
    }

    /// <summary>
    /// FindConversation runs before the gate is taken, so an unknown id throws without waiting for
    /// other queries.
    /// </summary>
    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(string conversationId, MessengerCursor? before, int limit, CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        var conversation = FindConversation(conversationId);
        var cursor = before is null ? null : ParseMessageCursor(before);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The conversation's table lives in the database chosen by the table's DatabaseIndex.
            var database = _messageDatabases[conversation.Table.DatabaseIndex];
            await using var command = database.Connection.CreateCommand();
            // A table name cannot be a parameter, so it is escaped and quoted. The WHERE clause
            // mirrors the ORDER BY: after a cursor at time T and local id 5, rows with time below
            // T or time T and id below 5 come next.
            command.CommandText = $$"""
            SELECT MesLocalID, MesSvrID, CreateTime, Des, Type, Status, Message
            FROM "{{WeChatSchemaProfile.EscapeIdentifier(conversation.Table.Name)}}"
            WHERE ($hasCursor = 0 OR CreateTime < $time OR (CreateTime = $time AND MesLocalID < $id))
            ORDER BY CreateTime DESC, MesLocalID DESC
            LIMIT $limit;
            """;
            // When $hasCursor is 0 the filter is off, and the long.MaxValue placeholders are bound
            // only so every parameter has a value.
            command.Parameters.AddWithValue("$hasCursor", cursor is null ? 0 : 1);
            command.Parameters.AddWithValue("$time", cursor?.RawTime ?? long.MaxValue);
            command.Parameters.AddWithValue("$id", cursor?.LocalId ?? long.MaxValue);
            // Asks for one row beyond the page to learn whether an older page exists.
            command.Parameters.AddWithValue("$limit", limit + 1);
            var rows = new List<MessageRow>(limit + 1);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(ReadMessage(reader));
            MessengerCursor? next = null;
            // The extra row is dropped and the cursor points at the oldest row kept, so the next
            // page starts just below it.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                next = ToMessageCursor(rows[^1]);
            }
            var events = new List<TimelineEvent>(rows.Count);
            foreach (var row in rows)
            {
                // Only type 49 rows probe the backup for a stored card picture or shared file;
                // other rows pass no stored files.
                var stored = row.Type == 49 ? await FindStoredAppFilesAsync(conversation, row, cancellationToken).ConfigureAwait(false) : null;
                // ToTimeline also registers any attachment media ids, which is what later media
                // resolution depends on.
                events.Add(ToTimeline(conversation, row, stored));
            }
            return new MessengerPage<TimelineEvent>(events, next);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Walks every conversation in pages of 100 and each timeline in pages of 250; each
    /// GetTimelineAsync call takes and releases the gate itself, so no lock is held while a
    /// document is yielded.
    /// </summary>
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        MessengerCursor? conversationCursor = null;
        do
        {
            var conversations = await ListConversationsAsync(null, conversationCursor, 100, cancellationToken).ConfigureAwait(false);
            foreach (var conversation in conversations.Items)
            {
                MessengerCursor? timelineCursor = null;
                do
                {
                    var timeline = await GetTimelineAsync(conversation.Id, timelineCursor, 250, cancellationToken).ConfigureAwait(false);
                    foreach (var item in timeline.Items)
                    {
                        // Attachment file names are joined into the searchable text so a file can
                        // be found by its name.
                        var attachments = string.Join(' ', item.Content?.Attachments.Select(value => value.FileName) ?? []);
                        var text = string.Join(' ', item.Content?.Text ?? string.Empty, attachments).Trim();
                        var links = new List<string>();
                        // The links list carries each attachment's MIME type, with
                        // "application/octet-stream" when none is known.
                        links.AddRange(item.Content?.Attachments.Select(value => value.MimeType ?? "application/octet-stream") ?? []);
                        yield return new MessengerSearchDocument(item.Id, item.ConversationId, item.Timestamp, MessengerReaderSupport.SearchSender(item), text, links, item.IsFromOwner, false);
                    }
                    timelineCursor = timeline.Next;
                } while (timelineCursor is not null);
            }
            conversationCursor = conversations.Next;
        } while (conversationCursor is not null);
    }

    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace id throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // The unknown-id result is not cached, so the same id resolves normally once an event
        // registers it.
        if (!_media.TryGetValue(mediaId, out var reference))
            return new MessengerMedia(mediaId, MessengerMediaState.Missing, "attachment", null, null, null, null, "Load the containing event before resolving this media.");
        if (_resolved.TryGetValue(mediaId, out var cached)) return cached;
        // Only ids with a reference reach the uncached path, and its result is stored for later
        // calls and for OpenMediaAsync.
        var resolved = await ResolveUncachedAsync(mediaId, reference, cancellationToken).ConfigureAwait(false);
        _resolved[mediaId] = resolved;
        return resolved;
    }

    /// <summary>
    /// The MIME type of a picture kept in WeChat's own format.
    /// </summary>
    public const string WeChatPictureMime = "image/x-wechat-wxgf";

    /// <summary>
    /// Without a root no candidate paths exist and the result is Missing.
    /// </summary>
    private async Task<MessengerMedia> ResolveUncachedAsync(string mediaId, MediaReference reference, CancellationToken cancellationToken)
    {
        SniffedImage? image = null;
        if (reference.Root is { } root)
        {
            // Candidates come best copy first; the first one that exists as a file wins and later
            // candidates are never looked up.
            foreach (var candidate in Candidates(reference, root))
            {
                var entry = await _catalog.FindAsync(root.Domain, candidate.RelativePath, cancellationToken).ConfigureAwait(false);
                // Only leaf entries count, so a directory that happens to match a candidate path
                // is skipped.
                if (entry is { IsLeaf: true })
                {
                    // A candidate's own name, MIME type and explanation override the reference's,
                    // for instance a video still frame named "<name>-preview.jpg".
                    var fileName = candidate.FileName ?? reference.FileName;
                    var mime = candidate.MimeType ?? reference.MimeType;
                    var explanation = candidate.Explanation;
                    // The catalog size is reported unless a HEIC length replaces it below.
                    var byteLength = entry.Size;
                    // Photos and stickers are sniffed: a picture in WeChat's own
                    // format is renamed and relabelled, and one with a known HEIC
                    // length is repackaged as HEIC when it is opened.
                    var isPictureCandidate = reference.Kind is WeChatMediaKind.Photo or WeChatMediaKind.Sticker;
                    // Only photos and stickers are sniffed; voice, video, file and preview kinds
                    // keep the names and types chosen when the event was built.
                    if (isPictureCandidate)
                        image = await SniffImageAsync(entry, cancellationToken).ConfigureAwait(false);
                    if (image is not null)
                    {
                        // The stem is kept and the sniffed extension replaces the old one, so
                        // "image-123.jpg" takes whatever extension the sniff reported.
                        fileName = Path.GetFileNameWithoutExtension(fileName) + image.Extension;
                        mime = image.MimeType;
                        var heic = image.HeicLength;
                        if (heic is { } container)
                        {
                            byteLength = container;
                            // Marks the id so OpenMediaAsync serves the repackaged HEIC instead of
                            // the raw backup bytes.
                            _heicPictures[mediaId] = true;
                            // An explanation already given by the candidate, such as a
                            // reduced-copy note, is kept rather than replaced.
                            if (explanation is null)
                                explanation = "WeChat kept this " + (reference.Kind is WeChatMediaKind.Sticker ? "sticker" : "photo") +
                                    " in its own format. Valdetec saves it as a standard HEIC picture holding the same image data, unchanged.";
                        }
                        else if (image.MimeType == WeChatPictureMime && explanation is null)
                        {
                            explanation = "WeChat kept this photo in its own format, which other apps cannot open. Valdetec shows WeChat's smaller copy; the original is saved as it is.";
                        }
                    }
                    return new MessengerMedia(mediaId, candidate.State, fileName, mime, byteLength,
                        entry.Domain, entry.RelativePath, explanation);
                }
            }
        }

        // Reached when no root exists, no candidate file was found, or the kind produced no
        // candidates, as for a sticker without a checksum.
        if (reference.Kind != WeChatMediaKind.Sticker)
            return new MessengerMedia(mediaId, MessengerMediaState.Missing, reference.FileName, reference.MimeType, null, null, null,
                "WeChat recorded this attachment, but no matching local media file is present in the backup.");
        return new MessengerMedia(mediaId, MessengerMediaState.Missing, reference.FileName, reference.MimeType, null, null, null,
            "WeChat keeps a sticker only while it is in use; this one is not among the stickers in the backup.");
    }

    /// <summary>
    /// Peeks at the start of a backed-up photo or sticker to tell its real
    /// picture type, reading the whole file only when a bounded peek of
    /// WeChat's own wrapper does not classify it.
    /// </summary>
    private async Task<SniffedImage?> SniffImageAsync(BackupEntry entry, CancellationToken cancellationToken)
    {
        // The stream is disposed when the method returns, on every path.
        var stream = await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        await using var streamScope = stream.ConfigureAwait(false);
        var start = new byte[16];
        int read, total = 0;
        while (total < start.Length && (read = await stream.ReadAsync(start.AsMemory(total), cancellationToken).ConfigureAwait(false)) > 0) total += read;
        // A file shorter than 16 bytes is not classified, and the caller keeps the names chosen
        // when the event was built.
        if (total < start.Length) return null;

        if (!ImageSniffer.IsWxgf(start))
        {
            // Not WeChat's own wrapper: the peeked bytes classify the picture.
            var (classified, _) = ImageSniffer.Classify(start);
            return classified is null ? null : new SniffedImage(classified.Extension, classified.MimeType);
        }

        // Yields a picture only for a Decoded scan that carries a type; every other scan result
        // counts as unclassified.
        SniffedImage? Decoded(ImageScan scan)
        {
            if (scan is not ImageScan.Decoded { Type: var decoded }) return null;
            return decoded is null ? null : new SniffedImage(decoded.Extension, decoded.MimeType);
        }
        // A short peek usually identifies the wrapped picture without
        // buffering the whole file.
        var peeked = new byte[64];
        Array.Copy(start, peeked, start.Length);
        int pending = await stream.ReadAsync(peeked.AsMemory(total), cancellationToken).ConfigureAwait(false);
        var peekedLength = total + Math.Max(0, pending);
        // If the peek is enough, the whole file is never buffered.
        if (Decoded(ImageSniffer.ScanWxgf(peeked.AsSpan(0, peekedLength)).Image) is { } peekedImage) return peekedImage;

        // The peeked bytes are passed along because the stream cannot be rewound; a file over the
        // cap yields null and is then treated as not classified.
        var payload = await ReadWholeAsync(stream, peeked.AsMemory(0, peekedLength), cancellationToken).ConfigureAwait(false);
        if (Decoded(payload is null ? ImageScan.NotClassified.Instance : ImageSniffer.ScanWxgf(payload).Image) is { } inner) return inner;

        // As a last step the whole payload is classified as an ordinary picture.
        var (fallback, _) = ImageSniffer.Classify(payload);
        return fallback is null ? null : new SniffedImage(fallback.Extension, fallback.MimeType);
    }

    /// <summary>
    /// The start bytes already read by the caller with the rest of
    /// <paramref name="stream"/> - prepended instead of seeking (some
    /// <see cref="IBackupFileSystem"/> streams are not seekable).
    /// </summary>
    private static async Task<byte[]?> ReadWholeAsync(Stream stream, ReadOnlyMemory<byte> start, CancellationToken cancellationToken)
    {
        // 64 * 1024 * 1024 is 67,108,864 bytes, and the bytes passed in as the start count towards
        // it.
        const int Cap = 64 * 1024 * 1024; // a cap, not a parser limit
        using var whole = new MemoryStream();
        whole.Write(start.Span);
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Once the next chunk would pass the cap, everything read so far is dropped and null
            // is returned.
            if (whole.Length + read > Cap) return null;
            whole.Write(buffer, 0, read);
        }
        return whole.ToArray();
    }

    /// <summary>
    /// Streams a resolved media file. A picture marked for HEIC repackaging is
    /// read whole and returned as a HEIC container holding the same image
    /// data, so other apps can open it.
    /// </summary>
    public async Task<Stream?> OpenMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        // Resolving first (usually from the cache) also ensures the HEIC flag has been set for
        // this id. Missing results still open when they name a path, since a found reduced copy is
        // reported as Missing.
        var resolved = await ResolveMediaAsync(mediaId, cancellationToken).ConfigureAwait(false);
        if (resolved.State is not (MessengerMediaState.Resolved or MessengerMediaState.Missing) ||
            resolved.Domain is null || resolved.RelativePath is null)
            return null;
        // The entry is looked up again from the resolved domain and path; a vanished entry gives
        // null.
        var entry = await _catalog.FindAsync(resolved.Domain, resolved.RelativePath, cancellationToken).ConfigureAwait(false);
        if (entry is null) return null;
        var file = await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        // Files not marked for HEIC are returned as the raw backup stream, which the caller then
        // owns and must dispose.
        if (!_heicPictures.ContainsKey(mediaId)) return file;
        byte[]? whole;
        // The backup stream is read whole and disposed before conversion starts.
        await using (file.ConfigureAwait(false)) whole = await ReadWholeAsync(file, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
        var heic = whole is null ? null : WeChatPictureConverter.TryConvertToHeic(whole);
        // A file over the read cap or a failed conversion throws IOException rather than falling
        // back to the raw bytes.
        if (heic is null) throw new IOException("WeChat's photo could not be repackaged as a HEIC picture.");
        return new MemoryStream(heic, writable: false);
    }

    /// <summary>
    /// The first pass only gathers cursors, and cursors[0] is null for the newest page. With 600
    /// events in pages of 250 it gathers [null, c1, c2]; the second pass reads c2's page (the 100
    /// oldest), then c1, then null, each walked from its end, so records run oldest first.
    /// </summary>
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Timelines page newest first; collect the page cursors, then walk
        // them backwards so records come out oldest first.
        var cursors = new List<MessengerCursor?> { null };
        MessengerCursor? next = null;
        do
        {
            var page = await GetTimelineAsync(conversationId, next, 250, cancellationToken).ConfigureAwait(false);
            next = page.Next;
            if (next is not null) cursors.Add(next);
        } while (next is not null);

        for (var pageIndex = cursors.Count - 1; pageIndex >= 0; pageIndex--)
        {
            var page = await GetTimelineAsync(conversationId, cursors[pageIndex], 250, cancellationToken).ConfigureAwait(false);
            for (var position = page.Items.Count - 1; position >= 0; position--)
            {
                var item = page.Items[position];
                var media = new List<MessengerMedia>();
                foreach (var attachment in item.Content?.Attachments ?? [])
                    media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                yield return new MessengerExportRecord(item, media, _profile.SchemaFingerprint, MessengerCompleteness.CompleteLocalStore);
            }
        }
    }

    /// <summary>
    /// Contacts must load first, since each table's conversation hash is matched against them while
    /// the index is built.
    /// </summary>
    private async Task BuildConversationIndexAsync(CancellationToken cancellationToken)
    {
        await LoadContactsAsync(cancellationToken).ConfigureAwait(false);
        // Only the newest row of each table is read, for the sort keys and the preview; a table
        // with no rows gives no conversation.
        foreach (var table in _profile.MessageTables)
        {
            var database = _messageDatabases[table.DatabaseIndex];
            await using var command = database.Connection.CreateCommand();
            command.CommandText = $$"""
            SELECT MesLocalID, CreateTime, Type, Message
            FROM "{{WeChatSchemaProfile.EscapeIdentifier(table.Name)}}"
            ORDER BY CreateTime DESC, MesLocalID DESC LIMIT 1;
            """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) continue;
            var localId = GetInt64(reader, 0);
            var rawTime = GetInt64(reader, 1);
            var type = GetInt64(reader, 2);
            var preview = WeChatMessagePayloadDecoder.Decode(reader.GetValue(3));
            // A table whose hash matches no contact still becomes a conversation, just without a
            // user name.
            _contacts.TryGetValue(table.ConversationHash, out var contact);
            if (contact is not null)
            {
                // These counters feed the identity line appended by ProbeAsync.
                _resolvedConversationCount++;
                if (!string.IsNullOrWhiteSpace(contact.DisplayName))
                    _resolvedDisplayNameCount++;
            }
            var title = ContactIdentity(contact);
            // A conversation is a group only when its matched user name ends in "@chatroom"; an
            // unmatched table is treated as direct.
            _conversations.Add(new ConversationRow(
                Id: ConversationId(table),
                Table: table,
                Title: title ?? "Unnamed WeChat chat",
                UserName: contact?.UserName,
                RawTime: rawTime,
                LatestLocalId: localId,
                Preview: Preview(type, preview),
                IsGroup: contact?.UserName?.EndsWith("@chatroom", StringComparison.OrdinalIgnoreCase) == true));
        }
        // A single sort keeps the index in the order that IsAfter and the conversation cursors
        // assume.
        _conversations.Sort(CompareConversations);
    }

    /// <summary>
    /// Each contact database is read with the loader that matches its own columns, so old and new
    /// stores can be mixed.
    /// </summary>
    private async Task LoadContactsAsync(CancellationToken cancellationToken)
    {
        foreach (var contactDatabase in _contactDatabases)
        {
            // The modern loader needs both userName and dbContactRemark; anything else falls back
            // to the legacy columns.
            var hasModernContactSchema = await HasColumnAsync(contactDatabase, "Friend", "userName", cancellationToken).ConfigureAwait(false)
                && await HasColumnAsync(contactDatabase, "Friend", "dbContactRemark", cancellationToken).ConfigureAwait(false);
            if (hasModernContactSchema)
                await LoadModernContactsAsync(contactDatabase, cancellationToken).ConfigureAwait(false);
            else
                await LoadLegacyContactsAsync(contactDatabase, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task LoadLegacyContactsAsync(MessengerSqliteDatabase contactDatabase, CancellationToken cancellationToken)
    {
        // ConRemark is optional, so the query and the remark read depend on whether the column
        // exists.
        var hasRemark = await HasColumnAsync(contactDatabase, "Friend", "ConRemark", cancellationToken).ConfigureAwait(false);
        await using var command = contactDatabase.Connection.CreateCommand();
        command.CommandText = hasRemark ? "SELECT UsrName, NickName, ConRemark FROM Friend;" : "SELECT UsrName, NickName FROM Friend;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Every row is counted, while decoded identifiers count only rows that yield a
            // non-blank user name.
            _contactRowsRead++;
            var userName = ReadWeChatString(reader, 0);
            if (userName is null || string.IsNullOrWhiteSpace(userName)) continue;
            _contactIdentifiersDecoded++;
            var nickname = ReadWeChatString(reader, 1);
            var remark = hasRemark ? ReadWeChatString(reader, 2) : null;
            // A non-blank remark wins over the nickname; if both are blank, AddContact stores no
            // display name.
            var displayName = !string.IsNullOrWhiteSpace(remark) ? remark : nickname;
            AddContact(userName, displayName);
        }
    }

    private async Task LoadModernContactsAsync(MessengerSqliteDatabase contactDatabase, CancellationToken cancellationToken)
    {
        // The dbContactRemark field is a protobuf frame containing nickname,
        // alias and remark; prefer the remark when present, then the nickname.
        await using var command = contactDatabase.Connection.CreateCommand();
        command.CommandText = "SELECT userName, dbContactRemark FROM Friend;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            _contactRowsRead++;
            var userName = ReadWeChatString(reader, 0);
            if (userName is null || string.IsNullOrWhiteSpace(userName)) continue;
            _contactIdentifiersDecoded++;
            // The priority is remark, then nickname, then alias; a NULL column decodes to three
            // nulls.
            var remark = DecodeModernContactRemark(reader.IsDBNull(1) ? null : reader.GetValue(1));
            var displayName = FirstNonBlank(remark.Remark, remark.Nickname, remark.Alias);
            AddContact(userName, displayName);
        }
    }

    /// <summary>
    /// The first contact for a key is kept unless it has no display name and the new one does:
    /// "alice" without a name followed by "alice" named "Alice" is replaced, but a later "alice"
    /// named "Al" is not.
    /// </summary>
    private void AddContact(string userName, string? displayName)
    {
        var contact = new Contact(userName, string.IsNullOrWhiteSpace(displayName) ? null : displayName);
        // The hash is taken from the exact user name, so two spellings that differ only in case
        // hash differently even though both maps ignore case.
        var hashKey = ComputeConversationHash(userName);
        if (!_contacts.TryGetValue(hashKey, out var existing) || (string.IsNullOrWhiteSpace(existing.DisplayName) && !string.IsNullOrWhiteSpace(displayName)))
            _contacts[hashKey] = contact;
        if (!_contactsByUserName.TryGetValue(userName, out existing) || (string.IsNullOrWhiteSpace(existing.DisplayName) && !string.IsNullOrWhiteSpace(displayName)))
            _contactsByUserName[userName] = contact;
    }

    /// <summary>
    /// Decodes WeChat 8/9's local <c>Friend.dbContactRemark</c> protobuf enough
    /// to recover the labels the app itself presents: nickname, alias and remark.
    /// This is a bounded string-only reader; unknown fields are skipped.
    /// </summary>
    internal static WeChatContactRemark DecodeModernContactRemark(object? value)
    {
        // Any value that is not a byte array, is empty or is over 64 KiB decodes to three nulls.
        if (value is not byte[] bytes || bytes.Length == 0 || bytes.Length > 64 * 1024)
            return new WeChatContactRemark(null, null, null);
        string? nickname = null, alias = null, remark = null;
        var cursor = 0;
        while (cursor < bytes.Length)
        {
            // Decoding stops at the first key that cannot be read, keeping the fields already
            // found.
            if (!TryReadVarint(bytes, ref cursor, out var key)) break;
            // The field number is the key shifted right by three; the cast is checked, so a field
            // number beyond int range throws OverflowException.
            var field = checked((int)(key >> 3));
            // Only length-delimited fields (wire type 2) are read; any other wire type, or a
            // length running past the buffer, ends decoding. The bytes 0x0A 0x03 'B' 'o' 'b' give
            // key 10, field 1, length 3, nickname "Bob".
            if ((key & 7) != 2 || !TryReadVarint(bytes, ref cursor, out var length) || length > (ulong)(bytes.Length - cursor)) break;
            var end = cursor + (int)length;
            // Trailing NUL characters are removed from each string.
            var text = Encoding.UTF8.GetString(bytes, cursor, (int)length).TrimEnd('\0');
            cursor = end;
            // A blank string never clears an earlier value, and a later non-blank value for the
            // same field replaces it.
            if (string.IsNullOrWhiteSpace(text)) continue;
            switch (field)
            {
                case 1: nickname = text; break;
                case 2: alias = text; break;
                case 3: remark = text; break;
            }
        }
        return new WeChatContactRemark(nickname, alias, remark);
    }

    /// <summary>
    /// Reads base-128 groups, low bits first: 0xAC 0x02 gives 0x2C plus 0x02 shifted left by 7,
    /// which is 44 + 256 = 300. It returns false when the bytes end mid-value or after ten groups,
    /// and the offset has moved either way.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> bytes, ref int offset, out ulong value)
    {
        value = 0;
        for (var shift = 0; shift < 64 && offset < bytes.Length; shift += 7)
        {
            var current = bytes[offset++];
            value |= (ulong)(current & 0x7F) << shift;
            if ((current & 0x80) == 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Human-facing conversation/contact label: the display name, else a
    /// human-readable user name.
    /// </summary>
    private static string? ContactIdentity(Contact? contact)
    {
        // A non-blank display name comes first; otherwise the user name is used only if it reads
        // as a human alias, so unnamed contacts with internal ids give null.
        if (!string.IsNullOrWhiteSpace(contact?.DisplayName))
            return contact.DisplayName;
        var userName = contact?.UserName;
        return IsHumanReadableUserName(userName) ? userName : null;
    }

    private static bool IsHumanReadableUserName(string? value)
    {
        // Internal-looking ids are rejected: the "wxid_" prefix, the "@chatroom" and "@openim"
        // suffixes, and strings of 32 or more characters made only of hex digits.
        if (string.IsNullOrWhiteSpace(value)
            || value.StartsWith("wxid_", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith("@chatroom", StringComparison.OrdinalIgnoreCase)
            || value.EndsWith("@openim", StringComparison.OrdinalIgnoreCase)) return false;
        // A 32-character all-hex string is rejected, while a short alias such as "john_doe" is
        // accepted.
        return value.Length >= 32 ? !value.All(Uri.IsHexDigit) : true;
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, or null if none is.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Counts are formatted with invariant group separators, so 1234 rows read as "1,234 rows".
    /// </summary>
    private string IdentityDiagnostic() =>
        string.Create(CultureInfo.InvariantCulture, $"Identity mapping: {_contactDatabases.Count:N0} contact stores, {_contactRowsRead:N0} rows, {_contactIdentifiersDecoded:N0} decoded identifiers, {_resolvedConversationCount:N0} of {_conversations.Count:N0} conversations matched, {_resolvedDisplayNameCount:N0} display names recovered.");

    private static async Task<bool> HasColumnAsync(MessengerSqliteDatabase database, string table, string column, CancellationToken cancellationToken)
    {
        await using var command = database.Connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM pragma_table_xinfo($table) WHERE name = $column LIMIT 1;";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$column", column);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
    }

    private static string? ReadWeChatString(SqliteDataReader reader, int ordinal)
    {
        // SQL NULL gives null.
        if (reader.IsDBNull(ordinal)) return null;
        var value = reader.GetValue(ordinal);
        // Text comes back as is and blobs up to 64 KiB are read as UTF-8; longer blobs and other
        // types give null.
        var text = value switch
        {
            string s => s,
            byte[] bytes when bytes.Length <= 64 * 1024 => Encoding.UTF8.GetString(bytes),
            _ => null,
        };
        // Only NUL characters are trimmed, after the blank check, so a value made only of NULs
        // comes back as an empty string, which the contact loaders then skip.
        return string.IsNullOrWhiteSpace(text) ? null : text.TrimEnd('\0');
    }

    /// <summary>
    /// Gives 32 lowercase hex characters, the same form as a table's ConversationHash.
    /// </summary>
    private static string ComputeConversationHash(string userName)
        => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(userName))).ToLowerInvariant();

    /// <summary>
    /// Unread count, pin, mute and archive are not read from the store and are reported as zero or
    /// false; the placeholder title gives no participants.
    /// </summary>
    private ConversationSummary ToConversation(ConversationRow row) => new(
        Id: row.Id,
        ParentNodeId: "inbox",
        Title: row.Title,
        Participants: row.Title == "Unnamed WeChat chat" ? [] : [row.Title],
        AvatarMediaId: null,
        LatestEventTime: FromWeChatTime(row.RawTime),
        LatestEventPreview: row.Preview,
        UnreadCount: 0,
        IsPinned: false,
        IsMuted: false,
        IsArchived: false,
        Draft: null,
        Completeness: MessengerCompleteness.CompleteLocalStore,
        AppFields: ConversationFields(row),
        Kind: row.IsGroup ? MessengerConversationKind.Group : MessengerConversationKind.Direct);

    private async Task<StoredAppFiles?> FindStoredAppFilesAsync(ConversationRow conversation, MessageRow row, CancellationToken cancellationToken)
    {
        // With no media root for the table's database there is nothing to look up.
        var root = conversation.Table.DatabaseIndex < _mediaRoots.Count ? _mediaRoots[conversation.Table.DatabaseIndex] : null;
        if (root is null) return null;
        // A card can keep its cover picture at OpenData/<chat>/<id>.pic_thum;
        // a card without a readable app message may keep the shared file
        // itself beside it, named with the file's own extension.
        var relative = string.Create(CultureInfo.InvariantCulture, $"{root.AccountRoot}OpenData/{conversation.Table.ConversationHash}/{row.LocalId}");
        var picture = await _catalog.FindAsync(root.Domain, relative + ".pic_thum", cancellationToken).ConfigureAwait(false);
        var hasPicture = picture is { IsLeaf: true };
        string? fileExtension = null;
        // The payload is decoded and parsed again here; only when no app message can be read are
        // the 32 extensions tried in order, one catalog lookup each, stopping at the first file.
        if (AppMessage.Read(ParseXml(WeChatMessagePayloadDecoder.Decode(row.Payload))) is null)
        {
            foreach (var extension in SharedFileExtensions)
            {
                var extended = await _catalog.FindAsync(root.Domain, relative + "." + extension, cancellationToken).ConfigureAwait(false);
                if (extended is not { IsLeaf: true }) continue;
                fileExtension = extension;
                break;
            }
        }
        // Null when neither a cover picture nor a shared file was found.
        return hasPicture || fileExtension is not null ? new StoredAppFiles(fileExtension, hasPicture) : null;
    }

    private TimelineEvent ToTimeline(ConversationRow conversation, MessageRow row, StoredAppFiles? stored = null)
    {
        // DecodeWithState also reports the payload state, which is recorded in the fields and
        // decides the compressed-frame notice.
        var decoded = WeChatMessagePayloadDecoder.DecodeWithState(row.Payload);
        var payload = decoded.Text;
        // Group messages from others carry a "sender:\n" prefix, which becomes the sender and is
        // cut from the body.
        var (groupSender, body) = SplitGroupSender(payload, conversation.IsGroup, row.FromOwner);
        // Own messages have no sender id; in a direct chat, or a group row without a prefix, the
        // id is the conversation's user name.
        var sender = row.FromOwner ? null : groupSender ?? conversation.UserName;
        // A group sender is named through the contacts; a direct chat uses the conversation title
        // unless it is the unnamed placeholder.
        var senderLabel = row.FromOwner ? null : conversation.IsGroup ? ResolveGroupSender(groupSender)
            : conversation.Title == "Unnamed WeChat chat" ? null : conversation.Title;
        var senderAddress = row.FromOwner ? null : conversation.IsGroup
            ? HumanReadableAddress(groupSender) : HumanReadableAddress(conversation.UserName);
        // Plain text rows (type 1) are never parsed as XML.
        var xml = row.Type == 1 ? null : ParseXml(payload);
        var app = row.Type == 49 ? AppMessage.Read(xml) : null;
        // A type 49 row with no readable app message but a shared file found beside it becomes a
        // file attachment.
        var storedFileCard = app is null && stored?.FileExtension is not null;
        var eventKind = storedFileCard ? TimelineEventKind.Attachment : EventKind(row.Type, app);
        var attachmentContents = new List<MessageAttachmentContent>();
        // A stored file card never has an inline AppMessage - nothing else
        // classifies it - so it's attachment media, not generic content.
        var mediaKind = storedFileCard ? WeChatMediaKind.File : MediaKindOf(row.Type, app);
        if (mediaKind is { } kind)
        {
            // The media id has the form "wechat:<hash>:<localId>", so the same row always maps to
            // the same id when a page is reloaded.
            var mediaId = "wechat:" + conversation.Table.ConversationHash + ":" + row.LocalId.ToString(CultureInfo.InvariantCulture);
            var root = conversation.Table.DatabaseIndex < _mediaRoots.Count ? _mediaRoots[conversation.Table.DatabaseIndex] : null;
            var extension = kind is not WeChatMediaKind.File ? null
                : app?.FileExtension ?? stored?.FileExtension;
            var checksum = kind is not WeChatMediaKind.Sticker ? null : app?.StickerChecksum ?? StickerChecksum(xml);
            // The server id names the file when it is non-zero, otherwise the local id does.
            var fileName = MediaName(kind, row.ServerId != 0 ? row.ServerId : row.LocalId, extension, app?.Title);
            var mime = MediaMime(kind, extension);
            // The reference is registered on every build of the event, so the media map fills as
            // timelines are paged.
            _media[mediaId] = new MediaReference(fileName, mime, root, conversation.Table.ConversationHash, row.LocalId, kind, extension, checksum);
            var mediaFields = new Dictionary<string, string>(StringComparer.Ordinal) { ["mediaLabel"] = MediaLabel(kind) };
            // Only photos and videos get a preview companion, stored under the id plus ":poster".
            if (kind is WeChatMediaKind.Photo or WeChatMediaKind.Video)
            {
                // A low-quality companion frame gives hosts one bounded preview
                // without loading or decoding the full camera original.
                var previewId = mediaId + PosterSuffix;
                // The preview name keeps the stem: "image-900.jpg" becomes
                // "image-900-preview.jpg".
                _media[previewId] = new MediaReference(Path.GetFileNameWithoutExtension(fileName) + "-preview.jpg", "image/jpeg", root, conversation.Table.ConversationHash,
                    row.LocalId, kind is WeChatMediaKind.Video ? WeChatMediaKind.VideoPoster : WeChatMediaKind.PhotoPreview, null, null);
                mediaFields["previewMediaId"] = previewId;
            }
            // The caption is the app message title when there is one, else the first text found in
            // the XML.
            attachmentContents.Add(new MessageAttachmentContent(mediaId, fileName, mime, null, app is not null ? app.Title : ExtractXmlText(xml, payload), mediaFields));
        }
        else if (stored is { HasPicture: true })
        {
            // The card's own cover picture; ":card" keeps its media id apart
            // from any file attachment of the same row.
            var coverId = "wechat:" + conversation.Table.ConversationHash + ":" + row.LocalId.ToString(CultureInfo.InvariantCulture) + ":card";
            // Named with the server id when non-zero, else the local id, as "link-<id>.jpg".
            var coverName = "link-" + (row.ServerId != 0 ? row.ServerId : row.LocalId).ToString(CultureInfo.InvariantCulture) + ".jpg";
            _media[coverId] = new MediaReference(coverName, "image/jpeg",
                conversation.Table.DatabaseIndex < _mediaRoots.Count ? _mediaRoots[conversation.Table.DatabaseIndex] : null,
                conversation.Table.ConversationHash, row.LocalId, WeChatMediaKind.CardPicture, null, null);
            attachmentContents.Add(new MessageAttachmentContent(coverId, coverName, "image/jpeg", null, null,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["mediaLabel"] = "Link preview" }));
        }
        // Text rows keep the body, app messages give their own display text, notices use
        // SystemNoticeText, and the rest take the first text found in the XML.
        var text = row.Type == 1 ? body
            : app is not null ? app.DisplayText(attachmentContents.Count > 0 && eventKind == TimelineEventKind.Attachment)
            : eventKind == TimelineEventKind.SystemNotice ? SystemNoticeText(xml, body)
            : ExtractXmlText(xml, payload);
        // A notice with no extractable text falls back to the raw body.
        if (eventKind == TimelineEventKind.SystemNotice && string.IsNullOrWhiteSpace(text))
            text = body;
        text = WeChatEmoji.Replace(text);
        // Dictionary-required frames can decode to an empty text event; only
        // a genuinely nothing-readable event gets the explanatory notice.
        var unreadableFrame = string.IsNullOrWhiteSpace(text) && decoded.State == WeChatPayloadState.DictionaryRequired
            && attachmentContents.Count == 0
            && eventKind is TimelineEventKind.Message or TimelineEventKind.SystemNotice or TimelineEventKind.Unknown;
        if (unreadableFrame) text = CompressedMessageText;
        // The same dictionary serves as both the content fields and the app fields of the event.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["messageType"] = row.Type.ToString(CultureInfo.InvariantCulture),
            ["status"] = row.Status.ToString(CultureInfo.InvariantCulture),
            ["payloadState"] = PayloadStateName(decoded.State),
        };
        if (app is not null) fields["appMessageType"] = app.Type.ToString(CultureInfo.InvariantCulture);
        // Only type 49 rows that became notices get a label, which is "Shared item" when no app
        // message was read.
        if (eventKind == TimelineEventKind.SystemNotice && row.Type == 49)
            fields["contentLabel"] = AppMessage.Label(app?.Type);
        // The event id "<databaseIndex>:<hash>:<localId>" differs from the media id and stays
        // distinct across databases that hold the same chat hash.
        return new TimelineEvent(
            Id: string.Create(CultureInfo.InvariantCulture, $"{conversation.Table.DatabaseIndex}:{conversation.Table.ConversationHash}:{row.LocalId}"),
            ConversationId: conversation.Id,
            Kind: eventKind,
            Timestamp: FromWeChatTime(row.RawTime),
            SenderId: sender,
            SenderDisplayName: senderLabel,
            IsFromOwner: row.FromOwner,
            Content: new MessageContent(text, [], ExtractLinks(text), [], attachmentContents, null, fields),
            RelatedEventId: null, IsEdited: false, IsDeleted: false, ExpiresAt: null, AppFields: fields,
            DeliveredAt: null, ReadAt: null, SenderAddress: senderAddress, IsStarred: false);
    }

    /// <summary>
    /// Conversation fields: the group flag, an unread state that is not
    /// retained, and a readable address when it differs from the title.
    /// </summary>
    private static Dictionary<string, string> ConversationFields(ConversationRow row)
    {
        // Unread state is always reported as "not-retained".
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["isGroup"] = row.IsGroup.ToString(CultureInfo.InvariantCulture),
            ["unreadState"] = "not-retained",
        };
        // Groups never expose an address.
        var address = row.IsGroup ? null : HumanReadableAddress(row.UserName);
        // The address is added only when it differs from the title ignoring case, so an alias
        // already used as the title is not repeated.
        if (address is not null && !string.Equals(address, row.Title, StringComparison.OrdinalIgnoreCase))
            fields["address"] = address;
        return fields;
    }

    /// <summary>
    /// Human-readable account aliases (never <c>wxid_</c> object ids) may be
    /// exposed as a copyable address when distinct from the display label.
    /// </summary>
    private static string? HumanReadableAddress(string? value) =>
        IsHumanReadableUserName(value) ? value : null;

    /// <summary>
    /// Resolves a group member's account name, taken from the message's sender
    /// prefix, to a display name through the loaded contacts.
    /// </summary>
    private string? ResolveGroupSender(string? sender)
    {
        // A known member uses its contact label; an unknown one shows only if its account name
        // reads as a human alias.
        if (string.IsNullOrWhiteSpace(sender)) return null;
        return _contactsByUserName.TryGetValue(sender, out var contact) ? ContactIdentity(contact) : (IsHumanReadableUserName(sender) ? sender : null);
    }

    /// <summary>
    /// Column order must match the timeline SELECT. A Des value of 0 marks the owner's own message,
    /// and NULL also reads as 0, so as owned.
    /// </summary>
    private static MessageRow ReadMessage(SqliteDataReader reader) => new(
        GetInt64(reader, 0), GetInt64(reader, 1), GetInt64(reader, 2), GetInt64(reader, 3) == 0,
        GetInt64(reader, 4), GetInt64(reader, 5), reader.IsDBNull(6) ? null : reader.GetValue(6));

    /// <summary>
    /// A linear scan of the index; an unknown id throws ArgumentException.
    /// </summary>
    private ConversationRow FindConversation(string id) => _conversations.FirstOrDefault(row => row.Id.Equals(id, StringComparison.Ordinal))
        ?? throw new ArgumentException("The WeChat conversation identifier is invalid.", nameof(id));

    /// <summary>
    /// For database 0 and hash h the id is "0:h".
    /// </summary>
    private static string ConversationId(WeChatMessageTable table)
        => string.Create(CultureInfo.InvariantCulture, $"{table.DatabaseIndex}:{table.ConversationHash}");

    /// <summary>
    /// Newest time first, then the higher local id, then ascending ordinal id to break full ties;
    /// IsAfter must keep exactly this order.
    /// </summary>
    private static int CompareConversations(ConversationRow left, ConversationRow right)
    {
        var time = right.RawTime.CompareTo(left.RawTime);
        if (time != 0) return time;
        var cursor = right.LatestLocalId.CompareTo(left.LatestLocalId);
        return cursor == 0 ? string.CompareOrdinal(left.Id, right.Id) : cursor;
    }

    /// <summary>
    /// True when the row sorts after the cursor: older time, or the same time and a lower local id,
    /// or both equal and an id that sorts later.
    /// </summary>
    private static bool IsAfter(ConversationRow row, ConversationCursor cursor) =>
        row.RawTime < cursor.RawTime || (row.RawTime == cursor.RawTime && (
            row.LatestLocalId < cursor.LocalId || (row.LatestLocalId == cursor.LocalId && string.CompareOrdinal(row.Id, cursor.Id) > 0)));

    private static MessengerCursor ToConversationCursor(ConversationRow row)
    {
        // The id itself contains ':', so '|' separates the three parts before base64 encoding.
        var raw = string.Create(CultureInfo.InvariantCulture, $"{row.RawTime}|{row.LatestLocalId}|{row.Id}");
        return new MessengerCursor(Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)));
    }

    private static ConversationCursor ParseConversationCursor(MessengerCursor cursor)
    {
        try
        {
            // Split keeps at most three parts, so everything after the second '|' is the id;
            // invalid base64 raises FormatException, which becomes ArgumentException below.
            var values = Encoding.UTF8.GetString(Convert.FromBase64String(cursor.Token)).Split('|', 3);
            if (values.Length == 3 && long.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var time)
                && long.TryParse(values[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                return new ConversationCursor(time, id, values[2]);
        }
        catch (FormatException) { }
        throw new ArgumentException("The WeChat conversation cursor is invalid.", nameof(cursor));
    }

    /// <summary>
    /// Message cursors are plain "time:localId" text, not base64.
    /// </summary>
    private static MessengerCursor ToMessageCursor(MessageRow row)
        => new(string.Create(CultureInfo.InvariantCulture, $"{row.RawTime}:{row.LocalId}"));

    private static MessageCursor ParseMessageCursor(MessengerCursor cursor)
    {
        // NumberStyles.Integer accepts a sign, so negative values parse; anything but exactly two
        // numeric parts throws.
        var values = cursor.Token.Split(':');
        if (values.Length == 2 && long.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var time)
            && long.TryParse(values[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return new MessageCursor(time, id);
        throw new ArgumentException("The WeChat message cursor is invalid.", nameof(cursor));
    }

    /// <summary>
    /// "wxid_x:\nhello" gives sender "wxid_x" and body "hello"; a separator at position 0 or at 256
    /// or beyond leaves the text whole.
    /// </summary>
    private static (string? Sender, string Body) SplitGroupSender(string value, bool group, bool fromOwner)
    {
        if (!group || fromOwner || string.IsNullOrEmpty(value)) return (null, value);
        var separator = value.IndexOf(":\n", StringComparison.Ordinal);
        return separator > 0 && separator < 256 ? (value[..separator], value[(separator + 2)..]) : (null, value);
    }

    /// <summary>
    /// For type 49 the app subtype decides: 6, 8 and 74 are attachments, 1 and 57 are messages, and
    /// anything else, including a row with no readable app message, is a notice.
    /// </summary>
    private static TimelineEventKind EventKind(long type, AppMessage? app) => type switch
    {
        1 => TimelineEventKind.Message,
        3 or 34 or 43 or 47 or 62 => TimelineEventKind.Attachment,
        48 => TimelineEventKind.Location,
        49 => app?.Type is 6 or 8 or 74 ? TimelineEventKind.Attachment : app?.Type is 1 or 57 ? TimelineEventKind.Message : TimelineEventKind.SystemNotice,
        50 or 51 => TimelineEventKind.Call,
        53 => TimelineEventKind.SystemNotice,
        10000 => TimelineEventKind.SystemNotice,
        10002 => TimelineEventKind.SystemNotice,
        _ => TimelineEventKind.Unknown,
    };

    /// <summary>
    /// Type 49 maps to a file for subtypes 6 and 74 and a sticker for 8; other rows have no media
    /// unless ToTimeline finds a stored file.
    /// </summary>
    private static WeChatMediaKind? MediaKindOf(long type, AppMessage? app) => type switch
    {
        3 => WeChatMediaKind.Photo,
        34 => WeChatMediaKind.Voice,
        43 or 62 => WeChatMediaKind.Video,
        47 => WeChatMediaKind.Sticker,
        49 => app?.Type is 6 or 74 ? WeChatMediaKind.File : app?.Type is 8 ? WeChatMediaKind.Sticker : null,
        _ => null,
    };

    private static string? MediaMime(WeChatMediaKind kind, string? fileExtension) => kind switch
    {
        WeChatMediaKind.Photo => "image/jpeg",
        WeChatMediaKind.Voice => "audio/silk",
        WeChatMediaKind.Video => "video/mp4",
        WeChatMediaKind.Sticker => "image/*",
        _ => MessengerReaderSupport.MimeFromName(fileExtension is null ? null : "file." + fileExtension) ?? "application/octet-stream",
    };

    /// <summary>
    /// These names are stored in the "payloadState" field of every event.
    /// </summary>
    private static string PayloadStateName(WeChatPayloadState state) => state switch
    {
        WeChatPayloadState.PlainText => "plain-text",
        WeChatPayloadState.DecodedZstandard => "decoded-zstandard",
        WeChatPayloadState.DictionaryRequired => "dictionary-required",
        WeChatPayloadState.UnsupportedBinary => "unsupported-binary",
        WeChatPayloadState.Invalid => "invalid-compressed-payload",
        WeChatPayloadState.TooLarge => "payload-over-safety-limit",
        _ => "unknown",
    };

    /// <summary>
    /// Every kind not listed, including File, is labelled "Shared file".
    /// </summary>
    private static string MediaLabel(WeChatMediaKind kind) => kind switch
    {
        WeChatMediaKind.Photo => "Photo",
        WeChatMediaKind.Voice => "Voice message",
        WeChatMediaKind.Video => "Video",
        WeChatMediaKind.Sticker => "Sticker",
        _ => "Shared file",
    };

    private static string MediaName(WeChatMediaKind kind, long id, string? fileExtension, string? title)
    {
        // The sender's own file name beats a synthesised "attachment-<n>".
        var name = title?.Trim().TrimEnd('.');
        // A file title is used only if it is 1 to 200 characters with no character that
        // Path.GetInvalidFileNameChars reports: "Report" with "pdf" becomes "Report.pdf",
        // "Report.pdf" stays, and a title containing such a character falls back to
        // "attachment-<id>.pdf".
        if (kind == WeChatMediaKind.File && name is { Length: > 0 and <= 200 }
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            return fileExtension is null || name.EndsWith('.' + fileExtension, StringComparison.OrdinalIgnoreCase) ? name : name + "." + fileExtension;
        return kind switch
        {
            WeChatMediaKind.Photo => $"image-{id}.jpg",
            WeChatMediaKind.Voice => $"voice-{id}.aud",
            WeChatMediaKind.Video => $"video-{id}.mp4",
            WeChatMediaKind.Sticker => $"sticker-{id}",
            _ => fileExtension is null ? $"attachment-{id}" : $"attachment-{id}.{fileExtension}",
        };
    }

    /// <summary>
    /// Backup paths to try for a media reference, best copy first. Sticker
    /// cache folders vary by version, so they are searched explicitly from
    /// this message account's root.
    /// </summary>
    private static IEnumerable<MediaCandidate> Candidates(MediaReference reference, MediaRoot root)
    {
        // For photo 42 in chat h under root R the order is R + "Img/h/42.pic_hd", then ".pic",
        // then ".pic_mid" and ".pic_thum", the last two reported as Missing with an explanation.
        var id = reference.LocalId.ToString(CultureInfo.InvariantCulture);
        var chat = reference.ConversationHash;
        var account = root.AccountRoot;
        var preview = Path.GetFileNameWithoutExtension(reference.FileName) + "-preview.jpg";
        // Kinds without a case, a sticker with no checksum and a file with no extension yield no
        // candidates.
        switch (reference.Kind)
        {
            case WeChatMediaKind.Photo:
                yield return new MediaCandidate($"{account}Img/{chat}/{id}.pic_hd");
                yield return new MediaCandidate($"{account}Img/{chat}/{id}.pic");
                yield return new MediaCandidate($"{account}Img/{chat}/{id}.pic_mid", MessengerMediaState.Missing,
                    Explanation: "Only WeChat's reduced copy of this photo is in the backup.");
                yield return new MediaCandidate($"{account}Img/{chat}/{id}.pic_thum", MessengerMediaState.Missing,
                    Explanation: "Only WeChat's small preview of this photo is in the backup.");
                break;
            case WeChatMediaKind.Voice:
                yield return new MediaCandidate($"{account}Audio/{chat}/{id}.aud");
                break;
            case WeChatMediaKind.Video:
                yield return new MediaCandidate($"{account}Video/{chat}/{id}.mp4");
                yield return new MediaCandidate($"{account}Video/{chat}/{id}.mp4_temp", MessengerMediaState.Missing,
                    FileName: Path.GetFileNameWithoutExtension(reference.FileName) + "-partial.mp4", MimeType: "video/mp4",
                    Explanation: "Only the part of this video that WeChat had downloaded is in the backup.");
                yield return new MediaCandidate($"{account}Video/{chat}/{id}.video_thum.hd", MessengerMediaState.Missing, preview, "image/jpeg",
                    "Only a still frame of this video is in the backup.");
                yield return new MediaCandidate($"{account}Video/{chat}/{id}.video_thum", MessengerMediaState.Missing, preview, "image/jpeg",
                    "Only a still frame of this video is in the backup.");
                break;
            case WeChatMediaKind.VideoPoster:
                yield return new MediaCandidate($"{account}Video/{chat}/{id}.video_thum.hd");
                yield return new MediaCandidate($"{account}Video/{chat}/{id}.video_thum");
                break;
            // A link card's cover picture.
            case WeChatMediaKind.CardPicture:
                yield return new MediaCandidate($"{account}OpenData/{chat}/{id}.pic_thum");
                break;
            case WeChatMediaKind.PhotoPreview:
                yield return new MediaCandidate($"{account}Img/{chat}/{id}.pic_mid");
                yield return new MediaCandidate($"{account}Img/{chat}/{id}.pic_thum");
                break;
            case WeChatMediaKind.Sticker when reference.Checksum is { } checksum:
                // Each sticker folder is tried before any preview folder, so a full copy anywhere
                // wins over a thumbnail.
                foreach (var folder in StickerFolders(root)) yield return new MediaCandidate(folder + checksum + ".pic");
                foreach (var previewFolder in StickerPreviewFolders(root)) yield return new MediaCandidate(previewFolder + checksum + ".pic.thumb", MessengerMediaState.Missing,
                    Explanation: "Only WeChat's small preview of this sticker is in the backup.");
                break;
            // WeChat names the local copy of a shared file "<localId>.<extension>".
            case WeChatMediaKind.File when reference.FileExtension is { } extension:
                yield return new MediaCandidate($"{account}OpenData/{chat}/{id}.{extension}");
                break;
        }
    }

    private static IEnumerable<string> StickerFolders(MediaRoot root)
    {
        // These first folders sit at the domain root, not under the account root, so they apply to
        // every account.
        yield return "Library/WechatPrivate/emoticonPIC/";
        yield return "Library/WechatPrivate/emoticonAutoClean/";
        // Account-specific folders are added only when the account root names a 32-hex account.
        if (root.AccountName is { } account)
        {
            yield return $"Library/WechatPrivate/{account}/emoticonPIC/";
            yield return $"Library/WechatPrivate/{account}/emoticonAutoClean/";
            yield return root.AccountRoot + "Stickers/";
        }
    }

    private static IEnumerable<string> StickerPreviewFolders(MediaRoot root)
    {
        yield return "Library/WechatPrivate/emoticonThumb/";
        if (root.AccountName is { } account) yield return $"Library/WechatPrivate/{account}/emoticonThumb/";
    }

    /// <summary>
    /// WeChat keeps the account root either at the backup root or in the
    /// directory that holds the account's DB folder.
    /// </summary>
    internal static string? AccountRoot(string relativePath)
    {
        // A path starting with "DB/" puts the account at the domain root and gives an empty root.
        if (string.IsNullOrEmpty(relativePath)) return null;
        if (relativePath.StartsWith("DB/", StringComparison.Ordinal)) return string.Empty;
        var marker = relativePath.IndexOf("/DB/", StringComparison.Ordinal);
        // The root keeps its trailing slash so media paths can be appended directly; a path with
        // no "/DB/" segment gives null.
        return marker < 0 ? null : relativePath[..(marker + 1)];
    }

    internal static string? AccountName(string accountRoot)
    {
        // An account root of the form "Documents/<32-hex>/" names the account.
        var parts = accountRoot.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only exactly "Documents/<32 hex digits>" after splitting qualifies; an empty root gives
        // no parts and so null.
        if (parts.Length == 2 && parts[0] == "Documents" && parts[1].Length == 32 && parts[1].All(char.IsAsciiHexDigit))
            return parts[1];
        return null;
    }

    /// <summary>
    /// Uses the md5 attribute of the first "emoji" element found anywhere in the message XML.
    /// </summary>
    private static string? StickerChecksum(XElement? xml) =>
        NormalizeChecksum(xml?.DescendantsAndSelf().FirstOrDefault(element => element.Name.LocalName == "emoji")?.Attribute("md5")?.Value);

    private static string? NormalizeChecksum(string? value)
    {
        var text = value?.Trim();
        // Trimmed, exactly 32 hex digits, returned in lowercase; any other value gives null.
        return text is { Length: 32 } && text.All(char.IsAsciiHexDigit) ? text.ToLowerInvariant() : null;
    }

    private static string? SystemNoticeText(XElement? xml, string raw)
    {
        // Prefer a text-bearing leaf element; a container's value would join
        // the text of all its children.
        if (xml is not null)
        {
            // Only descendants are searched, not the root itself; the first non-empty value
            // without a '<' wins.
            var literal = xml.Descendants().Where(element =>
                element.Name.LocalName is "replacemsg" or "plain" or "content" or "text" or "title")
                .Select(element => element.Value.Trim())
                .FirstOrDefault(candidate => candidate.Length > 0 && !candidate.Contains('<', StringComparison.Ordinal));
            if (literal is not null) return literal;
        }
        // Text with no markup is returned unchanged.
        if (string.IsNullOrWhiteSpace(raw) || !raw.Contains('<', StringComparison.Ordinal)) return raw;
        var bounded = raw.Length <= 8192 ? raw : raw[..8192];
        // Only the first 8192 characters are kept, tags with up to 2048 inner characters are
        // removed, so "<a>Hi</a>" gives "Hi"; a match over 100 ms throws
        // RegexMatchTimeoutException.
        var stripped = Regex.Replace(bounded, @"<[^<>]{0,2048}>", string.Empty, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Trim();
        return stripped.Length > 0 ? stripped : null;
    }

    private static string? Preview(long type, string value)
    {
        // Every text row is split as if it came from another group member, so a leading "name:\n"
        // prefix within 256 characters is dropped from the preview.
        var xml = type == 1 ? null : ParseXml(value);
        var app = type == 49 ? AppMessage.Read(xml) : null;
        // App messages preview their title, else their description; types 10000 and 10002 use the
        // notice text and others the first XML text.
        var text = type == 1 ? SplitGroupSender(value, true, false).Body : app is not null ? app.Title ?? app.Description : type is 10000 or 10002 ? SystemNoticeText(xml, value) : ExtractXmlText(xml, value);
        var emoji = WeChatEmoji.Replace(text);
        // A blank result is replaced by a fixed label for the row type, so a conversation preview
        // is never empty.
        if (!string.IsNullOrWhiteSpace(emoji))
            text = emoji;
        else text = type switch
        {
            3 => "Photo", 34 => "Voice message", 43 or 62 => "Video", 47 => "Sticker", 48 => "Location",
            49 => AppMessage.Label(app?.Type),
            50 or 51 => "Call",
            10000 => "System notice", 10002 => "System notice",
            _ => "Message",
        };
        return text;
    }

    /// <summary>Parses WeChat's app-message XML up to 2 MiB without treating
    /// XML markers that merely appear in ordinary message prose as markup.</summary>
    private static XElement? ParseXml(string value)
    {
        // Blank input gives null before anything is parsed.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Rows can contain ordinary text before the embedded XML, so parsing
        // starts at the first '<'.
        var start = value.IndexOf('<', StringComparison.Ordinal);
        // No '<', or more than 2 MiB from the first '<' onwards, gives null without parsing.
        if (start < 0 || value.Length - start > 2 * 1024 * 1024) return null;
        try
        {
            using var reader = new StringReader(value[start..]);
            using var xml = XmlReader.Create(reader, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2 * 1024 * 1024,
            });
            return XDocument.Load(xml, LoadOptions.None).Root;
        }
        catch (XmlException) { return null; }
    }

    private static string? ExtractXmlText(XElement? xml, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var start = value.IndexOf('<', StringComparison.Ordinal);
        // Without markup, or with more than 2 MiB from the first '<', the raw value is returned
        // cut to 4096 characters.
        if (start < 0 || value.Length - start > 2 * 1024 * 1024)
            return value.Length <= 4096 ? value : value[..4096];
        // Otherwise the first non-empty title, des, content, poiname or label element in document
        // order is used, the root included; a failed parse gives null.
        return xml?.DescendantsAndSelf().Where(element =>
                element.Name.LocalName is "title" or "des" or "content" or "poiname" or "label")
            .Select(element => element.Value.Trim())
            .FirstOrDefault(candidate => candidate.Length > 0);
    }

    private static IReadOnlyList<string> ExtractLinks(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var links = new List<string>();
        // Matches run to the next whitespace or angle bracket; duplicates are removed in order of
        // first appearance, and a match over 100 ms throws RegexMatchTimeoutException.
        links.AddRange(Regex.Matches(text, @"https?://[^\s<>]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))
            .Select(match => match.Value).Distinct(StringComparer.Ordinal));
        return links;
    }

    private static DateTimeOffset? FromWeChatTime(long value)
    {
        // WeChat historically uses Unix seconds (Cocoa seconds are about 31 years
        // lower) and newer databases may use milliseconds.
        try
        {
            // 1,700,000,000 reads as seconds, 1,700,000,000,000 as milliseconds, and 1,000,000,000
            // or below, including 0, gives no timestamp.
            return value > 100_000_000_000 ? DateTimeOffset.FromUnixTimeMilliseconds(value) : value > 1_000_000_000 ? DateTimeOffset.FromUnixTimeSeconds(value) : null;
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// SQL NULL reads as 0; any other stored value goes through Convert.ToInt64 with the invariant
    /// culture.
    /// </summary>
    private static long GetInt64(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    /// <summary>
    /// Only values below 1 are rejected; there is no upper bound.
    /// </summary>
    private static void ValidateLimit(int limit) => ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;
        // Waits for any in-flight timeline query so no connection is closed under it.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Contact databases close first, then message databases, each list in reverse order.
            foreach (var database in _contactDatabases.Reverse()) await database.DisposeAsync().ConfigureAwait(false);
            foreach (var database in _messageDatabases.Reverse()) await database.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
            // The semaphore is disposed after release, so later timeline calls fail on the
            // disposed gate.
            _gate.Dispose();
        }
    }

    /// <summary>
    /// Shared by every inbox node and never written.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyFields = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Extensions tried, in order, for a shared file stored beside a card
    /// that has no readable app message.
    /// </summary>
    private static readonly string[] SharedFileExtensions =
        ["pdf", "docx", "doc", "xlsx", "xls", "pptx", "ppt", "txt", "csv", "rtf", "zip", "rar", "7z",
         "jpg", "jpeg", "png", "gif", "heic", "mp4", "mov", "mp3", "m4a", "wav", "pages", "numbers", "key",
         "epub", "html", "json", "xml", "md", "apk"];

    /// <summary>
    /// DisplayName is null rather than blank, as AddContact normalises it.
    /// </summary>
    private sealed record Contact(string UserName, string? DisplayName);

    /// <summary>Human-readable labels decoded from WeChat 8/9 contact data.</summary>
    internal sealed record WeChatContactRemark(string? Nickname, string? Alias, string? Remark);
    /// <summary>
    /// RawTime and LatestLocalId come from the table's newest row and serve as the sort and cursor
    /// keys.
    /// </summary>
    private sealed record ConversationRow(string Id, WeChatMessageTable Table, string Title, string? UserName, long RawTime, long LatestLocalId, string Preview, bool IsGroup);
    /// <summary>
    /// Column values in timeline SELECT order, with Des already turned into FromOwner.
    /// </summary>
    private sealed record MessageRow(long LocalId, long ServerId, long RawTime, bool FromOwner, long Type, long Status, object? Payload);
    /// <summary>
    /// Decoded from the base64 conversation cursor; Id breaks ties between equal times and local
    /// ids.
    /// </summary>
    private sealed record ConversationCursor(long RawTime, long LocalId, string Id);
    /// <summary>
    /// Decoded from a "time:localId" message cursor.
    /// </summary>
    private sealed record MessageCursor(long RawTime, long LocalId);
    /// <summary>
    /// AccountRoot is either empty or ends in "/"; AccountName is set only for "Documents/&lt;32
    /// hex&gt;/" roots.
    /// </summary>
    private sealed record MediaRoot(string Domain, string AccountRoot, string? AccountName);
    /// <summary>
    /// FileName and MimeType are the fallbacks used when a found candidate or a sniff does not
    /// supply its own.
    /// </summary>
    private sealed record MediaReference(string FileName, string MimeType, MediaRoot? Root, string ConversationHash, long LocalId, WeChatMediaKind Kind, string? FileExtension, string? Checksum);
    private sealed record StoredAppFiles(string? FileExtension, bool HasPicture);
    /// <summary>
    /// Found candidates are Resolved unless they say otherwise; null name, type or explanation fall
    /// back to the reference's values.
    /// </summary>
    private sealed record MediaCandidate(string RelativePath, MessengerMediaState State = MessengerMediaState.Resolved, string? FileName = null, string? MimeType = null, string? Explanation = null);
    /// <summary>What a sniff tells about a backed-up photo or sticker: its
    /// real extension and MIME type, and, when known, the length of the HEIC
    /// picture it is repackaged as.</summary>
    private sealed record SniffedImage(string Extension, string MimeType, long? HeicLength = null);
    /// <summary>
    /// Read from the first "appmsg" element; Type is -1 when the type is missing or not a number.
    /// </summary>
    private sealed record AppMessage(int Type, string? Title, string? Description, string? Url, string? FileExtension, string? StickerChecksum)
    {
        // appmsg types with their own handling; other types fall through to
        // the generic handling.
        public const int Text = 1, File = 6, Sticker = 8, QuotedReply = 57, FileUpload = 74;

        public static AppMessage? Read(XElement? xml)
        {
            // The element may be the root or any descendant.
            var element = xml?.DescendantsAndSelf().FirstOrDefault(item => item.Name.LocalName == "appmsg");
            if (element is null) return null;
            var attachment = element.Elements().FirstOrDefault(item => item.Name.LocalName == "appattach");
            // The extension names the saved file, so it must stay short and
            // plain ASCII; anything else is dropped.
            var fileExtension = attachment is not null ? Value(attachment, "fileext")?.TrimStart('.') : null;
            // The url is kept below only if it uses http or https and is at most 2048 characters.
            var url = Value(element, "url");
            var type = int.TryParse(Value(element, "type"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedType) ? parsedType : -1;
            var title = Value(element, "title");
            var description = Value(element, "des");
            var safeUrl = url is { Length: > 0 and <= 2048 } && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) ? url : null;
            // ".PDF" becomes "pdf"; "tar.gz" is dropped because '.' is not a letter or digit, as
            // is anything over ten characters.
            return new AppMessage(type, title, description, safeUrl,
                fileExtension is { Length: > 0 and <= 10 } && fileExtension.All(char.IsAsciiLetterOrDigit) ? fileExtension.ToLowerInvariant() : null,
                NormalizeChecksum(attachment is null ? null : Value(attachment, "emoticonmd5")));
        }

        /// <summary>
        /// Also called with null, which gives "Shared item" like any unlisted type.
        /// </summary>
        public static string Label(int? type) => type switch
        {
            3 => "Music",
            4 => "Video link",
            5 => "Link",
            17 => "Live location",
            19 or 40 => "Chat history",
            2001 or 2003 => "Red packet",
            24 => "Note",
            33 or 36 => "Mini program",
            51 or 63 => "Channels video",
            53 => "Group note",
            87 => "Group announcement",
            2000 => "Money transfer",
            _ => "Shared item",
        };

        public string? DisplayText(bool hasAttachment)
        {
            // With an attachment, or for subtypes 1 and 57, only the title is shown, else the
            // description.
            if (hasAttachment || Type is 1 or 57) return Title ?? Description;
            var parts = new List<string>(3);
            if (Title is not null) parts.Add(Title);
            if (Description is not null && !string.Equals(Description, Title, StringComparison.Ordinal))
                parts.Add(Description.Length <= 600 ? Description : Description[..600] + "…");
            if (Url is not null) parts.Add(Url);
            return parts.Count > 0 ? string.Join('\n', parts) : null;
        }

        internal static string? Value(XElement parent, string name)
        {
            // Only direct children are searched and the first match by local name wins; an empty
            // trimmed value gives null.
            var value = parent.Elements().FirstOrDefault(element => element.Name.LocalName == name)?.Value.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>
    /// What kind of WeChat media a message row points at. <see cref="PhotoPreview"/>
    /// and <see cref="VideoPoster"/> are companion previews attached to the same
    /// message beside the full original.
    /// </summary>
    private enum WeChatMediaKind { Photo, Voice, Video, VideoPoster, PhotoPreview, CardPicture, Sticker, File }
}
