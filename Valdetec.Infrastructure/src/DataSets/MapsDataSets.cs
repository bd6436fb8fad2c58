/*
 * Reads the Apple Maps sync store from a backup and offers it as three data sets: saved places,
 * visited places, and recent searches and directions. Each set is built the same way. It declares
 * its info and columns, then builds a DataSet whose probe and read delegates share the store's
 * location. ReadAsync finds the store file, runs the set's own query through source.QueryAsync and
 * wraps the rows, and for the two place sets it adds a KML document made from those same rows.
 * Every query checks which tables and columns exist before naming them, so older or newer store
 * layouts still read. Coordinate and EntityName tidy raw values for display.
 */
namespace Valdetec.Infrastructure.DataSets;

using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Microsoft.Data.Sqlite;

/// <summary>
/// Apple Maps' own store: its saved places and its browsing history.
/// </summary>
internal static class MapsDataSets
{
    /// <summary>
    /// Group and StorePath are used by both ProbeAsync and ReadAsync, so probing and reading always
    /// look at the same file.
    /// </summary>
    private const string Group = "AppDomainGroup-group.com.apple.Maps";
    private const string StorePath = "Maps/MapsSync_0.0.1";
    private const string Description = "Maps app's saved places and history";

    internal static IReadOnlyList<IDataSet> Create(DataSetSource source) =>
    [
        SavedPlaces(source),
        VisitedPlaces(source),
        History(source),
    ];

    /// <summary>
    /// All three sets report the presence of the one store they share.
    /// </summary>
    private static Task<CategoryPresence> ProbeAsync(DataSetSource source, CancellationToken ct) =>
        source.ProbeAsync(Group, StorePath, Description, ct);

    private static async Task<DataSetTable> ReadAsync(
        DataSetSource source,
        IReadOnlyList<DataSetColumn> columns,
        Func<SqliteConnection, CancellationToken, Task<List<IReadOnlyList<object?>>>> read,
        CancellationToken ct,
        Func<IReadOnlyList<IReadOnlyList<object?>>, IReadOnlyList<DataSetDocument>>? documents = null)
    {
        BackupEntry? entry = await source.FindAsync(Group, StorePath, ct).ConfigureAwait(false);
        // A missing entry, or one that is not a file, gives an empty table with the set's full
        // column list rather than an error.
        if (entry is null || entry.Kind != Valdetec.Core.Catalog.NodeKind.File)
            return DataSetTable.Empty(columns);
        // The read delegate takes the outer token through the closure, so the query and the lookup
        // cancel together.
        List<IReadOnlyList<object?>> rows = await source.QueryAsync(entry, Description, connection => read(connection, ct), ct).ConfigureAwait(false);
        // Documents are made from the finished rows, so an export holds exactly what the table
        // shows, hidden items already left out.
        return new DataSetTable(columns, rows, Documents: documents?.Invoke(rows));
    }

    private static DataSet SavedPlaces(DataSetSource source)
    {
        DataSetInfo info = new(
            "maps-saved-places",
            "Maps: saved places",
            "place",
            DataSetGroup.Text,
            "The places saved in Apple Maps as favourites or in a guide, with address and position.",
            "com.apple.Maps");
        // Row values are added in this column order, and the KML projection below reads fixed
        // indices: name 0, address 1, latitude 6, longitude 7.
        DataSetColumn[] columns =
        [
            new("Name", DataSetValueKind.Text, VisibleByDefault: true, Width: 260),
            new("Address", DataSetValueKind.Text, VisibleByDefault: true, Width: 320),
            new("Saved in", DataSetValueKind.Text, VisibleByDefault: true, Width: 140),
            new("Category", DataSetValueKind.Text, VisibleByDefault: true, Width: 150),
            new("Note", DataSetValueKind.Text, VisibleByDefault: true, Width: 240),
            new("Saved", DataSetValueKind.DateTime, VisibleByDefault: true, Width: 170),
            new("Latitude", DataSetValueKind.Number, VisibleByDefault: false, Width: 170),
            new("Longitude", DataSetValueKind.Number, VisibleByDefault: false, Width: 170),
        ];
        return new DataSet(
            info,
            columns,
            ct => ProbeAsync(source, ct),
            ct => ReadAsync(source, columns, async (connection, token) =>
            {
                List<IReadOnlyList<object?>> rows = [];
                // Favourites and guide entries have the same shape, so both tables are read with
                // one query template and labelled by where they were saved in.
                foreach ((string table, string savedIn) in new[] { ("ZFAVORITEITEM", "Favourites"), ("ZCOLLECTIONITEM", "A guide") })
                {
                    // A store without one of the two tables still yields the other's rows.
                    if (!await DataSetSql.TableExistsAsync(connection, table).ConfigureAwait(false))
                        continue;
                    HashSet<string> has = await DataSetSql.ColumnsAsync(connection, table, token).ConfigureAwait(false);
                    // Where Pick is given two names, as for the address and the sort order, the
                    // later name stands in for an earlier one the store lacks. ZHIDDEN is selected
                    // as row[8] only to filter on and never reaches the output.
                    string sql = $"""
                        SELECT {DataSetSql.Pick(has, "ZCUSTOMNAME")}, {DataSetSql.Pick(has, "ZMAPITEMNAME")}, {DataSetSql.Pick(has, "ZMAPITEMADDRESS", "ZORIGINATINGADDRESSSTRING")},
                               {DataSetSql.Pick(has, "ZMAPITEMCATEGORY")}, {DataSetSql.Pick(has, "ZPLACEITEMNOTE")}, {DataSetSql.Pick(has, "ZCREATETIME")},
                               {DataSetSql.Pick(has, "ZLATITUDE")}, {DataSetSql.Pick(has, "ZLONGITUDE")}, {DataSetSql.Pick(has, "ZHIDDEN")}
                        FROM {DataSetSql.Quote(table)}
                        ORDER BY {DataSetSql.Pick(has, "ZPOSITIONINDEX", "Z_PK")}
                        """;
                    foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, token).ConfigureAwait(false))
                    {
                        // Only a hidden flag that reads true drops a row. A missing or unreadable
                        // flag keeps the place.
                        if (DataSetSql.Flag(row[8]) == true)
                            continue;
                        // A user's custom name wins over the map item's name. Latitude is limited
                        // to 90 and longitude to 180 by Coordinate.
                        rows.Add([DataSetSql.Text(row[0]) ?? DataSetSql.Text(row[1]), DataSetSql.Text(row[2]),
                            savedIn, DataSetSql.Text(row[3]), DataSetSql.Text(row[4]), DataSetSql.AppleDate(row[5]),
                            Coordinate(row[6], 90), Coordinate(row[7], 180)]);
                    }
                }
                return rows;
            }, ct,
            rows => [new DataSetDocument("Maps saved places.kml", "for Google Earth and most map apps",
                (stream, token) => Kml.WriteAsync("Maps saved places",
                    rows.Select(row => ((string?)row[0], (string?)row[1], (double?)row[6], (double?)row[7])), stream, token))]));
    }

    private static DataSet VisitedPlaces(DataSetSource source)
    {
        DataSetInfo info = new(
            "maps-visited-places",
            "Maps: visited places",
            "place",
            DataSetGroup.Text,
            "The places the iPhone recorded a visit to for Maps' Visited Places, with how often and when last.",
            "com.apple.Maps");
        DataSetColumn[] columns =
        [
            new("Name", DataSetValueKind.Text, VisibleByDefault: true, Width: 260),
            new("Address", DataSetValueKind.Text, VisibleByDefault: true, Width: 320),
            new("City", DataSetValueKind.Text, VisibleByDefault: true, Width: 150),
            new("Category", DataSetValueKind.Text, VisibleByDefault: true, Width: 150),
            new("Visits", DataSetValueKind.Number, VisibleByDefault: true, Width: 80),
            new("Last visit", DataSetValueKind.DateTime, VisibleByDefault: true, Width: 170),
            new("First recorded", DataSetValueKind.DateTime, VisibleByDefault: false, Width: 170),
            new("Hidden in Maps", DataSetValueKind.Flag, VisibleByDefault: false, Width: 170),
            new("Latitude", DataSetValueKind.Number, VisibleByDefault: false, Width: 170),
            new("Longitude", DataSetValueKind.Number, VisibleByDefault: false, Width: 170),
        ];
        return new DataSet(
            info,
            columns,
            ct => ProbeAsync(source, ct),
            ct => ReadAsync(source, columns, async (connection, token) =>
            {
                List<IReadOnlyList<object?>> rows = [];
                // Without ZVISITEDLOCATION there is nothing to read, and an empty list gives an
                // empty table.
                if (!await DataSetSql.TableExistsAsync(connection, "ZVISITEDLOCATION").ConfigureAwait(false))
                    return rows;
                HashSet<string> has = await DataSetSql.ColumnsAsync(connection, "ZVISITEDLOCATION", token).ConfigureAwait(false);
                // The visit count is a correlated subquery over ZVISIT, used only when that table
                // exists and links back through ZLOCATION. Otherwise the column is a literal NULL
                // and Visits stays empty.
                string visits = await DataSetSql.TableExistsAsync(connection, "ZVISIT").ConfigureAwait(false) &&
                                (await DataSetSql.ColumnsAsync(connection, "ZVISIT", token).ConfigureAwait(false)).Contains("ZLOCATION")
                    ? "(SELECT count(*) FROM ZVISIT v WHERE v.ZLOCATION = l.Z_PK)"
                    : "NULL";
                // The l. prefix is written before every picked column, so a column that comes back
                // as NULL would read l.NULL. The Replace turns that back into a bare NULL, and the
                // same is done for h. in the history query.
                string sql = $"""
                    SELECT l.{DataSetSql.Pick(has, "ZMAPITEMNAME")}, l.{DataSetSql.Pick(has, "ZMAPITEMADDRESS")}, l.{DataSetSql.Pick(has, "ZMAPITEMCITY")},
                           l.{DataSetSql.Pick(has, "ZMAPITEMCATEGORY")}, {visits}, l.{DataSetSql.Pick(has, "ZLATESTVISITDATE")},
                           l.{DataSetSql.Pick(has, "ZCREATETIME")}, l.{DataSetSql.Pick(has, "ZHIDDEN")},
                           l.{DataSetSql.Pick(has, "ZLATITUDE")}, l.{DataSetSql.Pick(has, "ZLONGITUDE")}
                    FROM ZVISITEDLOCATION l
                    ORDER BY l.{DataSetSql.Pick(has, "ZLATESTVISITDATE", "Z_PK")} DESC
                    """.Replace("l.NULL", "NULL", StringComparison.Ordinal);
                // Unlike saved places, hidden visited places are kept and shown through the Hidden
                // in Maps flag column, at index 7. The KML projection therefore reads latitude and
                // longitude from 8 and 9.
                foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, token).ConfigureAwait(false))
                    rows.Add([DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.Text(row[2]),
                        DataSetSql.Text(row[3]), DataSetSql.Whole(row[4]), DataSetSql.AppleDate(row[5]),
                        DataSetSql.AppleDate(row[6]), DataSetSql.Flag(row[7]), Coordinate(row[8], 90), Coordinate(row[9], 180)]);
                return rows;
            }, ct,
            rows => [new DataSetDocument("Maps visited places.kml", "for Google Earth and most map apps",
                (stream, token) => Kml.WriteAsync("Maps visited places",
                    rows.Select(row => ((string?)row[0], (string?)row[1], (double?)row[8], (double?)row[9])), stream, token))]));
    }

    private static DataSet History(DataSetSource source)
    {
        DataSetInfo info = new(
            "maps-history",
            "Maps: recent searches and directions",
            "item",
            DataSetGroup.Text,
            "What was searched for in Apple Maps and the places and routes it kept as recents.",
            "com.apple.Maps");
        DataSetColumn[] columns =
        [
            new("Searched for", DataSetValueKind.Text, VisibleByDefault: true, Width: 260),
            new("Place", DataSetValueKind.Text, VisibleByDefault: true, Width: 260),
            new("Kind", DataSetValueKind.Text, VisibleByDefault: true, Width: 180),
            new("When", DataSetValueKind.DateTime, VisibleByDefault: true, Width: 170),
            new("Last used", DataSetValueKind.DateTime, VisibleByDefault: false, Width: 170),
            new("Latitude", DataSetValueKind.Number, VisibleByDefault: false, Width: 170),
            new("Longitude", DataSetValueKind.Number, VisibleByDefault: false, Width: 170),
        ];
        // History gets no KML document; its rows are searches and routes as well as places.
        return new DataSet(
            info,
            columns,
            ct => ProbeAsync(source, ct),
            ct => ReadAsync(source, columns, async (connection, token) =>
            {
                List<IReadOnlyList<object?>> rows = [];
                if (!await DataSetSql.TableExistsAsync(connection, "ZHISTORYITEM").ConfigureAwait(false))
                    return rows;
                HashSet<string> has = await DataSetSql.ColumnsAsync(connection, "ZHISTORYITEM", token).ConfigureAwait(false);
                // The entity-name subquery needs both the row's Z_ENT column and the Z_PRIMARYKEY
                // table. It maps each row's entity number to its model name, which EntityName
                // turns into the Kind column.
                bool names = has.Contains("Z_ENT") && await DataSetSql.TableExistsAsync(connection, "Z_PRIMARYKEY").ConfigureAwait(false);
                string sql = $"""
                    SELECT h.{DataSetSql.Pick(has, "ZQUERY")}, h.{DataSetSql.Pick(has, "ZCUSTOMNAME")}, h.{DataSetSql.Pick(has, "ZLOCATIONDISPLAY")},
                           {(names ? "(SELECT k.Z_NAME FROM Z_PRIMARYKEY k WHERE k.Z_ENT = h.Z_ENT)" : "NULL")},
                           h.{DataSetSql.Pick(has, "ZCREATETIME")}, h.{DataSetSql.Pick(has, "ZMODIFICATIONTIME")},
                           h.{DataSetSql.Pick(has, "ZLATITUDE")}, h.{DataSetSql.Pick(has, "ZLONGITUDE")}
                    FROM ZHISTORYITEM h
                    ORDER BY h.{DataSetSql.Pick(has, "ZMODIFICATIONTIME", "ZCREATETIME", "Z_PK")} DESC
                    """.Replace("h.NULL", "NULL", StringComparison.Ordinal);
                // Place falls back from the custom name to the location display text. Sorting puts
                // the most recently changed entry first, falling back to creation time and then
                // Z_PK.
                foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, token).ConfigureAwait(false))
                    rows.Add([DataSetSql.Text(row[0]), DataSetSql.Text(row[1]) ?? DataSetSql.Text(row[2]),
                        EntityName(DataSetSql.Text(row[3])), DataSetSql.AppleDate(row[4]), DataSetSql.AppleDate(row[5]),
                        Coordinate(row[6], 90), Coordinate(row[7], 180)]);
                return rows;
            }, ct));
    }

    /// <summary>The model name of a History entity as a category: “History” and “Item” are dropped
    /// and the remaining words are spaced and lower-cased.</summary>
    internal static string? EntityName(string? entity)
    {
        // Null or empty stays null, so Kind is blank rather than labelled.
        if (string.IsNullOrEmpty(entity))
            return null;
        string name = entity;
        // Every occurrence is removed, not just a prefix or suffix. RouteSearchHistoryItem becomes
        // RouteSearch.
        foreach (string removed in new[] { "History", "Item" })
            name = name.Replace(removed, string.Empty, StringComparison.Ordinal);
        // A name made only of the removed words still gets a label.
        if (name.Length == 0)
            return "Recent";
        System.Text.StringBuilder spaced = new(name.Length + 4);
        for (int index = 0; index < name.Length; index++)
        {
            // A space goes before an upper-case letter only when the one before is not upper case.
            // RouteSearch becomes "Route search", while URL becomes "Url" with no spaces.
            if (index > 0 && char.IsUpper(name[index]) && !char.IsUpper(name[index - 1]))
                spaced.Append(' ');
            spaced.Append(index == 0 ? name[index] : char.ToLowerInvariant(name[index]));
        }
        return spaced.ToString();
    }

    /// <summary>A latitude or longitude as a number, or <c>null</c> when it is absent, zero or outside the
    /// globe — a place can be recorded without a position.</summary>
    internal static double? Coordinate(object? value, double limit)
    {
        // Zero counts as no position, along with NaN and infinities. Latitude 91 fails the 90
        // limit, while longitude 91 passes the 180 one.
        double? number = DataSetSql.Real(value);
        return number is { } real && double.IsFinite(real) && Math.Abs(real) <= limit && real != 0
            ? real
            : null;
    }

}
