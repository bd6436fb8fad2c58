/*
 * Builds conversation summaries from each TikTok message store into the adapter's shared
 * `_conversations` list and `_byId` map, and adds a count of unrecognized message rows to
 * `_unknownRecords`. Each store gets three queries on its own connection: one gathers the distinct
 * senders per conversation, one gets each conversation's message count, latest timestamp and
 * latest rowid, and one counts rows whose Content JSON has none of the known fields. That count is
 * then reduced by the rows that Parse still recognizes from fallback columns. After all stores are
 * read, the conversations are sorted newest first.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class TikTokMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public async ValueTask LoadAsync(CancellationToken cancellationToken)
    {
        // The store index `gi` becomes the prefix of each conversation Id, so the same
        // conversation code in stores 0 and 1 yields two separate entries, "0:abc" and "1:abc".
        for (var gi = 0; gi < _stores.Count; gi++)
        {
            var store = _stores[gi];
            var columns = store.Columns;
            var connection = store.Database.Connection;

            // Maps each conversation code to its senders. GROUP BY 1, 2 makes each pair unique,
            // and ORDER BY keeps each list in sorted order.
            var members = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT {MessengerReaderSupport.Quote(columns.Conversation)}, {MessengerReaderSupport.Quote(columns.Sender)} FROM {MessengerReaderSupport.Quote(columns.Table)}\r\nWHERE {MessengerReaderSupport.Quote(columns.Conversation)} IS NOT NULL AND {MessengerReaderSupport.Quote(columns.Sender)} IS NOT NULL\r\nGROUP BY 1, 2 ORDER BY 1, 2;";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var conversation = MessengerReaderSupport.GetText(reader, 0);
                    var sender = MessengerReaderSupport.GetText(reader, 1);
                    // Rows whose values GetText returns as null are dropped, even though the query
                    // already excludes SQL NULLs.
                    if (conversation is not null && sender is not null)
                    {
                        if (!members.TryGetValue(conversation, out var list))
                        {
                            list = [];
                            members[conversation] = list;
                        }
                        list.Add(sender);
                    }
                }
            }

            // The same sort-key expression is built twice: once for the outer alias m and once for
            // the correlated subquery's alias l.
            string? lastKeyExpression = SortKeyExpression("m", columns.LocalCreated);
            string lastKeyReference = SortKeyExpression("l", columns.LocalCreated);
            using (var lastCommand = connection.CreateCommand())
            {
                // The subquery picks the rowid of the conversation's newest row, and the higher
                // rowid wins a tie on the sort key. count(*) counts every row in the conversation.
                lastCommand.CommandText = $"SELECT m.{MessengerReaderSupport.Quote(columns.Conversation)}, count(*), max({lastKeyExpression}),\r\n       (SELECT l.rowid FROM {MessengerReaderSupport.Quote(columns.Table)} AS l\r\n        WHERE l.{MessengerReaderSupport.Quote(columns.Conversation)} = m.{MessengerReaderSupport.Quote(columns.Conversation)}\r\n        ORDER BY {lastKeyReference} DESC, l.rowid DESC LIMIT 1)\r\nFROM {MessengerReaderSupport.Quote(columns.Table)} AS m\r\nWHERE m.{MessengerReaderSupport.Quote(columns.Conversation)} IS NOT NULL\r\nGROUP BY m.{MessengerReaderSupport.Quote(columns.Conversation)};";
                await using var reader = await lastCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var conversationCode = MessengerReaderSupport.GetText(reader, 0);
                    if (string.IsNullOrEmpty(conversationCode)) continue;
                    // A NULL maximum becomes 0 seconds before FromFlexibleEpoch converts it.
                    var localCreatedSeconds = reader.IsDBNull(2) ? 0d : reader.GetDouble(2);
                    var localCreated = MessengerReaderSupport.FromFlexibleEpoch(localCreatedSeconds);
                    // Only the newest row's content is parsed, to supply the preview text. With no
                    // rowid the preview comes from ParsedContent.Unrecognized(null).
                    var parsed = reader.IsDBNull(3) ? ParsedContent.Unrecognized(null) : await ReadParsedAsync(store, reader.GetInt64(3), cancellationToken).ConfigureAwait(false);

                    members.TryGetValue(conversationCode, out var rawMembers);
                    rawMembers ??= [];
                    // Blank senders and the store owner's own uid are removed, so the member list
                    // holds only other participants.
                    var validMembers = rawMembers.Where(value => !string.IsNullOrWhiteSpace(value) && !string.Equals(value, store.OwnerUid, StringComparison.Ordinal)).ToArray();
                    MessengerConversationKind kind;
                    var direct = DirectConversation().Match(conversationCode);
                    if (direct.Success)
                    {
                        kind = MessengerConversationKind.Direct;
                        var first = direct.Groups[1].Value;
                        var second = direct.Groups[2].Value;

                        // If the first captured id is the owner, the other party is the second.
                        // Otherwise the first is taken, even when neither id matches the owner.
                        var other = string.Equals(first, store.OwnerUid, StringComparison.Ordinal) ? second : first;
                        // The other party is put at the front when they never appear as a sender,
                        // so a direct chat still names its counterpart.
                        if (!validMembers.Contains(other, StringComparer.Ordinal)) validMembers = [other, .. validMembers];
                    }
                    else
                    {
                        // A code that is not direct counts as a group only with at least two
                        // non-owner senders. With one or none it is Unknown.
                        kind = validMembers.Length > 1 ? MessengerConversationKind.Group : MessengerConversationKind.Unknown;
                    }

                    // Distinct runs after DisplayName, so two ids that map to the same name show
                    // once. The title joins at most four names and falls back to "TikTok
                    // conversation" when none remain. The single-member argument uses the unmapped
                    // count: exactly one valid member gives that raw id.
                    var uniqueMembers = validMembers.Select(DisplayName).Distinct(StringComparer.Ordinal).ToArray();
                    var conversation = new ConversationEntry($"{gi.ToString(CultureInfo.InvariantCulture)}:{conversationCode}", gi, conversationCode, uniqueMembers.Length == 0 ? "TikTok conversation" : string.Join(", ", uniqueMembers.Take(4)), uniqueMembers, validMembers.Length == 1 ? validMembers[0] : null, localCreated, MessengerReaderSupport.TimeSortKey(localCreated), parsed.PreviewText, kind, reader.GetInt64(1));
                    // TryAdd keeps the first entry for a repeated Id, so calling this again does
                    // not duplicate conversations already loaded.
                    if (_byId.TryAdd(conversation.Id, conversation)) _conversations.Add(conversation);
                }
            }

            // Unknown record census: rows whose Content is not a JSON object carrying any known field
            using (var unknownCommand = connection.CreateCommand())
            {
                string quotedContent = MessengerReaderSupport.Quote(columns.Content);
                // A row is unknown when its Content is NULL, is invalid JSON, is not an object, or
                // lacks every listed field. COALESCE turns the NULL sum of an empty table into 0.
                unknownCommand.CommandText = $"SELECT COALESCE(sum(CASE\r\n    WHEN {quotedContent} IS NULL THEN 1\r\n    WHEN json_valid({quotedContent}) = 0 THEN 1\r\n    WHEN json_type({quotedContent}) <> 'object' THEN 1\r\n    WHEN json_extract({quotedContent}, '$.text') IS NULL\r\n     AND json_extract({quotedContent}, '$.tips') IS NULL\r\n     AND json_extract({quotedContent}, '$.display_name') IS NULL\r\n     AND json_type({quotedContent}, '$.url') IS NULL\r\n     AND json_extract({quotedContent}, '$.itemId') IS NULL\r\n     AND json_extract({quotedContent}, '$.room_id') IS NULL\r\n     AND json_type({quotedContent}, '$.stickers') IS NULL\r\n     AND json_type({quotedContent}, '$.joker_stickers') IS NULL THEN 1\r\n    ELSE 0 END), 0)\r\nFROM {MessengerReaderSupport.Quote(columns.Table)};";
                // The count adds up across all stores rather than being reset for each one.
                _unknownRecords += Convert.ToInt64(await unknownCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            }

            // Rows that the fallback columns still let Parse recognize are not unknown after all
            _unknownRecords -= await CountReadableProtobufOnlyAsync(store, cancellationToken).ConfigureAwait(false);
        }
        // Sorts by SortKey in descending ordinal order, then by Id in descending order. For
        // example, keys "B" and "A" put the "B" entry first.
        _conversations.Sort((left, right) =>
        {
            var time = string.CompareOrdinal(right.SortKey, left.SortKey);
            return time == 0 ? string.CompareOrdinal(right.Id, left.Id) : time;
        });
    }

    /// <summary>Counts rows without usable JSON content that Parse still recognizes from the fallback columns.</summary>
    private static async Task<long> CountReadableProtobufOnlyAsync(TikTokStore store, CancellationToken cancellationToken)
    {
        var columns = store.Columns;
        // Without any fallback column, Parse has nothing extra to recover from, so no unknown row
        // can be reclassified.
        if (columns.ContentPb is null && columns.Type is null && columns.Deleted is null) return 0L;
        using var command = store.Database.Connection.CreateCommand();
        var quotedContent = MessengerReaderSupport.Quote(columns.Content);
        // Missing columns are replaced with NULL or 0 literals, which keeps the reader ordinals
        // fixed at 0 to 3. The WHERE clause repeats the census condition, so this counts only rows
        // the census counted.
        command.CommandText = $"SELECT {quotedContent}, {(columns.ContentPb is null ? "NULL" : MessengerReaderSupport.Quote(columns.ContentPb))}, {(columns.Type is null ? "NULL" : MessengerReaderSupport.Quote(columns.Type))},\r\n       {(columns.Deleted is null ? "0" : MessengerReaderSupport.Quote(columns.Deleted))}\r\nFROM {MessengerReaderSupport.Quote(columns.Table)}\r\nWHERE CASE\r\n    WHEN {quotedContent} IS NULL THEN 1\r\n    WHEN json_valid({quotedContent}) = 0 THEN 1\r\n    WHEN json_type({quotedContent}) <> 'object' THEN 1\r\n    WHEN json_extract({quotedContent}, '$.text') IS NULL\r\n     AND json_extract({quotedContent}, '$.tips') IS NULL\r\n     AND json_extract({quotedContent}, '$.display_name') IS NULL\r\n     AND json_type({quotedContent}, '$.url') IS NULL\r\n     AND json_extract({quotedContent}, '$.itemId') IS NULL\r\n     AND json_extract({quotedContent}, '$.room_id') IS NULL\r\n     AND json_type({quotedContent}, '$.stickers') IS NULL\r\n     AND json_type({quotedContent}, '$.joker_stickers') IS NULL THEN 1\r\n    ELSE 0 END = 1;";
        long count = 0;
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A row is skipped as deleted only when the flag reads as a nonzero long. Any
                // other stored type is treated as not deleted.
                if (!reader.IsDBNull(3) && reader.GetValue(3) is long deleted && deleted != 0) continue;
                string? json = MessengerReaderSupport.GetText(reader, 0);
                var pb = reader.IsDBNull(1) ? null : reader.GetValue(1) as byte[];
                // A type value is used only when it is stored as an integer. Any other type
                // becomes null.
                long? type = reader.IsDBNull(2) ? default(long?) : reader.GetValue(2) as long?;
                // Each row recognized here is later subtracted from `_unknownRecords`.
                if (Parse(json, pb, type).Recognized) count++;
            }
        }
        return count;
    }
}
