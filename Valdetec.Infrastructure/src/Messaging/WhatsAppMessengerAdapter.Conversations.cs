/*
 * Pages through WhatsApp conversations stored in a SQLite backup, builds conversation summaries
 * and timeline events from stored rows, and resolves or opens the media those objects point to.
 * Conversation listing holds _gate while it uses the shared connection, and it fetches one row
 * past the limit to find out whether there is a further page. Ids minted while building objects
 * ("avatar:" ids in _avatars, "media:" ids handed to CacheMedia, and PreviewPrefix ids) are what
 * ResolveMediaAsync and OpenMediaAsync later accept. ResolveMediaAsync looks in the in-memory maps
 * before reading the database, and OpenMediaAsync reads bytes through the catalog and the file
 * store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class WhatsAppMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public async Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        // Warm the address book before the database is held, so a session whose book
        // is still on the archive does not keep the whole conversation list waiting.
        if (_addressBook is not null) await _addressBook.GetAsync(cancellationToken).ConfigureAwait(false);
        // The cursor is parsed before the gate is taken, so a cursor that fails to parse never
        // holds the database.
        var cursor = after is null ? null : ParseConversationCursor(after);
        // Every path out of the try releases the gate in the finally block, including cancellation
        // and reader failures.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The attached interrupt is disposed before the gate is released, so cancellation can
            // only abort this query.
            using var interrupt = SqliteInterrupt.Attach(_database.Connection, cancellationToken);
            using var command = _database.Connection.CreateCommand();
            // WhatsApp stores a second per conversation, including the many zero values
            // of migrated chats that have never had a live message. A pure date cursor
            // therefore leaves every undated contact with the same key and repeats or
            // withholds the whole zero tail. Undated rows keep the primary key as their
            // deterministic position after every dated row; the stored order remains
            // unchanged for real activity dates.
            var (dateCursor, undatedCursor) = cursor is null
                ? (string.Empty, string.Empty)
                : ("AND (ZLASTMESSAGEDATE, Z_PK) < ($date, $id)",
                   cursor.RawDate > -1 ? string.Empty : cursor.RawDate == -1 ? "AND Z_PK < $id" : "AND 0");
            // Each CTE is capped at $limit, so the union holds at most twice that many rows before
            // page trims it. MATERIALIZED keeps each branch evaluated once. Sorting on sort_date
            // DESC places dated rows ahead of the -1 undated rows. The avatar subquery takes the
            // highest-Z_PK picture for the contact JID, and the latest message and its media are
            // joined through ZLASTMESSAGE and ZMEDIAITEM.
            command.CommandText = $"""
WITH dated AS MATERIALIZED (
    SELECT Z_PK, ZLASTMESSAGEDATE AS sort_date
    FROM ZWACHATSESSION
    WHERE ZLASTMESSAGEDATE IS NOT NULL {dateCursor}
    ORDER BY ZLASTMESSAGEDATE DESC, Z_PK DESC LIMIT $limit
), undated AS MATERIALIZED (
    SELECT Z_PK, -1 AS sort_date
    FROM ZWACHATSESSION
    WHERE ZLASTMESSAGEDATE IS NULL {undatedCursor}
    ORDER BY Z_PK DESC LIMIT $limit
), page AS MATERIALIZED (
    SELECT * FROM dated UNION ALL SELECT * FROM undated
    ORDER BY sort_date DESC, Z_PK DESC LIMIT $limit
)
SELECT s.Z_PK, s.ZLASTMESSAGEDATE, s.ZPARTNERNAME, s.ZCONTACTJID,
       s.ZLASTMESSAGETEXT, s.ZUNREADCOUNT, s.ZARCHIVED, s.ZSAVEDINPUT,
       s.ZSESSIONTYPE,
       (SELECT p.ZPATH FROM ZWAPROFILEPICTUREITEM AS p
        WHERE p.ZJID = s.ZCONTACTJID ORDER BY p.Z_PK DESC LIMIT 1),
       latest.Z_PK, latest.ZTEXT, latest.ZMESSAGETYPE,
       latest.ZGROUPEVENTTYPE, media.Z_PK, media.ZTITLE,
       media.ZMEDIALOCALPATH, media.ZTHUMBNAILLOCALPATH,
       media.ZVCARDNAME, media.ZLATITUDE, media.ZLONGITUDE
FROM page
JOIN ZWACHATSESSION AS s ON s.Z_PK = page.Z_PK
LEFT JOIN ZWAMESSAGE AS latest ON latest.Z_PK = s.ZLASTMESSAGE
LEFT JOIN ZWAMEDIAITEM AS media ON media.Z_PK = latest.ZMEDIAITEM
ORDER BY page.sort_date DESC, page.Z_PK DESC;
""";
            // These defaults are bound even when there is no cursor, although the query text then
            // refers only to $limit.
            command.Parameters.AddWithValue("$date", cursor?.RawDate ?? -1);
            command.Parameters.AddWithValue("$id", cursor?.RowId ?? long.MaxValue);
            // Asking for one extra row shows whether a next page exists without running a count
            // query.
            command.Parameters.AddWithValue("$limit", limit + 1);
            var rows = new List<ConversationRow>(limit + 1);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(ReadConversation(reader));
            MessengerCursor? next = null;
            // With limit 50, reading 51 rows means more remain. The 51st row is dropped and the
            // cursor is taken from the 50th, so the next call starts directly below it.
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                next = ToConversationCursor(rows[^1]);
            }
            // The facts are loaded for the trimmed rows while the gate is still held, and each
            // summary is then refined by DescribeChatKind.
            var facts = await LoadChatListFactsAsync(rows, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<ConversationSummary> page =
                [.. rows.Select(row => DescribeChatKind(ToConversation(row), row, facts))];
            return new MessengerPage<ConversationSummary>(page, next);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The timeline is read backwards from the optional before cursor, with all paging handled by
    /// ReadPageAsync.
    /// </summary>
    public Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId, MessengerCursor? before, int limit, CancellationToken cancellationToken) =>
        ReadPageAsync(conversationId, limit, true, before, cancellationToken, null);

    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // Preview ids are checked first because they refer to a video's thumbnail, not to a stored
        // media item.
        if (mediaId.StartsWith(PreviewPrefix, StringComparison.Ordinal))
            return await ResolvePreviewAsync(mediaId, cancellationToken).ConfigureAwait(false);
        // Lookup order is avatars, then the cached media references, then the database. Avatar ids
        // therefore resolve only after ToConversation has registered them.
        var reference = _avatars.TryGetValue(mediaId, out var avatar) ? avatar
            : _media.TryGetValue(mediaId, out var cached) ? cached
            : await ReadMediaReferenceAsync(mediaId, cancellationToken).ConfigureAwait(false);
        // A missing reference produces a Missing result instead of an exception, under the generic
        // name "attachment".
        return reference is null
            ? new MessengerMedia(mediaId, MessengerMediaState.Missing, "attachment", null, null, null, null,
                "WhatsApp has no record of this media in the backup.")
            : await CompleteMediaAsync(reference, mediaId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For example, a reference named "clip.mp4" gives "clip-preview.jpg".
    /// </summary>
    private static string PreviewName(MediaReference reference) =>
        Path.GetFileNameWithoutExtension(reference.FileName) + "-preview.jpg";

    // A preview travels under a different id than its video, so the same reference
    // must serve both; the poster's own name is derived from the video's.
    private async Task<MessengerMedia> ResolvePreviewAsync(string mediaId, CancellationToken cancellationToken)
    {
        // Stripping the prefix and adding "media:" turns PreviewPrefix + "42" back into
        // "media:42", the attachment id that ToTimeline gave the video.
        var key = "media:" + mediaId[PreviewPrefix.Length..];
        var reference = _media.TryGetValue(key, out var cached) ? cached
            : await ReadMediaReferenceAsync(key, cancellationToken).ConfigureAwait(false);
        // Only the thumbnail path is searched, and an unknown reference skips the search entirely.
        var preview = reference is null ? null
            : await FindPathAsync(reference.ThumbnailPath, cancellationToken).ConfigureAwait(false);
        // When there is no reference the fallback name "preview.jpg" is used. Either way the
        // result is reported as image/jpeg.
        var name = reference is null ? "preview.jpg" : PreviewName(reference);
        return preview is null
            ? new MessengerMedia(mediaId, MessengerMediaState.Missing, name, "image/jpeg", null, null, null,
                "WhatsApp kept no preview picture for this item in the backup.")
            : new MessengerMedia(
                mediaId, MessengerMediaState.Resolved, name, "image/jpeg",
                preview.Size, preview.Domain, preview.RelativePath, null);
    }

    public async Task<Stream?> OpenMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        var media = await ResolveMediaAsync(mediaId, cancellationToken).ConfigureAwait(false);
        // Bytes are opened only for Resolved or CachedPreview media that carries both a domain and
        // a relative path. Any other state returns null, as does a catalog miss.
        if (media.State is MessengerMediaState.Resolved or MessengerMediaState.CachedPreview
            && media.Domain is not null && media.RelativePath is not null)
        {
            var entry = await _catalog.FindAsync(media.Domain, media.RelativePath, cancellationToken).ConfigureAwait(false);
            return entry is null ? null : await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        return null;
    }

    private ConversationSummary ToConversation(ConversationRow row)
    {
        // The stored partner name is replaced when it is missing or looks like a phone handle. The
        // resolvers are tried in order (contact names by JID, then the address book by address),
        // and the stored name is kept if neither resolver finds one.
        var address = WhatsAppAddress(row.ContactJid);
        var name = DisplayText(row.PartnerName, true);
        if (name is null || HandleResolver.LooksLikeHandle(PlainPhoneText(name)))
            name = _contactNames.Resolve(row.ContactJid)
                ?? (address is null ? null : _addressBook?.ResolveName(address))
                ?? name;
        // The title falls back through name, address and finally the row id, as in "WhatsApp
        // conversation 17".
        var title = FirstMeaningful(
            [name, address, "WhatsApp conversation " + row.Id.ToString(CultureInfo.InvariantCulture)]);
        string? avatarId = null;
        if (!string.IsNullOrWhiteSpace(row.AvatarPath))
        {
            // Registering the path under "avatar:17" is what lets ResolveMediaAsync answer for
            // this id later.
            avatarId = "avatar:" + row.Id.ToString(CultureInfo.InvariantCulture);
            _avatars[avatarId] = MediaReference.FromPath(row.AvatarPath, null, null, null);
        }
        return new ConversationSummary(
            row.Id.ToString(CultureInfo.InvariantCulture), "inbox", title,
            string.IsNullOrWhiteSpace(row.ContactJid) ? [] : [row.ContactJid],
            avatarId, FromAppleSeconds(row.RawDate), ConversationPreview(row), Math.Max(0L, row.UnreadCount),
            false, false, row.Archived, row.Draft, MessengerCompleteness.CompleteLocalStore,
            ConversationFields(row, address), ClassifyConversationKind(row.ContactJid, row.SessionType));
    }

    private TimelineEvent ToTimeline(
        string conversationId, MessageRow row, bool cacheMedia, IDictionary<string, MediaReference>? pageMedia,
        IReadOnlyDictionary<string, string>? namedPeople = null, WhatsAppMessageDetails? extras = null)
    {
        extras ??= WhatsAppMessageDetails.None;
        var viewOnceLabel = ViewOnceLabel(row.MessageType);
        var attachments = new List<MessageAttachmentContent>();
        string? caption = null;
        // An attachment is created only when the row has a media id and at least one of the media
        // path or the thumbnail path.
        if (row.MediaId is { } mediaId
            && (!string.IsNullOrWhiteSpace(row.MediaPath) || !string.IsNullOrWhiteSpace(row.ThumbnailPath)))
        {
            var attachmentId = "media:" + mediaId.ToString(CultureInfo.InvariantCulture);
            var reference = ToMediaReference(row.MediaPath, row.ThumbnailPath, row.MediaTitle, row.MediaBytes);
            if (cacheMedia) CacheMedia(attachmentId, reference);
            if (pageMedia is not null) pageMedia[attachmentId] = reference;
            // Pictures serve as their own preview; other media with a stored thumbnail
            // point at it through the preview id.
            IReadOnlyDictionary<string, string> attachmentFields =
                string.IsNullOrWhiteSpace(row.ThumbnailPath)
                || reference.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true
                    ? EmptyFields
                    : new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["previewMediaId"] = PreviewPrefix + mediaId.ToString(CultureInfo.InvariantCulture)
                    };
            // The fields are copied into a new dictionary instead of being added to, since the
            // chosen dictionary may be the shared EmptyFields.
            if (viewOnceLabel is not null)
                attachmentFields = new Dictionary<string, string>(attachmentFields, StringComparer.Ordinal)
                {
                    ["mediaLabel"] = viewOnceLabel,
                    ["viewOnce"] = bool.TrueString
                };
            attachments.Add(new MessageAttachmentContent(
                attachmentId, reference.FileName, reference.MimeType, reference.ByteLength, null, attachmentFields));
            caption = reference.Caption;
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["messageType"] = row.MessageType.ToString(CultureInfo.InvariantCulture),
            ["messageStatus"] = row.MessageStatus.ToString(CultureInfo.InvariantCulture),
            ["starred"] = row.Starred.ToString(CultureInfo.InvariantCulture)
        };
        // Message text wins over the media caption, and stickers and live locations may then
        // rewrite the text.
        var text = DisplayText(row.Text, true) ?? caption;
        text = DescribeStickerOrLiveLocation(row, attachments, fields, text);

        // Type 5 rows are treated as locations unless both coordinates are zero. The "R" format
        // stores the full coordinates, while the text keeps at most six decimals. For example, a
        // place name with latitude 1.5 and longitude 2.25 becomes "name (1.5, 2.25)", and without
        // a name it becomes "Location: 1.5, 2.25".
        if (row.MessageType == 5 && (row.Latitude != 0 || row.Longitude != 0))
        {
            fields["latitude"] = row.Latitude.ToString("R", CultureInfo.InvariantCulture);
            fields["longitude"] = row.Longitude.ToString("R", CultureInfo.InvariantCulture);
            var placeName = DisplayText(row.MediaTitle, true);
            if (placeName is not null) fields["placeName"] = placeName;
            text ??= placeName is not null
                ? string.Create(CultureInfo.InvariantCulture,
                    $"{placeName} ({row.Latitude:0.######}, {row.Longitude:0.######})")
                : string.Create(CultureInfo.InvariantCulture,
                    $"Location: {row.Latitude:0.######}, {row.Longitude:0.######}");
        }

        // For type 4 contact cards, the stored card name beats the name parsed from the vCard, and
        // phones beat emails for the detail. The fallback text reads "Contact: name — detail", or
        // it uses only whichever part exists.
        if (row.MessageType == 4 && (!string.IsNullOrWhiteSpace(row.VCardName) || !string.IsNullOrWhiteSpace(row.VCard)))
        {
            var (cardName, phones, emails) = ParseSharedVCard(row.VCard);
            var contactName = DisplayText(row.VCardName, false) ?? cardName;
            if (contactName is not null) fields["contactName"] = contactName;
            if (phones.Count > 0) fields["contactPhones"] = string.Join("; ", phones);
            if (emails.Count > 0) fields["contactEmails"] = string.Join("; ", emails);
            if (!string.IsNullOrWhiteSpace(row.VCard)) fields["hasContactCard"] = bool.TrueString;
            fields["mediaLabel"] = "Contact";
            var contactDetail = phones.Count > 0 ? string.Join(", ", phones)
                : emails.Count > 0 ? string.Join(", ", emails) : null;
            text ??= contactName is null
                ? contactDetail is null ? null : "Contact: " + contactDetail
                : contactDetail is null ? "Contact: " + contactName : "Contact: " + contactName + " — " + contactDetail;
        }

        // Messages sent by the owner carry no sender address or name.
        var senderAddress = row.FromOwner ? null : WhatsAppAddress(row.AuthorJid);
        var senderName = row.FromOwner ? null : ResolveSenderName(row, senderAddress);
        // An unnamed sender whose JID is conversation-scoped is marked, so the missing name is
        // explained and not left blank.
        if (!row.FromOwner && senderName is null && IsConversationScopedJid(row.AuthorJid))
            fields["senderScope"] = "conversation";
        if (senderAddress is not null) fields["senderAddress"] = senderAddress;

        var kind = ClassifyTimelineKind(row, attachments.Count);
        // A deleted message always has its text replaced, whatever the earlier steps produced.
        if (row.MessageType == DeletedType)
        {
            text = "This message was deleted";
            fields["contentState"] = "deleted";
        }
        else if (kind == TimelineEventKind.SystemNotice && row.MessageType is GroupEventType or SystemType)
        {
            var actor = row.FromOwner ? "You" : senderName;
            fields["groupEvent"] = row.GroupEventType.ToString(CultureInfo.InvariantCulture);
            // The actor is "You" for the owner, otherwise the resolved sender. When no description
            // can be built, single-word text is dropped, while text containing a space is kept.
            var description = DescribeSystemEvent(row, actor, jid => ResolvePerson(jid, namedPeople));
            if (description is not null) text = description;
            else if (text is not null && !text.Trim().Contains(' ', StringComparison.Ordinal)) text = null;
        }
        else if (kind == TimelineEventKind.Poll)
        {
            // Without parsed poll details the existing text is kept.
            text = extras.Poll is { } poll ? DescribePoll(poll, fields) : text;
        }
        else if (kind == TimelineEventKind.Call)
        {
            text = DescribeCall(WhatsAppMessageDetails.ParseCall(row.CallMetadata), row.FromOwner, fields);
        }

        // The view-once label supplies the text only when there is neither an attachment nor any
        // text.
        if (viewOnceLabel is not null)
        {
            fields["viewOnce"] = bool.TrueString;
            fields["mediaLabel"] = viewOnceLabel;
            if (attachments.Count == 0 && text is null) text = viewOnceLabel;
        }
        if (extras.Edit?.EditedAt is { } editedAt)
            fields["editedAt"] = editedAt.ToString("O", CultureInfo.InvariantCulture);
        if (extras.Reactions.Count > 0)
            fields["reactionCount"] = extras.Reactions.Count.ToString(CultureInfo.InvariantCulture);

        var parentId = row.ParentMessageId?.ToString(CultureInfo.InvariantCulture);
        // The message is flagged as edited when edit details exist, unless the event is a
        // deletion.
        return new TimelineEvent(
            row.Id.ToString(CultureInfo.InvariantCulture), conversationId, kind, FromAppleSeconds(row.RawDate),
            row.FromOwner ? null : senderAddress, senderName, row.FromOwner,
            new MessageContent(text, [], [], [], attachments, parentId, fields),
            parentId, extras.Edit is not null && kind != TimelineEventKind.Deletion, false, null,
            fields, null, null, senderAddress, row.Starred);
    }
}
