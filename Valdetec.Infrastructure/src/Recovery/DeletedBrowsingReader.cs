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
/// Reads rows Safari deleted from its own history. The visit times are the valuable find:
/// they are when the history said the page was visited, not when it was deleted. Rows that
/// still exist are left out, so a page deleted once and visited again is not listed as recovered.
/// </summary>
internal sealed class DeletedBrowsingReader : DeletedRowReader
{
    // A row narrower than this cannot hold the columns read from it and is skipped.
    private const int MinimumItemColumns = 5;
    private const int MinimumVisitColumns = 6;

    public DeletedBrowsingReader(KnownDatabase database)
    {
        Database = database;
    }

    public override KnownDatabase Database { get; }

    public override async Task<IReadOnlyList<RecoveredItem>> ReadAsync(
        SqliteConnection connection, string databasePath, CancellationToken cancellationToken)
    {
        var liveItems = await ResidueTable.ReadAsync(
            connection, "history_items", cancellationToken: cancellationToken).ConfigureAwait(false);
        var liveVisits = await ResidueTable.ReadAsync(
            connection, "history_visits", cancellationToken: cancellationToken).ConfigureAwait(false);

        var tables = new List<ResidueTable>();
        var url = -1;
        ResidueTable? itemTable = null;
        // A table is scanned only when it exists, is at least this wide and its first column is a
        // row-id alias; otherwise it is left out of the scan.
        if (liveItems is { Columns.Count: >= MinimumItemColumns } && liveItems.Columns[0].IsRowIdAlias)
        {
            url = liveItems.IndexOf("url");
            if (url >= 0)
            {
                itemTable = new ResidueTable(liveItems.Name, liveItems.Columns, MinimumItemColumns);
                tables.Add(itemTable);
            }
        }

        var item = -1;
        var time = -1;
        var title = -1;
        ResidueTable? visitTable = null;
        if (liveVisits is { Columns.Count: >= MinimumVisitColumns } && liveVisits.Columns[0].IsRowIdAlias)
        {
            item = liveVisits.IndexOf("history_item");
            time = liveVisits.IndexOf("visit_time");
        // "title" is a content column — optional; the address is enough to name a page.
            title = liveVisits.IndexOf("title");
            if (item >= 0 && time >= 0)
            {
                // The scan width covers the last column read. For example, with item 1, time 2 and
                // no title (-1), that gives 3, raised to the minimum of 6.
                var width = Math.Max(new[] { item, time, title }.Max() + 1, MinimumVisitColumns);
                visitTable = new ResidueTable(liveVisits.Name, liveVisits.Columns, width);
                tables.Add(visitTable);
            }
        }

        // With neither table usable there is nothing to scan, so the file is not read at all.
        if (tables.Count == 0)
        {
            return Array.Empty<RecoveredItem>();
        }

        // The scan runs off the caller's thread, and the token can stop it both before it starts
        // and while it runs.
        var records = await Task.Run(
            () => SqliteResidueScanner.Scan(databasePath, tables, cancellationToken: cancellationToken),
            cancellationToken).ConfigureAwait(false);

        // Name an item only when it is itself gone.
        var addresses = new Dictionary<long, string>();
        var deletedAddresses = new List<(ResidueRecord Record, string Address)>();
        foreach (var record in records.Where(record => ReferenceEquals(record.Table, itemTable)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var address = Text(record, url);
            // An address still present in the live table is not deleted, so it is skipped. The
            // check compares the url column alone.
            if (address is null || !IsAddress(address) || await LiveRows.ExistsAsync(connection, record, [url], cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            if (record.RowId is { } owner)
            {
                // The first address seen for a row id wins. A record without a row id is still
                // listed below, but no visit can find it.
                addresses.TryAdd(owner, address);
            }

            deletedAddresses.Add((record, address));
        }

        var items = new List<RecoveredItem>();
        var shown = new HashSet<string>(StringComparer.Ordinal);
        var visits = new HashSet<(long Owner, DateTimeOffset When)>();
        foreach (var record in records.Where(record => ReferenceEquals(record.Table, visitTable)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Duplicate copies of one visit, with the same item and time, are dropped before the
            // live check. The first copy is the one kept.
            if (Integer(record, item) is not { } owner
                || When(record, time) is not { } when
                || !visits.Add((owner, when)))
            {
                continue;
            }

            // A visit counts as live only when both its item and its time match a live row.
            if (await LiveRows.ExistsAsync(connection, record, [item, time], cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            // The history item carries the address; when it is gone too, the visit's own
            // title is all there is left to name it by.
            var address = addresses.GetValueOrDefault(owner)
                ?? await LookupAsync(connection,
                    "SELECT url FROM history_items WHERE id = $key", owner, cancellationToken).ConfigureAwait(false) as string;
            var name = Text(record, title);
            // An empty title counts as no title.
            var label = string.IsNullOrEmpty(name) ? null : name;
            if (address is null && label is null)
            {
                continue;
            }

            if (address is not null)
            {
                // This records addresses already reported through a visit, so the address-only
                // pass below does not repeat them.
                shown.Add(address);
            }

            items.Add(new RecoveredItem(
                RecoveredKind.Visit,
                When: when,
                Who: Host(address),
                Text: label ?? address ?? string.Empty,
                Detail: address ?? "Page title only; its address was not recovered",
                IsComplete: record.IsComplete && address is not null,
                From: From(record.Origin)));
        }

        // Deleted address rows that no surviving visit names still say what was on the device:
        // the owner's visits may have been erased while the address tombstone survived.
        foreach (var (record, address) in deletedAddresses)
        {
            // Adding to the same set also drops repeats among the deleted addresses themselves,
            // compared ordinally.
            if (shown.Add(address))
            {
                items.Add(new RecoveredItem(
                    RecoveredKind.Visit,
                    When: null,
                    Who: Host(address),
                    Text: address,
                    Detail: "Address only; the visit's time was not recovered",
                    IsComplete: false,
                    From: From(record.Origin)));
            }
        }

        return items;
    }

    // A page address only: absolute, of bounded length and of a web or file scheme.
    private static bool IsAddress(string? value) =>
        value is { Length: >= 8 and <= 4096 }
        && Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https" or "file" or "ftp";

    private static string Host(string? address) =>
        address is not null && Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.Host : string.Empty;

    /// <summary>
    /// A time outside the years 2007 to 2099 gives null, and the visit is then skipped.
    /// </summary>
    private static DateTimeOffset? When(ResidueRecord record, int column)
    {
        // Also held against the implausible: a recovered integer that decodes to a date far
        // outside anyone's browsing history is noise rather than a recovered visit.
        return Number(record, column) is { } seconds && SimpleCategoryDatabase.AppleSeconds(seconds) is { Year: >= 2007 and < 2100 } visited
            ? visited
            : null;
    }
}
