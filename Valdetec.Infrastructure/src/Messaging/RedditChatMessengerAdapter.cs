/*
 * Builds an index of conversations from one or more cached Reddit chat SQLite stores, then turns
 * those conversations and their message rows into the shared messenger summary and timeline types.
 * BuildIndexAsync reads each store in _stores in turn. It loads contacts, channel memberships,
 * channel rows and messages, then merges them into ConversationEntry items kept in _conversations
 * and _byId. While doing so it fills each store's Names and Owners, which ToSummary and ToTimeline
 * read back through NameOf and IsOwner. AddRemote records remote image and GIF attachments in
 * _media under ids of the form reddit:store:row:part, and LoadMediaRowAsync rebuilds one such
 * entry by parsing that id and re-reading the URL column under the store's Gate.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class RedditChatMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Runs up to four queries per store. Each optional table is skipped when its column names are
    /// null, so a store with only a messages table still yields conversations. Entries from all
    /// stores go into one list, which is sorted once at the end.
    /// </summary>
    private async Task BuildIndexAsync(CancellationToken cancellationToken)
    {
        for (var storeIndex = 0; storeIndex < _stores.Count; storeIndex++)
        {
            var store = _stores[storeIndex];
            var columns = store.Columns;
            var connection = store.Database.Connection;

            // Maps a contact's key column to its user value, so that membership rows that refer to
            // a contact by key are rewritten to the user value. Contacts with no match pass
            // through unchanged. If two contacts share a key, the later row wins.
            var contactUsers = new Dictionary<string, string>(StringComparer.Ordinal);
            if (columns.ContactsTable is not null && columns.ContactUser is not null)
            {
                await using var command = connection.CreateCommand();
                // Optional emits a literal NULL for any column the schema lacks, which keeps the
                // reader ordinals fixed at 0 to 3 whatever columns exist.
                command.CommandText = $"""
SELECT {MessengerReaderSupport.Quote(columns.ContactUser)}, {Optional(alias: null, columns.ContactUsername)}, {Optional(alias: null, columns.ContactRealName)},
       {Optional(alias: null, columns.ContactKey)}
FROM {MessengerReaderSupport.Quote(columns.ContactsTable)};
""";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var user = MessengerReaderSupport.GetText(reader, 0);
                    if (user is null || user.Length == 0) continue;
                    // The display name falls back from username to real name and then to the raw
                    // user value. A repeated user overwrites the earlier name.
                    store.Names[user] = DisplayName(MessengerReaderSupport.GetText(reader, 1),
                        MessengerReaderSupport.GetText(reader, 2)) ?? user;
                    var publicKey = MessengerReaderSupport.GetText(reader, 3);
                    if (publicKey is not null && publicKey.Length > 0) contactUsers[publicKey] = user;
                }
            }

            // Lists for each channel may hold the same user more than once; duplicates are removed
            // later, when participants are built.
            var members = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (columns.MembersTable is not null && columns.MemberChannel is not null && columns.MemberContact is not null)
            {
                await using var command = connection.CreateCommand();
                command.CommandText =
                    $"SELECT {MessengerReaderSupport.Quote(columns.MemberChannel)}, {MessengerReaderSupport.Quote(columns.MemberContact)} FROM {MessengerReaderSupport.Quote(columns.MembersTable)};";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var channel = MessengerReaderSupport.GetText(reader, 0);
                    if (channel is null || channel.Length == 0) continue;
                    var contact = MessengerReaderSupport.GetText(reader, 1);
                    if (contact is null || contact.Length == 0) continue;
                    if (!members.TryGetValue(channel, out var list))
                    {
                        members[channel] = list = [];
                    }
                    list.Add(contactUsers.GetValueOrDefault(contact) ?? contact);
                }
            }

            // Rows are keyed by the text of the id, but ChannelRow keeps the raw value from
            // GetValue(0). Owners are collected per store across every channel, so owner checks
            // later apply store-wide.
            var channels = new Dictionary<string, ChannelRow>(StringComparer.Ordinal);
            if (columns.ChannelsTable is not null && columns.ChannelId is not null)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = $"""
SELECT {MessengerReaderSupport.Quote(columns.ChannelId)}, {Optional(alias: null, columns.ChannelName)}, {Optional(alias: null, columns.ChannelOwner)},
       {Optional(alias: null, columns.ChannelUnread)}, {Optional(alias: null, columns.ChannelMembers)}, {Optional(alias: null, columns.ChannelDraft)},
       {Optional(alias: null, columns.ChannelMuted)}, {Optional(alias: null, columns.ChannelHidden)}, {Optional(alias: null, columns.ChannelCreated)}
FROM {MessengerReaderSupport.Quote(columns.ChannelsTable)};
""";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var key = MessengerReaderSupport.GetText(reader, 0);
                    if (key is null || key.Length == 0) continue;
                    var owner = MessengerReaderSupport.GetText(reader, 2);
                    if (owner is not null && owner.Length > 0) store.Owners.Add(owner);
                    // A null member count stays null rather than becoming 0, which lets ToSummary
                    // leave memberCount out. Muted and hidden are true for any nonzero integer.
                    channels[key] = new ChannelRow(reader.GetValue(0), MessengerReaderSupport.GetText(reader, 1),
                        MessengerReaderSupport.GetInt64(reader, 3), reader.IsDBNull(4) ? null : MessengerReaderSupport.GetInt64(reader, 4),
                        MessengerReaderSupport.GetText(reader, 5), MessengerReaderSupport.GetInt64(reader, 6) != 0,
                        MessengerReaderSupport.GetInt64(reader, 7) != 0, MessengerReaderSupport.FromSqliteValue(reader.GetValue(8)));
                }
            }
            // Casting the timestamp to REAL, with null treated as 0, orders numeric and
            // numeric-text timestamps alike. The rowid breaks ties in insertion order. The loop
            // below overwrites LatestValue and Preview on every row, so this order decides which
            // message counts as the latest.
            var latestSortExpression = $"COALESCE(CAST(m.{MessengerReaderSupport.Quote(columns.Timestamp)} AS REAL), 0)";

            var messageChannels = new Dictionary<string, ChannelStats>(StringComparer.Ordinal);
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = $"""
SELECT m.{MessengerReaderSupport.Quote(columns.Channel)}, m.{MessengerReaderSupport.Quote(columns.Timestamp)}, {Optional("m", columns.Body)},
       {Optional("m", columns.Sender)}, {Optional("m", columns.Image)}, {Optional("m", columns.Gif)}
FROM {MessengerReaderSupport.Quote(columns.MessagesTable)} AS m
WHERE m.{MessengerReaderSupport.Quote(columns.Channel)} IS NOT NULL
ORDER BY {latestSortExpression}, m.rowid;
""";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var channel = MessengerReaderSupport.GetText(reader, 0);
                    if (channel is null || channel.Length == 0) continue;
                    if (!messageChannels.TryGetValue(channel, out var stats))
                    {
                        messageChannels[channel] = stats = new ChannelStats(reader.GetValue(0));
                    }

                    var body = MessengerReaderSupport.GetText(reader, 2);
                    // Preview priority is the trimmed body cut to 240 characters, else "Photo"
                    // when an image is present, else "GIF", else null. A null preview keeps the
                    // earlier message's preview, so a trailing empty row does not blank it.
                    var preview = !string.IsNullOrWhiteSpace(body) ? MessengerReaderSupport.Truncate(body.Trim(), 240) :
                        !string.IsNullOrWhiteSpace(MessengerReaderSupport.GetText(reader, 4)) ? "Photo" :
                        !string.IsNullOrWhiteSpace(MessengerReaderSupport.GetText(reader, 5)) ? "GIF" : null;
                    var sender = MessengerReaderSupport.GetText(reader, 3);
                    if (sender is not null && sender.Length > 0) stats.Senders.Add(sender);
                    stats.MessageCount++;
                    // Set from every row, including a null timestamp, so it always holds the value
                    // of the last row read for the channel.
                    stats.LatestValue = reader.IsDBNull(1) ? null : reader.GetValue(1);
                    stats.Preview = preview ?? stats.Preview;
                }
            }

            // The union covers channels that appear only in the channel table (empty stats, count
            // 0) and channels seen only in messages (channelRow is null).
            foreach (var channel in channels.Keys.Union(messageChannels.Keys, StringComparer.Ordinal))
            {
                channels.TryGetValue(channel, out var channelRow);
                var stats = messageChannels.GetValueOrDefault(channel) ?? new ChannelStats(channelRow?.Key ?? channel);
                var participantsRaw = members.TryGetValue(channel, out var memberCandidates) ? memberCandidates : [];
                // Participants combine members and senders and drop owners. They are deduplicated
                // by key, then again by display name, because two keys can resolve to the same
                // name.
                var participantKeys = participantsRaw.Concat(stats.Senders)
                    .Where(user => !store.IsOwner(user)).Distinct(StringComparer.Ordinal).ToArray();
                var participants = participantKeys.Select(store.NameOf).Distinct(StringComparer.Ordinal).ToArray();
                var name = channelRow?.Name;
                // The title is the trimmed channel name. Without a name it is "Reddit chat" when
                // there are no participants, otherwise the names joined, for example
                // ["alice","bob"] gives "alice, bob".
                var title = name is { Length: > 0 } && !string.IsNullOrWhiteSpace(name) ? name.Trim() :
                    participants.Length == 0 ? "Reddit chat" : string.Join(", ", participants);
                var parsedSort = MessengerReaderSupport.FromSqliteValue(stats.LatestValue);
                var sortTime = parsedSort ?? channelRow?.Created;
                var memberCount = channelRow?.MembersCount;
                // The lifted comparison is false when memberCount is null. For example, null
                // members with keys [a,b] gives a group, while 2 members with key [a] gives a
                // direct chat.
                var isGroup = memberCount > 2 || participantKeys.Length > 1;
                // The store index prefix, as in "0:abc", keeps equal channel ids from different
                // stores apart. TryAdd drops a repeated id instead of adding a second entry.
                var item = new ConversationEntry($"{storeIndex.ToString(CultureInfo.InvariantCulture)}:{channel}", storeIndex,
                    stats.Key, title, participants, sortTime, MessengerReaderSupport.TimeSortKey(sortTime), stats.Preview,
                    stats.MessageCount, isGroup, channelRow);
                if (_byId.TryAdd(item.Id, item)) _conversations.Add(item);
            }
        }

        _conversations.Sort((left, right) =>
        {
            // Comparing right against left gives descending SortKey order, and ties fall back to
            // descending Id.
            var time = string.CompareOrdinal(right.SortKey, left.SortKey);
            return time != 0 ? time : string.CompareOrdinal(right.Id, left.Id);
        });
    }


    /// <summary>
    /// Entries without a channel row are marked not-retained for unread state and metadata, and
    /// they report 0 unread and not muted or hidden. memberCount is added only when the channel row
    /// has a value.
    /// </summary>
    private ConversationSummary ToSummary(ConversationEntry item)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["messageCount"] = item.MessageCount.ToString(CultureInfo.InvariantCulture),
            ["sourcePath"] = _stores[item.StoreIndex].RelativePath
        };
        if (item.Channel is null)
        {
            fields["unreadState"] = "not-retained";
            fields["conversationMetadata"] = "not-retained";
        }
        else if (item.Channel.MembersCount is { } members)
        {
            fields["memberCount"] = members.ToString(CultureInfo.InvariantCulture);
        }

        return new(item.Id, "inbox", item.Title, item.Participants, null, item.LatestTime, item.LatestPreview,
            item.Channel?.Unread ?? 0, false, item.Channel?.Muted ?? false, item.Channel?.Hidden ?? false,
            string.IsNullOrWhiteSpace(item.Channel?.Draft) ? null : item.Channel.Draft, MessengerCompleteness.PartialSynchronizedCache, fields,
            item.IsGroup ? MessengerConversationKind.Group : MessengerConversationKind.Direct);
    }


    private TimelineEvent ToTimeline(ConversationEntry conversation, RedditStore store, MessageRow row)
    {
        // A message is outgoing when its sender is among the store's owners. A null sender is
        // always treated as incoming.
        var outgoing = row.Sender is not null && store.IsOwner(row.Sender);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal) { ["direction"] = outgoing ? "outgoing" : "incoming" };
        AddField(fields, "type", row.Type);
        AddField(fields, "state", row.State);
        AddField(fields, "customType", row.CustomType);
        AddField(fields, "failedToSendReason", row.FailedReason);

        var attachments = new List<MessageAttachmentContent>();
        var extraLinks = new List<string>();
        AddRemote(conversation.StoreIndex, row.RowId, row.Image, "image", attachments, extraLinks);
        AddRemote(conversation.StoreIndex, row.RowId, row.Gif, "gif", attachments, extraLinks);
        // The image is added before the GIF, so when both exist the label is "Photo".
        if (attachments.Count > 0) fields["mediaLabel"] = attachments[0].AppFields["mediaLabel"];

        var body = row.Body?.Trim();
        TimelineEventKind kind;
        // Text gives Message, no text but media gives Attachment, and otherwise the event is
        // Unknown with placeholder text and contentState "empty".
        if (!string.IsNullOrEmpty(body)) kind = TimelineEventKind.Message;
        else if (attachments.Count > 0) kind = TimelineEventKind.Attachment;
        else
        {
            kind = TimelineEventKind.Unknown; body = "Message with no text"; fields["contentState"] = "empty";
        }

        var senderName = outgoing ? "You" : row.Sender is null ? null : store.NameOf(row.Sender);
        // A blank id falls back to "r" plus the rowid, for example rowid 42 gives "r42". Links
        // come from the body plus any http(s) media URLs, with duplicates removed. The same fields
        // dictionary is shared by the content and the event.
        return new(string.IsNullOrWhiteSpace(row.Id) ? $"r{row.RowId.ToString(CultureInfo.InvariantCulture)}" : row.Id,
            conversation.Id, kind, MessengerReaderSupport.FromSqliteValue(row.Timestamp), row.Sender, senderName, outgoing,
            new(string.IsNullOrEmpty(body) ? null : body, [],
                [.. MessengerReaderSupport.ExtractLinks(body).Concat(extraLinks).Distinct(StringComparer.Ordinal)],
                [], attachments, null, fields), null, false, false, null, fields);
    }

    /// <summary>
    /// Registers the media entry under reddit:{storeIndex}:{rowId}:{part}, replacing any earlier
    /// entry with that id. The URL is added to links only when it is an absolute http or https URI.
    /// </summary>
    private void AddRemote(int storeIndex, long rowId, string? url, string part,
        List<MessageAttachmentContent> attachments, List<string> links)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        var remote = url.Trim();
        var fallback = part == "gif" ? "chat.gif" : "chat-image.jpg";
        var fileName = MessengerReaderSupport.SafeFileName(MessengerReaderSupport.FileNameFromCandidate(remote), fallback);
        // A derived name with no extension takes the fallback's, so a name abc for a GIF becomes
        // abc.gif.
        if (string.IsNullOrEmpty(Path.GetExtension(fileName))) fileName += Path.GetExtension(fallback);
        // The MIME type guessed from the name wins. Otherwise it follows the part: image/gif for a
        // GIF, image/jpeg for an image.
        var mime = MessengerReaderSupport.MimeFromName(fileName) ?? (part == "gif" ? "image/gif" : "image/jpeg");
        var id = string.Create(CultureInfo.InvariantCulture, $"reddit:{storeIndex}:{rowId}:{part}");
        _media[id] = new(fileName, mime);
        attachments.Add(new(id, fileName, mime, null, null, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["availability"] = "remote-only",
            ["mediaLabel"] = part == "gif" ? "GIF" : "Photo"
        }));
        if (Uri.TryCreate(remote, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https") links.Add(remote);
    }

    private async Task LoadMediaRowAsync(string mediaId, CancellationToken cancellationToken)
    {
        // Reverses the id format built by AddRemote. A wrong part count, a prefix other than
        // "reddit", an unparsable or out-of-range store index, or a bad rowid returns without
        // effect. NumberStyles.None rejects a sign, so the store index cannot be negative.
        var parts = mediaId.Split(':');
        if (parts.Length != 4 || !string.Equals(parts[0], "reddit", StringComparison.Ordinal) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var storeIndex) ||
            storeIndex >= _stores.Count || !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                out var rowId)) return;
        var store = _stores[storeIndex];
        var column = parts[3] switch
        {
            "image" => store.Columns.Image,
            "gif" => store.Columns.Gif,
            _ => null
        };
        // Unknown parts, or a store lacking that column, stop here.
        if (column is null) return;
        string? url;
        // Gate is held only while the single query runs, and the finally block releases it even
        // when the query throws or is cancelled.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var command = store.Database.Connection.CreateCommand();
            command.CommandText =
                $"SELECT {MessengerReaderSupport.Quote(column)} FROM {MessengerReaderSupport.Quote(store.Columns.MessagesTable)} WHERE rowid = $row;";
            command.Parameters.AddWithValue("$row", rowId);
            // A missing row or a non-text value yields null, and AddRemote then returns without
            // adding anything.
            url = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        }
        finally
        {
            store.Gate.Release();
        }

        // Throwaway lists are passed because only the _media entry is wanted here.
        AddRemote(storeIndex, rowId, url, parts[3], [], []);
    }

    private static void AddField(Dictionary<string, string> fields, string name, string? value)
    {
        // Blank values are skipped, so the key is absent rather than stored as empty.
        if (!string.IsNullOrWhiteSpace(value)) fields[name] = value;
    }

    private static string? DisplayName(string? username, string? realName)
    {
        // The username wins over the real name. Both are trimmed, and null is returned when both
        // are blank.
        if (!string.IsNullOrWhiteSpace(username)) return username.Trim();
        return string.IsNullOrWhiteSpace(realName) ? null : realName.Trim();
    }


    /// <summary>
    /// Maps a store's schema to column names. Messages table, id, channel and timestamp are
    /// required. A null optional name either skips the related query or reads back as NULL.
    /// </summary>
    private sealed record RedditColumns(string MessagesTable, string Id, string Channel, string Timestamp,
        string? Sender, string? Body, string? Image, string? Gif, string? Type, string? State, string? CustomType,
        string? FailedReason, string? ContactsTable, string? ContactKey, string? ContactUser, string? ContactUsername,
        string? ContactRealName, string? MembersTable, string? MemberChannel, string? MemberContact, string? ChannelsTable,
        string? ChannelId, string? ChannelName, string? ChannelOwner, string? ChannelUnread, string? ChannelMembers,
        string? ChannelDraft, string? ChannelMuted, string? ChannelHidden, string? ChannelCreated);

    
    /// <summary>
    /// For example, alias "m" with column body gives m. followed by the quoted name, no alias gives
    /// the bare quoted name, and a null column gives NULL.
    /// </summary>
    private static string Optional(string? alias, string? column)
        => column is null ? "NULL" : $"{(alias is null ? string.Empty : $"{alias}.")}{MessengerReaderSupport.Quote(column)}";

}
