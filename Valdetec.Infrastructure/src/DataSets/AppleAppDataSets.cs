/*
 * Builds the data sets for Apple's own apps: Reminders, Safari's open tabs, Podcasts shows and
 * episodes, Books titles and highlights, Weather places and the Stocks watchlist. Each factory
 * pairs a DataSetInfo and a column list with two delegates, a presence probe and a reader, and
 * finds its store only when one of them runs. The SQLite readers ask which tables and columns
 * exist before building a query, so a missing column reads as NULL and a missing table gives no
 * rows. Each reader returns rows as object arrays in the same order as its columns. Reminders,
 * tabs, shows and highlights also attach an export document that an export writer builds from
 * those finished rows.
 */
using System.Globalization;
using System.Text;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Plist;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.DataSets;

/// <summary>
/// Data sets read from Apple's own apps inside the backup: Reminders, Safari's open tabs,
/// Podcasts, Books, Weather and Stocks, each from the database or preferences file the app keeps.
/// </summary>
internal static class AppleAppDataSets
{
    /// <summary>
    /// Backup domains and relative paths shared by the probes and the readers. A Weather or Stocks
    /// probe and its read point at the same constant pair, so the two cannot drift apart.
    /// </summary>
    private const string Home = "HomeDomain";
    private const string CalendarPath = "Library/Calendar/Calendar.sqlitedb";
    private const string RemindersGroup = "AppDomainGroup-group.com.apple.reminders";
    private const string WeatherGroup = "AppDomainGroup-group.com.apple.weather";
    private const string WeatherPath = "Library/Preferences/group.com.apple.weather.plist";
    private const string StocksGroup = "AppDomainGroup-group.com.apple.stocks";
    private const string StocksPath = "Library/Preferences/group.com.apple.stocks.plist";

    /// <summary>
    /// Shared by both reminder readers. Every row they build must hold exactly these ten values in
    /// this order. The sort in LoadRemindersAsync and the iCalendar writer both read rows by
    /// position: 2 is Done, 3 Due, 4 Completed, 5 Priority, 8 Created and 9 Changed.
    /// </summary>
    private static readonly DataSetColumn[] ReminderColumns =
    [
        new("Title", DataSetValueKind.Text, VisibleByDefault: true, Width: 320),
        new("List", DataSetValueKind.Text, VisibleByDefault: true, Width: 160),
        new("Done", DataSetValueKind.Yes, VisibleByDefault: true, Width: 80),
        new("Due", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
        new("Completed", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
        new("Priority", DataSetValueKind.Text, VisibleByDefault: true, Width: 100),
        new("Flagged", DataSetValueKind.Yes, VisibleByDefault: false, Width: 170),
        new("Notes", DataSetValueKind.Text, VisibleByDefault: true, Width: 320),
        new("Created", DataSetValueKind.Date, VisibleByDefault: false, Width: 170),
        new("Changed", DataSetValueKind.Date, VisibleByDefault: false, Width: 170)
    ];

    /// <summary>
    /// The two places the Safari tab database may sit, one per domain. ProbeFirstAsync and
    /// FindFirstAsync both get this same array, so the probe and the read look in the same places.
    /// </summary>
    private static readonly (string Domain, string Path)[] TabStores =
    [
        new(Home, "Library/Safari/BrowserState.db"),
        new("AppDomain-com.apple.mobilesafari", "Library/Safari/BrowserState.db")
    ];

    /// <summary>Everything this file contributes.</summary>
    internal static IReadOnlyList<IDataSet> Create(DataSetSource source) =>
    [
        Reminders(source), SafariTabs(source),
        PodcastShows(source), PodcastEpisodes(source),
        Books(source), BookHighlights(source),
        WeatherCities(source), StocksWatchlist(source)
    ];

    // -- Reminders ------------------------------------------------------------------------------

    private static DataSet Reminders(DataSetSource source)
    {
        // The DataSetInfo is built with no backup access. Every lookup happens inside the local
        // functions below, each time the probe or the read runs.
        var info = new DataSetInfo(
            "reminders", "Reminders", "reminder", DataSetGroup.Plaintext,
            "Every reminder kept on this iPhone, finished or not, with its list, due date, priority and notes.",
            "com.apple.reminders");

        // Every non-empty SQLite store in the Reminders app's group container.
        async Task<IReadOnlyList<BackupEntry>> FindReminderStoresAsync(CancellationToken ct)
        {
            var stores = new List<BackupEntry>();
            var candidates = await source.FindByPathAsync("Container_v1/Stores/Data-", ct).ConfigureAwait(false);
            // Only entries in the Reminders group domain count. Their names must end in .sqlite,
            // which leaves out sidecar files whose names go on past that suffix, and they must
            // have more than zero bytes. The probe and the read both call this, so they agree on
            // which stores exist.
            stores.AddRange(candidates.Where(entry => entry.Domain == RemindersGroup
                && entry.Name.EndsWith(".sqlite", StringComparison.Ordinal)
                && entry.Size > 0));
            return stores;
        }

        // If any store was found, the data set is reported readable without opening it. Otherwise
        // the answer falls back to probing the calendar database, which the reader also draws
        // reminders from.
        async Task<CategoryPresence> ReminderPresenceAsync(CancellationToken ct) =>
            (await FindReminderStoresAsync(ct).ConfigureAwait(false)).Count > 0
                ? new CategoryPresence(CategoryAvailability.ReadableNow)
                : await source.ProbeAsync(Home, CalendarPath, "reminders", ct).ConfigureAwait(false);

        async Task<DataSetTable> LoadRemindersAsync(CancellationToken ct)
        {
            var rows = new List<IReadOnlyList<object?>>();
            string? note = null;
            // Each store is queried on its own and its rows are appended, so several stores give
            // one combined list. A store without the reminder table adds nothing.
            foreach (var store in await FindReminderStoresAsync(ct).ConfigureAwait(false))
            {
                var (storeRows, storeNote) = await source.QueryAsync(store, "Reminders store",
                    connection => ReadModernRemindersAsync(connection, ct), ct).ConfigureAwait(false);
                rows.AddRange(storeRows);
                // Only the first note that is not null survives. A note from a later store is
                // dropped.
                note ??= storeNote;
            }
            // The calendar database is read as well, whether or not app stores were found. Its
            // rows are appended as they are and are not matched against the rows already gathered.
            var calendar = await source.FindAsync(Home, CalendarPath, ct).ConfigureAwait(false);
            // Only a file entry is queried. A missing entry gives null, and a missing entry or one
            // of another kind skips the calendar.
            if (calendar is { Kind: NodeKind.File })
            {
                rows.AddRange(await source.QueryAsync(calendar, "calendar database",
                    connection => ReadCalendarRemindersAsync(connection, ct), ct).ConfigureAwait(false));
            }

            // Things still to do, most pressing first, then the finished ones newest first.
            var ordered = new List<IReadOnlyList<object?>>();
            // Open reminders first, by due date, earliest first. A reminder with no due date is
            // sorted as MaxValue, so it falls after every dated one. For example, due dates of the
            // 3rd, none and the 1st come out as the 1st, the 3rd, then the undated one. A Done
            // value that is not a bool also counts as open.
            ordered.AddRange(rows
                .Where(row => row[2] is not bool done || !done)
                .OrderBy(row => row[3] as DateTimeOffset? ?? DateTimeOffset.MaxValue));
            // Then finished reminders, by completion date, newest first. In a descending sort a
            // null date ranks below any real date, so finished reminders with no completion date
            // come last.
            ordered.AddRange(rows.Where(row => row[2] is bool done && done)
                .OrderByDescending(row => row[4] as DateTimeOffset?));
            // The writer below captures this one array, so the exported file lists reminders in
            // exactly the order shown.
            var shown = ordered.ToArray();

            // The .ics export is written only when asked for, from the captured rows. It does not
            // query the backup again.
            return new DataSetTable(ReminderColumns, shown, note, Documents: [new DataSetDocument(
                "Reminders.ics", "for calendar and to-do apps that import iCalendar tasks",
                (stream, token) => WriteRemindersIcsAsync(shown, stream, token))]);
        }

        // The local functions capture source, so the probe and the read both work against the same
        // backup.
        return new DataSet(info, ReminderColumns, ReminderPresenceAsync, LoadRemindersAsync);
    }

    /// <summary>The reminders of one store: their lists, due dates, priorities and notes.</summary>
    private static async Task<(List<IReadOnlyList<object?>> Rows, string? Note)> ReadModernRemindersAsync(
        SqliteConnection connection, CancellationToken ct)
    {
        var rows = new List<IReadOnlyList<object?>>();
        // A store without the reminder table gives no rows and no note, not an error.
        if (!await DataSetSql.TableExistsAsync(connection, "ZREMCDREMINDER").ConfigureAwait(false))
        {
            return (rows, null);
        }
        // These column names decide which columns and filters the query may use, so an older or
        // newer store layout still yields rows.
        var has = await DataSetSql.ColumnsAsync(connection, "ZREMCDREMINDER", ct).ConfigureAwait(false);
        // The first of these table names that exists is used to name the reminder's list. The
        // candidates are tried in the order given.
        var listTable = await DataSetSql.FirstTableAsync(connection,
            "ZREMCDBASELIST", "ZREMCDLIST", "ZREMCDOBJECT").ConfigureAwait(false);
        var listName = "NULL";
        var join = string.Empty;
        // The list join needs three things: a list table, a ZLIST column on the reminder, and a
        // name column on the list table. If any is missing, the List column is a literal NULL and
        // no join is added.
        if (listTable is not null && has.Contains("ZLIST"))
        {
            var nameColumn = DataSetSql.Pick(await DataSetSql.ColumnsAsync(connection, listTable, ct)
                .ConfigureAwait(false), "ZNAME", "ZNAME1", "ZNAME2");
            if (nameColumn != "NULL")
            {
                listName = "l." + nameColumn;
                join = $"LEFT JOIN {DataSetSql.Quote(listTable)} l ON l.Z_PK = r.ZLIST";
            }
        }
        // Where the store marks reminders for deletion, those rows are left out. A NULL mark
        // counts as not marked.
        var hidden = has.Contains("ZMARKEDFORDELETION")
            ? "WHERE COALESCE(r.ZMARKEDFORDELETION, 0) = 0"
            : string.Empty;
        // Pick yields the literal NULL for a column the table lacks. Replacing r.NULL with NULL
        // keeps that valid SQL and keeps all ten result positions in place, so the row indexes
        // below hold for every layout.
        var sql = $"""
            SELECT r.{DataSetSql.Pick(has, "ZTITLE")}, {listName}, r.{DataSetSql.Pick(has, "ZCOMPLETED")},
                   r.{DataSetSql.Pick(has, "ZDUEDATE")}, r.{DataSetSql.Pick(has, "ZCOMPLETIONDATE")}, r.{DataSetSql.Pick(has, "ZPRIORITY")},
                   r.{DataSetSql.Pick(has, "ZFLAGGED")}, r.{DataSetSql.Pick(has, "ZNOTES")}, r.{DataSetSql.Pick(has, "ZCREATIONDATE")},
                   r.{DataSetSql.Pick(has, "ZLASTMODIFIEDDATE")}
            FROM ZREMCDREMINDER r
            {join}
            {hidden}
            """.Replace("r.NULL", "NULL", StringComparison.Ordinal);
        foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
        {
            // The completion date is read first so it can stand in for a missing completed flag.
            var completed = DataSetSql.AppleDate(row[4]);
            // Done takes the stored flag where there is one. Otherwise a reminder with a
            // completion date counts as done, so row[2] is always a bool here. Dates go through
            // AppleDate, and Priority turns the number into a band name.
            rows.Add(new object?[]
            {
                DataSetSql.Text(row[0]) ?? "Untitled reminder",
                DataSetSql.Text(row[1]),
                DataSetSql.Flag(row[2]) ?? completed is not null,
                DataSetSql.AppleDate(row[3]),
                completed,
                Priority(DataSetSql.Whole(row[5])),
                DataSetSql.Flag(row[6]),
                DataSetSql.Text(row[7]),
                DataSetSql.AppleDate(row[8]),
                DataSetSql.AppleDate(row[9])
            });
        }
        return (rows, null);
    }

    /// <summary>The reminders the phone kept in its calendar, for the backups that predate the app's own store.</summary>
    private static async Task<List<IReadOnlyList<object?>>> ReadCalendarRemindersAsync(
        SqliteConnection connection, CancellationToken ct)
    {
        var rows = new List<IReadOnlyList<object?>>();
        // A calendar without this table gives no reminders.
        if (!await DataSetSql.TableExistsAsync(connection, "CalendarItem").ConfigureAwait(false))
        {
            return rows;
        }
        var has = await DataSetSql.ColumnsAsync(connection, "CalendarItem", ct).ConfigureAwait(false);
        // Without entity_type the reminder rows cannot be told apart from other calendar items, so
        // nothing is returned.
        if (!has.Contains("entity_type"))
        {
            return rows;
        }
        // The list title comes from the Calendar table, joined on calendar_id, but only when both
        // the table and the column exist.
        var joinList = await DataSetSql.TableExistsAsync(connection, "Calendar").ConfigureAwait(false)
            && has.Contains("calendar_id");
        // This query has eight positions, not ten. The i.NULL replacement works the same way as in
        // the modern reader. Only rows whose entity_type is 3 are read.
        var sql = $"""
            SELECT i.{DataSetSql.Pick(has, "summary")}, {(joinList ? "c.title" : "NULL")}, i.{DataSetSql.Pick(has, "completion_date")},
                   i.{DataSetSql.Pick(has, "due_date")}, i.{DataSetSql.Pick(has, "priority")}, i.{DataSetSql.Pick(has, "description")},
                   i.{DataSetSql.Pick(has, "creation_date")}, i.{DataSetSql.Pick(has, "last_modified")}
            FROM CalendarItem i
            {(joinList ? "LEFT JOIN Calendar c ON c.ROWID = i.calendar_id" : string.Empty)}
            WHERE i.entity_type = 3
            """.Replace("i.NULL", "NULL", StringComparison.Ordinal);
        foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
        {
            // Here the completion date alone decides Done, because no completed flag is selected.
            var completed = DataSetSql.AppleDate(row[2]);
            // The eight query positions are spread over the ten shared columns. Flagged is always
            // null because it is not selected, and the priority at position 4 fills column 5.
            rows.Add(new object?[]
            {
                DataSetSql.Text(row[0]) ?? "Untitled reminder",
                DataSetSql.Text(row[1]),
                completed is not null,
                DataSetSql.AppleDate(row[3]),
                completed,
                Priority(DataSetSql.Whole(row[4])),
                null,
                DataSetSql.Text(row[5]),
                DataSetSql.AppleDate(row[6]),
                DataSetSql.AppleDate(row[7])
            });
        }
        return rows;
    }

    /// <summary>The reading of a reminder's priority (1 highest, 9 lowest), by band.</summary>
    private static string? Priority(long? value) => value switch
    {
        null or 0 => null,
        <= 4 and >= 1 => "High",
        5 => "Medium",
        >= 6 and <= 9 => "Low",
        _ => null
    };

    /// <summary>One calendar (RFC 5545) to-do per row: the form other apps import reminders in.</summary>
    private static async Task WriteRemindersIcsAsync(IReadOnlyList<IReadOnlyList<object?>> rows,
        Stream stream, CancellationToken cancellationToken)
    {
        // The whole calendar is built in memory and then written with a single WriteAsync as
        // UTF-8. The folding in Line counts UTF-8 octets for that reason.
        var ics = new StringBuilder();
        Line(ics, "BEGIN:VCALENDAR");
        Line(ics, "VERSION:2.0");
        Line(ics, "PRODID:-//Valdetec//Reminders//EN");
        // Reminders are numbered by their place in the rows given, starting at 1 for each export.
        // The same reminder can get a different UID if the order changes.
        var number = 0;
        foreach (var row in rows)
        {
            Line(ics, "BEGIN:VTODO");
            // The invariant culture keeps the counter in plain ASCII digits.
            Line(ics, string.Create(CultureInfo.InvariantCulture, $"UID:valdetec-reminder-{++number}@valdetec.invalid"));
            // DTSTAMP uses Changed, else Created, else the Unix epoch, so every to-do has one. Utc
            // writes the moment in UTC as yyyyMMddTHHmmssZ, for example 20240102T030405Z.
            Line(ics, "DTSTAMP:" + Utc(((row[9] ?? row[8]) as DateTimeOffset?) ?? DateTimeOffset.UnixEpoch));
            // The cast is safe because both readers give a title, falling back to Untitled
            // reminder. IcsText escapes backslashes first, so the backslashes it adds later are
            // not doubled. It replaces CRLF before a lone LF or CR, so one line break becomes a
            // single \n.
            Line(ics, "SUMMARY:" + IcsText((string)row[0]!));
            if (row[1] is string list)
            {
                Line(ics, "CATEGORIES:" + IcsText(list));
            }
            if (row[3] is DateTimeOffset due)
            {
                Line(ics, "DUE:" + Utc(due));
            }
            // Only a bool true counts as completed. Any other value writes NEEDS-ACTION.
            if (row[2] is true)
            {
                Line(ics, "STATUS:COMPLETED");
                if (row[4] is DateTimeOffset done)
                {
                    Line(ics, "COMPLETED:" + Utc(done));
                }
            }
            else
            {
                Line(ics, "STATUS:NEEDS-ACTION");
            }
            if (row[5] is string priority)
            {
                // Priority only ever produces High, Medium, Low or null, and null skips this
                // property. Low is therefore the only value that reaches 9. A stored priority of 1
                // to 4 becomes High and 1, 5 becomes Medium and 5, and 6 to 9 becomes Low and 9.
                // Values of 0, below 0 or above 9 have no band and write no PRIORITY.
                Line(ics, "PRIORITY:" + (priority == "High" ? "1" : priority == "Medium" ? "5" : "9"));
            }
            if (row[7] is string notes)
            {
                Line(ics, "DESCRIPTION:" + IcsText(notes));
            }
            if (row[8] is DateTimeOffset created)
            {
                Line(ics, "CREATED:" + Utc(created));
            }
            Line(ics, "END:VTODO");
        }
        Line(ics, "END:VCALENDAR");
        await stream.WriteAsync(Encoding.UTF8.GetBytes(ics.ToString()), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes one iCalendar property line, folded at 75 octets the way RFC 5545 asks.</summary>
    private static void Line(StringBuilder ics, string line)
    {
        // Fold at 75 octets, never inside a character (RFC 5545 section 3.1): the unfolding
        // reader joins the pieces back together, and a character cut in half is not one.
        var width = 0;
        // Runes are walked rather than chars, so a surrogate pair is never split and each
        // character's UTF-8 length is known. With 80 ASCII characters, 75 go on the first line and
        // the rest go on a continuation line.
        foreach (var rune in line.EnumerateRunes())
        {
            var runeOctets = rune.Utf8SequenceLength;
            // If the next character would push the line past 75 octets, the fold comes before it.
            // For example, at width 74 a 3-octet character would reach 77, so it starts the next
            // line instead.
            if (width + runeOctets > 75)
            {
                ics.Append("\r\n ");
                // The continuation line begins with one space, which already counts as one octet,
                // so the next line holds 74 octets of content.
                width = 1;
            }
            ics.Append(rune.ToString());
            width += runeOctets;
        }
        // Every property line, including the last, ends in CRLF, as the calendar format requires.
        ics.Append("\r\n");
    }

    /// <summary>The RFC 5545 text escaping: backslash, semicolon, comma and the line ends.</summary>
    private static string IcsText(string text) => (text ?? string.Empty)
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace(";", "\\;", StringComparison.Ordinal)
        .Replace(",", "\\,", StringComparison.Ordinal)
        .Replace("\r\n", "\\n", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal)
        .Replace("\r", "\\n", StringComparison.Ordinal);

    /// <summary>A moment in the form the calendar format writes it in: UTC, compact, trailing Z.</summary>
    private static string Utc(DateTimeOffset date) =>
        date.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    // -- Safari ---------------------------------------------------------------------------------

    private static DataSet SafariTabs(DataSetSource source)
    {
        // The tab data set is probed and read from whichever TabStores location is found first.
        var info = new DataSetInfo(
            "safari-tabs", "Safari open tabs", "tab", DataSetGroup.Plaintext,
            "The tabs that were open in Safari when the backup was made, including private ones, with when each was last looked at.",
            "com.apple.mobilesafari");
        DataSetColumn[] columns =
        [
            new("Title", DataSetValueKind.Text, VisibleByDefault: true, Width: 320),
            new("Address", DataSetValueKind.Text, VisibleByDefault: true, Width: 380),
            new("Last viewed", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
            new("Private", DataSetValueKind.Yes, VisibleByDefault: true, Width: 90)
        ];
        // The probe and the read are given the same store list and description text.
        return new DataSet(info, columns,
            ProbeAsync: ct => source.ProbeFirstAsync(TabStores, "list of Safari's open tabs", ct),
            ReadAsync: async ct =>
            {
                // If neither location exists, the table is empty and no bookmarks document is
                // attached.
                var store = await source.FindFirstAsync(TabStores, ct).ConfigureAwait(false);
                if (store is null)
                {
                    return DataSetTable.Empty(columns);
                }
                // QueryAsync hands this lambda an open connection to the store and returns what it
                // returns.
                var rows = await source.QueryAsync(store, "list of Safari's open tabs", async connection =>
                {
                    var found = new List<IReadOnlyList<object?>>();
                    // A database without a tabs table gives no rows, but the bookmarks document is
                    // still attached and simply has nothing in it.
                    if (!await DataSetSql.TableExistsAsync(connection, "tabs").ConfigureAwait(false))
                    {
                        return found;
                    }
                    // This column set decides which address and time columns the query can use.
                    var has = await DataSetSql.ColumnsAsync(connection, "tabs", ct).ConfigureAwait(false);
                    // The second position takes user_visible_url, or url if that is missing. The
                    // third is url again, as a fallback for rows where the first address is empty.
                    // If last_viewed_time is missing, the ORDER BY becomes ORDER BY NULL DESC,
                    // which SQLite accepts and which puts the rows in no particular order.
                    var sql = $"""
                        SELECT {DataSetSql.Pick(has, "title")}, {DataSetSql.Pick(has, "user_visible_url", "url")}, {DataSetSql.Pick(has, "url")},
                               {DataSetSql.Pick(has, "last_viewed_time")}, {DataSetSql.Pick(has, "private_browsing")}
                        FROM tabs
                        ORDER BY {DataSetSql.Pick(has, "last_viewed_time")} DESC
                        """;
                    foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    {
                        // Only tabs with an address are kept. This is what lets the bookmarks
                        // writer cast the address to a non-null string.
                        var address = DataSetSql.Text(row[1]) ?? DataSetSql.Text(row[2]);
                        if (address is not null)
                        {
                            // EitherDate converts last_viewed_time to a date, and Flag reads the
                            // private-browsing column.
                            found.Add(new object?[] { DataSetSql.Text(row[0]), address,
                                DataSetSql.EitherDate(row[3]), DataSetSql.Flag(row[4]) });
                        }
                    }
                    // The rows are sorted again on the converted dates, newest first, and tabs
                    // with no date go last. The SQL order only reflects the raw stored numbers.
                    return found.OrderByDescending(row => row[2] as DateTimeOffset?).ToList();
                }, ct).ConfigureAwait(false);
                // The same tabs as a bookmarks file.
                return new DataSetTable(columns, rows,
                    Documents: [new DataSetDocument("Safari open tabs.html",
                        "a bookmarks file any browser imports",
                        (stream, token) => BookmarksFile.WriteAsync(
                            "Safari open tabs",
                            rows.Select(row => ((string?)row[0], (string)row[1]!, row[2] as DateTimeOffset?, (string?)null)),
                            stream, token))]);
            });
    }

    // -- Podcasts -------------------------------------------------------------------------------

    /// <summary>The largest copy of Podcasts' own library among what the backup holds.</summary>
    private static async Task<BackupEntry?> PodcastLibraryAsync(DataSetSource source, CancellationToken ct)
    {
        // Every copy of the library the source finds under that path is considered.
        var copies = await source.FindByPathAsync("Documents/MTLibrary.sqlite", ct).ConfigureAwait(false);
        // The file name must match exactly, which leaves out sidecar files, and the domain must
        // mention the Podcasts app. Among several copies the largest one wins. Both podcast data
        // sets call this on their own, so they settle on the same file.
        return copies.Where(entry => entry.Name == "MTLibrary.sqlite"
            && entry.Domain.Contains("com.apple.podcasts", StringComparison.Ordinal))
            .OrderByDescending(entry => entry.Size)
            .FirstOrDefault();
    }

    /// <summary>
    /// The shared presence check for shows and episodes. It reports not in backup when no library
    /// copy exists, and otherwise probes the chosen copy.
    /// </summary>
    private static async Task<CategoryPresence> PodcastPresenceAsync(DataSetSource source, CancellationToken ct)
    {
        // This finds the library with the same rule the readers use, so the probe checks the file
        // they will open.
        var library = await PodcastLibraryAsync(source, ct).ConfigureAwait(false);
        return library is null
            ? DataSetSource.NotInBackup("Podcasts library")
            : await source.ProbeAsync(library.Domain, library.RelativePath, "Podcasts library", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each followed show becomes one row, and an OPML document is built from those rows.
    /// </summary>
    private static DataSet PodcastShows(DataSetSource source)
    {
        var info = new DataSetInfo(
            "podcast-shows", "Podcasts: shows", "show", DataSetGroup.Plaintext,
            "The shows followed in Apple's Podcasts app, with each show's feed address so another podcast app can follow them too.",
            "com.apple.podcasts");
        DataSetColumn[] columns =
        [
            new("Show", DataSetValueKind.Text, VisibleByDefault: true, Width: 300),
            new("Author", DataSetValueKind.Text, VisibleByDefault: true, Width: 200),
            new("Following", DataSetValueKind.Yes, VisibleByDefault: true, Width: 100),
            new("Category", DataSetValueKind.Text, VisibleByDefault: true, Width: 150),
            new("Added", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
            new("Feed address", DataSetValueKind.Text, VisibleByDefault: true, Width: 360),
            new("Web page", DataSetValueKind.Text, VisibleByDefault: false, Width: 170),
            new("Description", DataSetValueKind.Text, VisibleByDefault: false, Width: 360)
        ];
        // Both podcast data sets reuse the same presence check.
        return new DataSet(info, columns,
            ProbeAsync: ct => PodcastPresenceAsync(source, ct),
            ReadAsync: async ct =>
            {
                // The library is looked up again at read time rather than kept from the probe.
                var library = await PodcastLibraryAsync(source, ct).ConfigureAwait(false);
                if (library is null)
                {
                    return DataSetTable.Empty(columns);
                }
                // The lambda returns the list of rows, and QueryAsync passes it back here.
                var rows = await source.QueryAsync(library, "Podcasts library", async connection =>
                {
                    var found = new List<IReadOnlyList<object?>>();
                    // A library without the show table gives no shows. An empty OPML document is
                    // still offered.
                    if (!await DataSetSql.TableExistsAsync(connection, "ZMTPODCAST").ConfigureAwait(false))
                    {
                        return found;
                    }
                    var has = await DataSetSql.ColumnsAsync(connection, "ZMTPODCAST", ct).ConfigureAwait(false);
                    // Nine positions are selected. Positions 5 and 6 are the updated feed and the
                    // original feed. The web page comes from ZWEBPAGEURL, or ZSTORECLEANURL if
                    // that is missing. Ordering by the first column case-insensitively sorts by
                    // title. SQLite places NULL titles first, and those then show as Untitled
                    // show.
                    var sql = $"""
                        SELECT {DataSetSql.Pick(has, "ZTITLE")}, {DataSetSql.Pick(has, "ZAUTHOR")}, {DataSetSql.Pick(has, "ZSUBSCRIBED")},
                               {DataSetSql.Pick(has, "ZCATEGORY")}, {DataSetSql.Pick(has, "ZADDEDDATE")},
                               {DataSetSql.Pick(has, "ZUPDATEDFEEDURL")}, {DataSetSql.Pick(has, "ZFEEDURL")},
                               {DataSetSql.Pick(has, "ZWEBPAGEURL", "ZSTORECLEANURL")}, {DataSetSql.Pick(has, "ZITEMDESCRIPTION")}
                        FROM ZMTPODCAST
                        ORDER BY 1 COLLATE NOCASE
                        """;
                    foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    {
                        // The nine query positions fold into eight columns. The feed address is
                        // the updated one where present, else the original.
                        found.Add(new object?[] { DataSetSql.Text(row[0]) ?? "Untitled show", DataSetSql.Text(row[1]),
                            DataSetSql.Flag(row[2]), DataSetSql.Text(row[3]), DataSetSql.AppleDate(row[4]),
                            DataSetSql.Text(row[5]) ?? DataSetSql.Text(row[6]), DataSetSql.Text(row[7]), DataSetSql.Text(row[8]) });
                    }
                    return found;
                }, ct).ConfigureAwait(false);
                // The OPML document is built from these same rows when it is asked for.
                return new DataSetTable(columns, rows, Documents: [new DataSetDocument(
                    "Podcast subscriptions.opml", "for other podcast apps: import it to follow the same shows",
                    (stream, token) => WriteOpmlAsync(rows, stream, token))]);
            });
    }

    /// <summary>The shows as OPML: the one feed list every podcast app imports.</summary>
    private static async Task WriteOpmlAsync(IReadOnlyList<IReadOnlyList<object?>> shows, Stream stream,
        CancellationToken cancellationToken)
    {
        var opml = new StringBuilder();
        // A fixed header with one outer outline. Every show goes inside it as a child outline.
        opml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<opml version=\"2.0\">\n  <head>\n    <title>Podcast subscriptions</title>\n  </head>\n  <body>\n")
            .Append("    <outline text=\"Podcasts\">\n");
        foreach (var row in shows)
        {
            // A show with no address can't be followed again, and one no longer followed is history.
            if (row[5] is not string feed || row[2] is false)
            {
                continue;
            }
            // Title and feed are escaped for XML, because they go into attribute values. The title
            // is escaped once and written to both text and title.
            var title = DataSetXml.Escape((string)row[0]!);
            opml.Append("      <outline type=\"rss\" text=\"").Append(title)
                .Append("\" title=\"").Append(title)
                .Append("\" xmlUrl=\"").Append(DataSetXml.Escape(feed))
                .Append('"');
            // htmlUrl is added only for shows with a web page.
            if (row[6] is string web)
            {
                opml.Append(" htmlUrl=\"").Append(DataSetXml.Escape(web)).Append('"');
            }
            opml.Append(" />\n");
        }
        opml.Append("    </outline>\n  </body>\n</opml>\n");
        await stream.WriteAsync(Encoding.UTF8.GetBytes(opml.ToString()), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The episode data set also gives each row a link, which is kept in a list alongside the rows.
    /// </summary>
    private static DataSet PodcastEpisodes(DataSetSource source)
    {
        var info = new DataSetInfo(
            "podcast-episodes", "Podcasts: episodes", "episode", DataSetGroup.Plaintext,
            "Every episode the Podcasts app knows of the shows followed: whether it was played, how far, and when, and whether it was saved or downloaded.",
            "com.apple.podcasts", LinkLabel: "Open episode");
        DataSetColumn[] columns =
        [
            new("Episode", DataSetValueKind.Text, VisibleByDefault: true, Width: 340),
            new("Show", DataSetValueKind.Text, VisibleByDefault: true, Width: 220),
            new("Published", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
            new("Status", DataSetValueKind.Text, VisibleByDefault: true, Width: 120),
            new("Played to", DataSetValueKind.Duration, VisibleByDefault: true, Width: 100),
            new("Length", DataSetValueKind.Duration, VisibleByDefault: true, Width: 100),
            new("Last played", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
            new("Times played", DataSetValueKind.Number, VisibleByDefault: false, Width: 170),
            new("Audio address", DataSetValueKind.Text, VisibleByDefault: false, Width: 360),
            new("Description", DataSetValueKind.Text, VisibleByDefault: false, Width: 360),
            new("Saved", DataSetValueKind.Yes, VisibleByDefault: true, Width: 80),
            new("Downloaded", DataSetValueKind.Yes, VisibleByDefault: true, Width: 110),
            new("Episode page", DataSetValueKind.Text, VisibleByDefault: false, Width: 360)
        ];
        // Shares the presence check with the shows data set.
        return new DataSet(info, columns,
            ProbeAsync: ct => PodcastPresenceAsync(source, ct),
            ReadAsync: async ct =>
            {
                var library = await PodcastLibraryAsync(source, ct).ConfigureAwait(false);
                if (library is null)
                {
                    return DataSetTable.Empty(columns);
                }
                // Here the lambda builds the whole DataSetTable, including its links, so
                // QueryAsync returns the table itself.
                return await source.QueryAsync(library, "Podcasts library", async connection =>
                {
                    // A library without the episode table gives an empty table with no links.
                    if (!await DataSetSql.TableExistsAsync(connection, "ZMTEPISODE").ConfigureAwait(false))
                    {
                        return DataSetTable.Empty(columns);
                    }
                    var has = await DataSetSql.ColumnsAsync(connection, "ZMTEPISODE", ct).ConfigureAwait(false);
                    // Each join is used only when the episode has the key column and the target
                    // table exists. The SQL for every joined column is chosen to match.
                    var joinShow = has.Contains("ZPODCAST")
                        && await DataSetSql.TableExistsAsync(connection, "ZMTPODCAST").ConfigureAwait(false);
                    var joinEnclosure = has.Contains("ZCURRENTMEDIAENCLOSURE")
                        && await DataSetSql.TableExistsAsync(connection, "ZMTMEDIAENCLOSURE").ConfigureAwait(false);
                    var joinDescription = has.Contains("ZDESCRIPTIONOBJECT")
                        && await DataSetSql.TableExistsAsync(connection, "ZMTEPISODEDESCRIPTION").ConfigureAwait(false);
                    // The episode's own value where it has one, else the joined table's.
                    var duration = CoalesceSql(has.Contains("ZDURATION") ? "e.ZDURATION" : "NULL",
                        joinEnclosure ? "m.ZDURATION" : "NULL");
                    // CoalesceSql avoids a COALESCE over two literal NULLs. If both sides exist,
                    // the result is COALESCE(e.ZENCLOSUREURL, m.ZREMOTEURL). If only the episode
                    // column exists, that column is used alone. If neither exists, the result is
                    // NULL.
                    var audio = CoalesceSql(has.Contains("ZENCLOSUREURL") ? "e.ZENCLOSUREURL" : "NULL",
                        joinEnclosure ? "m.ZREMOTEURL" : "NULL");
                    var text = CoalesceSql(has.Contains("ZITEMDESCRIPTION") ? "e.ZITEMDESCRIPTION" : "NULL",
                        joinDescription ? "d.ZPLAINTEXT" : "NULL");
                    // Fourteen positions, indexes 0 to 13. The episode title falls back to
                    // ZCLEANEDTITLE. The e.NULL replacement keeps missing episode columns as
                    // literal NULLs so the positions stay fixed. Newest publication date comes
                    // first.
                    var sql = $"""
                        SELECT e.{DataSetSql.Pick(has, "ZTITLE", "ZCLEANEDTITLE")}, {(joinShow ? "p.ZTITLE" : "NULL")}, e.{DataSetSql.Pick(has, "ZPUBDATE")},
                               e.{DataSetSql.Pick(has, "ZPLAYSTATE")}, e.{DataSetSql.Pick(has, "ZPLAYHEAD")}, {duration},
                               e.{DataSetSql.Pick(has, "ZLASTDATEPLAYED")}, e.{DataSetSql.Pick(has, "ZPLAYCOUNT")},
                               {audio}, {text},
                               e.{DataSetSql.Pick(has, "ZSAVED")}, e.{DataSetSql.Pick(has, "ZISBOOKMARKED")},
                               e.{DataSetSql.Pick(has, "ZASSETURL")}, e.{DataSetSql.Pick(has, "ZWEBPAGEURL")}
                        FROM ZMTEPISODE e
                        {(joinShow ? "LEFT JOIN ZMTPODCAST p ON p.Z_PK = e.ZPODCAST" : string.Empty)}
                        {(joinEnclosure ? "LEFT JOIN ZMTMEDIAENCLOSURE m ON m.Z_PK = e.ZCURRENTMEDIAENCLOSURE" : string.Empty)}
                        {(joinDescription ? "LEFT JOIN ZMTEPISODEDESCRIPTION d ON d.Z_PK = e.ZDESCRIPTIONOBJECT" : string.Empty)}
                        ORDER BY e.{DataSetSql.Pick(has, "ZPUBDATE")} DESC
                        """.Replace("e.NULL", "NULL", StringComparison.Ordinal);
                    // Where the library has no such column, the answer is left unknown.
                    var savedKnown = has.Contains("ZSAVED") || has.Contains("ZISBOOKMARKED");
                    // Downloaded can only be told from ZASSETURL. Without it every row's
                    // Downloaded is null rather than false.
                    var downloadedKnown = has.Contains("ZASSETURL");
                    var rows = new List<IReadOnlyList<object?>>();
                    // This list runs in step with rows: the link at each index belongs to the row
                    // at the same index. Both are appended in the same iteration.
                    var links = new List<string?>();
                    foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    {
                        // The play state is read once, because it drives both Status and whether
                        // Last played is shown.
                        var state = DataSetSql.Whole(row[3]);
                        // A zero or negative play position or length is shown as empty, not as a
                        // duration of zero.
                        var played = DataSetSql.Real(row[4]);
                        var length = DataSetSql.Real(row[5]);
                        var lastPlayed = DataSetSql.AppleDate(row[6]);
                        // This holds the audio address from position 8, the coalesced enclosure
                        // URL. It is not ZASSETURL.
                        var assetUrl = DataSetSql.Text(row[8]);
                        var webUrl = DataSetSql.Text(row[13]);
                        // Status maps 0 to Played, 1 to Partly played and 2 to Not played. Any
                        // other value leaves it blank. Saved is true when either flag is true. If
                        // one column is present but holds NULL, Saved is false.
                        rows.Add(new object?[]
                        {
                            DataSetSql.Text(row[0]) ?? "Untitled episode",
                            DataSetSql.Text(row[1]),
                            DataSetSql.AppleDate(row[2]),
                            state switch { 0 => "Played", 1 => "Partly played", 2 => "Not played", _ => null },
                            played is > 0 ? played : null,
                            length is > 0 ? length : null,
                            // The never-played default is an absurd early date, never a real one.
                            lastPlayed is { Year: >= 2005 } && state != 2 ? lastPlayed : null,
                            DataSetSql.Whole(row[7]),
                            // The audio address the feed gave.
                            assetUrl,
                            DataSetSql.Text(row[9]),
                            savedKnown ? DataSetSql.Flag(row[10]) == true || DataSetSql.Flag(row[11]) == true : null,
                            downloadedKnown ? IsDownloaded(DataSetSql.Text(row[12])) : null,
                            webUrl
                        });
                        // Only http and https addresses can be links. The episode page is
                        // preferred and the audio address is the fallback. If neither is a web
                        // address, the link is null.
                        links.Add(WebAddress(webUrl) ?? WebAddress(assetUrl));
                    }
                    // Each row links to the episode page, or else to the audio address.
                    return new DataSetTable(columns, rows, Links: links);
                }, ct).ConfigureAwait(false);
            });
    }

    /// <summary>True where the asset address points at a copy kept on the phone.</summary>
    internal static bool IsDownloaded(string? assetAddress) =>
        assetAddress is not null && (assetAddress.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || assetAddress.StartsWith("ipod-library:", StringComparison.OrdinalIgnoreCase));

    /// <summary>The address where it is an http or https one, otherwise nothing.</summary>
    internal static string? WebAddress(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        ? uri.AbsoluteUri : null;

    // -- Books ----------------------------------------------------------------------------------

    /// <summary>The largest SQLite store of the Books app found under the given path.</summary>
    private static async Task<BackupEntry?> BooksStoreAsync(DataSetSource source, string folder,
        CancellationToken ct)
    {
        // Candidates come from everything the source matches to the folder path.
        var copies = await source.FindByPathAsync(folder, ct).ConfigureAwait(false);
        // The file name must start with the folder path's last segment, which for
        // BKLibrary/BKLibrary is BKLibrary and for AEAnnotation is the whole string. It must end
        // in .sqlite and sit in a Books domain. The largest match is used.
        return copies.Where(entry => entry.Name.EndsWith(".sqlite", StringComparison.Ordinal)
            && entry.Name.StartsWith(folder.Split('/')[^1], StringComparison.Ordinal)
            && entry.Domain.Contains("com.apple.iBooks", StringComparison.Ordinal))
            .OrderByDescending(entry => entry.Size)
            .FirstOrDefault();
    }

    /// <summary>
    /// The library store is used by the Books data set and also by the highlight reader to look up
    /// titles.
    /// </summary>
    private static Task<BackupEntry?> BookLibraryAsync(DataSetSource source, CancellationToken ct) =>
        BooksStoreAsync(source, "BKLibrary/BKLibrary", ct);

    /// <summary>
    /// The annotation store holds the highlights and notes.
    /// </summary>
    private static Task<BackupEntry?> BookAnnotationsAsync(DataSetSource source, CancellationToken ct) =>
        BooksStoreAsync(source, "AEAnnotation", ct);

    private static DataSet Books(DataSetSource source)
    {
        var info = new DataSetInfo(
            "books", "Books library", "book", DataSetGroup.Plaintext,
            "The books, audiobooks and PDFs in Apple's Books app, with author, genre and when each was added and last opened.",
            "com.apple.iBooks");
        DataSetColumn[] columns =
        [
            new("Title", DataSetValueKind.Text, VisibleByDefault: true, Width: 320),
            new("Author", DataSetValueKind.Text, VisibleByDefault: true, Width: 200),
            new("Kind", DataSetValueKind.Text, VisibleByDefault: true, Width: 110),
            new("Genre", DataSetValueKind.Text, VisibleByDefault: true, Width: 150),
            new("Added", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
            new("Last opened", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
            new("Bought", DataSetValueKind.Date, VisibleByDefault: false, Width: 170),
            new("Pages", DataSetValueKind.Number, VisibleByDefault: false, Width: 170),
            new("File on the iPhone", DataSetValueKind.Text, VisibleByDefault: false, Width: 320),
            new("Store number", DataSetValueKind.Text, VisibleByDefault: false, Width: 170)
        ];
        // The probe looks the store up with the same rule the read uses.
        return new DataSet(info, columns,
            ProbeAsync: async ct =>
            {
                var store = await BookLibraryAsync(source, ct).ConfigureAwait(false);
                return store is null
                    ? DataSetSource.NotInBackup("Books library")
                    : await source.ProbeAsync(store.Domain, store.RelativePath, "Books library", ct).ConfigureAwait(false);
            },
            ReadAsync: async ct =>
            {
                // If no library store exists, the result is an empty table.
                var store = await BookLibraryAsync(source, ct).ConfigureAwait(false);
                if (store is null)
                {
                    return DataSetTable.Empty(columns);
                }
                return await source.QueryAsync(store, "Books library", async connection =>
                {
                    // A store without the asset table gives an empty table.
                    if (!await DataSetSql.TableExistsAsync(connection, "ZBKLIBRARYASSET").ConfigureAwait(false))
                    {
                        return DataSetTable.Empty(columns);
                    }
                    var has = await DataSetSql.ColumnsAsync(connection, "ZBKLIBRARYASSET", ct).ConfigureAwait(false);
                    // Ten positions are selected. The title and author fall back to their sort
                    // forms. ZISHIDDEN is selected only to filter rows out and is not shown. Rows
                    // are ordered by title, case-insensitively.
                    var sql = $"""
                        SELECT {DataSetSql.Pick(has, "ZTITLE", "ZSORTTITLE")}, {DataSetSql.Pick(has, "ZAUTHOR", "ZSORTAUTHOR")}, {DataSetSql.Pick(has, "ZPATH")},
                               {DataSetSql.Pick(has, "ZGENRE")}, {DataSetSql.Pick(has, "ZCREATIONDATE")}, {DataSetSql.Pick(has, "ZLASTOPENDATE")},
                               {DataSetSql.Pick(has, "ZPURCHASEDATE")}, {DataSetSql.Pick(has, "ZPAGECOUNT")}, {DataSetSql.Pick(has, "ZSTOREID")},
                               {DataSetSql.Pick(has, "ZISHIDDEN")}
                        FROM ZBKLIBRARYASSET
                        ORDER BY 1 COLLATE NOCASE
                        """;
                    var rows = new List<IReadOnlyList<object?>>();
                    foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    {
                        // A book with no title, or one flagged hidden, is skipped. A NULL hidden
                        // flag does not hide the book.
                        if (DataSetSql.Text(row[0]) is not { } title || DataSetSql.Flag(row[9]) == true)
                        {
                            continue;
                        }
                        // The path is used twice: once to tell the kind of book from its
                        // extension, and once as its own column.
                        var path = DataSetSql.Text(row[2]);
                        var pages = DataSetSql.Whole(row[7]);
                        // Zero or missing page counts show as empty.
                        rows.Add(new object?[]
                        {
                            title, DataSetSql.Text(row[1]), BookKind(path), DataSetSql.Text(row[3]),
                            DataSetSql.AppleDate(row[4]), DataSetSql.AppleDate(row[5]), DataSetSql.AppleDate(row[6]),
                            pages is > 0 ? pages : null, path, DataSetSql.Text(row[8])
                        });
                    }
                    return new DataSetTable(columns, rows);
                }, ct).ConfigureAwait(false);
            });
    }

    /// <summary>What a book is, told by its file's extension.</summary>
    private static string? BookKind(string? path) => Path.GetExtension(path ?? string.Empty).ToUpperInvariant() switch
    {
        ".PDF" => "PDF",
        ".EPUB" => "Book",
        ".IBOOKS" => "Book",
        ".M4B" or ".M4A" or ".MP3" => "Audiobook",
        _ => null
    };

    // -- Book highlights ------------------------------------------------------------------------

    private static DataSet BookHighlights(DataSetSource source)
    {
        // Highlights are read from the annotation store, and each one is named after its book
        // using the library store.
        var info = new DataSetInfo(
            "book-highlights", "Books: highlights", "highlight", DataSetGroup.Plaintext,
            "The passages highlighted and the notes written in Apple's Books app, with the book each belongs to.",
            "com.apple.iBooks");
        DataSetColumn[] columns =
        [
            new("Book", DataSetValueKind.Text, VisibleByDefault: true, Width: 260),
            new("Highlighted text", DataSetValueKind.Text, VisibleByDefault: true, Width: 420),
            new("Note", DataSetValueKind.Text, VisibleByDefault: true, Width: 280),
            new("Made", DataSetValueKind.Date, VisibleByDefault: true, Width: 170),
            new("Author", DataSetValueKind.Text, VisibleByDefault: false, Width: 170),
            new("Changed", DataSetValueKind.Date, VisibleByDefault: false, Width: 170),
            new("Place in the book", DataSetValueKind.Text, VisibleByDefault: false, Width: 240)
        ];
        return new DataSet(info, columns,
            ProbeAsync: async ct =>
            {
                // The probe checks only the annotation store, so highlights can be reported
                // present even without a library.
                var store = await BookAnnotationsAsync(source, ct).ConfigureAwait(false);
                return store is null
                    ? DataSetSource.NotInBackup("Books highlights")
                    : await source.ProbeAsync(store.Domain, store.RelativePath, "Books highlights", ct).ConfigureAwait(false);
            },
            ReadAsync: async ct =>
            {
                // With no annotation store the result is empty, and no markdown document is
                // attached.
                var store = await BookAnnotationsAsync(source, ct).ConfigureAwait(false);
                if (store is null)
                {
                    return DataSetTable.Empty(columns);
                }
                // The titles of the books still in the library, so a highlight names its book
                // where the book is known and says so where it is not (a deleted book keeps
                // its highlights in the store).
                var titles = new Dictionary<string, (string Title, string? Author)>(StringComparer.Ordinal);
                // The title lookup is filled only when a library store exists. Without one every
                // highlight gets the placeholder title.
                if (await BookLibraryAsync(source, ct).ConfigureAwait(false) is { } library)
                {
                    foreach (var row in await source.QueryAsync(library, "Books library", async connection =>
                    {
                        if (!await DataSetSql.TableExistsAsync(connection, "ZBKLIBRARYASSET").ConfigureAwait(false))
                        {
                            return new List<object?[]>();
                        }
                        var has = await DataSetSql.ColumnsAsync(connection, "ZBKLIBRARYASSET", ct).ConfigureAwait(false);
                        // The asset id is the key that joins the two stores. A library without
                        // ZASSETID gives no titles, so every highlight is labelled as no longer in
                        // the library.
                        return has.Contains("ZASSETID")
                            ? await DataSetSql.RowsAsync(connection,
                                $"SELECT ZASSETID, {DataSetSql.Pick(has, "ZTITLE", "ZSORTTITLE")}, {DataSetSql.Pick(has, "ZAUTHOR")} FROM ZBKLIBRARYASSET",
                                ct).ConfigureAwait(false)
                            : new List<object?[]>();
                    }, ct).ConfigureAwait(false))
                    {
                        // Rows missing an id or a title are skipped. A repeated id overwrites the
                        // earlier entry, so the last one wins.
                        if (DataSetSql.Text(row[0]) is { } key && DataSetSql.Text(row[1]) is { } title)
                        {
                            titles[key] = (title, DataSetSql.Text(row[2]));
                        }
                    }
                }
                // The annotation query runs after the titles are collected, so the dictionary is
                // complete before any row looks a book up.
                var rows = await source.QueryAsync(store, "Books highlights", async connection =>
                {
                    var found = new List<IReadOnlyList<object?>>();
                    if (!await DataSetSql.TableExistsAsync(connection, "ZAEANNOTATION").ConfigureAwait(false))
                    {
                        return found;
                    }
                    var has = await DataSetSql.ColumnsAsync(connection, "ZAEANNOTATION", ct).ConfigureAwait(false);
                    // Deleted annotations are left out where the column exists. A NULL flag counts
                    // as not deleted.
                    var hidden = has.Contains("ZANNOTATIONDELETED")
                        ? "WHERE COALESCE(ZANNOTATIONDELETED, 0) = 0"
                        : string.Empty;
                    // Rows are sorted by asset id, so highlights from one book sit together.
                    // Within a book they follow location range start, or creation date if that
                    // column is missing.
                    var sql = $"""
                        SELECT {DataSetSql.Pick(has, "ZANNOTATIONASSETID")}, {DataSetSql.Pick(has, "ZANNOTATIONSELECTEDTEXT")},
                               {DataSetSql.Pick(has, "ZANNOTATIONREPRESENTATIVETEXT")}, {DataSetSql.Pick(has, "ZANNOTATIONNOTE")},
                               {DataSetSql.Pick(has, "ZANNOTATIONCREATIONDATE")}, {DataSetSql.Pick(has, "ZANNOTATIONMODIFICATIONDATE")},
                               {DataSetSql.Pick(has, "ZANNOTATIONLOCATION")}
                        FROM ZAEANNOTATION
                        {hidden}
                        ORDER BY 1, {DataSetSql.Pick(has, "ZPLLOCATIONRANGESTART", "ZANNOTATIONCREATIONDATE")}
                        """;
                    foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    {
                        // A row with neither highlighted words nor a note is left out.
                        var words = DataSetSql.Text(row[1]) ?? DataSetSql.Text(row[2]);
                        // The highlighted words are the selected text, or the representative text
                        // if there is none.
                        var note = DataSetSql.Text(row[3]);
                        if (words is null && note is null)
                        {
                            continue;
                        }
                        var assetId = DataSetSql.Text(row[0]) ?? string.Empty;
                        // An asset id that is not in the lookup gets the placeholder title and no
                        // author.
                        var known = titles.TryGetValue(assetId, out var book);
                        found.Add(new object?[]
                        {
                            known ? book.Title : "A book no longer in the library",
                            words, note, DataSetSql.AppleDate(row[4]),
                            known ? book.Author : null, DataSetSql.AppleDate(row[5]), DataSetSql.Text(row[6])
                        });
                    }
                    return found;
                }, ct).ConfigureAwait(false);
                // The markdown export groups these same rows by book.
                return new DataSetTable(columns, rows, Documents: [new DataSetDocument(
                    "Book highlights.md", "one readable document, grouped by book, for note-taking apps",
                    (stream, token) => WriteHighlightsMarkdownAsync(rows, stream, token))]);
            });
    }

    /// <summary>The highlights as one readable document: a heading per book, each note quoted under its passage.</summary>
    private static async Task WriteHighlightsMarkdownAsync(IReadOnlyList<IReadOnlyList<object?>> rows, Stream stream,
        CancellationToken cancellationToken)
    {
        // The text is built in memory and written once as UTF-8.
        var document = new StringBuilder("# Book highlights\n");
        // Groups are keyed by title and author together, in order of first appearance, which
        // follows the SQL order by asset id. Every highlight from a book that is no longer in the
        // library falls into one shared placeholder group, even when they came from different
        // books.
        foreach (var book in rows.GroupBy(row => ((string)row[0]!, row[4] as string)))
        {
            // MarkdownLine flattens line breaks in the title and author to spaces, so a heading
            // stays on one line.
            document.Append("\n## ").Append(MarkdownLine(book.Key.Item1));
            if (book.Key.Item2 is { } author)
            {
                document.Append(" — ").Append(MarkdownLine(author));
            }
            document.Append('\n');
            foreach (var row in book)
            {
                document.Append('\n');
                if (row[1] is string passage)
                {
                    // Every line of the passage is quoted separately, because a markdown block
                    // quote needs the marker on each line. Any line ending style is normalised to
                    // \n first.
                    foreach (var line in passage.ReplaceLineEndings("\n").Split('\n'))
                    {
                        document.Append("> ").Append(line).Append('\n');
                    }
                }
                if (row[2] is string note)
                {
                    // The note follows its passage, and its line breaks are normalised but
                    // otherwise kept.
                    document.Append('\n').Append("**Note:** ").Append(note.ReplaceLineEndings("\n")).Append('\n');
                }
                // The date is written in the offset's own time, not converted to UTC, as a plain
                // year-month-day.
                if (row[3] is DateTimeOffset when)
                {
                    document.Append('\n').Append('*').Append(
                        when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("*\n");
                }
            }
        }
        await stream.WriteAsync(Encoding.UTF8.GetBytes(document.ToString()), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Puts a text on one line, so a title with its own newlines cannot break its heading.</summary>
    private static string MarkdownLine(string text) => (text ?? string.Empty).ReplaceLineEndings(" ");

    // -- Weather --------------------------------------------------------------------------------

    /// <summary>The places saved in the Weather app, read from its own preferences file.</summary>
    private static DataSet WeatherCities(DataSetSource source)
    {
        // The Weather data set reads a preferences property list, not a database.
        var info = new DataSetInfo(
            "weather-cities", "Weather cities", "city", DataSetGroup.Plaintext,
            "The places saved in the Weather app.", "com.apple.weather");
        DataSetColumn[] columns =
        [
            new("City", DataSetValueKind.Text, VisibleByDefault: true, Width: 240),
            new("Country", DataSetValueKind.Text, VisibleByDefault: true, Width: 180),
            new("Latitude", DataSetValueKind.Number, VisibleByDefault: true, Width: 170),
            new("Longitude", DataSetValueKind.Number, VisibleByDefault: true, Width: 170)
        ];
        return new DataSet(info, columns,
            ProbeAsync: ct => source.ProbeAsync(WeatherGroup, WeatherPath, "Weather app's saved places", ct),
            ReadAsync: async ct =>
            {
                // ReadPlistAsync parses the file from the Weather group container.
                var root = await source.ReadPlistAsync(WeatherGroup, WeatherPath, ct).ConfigureAwait(false);
                var rows = new List<IReadOnlyList<object?>>();
                // A missing or non-array Cities entry gives no rows rather than an error.
                foreach (var city in root.Get("Cities").AsArray() ?? Array.Empty<PlistValue>())
                {
                    var name = city.Get("Name").AsString();
                    // Places with a missing or empty name are skipped.
                    if (name is null || name.Length == 0)
                    {
                        continue;
                    }
                    // Latitude and longitude are taken as real numbers. A missing value comes
                    // through as whatever AsReal gives for it.
                    rows.Add(new object?[]
                    {
                        name, city.Get("Country").AsString(),
                        city.Get("Lat").AsReal(), city.Get("Lon").AsReal()
                    });
                }
                return new DataSetTable(columns, rows);
            });
    }

    /// <summary>The Stocks app's watchlist, in its own order.</summary>
    private static DataSet StocksWatchlist(DataSetSource source)
    {
        // Like Weather, the Stocks data set reads a property list instead of a database.
        var info = new DataSetInfo(
            "stocks-watchlist", "Stocks watchlist", "symbol", DataSetGroup.Plaintext,
            "The symbols followed in the Stocks app, in the order they were listed.", "com.apple.stocks");
        DataSetColumn[] columns =
        [
            new("Symbol", DataSetValueKind.Text, VisibleByDefault: true, Width: 120),
            new("Name", DataSetValueKind.Text, VisibleByDefault: true, Width: 300),
            new("Exchange", DataSetValueKind.Text, VisibleByDefault: true, Width: 160)
        ];
        return new DataSet(info, columns,
            ProbeAsync: ct => source.ProbeAsync(StocksGroup, StocksPath, "Stocks app's watchlist", ct),
            ReadAsync: async ct =>
            {
                // Parses the Stocks group preferences.
                var root = await source.ReadPlistAsync(StocksGroup, StocksPath, ct).ConfigureAwait(false);
                var rows = new List<IReadOnlyList<object?>>();
                // A missing stocks array gives an empty watchlist. Entries keep the array's order
                // and are never sorted.
                foreach (var stock in root.Get("stocks").AsArray() ?? Array.Empty<PlistValue>())
                {
                    var symbol = stock.Get("symbol").AsString();
                    // Entries with no symbol are dropped.
                    if (symbol is null || symbol.Length == 0)
                    {
                        continue;
                    }
                    // The company name and exchange may be null when those keys are missing.
                    rows.Add(new object?[] { symbol, stock.Get("companyName").AsString(), stock.Get("exchange").AsString() });
                }
                return new DataSetTable(columns, rows);
            });
    }

    /// <summary>
    /// The SQL for the first of two column expressions that holds a value: NULL where both
    /// are NULL, the other one where one is, and a COALESCE of the two otherwise.
    /// </summary>
    internal static string CoalesceSql(string own, string joined) => (own, joined) switch
    {
        ("NULL", "NULL") => "NULL",
        ("NULL", _) => joined,
        (_, "NULL") => own,
        _ => $"COALESCE({own}, {joined})"
    };
}
