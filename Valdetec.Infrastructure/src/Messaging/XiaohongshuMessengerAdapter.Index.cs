/*
 * Builds a per-store conversation index from the messenger's SQLite databases, then turns the
 * indexed entries and message rows into conversation summaries and timeline events.
 * ResolveColumnsAsync checks a store's schema and maps the columns it finds. BuildIndexAsync then
 * walks each store in turn: it reads the user table for names, the chat list for cards and the
 * message rows for per-chat statistics, and only after that works out the owner ids. It fills the
 * store's Names, MessageNames, Owners and RowByMessageId maps as well as the shared _conversations
 * list and _byId map. ToSummary and ToTimeline read that state, so they depend on BuildIndexAsync
 * having run first.
 */
using System.Globalization;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class XiaohongshuMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Returns either a column map with a null reason, or null columns with a readable sentence
    /// explaining why the store cannot be read. Unresolved counts tables that are neither in
    /// NotChatTables nor recognised here, and it is zero on every failure path.
    /// </summary>
    private static async Task<(XiaohongshuColumns? Columns, string Reason, long Unresolved)> ResolveColumnsAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        var tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
        // The match ignores case but keeps the table's stored spelling, which is the name later
        // quoted into SQL.
        var messages = tables.FirstOrDefault(name => name.Equals(MessagesName, StringComparison.OrdinalIgnoreCase));
        if (messages is null)
            return (null, $"it has no {MessagesName} table.", 0L);

        var message = await MessengerReaderSupport.TableColumnsAsync(connection, messages, cancellationToken)
            .ConfigureAwait(false);
        // Each missing required column is reported as table.column, and all of them are listed in
        // one reason.
        var missing = RequiredMessageColumns.Where(column => !message.ContainsKey(column)).Select(column => $"{messages}.{column}").ToArray();
        if (missing.Length > 0)
            return (null, $"it is missing required columns: {string.Join(", ", missing)}.", 0L);

        // Either time column is enough, but a store with neither is rejected because its messages
        // could not be placed in time.
        if (!message.ContainsKey("create_time") && !message.ContainsKey("formatCreatT"))
            return (null, $"it has neither {messages}.create_time nor {messages}.formatCreatT, so messages have no time.", 0L);

        // When a table is absent, its key column is passed as null, and every other chat or user
        // column is read through GetValueOrDefault on the returned map.
        var (chats, chat) = await OptionalTableAsync(connection, "XYPMMessageChatModel", ["chat_id"], cancellationToken)
            .ConfigureAwait(false);
        var (users, user) = await OptionalTableAsync(connection, "XYPMMessageUserModel", ["user_id"], cancellationToken)
            .ConfigureAwait(false);

        // The messages table always counts, plus one for each optional table found; messages and
        // users only gives 2.
        var recognized = 1 + (chats is null ? 0 : 1) + (users is null ? 0 : 1);
        var columns = new XiaohongshuColumns(
            messages, message["chat_id"], message["content"], message["sender_id"],
            message.GetValueOrDefault("create_time"), message.GetValueOrDefault("formatCreatT"),
            message.GetValueOrDefault("group_id"), message.GetValueOrDefault("groupChat"), message.GetValueOrDefault("local_chat_user_id"),
            message.GetValueOrDefault("message_id"), message.GetValueOrDefault("receiver_id"),
            message.GetValueOrDefault("sender_name"), message.GetValueOrDefault("content_type"),
            message.GetValueOrDefault("sub_type"), message.GetValueOrDefault("sendStatus"), message.GetValueOrDefault("isSpam"),
            message.GetValueOrDefault("local_image_name"), message.GetValueOrDefault("local_voice_name"), message.GetValueOrDefault("local_voice_duration"),
            message.GetValueOrDefault("local_video_name"), message.GetValueOrDefault("local_video_duration"),
            message.GetValueOrDefault("voiceText"), message.GetValueOrDefault("translation"), message.GetValueOrDefault("refMessageContent"),
            chats, chats is null ? null : chat["chat_id"],
            chat.GetValueOrDefault("nickname"), chat.GetValueOrDefault("userName"), chat.GetValueOrDefault("last_message_content"),
            chat.GetValueOrDefault("last_activated_at"), chat.GetValueOrDefault("unread_count"),
            chat.GetValueOrDefault("is_muted"), chat.GetValueOrDefault("is_blocked"), chat.GetValueOrDefault("stickTop"), chat.GetValueOrDefault("ownerUserId"),
            users, users is null ? null : user["user_id"], user.GetValueOrDefault("local_user_id"), user.GetValueOrDefault("nickname"),
            user.GetValueOrDefault("userName"), user.GetValueOrDefault("accountName"));

        // Example: with 10 tables, 6 of them in NotChatTables, and 3 recognised, the result is 1.
        // If recognised tables are also in NotChatTables, the difference can go negative and is
        // clamped to 0.
        var unresolved = tables.Count(name => !NotChatTables.Contains(name, StringComparer.OrdinalIgnoreCase)) - recognized;
        return (columns, null, Math.Max(0L, unresolved));
    }

    /// <summary>
    /// Stores are indexed in list order. Entry ids are prefixed with the store index, so the same
    /// chat key in two stores yields two separate conversations.
    /// </summary>
    private async Task BuildIndexAsync(CancellationToken cancellationToken)
    {
        for (var storeIndex = 0; storeIndex < _stores.Count; storeIndex++)
        {
            var store = _stores[storeIndex];
            var c = store.Columns;
            var connection = store.Database.Connection;

            // Display names by user id, and the local owner id each cached user was stored for.
            var chatIds = new HashSet<string>(StringComparer.Ordinal);
            // Pairs each cached user id with the local id it was stored under; FindOwners uses
            // these to guess the owner.
            var localUsers = new List<(string LocalId, string UserId)>();
            if (c.UsersTable is not null && c.UserId is not null)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = $"""
                    SELECT {MessengerReaderSupport.Quote(c.UserId)}, {Column(null, c.UserLocalId)}, {Column(null, c.UserNickname)},
                           {Column(null, c.UserName)}, {Column(null, c.UserAccountName)}
                    FROM {MessengerReaderSupport.Quote(c.UsersTable)};
                    """;
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var id = MessengerReaderSupport.GetText(reader, 0)?.Trim();
                    if (string.IsNullOrEmpty(id))
                        continue;
                    // The display name is the first usable of nickname, user name and account
                    // name. A later row with the same id overwrites the earlier name.
                    var names = FirstText(MessengerReaderSupport.GetText(reader, 2), MessengerReaderSupport.GetText(reader, 3),
                        MessengerReaderSupport.GetText(reader, 4));
                    if (names is not null) store.Names[id] = names;
                    var localId = MessengerReaderSupport.GetText(reader, 1)?.Trim();
                    if (!string.IsNullOrEmpty(localId)) localUsers.Add((localId, id));
                }
            }

            // The chat list: each card's name, preview, time, unread count, mute/block/pin state,
            // and the owner id the list belongs to. Chats that only have message rows still appear.
            var listed = new Dictionary<string, ListedChat>(StringComparer.Ordinal);
            var listOwners = new HashSet<string>(StringComparer.Ordinal);
            // The chat list is read only when both the table and its id column were found;
            // otherwise every conversation comes from message rows alone.
            if (c.ChatsTable is not null && c.ListChatId is not null)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = $"""
                    SELECT {MessengerReaderSupport.Quote(c.ListChatId)}, {Column(null, c.ChatNickname)}, {Column(null, c.ChatUserName)},
                           {Column(null, c.ChatLastContent)}, {Column(null, c.ChatActivated)}, {Column(null, c.ChatUnread)},
                           {Column(null, c.ChatMuted)}, {Column(null, c.ChatBlocked)}, {Column(null, c.ChatPinned)},
                           {Column(null, c.ChatOwner)}
                    FROM {MessengerReaderSupport.Quote(c.ChatsTable)};
                    """;
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var id = MessengerReaderSupport.GetText(reader, 0)?.Trim();
                    if (string.IsNullOrEmpty(id))
                        continue;
                    // Records every listed chat id so that FindOwners can reject a local user id
                    // that is itself a chat partner.
                    chatIds.Add(id);
                    var raw = MessengerReaderSupport.GetText(reader, 3)?.Trim();
                    listed[id] = new ListedChat(
                        FirstText(MessengerReaderSupport.GetText(reader, 1), MessengerReaderSupport.GetText(reader, 2)),
                        string.IsNullOrEmpty(raw) || MessengerReaderSupport.IsJsonPayload(raw) ? null : MessengerReaderSupport.Truncate(raw, 240),
                        TimeOf(reader.IsDBNull(4) ? null : reader.GetValue(4), null),
                        Math.Max(0, MessengerReaderSupport.GetInt64(reader, 5)),
                        IsTrue(reader, 6), IsTrue(reader, 7), IsTrue(reader, 8));
                    var owner = MessengerReaderSupport.GetText(reader, 9)?.Trim();
                    if (!string.IsNullOrEmpty(owner)) listOwners.Add(owner);
                }
            }

            var stats = new Dictionary<string, ChatStats>(StringComparer.Ordinal);
            var partnerReceivers = new HashSet<string>(StringComparer.Ordinal);
            var messageIds = new HashSet<string>(StringComparer.Ordinal);
            await using (var command = connection.CreateCommand())
            {
                // Sorting by k and then rid keeps each chat's rows in rowid order, so Latest and
                // Preview end up holding the values from the last row that supplies one.
                command.CommandText = $"SELECT * FROM ({RowsSql(c)}) ORDER BY k, rid;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var row = ReadRow(reader);
                    if (!stats.TryGetValue(row.Chat, out var chat))
                        stats[row.Chat] = chat = new ChatStats();

                    store.MessageCount++;
                    chat.Count++;
                    // A row without a usable time leaves the previous Latest in place.
                    chat.Latest = TimeOf(row.CreateTime, row.FormatTime) ?? chat.Latest;

                    // rowid order = insertion order: the first row carrying a server message id
                    // is the earliest, which is the row a reply anchor resolves to.
                    var messageLabel = row.MessageId?.Trim();
                    if (!string.IsNullOrEmpty(messageLabel))
                        store.RowByMessageId.TryAdd(messageLabel, row.RowId);

                    chat.Preview = Describe(row).Preview ?? chat.Preview;
                    var receiver = row.Receiver?.Trim();
                    // Receiver and sender ids both go into messageIds; FindOwners only accepts a
                    // local id that actually appears in these rows.
                    if (!string.IsNullOrEmpty(receiver)) messageIds.Add(receiver);
                    var sender = row.Sender?.Trim();
                    if (string.IsNullOrEmpty(sender))
                        continue;

                    messageIds.Add(sender);
                    chat.Senders.Add(sender);
                    // TryAdd keeps the first non-blank name seen for each sender.
                    if (!string.IsNullOrWhiteSpace(row.SenderName))
                        store.MessageNames.TryAdd(sender, row.SenderName.Trim());
                    // On a DM, chat_id is the counterpart's id, so a row the counterpart sent
                    // names the owner as its receiver.
                    if (!row.IsGroup && string.Equals(sender, row.ChatId?.Trim(), StringComparison.Ordinal))
                    {
                        var partnerReceiver = row.Receiver?.Trim();
                        if (!string.IsNullOrEmpty(partnerReceiver) && !string.Equals(partnerReceiver, sender, StringComparison.Ordinal))
                            partnerReceivers.Add(partnerReceiver);
                    }
                }
            }

            // Owners must be settled before the merge below, because IsOwner decides the
            // counterpart, the participant list and the title.
            FindOwners(store, listOwners, localUsers, chatIds, messageIds, partnerReceivers);

            // Listed chats are mapped to the key form the message rows use, then merged with those
            // keys. Union removes duplicates, so a listed chat with rows appears once, and a
            // listed chat without rows still appears.
            foreach (var key in listed.Keys.Select(id => ChatKeyFor(id, stats))
                         .Union(stats.Keys, StringComparer.Ordinal))
            {
                // Only the chat: and group: prefixes yield a chat id; any other key gets no card.
                var chatId = key.StartsWith("chat:", StringComparison.Ordinal) ? key["chat:".Length..]
                    : key.StartsWith("group:", StringComparison.Ordinal) ? key["group:".Length..] : null;
                var card = chatId is not null && listed.TryGetValue(chatId, out var hit) ? hit : null;
                var info = stats.GetValueOrDefault(key) ?? new ChatStats();
                var isGroup = key.StartsWith("group:", StringComparison.Ordinal);
                // Only a chat: key whose id is not an owner names a counterpart; group keys never
                // do.
                var counterpart = key.StartsWith("chat:", StringComparison.Ordinal) && !store.IsOwner(key["chat:".Length..])
                    ? key["chat:".Length..] : null;
                var others = info.Senders.Where(id => !store.IsOwner(id)).ToArray();
                if (others.Length == 0 && !string.IsNullOrEmpty(counterpart))
                    others = [counterpart]; // a DM in which only the owner wrote
                var names = others.Select(store.NameOf).Distinct(StringComparer.Ordinal).ToArray();
                // A chat counts as a group if its key says so or if it has more than one distinct
                // non-owner name.
                isGroup = isGroup || names.Length > 1;
                // Title order: the card name, then the joined participant names (for example "A,
                // B"), then a generic group label, then the counterpart's name or a generic label.
                var title = card?.Name ?? (names.Length > 0 ? string.Join(", ", names)
                    : isGroup ? "Group chat"
                    : string.IsNullOrEmpty(counterpart) ? "Xiaohongshu chat" : store.NameOf(counterpart));
                // Message time wins over the card's activation time; the card's value is used only
                // when no row had a time.
                var latest = info.Latest ?? card?.Activated;

                var entry = new ConversationEntry($"{storeIndex.ToString(CultureInfo.InvariantCulture)}:{key}", storeIndex, key, title, names,
                    latest, MessengerReaderSupport.TimeSortKey(latest), info.Preview ?? card?.LastContent,
                    info.Count, isGroup, card);

                // An id already present is skipped, so the first entry built for an id is the one
                // kept.
                if (!_byId.TryAdd(entry.Id, entry))
                    continue;
                _conversations.Add(entry);
            }
        }

        // Newest first by ordinal comparison of SortKey; ties fall back to descending Id so that
        // the order stays stable.
        _conversations.Sort((left, right) =>
        {
            var byLatest = string.CompareOrdinal(right.SortKey, left.SortKey);
            return byLatest != 0 ? byLatest : string.CompareOrdinal(right.Id, left.Id);
        });
    }

    /// <summary>
    /// The group: form is chosen only when statistics exist under group: and not under chat:. For
    /// id "5" with only "group:5", the result is "group:5"; with neither key, it is "chat:5".
    /// </summary>
    private static string ChatKeyFor(string chatId, Dictionary<string, ChatStats> stats) =>
        stats.ContainsKey($"chat:{chatId}") || !stats.ContainsKey($"group:{chatId}")
            ? $"chat:{chatId}" : $"group:{chatId}";

    // An owner id on the chat list settles it. Otherwise a single cached local user id that is
    // not itself a chat and shows up on the message rows is taken, and failing that the one
    // receiver of every row a DM counterpart sent.
    private static void FindOwners(
        XiaohongshuStore store, HashSet<string> listOwners,
        List<(string LocalId, string UserId)> localUsers, HashSet<string> chatIds, HashSet<string> messageIds,
        HashSet<string> partnerReceivers)
    {
        // Owner ids from the chat list take precedence, and the other heuristics are not tried.
        if (listOwners.Count > 0)
        {
            store.Owners.UnionWith(listOwners);
            return;
        }

        // Only local ids that differ from their user id count. Exactly one distinct such id is
        // required: it must not be a listed chat, and it must appear among the message ids unless
        // no message ids were seen at all. Failing that, exactly one partner receiver is required,
        // otherwise no owner is set.
        var taken = localUsers.Where(pair => !string.Equals(pair.LocalId, pair.UserId, StringComparison.Ordinal))
            .Select(pair => pair.LocalId).Distinct(StringComparer.Ordinal).ToArray();
        if (taken.Length == 1 && !chatIds.Contains(taken[0]) && (messageIds.Count == 0 || messageIds.Contains(taken[0])))
            store.Owners.Add(taken[0]);
        else if (partnerReceivers.Count == 1)
            store.Owners.UnionWith(partnerReceivers);
    }

    /// <summary>
    /// Without a chat-list card, unread and conversation metadata are marked as not retained, and
    /// unread, pinned and muted default to 0, false and false. A card adds a blocked flag only when
    /// it is set.
    /// </summary>
    private ConversationSummary ToSummary(ConversationEntry item)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["messageCount"] = item.MessageCount.ToString(CultureInfo.InvariantCulture),
            ["sourcePath"] = _stores[item.StoreIndex].RelativePath
        };
        if (item.Listed is null)
        {
            metadata["unreadState"] = "not-retained";
            metadata["conversationMetadata"] = "not-retained";
        }
        else if (item.Listed.Blocked)
        {
            metadata["blocked"] = "true";
        }
        return new ConversationSummary(
            item.Id, "inbox", item.Title, item.Participants, null, item.LatestTime, item.LatestPreview,
            item.Listed?.Unread ?? 0, item.Listed?.Pinned ?? false, item.Listed?.Muted ?? false, false, null,
            MessengerCompleteness.CompleteLocalStore, metadata, item.IsGroup ? MessengerConversationKind.Group : MessengerConversationKind.Direct);
    }

    /// <summary>
    /// Builds one timeline event from a message row, using the store's owner set, names and reply
    /// index filled by BuildIndexAsync.
    /// </summary>
    private TimelineEvent ToTimeline(ConversationEntry conversation, XiaohongshuStore store, MessageRow row)
    {
        // Some rows carry no sender id at all (content-only system or media rows); those need a
        // clean null, not a whitespace value that would defeat the ownership and name fallbacks.
        var sender = row.Sender?.Trim();
        if (string.IsNullOrEmpty(sender))
            sender = null;
        var outgoing = sender is not null && store.IsOwner(sender);
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // On a DM with an unlearned owner every row is legitimately ambiguous; say that
            // instead of asserting a direction.
            ["direction"] = outgoing ? "outgoing" : store.Owners.Count == 0 ? "unknown-owner" : "incoming"
        };
        AddField(metadata, "messageId", row.MessageId);
        AddField(metadata, "contentType", row.ContentType);
        AddField(metadata, "subType", row.SubType);
        AddField(metadata, "sendStatus", row.SendStatus);
        // A client-side spam classification, not a safety verdict.
        if (row.IsSpam)
            metadata["spam"] = "true";
        AddPlainField(metadata, "translation", row.Translation);
        string? replySourceId = null;
        // Quoted content that ReplyTo can parse gives both the quoted text and a message id. The
        // id is looked up in RowByMessageId, which holds the earliest row with that id, and the
        // row id becomes the reply source. Unparsed quoted content is kept as raw text.
        if (ReplyTo(row.QuotedContent) is { } quoted)
        {
            AddPlainField(metadata, "quotedText", quoted.Item1);
            var quotedMessageId = quoted.Item2;
            if (quotedMessageId is not null && store.RowByMessageId.TryGetValue(quotedMessageId, out var replyRow))
                replySourceId = replyRow.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            AddPlainField(metadata, "quotedText", row.QuotedContent);
        }

        var shown = Describe(row);
        var attachments = new List<MessageAttachmentContent>();
        // Describe yields at most one media part, so a row carries at most one attachment.
        if (shown.Media is { } part)
            attachments.Add(AddAttachment(conversation.StoreIndex, row, part));
        if (shown.ContentState is not null)
            metadata["contentState"] = shown.ContentState;
        if (shown.Kind == TimelineEventKind.SharedPost)
            metadata["contentLabel"] = shown.Text ?? CannotShow;
        else if (shown.Kind == TimelineEventKind.SharedPost)
            metadata["contentLabel"] = "Shared a note";

        // Links in text content come from the shared extractor, plus those the row description
        // found; a media row whose content is a bare web address adds that address too.
        var links = new List<string>(MessengerReaderSupport.ExtractLinks(
            shown.Kind == TimelineEventKind.Message ? shown.Text : null));
        links.AddRange(shown.Links);
        // The raw content is added as a link only for media rows and only when the whole content
        // is a web address.
        if (shown.Media is not null && IsWebAddress(row.Content))
            links.Add(row.Content.Trim());
        // The event id is the row id as an invariant string, which is the same form used for reply
        // sources. Owner rows are shown as "You"; other rows use the sender's resolved name.
        return new TimelineEvent(
            row.RowId.ToString(CultureInfo.InvariantCulture),
            conversation.Id,
            shown.Kind,
            TimeOf(row.CreateTime, row.FormatTime),
            sender,
            outgoing ? "You" : sender is null ? null : store.NameOf(sender),
            outgoing,
            new MessageContent(
                shown.Text, [], links.Distinct(StringComparer.Ordinal).ToArray(),
                [], attachments, replySourceId, metadata),
            replySourceId, false, false, null, metadata);
    }
}
