/*
 * Searches one chat's messages in a shared search index, loads the conversation list with
 * participants and group photos, and answers per-chat summary lookups. Search and load are
 * separate context objects whose fields are set before their async method runs. Both attach a
 * SqliteInterrupt to their connection for as long as it is in use.
 */
using System.Data.Common;
using System.Globalization;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class MessagesProvider : IMessagesProvider
{
    private sealed partial class ConversationSearchContext
    {
        /// <summary>
        /// Opens its own read-only, non-pooled connection to the index's database file. It returns
        /// at most `limit` matches for `chatRowId`, ordered by date and then by id.
        /// </summary>
        internal async Task<IReadOnlyList<MessageMatch>> SearchMessagesAsync()
        {
            // WaitAsync lets cancellation end this wait without cancelling the shared start task,
            // which other callers may still be awaiting.
            var index = await this.provider.StartShared(this.provider._searchIndex)
                .WaitAsync(this.cancellationToken)
                .ConfigureAwait(false);
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = index.DatabasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(this.cancellationToken).ConfigureAwait(false);
            await using (connection.ConfigureAwait(false))
            {
                using var interrupt = SqliteInterrupt.Attach(connection, this.cancellationToken);
                var command = connection.CreateCommand();
                await using (command.ConfigureAwait(false))
                {
                    // AddMatchCondition gets the command as well as the term, so it can bind its
                    // own parameters. Only the table name and condition it returns are
                    // interpolated into the SQL. The chat id and limit are bound below.
                    var (table, where) = AddMatchCondition(command, this.term);
                    // The CASTs make filtering and ordering numeric even if values are stored as
                    // text. Otherwise "10" would sort before "9".
                    command.CommandText = string.Create(
                        CultureInfo.InvariantCulture,
                        $"SELECT message_id, raw_date\r\nFROM {table}\r\nWHERE {where} AND CAST(chat_id AS INTEGER) = $chat\r\nORDER BY CAST(raw_date AS INTEGER), CAST(message_id AS INTEGER)\r\nLIMIT $limit");
                    command.Parameters.AddWithValue("$chat", this.chatRowId);
                    command.Parameters.AddWithValue("$limit", this.limit);

                    var matches = new List<MessageMatch>();
                    var reader = await command.ExecuteReaderAsync(this.cancellationToken).ConfigureAwait(false);
                    await using (reader.ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(this.cancellationToken).ConfigureAwait(false))
                        {
                            // A NULL raw_date is read as 0, and 0 yields a match with no date
                            // rather than a converted timestamp.
                            var rawDate = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
                            matches.Add(new MessageMatch(
                                reader.GetInt64(0),
                                rawDate != 0L ? AppleTime(rawDate) : null));
                        }
                    }

                    return matches;
                }
            }
        }
    }

    /// <summary>
    /// Holds the schema, token and owning provider that GetConversationsAsync reads. The caller
    /// must fill these in first.
    /// </summary>
    private sealed class ConversationLoadContext
    {
        public Schema schema;
        public CancellationToken cancellationToken;
        public MessagesProvider Owner;

        internal async Task<IReadOnlyList<Conversation>> GetConversationsAsync()
        {
            var connection = await this.schema.Connections.OpenAsync(this.cancellationToken).ConfigureAwait(false);
            await using (connection.ConfigureAwait(false))
            {
                using var interrupt = SqliteInterrupt.Attach(connection, this.cancellationToken);
                // Participants are read first because ReadConversationsAsync takes them as input.
                var participants = await ReadParticipantsAsync(connection, this.cancellationToken).ConfigureAwait(false);
                var (conversations, cacheRoomnames) = await ReadConversationsAsync(
                        connection, this.schema, participants, this.cancellationToken)
                    .ConfigureAwait(false);

                // A group photo is resolved centrally rather than once per reader, so
                // the attachment records are read on the one connection and each
                // distinct guid costs exactly one record read.
                if (cacheRoomnames.Count > 0 && this.schema.AttachmentColumns.Contains("guid"))
                {
                    var raws = await ReadAttachmentsByGuidAsync(
                            connection,
                            this.schema,
                            cacheRoomnames.Values.Distinct(StringComparer.Ordinal).ToArray(),
                            this.cancellationToken)
                        .ConfigureAwait(false);
                    // A conversation gets a photo only if its chat row id has a cached guid and
                    // that guid's record was found. Every other conversation keeps its original
                    // value.
                    for (var index = 0; index < conversations.Count; index++)
                    {
                        if (cacheRoomnames.TryGetValue(conversations[index].ChatRowId, out var guid)
                            && raws.TryGetValue(guid, out var raw))
                        {
                            // Conversation is replaced with a copy made by `with`, and the copy is
                            // written back into the list slot.
                            conversations[index] = conversations[index] with
                            {
                                GroupPhoto = await this.Owner.ToAttachmentAsync(raw, false, this.cancellationToken).ConfigureAwait(false),
                            };
                        }
                    }
                }

                return conversations;
            }
        }
    }

    /// <summary>
    /// Per-chat summaries keyed by chat id. For a chat with no entry, the message id and first date
    /// come back null and both counts come back 0.
    /// </summary>
    private sealed class ConversationHeads
    {
        public Dictionary<long, ConversationHead> heads;

        internal long? GetLastMessageId(long chatId) =>
            this.heads.TryGetValue(chatId, out var head) ? head.MessageId : null;

        internal long GetMessageCount(long chatId) =>
            this.heads.TryGetValue(chatId, out var head) ? head.Count : 0L;

        internal long GetUnreadCount(long chatId) =>
            this.heads.TryGetValue(chatId, out var head) ? head.Unread : 0L;

        internal long? GetFirstDate(long chatId) =>
            this.heads.TryGetValue(chatId, out var head) ? head.FirstDate : null;
    }
}
