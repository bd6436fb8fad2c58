/*
 * Reads one page of a WhatsApp chat's messages from the SQLite store, newest first, and finds
 * backup files for a message's media. ReadPageAsync runs its query under _gate so only one read
 * uses the connection at a time. Its query is keyset-paged, and its optional columns follow the
 * schema flags. Each row, with its parsed receipt details, becomes a timeline event, and reaction
 * events are placed ahead of their message. FindBackupAsync prefers a media item's original file
 * and falls back to its thumbnail.
 */
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class WhatsAppMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    private async Task<MessengerPage<TimelineEvent>> ReadPageAsync(
        string conversationId, int limit, bool cacheMedia, MessengerCursor? before, CancellationToken cancellationToken,
        IDictionary<string, MediaReference>? pageMedia = null)
    {
        ValidateLimit(limit);
        if (_addressBook is not null)
        {
            // The result is not used here; awaiting it before taking the gate keeps that load
            // outside the serialized section.
            await _addressBook.GetAsync(cancellationToken).ConfigureAwait(false);
        }
        var chatId = ParseId(conversationId, nameof(conversationId));
        // Parse before the gate so a malformed cursor is rejected without
        // queueing behind a read in flight.
        var after = before is null ? null : ParseMessageCursor(before);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Ties the token to the connection so a running query is interrupted on cancellation;
            // the interrupt surfaces as the SqliteException caught below.
            using var interrupt = SqliteInterrupt.Attach(_database.Connection, cancellationToken);
            using var command = _database.Connection.CreateCommand();
            // Undated messages get sort_date -1, so they follow every non-negative dated message.
            // Each CTE takes up to $limit rows so the union can fill the page. The cursor's
            // RawDate picks the undated filter: above -1, the cursor is in the dated part and all
            // undated rows still follow; exactly -1, it is inside the undated part, so paging
            // resumes below its Z_PK; below -1, the undated block is already behind it and "AND 0"
            // drops it. NULL placeholders keep the column count and order fixed whatever tables
            // exist.
            command.CommandText =
                $"""
                WITH dated AS MATERIALIZED (
                    SELECT Z_PK, ZMESSAGEDATE AS sort_date
                    FROM ZWAMESSAGE
                    WHERE ZCHATSESSION = $chat AND ZMESSAGEDATE IS NOT NULL {(after is null ? "" : "AND (ZMESSAGEDATE, Z_PK) < ($date, $id)")}
                    ORDER BY ZMESSAGEDATE DESC, Z_PK DESC LIMIT $limit
                ), undated AS MATERIALIZED (
                    SELECT Z_PK, -1 AS sort_date
                    FROM ZWAMESSAGE
                    WHERE ZCHATSESSION = $chat AND ZMESSAGEDATE IS NULL {(after is null || after.RawDate > -1 ? "" : after.RawDate == -1 ? "AND Z_PK < $id" : "AND 0")}
                    ORDER BY Z_PK DESC LIMIT $limit
                ), page AS MATERIALIZED (
                    SELECT * FROM dated UNION ALL SELECT * FROM undated
                    ORDER BY sort_date DESC, Z_PK DESC LIMIT $limit
                )
                SELECT m.Z_PK, m.ZMESSAGEDATE, m.ZFROMJID, m.ZPUSHNAME, m.ZISFROMME,
                       m.ZTEXT, m.ZMESSAGETYPE, m.ZMESSAGESTATUS, m.ZSTARRED,
                       m.ZPARENTMESSAGE, m.ZGROUPEVENTTYPE,
                       media.Z_PK, media.ZMEDIALOCALPATH, media.ZTHUMBNAILLOCALPATH,
                       media.ZTITLE, media.ZFILESIZE, media.ZLATITUDE, media.ZLONGITUDE,
                       media.ZVCARDNAME, media.ZVCARDSTRING,
                       {(_hasGroupMembers ? "member.ZMEMBERJID, member.ZCONTACTNAME, member.ZFIRSTNAME" : "NULL, NULL, NULL")},
                       {(_hasReceiptInfo ? "info.ZRECEIPTINFO" : "NULL")}, {(_hasMediaMetadata ? $"CASE WHEN m.ZMESSAGETYPE = {CallType} THEN media.ZMETADATA END" : "NULL")}
                FROM page
                JOIN ZWAMESSAGE AS m ON m.Z_PK = page.Z_PK
                LEFT JOIN ZWAMEDIAITEM AS media ON media.Z_PK = m.ZMEDIAITEM
                {(_hasGroupMembers ? "LEFT JOIN ZWAGROUPMEMBER AS member ON member.Z_PK = m.ZGROUPMEMBER" : "")}
                {(_hasReceiptInfo ? "LEFT JOIN ZWAMESSAGEINFO AS info ON info.Z_PK = m.ZMESSAGEINFO" : "")}
                ORDER BY page.sort_date DESC, page.Z_PK DESC;
                """;
            command.Parameters.AddWithValue("$chat", chatId);
            // With no cursor, these defaults are bound but the query text never references $date
            // or $id.
            command.Parameters.AddWithValue("$date", after?.RawDate ?? -1);
            command.Parameters.AddWithValue("$id", after?.RowId ?? long.MaxValue);
            // One row beyond the page size shows whether older messages remain. For example, a
            // limit of 50 returning 51 rows means another page exists.
            command.Parameters.AddWithValue("$limit", limit + 1);
            var rows = new List<MessageRow>(limit + 1);
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    rows.Add(ReadMessage(reader));
                }
            }

            MessengerCursor? nextCursor = null;
            if (rows.Count > limit)
            {
                rows.RemoveAt(rows.Count - 1);
                // The cursor comes from the last kept row, so the next call resumes strictly below
                // it in (date, Z_PK) order.
                nextCursor = ToMessageCursor(rows[^1]);
            }

            // Parse each row's receipt blob exactly once and share the result
            // across all derivations below.
            var details = rows.Select(row => WhatsAppMessageDetails.Parse(row.ReceiptInfo)).ToArray();
            var profilePushNames = await LoadProfilePushNamesAsync(rows, cancellationToken).ConfigureAwait(false);
            // Reaction senders' JIDs are added to the lookup so reaction events can be named
            // alongside message authors.
            var names = await LoadNamedPeopleAsync(chatId, rows, details.SelectMany(static detail => detail.Reactions).Select(static reaction => reaction.Jid).OfType<string>(), cancellationToken).ConfigureAwait(false);
            await MarkLiveLocationsAsync(rows, cancellationToken).ConfigureAwait(false);
            var events = new List<TimelineEvent>(rows.Count);
            for (var index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                // Push names are attached per row by author JID; rows without an author or a
                // stored name get null.
                var timelineEvent = ToTimeline(conversationId, row with
                {
                    ProfilePushName = row.AuthorJid is not null
                        && profilePushNames.TryGetValue(row.AuthorJid, out var profilePushName)
                            ? profilePushName
                            : null,
                }, cacheMedia, pageMedia, names, details[index]);
                var reactions = details[index].Reactions;
                // Reactions are walked from last to first and added before their message, so in
                // the newest-first list the latest reaction comes first, directly above the
                // message.
                for (var reaction = reactions.Count - 1; reaction >= 0; reaction--)
                {
                    events.Add(ToReaction(timelineEvent, reactions[reaction], reaction, names));
                }

                events.Add(timelineEvent);
            }

            return new MessengerPage<TimelineEvent>(events, nextCursor);
        }
        catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
        {
            // Turning the interrupt into OperationCanceledException lets callers handle it like
            // any other cancellation.
            throw new OperationCanceledException("The conversation read was cancelled.", exception, cancellationToken);
        }
        finally
        {
            // Releasing in finally means a failed or cancelled read never leaves the gate held for
            // later reads.
            _gate.Release();
        }
    }

    private async Task<(BackupEntry? Entry, bool IsThumbnail)> FindBackupAsync(
        MediaReference reference, CancellationToken cancellationToken)
    {
        // The original file wins; the thumbnail is only the fallback preview.
        var original = await FindPathAsync(reference.Path, cancellationToken).ConfigureAwait(false);
        if (original is not null)
        {
            return (original, false);
        }

        // When neither path is found, Entry is null while IsThumbnail is still true.
        return (await FindPathAsync(reference.ThumbnailPath, cancellationToken).ConfigureAwait(false), true);
    }
}
