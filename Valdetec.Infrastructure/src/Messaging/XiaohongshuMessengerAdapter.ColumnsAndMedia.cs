/*
 * Reads the structure of a Xiaohongshu chat database and resolves message attachments to files in
 * the backup catalog. ResolveMessageColumnsAsync checks the message table and its required
 * columns, looks for optional chat and user tables, and records the actual column names in an
 * XiaohongshuColumns value. It also counts leftover tables that it did not map.
 * ResolveMediaNoLockAsync turns a media id into a resolved, missing or invalid result. The store's
 * DisposeAsync closes the database while holding its gate.
 */
using System.Data.Common;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Reads the Xiaohongshu / Red (小红书) chat database.</summary>
internal sealed partial class XiaohongshuMessengerAdapter : IMessengerAdapter
{
    /// <summary>
    /// On failure, Columns is null and Reason is a sentence fragment saying why the database cannot
    /// be read. On success, Reason is null and Extra is the number of tables that are not excluded
    /// by NotChatTables and were not used here.
    /// </summary>
    private static async Task<(XiaohongshuColumns? Columns, string? Reason, long Extra)> ResolveMessageColumnsAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
        // The table name is matched without regard to case. The name as stored in the database is
        // kept for later queries.
        string? messages = tables.FirstOrDefault(static name => name.Equals(MessagesName, StringComparison.OrdinalIgnoreCase));
        if (messages is null)
            return (null, "it has no XYPMMessageMessageModel table.", 0);
        IReadOnlyDictionary<string, string> message = await MessengerReaderSupport.TableColumnsAsync(connection, messages, cancellationToken).ConfigureAwait(false);
        // Each missing column is reported in table.column form, and all of them are joined into
        // one reason.
        string[] missing = RequiredMessageColumns.Where(column => !message.ContainsKey(column)).Select(column => $"{messages}.{column}").ToArray();
        if (missing.Length != 0)
            return (null, $"it is missing required columns: {string.Join(", ", missing)}.", 0);
        // At least one of the two time columns must exist. Having both is allowed.
        if (!message.ContainsKey("create_time") && !message.ContainsKey("formatCreatT"))
            return (null, $"it has neither {messages}.create_time nor {messages}.formatCreatT, so messages have no time.", 0);
        (string? chat, IReadOnlyDictionary<string, string> chatColumns) = await FindTableWithColumns("XYPMMessageChatModel", ["chat_id"]).ConfigureAwait(false);
        (string? user, IReadOnlyDictionary<string, string> userColumns) = await FindTableWithColumns("XYPMMessageUserModel", ["user_id"]).ConfigureAwait(false);
        // The message table counts as one consumed table, and each accepted chat or user table
        // adds one.
        int consumed = 1 + (chat is null ? 0 : 1) + (user is null ? 0 : 1);
        // The values from the column dictionaries, not their lookup keys, are stored as column
        // names. Optional columns that are absent become null. The chat and user key columns are
        // indexed only when their table was accepted.
        XiaohongshuColumns columns = new(
            messages,
            message["chat_id"],
            message["content"],
            message["sender_id"],
            message.GetValueOrDefault("create_time"),
            message.GetValueOrDefault("formatCreatT"),
            message.GetValueOrDefault("group_id"),
            message.GetValueOrDefault("groupChat"),
            message.GetValueOrDefault("local_chat_user_id"),
            message.GetValueOrDefault("message_id"),
            message.GetValueOrDefault("receiver_id"),
            message.GetValueOrDefault("sender_name"),
            message.GetValueOrDefault("content_type"),
            message.GetValueOrDefault("sub_type"),
            message.GetValueOrDefault("sendStatus"),
            message.GetValueOrDefault("isSpam"),
            message.GetValueOrDefault("local_image_name"),
            message.GetValueOrDefault("local_voice_name"),
            message.GetValueOrDefault("local_voice_duration"),
            message.GetValueOrDefault("local_video_name"),
            message.GetValueOrDefault("local_video_duration"),
            message.GetValueOrDefault("voiceText"),
            message.GetValueOrDefault("translation"),
            message.GetValueOrDefault("refMessageContent"),
            chat,
            chat is null ? null : chatColumns["chat_id"],
            chatColumns.GetValueOrDefault("nickname"),
            chatColumns.GetValueOrDefault("userName"),
            chatColumns.GetValueOrDefault("last_message_content"),
            chatColumns.GetValueOrDefault("last_activated_at"),
            chatColumns.GetValueOrDefault("unread_count"),
            chatColumns.GetValueOrDefault("is_muted"),
            chatColumns.GetValueOrDefault("is_blocked"),
            chatColumns.GetValueOrDefault("stickTop"),
            chatColumns.GetValueOrDefault("ownerUserId"),
            user,
            user is null ? null : userColumns["user_id"],
            userColumns.GetValueOrDefault("local_user_id"),
            userColumns.GetValueOrDefault("nickname"),
            userColumns.GetValueOrDefault("userName"),
            userColumns.GetValueOrDefault("accountName"));
        // Example: there are six non-excluded tables, and a chat table was found but no user
        // table. Then consumed is 2 and extra is 4. Math.Max keeps the result from going below
        // zero.
        long extra = tables.Count(name => !NotChatTables.Contains(name, StringComparer.OrdinalIgnoreCase)) - consumed;
        return (columns, null, Math.Max(0, extra));

        // This local function shares tables, connection and cancellationToken with the enclosing
        // method.
        async Task<(string? Table, IReadOnlyDictionary<string, string> Columns)> FindTableWithColumns(string name, string[] required)
        {
            string? table = tables.FirstOrDefault(value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (table is null)
                return (null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            IReadOnlyDictionary<string, string> found = await MessengerReaderSupport.TableColumnsAsync(connection, table, cancellationToken).ConfigureAwait(false);
            // A table that lacks a required column is rejected as null, but its columns are still
            // returned.
            return required.All(found.ContainsKey) ? (table, found) : (null, found);
        }
    }

    /// <summary>
    /// The checks run in order. An unknown id, or a photo kept only remotely, gives
    /// InvalidReference. No usable local file name gives Missing. Otherwise the catalog is
    /// searched, which gives Resolved on a match and Missing if there is none.
    /// </summary>
    private async Task<MessengerMedia?> ResolveMediaNoLockAsync(DbConnection connection, string mediaId, CancellationToken cancellationToken)
    {
        // Throws for a null, empty or whitespace id.
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // Ids absent from _media get a result that asks for the containing conversation to be
        // loaded first.
        if (!_media.TryGetValue(mediaId, out XiaohongshuMedia? media))
            return new MessengerMedia(mediaId, MessengerMediaState.InvalidReference, "attachment", null, null, null, null, "Load the containing conversation before resolving this Xiaohongshu attachment.");
        if (media.RemoteOnly)
            return new MessengerMedia(mediaId, MessengerMediaState.InvalidReference, media.FileName, media.MimeType, null, null, null, "Xiaohongshu shows this photo from its servers. The phone keeps only its web address, so the file is not part of this backup. Valdetec does not download remote content.");
        if (media.LocalName is not { } localName || MessengerReaderSupport.FileNameFromCandidate(localName) is not { } fileName)
            return new MessengerMedia(mediaId, MessengerMediaState.Missing, media.FileName, media.MimeType, null, null, null, $"Xiaohongshu recorded this {media.Noun}, but its file is not included in this backup. Valdetec does not download remote content.");
        // Catalog matches are limited to the domains of the known containers, compared ordinally.
        HashSet<string> domains = _containers.Select(static container => container.Domain).ToHashSet(StringComparer.Ordinal);
        // The catalog is searched for file nodes by the bare file name. The matcher also receives
        // the full local name and the allowed domains.
        BackupEntry? match = MessengerReaderSupport.FindUnambiguousMediaMatch(await _catalog!.SearchAsync(fileName, new SearchOptions(Kind: NodeKind.File), cancellationToken).ConfigureAwait(false), domains, localName);
        // A recorded MIME type wins. If there is none, the type is guessed from the matched file's
        // name.
        if (match is not null)
            return new MessengerMedia(mediaId, MessengerMediaState.Resolved, match.Name, media.MimeType ?? MessengerReaderSupport.MimeFromName(match.Name), match.Size, match.Domain, match.RelativePath, null);
        return new MessengerMedia(mediaId, MessengerMediaState.Missing, media.FileName, media.MimeType, null, null, null, $"Xiaohongshu recorded this {media.Noun}, but its file is not included in this backup. Valdetec does not download remote content.");
    }

    private sealed partial class XiaohongshuStore : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Waiting on the gate first means the database is not disposed while another holder of
            // the gate is using it.
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Database.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                // The gate is released before it is disposed.
                Gate.Release();
                Gate.Dispose();
            }
        }
    }
}
