/*
 * Checks whether a SQLite chat store has the Reddit chat layout, and answers media lookups for
 * that store. InspectAsync first finds the ChatMessage table and gives a problem message if it or
 * any required column is missing. It then looks up the optional contact, channel-link and
 * direct-channel tables, and returns a column map along with a count of other tables it does not
 * read. ResolveMediaAsync checks the _media cache and fills it through LoadMediaRowAsync on a
 * miss.
 */
using Valdetec.Core.Messaging;
using System.Collections.Concurrent;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class RedditChatMessengerAdapter : IMessengerAdapter
{
    /// <summary>
    /// InspectAsync gives a problem message unless every one of these columns is on the message
    /// table, so the later indexer reads of uniqueID, channelID and timestamp cannot throw.
    /// </summary>
    private static readonly string[] RequiredMessageColumns =
    [
        "uniqueID", "channelID", "timestamp", "userID", "messageBody", "imageURL", "gifURL",
        "type", "state", "customType", "failedToSendReason"
    ];

    /// <summary>
    /// Media rows keyed by media id, ignoring case; LoadMediaRowAsync fills it and concurrent
    /// ResolveMediaAsync calls share it.
    /// </summary>
    private readonly ConcurrentDictionary<string, RedditMedia> _media = new(StringComparer.OrdinalIgnoreCase);

    private static async Task<(RedditColumns? Columns, string? Problem, long Omitted)> InspectAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, CancellationToken cancellationToken)
    {
        // A chat store is a SQLite database that *may* also hold other tables we never read.
        // An empty or unrelated database is not proof of a broken file, so we say plainly what
        // this reader expects instead of guessing at the file format.
        var tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
        // The table name is matched ignoring case, and the first match in the listed order is
        // used.
        var messages = tables.FirstOrDefault(name => name.Equals("ChatMessage", StringComparison.OrdinalIgnoreCase));
        if (messages is null)
            return (null, "it has no ChatMessage table.", 0);

        var message = await MessengerReaderSupport.TableColumnsAsync(connection, messages, cancellationToken).ConfigureAwait(false);
        var missingMessage = RequiredMessageColumns.Where(c => !message.ContainsKey(c)).Select(c => $"{messages}.{c}").ToArray();
        if (missingMessage.Length > 0)
            return (null, $"it is missing required columns: {string.Join(", ", missingMessage)}.", 0);

        // An optional table is accepted only if all of its listed columns exist; otherwise its
        // name comes back null and it counts as absent.
        var (contacts, contact) = await FirstAsync("Contact", "userID").ConfigureAwait(false);
        var (direct, link) = await FirstAsync("ContactByChannel", "channelId", "contactId").ConfigureAwait(false);
        var (channels, channel) = await FirstAsync("DirectChannel", "uniqueID").ConfigureAwait(false);

        // The tables this reader uses: ChatMessage plus each optional table that was accepted, so
        // 4 when all three are present.
        var expected = 1 + (contacts is null ? 0 : 1) + (direct is null ? 0 : 1) + (channels is null ? 0 : 1);
        var columns = new RedditColumns(
            messages, message["uniqueID"], message["channelID"], message["timestamp"],
            message.GetValueOrDefault("userID"), message.GetValueOrDefault("messageBody"),
            message.GetValueOrDefault("imageURL"), message.GetValueOrDefault("gifURL"),
            message.GetValueOrDefault("type"), message.GetValueOrDefault("state"),
            message.GetValueOrDefault("customType"), message.GetValueOrDefault("failedToSendReason"),
            contacts, contacts is null ? null : contact.GetValueOrDefault("uniqueID"),
            contacts is null ? null : contact["userID"], contact.GetValueOrDefault("username"), contact.GetValueOrDefault("realName"),
            direct, direct is null ? null : link["channelId"], direct is null ? null : link["contactId"],
            channels, channels is null ? null : channel["uniqueID"],
            channel.GetValueOrDefault("name"), channel.GetValueOrDefault("currentUserId"),
            channel.GetValueOrDefault("unreadCount"), channel.GetValueOrDefault("membersCount"),
            channel.GetValueOrDefault("draftText"), channel.GetValueOrDefault("muted"),
            channel.GetValueOrDefault("isHidden"), channel.GetValueOrDefault("createdAt"));

        // Other tables are all tables except LiveChatDetails, minus the ones used. For example, 6
        // tables including LiveChatDetails with all optional tables accepted gives 5 − 4 = 1; the
        // result never goes below zero.
        var omitted = tables.Count(name => !name.Equals("LiveChatDetails", StringComparison.OrdinalIgnoreCase)) - expected;
        return (columns, null, Math.Max(0, omitted));

        async Task<(string? Name, IReadOnlyDictionary<string, string> Columns)> FirstAsync(string name, params string[] required)
        {
            var found = tables.FirstOrDefault(value => value.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (found is null)
                return (null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

            var columns = await MessengerReaderSupport.TableColumnsAsync(connection, found, cancellationToken).ConfigureAwait(false);
            // The columns come back even when the table is rejected, because later reads use them.
            return required.All(columns.ContainsKey) ? (found, columns) : (null, columns);
        }
    }

    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        // On a miss, the row is loaded and the cache is read again; if it is still absent, media
        // stays null.
        if (!_media.TryGetValue(mediaId, out var media))
        {
            await LoadMediaRowAsync(mediaId, cancellationToken).ConfigureAwait(false);
            _media.TryGetValue(mediaId, out media);
        }

        // Both results are Missing; a found row only supplies the file name, MIME type and a
        // different explanation.
        return media is null
            ? new MessengerMedia(mediaId, MessengerMediaState.Missing, "attachment", null, null, null, null,
                Explanation: "This Reddit chat picture is not present in the local chat store.")
            : new MessengerMedia(mediaId, MessengerMediaState.Missing, media.FileName, media.MimeType, null, null, null,
                Explanation: "Reddit shows chat pictures and GIFs from its servers. The phone keeps only their web address, so the file is not part of this backup. Valdetec does not download remote content.");
    }

    private sealed record RedditMedia(string FileName, string? MimeType);
}
