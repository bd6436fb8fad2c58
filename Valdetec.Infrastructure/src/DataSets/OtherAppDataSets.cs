/*
 * Builds the backup's data pages for several third-party apps, each by reading that app's own
 * SQLite database found in the backup. Create lists this class's readers and then appends those of
 * two sibling classes. Most readers go through FromTable, which picks the first matching database
 * and hands it to FromTables; FromTables both probes for the database and reads it into a
 * DataSetTable. Each app supplies a read callback that builds its own SQL against the columns the
 * database actually has. The callback returns null when the layout is not one it knows, and
 * FromTables turns that into an explanatory empty table.
 */
using Microsoft.Data.Sqlite;

using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;

namespace Valdetec.Infrastructure.DataSets;

/// <summary>
/// A few small, self-contained readers for third-party apps, each reading one app's own database out of the backup, followed
/// by the readers of <c>PopularAppDataSets</c> and <c>MoreAppDataSets</c>.
/// </summary>
internal static class OtherAppDataSets
{
    /// <summary>
    /// The six readers defined here come first, followed by those of PopularAppDataSets and then
    /// MoreAppDataSets, so the list order is fixed. A new array is built on every call.
    /// </summary>
    internal static IReadOnlyList<IDataSet> Create(DataSetSource source) => new[] {
        Shazam(source), GoogleTranslate(source), Speedtest(source), Todoist(source), OperaHistory(source), InstantHeartRate(source),
        }.
        Concat(PopularAppDataSets.Create(source)).
        Concat(MoreAppDataSets.Create(source)).
        ToArray();

    /// <summary>
    /// A data page that reads one table out of one database: the first of <paramref name="places"/> found in the backup.
    /// </summary>
    internal static DataSet FromTable(DataSetSource source, DataSetInfo info, IReadOnlyList<(string Domain, string Path)> places,
        string table, IReadOnlyList<string> needs, DataSetColumn[] columns, Func<SqliteConnection, HashSet<string>, CancellationToken, Task<List<IReadOnlyList<object?>>>> read,
        Func<IReadOnlyList<IReadOnlyList<object?>>, IReadOnlyList<DataSetDocument>>? documents = null)
        => FromTables(source, info, async ct => await source.FindFirstAsync(places, ct).ConfigureAwait(false) is { } entry ? new[] { entry } : Array.Empty<BackupEntry>(),
            table, needs, columns, read, documents);

    /// <summary>
    /// The general form, for a page whose rows may live in more than one database: every database <paramref name="find"/> returns
    /// is read and the rows are gathered. <paramref name="combine"/>, when present, runs once the rows are gathered and may
    /// reorder or replace them before the table is built.
    /// </summary>
    internal static DataSet FromTables(DataSetSource source, DataSetInfo info,
        Func<CancellationToken, Task<IReadOnlyList<BackupEntry>>> find, string table, IReadOnlyList<string> needs, DataSetColumn[] columns,
        Func<SqliteConnection, HashSet<string>, CancellationToken, Task<List<IReadOnlyList<object?>>>> read,
        Func<IReadOnlyList<IReadOnlyList<object?>>, IReadOnlyList<DataSetDocument>>? documents = null, Func<List<IReadOnlyList<object?>>, List<IReadOnlyList<object?>>>? combine = null)
    {
        // This one label is passed to the probe, to the not-in-backup result and to each query, so
        // all of them report the page under the same text.
        string description = $"{info.Title} data";
        // The probe looks only at the first entry find returns, so a page counts as present when
        // any one database is found. Reading, by contrast, walks every entry. find is called once
        // by the probe and again by the read.
        return new DataSet(info, columns,
            ProbeAsync: async ct => await find(ct).ConfigureAwait(false) is [var entry, ..]
                ? await source.ProbeAsync(entry.Domain, entry.RelativePath, description, ct).ConfigureAwait(false)
                : DataSetSource.NotInBackup(description),
            ReadAsync: async ct =>
            {
                // For FromTable this holds at most one entry, the first of the places found. For a
                // custom find it may hold several, and rows from each are appended in the order
                // find returned them.
                IReadOnlyList<BackupEntry> entries = await find(ct).ConfigureAwait(false);
                List<IReadOnlyList<object?>> rows = new();
                // One non-null result from any database is enough to mark the page as understood.
                // For example, with two databases where the first returns null and the second
                // returns rows, the page shows the second one's rows and no warning.
                bool understood = entries.Count is 0; // no database found means nothing to disagree with
                foreach (BackupEntry entry in entries)
                {
                    // A null part means this database's layout was not recognised. Either the
                    // named table or a required column was missing, or the read callback itself
                    // returned null.
                    List<IReadOnlyList<object?>>? part = await source.QueryAsync(entry, description, async connection =>
                    {
                        // An empty table name hands control straight to the read callback with an
                        // empty column set. Readers that pass an empty name do their own table and
                        // column checks, as the song and heart-rate readers do.
                        if (table.Length is 0)
                        {
                            return await read(connection, new HashSet<string>(), ct).ConfigureAwait(false);
                        }
                        // A missing table yields null rather than an empty list, so that database
                        // counts as not understood instead of as an empty one.
                        if (!await DataSetSql.TableExistsAsync(connection, table).ConfigureAwait(false))
                        {
                            return null;
                        }
                        // The same column set is passed to read, so the callback can ask for
                        // optional columns through Pick without checking again.
                        HashSet<string> has = await DataSetSql.ColumnsAsync(connection, table, ct).ConfigureAwait(false);
                        // Every name in needs must be present, or the database is treated as an
                        // unrecognised layout. An empty needs list always passes.
                        return needs.All(has.Contains) ? await read(connection, has, ct).ConfigureAwait(false) : null;
                    }, ct).ConfigureAwait(false);
                    // A non-null but empty part still sets understood, so a known layout with no
                    // rows gives an empty table with no warning.
                    if (part is not null)
                    {
                        understood = true;
                        rows.AddRange(part);
                    }
                }
                // combine runs on all gathered rows before the documents callback sees them, so
                // any exported documents follow the combined order.
                if (combine is not null) { rows = combine(rows); }
                // When nothing was understood, the title is cut at its first colon for the
                // message. A title of the form "X: items" gives "X", and a title with no colon is
                // used whole.
                return understood
                    ? new DataSetTable(columns, rows, Documents: documents?.Invoke(rows))
                    : DataSetTable.Empty(columns, $"This version of {info.Title.Split(':')[0]} keeps its data in a form Valdetec does not read yet. Its database can still be saved from Databases inside apps.");
            });
    }

    /// <summary>
    /// Passes an empty table name and no required columns, so the callback chooses between two
    /// table layouts itself. Returning null from it marks the database as unrecognised.
    /// </summary>
    private static DataSet Shazam(DataSetSource source) => FromTable(source,
        new DataSetInfo("shazam", "Shazam: songs identified", "song", DataSetGroup.MediaAndReading,
            "The songs Shazam recognised on this iPhone, with when and, if location was allowed, where.", BundleId: "com.shazam.Shazam"),
        new[] { ("AppDomainGroup-group.com.shazam", "shazam/ShazamDataModel.sqlite") }, string.Empty, Array.Empty<string>(),
        new[] {
            new DataSetColumn("Song", DataSetValueKind.Text, Width: 300),
            new DataSetColumn("Artist", DataSetValueKind.Text, Width: 240),
            new DataSetColumn("Identified", DataSetValueKind.DateTime, Width: 170),
            new DataSetColumn("Latitude", DataSetValueKind.Measure, VisibleByDefault: false, Width: 170),
            new DataSetColumn("Longitude", DataSetValueKind.Measure, VisibleByDefault: false, Width: 170),
            new DataSetColumn("Shazam page", DataSetValueKind.Text, VisibleByDefault: false, Width: 320),
            new DataSetColumn("Where", DataSetValueKind.Text, Width: 200)
        },
        async (connection, _, ct) =>
        {
            // The newer ZTAGMO layout is tried first; the older ZSHTAGRESULTMO layout is read only when it is absent.
            if (await ReadModernShazamAsync(connection, ct).ConfigureAwait(false) is { } ztag)
            {
                // The newer layout wins even when it returns an empty list, so the older table is
                // never read once ZTAGMO exists.
                return ztag;
            }
            // Without either known table the database is reported as a layout not read yet.
            if (!await DataSetSql.TableExistsAsync(connection, "ZSHTAGRESULTMO").ConfigureAwait(false)) { return null; }
            HashSet<string> has = await DataSetSql.ColumnsAsync(connection, "ZSHTAGRESULTMO", ct).ConfigureAwait(false);
            // A title and a date are the minimum needed; without them the older layout is not
            // attempted.
            if (!has.Contains("ZTRACKNAME") || !has.Contains("ZDATE")) { return null; }
            // Artists may sit in a separate ZSHARTISTMO table, so it is asked for only when that table exists.
            string artist = await DataSetSql.TableExistsAsync(connection, "ZSHARTISTMO").ConfigureAwait(false)
                ? "(SELECT group_concat(a.ZNAME, ', ') FROM ZSHARTISTMO a WHERE a.ZTAGRESULT = t.Z_PK)"
                : "NULL";
            // If Pick yields NULL for a missing column, the alias would leave t.NULL in the SQL;
            // the Replace turns it into a bare NULL so the query stays valid. COALESCE prefers the
            // joined artist names and falls back to the subtitle column.
            string sql = $"SELECT t.ZTRACKNAME, COALESCE({artist}, t.{DataSetSql.Pick(has, "ZSUBTITLE")}), t.ZDATE,\r\n       t.{DataSetSql.Pick(has, "ZLATITUDE")}, t.{DataSetSql.Pick(has, "ZLONGITUDE")}, t.{DataSetSql.Pick(has, "ZSHAZAMSERVERTRACKURL")}\r\nFROM ZSHTAGRESULTMO t\r\nORDER BY t.ZDATE DESC".Replace("t.NULL", "NULL", StringComparison.Ordinal);
            List<IReadOnlyList<object?>> rows = new();
            foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                string? song = DataSetSql.Text(row[0]);
                // Rows with no song title are skipped in this layout only.
                if (song is null) { continue; }
                double? latitude = DataSetSql.Real(row[3]), longitude = DataSetSql.Real(row[4]);
                // A coordinate pair of exactly 0 and 0 is treated as no location. For example, 0
                // and 0 gives two nulls, while 0 and 12.5 is kept as is.
                bool placed = latitude is not null && longitude is not null && (latitude != 0 || longitude != 0);
                // The older layout has no city or country, so the last column, Where, is always
                // null here. The page address column comes from row[5].
                rows.Add(new object?[]
                {
                    song, DataSetSql.Text(row[1]), DataSetSql.AppleDate(row[2]),
                    placed ? latitude : null, placed ? longitude : null, DataSetSql.Text(row[5]), null
                });
            }
            // An empty list is returned when the table has no titled rows, which FromTables still
            // counts as understood.
            return rows;
        });

    /// <summary>
    /// Reads the ZTAGMO layout, joining ZTRACKMO for title and artist where the tag table links to it. Returns null when the
    /// database has no ZTAGMO table.
    /// </summary>
    private static async Task<List<IReadOnlyList<object?>>?> ReadModernShazamAsync(SqliteConnection connection, CancellationToken ct)
    {
        // A null here tells the caller to try the older layout.
        if (!await DataSetSql.TableExistsAsync(connection, "ZTAGMO").ConfigureAwait(false)) { return null; }
        HashSet<string> tag = await DataSetSql.ColumnsAsync(connection, "ZTAGMO", ct).ConfigureAwait(false);
        // The track join needs both the ZTRACK link column and the ZTRACKMO table. Without either,
        // title and artist are selected as NULL.
        bool tracks = tag.Contains("ZTRACK") && await DataSetSql.TableExistsAsync(connection, "ZTRACKMO").ConfigureAwait(false);
        HashSet<string> track = tracks ? await DataSetSql.ColumnsAsync(connection, "ZTRACKMO", ct).ConfigureAwait(false) : new HashSet<string>();
        // The ORDER BY passes both ZDATE and Z_PK to Pick, so some column choice is still made
        // when the date column is absent. The two Replace calls strip the k. and t. prefixes from
        // any NULL that Pick yields.
        string sql = $"SELECT {(tracks ? "k." + DataSetSql.Pick(track, "ZTITLE") : "NULL")}, {(tracks ? "k." + DataSetSql.Pick(track, "ZARTISTNAME") : "NULL")},\r\n       t.{DataSetSql.Pick(tag, "ZDATE")}, t.{DataSetSql.Pick(tag, "ZLATITUDE")}, t.{DataSetSql.Pick(tag, "ZLONGITUDE")},\r\n       t.{DataSetSql.Pick(tag, "ZLOCATIONCITY")}, t.{DataSetSql.Pick(tag, "ZLOCATIONCOUNTRY")}\r\nFROM ZTAGMO t\r\n{(tracks ? "LEFT JOIN ZTRACKMO k ON k.Z_PK = t.ZTRACK" : string.Empty)}\r\nORDER BY t.{DataSetSql.Pick(tag, "ZDATE", "Z_PK")} DESC"
            .Replace("k.NULL", "NULL", StringComparison.Ordinal).Replace("t.NULL", "NULL", StringComparison.Ordinal);
        List<IReadOnlyList<object?>> rows = new();
        foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
        {
            // Coordinate is given 90 for latitude and 180 for longitude. Unlike the older layout,
            // a pair is kept whenever both come back non-null, with no test for 0 and 0.
            double? latitude = MapsDataSets.Coordinate(row[3], 90), longitude = MapsDataSets.Coordinate(row[4], 180);
            bool placed = latitude is not null && longitude is not null;
            // City and country are joined as "city, country" when both are present, either one
            // alone is used otherwise, and the result is null when neither is set. This layout has
            // no page address, so that column stays null.
            string? city = DataSetSql.Text(row[5]), country = DataSetSql.Text(row[6]);
            rows.Add(new object?[]
            {
                DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.AppleDate(row[2]),
                placed ? latitude : null, placed ? longitude : null, null,
                city is not null && country is not null ? $"{city}, {country}" : city ?? country
            });
        }
        return rows;
    }

    /// <summary>
    /// The history table must have both text columns to be read. The language, time and star
    /// columns are optional.
    /// </summary>
    private static DataSet GoogleTranslate(DataSetSource source) => FromTable(source,
        new DataSetInfo("google-translate", "Google Translate: history", "translation", DataSetGroup.PlacesAndSocial,
            "What was typed into Google Translate on this iPhone and what it was translated to.", BundleId: "com.google.Translate"),
        new[] { ("AppDomain-com.google.Translate", "Documents/translate.db") }, "history", new[] { "sourcetext", "targettext" },
        new[] {
            new DataSetColumn("Text", DataSetValueKind.Text, Width: 320),
            new DataSetColumn("Translation", DataSetValueKind.Text, Width: 320),
            new DataSetColumn("From", DataSetValueKind.Text, Width: 90),
            new DataSetColumn("To", DataSetValueKind.Text, Width: 90),
            new DataSetColumn("When", DataSetValueKind.DateTime, Width: 170),
            new DataSetColumn("Starred", DataSetValueKind.Flag, Width: 90)
        },
        async (connection, has, ct) =>
        {
            // The optional columns are asked for only if the database actually has them. The dates are Unix seconds.
            string sql = $"SELECT sourcetext, targettext, {DataSetSql.Pick(has, "sourcelanguage")}, {DataSetSql.Pick(has, "targetlanguage")},\r\n       {DataSetSql.Pick(has, "timestamp")}, {DataSetSql.Pick(has, "star")}\r\nFROM history\r\nORDER BY {DataSetSql.Pick(has, "timestamp")} DESC";
            List<IReadOnlyList<object?>> rows = new();
            foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // The date column goes through UnixDate and the star column through Flag, so a
                // missing column selected as NULL reaches both of them as null.
                rows.Add(new object?[] { DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.Text(row[2]), DataSetSql.Text(row[3]), DataSetSql.UnixDate(row[4]), DataSetSql.Flag(row[5]) });
            }
            return rows;
        });

    /// <summary>
    /// The date, download and upload columns are required. Every other column is asked for through
    /// Pick and may come back as NULL.
    /// </summary>
    private static DataSet Speedtest(DataSetSource source) => FromTable(source,
        new DataSetInfo("speedtest", "Speedtest: results", "test", DataSetGroup.PeopleMoneyAndTime,
            "Every internet speed test run with Ookla's Speedtest on this iPhone: download, upload, ping, and the network it ran on.", BundleId: "com.ookla.speedtest"),
        new[] { ("AppDomain-com.ookla.speedtest", "Documents/speedtest.sqlite") }, "ZSPEEDTESTRESULT", new[] { "ZDATE", "ZDOWNLOAD", "ZUPLOAD" },
        new[] {
            new DataSetColumn("When", DataSetValueKind.DateTime, Width: 170),
            new DataSetColumn("Download (Mbit/s)", DataSetValueKind.Measure, Width: 150),
            new DataSetColumn("Upload (Mbit/s)", DataSetValueKind.Measure, Width: 140),
            new DataSetColumn("Ping (ms)", DataSetValueKind.Measure, Width: 100),
            new DataSetColumn("Provider", DataSetValueKind.Text, Width: 200),
            new DataSetColumn("Wi-Fi network", DataSetValueKind.Text, Width: 180),
            new DataSetColumn("Test server", DataSetValueKind.Text, Width: 200),
            new DataSetColumn("Latitude", DataSetValueKind.Measure, VisibleByDefault: false, Width: 170),
            new DataSetColumn("Longitude", DataSetValueKind.Measure, VisibleByDefault: false, Width: 170),
            new DataSetColumn("Public address", DataSetValueKind.Text, VisibleByDefault: false, Width: 170)
        },
        async (connection, has, ct) =>
        {
            // Speeds are stored in kilobits a second and divided down to megabits.
            string sql = $"SELECT ZDATE, ZDOWNLOAD, ZUPLOAD, {DataSetSql.Pick(has, "ZLATENCY")}, {DataSetSql.Pick(has, "ZISP", "ZCARRIERNAME")},\r\n       {DataSetSql.Pick(has, "ZWIFISSID")}, {DataSetSql.Pick(has, "ZSERVERNAME")}, {DataSetSql.Pick(has, "ZSERVERSPONSOR")},\r\n       {DataSetSql.Pick(has, "ZLATITUDE")}, {DataSetSql.Pick(has, "ZLONGITUDE")}, {DataSetSql.Pick(has, "ZEXTERNALIP")}\r\nFROM ZSPEEDTESTRESULT\r\nORDER BY ZDATE DESC";
            List<IReadOnlyList<object?>> rows = new();
            foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                string? name = DataSetSql.Text(row[6]), sponsor = DataSetSql.Text(row[7]);
                // Speeds are divided by 1000, so a stored 85000 shows as 85. A null speed stays
                // null rather than becoming 0.
                rows.Add(new object?[]
                {
                    DataSetSql.AppleDate(row[0]), DataSetSql.Real(row[1]) is { } down ? down / 1000d : null,
                    DataSetSql.Real(row[2]) is { } up ? up / 1000d : null, DataSetSql.Whole(row[3]), DataSetSql.Text(row[4]),
                    DataSetSql.Text(row[5]), sponsor is null ? name : name is null ? sponsor : $"{sponsor}, {name}",
                    DataSetSql.Real(row[8]), DataSetSql.Real(row[9]), DataSetSql.Text(row[10])
                });
            }
            return rows;
        });

    /// <summary>
    /// Only the task text column is required, so older or trimmed item tables are still read.
    /// </summary>
    private static DataSet Todoist(DataSetSource source) => FromTable(source,
        new DataSetInfo("todoist", "Todoist: tasks", "task", DataSetGroup.PeopleMoneyAndTime,
            "The tasks Todoist kept on this iPhone, with project, due date and whether each was done.", BundleId: "com.todoist.ios"),
        new[] { ("AppDomain-com.todoist.ios", "Documents/Todoist.sqlite") }, "ZITEM", new[] { "ZCONTENT" },
        new[] {
            new DataSetColumn("Task", DataSetValueKind.Text, Width: 380),
            new DataSetColumn("Project", DataSetValueKind.Text, Width: 180),
            new DataSetColumn("Done", DataSetValueKind.Flag, Width: 80),
            new DataSetColumn("Due", DataSetValueKind.DateTime, Width: 170),
            new DataSetColumn("Due, as typed", DataSetValueKind.Text, VisibleByDefault: false, Width: 170),
            new DataSetColumn("Priority", DataSetValueKind.Text, Width: 100)
        },
        async (connection, has, ct) =>
        {
            // The project relation is only joined where the item has a project column and the project table actually exists.
            bool projects = has.Contains("ZPROJECT") && await DataSetSql.TableExistsAsync(connection, "ZPROJECT").ConfigureAwait(false);
            // Rows are sorted by the done flag and then by due date, both ascending. In SQLite,
            // ascending order puts NULLs first, so rows with no due date come before dated ones
            // within each group.
            string sql = $"SELECT i.ZCONTENT, {(projects ? "p.ZNAME" : "NULL")}, i.{DataSetSql.Pick(has, "ZCHECKED")}, i.{DataSetSql.Pick(has, "ZDUEDATE")},\r\n       i.{DataSetSql.Pick(has, "ZDATESTRING")}, i.{DataSetSql.Pick(has, "ZPRIORITY")}\r\nFROM ZITEM i\r\n{(projects ? "LEFT JOIN ZPROJECT p ON p.Z_PK = i.ZPROJECT" : string.Empty)}\r\nORDER BY i.{DataSetSql.Pick(has, "ZCHECKED")}, i.{DataSetSql.Pick(has, "ZDUEDATE")}".Replace("i.NULL", "NULL", StringComparison.Ordinal);
            List<IReadOnlyList<object?>> rows = new();
            foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // Todoist stores priority the other way round, 4 being the highest. Any other number gives no priority.
                rows.Add(new object?[] { DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.Flag(row[2]), DataSetSql.AppleDate(row[3]), DataSetSql.Text(row[4]), DataSetSql.Whole(row[5]) switch { 4 => "P1", 3 => "P2", 2 => "P3", _ => null } });
            }
            return rows;
        });

    /// <summary>
    /// The address and last-visit columns are required and the title is optional. Besides the
    /// table, the page offers a bookmarks HTML document built from the read rows, taking title,
    /// address and last visit from the first three columns.
    /// </summary>
    private static DataSet OperaHistory(DataSetSource source) => FromTable(source,
        new DataSetInfo("opera-history", "Opera Mini: history", "page", DataSetGroup.WebAndBrowsing,
            "The pages visited in the Opera Mini browser, with when each was last opened.", BundleId: "com.opera.OperaMini"),
        new[] { ("AppDomain-com.opera.OperaMini", "Documents/history.db") }, "history", new[] { "url", "last_visit" },
        new[] {
            new DataSetColumn("Title", DataSetValueKind.Text, Width: 320),
            new DataSetColumn("Address", DataSetValueKind.Text, Width: 380),
            new DataSetColumn("Last visited", DataSetValueKind.DateTime, Width: 170)
        },
        async (connection, has, ct) =>
        {
            // `last_visit` may be stored as seconds or as milliseconds, so the reader decides which it was handed.
            string sql = "SELECT " + DataSetSql.Pick(has, "title") + ", url, last_visit FROM history ORDER BY last_visit DESC";
            // SQL sorting uses the raw stored number, so the order is only meaningful when all
            // rows use the same unit.
            List<IReadOnlyList<object?>> rows = new();
            foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // Rows without an address are dropped, since the address is the one value every
                // entry and the bookmarks export rely on.
                if (DataSetSql.Text(row[1]) is { } url)
                {
                    rows.Add(new object?[] { DataSetSql.Text(row[0]), url, DataSetSql.UnixDateOrMilliseconds(row[2]) });
                }
            }
            return rows;
        }, rows => new[]
        {
            new DataSetDocument("Opera Mini history.html", "a bookmarks file any browser imports",
                (stream, token) => BookmarksFile.WriteAsync("Opera Mini history",
                    rows.Select(row => ((string?)row[0], (string?)row[1], row[2] as DateTimeOffset?, (string?)null)), stream, token))
        });

    /// <summary>
    /// Gathers readings from every known place at once instead of stopping at the first. The
    /// combine step then sorts all rows by date, newest first, and readings with no date go last
    /// because a null is ordered below every value.
    /// </summary>
    private static DataSet InstantHeartRate(DataSetSource source)
    {
        // Every place this app's database has been kept, in both the free and the paid edition.
        (string Domain, string Path)[] places =
        {
            ("AppDomain-si.modula.instantheartrate.free", "Documents/InstantHeartRate.sqlite"),
            ("AppDomain-si.modula.instantheartrate", "Documents/InstantHeartRate.sqlite"),
            ("AppDomain-si.modula.instantheartrate.free", "Library/Application Support/default.store"),
            ("AppDomain-si.modula.instantheartrate", "Library/Application Support/default.store")
        };
        return FromTables(source,
            new DataSetInfo("instant-heart-rate", "Instant Heart Rate: readings", "reading", DataSetGroup.HealthAndBody,
                "The pulse readings taken with the Instant Heart Rate app, with the note and tags saved beside each.", BundleId: "si.modula.instantheartrate.free"),
            // Both the `.sqlite` layout and the `default.store` layout are read, since a phone may carry both.
            async ct =>
            {
                List<BackupEntry> found = new();
                foreach ((string Domain, string Path) place in places)
                {
                    // A path that is missing, or that was found but is not a database, is skipped.
                    // A backup with none of the four places gives an empty list, which FromTables
                    // shows as an empty page with no warning.
                    if (await source.FindAsync(place.Domain, place.Path, ct).ConfigureAwait(false) is { Kind: NodeKind.Database } entry)
                    {
                        found.Add(entry);
                    }
                }
                return found;
            },
            string.Empty, Array.Empty<string>(),
            new[] {
                new DataSetColumn("When", DataSetValueKind.DateTime, Width: 170),
                new DataSetColumn("Beats a minute", DataSetValueKind.Measure, Width: 140),
                new DataSetColumn("Note", DataSetValueKind.Text, Width: 300),
                new DataSetColumn("Tags", DataSetValueKind.Text, Width: 200)
            },
            async (connection, _, ct) =>
            {
                // A database with the ZCHECKINHRPPG table holds heart-rate check-ins only; otherwise the mixed ZLOG table is read.
                bool checkIns = await DataSetSql.TableExistsAsync(connection, "ZCHECKINHRPPG").ConfigureAwait(false);
                // The check-in table takes priority; the log table is read only when that table is
                // absent. Either reader returns null when its required columns are missing.
                return checkIns ? await ReadHeartRateCheckInsAsync(connection, ct).ConfigureAwait(false) : await ReadHeartRateLogAsync(connection, ct).ConfigureAwait(false);
            },
            // Readings from every database found, newest first.
            combine: rows => rows.OrderByDescending(row => row[0] as DateTimeOffset?).ToList());
    }

    /// <summary>
    /// Reads the ZCHECKINHRPPG table, whose every row is a heart-rate reading. Returns null when the columns it needs are missing.
    /// </summary>
    private static async Task<List<IReadOnlyList<object?>>?> ReadHeartRateCheckInsAsync(SqliteConnection connection, CancellationToken ct)
    {
        // No table-exists check is made here, because this reader is only called after the caller
        // has confirmed that the table exists.
        HashSet<string> has = await DataSetSql.ColumnsAsync(connection, "ZCHECKINHRPPG", ct).ConfigureAwait(false);
        if (!has.Contains("ZVALUE") || !has.Contains("ZTIMESTAMPUTC")) { return null; }
        // Rows queued for deletion are left out.
        string deleted = has.Contains("ZNEEDSDELETEDONBACKEND") ? "WHERE COALESCE(ZNEEDSDELETEDONBACKEND, 0) = 0" : string.Empty;
        // The query has no ORDER BY; the combine step of the page puts all rows in date order
        // afterwards.
        string sql = $"SELECT ZTIMESTAMPUTC, ZVALUE, {DataSetSql.Pick(has, "ZUSERNOTE")}, {DataSetSql.Pick(has, "ZUSERTAGSFLATTENED")}\r\nFROM ZCHECKINHRPPG\r\n{deleted}";
        List<IReadOnlyList<object?>> rows = new();
        foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
        {
            // Dates in this table go through FlexibleDate, while the log table's dates go through
            // UnixDate.
            rows.Add(new object?[] { MoreAppDataSets.FlexibleDate(row[0]), DataSetSql.Real(row[1]), DataSetSql.Text(row[2]), DataSetSql.Text(row[3]) });
        }
        return rows;
    }

    /// <summary>
    /// Reads the older mixed log table, keeping only heart-rate entries. It returns null when the
    /// table or any of its three required columns is missing.
    /// </summary>
    private static async Task<List<IReadOnlyList<object?>>?> ReadHeartRateLogAsync(SqliteConnection connection, CancellationToken ct)
    {
        if (!await DataSetSql.TableExistsAsync(connection, "ZLOG").ConfigureAwait(false)) { return null; }
        HashSet<string> has = await DataSetSql.ColumnsAsync(connection, "ZLOG", ct).ConfigureAwait(false);
        if (!has.Contains("ZTIMESTAMP") || !has.Contains("ZVALUE") || !has.Contains("ZTYPE")) { return null; }
        // The log holds other kinds of check-in as well, typed by `ZTYPE`, so only the heart-rate ones are taken, and rows with
        // a `ZDELETED_ON` value are left out.
        string deleted = has.Contains("ZDELETED_ON") ? "AND COALESCE(ZDELETED_ON, 0) = 0" : string.Empty;
        // The deleted filter begins with AND, so it is appended after the type condition. Without
        // a ZDELETED_ON column, only the type condition remains.
        string sql = $"SELECT ZTIMESTAMP, ZVALUE, {DataSetSql.Pick(has, "ZNOTES")}, {DataSetSql.Pick(has, "ZTAGS")}\r\nFROM ZLOG\r\nWHERE ZTYPE = 'heartrate' {deleted}\r\nORDER BY ZTIMESTAMP DESC";
        List<IReadOnlyList<object?>> rows = new();
        foreach (object?[] row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
        {
            // Dates here are read as Unix time, unlike the check-in table. Values are read as
            // reals, so a fractional pulse is kept as stored.
            rows.Add(new object?[] { DataSetSql.UnixDate(row[0]), DataSetSql.Real(row[1]), DataSetSql.Text(row[2]), DataSetSql.Text(row[3]) });
        }
        // An empty list means the log had no surviving heart-rate entries, and it still counts as
        // a recognised layout.
        return rows;
    }
}
