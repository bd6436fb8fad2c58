/*
 * Adapts a WhatsApp SQLite chat store, found in a backup, to the messenger adapter interface. The
 * async factory validates the schema profile, checks which optional tables and columns exist, and
 * loads contact names before it builds the adapter; the resulting feature flags then gate later
 * queries. Helpers for conversation rows and message rows classify broadcast lists and status
 * feeds, gather broadcast recipients and detect live-location media, querying ids in chunks of
 * 400. Two further column checks run on first use and are cached in nullable fields. Probe,
 * capability and node-listing calls answer from fixed data without touching the database.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class WhatsAppMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    private const long LocationType = 5;
    private const long StickerType = 15;
    private const string StickerLabel = "Sticker";
    private const string LiveLocationLabel = "Live location";
    /// <summary>
    /// Null means the column check has not run yet; after the first check the result is kept for
    /// the adapter's lifetime.
    /// </summary>
    private bool? _hasMediaOrigin;
    /// <summary>
    /// Same lazy pattern as the field above, for whether group-member rows carry a chat session
    /// column.
    /// </summary>
    private bool? _hasMemberSessions;
    public const string BundleIdentifier = "net.whatsapp.WhatsApp";
    public const string BusinessBundleIdentifier = "net.whatsapp.WhatsAppSMB";
    private readonly MessengerSqliteDatabase _database;
    private readonly WhatsAppSchemaProfile _profile;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    private readonly string _bundleIdentifier;
    private readonly WhatsAppContactNames _contactNames;
    private readonly AddressBookNames? _addressBook;
    private readonly bool _hasGroupMembers;
    private readonly bool _hasReceiptInfo;
    private readonly bool _hasMediaMetadata;
    private bool _disposed;

    internal static bool IsStatusFeed(string? jid)
        => string.Equals(jid?.Trim(), "status@broadcast", StringComparison.OrdinalIgnoreCase)
           || jid?.Trim().EndsWith("@status", StringComparison.OrdinalIgnoreCase) == true;

    internal static bool IsBroadcastList(string? jid)
        => jid?.Trim().EndsWith("@broadcast", StringComparison.OrdinalIgnoreCase) == true
           && !IsStatusFeed(jid);

    /// <summary>
    /// Collects, in at most two queries, the extra facts the chat list needs: recipients of
    /// broadcast-list chats, and which latest-message location media are live locations.
    /// </summary>
    private async Task<ChatListFacts> LoadChatListFactsAsync(
        IReadOnlyList<ConversationRow> rows,
        CancellationToken cancellationToken)
    {
        var broadcastIds = rows
            .Where(static row => IsBroadcastList(row.ContactJid))
            .Select(static row => row.Id)
            .ToArray();
        var liveMedia = rows
            .Where(static row => row.MessageType == LocationType && row.MediaId is not null)
            .Select(static row => row.MediaId!.Value)
            .ToArray();
        // When no row is a broadcast list or a location with media, the shared empty result is
        // returned and no query runs.
        if (broadcastIds.Length == 0 && liveMedia.Length == 0)
            return ChatListFacts.None;

        var recipients = await LoadBroadcastRecipientsAsync(broadcastIds, cancellationToken)
            .ConfigureAwait(false);
        var live = await LoadLiveLocationMediaAsync(liveMedia, cancellationToken).ConfigureAwait(false);
        return new ChatListFacts(recipients, live);
    }

    /// <summary>
    /// Returns a copy of the summary adjusted for broadcast lists and status feeds, with a
    /// live-location preview where it applies. AppFields is copied into a new dictionary rather
    /// than changed in place.
    /// </summary>
    private static ConversationSummary DescribeChatKind(
        ConversationSummary summary,
        ConversationRow row,
        ChatListFacts facts)
    {
        // The fallback titles below are only used when the chat has no usable partner name of its
        // own.
        var chatNameWasMissing = DisplayText(row.PartnerName, true) is null;
        if (IsBroadcastList(row.ContactJid))
        {
            var extra = new Dictionary<string, string>(summary.AppFields, StringComparer.Ordinal)
            {
                ["chatType"] = "broadcast",
            };
            var participants = summary.Participants;
            var title = chatNameWasMissing ? "Broadcast list" : summary.Title;
            // recipientCount counts every member row, including members with no resolvable name,
            // so it can exceed the number of names shown.
            if (facts.Recipients.TryGetValue(row.Id, out var recipients))
            {
                extra["recipientCount"] = recipients.Count.ToString(CultureInfo.InvariantCulture);
                if (recipients.Names.Count > 0)
                {
                    participants = recipients.Names;
                    if (chatNameWasMissing)
                    {
                        // Uses at most four names. For example, six recipients A to F give the
                        // title "A, B, C, D…".
                        title = string.Join(", ", recipients.Names.Take(4)) +
                                (recipients.Names.Count > 4 ? "…" : string.Empty);
                    }
                }
            }
            summary = summary with { Title = title, Participants = participants, AppFields = extra };
        }
        else if (IsStatusFeed(row.ContactJid))
        {
            summary = summary with
            {
                Title = chatNameWasMissing ? "Status updates" : summary.Title,
                AppFields = new Dictionary<string, string>(summary.AppFields, StringComparer.Ordinal)
                {
                    ["chatType"] = "status",
                },
            };
        }

        // The live-location label only replaces the preview when neither the latest text nor the
        // cached preview has displayable text, so real message text always wins.
        return row.MessageType == LocationType &&
               row.MediaId is { } mediaId &&
               facts.LiveLocationMedia.Contains(mediaId) &&
               DisplayText(row.LatestText, true) is null &&
               DisplayText(row.CachedPreview, true) is null
            ? summary with { LatestEventPreview = LiveLocationLabel }
            : summary;
    }

    /// <summary>
    /// Maps each broadcast-list session id to its deduplicated recipient names and total member
    /// count. Lists with no member rows are absent from the result rather than mapped to zero.
    /// </summary>
    private async Task<IReadOnlyDictionary<long, BroadcastRecipients>> LoadBroadcastRecipientsAsync(
        long[] lists,
        CancellationToken cancellationToken)
    {
        var found = new Dictionary<long, BroadcastRecipients>();
        // Without the group-member feature found at creation, no member query is attempted.
        if (lists.Length == 0 || !_hasGroupMembers)
            return found;
        _hasMemberSessions ??= await HasColumnsAsync(
            _database,
            "ZWAGROUPMEMBER",
            ["ZCHATSESSION"],
            cancellationToken)
            .ConfigureAwait(false);
        if (_hasMemberSessions != true)
            return found;

        var names = new Dictionary<long, List<string>>();
        var counts = new Dictionary<long, int>();
        // Each chunk gets a fresh command, so parameter names restart at $id0 and no single
        // statement carries more than 400 parameters.
        foreach (var chunk in lists.Chunk(400))
        {
            using var command = _database.Connection.CreateCommand();
            command.CommandText = "SELECT ZCHATSESSION, ZMEMBERJID, ZCONTACTNAME, ZFIRSTNAME\r\n" +
                                  "FROM ZWAGROUPMEMBER\r\n" +
                                  "WHERE ZCHATSESSION IN (" +
                                  IdParameters(command, chunk) +
                                  ")\r\nORDER BY ZCHATSESSION, Z_PK;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var owner = reader.GetInt64(0);
                counts[owner] = counts.GetValueOrDefault(owner) + 1;
                var address = GetText(reader, 1)?.Trim();
                var senderAddress = WhatsAppAddress(address);
                // Name fallback order: stored contact name, the contacts database, the address
                // book via the derived WhatsApp address, the first name, and finally the address
                // itself.
                var name = DisplayText(GetText(reader, 2), true) ??
                           _contactNames.Resolve(address) ??
                           (senderAddress is null ? null : _addressBook?.ResolveName(senderAddress)) ??
                           DisplayText(GetText(reader, 3), true) ??
                           senderAddress;
                // Rows that yield no name still count toward the member count above but add
                // nothing to the name list.
                if (name is null)
                    continue;
                if (!names.TryGetValue(owner, out var list))
                    names[owner] = list = [];
                // Names are deduplicated with ordinal comparison, so names that differ only in
                // case are both kept.
                if (!list.Contains(name, StringComparer.Ordinal))
                    list.Add(name);
            }
        }
        // Iterates the counts rather than the names, so a list whose members all lacked names
        // still appears, with an empty name list.
        foreach (var (list, count) in counts)
            found[list] = new BroadcastRecipients(names.GetValueOrDefault(list) ?? [], count);
        return found;
    }

    /// <summary>
    /// Flags the message rows whose location media is a live location. Each flagged row is replaced
    /// in the list by a modified copy.
    /// </summary>
    private async Task MarkLiveLocationsAsync(
        List<MessageRow> rows,
        CancellationToken cancellationToken)
    {
        var mediaIds = rows
            .Where(static row => row.MessageType == LocationType && row.MediaId is not null)
            .Select(static row => row.MediaId!.Value)
            .ToArray();
        var live = await LoadLiveLocationMediaAsync(mediaIds, cancellationToken).ConfigureAwait(false);
        // The loop ends at once when no live media was found, skipping the scan entirely.
        for (var index = 0; index < rows.Count && live.Count > 0; index++)
        {
            if (rows[index].MediaId is { } mediaId && live.Contains(mediaId))
                rows[index] = rows[index] with { LiveLocation = true };
        }
    }

    /// <summary>
    /// Returns the subset of the given media ids whose ZMEDIAORIGIN equals 1. Returns an empty set
    /// when no ids are given or the column does not exist.
    /// </summary>
    private async Task<IReadOnlySet<long>> LoadLiveLocationMediaAsync(
        long[] mediaIds,
        CancellationToken cancellationToken)
    {
        var live = new HashSet<long>();
        if (mediaIds.Length == 0)
            return live;
        _hasMediaOrigin ??= await HasColumnsAsync(_database, "ZWAMEDIAITEM", ["ZMEDIAORIGIN"], cancellationToken)
            .ConfigureAwait(false);
        if (_hasMediaOrigin != true)
            return live;
        foreach (var chunk in mediaIds.Chunk(400))
        {
            using var command = _database.Connection.CreateCommand();
            command.CommandText = "SELECT Z_PK FROM ZWAMEDIAITEM WHERE Z_PK IN (" +
                                  IdParameters(command, chunk) +
                                  ") AND ZMEDIAORIGIN = 1;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                live.Add(reader.GetInt64(0));
        }
        return live;
    }

    /// <summary>
    /// Labels sticker messages and live locations, and returns the text to show. Existing text is
    /// returned unchanged; otherwise a label is produced.
    /// </summary>
    private static string? DescribeStickerOrLiveLocation(
        MessageRow row,
        List<MessageAttachmentContent> attachments,
        Dictionary<string, string> fields,
        string? text)
    {
        if (row.MessageType == StickerType)
        {
            fields["mediaLabel"] = StickerLabel;
            // Each attachment is replaced with a copy whose AppFields also carry the sticker
            // label; the original dictionaries are not changed.
            for (var i = 0; i < attachments.Count; i++)
            {
                attachments[i] = attachments[i] with
                {
                    AppFields = new Dictionary<string, string>(attachments[i].AppFields, StringComparer.Ordinal)
                    {
                        ["mediaLabel"] = StickerLabel,
                    },
                };
            }
            return text ?? StickerLabel;
        }
        // Non-sticker rows that were not marked by the live-location pass return their text
        // untouched and gain no field.
        if (!row.LiveLocation)
            return text;
        fields["liveLocation"] = bool.TrueString;
        // Coordinates 0,0 are treated as unknown and give just the label. Otherwise up to six
        // decimals are shown, trimming trailing zeros: 12.5 and -3.25 give "Live location: 12.5,
        // -3.25".
        return text ?? (row.Latitude == 0 && row.Longitude == 0
            ? LiveLocationLabel
            : $"{LiveLocationLabel}: {row.Latitude.ToString("0.######", CultureInfo.InvariantCulture)}, " +
              $"{row.Longitude.ToString("0.######", CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Adds one parameter per id to the command, named $id0, $id1 and so on, and returns the
    /// comma-separated names for an IN list.
    /// </summary>
    private static string IdParameters(SqliteCommand command, long[] ids)
    {
        var names = new string[ids.Length];
        for (var i = 0; i < ids.Length; i++)
        {
            names[i] = "$id" + i.ToString(CultureInfo.InvariantCulture);
            command.Parameters.AddWithValue(names[i], ids[i]);
        }
        return string.Join(", ", names);
    }

    /// <summary>
    /// Returns null for SQL NULL and also for any non-text value, such as an integer stored in the
    /// column.
    /// </summary>
    private static string? GetText(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal) as string;
    internal int CachedMediaCount => _media.Count;
    private const string PreviewPrefix = "preview:";
    private const long GroupEventType = 6;
    private const long SystemType = 10;
    private const long DeletedType = 14;
    private const long ContactType = 4;
    private const long PollType = 46;
    private const long CallType = 59;
    /// <summary>
    /// Upper bound on entries in the media reference cache.
    /// </summary>
    private const int MaxCachedMedia = 4096;
    /// <summary>
    /// Single-slot semaphore, so at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ConcurrentDictionary<string, MediaReference> _media
        = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, MediaReference> _avatars
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Only reachable through CreateAsync, which performs the schema validation and feature probes
    /// whose results arrive here as StoreFeatures.
    /// </summary>
    private WhatsAppMessengerAdapter(
        MessengerSqliteDatabase database,
        WhatsAppSchemaProfile profile,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files,
        WhatsAppContactNames contactNames,
        AddressBookNames? addressBook,
        StoreFeatures features,
        MessengerAppId app)
    {
        App = app;
        // Any app id other than WhatsAppBusiness maps to the standard bundle identifier.
        _bundleIdentifier = app == MessengerAppId.WhatsAppBusiness
            ? BusinessBundleIdentifier
            : BundleIdentifier;
        _contactNames = contactNames;
        _addressBook = addressBook;
        _hasGroupMembers = features.GroupMembers;
        _hasReceiptInfo = features.ReceiptInfo;
        _hasMediaMetadata = features.MediaMetadata;
        _database = database;
        _profile = profile;
        _containers = containers;
        _appVersion = appVersion;
        _catalog = catalog;
        _files = files;
        BundleIdentifiers = new HashSet<string>([_bundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>([profile.SchemaFingerprint], StringComparer.Ordinal);
    }

    /// <summary>
    /// Validates the profile before any other query, then checks optional schema features and loads
    /// contact names, so a constructed adapter always reflects the store it was built on.
    /// </summary>
    public static async Task<WhatsAppMessengerAdapter> CreateAsync(
        MessengerSqliteDatabase database,
        WhatsAppSchemaProfile profile,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files,
        CancellationToken cancellationToken,
        MessengerSqliteDatabase? contactsDatabase = null,
        AddressBookNames? addressBook = null,
        MessengerAppId app = MessengerAppId.WhatsApp)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(containers);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        await profile.ValidateAsync(database, cancellationToken).ConfigureAwait(false);
        // Group members need both the message's member link and the member table's columns. With
        // && the second check is skipped when the first is false.
        var hasGroupMembers =
            await HasColumnsAsync(database, "ZWAMESSAGE", ["ZGROUPMEMBER"], cancellationToken)
                .ConfigureAwait(false) &&
            await HasColumnsAsync(
                    database,
                    "ZWAGROUPMEMBER",
                    ["Z_PK", "ZMEMBERJID", "ZCONTACTNAME", "ZFIRSTNAME"],
                    cancellationToken)
                .ConfigureAwait(false);
        var hasReceiptInfo =
            await HasColumnsAsync(database, "ZWAMESSAGE", ["ZMESSAGEINFO"], cancellationToken)
                .ConfigureAwait(false) &&
            await HasColumnsAsync(database, "ZWAMESSAGEINFO", ["Z_PK", "ZRECEIPTINFO"], cancellationToken)
                .ConfigureAwait(false);
        var hasMediaMetadata = await HasColumnsAsync(
                database,
                "ZWAMEDIAITEM",
                ["ZMETADATA"],
                cancellationToken)
            .ConfigureAwait(false);
        // With no contacts database an empty name source is used, so later name lookups through it
        // simply fall back.
        var contactNames = contactsDatabase is null
            ? WhatsAppContactNames.Empty
            : await WhatsAppContactNames.LoadAsync(contactsDatabase, cancellationToken)
                .ConfigureAwait(false);
        // Warms the address book once here, before any chat query needs names.
        addressBook?.Prewarm();
        return new WhatsAppMessengerAdapter(
            database,
            profile,
            containers,
            appVersion,
            catalog,
            files,
            contactNames,
            addressBook,
            new StoreFeatures(hasGroupMembers, hasReceiptInfo, hasMediaMetadata),
            app);
    }

    private static async Task<bool> HasColumnsAsync(
        MessengerSqliteDatabase database,
        string table,
        IReadOnlyList<string> columns,
        CancellationToken cancellationToken)
    {
        var actual = new HashSet<string>(StringComparer.Ordinal);
        await using var command = database.Connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_xinfo($table);";
        command.Parameters.AddWithValue("$table", table);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            actual.Add(reader.GetString(0));
        return columns.All(actual.Contains);
    }

    public MessengerAppId App { get; }
    public IReadOnlySet<string> BundleIdentifiers { get; }
    public IReadOnlySet<string> SchemaFingerprints { get; }

    /// <summary>
    /// Answers from fields set at creation; the database is not queried again.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerProbeResult(
            App,
            _bundleIdentifier,
            _appVersion,
            _profile.SchemaFingerprint,
            MessengerSchemaState.Recognized,
            MessengerProtectedStoreState.Available,
            MessengerCompleteness.CompleteLocalStore,
            _containers,
            UnknownCountsAreExact: false,
            UnknownTableCount: 0,
            UnknownRecordCount: 0,
            Limitation: "Locally stored WhatsApp history is readable. Media that was evicted before backup " +
                     "remains explicitly unavailable."));
    }

    /// <summary>
    /// Fixed capability sets; cancellation is only checked before they are built.
    /// </summary>
    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind>
            {
                MessengerNodeKind.Inbox,
                MessengerNodeKind.Folder,
                MessengerNodeKind.Conversation,
                MessengerNodeKind.Conversation,
            },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message,
                TimelineEventKind.Edit,
                TimelineEventKind.Reaction,
                TimelineEventKind.Membership,
                TimelineEventKind.Membership,
                TimelineEventKind.Call,
                TimelineEventKind.Attachment,
                TimelineEventKind.SharedPost,
                TimelineEventKind.Location,
            },
            new HashSet<string>(new[] { "text", "sender", "conversation", "attachment" }, StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Csv,
                MessengerExportFormat.Json,
                MessengerExportFormat.RichHtmlSingleFile,
                MessengerExportFormat.Pdf,
                MessengerExportFormat.Text,
                MessengerExportFormat.Text,
                MessengerExportFormat.Text,
            },
            MessengerCompleteness.CompleteLocalStore));
    }

    /// <summary>
    /// Only the first page of the root level has content: a single "inbox" node. Any parent id or
    /// cursor gives an empty page, and the null next cursor means there are never further pages.
    /// </summary>
    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        // The limit is validated before the cancellation check, so an invalid limit is reported
        // even when cancellation has been requested.
        ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(
            parentNodeId is null && after is null
                ? new MessengerPage<MessengerNode>(
                    [new MessengerNode("inbox", null, MessengerNodeKind.Inbox, "Chats", null, null, null, false, false, false, EmptyFields)],
                    null)
                : new MessengerPage<MessengerNode>(
                    [],
                    null));
    }
}
