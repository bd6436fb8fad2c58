/*
 * Adapts an Apple Messages provider and a backup catalog to the generic messenger contract,
 * turning chats into conversation summaries and messages into timeline events, search documents
 * and export records. Every public read except SummarizeAsync and ResolveMediaAsync first probes
 * the provider and the backup's Library/SMS container, and throws unless the schema comes out
 * recognized. Conversations are paged in memory by last-message time and chat row id behind a
 * "ticks:rowId" cursor, while message pages hand a "rawDate:rowId" cursor to the provider.
 * Converting conversations and events records their media in a shared concurrent map that
 * ResolveMediaAsync later reads; export skips that caching. Optional address-book names turn
 * handles into display names.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;

using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Exposes decoded Apple Messages content through the generic messaging driver contract.
/// </summary>
public sealed partial class AppleMessagesAdapter : IMessengerAdapter
{
    /// <summary>
    /// Media descriptors keyed by the invariant-culture row id of the attachment, sticker, link
    /// preview or group photo; entries are added or overwritten during conversion and never removed
    /// here, so an id resolves only after the event or conversation holding it has been converted
    /// with caching on.
    /// </summary>
    private readonly ConcurrentDictionary<string, MessengerMedia> _media = new(StringComparer.Ordinal);
    private const string BundleIdentifier = "com.apple.MobileSMS";
    /// <summary>The SHA-256 hex of a fixed descriptor of the sms.db reader's contract.</summary>
    private static readonly string SchemaFingerprint =
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("apple-messages-sms-db:message,chat,handle,attachment"u8));
    /// <summary>
    /// Single-member ordinal sets, so lookups by bundle id or fingerprint are case-sensitive.
    /// </summary>
    public IReadOnlySet<string> BundleIdentifiers { get; } = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
    public IReadOnlySet<string> SchemaFingerprints { get; } = new HashSet<string>([SchemaFingerprint], StringComparer.Ordinal);
    private readonly IMessagesProvider _messages;
    private readonly IBackupCatalog _catalog;
    private readonly AddressBookNames? _names;
    /// <summary>
    /// Yields null when no address book was given, and every caller then falls back to the raw
    /// handle; when one is present, each call awaits GetAsync again.
    /// </summary>
    private async Task<HandleResolver?> NamesAsync(CancellationToken cancellationToken) =>
        _names is null ? null : await _names.GetAsync(cancellationToken).ConfigureAwait(false);

    public AppleMessagesAdapter(
        IMessagesProvider messages,
        IBackupCatalog catalog,
        AddressBookNames? names = null)
    {
        // The address book is the only optional dependency; the provider and catalog are required.
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(catalog);
        _names = names;
        _messages = messages;
        _catalog = catalog;
    }

    /// <inheritdoc />
    public MessengerAppId App => MessengerAppId.AppleMessages;

    /// <inheritdoc />
    public async Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        var presence = await _messages.ProbeAsync(cancellationToken).ConfigureAwait(false);
        var container = await _catalog.FindAsync(
            "HomeDomain", "Library/SMS", cancellationToken).ConfigureAwait(false);
        // Available and Empty both count as recognized, so an empty store still allows reads;
        // Damaged is reported as an absent database, and every other availability as a new app
        // schema.
        var schema = presence.Availability switch
        {
            CategoryAvailability.Available or CategoryAvailability.Empty
                => MessengerSchemaState.Recognized,
            CategoryAvailability.Damaged => MessengerSchemaState.DatabaseAbsent,
            CategoryAvailability.Locked => MessengerSchemaState.NewAppSchema,
            _ => MessengerSchemaState.NewAppSchema
        };
        // Completeness follows the schema alone: recognized means the complete local store, an
        // absent database means it was not backed up, anything else a partial cache.
        var completeness = schema switch
        {
            MessengerSchemaState.Recognized => MessengerCompleteness.CompleteLocalStore,
            MessengerSchemaState.DatabaseAbsent => MessengerCompleteness.LocalStoreNotBackedUp,
            _ => MessengerCompleteness.PartialSynchronizedCache
        };
        // The fingerprint is reported and the recognized flag set only for a recognized schema,
        // the protected store is DeviceBound only when the database is absent, the container list
        // is empty when the catalog finds no Library/SMS entry, and the provider's reason becomes
        // the limitation.
        return new MessengerProbeResult(
            App,
            BundleIdentifier,
            null,
            schema == MessengerSchemaState.Recognized ? SchemaFingerprint : null,
            schema,
            schema == MessengerSchemaState.DatabaseAbsent
                ? MessengerProtectedStoreState.DeviceBound
                : MessengerProtectedStoreState.Unknown,
            completeness,
            container is null
                ? []
                : [new MessengerContainer(container.Domain, container.RelativePath, container.FileCount, container.Size, false)],
            schema == MessengerSchemaState.Recognized,
            0,
            0,
            Limitation: presence.Reason);
    }

    /// <inheritdoc />
    public async Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        // Throws unless content is available; the completeness of that same probe is copied into
        // the result.
        var probe = await RequireAvailableAsync(cancellationToken).ConfigureAwait(false);
        return new MessengerCapabilities(
            new HashSet<MessengerNodeKind> { MessengerNodeKind.Conversation, MessengerNodeKind.Folder },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message,
                TimelineEventKind.Reaction,
                TimelineEventKind.Edit,
                TimelineEventKind.Deletion,
                TimelineEventKind.Attachment,
                TimelineEventKind.SystemNotice,
                TimelineEventKind.Membership,
                TimelineEventKind.Reply,
                TimelineEventKind.Attachment
            },
            new HashSet<string>(["text", "sender", "conversation", "attachment"], StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Text,
                MessengerExportFormat.RichHtmlSingleFile,
                MessengerExportFormat.Pdf,
                MessengerExportFormat.Csv,
                MessengerExportFormat.Json,
                MessengerExportFormat.Json,
                MessengerExportFormat.RichHtmlPortableFolder
            },
            probe.Completeness);
    }

    /// <inheritdoc />
    public async Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        // The tree is flat: one "inbox" root node whose child count is the number of
        // conversations; asking for children of any node, or for a page after the first, yields an
        // empty page with no next cursor.
        ValidateLimit(limit);
        await RequireAvailableAsync(cancellationToken).ConfigureAwait(false);
        if (parentNodeId is not null || after is not null)
            return new([], null);
        var conversations = await _messages.ListConversationsAsync(cancellationToken).ConfigureAwait(false);
        return new([new MessengerNode(
            "inbox", null, MessengerNodeKind.Conversation, "Messages", null, null,
            ChildCount: conversations.Count, false, false, false,
            EmptyFields)], null);
    }

    /// <inheritdoc />
    public async Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        await RequireAvailableAsync(cancellationToken).ConfigureAwait(false);
        var conversations = await _messages.ListConversationsAsync(cancellationToken).ConfigureAwait(false);
        // A malformed cursor throws ArgumentException before any paging happens.
        ConversationKey? cursor = after is null ? null : ParseConversationCursor(after);
        // Newest first, with a missing last-message time sorted as DateTimeOffset.MinValue so such
        // chats come last, and ties broken by descending row id; the filter keeps only chats
        // strictly past the cursor in that same order, and one extra item is taken to learn
        // whether another page exists.
        var page = conversations
            .Where(conversation => !cursor.HasValue || IsAfter(conversation, cursor.Value))
            .OrderByDescending(conversation => conversation.LastMessageTime ?? DateTimeOffset.MinValue)
            .ThenByDescending(conversation => conversation.ChatRowId)
            .Take(limit + 1)
            .ToList();
        MessengerCursor? next = null;
        // With limit 2 and three matches, the third is dropped and the cursor is built from the
        // second, so the next call starts just past it.
        if (page.Count > limit)
        {
            page.RemoveAt(page.Count - 1);
            next = ToConversationCursor(page[^1]);
        }

        // Names are loaded only after the page is cut, and converting the page caches each group
        // photo.
        var names = await NamesAsync(cancellationToken).ConfigureAwait(false);
        return new([.. page.Select(conversation => ToConversation(conversation, names))], next);
    }

    /// <inheritdoc />
    public async Task<ConversationSummary> SummarizeAsync(Conversation conversation, CancellationToken cancellationToken)
    {
        // Unlike the other reads this does not probe availability; it converts the given
        // conversation and may cache its group photo.
        ArgumentNullException.ThrowIfNull(conversation);
        var names = await NamesAsync(cancellationToken).ConfigureAwait(false);
        return ToConversation(conversation, names);
    }

    /// <inheritdoc />
    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId,
        MessengerCursor? before,
        int limit,
        CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        await RequireAvailableAsync(cancellationToken).ConfigureAwait(false);
        // Conversation ids are the chat row id as an invariant-culture integer; anything else
        // throws ArgumentException.
        var messageConversationId = ParseId(conversationId, nameof(conversationId));
        var cursor = before is null ? null : ParseMessageCursor(before);
        // Paging happens in the provider; a null OlderMessages cursor means there is no older
        // page, so no next cursor is returned.
        var page = await _messages.GetMessagesAsync(messageConversationId, cursor, limit, cancellationToken)
            .ConfigureAwait(false);
        var names = await NamesAsync(cancellationToken).ConfigureAwait(false);
        return new(
            [.. page.Messages.Select(message => ToTimeline(conversationId, message, names))],
            page.OlderMessages is null ? null : ToMessageCursor(page.OlderMessages));
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await RequireAvailableAsync(cancellationToken).ConfigureAwait(false);
        // Conversations are listed once up front; the resolver is loaded once and shared by every
        // document.
        var conversations = await _messages.ListConversationsAsync(cancellationToken).ConfigureAwait(false);
        var names = await NamesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var conversation in conversations)
        {
            // Each conversation is read from its newest page backwards, 250 messages at a time,
            // until the provider returns no older cursor.
            MessageCursor? cursor = null;
            do
            {
                var page = await _messages.GetMessagesAsync(conversation.ChatRowId, cursor, limit: 250, cancellationToken)
                    .ConfigureAwait(false);
                foreach (var message in page.Messages)
                {
                    // Cancellation is checked per message as well as by the provider calls, so a
                    // long conversation stops promptly.
                    cancellationToken.ThrowIfCancellationRequested();
                    var attachmentText = string.Join(' ', message.Attachments.Select(
                        attachment => attachment.Name));
                    // The sender is null for own messages or those without a sender, else the
                    // resolved name or raw handle; the body joins text, app title, app URL, event
                    // sentence and attachment names with spaces and trims only the ends, so empty
                    // parts leave inner spaces; a missing MIME type becomes
                    // application/octet-stream.
                    yield return new MessengerSearchDocument(
                        message.RowId.ToString(CultureInfo.InvariantCulture),
                        conversation.ChatRowId.ToString(CultureInfo.InvariantCulture),
                        message.Time,
                        message.IsFromMe || message.SenderId is null
                            ? null
                            : names?.ResolveName(message.SenderId) ?? message.SenderId,
                        string.Join(' ',
                                message.Text ?? string.Empty,
                                message.App?.Title ?? string.Empty,
                                message.App?.Url ?? string.Empty,
                                message.Event is null
                                    ? string.Empty
                                    : MessageDescriptions.EventSentence(
                                        message.Event, NameFunction(names)),
                                attachmentText).Trim(),
                        [.. message.Attachments.Select(
                            attachment => attachment.MimeType ?? "application/octet-stream")],
                        message.IsFromMe,
                        false);
                }

                cursor = page.OlderMessages;
            }
            while (cursor is not null);
        }
    }

    /// <inheritdoc />
    public Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        // Completes synchronously from the cache; an unknown id gets a Missing placeholder whose
        // message says to load the containing event first.
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        cancellationToken.ThrowIfCancellationRequested();
        return _media.TryGetValue(mediaId, out var media)
            ? Task.FromResult(media)
            : Task.FromResult(new MessengerMedia(
                mediaId,
                MessengerMediaState.Missing,
                "attachment",
                null,
                null,
                null,
                null,
                "Load the containing event before resolving this attachment."));
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await RequireAvailableAsync(cancellationToken).ConfigureAwait(false);
        // The id is parsed after the availability probe, so an unavailable store throws before a
        // bad id does.
        var messageConversationId = ParseId(conversationId, nameof(conversationId));
        var names = await NamesAsync(cancellationToken).ConfigureAwait(false);
        await foreach (var message in _messages.EnumerateExportAsync(
            messageConversationId, cancellationToken).ConfigureAwait(false))
        {
            // Caching is off so exporting a whole conversation does not grow the shared map; the
            // media list is instead built directly from the attachments below.
            var timeline = ToTimeline(conversationId, message, names, cacheMedia: false);
            var media = message.Attachments.Select(ToMedia).ToList();
            // Every record carries the fixed fingerprint and is marked as coming from the complete
            // local store.
            yield return new MessengerExportRecord(timeline, media, SchemaFingerprint, MessengerCompleteness.CompleteLocalStore);
        }
    }

    /// <summary>
    /// Runs a fresh probe on every call, one provider probe plus one catalog lookup, and throws
    /// MessengerContentUnavailableException with the probe's limitation or a default message when
    /// the schema is not recognized.
    /// </summary>
    private async Task<MessengerProbeResult> RequireAvailableAsync(CancellationToken cancellationToken)
    {
        var probe = await ProbeAsync(cancellationToken).ConfigureAwait(false);
        if (probe.SchemaState != MessengerSchemaState.Recognized)
            throw new MessengerContentUnavailableException(
                probe.SchemaState,
                probe.Limitation ?? "Messages is not available in this backup.");
        return probe;
    }

    private ConversationSummary ToConversation(Conversation conversation, HandleResolver? names)
    {
        string? avatarId = null;
        // A group photo is cached under its row id, which doubles as the avatar id the caller
        // later resolves.
        if (conversation.GroupPhoto is { } photo)
        {
            avatarId = photo.RowId.ToString(CultureInfo.InvariantCulture);
            _media[avatarId] = ToMedia(photo);
        }

        // Every conversation sits under the "inbox" node; pinned and muted are always false,
        // booleans are stored with bool.ToString so as "True" or "False", and the address field is
        // added only for one-to-one chats.
        return new ConversationSummary(
            conversation.ChatRowId.ToString(CultureInfo.InvariantCulture),
            "inbox",
            ConversationTitle(conversation, names),
            [.. conversation.Participants.Select(
                handle => names?.ResolveName(handle) ?? handle)],
            avatarId,
            conversation.LastMessageTime,
            conversation.LastMessagePreview,
            conversation.UnreadCount,
            IsPinned: false,
            IsMuted: false,
            conversation.IsArchived,
            Draft: null,
            MessengerCompleteness.CompleteLocalStore,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["service"] = conversation.Service ?? string.Empty,
                ["messageCount"] = conversation.MessageCount.ToString(CultureInfo.InvariantCulture),
                ["isGroup"] = conversation.IsGroup.ToString(CultureInfo.InvariantCulture),
                ["isFiltered"] = conversation.IsFiltered.ToString(CultureInfo.InvariantCulture)
            }.WithDirectAddress(conversation),
            conversation.IsGroup ? MessengerConversationKind.Group : MessengerConversationKind.Direct);
    }

    /// <summary>
    /// Null when there is no resolver, which lets EventSentence use the handles as they are.
    /// </summary>
    private static Func<string, string>? NameFunction(HandleResolver? names) =>
        names is null ? null : handle => names.Resolve(handle);

    /// <summary>
    /// A custom name, or having no resolver, keeps DisplayName; with no participants DisplayName
    /// itself is resolved as a handle; otherwise names are built from participants, so four
    /// participants A, B, C, D give "A, B &amp; 2 more".
    /// </summary>
    internal static string ConversationTitle(Conversation conversation, HandleResolver? names)
    {
        if (names is null || conversation.HasCustomName)
            return conversation.DisplayName;
        if (conversation.Participants.Count == 0)
            return names.Resolve(conversation.DisplayName);
        var participants = conversation.Participants.Select(names.Resolve).ToList();
        return participants.Count switch
        {
            1 => participants[0],
            2 => participants[0] + " & " + participants[1],
            _ => $"{participants[0]}, {participants[1]} & {participants.Count - 2} more"
        };
    }

    private TimelineEvent ToTimeline(
        string conversationId, Message message,
        HandleResolver? names, bool cacheMedia = true)
    {
        // Attachments are converted first, caching each one when cacheMedia is set.
        var attachments = message.Attachments
            .Select(attachment => ToAttachment(attachment, cacheMedia))
            .ToList();
        // This same dictionary is shared by the content and the event, so every field added below
        // appears in both.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["service"] = message.Service ?? string.Empty,
            ["textOrigin"] = message.Origin.ToString()
        };
        if (message.Tapbacks.Count > 0)
        {
            // Each tapback contributes "Kind:count", where count is how many senders gave it,
            // joined with "; ".
            fields["tapbacks"] = string.Join("; ",
                message.Tapbacks.Select(tapback => $"{tapback.Kind}:{tapback.From.Count}"));
            var stickerMediaIds = new List<string>();
            // Only tapbacks that carry a sticker attachment are picked; their ids are listed even
            // when caching is off.
            foreach (var sticker in message.Tapbacks.Select(tapback => tapback.Sticker)
                .OfType<MessageAttachment>())
            {
                var id = sticker.RowId.ToString(CultureInfo.InvariantCulture);
                if (cacheMedia)
                    _media[id] = ToMedia(sticker);
                stickerMediaIds.Add(id);
            }
            if (stickerMediaIds.Count > 0)
                fields["stickerMediaIds"] = string.Join(',', stickerMediaIds);
            // One line per tapback: its glyph, or "Sticker" for sticker tapbacks, then a tab and
            // the comma-separated resolved senders.
            fields["reactions"] = string.Join('\n', message.Tapbacks.Select(tapback =>
                (tapback.Kind == TapbackKind.Sticker ? "Sticker" : MessageDescriptions.TapbackGlyph(tapback)) + "\t" +
                string.Join(", ", tapback.From.Select(from => names?.Resolve(from) ?? from))));
        }

        if (message.Effect is { Length: > 0 } effect)
            fields["effect"] = effect;
        if (message.EditHistory is { Count: > 0 })
            fields["editCount"] = message.EditHistory.Count.ToString(CultureInfo.InvariantCulture);
        // Stored in round-trip "O" format so the exact instant and offset survive as text.
        if (message.DeletedAt is { } deleted)
            fields["deletedAt"] = deleted.ToString("O", CultureInfo.InvariantCulture);
        // An unsent message drops its app payload, so it gets no app fields, link, preview or app
        // label.
        var app = message.IsUnsent ? null : message.App;
        if (app is not null)
        {
            fields["app"] = app.Kind.ToString();
            if (app.Title is { Length: > 0 } title)
                fields["appTitle"] = title;
            if (app.SiteName is { Length: > 0 } site)
                fields["appSite"] = site;
            if (app.Preview is { } preview)
            {
                // The preview is referenced by id in the fields and cached only when cacheMedia is
                // set.
                var previewId = preview.RowId.ToString(CultureInfo.InvariantCulture);
                if (cacheMedia)
                    _media[previewId] = ToMedia(preview);
                fields["linkPreviewMediaId"] = previewId;
            }
        }

        // The reply id exists only when the replied-to message has a row id; the guid below is
        // recorded whenever a reply is present.
        var replyId = message.ReplyTo?.RowId is { } replyRow
            ? replyRow.ToString(CultureInfo.InvariantCulture)
            : null;
        if (message.ReplyTo is { } reply)
        {
            fields["replyToGuid"] = reply.MessageGuid;
            if (reply.Snippet is { Length: > 0 } quoted)
                fields["quotedText"] = quoted;
            // The quoted sender is "You" for own messages, else the resolved or raw handle when it
            // is non-empty; with neither the field is left out.
            if ((reply.IsFromMe ? "You" : reply.SenderId is { Length: > 0 } sender
                ? names?.Resolve(sender) ?? sender : null) is { } quotedSender)
                fields["quotedSender"] = quotedSender;
        }

        // An event sentence takes precedence over the text, then the text, then an app label; with
        // none of these the text stays null.
        var text = message.Event is { } effectEvent
            ? MessageDescriptions.EventSentence(effectEvent, NameFunction(names))
            : message.Text ?? (app is null ? null : MessageDescriptions.AppLabel(app));
        if (message.Event is not null)
            fields["event"] = message.Event.Kind.ToString();
        // These six event kinds are membership changes; any other event kind falls through to the
        // checks below.
        var isSystemEvent = message.Event is
            { Kind: MessageEventKind.ParticipantAdded or MessageEventKind.ParticipantRemoved
                or MessageEventKind.ParticipantLeft or MessageEventKind.Renamed
                or MessageEventKind.GroupPhotoChanged or MessageEventKind.GroupPhotoRemoved };
        // The first match wins: membership, system notice, deletion, attachment-only (attachments
        // with no text and no app), Apple Pay, reply, then plain message; a reply holding only a
        // photo therefore becomes Attachment, not Reply.
        var eventKind = isSystemEvent
            ? TimelineEventKind.Membership
            : message.IsSystemEvent ? TimelineEventKind.SystemNotice
            : message.IsUnsent ? TimelineEventKind.Deletion
            : attachments.Count > 0 && string.IsNullOrEmpty(message.Text) && app is null
                ? TimelineEventKind.Attachment
            : app is { Kind: MessageAppKind.ApplePay } ? TimelineEventKind.Attachment
            : message.ReplyTo is not null ? TimelineEventKind.Reply
            : TimelineEventKind.Message;
        // The app URL, when non-empty, is the only link listed; the reply id points at the quoted
        // message.
        var content = new MessageContent(text, [], app?.Url is { Length: > 0 } url ? [url] : [], [], attachments, replyId, fields);
        // The display sender is null for own or sender-less messages, and SenderAddress is null
        // only for own messages, so the raw handle stays available for matching.
        return new TimelineEvent(
            message.RowId.ToString(CultureInfo.InvariantCulture),
            conversationId,
            eventKind,
            message.Time,
            message.SenderId,
            message.IsFromMe || message.SenderId is null
                ? null : names?.ResolveName(message.SenderId) ?? message.SenderId,
            message.IsFromMe,
            content,
            replyId,
            message.IsEdited,
            message.IsUnsent,
            ExpiresAt: null,
            fields,
            DeliveredAt: message.DeliveredAt,
            ReadAt: message.ReadAt,
            SenderAddress: message.IsFromMe ? null : message.SenderId);
    }

    /// <summary>
    /// Attachment ids are the invariant-culture row id; iCloud-held attachments get the shared
    /// availability=icloud fields, all others the shared empty dictionary.
    /// </summary>
    private MessageAttachmentContent ToAttachment(MessageAttachment attachment, bool cacheMedia)
    {
        var id = attachment.RowId.ToString(CultureInfo.InvariantCulture);
        if (cacheMedia)
            _media[id] = ToMedia(attachment);
        return new MessageAttachmentContent(
            id,
            attachment.Name,
            attachment.MimeType,
            attachment.TotalBytes,
            Caption: null,
            AppFields: attachment.IsInICloud ? InICloudFields : EmptyFields);
    }

    /// <summary>
    /// Only the Available state maps to Resolved; every other state maps to Missing, and its state
    /// name is given as the reason, which stays null for available attachments.
    /// </summary>
    private static MessengerMedia ToMedia(MessageAttachment attachment)
    {
        var state = attachment.State switch
        {
            AttachmentState.Available => MessengerMediaState.Resolved,
            AttachmentState.MissingFromBackup => MessengerMediaState.Missing,
            AttachmentState.Damaged => MessengerMediaState.Missing,
            _ when attachment.IsInICloud => MessengerMediaState.Missing,
            _ => MessengerMediaState.Missing
        };
        return new MessengerMedia(
            attachment.RowId.ToString(CultureInfo.InvariantCulture),
            state,
            attachment.Name,
            attachment.MimeType,
            attachment.TotalBytes,
            attachment.Domain,
            attachment.RelativePath,
            attachment.State == AttachmentState.Available ? null : attachment.State.ToString());
    }

    /// <summary>
    /// Sort key of a conversation: UTC ticks of its last message time and its chat row id.
    /// </summary>
    private readonly record struct ConversationKey(long UtcTicks, long ChatRowId);

    /// <summary>
    /// True when the conversation comes strictly later in the newest-first order: older ticks, or
    /// equal ticks and a smaller row id; with cursor 1000:5, ticks 1000 and row 4 pass while row 5
    /// does not.
    /// </summary>
    private static bool IsAfter(
        Conversation conversation, ConversationKey cursor)
    {
        var ticks = (conversation.LastMessageTime ?? DateTimeOffset.MinValue).UtcTicks;
        return ticks < cursor.UtcTicks
            || ticks == cursor.UtcTicks && conversation.ChatRowId < cursor.ChatRowId;
    }

    /// <summary>
    /// Encodes the same key IsAfter compares, so a missing time is written as the ticks of
    /// DateTimeOffset.MinValue.
    /// </summary>
    private static MessengerCursor ToConversationCursor(Conversation conversation) =>
        new(string.Create(CultureInfo.InvariantCulture,
            $"{(conversation.LastMessageTime ?? DateTimeOffset.MinValue).UtcTicks}:{conversation.ChatRowId}"));

    /// <summary>
    /// Accepts exactly two colon-separated integers; any other shape throws ArgumentException.
    /// </summary>
    private static ConversationKey ParseConversationCursor(MessengerCursor cursor)
    {
        var parts = cursor.Token.Split(':');
        if (parts.Length != 2
            || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
            || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowId))
        {
            throw new ArgumentException("The conversation cursor is invalid.", nameof(cursor));
        }
        return new ConversationKey(ticks, rowId);
    }

    /// <summary>
    /// A message without a date is written as "null:rowId" so it can be told apart from a real raw
    /// date of zero.
    /// </summary>
    private static MessengerCursor ToMessageCursor(MessageCursor cursor)
    {
        return cursor.HasNullDate
            ? new(string.Create(CultureInfo.InvariantCulture, $"null:{cursor.RowId}"))
            : new(string.Create(CultureInfo.InvariantCulture, $"{cursor.RawDate}:{cursor.RowId}"));
    }

    /// <summary>
    /// A "null" first part sets HasNullDate and leaves the raw date at 0; otherwise both parts must
    /// parse as integers.
    /// </summary>
    private static MessageCursor ParseMessageCursor(MessengerCursor cursor)
    {
        var parts = cursor.Token.Split(':');
        var nullDate = parts.Length == 2 && parts[0] == "null";
        var rawDate = 0L;
        if (parts.Length != 2
            || (!nullDate && !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out rawDate))
            || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rowId))
        {
            throw new ArgumentException("The message cursor is invalid.", nameof(cursor));
        }

        return new MessageCursor(rawDate, rowId) { HasNullDate = nullDate };
    }

    /// <summary>
    /// Accepts only an integer in invariant culture; other text throws with the caller's parameter
    /// name.
    /// </summary>
    private static long ParseId(string id, string parameterName)
    {
        if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException("The messenger identifier is invalid.", parameterName);
        return value;
    }

    /// <summary>
    /// Limits must be at least 1; no upper bound is enforced here.
    /// </summary>
    private static void ValidateLimit(int limit) =>
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

    /// <summary>
    /// Shared read-only dictionaries reused by every attachment, so callers must not cast and
    /// modify them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> InICloudFields =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["availability"] = "icloud"
        };
    private static readonly IReadOnlyDictionary<string, string> EmptyFields =
        new Dictionary<string, string>(StringComparer.Ordinal);
}

internal static class AppleMessagesFields
{
    /// <summary>
    /// A one-to-one chat also records its single participant's handle as "address", so the
    /// conversation can be matched to that person; group chats are left as they are.
    /// </summary>
    public static Dictionary<string, string> WithDirectAddress(this Dictionary<string, string> fields, Conversation conversation)
    {
        // Only a non-group chat with exactly one non-empty handle gets the address; the dictionary
        // is changed in place and returned so the call can chain onto its initializer.
        if (!conversation.IsGroup && conversation.Participants is [{ Length: > 0 } handle])
            fields["address"] = handle;
        return fields;
    }
}
