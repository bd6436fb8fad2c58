using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>
/// Reads deleted call records. The same shape as live call history — when, who, what kind —
/// so a recovered call reads in the same terms as a recorded one, and the difference is carried
/// by the row's status rather than by a different way of describing it.
/// </summary>
internal sealed class DeletedCallsReader : DeletedRowReader
{
    private const int MinimumTableColumns = 8;

    public override KnownDatabase Database => KnownDatabases.CallHistory;

    public override async Task<IReadOnlyList<RecoveredItem>> ReadAsync(
        SqliteConnection connection, string databasePath, CancellationToken cancellationToken)
    {
        var table = await ResidueTable.ReadAsync(
            connection, "ZCALLRECORD", cancellationToken: cancellationToken).ConfigureAwait(false);
        // The table must exist, be at least eight columns wide and start with a row-id alias.
        if (table is null || table.Columns.Count < MinimumTableColumns || !table.Columns[0].IsRowIdAlias)
        {
            return Array.Empty<RecoveredItem>();
        }

        var date = table.IndexOf("ZDATE");
        var address = table.IndexOf("ZADDRESS");
        var originated = table.IndexOf("ZORIGINATED");
        var answered = table.IndexOf("ZANSWERED");
        var duration = table.IndexOf("ZDURATION");
        var provider = table.IndexOf("ZSERVICE_PROVIDER");
        var unique = table.IndexOf("ZUNIQUE_ID");
        var kind = table.IndexOf("ZCALLTYPE");
        // Only the date, address and originated columns are required. The other columns may be
        // absent (-1), and reads of them are then left out.
        if (date < 0 || address < 0 || originated < 0)
        {
            return Array.Empty<RecoveredItem>();
        }

        // For example, with date at 3, address at 5, originated at 4, answered absent and duration
        // at 6, this gives 7, raised to the minimum of 8.
        var width = Math.Max(
            new[] { date, address, originated, answered, duration }.Max() + 1,
            MinimumTableColumns);
        var rows = await Task.Run(
            () => SqliteResidueScanner.Scan(
                databasePath,
                new[] { new ResidueTable(table.Name, table.Columns, width) },
                record =>
                    // Held against the implausible before anything is live-checked.
                    Number(record, date) is { } seconds
                        && SimpleCategoryDatabase.AppleSeconds(seconds) is { Year: >= 2007 and < 2100 }
                        && Integer(record, originated) is >= 0 and <= 1
                        && (answered < 0 || Integer(record, answered) is not { } received || received is >= 0 and <= 1)
                        && (duration < 0 || Number(record, duration) is not { } length || length is >= 0 and < 1_000_000)
                        && Address(record, address) is { Length: > 0 },
                cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // One call can leave a record on several pages; its start time and destination
        // report it once.
        var reported = new HashSet<(double Started, string Destination)>();
        var items = new List<RecoveredItem>();
        foreach (var record in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The key is the exact start time plus the destination, and it is checked before the
            // live lookup.
            if (Number(record, date) is not { } seconds || Address(record, address) is not { } destination
                || !reported.Add((seconds, destination)))
            {
                continue;
            }

            // A call still in history is live data; the unique id identifies it when present,
            // and the start time otherwise.
            IReadOnlyList<int> identifying = Text(record, unique) is { Length: > 0 } ? [unique] : [date];
            if (await LiveRows.ExistsAsync(connection, record, identifying, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            var placed = Integer(record, originated) == 1;
            // A call counts as missed only when it was incoming and answered is present and equal
            // to 0. A null answered value reads as incoming.
            var missed = !placed && answered >= 0 && Integer(record, answered) == 0;
            var label = placed ? "Outgoing call" : missed ? "Missed call" : "Incoming call";
            var providerValue = Text(record, provider);
            // A call type outside the int range is passed on as unknown.
            var kindValue = Integer(record, kind) is { } raw && raw is >= 0 and <= int.MaxValue ? (int)raw : (int?)null;
            var detail = CallHistoryProvider.Kind(providerValue, kindValue, null);
            // A duration under one second adds no length. For example, 125.4 seconds rounds to 125
            // and reads as 2:05.
            if (DeletedRowReader.Number(record, duration) is { } length && length >= 1)
            {
                var span = TimeSpan.FromSeconds(Math.Round(length));
                detail = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{detail} · {(int)span.TotalMinutes}:{span.Seconds:00}");
            }

            items.Add(new RecoveredItem(
                RecoveredKind.Call,
                When: SimpleCategoryDatabase.AppleSeconds(seconds),
                Who: destination,
                Text: label,
                Detail: detail,
                record.IsComplete,
                From: From(record.Origin)));
        }

        return items;
    }

    private static string? Address(ResidueRecord record, int column)
    {
        var text = Text(record, column);

        // A value that does not read as text may still hold the destination as bytes.
        // Bounded and held to characters a destination is made of, so a partial stranded
        // value cannot pass for a number.
        if (text is null && Bytes(record, column) is { Length: > 0 and <= 256 } prefix)
        {
            try
            {
                // This decoder throws on invalid UTF-8, so malformed bytes yield null instead of
                // replacement characters.
                text = new System.Text.UTF8Encoding(false, true).GetString(prefix);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        // Bytes of up to 256 can decode to more than 128 characters; such text is then rejected
        // here.
        return text is { Length: > 0 and <= 128 }
               && text.All(c => char.IsAsciiLetterOrDigit(c) || "+-.@_ ()*#,;".Contains(c, StringComparison.Ordinal))
            ? text
            : null;
    }
}
