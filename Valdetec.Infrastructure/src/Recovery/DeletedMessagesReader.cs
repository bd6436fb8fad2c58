using Valdetec.Core;
using Valdetec.Core.Categories;
using Valdetec.Core.TypedStream;
using Valdetec.Infrastructure.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>
/// Recovers deleted messages from the message table, keyed by guid, with the sender looked up in
/// the live handle table.
/// </summary>
internal sealed class DeletedMessagesReader : DeletedRowReader
{
    // A message dated before the iPhone's 2007 introduction, or after 2100, is not
    // a genuine timestamp but leftover page content misread as one, so it is rejected.
    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly double EarliestSeconds =
        (new DateTimeOffset(2007, 1, 1, 0, 0, 0, TimeSpan.Zero) - AppleEpoch).TotalSeconds;
    private static readonly double LatestSeconds =
        (new DateTimeOffset(2100, 1, 1, 0, 0, 0, TimeSpan.Zero) - AppleEpoch).TotalSeconds;

    public override KnownDatabase Database => KnownDatabases.Messages;

    public override async Task<IReadOnlyList<RecoveredItem>> ReadAsync(
        SqliteConnection connection,
        string databasePath,
        CancellationToken cancellationToken)
    {
        var message = await ResidueTable
            .ReadAsync(connection, "message", cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        if (message is null)
        {
            return Array.Empty<RecoveredItem>();
        }

        var guid = message.IndexOf("guid");
        var text = message.IndexOf("text");
        var body = message.IndexOf("attributedBody");
        var handle = message.IndexOf("handle_id");
        var service = message.IndexOf("service");
        var date = message.IndexOf("date");
        var fromMe = message.IndexOf("is_from_me");
        if (guid < 0 || text < 0 || date < 0 || fromMe < 0)
        {
            return Array.Empty<RecoveredItem>();
        }

        // guid is the primary key and is not rowid-aliased, so it is what binds a later live
        // message to this one once the page holding it has been reused.
        var table = new ResidueTable(message.Name, message.Columns,
            Math.Max(Math.Max(guid, text), Math.Max(date, fromMe)) + 1);

        var records = await Task.Run(
            () => SqliteResidueScanner.Scan(databasePath, new[] { table }, cancellationToken: cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // One message usually survives in several stale copies, one per time the page was
        // reused. Keep only the most complete copy of each, so a message with a date never
        // appears twice just because one of its copies lost the timestamp before the others.
        var ranked = new Dictionary<string, (ResidueRecord Record, string Words)>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            // A message with no identifier cannot be matched against a live one, so it is
            // left out rather than reported as something it may not be.
            if (Text(record, guid) is not { } identifier)
            {
                continue;
            }

            var stored = Text(record, text);
            // The plain text column is preferred, and attributedBody is decoded only when text is
            // null or empty.
            var words = Readable(stored is { Length: > 0 } ? stored : AttributedBody.Text(Bytes(record, body)));
            if (words is null)
            {
                continue;
            }

            // On equal decoded column counts, the copy seen first is kept.
            if (!ranked.TryGetValue(identifier, out var kept) || record.DecodedColumns > kept.Record.DecodedColumns)
            {
                ranked[identifier] = (record, words);
            }
        }

        // Misses are cached as an empty string, so each handle is queried once.
        var handles = new Dictionary<long, string>();
        var items = new List<RecoveredItem>(ranked.Count);
        foreach (var (record, words) in ranked.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await LiveRows.ExistsAsync(connection, record, [guid], cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            var contact = string.Empty;
            // A handle of zero or below is not looked up and leaves the contact empty.
            if (Integer(record, handle) is { } handleId and > 0)
            {
                if (!handles.TryGetValue(handleId, out var phone))
                {
                    var found = await LookupAsync(
                        connection, "SELECT id FROM handle WHERE ROWID = $key", handleId, cancellationToken)
                        .ConfigureAwait(false);
                    phone = found as string ?? string.Empty;
                    handles[handleId] = phone;
                }

                contact = phone;
            }

            // Any value other than 0 or 1 is reported as unknown rather than guessed.
            var sent = Integer(record, fromMe) is { } mine
                ? mine == 1 ? "Sent" : mine == 0 ? "Received" : "Direction not recovered"
                : "Direction not recovered";
            var serviceText = Text(record, service);
            var detail = serviceText is { Length: > 0 } ? sent + " · " + serviceText : sent;

            items.Add(new RecoveredItem(
                RecoveredKind.Message,
                Integer(record, date) is { } stored ? When(stored) : null,
                contact,
                words,
                detail,
                record.IsComplete,
                From(record.Origin)));
        }

        return items;
    }

    // The column stores nanoseconds on current systems and seconds on older ones; telling
    // them apart by magnitude keeps messages from both eras reading correctly.
    private static DateTimeOffset? When(long stored)
    {
        // Seconds up to 2100 stay near 3.2 billion, far below the threshold, while nanoseconds
        // since 2007 are far above it. For example, 700,000,000,000,000,000 becomes 700,000,000
        // seconds, about 22 years after 2001.
        var seconds = stored > 100_000_000_000 ? stored / 1e9 : stored;
        return seconds >= EarliestSeconds && seconds <= LatestSeconds
            ? AppleEpoch.AddSeconds(seconds)
            : null;
    }

    private static bool IsIdentifierCharacter(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '.' or ':' or '/' or '_' or '-' or '+' or '@';

    // A body left with nothing but the attachment placeholder is a genuine message whose
    // attachment is gone, so it is named plainly rather than dropped.
    private static string? Readable(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        var words = stored.Replace("￼", string.Empty, StringComparison.Ordinal).Trim();
        return words.Length == 0
            ? stored.Contains('￼', StringComparison.Ordinal)
                ? "Photo or attachment (the file itself is not recoverable)"
                : null
            : words;
    }
}
