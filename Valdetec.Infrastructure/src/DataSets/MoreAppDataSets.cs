/*
 * Builds the datasets that read other apps' own stores out of a backup. Most are assembled through
 * OtherAppDataSets.FromTable, given the domain and path of one store, or through FromTables, given
 * a finder that returns the matching backup entries. Each also gets a main table name, its display
 * columns and a reader that turns an open SQLite connection, the main table's column set and a
 * cancellation token into rows whose values sit in column order. Some also add KML export
 * documents, or a function that groups and sorts the collected rows. The searches dataset is built
 * directly and reads settings plists instead. Shared helpers at the end turn stored numbers and
 * text into dates, join address parts, and write column expressions that become NULL when a column
 * is absent.
 */
using System.Globalization;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Messaging;
using KeyedArchive = Valdetec.Infrastructure.Categories.MessagePayloads.KeyedArchive;

namespace Valdetec.Infrastructure.DataSets;

/// <summary>
/// Datasets read from other apps' own stores: YouTube and YouTube Music downloads, SoundCloud likes and plays,
/// Yelp businesses, Tile places, Zocdoc appointments, United flights, Renpho weigh-ins, Coursera and Memrise
/// courses, KakaoTalk's own calendar, Adobe Scan scans, Xiaohongshu notes, Bing searches, TikTok people,
/// Instagram and Threads time in the app, X posts seen, Priceline trips, searches kept by apps and Gmail contacts.
/// </summary>
internal static class MoreAppDataSets
{
    /// <summary>
    /// Lists every dataset here in a fixed order. The two download datasets share one builder, and
    /// so do the two time-in-app datasets; each pair differs only in identifier, wording and
    /// bundle, and the download pair also differs in the watch address prefix.
    /// </summary>
    internal static IReadOnlyList<IDataSet> Create(DataSetSource source) => new IDataSet[]
    {
        YouTubeDownloads(source, "youtube-downloads", "YouTube: downloads",
            "The videos downloaded in the YouTube app to watch offline, with how far each was watched.",
            "com.google.ios.youtube", "https://www.youtube.com/watch?v="),
        YouTubeDownloads(source, "youtube-music-downloads", "YouTube Music: downloads",
            "The songs and videos downloaded in the YouTube Music app to play offline.",
            "com.google.ios.youtubemusic", "https://music.youtube.com/watch?v="),
        SoundCloud(source),
        Yelp(source),
        Tile(source),
        ZocDoc(source),
        United(source),
        Renpho(source),
        Coursera(source),
        Memrise(source),
        KakaoTalkCalendar(source),
        AdobeScan(source),
        Xiaohongshu(source),
        BingSearches(source),
        TikTokPeople(source),
        TimeInApp(source, "instagram-time", "Instagram: time in the app", "com.burbn.instagram"),
        TimeInApp(source, "threads-time", "Threads: time in the app", "com.burbn.barcelona"),
        XPostsSeen(source),
        PricelineTrips(source),
        AppSearches(source),
        GmailContacts(source),
    };

    /// <summary>
    /// Reads the offline-video table of one downloads store for the given bundle. Rows keep the
    /// query's order, and each video identifier is escaped and appended to watchAddress to give an
    /// address for the video.
    /// </summary>
    private static DataSet YouTubeDownloads(DataSetSource source, string id, string title, string description,
        string bundleId, string watchAddress) => OtherAppDataSets.FromTable(source,
        new DataSetInfo(id, title, "download", DataSetGroup.MusicAndVideo, description, bundleId),
        [("AppDomain-" + bundleId, "Library/Application Support/DataLibDataModel.sqlite")],
        "ZYTOFFLINEVIDEOENTITY", ["ZTITLE"], new[]
        {
            new DataSetColumn("Title", DataSetValueKind.Text, true, 320),
            new DataSetColumn("Channel", DataSetValueKind.Text, true, 200),
            new DataSetColumn("Length", DataSetValueKind.Duration, false, 90),
            new DataSetColumn("Downloaded", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Last played", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Played to", DataSetValueKind.Duration, true, 90),
            new DataSetColumn("Size", DataSetValueKind.Bytes, false, 90),
            new DataSetColumn("Address", DataSetValueKind.Text, true, 300),
        },
        async (connection, has, ct) =>
        {
            // Optional columns are named through Pick and First. First, defined below, turns the
            // uploader and artist columns into a COALESCE of those present, or into NULL when
            // neither is present. The sort is given ZDATEADDED and then Z_PK as choices.
            var sql = $"SELECT ZTITLE, {First(has, "ZUPLOADERDISPLAYNAME", "ZARTISTDISPLAYNAME")}, {DataSetSql.Pick(has, "ZDURATION")}, " +
                      $"{DataSetSql.Pick(has, "ZDATEADDED", "ZDATEDOWNLOADCOMPLETE")}, {DataSetSql.Pick(has, "ZDATELASTPLAYBACK")}, " +
                      $"{DataSetSql.Pick(has, "ZLASTPLAYBACKPOSITIONSECONDS")}, {DataSetSql.Pick(has, "ZBYTESTOTAL")}, {DataSetSql.Pick(has, "ZID")} " +
                      $"FROM ZYTOFFLINEVIDEOENTITY WHERE ZTITLE IS NOT NULL ORDER BY {DataSetSql.Pick(has, "ZDATEADDED", "Z_PK")} DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // row[7] is the ZID choice, the last column in the SELECT. It is kept aside
                // because an address is built only from a non-null identifier.
                var videoId = DataSetSql.Text(row[7]);
                // Values follow the column order above. Length and played position keep only
                // positive finite numbers, so a stored zero shows as empty. Size is kept only when
                // above zero.
                rows.Add(new object?[]
                {
                    DataSetSql.Text(row[0]),
                    DataSetSql.Text(row[1]),
                    Positive(row[2]),
                    DataSetSql.Recorded(DataSetSql.AppleDate(row[3])),
                    DataSetSql.Recorded(DataSetSql.AppleDate(row[4])),
                    Positive(row[5]),
                    DataSetSql.Whole(row[6]) is { } size && size > 0 ? size : null,
                    videoId != null ? watchAddress + Uri.EscapeDataString(videoId) : null,
                });
            }

            return rows;
        }, null);

    /// <summary>
    /// Merges two lists from one store, likes and recent plays. Each entry is joined to the
    /// playable table for track details and labelled Liked or Played, and the merged rows are then
    /// sorted by date, newest first.
    /// </summary>
    private static DataSet SoundCloud(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("soundcloud", "SoundCloud: likes and plays", "track", DataSetGroup.MusicAndVideo,
            "The tracks liked and the ones played recently in the SoundCloud app.", "com.soundcloud.TouchApp"),
        [("AppDomainGroup-group.com.soundcloud.ios", "store.sqlite")],
        "ZCDPLAYABLE", ["ZTITLE"], new[]
        {
            new DataSetColumn("Track", DataSetValueKind.Text, true, 300),
            new DataSetColumn("Artist", DataSetValueKind.Text, true, 200),
            new DataSetColumn("List", DataSetValueKind.Text, true, 90),
            new DataSetColumn("When", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Genre", DataSetValueKind.Text, true, 140),
            new DataSetColumn("Length", DataSetValueKind.Duration, false, 90),
        },
        async (connection, has, ct) =>
        {
            // The user table's columns are read only when playables link to users and that table
            // exists. Otherwise the empty set makes every later check on it fail, so no user join,
            // artist lookup or likes filter is written.
            var userColumns = has.Contains("ZUSER") && await DataSetSql.TableExistsAsync(connection, "ZCDUSER").ConfigureAwait(false)
                ? await DataSetSql.ColumnsAsync(connection, "ZCDUSER", ct).ConfigureAwait(false)
                : new HashSet<string>();
            // Artist choice: the preferred artist name with the user name as fallback when both
            // columns exist; the user name alone when only it exists; otherwise the preferred
            // name, or NULL through Col.
            var artist = has.Contains("ZPREFERREDARTISTNAME") && userColumns.Contains("ZNAME") ? "COALESCE(p.ZPREFERREDARTISTNAME, u.ZNAME)"
                : userColumns.Contains("ZNAME") ? "u.ZNAME"
                : Col(has, "p", "ZPREFERREDARTISTNAME");
            // The join is written only when u.ZNAME can be selected, so the alias u is never
            // referenced without it.
            var joinUser = userColumns.Contains("ZNAME") ? "LEFT JOIN ZCDUSER u ON u.Z_PK = p.ZUSER" : string.Empty;
            // Each stored duration becomes NULLIF(..., 0), so a zero falls through to the next
            // column. The trailing 0 in COALESCE gives zero when all are empty, and Positive later
            // turns that zero into null. Example: ZDURATIONINMS 0 and ZFULLDURATIONINMS 215000
            // give 215000 ms, shown as 215 seconds.
            var durations = new[] { "ZDURATIONINMS", "ZFULLDURATIONINMS" }.Where(has.Contains)
                .Select(column => "NULLIF(p." + column + ", 0)").ToArray();
            var length = durations.Length == 0 ? "NULL" : "COALESCE(" + string.Join(", ", durations) + ", 0)";
            // These are the first four columns of both track queries, in order: title, artist,
            // genre, length. Each list's date column is appended as the fifth.
            var track = $"p.ZTITLE, {artist}, {Col(has, "p", "ZGENRE")}, {length}";
            var rows = new List<IReadOnlyList<object?>>();

            // Reads one list table, joins each entry to its playable through ZTRACK, and appends
            // the results to the shared rows list. A missing table, or one without ZTRACK, adds
            // nothing instead of failing.
            async Task AddTrackRowsAsync(string table, string when, string list)
            {
                if (!await DataSetSql.TableExistsAsync(connection, table).ConfigureAwait(false)) return;
                var columns = await DataSetSql.ColumnsAsync(connection, table, ct).ConfigureAwait(false);
                if (!columns.Contains("ZTRACK")) return;

                // Only your own likes, when the app marks which of its users you are.
                var mine = string.Empty;
                // The filter applies only to likes. It also needs the likes table to have ZUSER,
                // users to have ZYOU, and at least one user to be flagged. With no flagged user,
                // the IN subquery would be empty and drop every like, so all likes are kept
                // instead.
                if (list == "Liked" && columns.Contains("ZUSER") && userColumns.Contains("ZYOU")
                    && (await DataSetSql.RowsAsync(connection, "SELECT 1 FROM ZCDUSER WHERE COALESCE(ZYOU, 0) <> 0 LIMIT 1", ct)
                        .ConfigureAwait(false)).Count > 0)
                    mine = "WHERE t.ZUSER IN (SELECT Z_PK FROM ZCDUSER WHERE COALESCE(ZYOU, 0) <> 0)";

                // The date column goes through Col, so a list table without it gives NULL dates
                // instead of a failed query.
                var sql = $"SELECT {track}, {Col(columns, "t", when)} FROM {table} t " +
                          $"JOIN ZCDPLAYABLE p ON p.Z_PK = t.ZTRACK {joinUser} {mine}";
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    // row[4] is the list's date and row[2] the genre, reordered here to match the
                    // columns. Length is stored in milliseconds and divided by 1000; a zero or
                    // missing length stays null.
                    rows.Add(new object?[]
                    {
                        DataSetSql.Text(row[0]),
                        DataSetSql.Text(row[1]),
                        list,
                        DataSetSql.Recorded(DataSetSql.AppleDate(row[4])),
                        DataSetSql.Text(row[2]),
                        Positive(row[3]) is { } milliseconds ? milliseconds / 1000 : null,
                    });
                }
            }

            // Likes are read before plays, but the sort on the return line sets the final order.
            // Rows with no date go last, because null counts lowest for DateTimeOffset? and the
            // sort is descending.
            await AddTrackRowsAsync("ZCDUSERLIKEDTRACK", "ZCREATEDAT", "Liked").ConfigureAwait(false);
            await AddTrackRowsAsync("ZCDRECENTTRACK", "ZPLAYEDAT", "Played").ConfigureAwait(false);
            return rows.OrderByDescending(row => row[3] as DateTimeOffset?).ToList();
        }, null);

    /// <summary>
    /// Reads businesses from whichever of two store files exist, offers a KML export of their
    /// positions, and merges copies of the same business found in both stores.
    /// </summary>
    private static DataSet Yelp(DataSetSource source)
    {
        // Both files sit in the same group domain. Each is looked up in turn, so a missing store
        // still leaves the other one readable.
        var stores = new[]
        {
            ("AppDomainGroup-group.com.yelp.yelpiphone", "business2.sqlite"),
            ("AppDomainGroup-group.com.yelp.yelpiphone", "business.sqlite"),
        };
        return OtherAppDataSets.FromTables(source,
            new DataSetInfo("yelp", "Yelp: businesses", "business", DataSetGroup.TravelAndPlaces,
                "The businesses the Yelp app kept on this iPhone from searches and pages opened, the saved ones first.",
                "com.yelp.yelpiphone"),
            async ct =>
            {
                var found = new List<BackupEntry>();
                foreach (var (domain, path) in stores)
                {
                    var entry = await source.FindAsync(domain, path, ct).ConfigureAwait(false);
                    // A null lookup result, or an entry of another kind, is skipped, so the finder
                    // may return an empty list.
                    if (entry is { Kind: NodeKind.File }) found.Add(entry);
                }

                return found;
            },
            "ZBUSINESS", ["ZNAME"], new[]
            {
                new DataSetColumn("Business", DataSetValueKind.Text, true, 240),
                new DataSetColumn("Address", DataSetValueKind.Text, true, 320),
                new DataSetColumn("Saved", DataSetValueKind.Boolean, true, 80),
                new DataSetColumn("Last seen", DataSetValueKind.Date, true, 170),
                new DataSetColumn("Rating", DataSetValueKind.Number, true, 80),
                new DataSetColumn("Reviews", DataSetValueKind.Number, true, 80),
                new DataSetColumn("Price", DataSetValueKind.Text, true, 70),
                new DataSetColumn("Phone", DataSetValueKind.Text, false, 140),
                new DataSetColumn("Yelp page", DataSetValueKind.Text, false, 280),
                new DataSetColumn("Latitude", DataSetValueKind.Number, false, 170),
                new DataSetColumn("Longitude", DataSetValueKind.Number, false, 170),
                new DataSetColumn("Yelp business number", DataSetValueKind.Text, false, 200),
            },
            async (connection, has, ct) =>
            {
                // Seventeen columns are selected in a fixed order that the row building reads by
                // index: 0 name, 1 localized address, 2 to 5 address parts, 6 saved flag, 7 stored
                // rating, 8 last seen, 9 exact rating, 10 review count, 11 price, 12 phone, 13
                // page, 14 and 15 coordinates, 16 identifier. The share address is preferred over
                // the plain one, and null or empty names are excluded.
                var sql = $"SELECT ZNAME, {DataSetSql.Pick(has, "ZLOCALIZEDADDRESS")}, {DataSetSql.Pick(has, "ZADDRESS1")}, {DataSetSql.Pick(has, "ZCITY")}, " +
                          $"{DataSetSql.Pick(has, "ZSTATE")}, {DataSetSql.Pick(has, "ZZIP")}, {DataSetSql.Pick(has, "ZBOOKMARKEDNUMBER")}, " +
                          $"{DataSetSql.Pick(has, "ZRATINGNUMBER")}, {DataSetSql.Pick(has, "ZDATELASTSEEN")}, {DataSetSql.Pick(has, "ZUNROUNDEDRATINGNUMBER")}, " +
                          $"{DataSetSql.Pick(has, "ZREVIEWCOUNTNUMBER")}, {DataSetSql.Pick(has, "ZLOCALIZEDPRICESTRING")}, {DataSetSql.Pick(has, "ZLOCALIZEDPHONE")}, " +
                          $"{DataSetSql.Pick(has, "ZSHAREURLSTRING", "ZURLSTRING")}, {DataSetSql.Pick(has, "ZLATITUDENUMBER")}, " +
                          $"{DataSetSql.Pick(has, "ZLONGITUDENUMBER")}, {DataSetSql.Pick(has, "ZIDENTIFIER")} " +
                          "FROM ZBUSINESS WHERE ZNAME IS NOT NULL AND ZNAME <> ''";
                var rows = new List<IReadOnlyList<object?>>();
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    // The localized address is stored one part per line, and its lines are joined
                    // with commas. Without it, the address is built as street, city, then state
                    // and zip as one piece, with empty parts dropped by Join.
                    var localized = DataSetSql.Text(row[1]);
                    var address = localized != null
                        ? Join(", ", localized.Split('\n'))
                        : Join(", ", DataSetSql.Text(row[2]), DataSetSql.Text(row[3]), Join(" ", DataSetSql.Text(row[4]), DataSetSql.Text(row[5])));
                    // The exact rating out of five, else the stored one, which counts in half stars.
                    double? rating = DataSetSql.Real(row[9]) is { } exact && exact > 0 && exact <= 5 ? Math.Round(exact, 1)
                        : DataSetSql.Real(row[7]) is { } halves && halves > 0 && halves <= 10 ? halves / 2 : null;
                    // Rating example: an exact 4.37 shows as 4.4. With no exact rating, a stored 9
                    // shows as 4.5. Values outside both ranges leave the rating empty. A missing
                    // saved flag counts as not saved.
                    rows.Add(new object?[]
                    {
                        DataSetSql.Text(row[0]),
                        address,
                        DataSetSql.Flag(row[6]) ?? false,
                        DataSetSql.Recorded(DataSetSql.AppleDate(row[8])),
                        rating,
                        DataSetSql.Whole(row[10]),
                        DataSetSql.Text(row[11]),
                        DataSetSql.Text(row[12]),
                        DataSetSql.Text(row[13]),
                        MapsDataSets.Coordinate(row[14], 90),
                        MapsDataSets.Coordinate(row[15], 180),
                        DataSetSql.Text(row[16]),
                    });
                }

                return rows;
            },
            rows => [new DataSetDocument("Yelp businesses.kml", "for Google Earth and most map apps",
                (stream, token) => Kml.WriteAsync("Yelp businesses",
                    rows.Select(row => ((string?)row[0], (string?)row[1], row[9] as double?, row[10] as double?)), stream, token))],
            // A business kept in both stores appears once, saved if either copy was.
            rows => rows.GroupBy(row => (string?)row[11] ?? (string?)row[0] + "\n" + (string?)row[1], StringComparer.Ordinal)
                .Select(same =>
                {
                    // Within one group, the copy with the latest last-seen date is used. ToArray
                    // copies it, so setting the saved flag leaves the row it came from unchanged.
                    // The merged list then puts saved businesses first, each part ordered by last
                    // seen, newest first.
                    var latest = same.OrderByDescending(row => row[3] as DateTimeOffset?).First().ToArray();
                    latest[2] = same.Any(row => row[2] is true);
                    return (IReadOnlyList<object?>)latest;
                })
                .OrderByDescending(row => row[2] is true)
                .ThenByDescending(row => row[3] as DateTimeOffset?)
                .ToList());
    }

    /// <summary>
    /// Reads recorded placemarks and names each one by the tile it belongs to, when the node table
    /// can be joined. The KML export names each point by tile, or by place name when no tile name
    /// exists.
    /// </summary>
    private static DataSet Tile(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("tile-places", "Tile: places", "place", DataSetGroup.TravelAndPlaces,
            "The places the Tile app recorded, with when and the address it looked up for each.", "com.thetileapp.tile"),
        [("AppDomainGroup-group.thetileapp.Tile.Documents", "com.thetileapp.tile-TileNetworkDB.sqlite")],
        "ZTILENTITY_PLACEMARK", ["ZLATITUDE", "ZLONGITUDE"], new[]
        {
            new DataSetColumn("Tile", DataSetValueKind.Text, false, 160),
            new DataSetColumn("When", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Place", DataSetValueKind.Text, false, 220),
            new DataSetColumn("Address", DataSetValueKind.Text, true, 320),
            new DataSetColumn("Latitude", DataSetValueKind.Number, true, 170),
            new DataSetColumn("Longitude", DataSetValueKind.Number, true, 170),
            new DataSetColumn("Accuracy (m)", DataSetValueKind.Number, false, 110),
        },
        async (connection, has, ct) =>
        {
            // The node table is consulted only when placemarks carry ZEID and the table exists.
            // named also needs ZID and ZNAME there; otherwise the first column is NULL and no join
            // is written.
            HashSet<string>? node = has.Contains("ZEID") && await DataSetSql.TableExistsAsync(connection, "ZTILENTITY_NODE").ConfigureAwait(false)
                ? await DataSetSql.ColumnsAsync(connection, "ZTILENTITY_NODE", ct).ConfigureAwait(false)
                : null;
            var named = node != null && node.Contains("ZID") && node.Contains("ZNAME");
            // The join compares identifiers without regard to case. Address parts are selected as
            // number, street, locality, area, postal code and country. Coordinates are selected
            // directly, with no Col guard. Rows sort by timestamp, else by Z_PK.
            var sql = $"SELECT {(named ? "n.ZNAME" : "NULL")}, {Col(has, "p", "ZTIMESTAMP")}, {Col(has, "p", "ZNAME")}, {Col(has, "p", "ZSUBTHOROUGHFARE")}, " +
                      $"{Col(has, "p", "ZTHOROUGHFARE")}, {Col(has, "p", "ZLOCALITY")}, {Col(has, "p", "ZADMINISTRATIVEAREA")}, {Col(has, "p", "ZPOSTALCODE")}, " +
                      $"{Col(has, "p", "ZCOUNTRY")}, p.ZLATITUDE, p.ZLONGITUDE, {Col(has, "p", "ZH_ACCURACY")} " +
                      $"FROM ZTILENTITY_PLACEMARK p {(named ? "LEFT JOIN ZTILENTITY_NODE n ON n.ZID = p.ZEID COLLATE NOCASE" : string.Empty)} " +
                      $"ORDER BY {Col(has, "p", "ZTIMESTAMP", "Z_PK")} DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // Address example: number 12, street High St, a town, an area with postal code
                // 1234, and a country give "12 High St, Town, Area 1234, Country", with any
                // missing part dropped. Accuracy keeps only positive values, rounded to whole
                // metres.
                rows.Add(new object?[]
                {
                    DataSetSql.Text(row[0]),
                    DataSetSql.Recorded(DataSetSql.AppleDate(row[1])),
                    DataSetSql.Text(row[2]),
                    Join(", ", Join(" ", DataSetSql.Text(row[3]), DataSetSql.Text(row[4])), DataSetSql.Text(row[5]),
                        Join(" ", DataSetSql.Text(row[6]), DataSetSql.Text(row[7])), DataSetSql.Text(row[8])),
                    MapsDataSets.Coordinate(row[9], 90),
                    MapsDataSets.Coordinate(row[10], 180),
                    Positive(row[11]) is { } accuracy ? Math.Round(accuracy) : null,
                });
            }

            return rows;
        },
        rows => [new DataSetDocument("Tile places.kml", "for Google Earth and most map apps",
            (stream, token) => Kml.WriteAsync("Tile places",
                rows.Select(row => ((string?)row[0] ?? (string?)row[2], (string?)row[3], row[4] as double?, row[5] as double?)), stream, token))]);

    /// <summary>
    /// Reads booked appointments and joins the doctor and location tables when the appointment
    /// links to them and they exist. It builds one display name, one address and one status per
    /// appointment.
    /// </summary>
    private static DataSet ZocDoc(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("zocdoc-appointments", "Zocdoc: appointments", "appointment", DataSetGroup.Health,
            "The doctor's appointments booked with Zocdoc: when, with whom, where, and whether each was confirmed or cancelled.",
            "com.zocdoc.zocdociphone"),
        [("AppDomain-com.zocdoc.zocdociphone", "Documents/ZocDoc.sqlite")],
        "ZZDAPPOINTMENT", ["ZSTARTTIMEUTC"], new[]
        {
            new DataSetColumn("When", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Doctor", DataSetValueKind.Text, true, 220),
            new DataSetColumn("Practice", DataSetValueKind.Text, true, 200),
            new DataSetColumn("Address", DataSetValueKind.Text, true, 300),
            new DataSetColumn("Status", DataSetValueKind.Text, true, 120),
            new DataSetColumn("Visit", DataSetValueKind.Text, true, 110),
            new DataSetColumn("Patient", DataSetValueKind.Text, true, 160),
            new DataSetColumn("Insurance", DataSetValueKind.Text, false, 220),
        },
        async (connection, has, ct) =>
        {
            // An empty column set on either side drops its join and makes every Col over it yield
            // NULL. This keeps the aliases p and l out of the query whenever their join is
            // missing.
            var doctor = has.Contains("ZPROFESSIONAL") && await DataSetSql.TableExistsAsync(connection, "ZZDPROFESSIONAL").ConfigureAwait(false)
                ? await DataSetSql.ColumnsAsync(connection, "ZZDPROFESSIONAL", ct).ConfigureAwait(false)
                : new HashSet<string>();
            var place = has.Contains("ZLOCATION") && await DataSetSql.TableExistsAsync(connection, "ZZDLOCATION").ConfigureAwait(false)
                ? await DataSetSql.ColumnsAsync(connection, "ZZDLOCATION", ct).ConfigureAwait(false)
                : new HashSet<string>();
            var sql = $"SELECT a.ZSTARTTIMEUTC, {Col(doctor, "p", "ZNAME")}, {Col(doctor, "p", "ZFIRSTNAME")}, {Col(doctor, "p", "ZLASTNAME")}, {Col(doctor, "p", "ZTITLE")}, " +
                      $"{Col(has, "a", "ZPRACTICENAME")}, {Col(place, "l", "ZNAME")}, {Col(place, "l", "ZADDRESS1")}, {Col(place, "l", "ZADDRESS2")}, " +
                      $"{Col(place, "l", "ZCITY")}, {Col(place, "l", "ZSTATE")}, {Col(place, "l", "ZZIP")}, " +
                      $"{Col(has, "a", "ZISCANCELLED")}, {Col(has, "a", "ZISCONFIRMED")}, {Col(has, "a", "ZVIRTUALVISITTYPE")}, " +
                      $"{Col(has, "a", "ZSUBPATIENTFULLNAME")}, {Col(has, "a", "ZPATIENTFULLNAME")}, " +
                      $"{Col(has, "a", "ZINSURANCECARRIERNAME")}, {Col(has, "a", "ZINSURANCEPLANNAME")} " +
                      $"FROM ZZDAPPOINTMENT a " +
                      $"{(doctor.Count > 0 ? "LEFT JOIN ZZDPROFESSIONAL p ON p.Z_PK = a.ZPROFESSIONAL" : string.Empty)} " +
                      $"{(place.Count > 0 ? "LEFT JOIN ZZDLOCATION l ON l.Z_PK = a.ZLOCATION" : string.Empty)} " +
                      "ORDER BY a.ZSTARTTIMEUTC DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // The name comes from the full-name column, else from first and last name joined.
                // The degree is appended after a comma unless the name already ends with it,
                // ignoring case. A name ending in md stays as it is; otherwise MD is added as ",
                // MD".
                var name = DataSetSql.Text(row[1]) ?? Join(" ", DataSetSql.Text(row[2]), DataSetSql.Text(row[3]));
                var degree = DataSetSql.Text(row[4]);
                var who = name != null && degree != null && !name.EndsWith(degree, StringComparison.OrdinalIgnoreCase)
                    ? name + ", " + degree : name;
                // The start time goes through AppleDate only. A cancelled flag wins over a
                // confirmed one, and anything else, including missing flags, reads Not confirmed.
                // Practice falls back to the location name, patient falls back from sub-patient to
                // patient, and insurance joins carrier and plan.
                rows.Add(new object?[]
                {
                    DataSetSql.AppleDate(row[0]),
                    who,
                    DataSetSql.Text(row[5]) ?? DataSetSql.Text(row[6]),
                    Join(", ", DataSetSql.Text(row[7]), DataSetSql.Text(row[8]), DataSetSql.Text(row[9]),
                        Join(" ", DataSetSql.Text(row[10]), DataSetSql.Text(row[11]))),
                    DataSetSql.Flag(row[12]) == true ? "Cancelled" : DataSetSql.Flag(row[13]) == true ? "Confirmed" : "Not confirmed",
                    DataSetSql.Text(row[14]),
                    DataSetSql.Text(row[15]) ?? DataSetSql.Text(row[16]),
                    Join(", ", DataSetSql.Text(row[17]), DataSetSql.Text(row[18])),
                });
            }

            return rows;
        }, null);

    /// <summary>
    /// Reads flight segments from the trips the app kept. The carrier code and the trip nickname
    /// come from the parent reservation when it can be joined.
    /// </summary>
    private static DataSet United(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("united-flights", "United: flights", "flight", DataSetGroup.TravelAndPlaces,
            "The flights in the trips the United app kept on this iPhone: flight, route, times as the app showed them, seats and confirmation number.",
            "com.united.UnitedCustomerFacingIPhone"),
        [("AppDomainGroup-group.com.united.UnitedCustomerFacingIPhone", "UnitediPhoneCoreData.sqlite")],
        "ZUACDWALLETRESERVATIONSEGMENT", ["ZFLIGHTNUMBER"], new[]
        {
            new DataSetColumn("Date", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Flight", DataSetValueKind.Text, true, 90),
            new DataSetColumn("From", DataSetValueKind.Text, true, 70),
            new DataSetColumn("To", DataSetValueKind.Text, true, 70),
            new DataSetColumn("Departs", DataSetValueKind.Text, true, 180),
            new DataSetColumn("Arrives", DataSetValueKind.Text, true, 180),
            new DataSetColumn("Seats", DataSetValueKind.Text, true, 100),
            new DataSetColumn("Confirmation", DataSetValueKind.Text, true, 120),
            new DataSetColumn("Trip", DataSetValueKind.Text, false, 160),
        },
        async (connection, has, ct) =>
        {
            // The reservation table is used only when segments link to it and it exists. Otherwise
            // its columns read NULL and no join is written.
            var reservation = has.Contains("ZWALLETRESERVATION") && await DataSetSql.TableExistsAsync(connection, "ZUACDWALLETRESERVATION").ConfigureAwait(false)
                ? await DataSetSql.ColumnsAsync(connection, "ZUACDWALLETRESERVATION", ct).ConfigureAwait(false)
                : new HashSet<string>();
            // Departure prefers the display time and falls back to the scheduled time string. Both
            // times stay text, as the app stored them. Rows sort by the sort date, else by Z_PK.
            var sql = $"SELECT {Col(has, "s", "ZSORTDATE")}, s.ZFLIGHTNUMBER, {Col(reservation, "r", "ZCARRIERCODE")}, {Col(has, "s", "ZORIGIN")}, {Col(has, "s", "ZDESTINATION")}, " +
                      $"{Col(has, "s", "ZDISPLAYDEPARTUREDATETIME", "ZSCHEDULEDDEPARTUREDATETIMESTR")}, {Col(has, "s", "ZDISPLAYARRIVALDATETIME")}, " +
                      $"{Col(has, "s", "ZPASSENGERSEATS")}, {Col(has, "s", "ZRECORDLOCATOR")}, {Col(has, "s", "ZTRIPNICKNAME")}, {Col(reservation, "r", "ZTRIPNICKNAME")} " +
                      $"FROM ZUACDWALLETRESERVATIONSEGMENT s " +
                      $"{(reservation.Count > 0 ? "LEFT JOIN ZUACDWALLETRESERVATION r ON r.Z_PK = s.ZWALLETRESERVATION" : string.Empty)} " +
                      $"ORDER BY {Col(has, "s", "ZSORTDATE", "Z_PK")} DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                var flight = DataSetSql.Text(row[1]);
                var carrier = DataSetSql.Text(row[2]);
                // A flight number made only of ASCII digits gets the carrier code in front, so 123
                // with UA becomes UA 123. A flight number that already has letters, or one with no
                // carrier, is left as it is.
                rows.Add(new object?[]
                {
                    DataSetSql.Recorded(DataSetSql.AppleDate(row[0])),
                    flight != null && carrier != null && flight.All(char.IsAsciiDigit) ? carrier + " " + flight : flight,
                    DataSetSql.Text(row[3]),
                    DataSetSql.Text(row[4]),
                    DataSetSql.Text(row[5]),
                    DataSetSql.Text(row[6]),
                    DataSetSql.Text(row[7]),
                    DataSetSql.Text(row[8]),
                    DataSetSql.Text(row[9]) ?? DataSetSql.Text(row[10]),
                });
            }

            return rows;
        }, null);

    /// <summary>
    /// Reads scale readings, skips those without a positive weight, and sorts the rest by the date
    /// worked out for each reading.
    /// </summary>
    private static DataSet Renpho(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("renpho-weigh-ins", "Renpho: weigh-ins", "weigh-in", DataSetGroup.Health,
            "The readings taken with a Renpho smart scale: weight and body measurements, in the unit the app stored beside each.",
            "com.qnniu.renpho"),
        [("AppDomain-com.qnniu.renpho", "Documents/yolandaDB2.0.sqlite")],
        "Data", ["weight"], new[]
        {
            new DataSetColumn("When", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Weight", DataSetValueKind.Number, true, 90),
            new DataSetColumn("Unit", DataSetValueKind.Text, true, 70),
            new DataSetColumn("BMI", DataSetValueKind.Number, true, 70),
            new DataSetColumn("Body fat (%)", DataSetValueKind.Number, true, 100),
            new DataSetColumn("Body water (%)", DataSetValueKind.Number, true, 110),
            new DataSetColumn("Skeletal muscle (%)", DataSetValueKind.Number, true, 140),
            new DataSetColumn("Muscle mass", DataSetValueKind.Number, false, 100),
            new DataSetColumn("Fat-free weight", DataSetValueKind.Number, false, 120),
            new DataSetColumn("Bone mass", DataSetValueKind.Number, false, 90),
            new DataSetColumn("Visceral fat", DataSetValueKind.Number, false, 90),
            new DataSetColumn("Subcutaneous fat (%)", DataSetValueKind.Number, false, 150),
            new DataSetColumn("Protein (%)", DataSetValueKind.Number, false, 90),
            new DataSetColumn("Basal metabolism (kcal)", DataSetValueKind.Number, false, 170),
            new DataSetColumn("Body age", DataSetValueKind.Number, false, 80),
            new DataSetColumn("Heart rate", DataSetValueKind.Number, false, 90),
            new DataSetColumn("Scale", DataSetValueKind.Text, false, 140),
            new DataSetColumn("Note", DataSetValueKind.Text, false, 200),
        },
        async (connection, has, ct) =>
        {
            // The select order differs from the column order. sinew and fat_free_weight come last,
            // as row 17 and row 18, and are placed after row 7 when the row is built.
            var sql = $"SELECT {DataSetSql.Pick(has, "time_stamp")}, {DataSetSql.Pick(has, "local_created_at")}, weight, {DataSetSql.Pick(has, "weight_unit")}, " +
                      $"{DataSetSql.Pick(has, "bmi")}, {DataSetSql.Pick(has, "bodyfat")}, {DataSetSql.Pick(has, "water")}, {DataSetSql.Pick(has, "muscle")}, " +
                      $"{DataSetSql.Pick(has, "bone")}, {DataSetSql.Pick(has, "visfat")}, {DataSetSql.Pick(has, "subfat")}, {DataSetSql.Pick(has, "protein")}, " +
                      $"{DataSetSql.Pick(has, "bmr")}, {DataSetSql.Pick(has, "bodyage")}, {DataSetSql.Pick(has, "heart_rate")}, " +
                      $"{DataSetSql.Pick(has, "scale_name")}, {DataSetSql.Pick(has, "remark")}, {DataSetSql.Pick(has, "sinew")}, " +
                      $"{DataSetSql.Pick(has, "fat_free_weight")} " +
                      $"FROM Data ORDER BY {DataSetSql.Pick(has, "time_stamp", "id")} DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // A missing, zero or negative weight drops the whole reading.
                if (Positive(row[2]) is not { } weight) continue;
                // The date comes from time_stamp in whatever epoch unit AnyClock recognises, else
                // from local_created_at, which may be text. Each measure keeps only positive
                // values, so an unmeasured zero shows as empty.
                rows.Add(new object?[]
                {
                    DataSetSql.Recorded(AnyClock(row[0])) ?? FlexibleDate(row[1]),
                    weight,
                    DataSetSql.Text(row[3]),
                    Positive(row[4]),
                    Positive(row[5]),
                    Positive(row[6]),
                    Positive(row[7]),
                    Positive(row[17]),
                    Positive(row[18]),
                    Positive(row[8]),
                    Positive(row[9]),
                    Positive(row[10]),
                    Positive(row[11]),
                    Positive(row[12]),
                    Positive(row[13]),
                    Positive(row[14]),
                    DataSetSql.Text(row[15]),
                    DataSetSql.Text(row[16]),
                });
            }

            // The rows are sorted again in memory because the shown date may come from the
            // fallback column, while the query orders by time_stamp or id. Readings with no date
            // go last.
            return rows.OrderByDescending(row => row[0] as DateTimeOffset?).ToList();
        }, null);

    /// <summary>
    /// Combines two tables: courses in the learning tab and finished accomplishments. Each tab
    /// course picks up the completion date, grade and certificate of the finished entry with the
    /// same course id. Finished entries with no matching tab course are appended at the end.
    /// </summary>
    private static DataSet Coursera(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("coursera-courses", "Coursera: courses", "course", DataSetGroup.Learning,
            "The courses taken in the Coursera app, with who offers each, and the date, grade and certificate link of those finished.",
            "org.coursera.coursera"),
        [("AppDomain-org.coursera.coursera", "Library/Application Support/Coursera.sqlite")],
        string.Empty, [], new[]
        {
            new DataSetColumn("Course", DataSetValueKind.Text, true, 320),
            new DataSetColumn("Offered by", DataSetValueKind.Text, true, 200),
            new DataSetColumn("Specialization", DataSetValueKind.Text, false, 220),
            new DataSetColumn("Enrolled", DataSetValueKind.Boolean, true, 90),
            new DataSetColumn("Completed", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Grade (%)", DataSetValueKind.Number, true, 90),
            new DataSetColumn("Certificate", DataSetValueKind.Text, true, 300),
            new DataSetColumn("Course page", DataSetValueKind.Text, false, 300),
        },
        async (connection, _, ct) =>
        {
            var learning = await DataSetSql.TableExistsAsync(connection, "ZLEARNTABCOURSE").ConfigureAwait(false);
            var accomplished = await DataSetSql.TableExistsAsync(connection, "ZUSERACCOMPLISHMENT").ConfigureAwait(false);
            // With neither table there is nothing to read, so null is returned instead of an empty
            // list.
            if (!learning && !accomplished) return null;

            // The courses finished, each matched below to its place in the learning tab.
            var done = new List<(string? Course, string? Title, DateTimeOffset? Completed, double? Grade, string? Certificate)>();
            if (accomplished)
            {
                var columns = await DataSetSql.ColumnsAsync(connection, "ZUSERACCOMPLISHMENT", ct).ConfigureAwait(false);
                var sql = $"SELECT {DataSetSql.Pick(columns, "ZCOURSEID")}, {DataSetSql.Pick(columns, "ZTITLE")}, {DataSetSql.Pick(columns, "ZCOMPLETIONDATE")}, " +
                          $"{DataSetSql.Pick(columns, "ZGRADE")}, {DataSetSql.Pick(columns, "ZVERIFYCODE")}, {DataSetSql.Pick(columns, "ZTYPERAW")} " +
                          $"FROM ZUSERACCOMPLISHMENT ORDER BY {DataSetSql.Pick(columns, "ZCOMPLETIONDATE", "Z_PK")} DESC";
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    var code = DataSetSql.Text(row[4]);
                    // A type containing special, in any case, marks a specialization. Its verify
                    // link gets an extra specialization path part.
                    var specialization = DataSetSql.Text(row[5])?.Contains("special", StringComparison.OrdinalIgnoreCase) ?? false;
                    // Grades at or below 1 are read as fractions and scaled to percent; larger
                    // grades are taken as percent already. Example: 0.873 gives 87.3 and 92 stays
                    // 92. Negative grades are dropped.
                    double? grade = DataSetSql.Real(row[3]) is { } stored && stored >= 0
                        ? Math.Round(stored <= 1 ? stored * 100 : stored, 1) : null;
                    // The certificate link is built only from a non-null verify code, escaped for
                    // use in an address.
                    done.Add((DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.Recorded(DataSetSql.AppleDate(row[2])), grade,
                        code == null ? null : "https://www.coursera.org/verify/" + (specialization ? "specialization/" : string.Empty) + Uri.EscapeDataString(code)));
                }
            }

            var rows = new List<IReadOnlyList<object?>>();
            // Holds the indexes into done that some tab course used, so the final loop adds only
            // the remaining finished courses.
            var matched = new HashSet<int>();
            if (learning)
            {
                var columns = await DataSetSql.ColumnsAsync(connection, "ZLEARNTABCOURSE", ct).ConfigureAwait(false);
                // The course name prefers a custom name over the plain one. Rows follow display
                // order, else Z_PK.
                var sql = $"SELECT {DataSetSql.Pick(columns, "ZCOURSEID")}, {First(columns, "ZCUSTOMCOURSENAME", "ZNAME")}, {DataSetSql.Pick(columns, "ZPRIMARYPARTNERNAME")}, " +
                          $"{DataSetSql.Pick(columns, "ZSPECIALIZATIONNAME")}, {DataSetSql.Pick(columns, "ZISENROLLEDINCOURSE")}, {DataSetSql.Pick(columns, "ZSLUG")} " +
                          $"FROM ZLEARNTABCOURSE ORDER BY {DataSetSql.Pick(columns, "ZDISPLAYORDER", "Z_PK")}";
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    var course = DataSetSql.Text(row[0]);
                    // FindIndex returns the first finished entry with the same course id, so two
                    // tab rows for one course both take that entry. A null course id never
                    // matches.
                    var index = course == null ? -1 : done.FindIndex(item => item.Course == course);
                    if (index >= 0) matched.Add(index);
                    var slug = DataSetSql.Text(row[5]);
                    // A tab course with no name takes the finished entry's title. Enrolled keeps
                    // Flag's result as it is, which can be null.
                    rows.Add(new object?[]
                    {
                        DataSetSql.Text(row[1]) ?? (index >= 0 ? done[index].Title : null),
                        DataSetSql.Text(row[2]),
                        DataSetSql.Text(row[3]),
                        DataSetSql.Flag(row[4]),
                        index >= 0 ? done[index].Completed : null,
                        index >= 0 ? done[index].Grade : null,
                        index >= 0 ? done[index].Certificate : null,
                        slug == null ? null : "https://www.coursera.org/learn/" + Uri.EscapeDataString(slug),
                    });
                }
            }

            // Unmatched finished courses keep only title, date, grade and certificate; provider,
            // specialization, enrolled and page stay empty.
            for (var index = 0; index < done.Count; index++)
            {
                if (!matched.Contains(index))
                    rows.Add(new object?[] { done[index].Title, null, null, null, done[index].Completed, done[index].Grade, done[index].Certificate, null });
            }

            return rows;
        }, null);

    /// <summary>
    /// Reads named courses straight from the query: signed-up courses first, then by name.
    /// </summary>
    private static DataSet Memrise(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("memrise-courses", "Memrise: courses", "course", DataSetGroup.Learning,
            "The language courses in the Memrise app, the ones signed up for first.", "com.memrise.ios.memrisecompanion"),
        [("AppDomain-com.memrise.ios.memrisecompanion", "Library/Application Support/Memrise.sqlite")],
        "ZMRCOURSE", ["ZNAME"], new[]
        {
            new DataSetColumn("Course", DataSetValueKind.Text, true, 300),
            new DataSetColumn("Language", DataSetValueKind.Text, true, 100),
            new DataSetColumn("Signed up", DataSetValueKind.Boolean, true, 90),
            new DataSetColumn("Words and phrases", DataSetValueKind.Number, true, 140),
            new DataSetColumn("Description", DataSetValueKind.Text, false, 320),
        },
        async (connection, has, ct) =>
        {
            // The language column holds the stored target language code as text, not a language
            // name.
            var sql = $"SELECT ZNAME, {DataSetSql.Pick(has, "ZTARGETLANGUAGECODE")}, {DataSetSql.Pick(has, "ZISENROLLED")}, {DataSetSql.Pick(has, "ZNUMBEROFTHINGS")}, " +
                      $"{DataSetSql.Pick(has, "ZDESCRIPTIONSTRING")} " +
                      $"FROM ZMRCOURSE WHERE ZNAME IS NOT NULL ORDER BY {DataSetSql.Pick(has, "ZISENROLLED")} DESC, ZNAME";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                rows.Add(new object?[]
                {
                    DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.Flag(row[2]), DataSetSql.Whole(row[3]), DataSetSql.Text(row[4]),
                });
            }

            return rows;
        }, null);

    /// <summary>
    /// Reads events that have a subject, newest start first. Start and end go through AppleDate
    /// only, and the note takes the memo, else the note column.
    /// </summary>
    private static DataSet KakaoTalkCalendar(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("kakaotalk-calendar", "KakaoTalk: calendar", "event", DataSetGroup.Productivity,
            "The events in KakaoTalk's own calendar, kept apart from the iPhone's Calendar, with the kind the app stored for each.",
            "com.iwilab.KakaoTalk"),
        [("AppDomainGroup-group.com.iwilab.KakaoTalk", "Library/PrivateDocuments/Calendar/Calendar.sqlite")],
        "ZSTOREDEVENT", ["ZSUBJECT", "ZSTARTAT"], new[]
        {
            new DataSetColumn("Event", DataSetValueKind.Text, true, 280),
            new DataSetColumn("Starts", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Ends", DataSetValueKind.Date, true, 170),
            new DataSetColumn("All day", DataSetValueKind.Boolean, true, 80),
            new DataSetColumn("Kind", DataSetValueKind.Text, false, 120),
            new DataSetColumn("Note", DataSetValueKind.Text, true, 260),
            new DataSetColumn("Repeats", DataSetValueKind.Text, false, 200),
            new DataSetColumn("Time zone", DataSetValueKind.Text, false, 140),
        },
        async (connection, has, ct) =>
        {
            var sql = $"SELECT ZSUBJECT, ZSTARTAT, {DataSetSql.Pick(has, "ZENDAT")}, {DataSetSql.Pick(has, "ZISALLDAY")}, {DataSetSql.Pick(has, "ZTYPE")}, " +
                      $"{DataSetSql.Pick(has, "ZMEMO")}, {DataSetSql.Pick(has, "ZNOTE")}, {DataSetSql.Pick(has, "ZRRULE")}, {DataSetSql.Pick(has, "ZTIMEZONE")} " +
                      "FROM ZSTOREDEVENT WHERE ZSUBJECT IS NOT NULL AND ZSUBJECT <> '' ORDER BY ZSTARTAT DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                rows.Add(new object?[]
                {
                    DataSetSql.Text(row[0]),
                    DataSetSql.AppleDate(row[1]),
                    DataSetSql.AppleDate(row[2]),
                    DataSetSql.Flag(row[3]),
                    DataSetSql.Text(row[4]),
                    DataSetSql.Text(row[5]) ?? DataSetSql.Text(row[6]),
                    DataSetSql.Text(row[7]),
                    DataSetSql.Text(row[8]),
                });
            }

            return rows;
        }, null);

    /// <summary>
    /// Reads the scan list and names each scan's parent folder through a self-join, leaving folders
    /// themselves out. Rows are sorted by creation date in memory, because the query has no ORDER
    /// BY.
    /// </summary>
    private static DataSet AdobeScan(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("adobe-scan", "Adobe Scan: scans", "scan", DataSetGroup.Productivity,
            "The list of documents scanned with Adobe Scan, with their folders and dates.", "com.adobe.scan.ios"),
        [("AppDomain-com.adobe.scan.ios", "Library/Application Support/local-database.sqlite")],
        "item_table", ["item_name"], new[]
        {
            new DataSetColumn("Scan", DataSetValueKind.Text, true, 320),
            new DataSetColumn("Folder", DataSetValueKind.Text, true, 180),
            new DataSetColumn("Created", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Changed", DataSetValueKind.Date, true, 170),
            new DataSetColumn("State", DataSetValueKind.Text, false, 120),
        },
        async (connection, has, ct) =>
        {
            // The self-join needs both the parent link and the local identifier; without them the
            // folder column is NULL. A null is_folder counts as a scan.
            var folders = has.Contains("parent_folder") && has.Contains("local_item_id");
            var scansOnly = has.Contains("is_folder") ? "WHERE COALESCE(i.is_folder, 0) = 0" : string.Empty;
            var sql = $"SELECT i.item_name, {(folders ? "f.item_name" : "NULL")}, {Col(has, "i", "date_created")}, {Col(has, "i", "date_modified")}, {Col(has, "i", "scan_status")} " +
                      $"FROM item_table i {(folders ? "LEFT JOIN item_table f ON f.local_item_id = i.parent_folder" : string.Empty)} {scansOnly}";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // Both dates go through FlexibleDate, since they may be numbers in any epoch unit,
                // numbers stored as text, or calendar text.
                rows.Add(new object?[]
                {
                    DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), FlexibleDate(row[2]), FlexibleDate(row[3]), DataSetSql.Text(row[4]),
                });
            }

            return rows.OrderByDescending(row => row[2] as DateTimeOffset?).ToList();
        }, null);

    /// <summary>
    /// Reads the viewing history, newest first, with a link built from each note id.
    /// </summary>
    private static DataSet Xiaohongshu(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("xiaohongshu-history", "Xiaohongshu: notes viewed", "note", DataSetGroup.SocialMedia,
            "The notes opened in Xiaohongshu (REDnote), with who posted each and when it was viewed.", "com.xingin.discover"),
        [("AppDomain-com.xingin.discover", "Documents/XYStorageCoreRoot/Common/storage.common.defaultDataBase/Files/HistoryRecord.db")],
        "XYPHHistoryRecordModel", ["noteId"], new[]
        {
            new DataSetColumn("Note", DataSetValueKind.Text, true, 300),
            new DataSetColumn("Posted by", DataSetValueKind.Text, true, 180),
            new DataSetColumn("Viewed", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Text", DataSetValueKind.Text, true, 320),
            new DataSetColumn("Address", DataSetValueKind.Text, false, 320),
        },
        async (connection, has, ct) =>
        {
            var sql = $"SELECT {DataSetSql.Pick(has, "noteTitle")}, {DataSetSql.Pick(has, "noteUserName")}, {DataSetSql.Pick(has, "timestamp")}, " +
                      $"{DataSetSql.Pick(has, "noteDesc")}, noteId, {DataSetSql.Pick(has, "date")} " +
                      $"FROM XYPHHistoryRecordModel ORDER BY {DataSetSql.Pick(has, "timestamp", "rowid")} DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                var note = DataSetSql.Text(row[4]);
                // Viewed uses timestamp in any epoch unit, else the date column read flexibly. A
                // link exists only when the note id is not null.
                rows.Add(new object?[]
                {
                    DataSetSql.Text(row[0]),
                    DataSetSql.Text(row[1]),
                    DataSetSql.Recorded(AnyClock(row[2])) ?? FlexibleDate(row[5]),
                    DataSetSql.Text(row[3]),
                    note == null ? null : "https://www.xiaohongshu.com/explore/" + Uri.EscapeDataString(note),
                });
            }

            return rows;
        }, null);

    /// <summary>
    /// Reads every search-history table in the store and merges them, newest first. When no table
    /// has a query column, it returns null.
    /// </summary>
    private static DataSet BingSearches(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("bing-searches", "Bing: searches", "search", DataSetGroup.Searches,
            "What was searched for in the Microsoft Bing app, with when and how often.", "com.microsoft.bing"),
        [("AppDomain-com.microsoft.bing", "Documents/SA.db")],
        string.Empty, [], new[]
        {
            new DataSetColumn("Searched for", DataSetValueKind.Text, true, 340),
            new DataSetColumn("When", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Times", DataSetValueKind.Number, false, 80),
            new DataSetColumn("Engine", DataSetValueKind.Text, false, 120),
            new DataSetColumn("Results page", DataSetValueKind.Text, false, 360),
        },
        async (connection, _, ct) =>
        {
            // One history table per engine or account, each named search_history_ and something.
            var tables = await DataSetSql.RowsAsync(connection,
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'search!_history!_%' ESCAPE '!' ORDER BY name", ct).ConfigureAwait(false);
            // The ESCAPE clause makes each underscore in the LIKE pattern literal; a bare
            // underscore would match any one character.
            var rows = new List<IReadOnlyList<object?>>();
            // understood records whether any table had the query column. This separates a null
            // result from an empty list of searches.
            var understood = false;
            foreach (var table in tables.Select(row => DataSetSql.Text(row[0])).OfType<string>())
            {
                var columns = await DataSetSql.ColumnsAsync(connection, table, ct).ConfigureAwait(false);
                if (!columns.Contains("query")) continue;
                understood = true;
                // Table names come from the store itself, so they are quoted before being placed
                // in the query.
                var sql = $"SELECT query, {DataSetSql.Pick(columns, "timestamp")}, {DataSetSql.Pick(columns, "freq")}, {DataSetSql.Pick(columns, "engine")}, {DataSetSql.Pick(columns, "url")} " +
                          $"FROM {DataSetSql.Quote(table)}";
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    // Rows without query text are skipped. The rest keep their time, count, engine
                    // and results address as stored.
                    if (DataSetSql.Text(row[0]) is not { } query) continue;
                    rows.Add(new object?[]
                    {
                        query, DataSetSql.Recorded(AnyClock(row[1])), DataSetSql.Whole(row[2]), DataSetSql.Text(row[3]), DataSetSql.Text(row[4]),
                    });
                }
            }

            return understood ? rows.OrderByDescending(row => row[1] as DateTimeOffset?).ToList() : null;
        }, null);

    /// <summary>
    /// Reads each relation store in the app's folder and joins users to their follow and block
    /// status. People are then sorted by how they are followed (mutual, following, asked, other)
    /// and then by name, ignoring case.
    /// </summary>
    private static DataSet TikTokPeople(DataSetSource source) => OtherAppDataSets.FromTables(source,
        new DataSetInfo("tiktok-people", "TikTok: following and followers", "person", DataSetGroup.SocialMedia,
            "The people the TikTok app kept on this iPhone, with whether you follow them, they follow you, or either has blocked the other. " +
            "TikTok messages are on the Messengers page.",
            "com.zhiliaoapp.musically"),
        async ct =>
        {
            var found = new List<BackupEntry>();
            // Files are kept only from the app's own domain, under that folder and ending in
            // .sqlite.
            found.AddRange((await source.FindByPathAsync("Documents/RelationDatabase/", ct).ConfigureAwait(false))
                .Where(file => file.Domain == "AppDomain-com.zhiliaoapp.musically"
                    && file.RelativePath.StartsWith("Documents/RelationDatabase/", StringComparison.Ordinal)
                    && file.Name.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase)));
            return found;
        },
        "user_info", ["userID", "nickname"], new[]
        {
            new DataSetColumn("Name", DataSetValueKind.Text, true, 240),
            new DataSetColumn("Following", DataSetValueKind.Text, true, 160),
            new DataSetColumn("Follows you", DataSetValueKind.Boolean, true, 100),
            new DataSetColumn("Blocked", DataSetValueKind.Boolean, true, 90),
            new DataSetColumn("Private account", DataSetValueKind.Boolean, false, 120),
            new DataSetColumn("TikTok user number", DataSetValueKind.Text, false, 180),
        },
        async (connection, has, ct) =>
        {
            // The status table is optional; without it, the status columns read NULL and no join
            // is written.
            var status = await DataSetSql.TableExistsAsync(connection, "user_status").ConfigureAwait(false)
                ? await DataSetSql.ColumnsAsync(connection, "user_status", ct).ConfigureAwait(false)
                : new HashSet<string>();
            var sql = $"SELECT u.nickname, {Col(status, "s", "followStatus")}, {Col(status, "s", "followerStatus")}, {Col(status, "s", "blockStatus")}, " +
                      $"{Col(has, "u", "privateAccount")}, u.userID " +
                      $"FROM user_info u {(status.Contains("userID") ? "LEFT JOIN user_status s ON s.userID = u.userID" : string.Empty)}";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                var follow = DataSetSql.Whole(row[1]);
                // Known follow codes map to text; any other code is shown as its number in
                // invariant culture.
                string? following = follow switch
                {
                    null => null,
                    0 => "No",
                    1 => "Yes",
                    2 => "Yes, both ways",
                    4 => "Asked to follow",
                    { } other => other.ToString(CultureInfo.InvariantCulture),
                };
                var follower = DataSetSql.Whole(row[2]);
                // Follows you is unknown only when both codes are missing. Otherwise it is true
                // for a mutual follow code of 2 or a positive follower code. Example: follow 1
                // with follower 0 gives false, and follow 2 gives true. A missing follower code
                // compares as false.
                bool? followsYou = follow == null && follower == null ? null : follow == 2 || follower > 0;
                // Any non-zero block code counts as blocked; a missing code stays unknown.
                bool? blocked = DataSetSql.Whole(row[3]) is { } block ? block != 0 : null;
                rows.Add(new object?[]
                {
                    DataSetSql.Text(row[0]), following, followsYou, blocked, DataSetSql.Flag(row[4]), DataSetSql.Text(row[5]),
                });
            }

            return rows;
        },
        null,
        rows => rows.OrderBy(row => (string?)row[1] switch
            {
                "Yes, both ways" => 0,
                "Yes" => 1,
                "Asked to follow" => 2,
                _ => 3,
            })
            .ThenBy(row => (string?)row[0], StringComparer.CurrentCultureIgnoreCase)
            .ToList());

    /// <summary>
    /// Reads the open and close times one app logged in its time-in-app stores, newest first, with
    /// the length of each spell.
    /// </summary>
    private static DataSet TimeInApp(DataSetSource source, string id, string title, string bundleId)
    {
        // The finder compares against this domain, so files with the same name from other apps are
        // ignored.
        var domain = "AppDomain-" + bundleId;

        // Keeps files whose relative path starts with Documents/time_in_app_ and whose name ends
        // in .db, ignoring case for the suffix.
        async Task<IReadOnlyList<BackupEntry>> FindTimeInAppFilesAsync(CancellationToken ct)
        {
            var found = new List<BackupEntry>();
            found.AddRange((await source.FindByPathAsync("Documents/time_in_app_", ct).ConfigureAwait(false))
                .Where(file => file.Domain == domain
                    && file.RelativePath.StartsWith("Documents/time_in_app_", StringComparison.Ordinal)
                    && file.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)));
            return found;
        }

        // The app name in the description is the title up to its colon, so "Instagram: time in the
        // app" gives Instagram.
        return OtherAppDataSets.FromTables(source,
            new DataSetInfo(id, title, "spell", DataSetGroup.SocialMedia,
                "When the " + title.Split(':')[0] + " app was open on this iPhone and for how long, as the app recorded it " +
                "for its own time-spent figures. It keeps only recent days.",
                bundleId),
            FindTimeInAppFilesAsync,
            "intervals", ["start_walltime", "end_walltime"], new[]
            {
                new DataSetColumn("Opened", DataSetValueKind.Date, true, 170),
                new DataSetColumn("Closed", DataSetValueKind.Date, true, 170),
                new DataSetColumn("Length", DataSetValueKind.Duration, true, 100),
            },
            async (connection, _, ct) =>
            {
                var rows = new List<IReadOnlyList<object?>>();
                foreach (var row in await DataSetSql.RowsAsync(connection, "SELECT start_walltime, end_walltime FROM intervals", ct).ConfigureAwait(false))
                {
                    // A spell whose start cannot be read is dropped; a missing close time is kept
                    // as empty.
                    if (DataSetSql.Recorded(AnyClock(row[0])) is not { } opened) continue;
                    var closed = DataSetSql.Recorded(AnyClock(row[1]));
                    // Length is the gap in seconds, given only when the close is not before the
                    // open. Example: 10:00:00 to 10:01:40 gives 100; a close before the open
                    // leaves it empty.
                    rows.Add(new object?[]
                    {
                        opened,
                        closed,
                        closed is { } end && end >= opened ? (end - opened).TotalSeconds : null,
                    });
                }

                return rows;
            },
            null,
            rows => rows.OrderByDescending(row => row[0] as DateTimeOffset?).ToList());
    }

    /// <summary>
    /// Reads the impressions of every impressions store in the app's managed database folder. Each
    /// post is kept once, at its latest time on screen.
    /// </summary>
    private static DataSet XPostsSeen(DataSetSource source) => OtherAppDataSets.FromTables(source,
        new DataSetInfo("x-posts-seen", "X: posts seen", "post", DataSetGroup.SocialMedia,
            "The posts the X (Twitter) app showed in its timelines on this iPhone, each with a link to open it and when it was last on screen.",
            "com.atebits.Tweetie2"),
        async ct =>
        {
            var found = new List<BackupEntry>();
            // Only files from the app's domain, under that folder and ending in
            // -impressions.sqlite3, are read.
            found.AddRange((await source.FindByPathAsync("Documents/managedDatabase/", ct).ConfigureAwait(false))
                .Where(file => file.Domain == "AppDomain-com.atebits.Tweetie2"
                    && file.RelativePath.StartsWith("Documents/managedDatabase/", StringComparison.Ordinal)
                    && file.Name.EndsWith("-impressions.sqlite3", StringComparison.OrdinalIgnoreCase)));
            return found;
        },
        "Impression", ["contentRawID", "lastImpressed"], new[]
        {
            new DataSetColumn("Last seen", DataSetValueKind.Date, true, 170),
            new DataSetColumn("Post", DataSetValueKind.Text, true, 360),
            new DataSetColumn("Kind (as stored)", DataSetValueKind.Text, false, 120),
            new DataSetColumn("Entry", DataSetValueKind.Text, false, 240),
        },
        async (connection, has, ct) =>
        {
            var sql = $"SELECT lastImpressed, contentRawID, {DataSetSql.Pick(has, "contentType")}, {DataSetSql.Pick(has, "entryID")} FROM Impression";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                var raw = DataSetSql.Text(row[1]);
                // A raw id made only of digits becomes a status link. The length check is needed
                // because All is true on an empty string. Anything else is shown as stored.
                rows.Add(new object?[]
                {
                    DataSetSql.Recorded(AnyClock(row[0])),
                    raw != null && raw.Length > 0 && raw.All(char.IsAsciiDigit) ? "https://x.com/i/status/" + raw : raw,
                    DataSetSql.Text(row[2]),
                    DataSetSql.Text(row[3]),
                });
            }

            return rows;
        },
        null,
        // A post seen in more than one timeline appears once, at the last time it was on screen.
        rows => rows.GroupBy(row => (string?)row[1] ?? (string?)row[3] ?? string.Empty, StringComparer.Ordinal)
            .Select(same => same.OrderByDescending(row => row[0] as DateTimeOffset?).First())
            .OrderByDescending(row => row[0] as DateTimeOffset?)
            .ToList());

    /// <summary>
    /// Reads booked trips, with hotel details joined on the offer number and one reservation number
    /// per trip. Dates stay as the stored text.
    /// </summary>
    private static DataSet PricelineTrips(DataSetSource source) => OtherAppDataSets.FromTable(source,
        new DataSetInfo("priceline-trips", "Priceline: trips", "trip", DataSetGroup.TravelAndPlaces,
            "The trips booked with Priceline that the app kept on this iPhone: dates, hotel, rooms and the confirmation number.",
            "com.priceline.negotiator"),
        [("AppDomain-com.priceline.negotiator", "Library/Application Support/databases/trips.db")],
        "trips", ["offer_number"], new[]
        {
            new DataSetColumn("Starts", DataSetValueKind.Text, true, 170),
            new DataSetColumn("Ends", DataSetValueKind.Text, true, 170),
            new DataSetColumn("Hotel", DataSetValueKind.Text, true, 240),
            new DataSetColumn("Address", DataSetValueKind.Text, true, 300),
            new DataSetColumn("Nights", DataSetValueKind.Text, true, 90),
            new DataSetColumn("Rooms", DataSetValueKind.Number, true, 70),
            new DataSetColumn("Status", DataSetValueKind.Text, true, 110),
            new DataSetColumn("Confirmation", DataSetValueKind.Text, true, 140),
            new DataSetColumn("Booked", DataSetValueKind.Text, false, 170),
            new DataSetColumn("Latitude", DataSetValueKind.Number, false, 170),
            new DataSetColumn("Longitude", DataSetValueKind.Number, false, 170),
        },
        async (connection, has, ct) =>
        {
            // The hotel table is joined only when it exists and has offer_number.
            var hotel = await DataSetSql.TableExistsAsync(connection, "hotels").ConfigureAwait(false)
                ? await DataSetSql.ColumnsAsync(connection, "hotels", ct).ConfigureAwait(false)
                : new HashSet<string>();
            // The reservation number comes from a subquery limited to one row, so a trip with
            // several numbers still yields one row and shows only one of them.
            var reservations = await DataSetSql.TableExistsAsync(connection, "reservation_ids").ConfigureAwait(false);
            var joinHotel = hotel.Contains("offer_number") ? "LEFT JOIN hotels h ON h.offer_number = t.offer_number" : string.Empty;
            var sql = $"SELECT {Col(has, "t", "travel_start_datetime")}, {Col(has, "t", "travel_end_datetime")}, {Col(hotel, "h", "hotel_name")}, " +
                      $"{Col(hotel, "h", "hotel_address")}, {Col(hotel, "h", "hotel_city")}, {Col(hotel, "h", "hotel_state_code")}, " +
                      $"{Col(hotel, "h", "formatted_num_nights")}, {Col(hotel, "h", "num_rooms")}, {Col(has, "t", "offer_status")}, " +
                      $"{(reservations ? "(SELECT r.reservation_number FROM reservation_ids r WHERE r.offer_number = t.offer_number LIMIT 1)" : "NULL")}, " +
                      $"{Col(has, "t", "offer_datetime_utc")}, {Col(hotel, "h", "hotel_latitude")}, {Col(hotel, "h", "hotel_longitude")} " +
                      $"FROM trips t {joinHotel} " +
                      $"ORDER BY {Col(has, "t", "travel_start_datetime", "offer_number")} DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                // The address joins street, city and state code with commas, skipping empty parts.
                // Nights stays text, as the app formatted it.
                rows.Add(new object?[]
                {
                    DataSetSql.Text(row[0]),
                    DataSetSql.Text(row[1]),
                    DataSetSql.Text(row[2]),
                    Join(", ", DataSetSql.Text(row[3]), DataSetSql.Text(row[4]), DataSetSql.Text(row[5])),
                    DataSetSql.Text(row[6]),
                    DataSetSql.Whole(row[7]),
                    DataSetSql.Text(row[8]),
                    DataSetSql.Text(row[9]),
                    DataSetSql.Text(row[10]),
                    MapsDataSets.Coordinate(row[11], 90),
                    MapsDataSets.Coordinate(row[12], 180),
                });
            }

            return rows;
        }, null);

    /// <summary>
    /// Gmail's contact cache, one .db per signed-in account, each holding the proto-encoded records of the
    /// people Gmail suggests when writing an email. Read out of proto_data by walking the message itself,
    /// with the lookup keys joined on for each person's addresses and phone numbers.
    /// </summary>
    private static DataSet GmailContacts(DataSetSource source) => OtherAppDataSets.FromTables(source,
        new DataSetInfo("gmail-contacts", "Gmail: contacts", "contact", DataSetGroup.Productivity,
            "The people Gmail suggests when writing an email, kept on this iPhone for each signed-in account: name, " +
            "email addresses and phone numbers, in the order Gmail ranks them.",
            "com.google.Gmail"),
        async ct =>
        {
            var found = new List<BackupEntry>();
            // Only files in the app's group domain, under the autocomplete folder, named Contacts_
            // and ending in .db, are read.
            found.AddRange((await source.FindByPathAsync("Populous/Autocomplete/com_google_Gmail/", ct).ConfigureAwait(false))
                .Where(file => file.Domain == "AppDomainGroup-group.com.google.Gmail"
                    && file.RelativePath.StartsWith("Populous/Autocomplete/com_google_Gmail/", StringComparison.Ordinal)
                    && file.Name.StartsWith("Contacts_", StringComparison.Ordinal)
                    && file.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)));
            return found;
        },
        "contacts", ["identifier"], new[]
        {
            new DataSetColumn("Name", DataSetValueKind.Text, true, 220),
            new DataSetColumn("Email", DataSetValueKind.Text, true, 280),
            new DataSetColumn("Phone", DataSetValueKind.Text, true, 160),
            new DataSetColumn("Other", DataSetValueKind.Text, false, 200),
            new DataSetColumn("Closeness (as stored)", DataSetValueKind.Number, false, 150),
        },
        async (connection, has, ct) =>
        {
            // Each person's lookup keys: the addresses and numbers Gmail searches when typing a name.
            var keys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Lookup keys are optional. Without the table or its two columns, no person gets
            // emails or phones, and each is kept only if a name is found.
            HashSet<string>? lookup = await DataSetSql.TableExistsAsync(connection, "contact_lookup_keys").ConfigureAwait(false)
                ? await DataSetSql.ColumnsAsync(connection, "contact_lookup_keys", ct).ConfigureAwait(false)
                : null;
            if (lookup != null && lookup.Contains("contact_identifier") && lookup.Contains("value"))
            {
                foreach (var row in await DataSetSql.RowsAsync(connection,
                    "SELECT contact_identifier, value FROM contact_lookup_keys", ct).ConfigureAwait(false))
                {
                    var identity = DataSetSql.Text(row[0]);
                    var value = DataSetSql.Text(row[1]);
                    if (identity != null && value != null)
                    {
                        // Values are trimmed, and a value already in that person's list, ignoring
                        // case, is not added again, so an address stored twice shows once.
                        if (!keys.TryGetValue(identity, out var list)) keys[identity] = list = [];
                        if (!list.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase)) list.Add(value.Trim());
                    }
                }
            }

            // Rows come highest affinity first, else by rowid when affinity is absent.
            var sql = $"SELECT identifier, {DataSetSql.Pick(has, "affinity")}, {DataSetSql.Pick(has, "proto_data")} " +
                      $"FROM contacts ORDER BY {DataSetSql.Pick(has, "affinity", "rowid")} DESC";
            var rows = new List<IReadOnlyList<object?>>();
            foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
            {
                var identity = DataSetSql.Text(row[0]);
                // A person with no lookup keys gets an empty list, not null.
                var values = identity != null && keys.TryGetValue(identity, out var stored) ? stored : [];
                // Each value goes to exactly one column. A value with @ is an email; otherwise, if
                // it passes LooksLikePhone, it is a phone; the rest go to Other.
                var emails = values.Where(value => value.Contains('@', StringComparison.Ordinal)).ToArray();
                var phones = values.Where(value => !value.Contains('@', StringComparison.Ordinal) && LooksLikePhone(value)).ToArray();
                var others = values.Except(emails).Except(phones).ToArray();
                // The name is searched in proto_data only when that value is stored as bytes.
                var name = row[2] is byte[] blob ? ProtobufName(blob) : null;
                // A person with no name, email or phone is skipped, even when Other has values.
                if (name == null && emails.Length == 0 && phones.Length == 0) continue;
                rows.Add(new object?[]
                {
                    name,
                    emails.Length == 0 ? null : string.Join("; ", emails),
                    phones.Length == 0 ? null : string.Join("; ", phones),
                    others.Length == 0 ? null : string.Join("; ", others),
                    DataSetSql.Real(row[1]),
                });
            }

            // Across accounts, rows are later grouped by their joined email text, else phone text,
            // else name, in upper case. The copy with the highest closeness wins, and copies with
            // none sort last.
            return rows;
        },
        null,
        // A person kept in more than one account appears once, the highest-ranked copy kept.
        rows => rows.GroupBy(row => ((string?)row[1] ?? (string?)row[2] ?? (string?)row[0] ?? string.Empty).ToUpperInvariant(), StringComparer.Ordinal)
            .Select(same => same.OrderByDescending(row => row[4] as double?).First())
            .OrderByDescending(row => row[4] as double?)
            .ToList());

    /// <summary>
    /// Needs at least five ASCII digits and nothing but digits, spaces, parentheses, plus, hyphen
    /// and dot. Example: "(01) 234-56" passes with six digits, while "ext 12345" fails on its
    /// letters.
    /// </summary>
    private static bool LooksLikePhone(string value) => value.Count(char.IsAsciiDigit) >= 5
        && value.All(character => char.IsAsciiDigit(character) || character is ' ' or '(' or ')' or '+' or '-' or '.');

    /// <summary>
    /// Finds a person's name in a protocol-buffer message: the first length-delimited string that reads as
    /// a name, looking into embedded messages up to four levels deep.
    /// </summary>
    internal static string? ProtobufName(ReadOnlyMemory<byte> record, int depth = 0)
    {
        // Messages nested more than four levels below the top are not read.
        if (depth > 4) return null;
        foreach (var field in ProtobufMessage.Read(record))
        {
            // Only length-delimited fields can hold text or embedded messages; other wire types
            // are skipped.
            if (field.WireType is not 2) continue;
            // A field that reads as text is tested as a name and is never searched as an embedded
            // message, even when it fails the test.
            if (field.Text is { } text)
            {
                if (IsName(text)) return text.Trim();
                continue;
            }

            // Other length-delimited fields are tried as embedded messages. The first name found
            // wins, in field order, at whatever depth.
            var nested = ProtobufName(field.Bytes, depth + 1);
            if (nested != null) return nested;
        }

        return null;
    }

    /// <summary>Whether a stored string reads as a person's name rather than a label, a number or a type.</summary>
    private static bool IsName(string text)
    {
        var value = text.Trim();
        // Trimmed text of 2 to 80 characters only, and never a label from ContactLabels, so a lone
        // "work" is rejected.
        if (value.Length is < 2 or > 80 || ContactLabels.Contains(value)) return false;
        // Needs at least one letter and no ASCII digit, slash, colon, equals sign, at sign,
        // backslash or underscore. "Ann2" and "a_b" both fail here.
        if (!value.Any(char.IsLetter) || value.Any(character => char.IsAsciiDigit(character) || character is '/' or ':' or '=' or '@' or '\\' or '_')) return false;
        // Text longer than three characters needs a letter that is not upper case, so "ABCD" fails
        // while "Ann" and "ABC" pass.
        return value.Length <= 3 || value.Any(character => char.IsLetter(character) && !char.IsUpper(character));
    }

    /// <summary>
    /// The recent searches several apps keep in their own settings, one row per word with its place in the
    /// list the app kept it in.
    /// </summary>
    private static DataSet AppSearches(DataSetSource source)
    {
        // The same column array is given both to the dataset and to the table the loader returns.
        var columns = new[]
        {
            new DataSetColumn("App", DataSetValueKind.Text, true, 140),
            new DataSetColumn("Searched for", DataSetValueKind.Text, true, 320),
            new DataSetColumn("Detail", DataSetValueKind.Text, true, 220),
            new DataSetColumn("Place in the list", DataSetValueKind.Number, true, 130),
        };
        // Built directly from a presence probe and a loader over settings plists, not from an
        // SQLite table. Presence comes from probing the first settings file found, and the loader
        // walks every found entry.
        return new DataSet(
            new DataSetInfo("app-searches", "Searches in other apps", "search", DataSetGroup.Searches,
                "The recent searches apps keep in their own settings: what was searched for in Twitch, " +
                "DoorDash, Disney+ and others, the latest first as each app lists them."),
            columns,
            token => ProbeSearchPresenceAsync(source, token),
            async token =>
            {
                var rows = new List<IReadOnlyList<object?>>();
                // Caches each parsed plist by domain and path, since several entries point at the
                // same file with different keys. A file that failed to read is cached as null and
                // then skipped each time.
                var settings = new Dictionary<string, PlistValue?>(StringComparer.Ordinal);
                foreach (var (app, entry, key, prefix) in await FindSearchSourcesAsync(source, token).ConfigureAwait(false))
                {
                    var place = entry.Domain + "/" + entry.RelativePath;
                    if (!settings.TryGetValue(place, out var top))
                    {
                        // Only backup and plist format errors are absorbed; any other exception
                        // propagates.
                        try { top = await source.ReadPlistAsync(entry, token).ConfigureAwait(false); }
                        catch (Exception exception) when (exception is BackupException or PlistFormatException) { top = null; }
                        settings[place] = top;
                    }

                    // Only a dictionary at the top level is searched.
                    if (top is not PlistDict dict) continue;
                    // Setting names are taken in ordinal order, so settings matched by one prefix
                    // come out in a stable order.
                    foreach (var (name, value) in dict.Items.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    {
                        // A prefix entry matches every setting whose name starts with the key;
                        // otherwise the name must equal the key exactly.
                        if (prefix ? !name.StartsWith(key, StringComparison.Ordinal) : name != key) continue;
                        // Numbering restarts at 1 for each matching setting and counts terms in
                        // the order SearchTerms yields them.
                        var number = 0;
                        foreach (var (text, detail) in SearchTerms(value))
                            rows.Add(new object?[] { app, text, detail, (long)++number });
                    }
                }

                return new DataSetTable(columns, rows);
            });
    }

    /// <summary>The settings entries the searches dataset reads, in the order of <see cref="SearchSettings"/>.</summary>
    private static async Task<IReadOnlyList<(string App, BackupEntry Entry, string Key, bool Prefix)>> FindSearchSourcesAsync(
        DataSetSource source, CancellationToken token)
    {
        var found = new List<(string, BackupEntry, string, bool)>();
        foreach (var (app, domain, path, key, prefix) in SearchSettings)
        {
            // Entries are looked up in the table's order and kept only when they are files, so one
            // plist can appear several times with different keys.
            var entry = await source.FindAsync(domain, path, token).ConfigureAwait(false);
            if (entry is { Kind: NodeKind.File }) found.Add((app, entry, key, prefix));
        }

        return found;
    }

    /// <summary>Whether the backup holds any of these settings entries, probed on the first one found.</summary>
    private static async Task<CategoryPresence> ProbeSearchPresenceAsync(DataSetSource source, CancellationToken token)
    {
        // The lookup runs again here, separate from the loader's own. Only the first found entry
        // is probed; with none, the searches are reported as not in the backup.
        var available = await FindSearchSourcesAsync(source, token).ConfigureAwait(false);
        return available.Count >= 1
            ? await source.ProbeAsync(available[0].Entry.Domain, available[0].Entry.RelativePath, "searches kept by apps", token).ConfigureAwait(false)
            : DataSetSource.NotInBackup("searches kept by apps");
    }

    /// <summary>The words and optional detail in one stored setting value, whatever shape the app wrote.</summary>
    internal static IEnumerable<(string Text, string? Detail)> SearchTerms(PlistValue value)
    {
        // Blank strings give nothing, arrays are flattened recursively, dictionaries give at most
        // one term, data is decoded, and any other value gives nothing.
        switch (value)
        {
            case PlistString text when !string.IsNullOrWhiteSpace(text.Value):
                // A single word.
                return [(text.Value.Trim(), null)];
            case PlistArray array:
                return array.Items.SelectMany(SearchTerms);
            case PlistDict record:
            {
                // The word itself: what each app calls it, then what it said the word was about.
                var text = FirstText(record, "name", "query", "term", "text", "keyword", "searchText", "title", "symbol");
                var detail = FirstText(record, "desc", "description", "subtitle", "type");
                // A dictionary with none of the word keys gives nothing. A detail equal to the
                // word is dropped.
                return text == null ? [] : [(text, detail == text ? null : detail)];
            }
            case PlistData data:
                // The data bytes are copied to an array for the decoders.
                return SearchTermsInData(data.Bytes.ToArray());
            default: return [];
        }
    }

    /// <summary>
    /// The words inside a data value: a keyed archive (its list of strings, or its one string), another
    /// binary plist, or JSON.
    /// </summary>
    private static IEnumerable<(string Text, string? Detail)> SearchTermsInData(byte[] bytes)
    {
        // Empty data gives nothing.
        if (bytes.Length == 0) return [];
        if (BinaryPlistReader.IsBinaryPlist(bytes))
        {
            // A keyed archive whose root is a list yields its strings, with empty ones dropped.
            // Otherwise the root is read as one string.
            if (KeyedArchive.TryParse(bytes) is { Root: { } top } archive)
            {
                if (archive.List(top) is { } terms)
                    return terms.Select(archive.Text).OfType<string>().Where(text => text.Length > 0).Select(text => (text, (string?)null)).ToList();
                return archive.Text(top) is { Length: > 0 } alone ? [(alone, null)] : [];
            }

            // A binary plist that is not an archive is parsed and searched like any other value; a
            // format error gives nothing.
            try { return SearchTerms(BinaryPlistReader.Parse(bytes)); } catch (PlistFormatException) { return []; }
        }

        // Bytes that are neither a plist nor JSON raise JsonException and give nothing.
        try
        {
            // The terms are copied into a list before returning because the iterator reads
            // elements of this document, which is disposed when the block exits.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
            var found = new List<(string, string?)>();
            found.AddRange(JsonSearchTerms(document.RootElement, 0));
            return found;
        }
        catch (JsonException) { return []; }
    }

    private static IEnumerable<(string Text, string? Detail)> JsonSearchTerms(JsonElement element, int depth)
    {
        // Elements more than four levels below the root are ignored.
        if (depth > 4) yield break;
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                // A bare non-empty string is a term, trimmed.
                if (element.GetString() is { Length: > 0 } alone) yield return (alone.Trim(), null);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    foreach (var term in JsonSearchTerms(item, depth + 1)) yield return term;
                break;
            case JsonValueKind.Object:
                // An object gives its first non-empty string under these names, checked in this
                // order, and then stops. No detail is taken, and symbol is not among the names.
                foreach (var name in new[] { "name", "query", "term", "text", "keyword", "searchText", "title" })
                {
                    if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                        && value.GetString() is { Length: > 0 } text)
                    {
                        yield return (text.Trim(), null);
                        yield break;
                    }
                }

                // An object with none of those names is searched only through its array-valued
                // properties; nested objects outside arrays are not searched.
                foreach (var property in element.EnumerateObject())
                    if (property.Value.ValueKind == JsonValueKind.Array)
                        foreach (var term in JsonSearchTerms(property.Value, depth + 1)) yield return term;
                break;
        }
    }

    /// <summary>
    /// Returns the first of the names that holds a non-empty string, trimmed. A non-string value
    /// under a name is passed over.
    /// </summary>
    private static string? FirstText(PlistDict record, params string[] names)
    {
        foreach (var name in names)
            if (record.Items.TryGetValue(name, out var value) && value is PlistString { Value: { Length: > 0 } text })
                return text.Trim();
        return null;
    }

    /// <summary>An epoch clock whichever format the app wrote, classified by <see cref="DataSetSql.EitherDate"/>'s reasoning.</summary>
    internal static DateTimeOffset? AnyClock(object? value)
    {
        // Only positive, finite numbers are read as dates. Zero, negative, NaN, infinite or
        // non-numeric values give null.
        if (DataSetSql.Real(value) is not { } seconds || !double.IsFinite(seconds) || seconds <= 0) return null;
        // Numbers above 1e11 are treated as finer units: above 1e17 as nanoseconds, above 1e14 as
        // microseconds, else as milliseconds. Example: 1,700,000,000,000 is divided by 1000 to
        // 1,700,000,000 seconds, a unix time in 2023, which is kept.
        if (seconds > 100_000_000_000)
        {
            var scale = seconds > 100_000_000_000_000_000 ? 1_000_000_000 : seconds > 100_000_000_000_000 ? 1_000_000 : 1_000;
            var scaled = seconds / scale;
            // A unix time before 2007 is taken as counted from 2001 instead.
            var unix = Since(DateTimeOffset.UnixEpoch, scaled);
            // When the 2001-based reading is out of range, the unix reading is returned anyway.
            return unix is { Year: >= 2007 } ? unix : Since(DataSetSql.AppleEpochStart, scaled) ?? unix;
        }
        // Smaller numbers are left to EitherDate to place.
        return DataSetSql.EitherDate(seconds);
    }

    /// <summary>
    /// Readings outside 0 to 20,000,000,000 seconds give null, which also keeps AddSeconds within
    /// its valid range. Seconds are rounded to whole ones first.
    /// </summary>
    private static DateTimeOffset? Since(DateTimeOffset epoch, double seconds)
        => seconds is >= 0 and <= 20_000_000_000 ? epoch.AddSeconds(Math.Round(seconds)) : null;

    /// <summary>A row date whichever way it was stored: a number of seconds or finer units, the same number
    /// written as text, or a calendar string.</summary>
    internal static DateTimeOffset? FlexibleDate(object? value)
    {
        // Non-text values go straight to AnyClock.
        if (value is not string text) return DataSetSql.Recorded(AnyClock(value));
        // Numeric text is parsed with the invariant culture, so "1.7e9" reads the same in every
        // locale, and is then treated as a number.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            return DataSetSql.Recorded(AnyClock(seconds));
        // Other text is parsed as a calendar date with surrounding and inner spaces allowed. A
        // date without an offset is taken as UTC.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal,
            out var date) ? DataSetSql.Recorded(date) : null;
    }

    /// <summary>
    /// Gives the number only when it is above zero and finite, else null, for values where zero
    /// means nothing was recorded.
    /// </summary>
    private static double? Positive(object? value) => DataSetSql.Real(value) is { } number && number > 0 && double.IsFinite(number) ? number : null;

    /// <summary>
    /// Example: Join(", ", "12 Main", null, " ", "Town ") gives "12 Main, Town". When every part is
    /// empty the result is null, so an empty inner Join drops out of an outer one.
    /// </summary>
    private static string? Join(string separator, params string?[] parts)
    {
        var joined = string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!.Trim()));
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// Gives the first listed name present in has, quoted and prefixed by the alias, else the SQL
    /// literal NULL. Example: Col(has, "p", "ZTIMESTAMP", "Z_PK") gives p. with the quoted
    /// ZTIMESTAMP when that column exists, else p. with the quoted Z_PK.
    /// </summary>
    private static string Col(HashSet<string> has, string alias, params string[] names)
        => names.FirstOrDefault(has.Contains) is { } found ? alias + "." + DataSetSql.Quote(found) : "NULL";

    /// <summary>
    /// Takes every present name, quoted and unqualified. None gives NULL, one gives that column
    /// alone, and more give a COALESCE in the given order, so the first non-null value wins.
    /// </summary>
    private static string First(HashSet<string> has, params string[] columns)
    {
        var pick = columns.Where(has.Contains).Select(DataSetSql.Quote).ToArray();
        return pick.Length switch { 0 => "NULL", 1 => pick[0], _ => "COALESCE(" + string.Join(", ", pick) + ")" };
    }

    /// <summary>
    /// Labels IsName rejects, compared without regard to case, so a field holding a label such as
    /// home is not taken as a name.
    /// </summary>
    private static readonly HashSet<string> ContactLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "home", "work", "mobile", "cell", "main", "other", "iphone", "pager", "fax", "custom", "personal", "business", "email", "phone",
    };

    /// <summary>
    /// Each entry names the app shown in the App column, the backup domain and plist path, the
    /// setting key, and whether that key is matched as a prefix of setting names. An app may appear
    /// more than once with the same plist and different keys.
    /// </summary>
    private static readonly (string App, string Domain, string Path, string Key, bool Prefix)[] SearchSettings =
    [
        ("Twitch", "AppDomain-tv.twitch", "Library/Preferences/tv.twitch.plist", "TWRecentSearchesDefaultKey", false),
        ("DoorDash", "AppDomainGroup-group.com.doordash.consumer", "Library/Preferences/group.com.doordash.consumer.plist",
            "com.doordash.ConsumerApp.pickupAutocompleteRecentSearchesKey", true),
        ("Disney+", "AppDomain-com.disney.disneyplus", "Library/Preferences/com.disney.disneyplus.plist", "Dominguez:RecentSearches", false),
        ("Weee!", "AppDomain-com.differentsocial.Weee", "Library/Preferences/Normandy.plist", "RTG_Search_Recent_Searchs_Key", false),
        ("Fantuan", "AppDomain-com.ca.fantuan.customer", "Library/Preferences/com.ca.fantuan.customer.plist", "EN_FuseSearch_HistoryCache", true),
        ("Fantuan", "AppDomain-com.ca.fantuan.customer", "Library/Preferences/com.ca.fantuan.customer.plist", "EN_RestSearch_HistoryCache", true),
        ("Chowbus", "AppDomain-com.chowbus.chowbus", "Library/Preferences/com.chowbus.chowbus.plist", "EN_FuseSearch_HistoryCache", true),
        ("Chowbus", "AppDomain-com.chowbus.chowbus", "Library/Preferences/com.chowbus.chowbus.plist", "EN_RestSearch_HistoryCache", true),
        ("OpenTable", "AppDomain-com.contextoptional.OpenTable", "Library/Preferences/com.contextoptional.OpenTable.plist",
            "personalizerRecentLocations", false),
        ("Fidelity", "AppDomainGroup-group.com.fidelity.pi.shared-container",
            "Library/Preferences/group.com.fidelity.pi.shared-container.plist", "searchhistory", false),
    ];
}
