/*
 * Defines ten data sets that read app databases found in an iPhone backup and turn their tables
 * into rows for display, for MyFitnessPal, Kindle, Instacart, Uber, Reddit, Zillow and Venmo. Each
 * data set passes OtherAppDataSets.FromTable or FromTables a description, the backup files to
 * open, a table and its required columns, the column layout, and a lambda that gets an open
 * connection plus the table's column-name set `has`. The lambda probes for optional tables and
 * columns, builds its SELECT to suit what exists, then maps each raw value through DataSetSql
 * converters. Each row's values must line up, in order and kind, with the DataSetColumn array
 * given beside it. The Kindle author helpers unpack author values stored as binary plists, keyed
 * archives, JSON or plain text.
 */
using System.Data.Common;
using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Core.Plist;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.DataSets;

/// The data sets for the apps people ask about first.
internal static class PopularAppDataSets
{
    /// <summary>
    /// The one MyFitnessPal database location, shared by the four MyFitnessPal data sets so they
    /// all read the same file.
    /// </summary>
    private static readonly (string Domain, string Path)[] MyFitnessPalStore = [("AppDomain-com.myfitnesspal.mfp", "Documents/maindb.sqlite"),];

    /// <summary>
    /// Builds every data set in this class, in the order listed here, each bound to the same
    /// source.
    /// </summary>
    internal static IReadOnlyList<IDataSet> Create(DataSetSource source) =>
    [
        MyFitnessPalDiary(source), MyFitnessPalMeasurements(source), MyFitnessPalExercise(source), MyFitnessPalSteps(source), Kindle(source), Instacart(source), UberPlaces(source), RedditSearches(source),
        ZillowSearches(source), VenmoPeople(source),
    ];

    // ---- MyFitnessPal -----------------------------------------------------------------------------------------

    /// The food diary by day: the meal, the food and its brand, and how much. A meal without a name in the
    /// reminders is shown by its number.
    private static DataSet MyFitnessPalDiary(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("myfitnesspal-diary", "MyFitnessPal: food diary", "entry", DataSetGroup.HealthFitness,
            "The foods logged in MyFitnessPal and kept on this iPhone: day, meal, food, brand and how much.", "com.myfitnesspal.mfp", null, null),
            MyFitnessPalStore, "food_entries", ["entry_date", "food_id"],
            new DataSetColumn[]
            {
                new("Day", DataSetValueKind.Text, true, 110d), new("Meal", DataSetValueKind.Text, true, 120d), new("Food", DataSetValueKind.Text, true, 300d),
                new("Brand", DataSetValueKind.Text, true, 180d), new("Servings", DataSetValueKind.Number, true, 90d), new("Serving", DataSetValueKind.Text, true, 160d),
                new("Logged", DataSetValueKind.Text, false, 180d),
            },
            async (connection, has, ct) =>
            {
                // Each optional join is decided before the SQL is written, so a database lacking
                // the foods, food_portions or reminders table still gets a query that runs, with
                // NULL in place of the joined columns.
                var foods = await DataSetSql.TableExistsAsync(connection, "foods").ConfigureAwait(false);
                // The portion join matches on both food_id and weight_index, so it needs the
                // weight_index column on food_entries as well as the food_portions table.
                var portions = has.Contains("weight_index") && await DataSetSql.TableExistsAsync(connection, "food_portions").ConfigureAwait(false);
                // The reminders columns are read only when food_entries has meal_id; otherwise
                // `reminders` is null and the meal name falls back to the number.
                var reminders = has.Contains("meal_id") && await DataSetSql.TableExistsAsync(connection, "reminders").ConfigureAwait(false)
                    ? await DataSetSql.ColumnsAsync(connection, "reminders", ct).ConfigureAwait(false)
                    : null;
                // Both columns are checked because the correlated subquery below names r.meal_id
                // and r.meal_name.
                var mealNames = reminders is not null && reminders.Contains("meal_id") && reminders.Contains("meal_name");
                // Any column the picks turn into NULL would read as e.NULL, which the Replace at
                // the end turns into a bare NULL. LIMIT 1 keeps the meal-name subquery to one
                // value when several reminders share a meal_id.
                var sql = ($"SELECT e.entry_date, e.{DataSetSql.Pick(has, "meal_id")},\r\n" +
                           $"       {(mealNames ? "(SELECT r.meal_name FROM reminders r WHERE r.meal_id = e.meal_id AND r.meal_name IS NOT NULL LIMIT 1)" : "NULL")},\r\n" +
                           $"       {(foods ? "f.description, f.brand" : "NULL, NULL")}, e.{DataSetSql.Pick(has, "quantity")},\r\n" +
                           $"       {(portions ? "p.description" : "NULL")}, e.{DataSetSql.Pick(has, "logged_at", "entry_time")}\r\n" +
                           $"FROM food_entries e\r\n{(foods ? "LEFT JOIN foods f ON f.id = e.food_id" : string.Empty)}\r\n" +
                           $"{(portions ? "LEFT JOIN food_portions p ON p.food_id = e.food_id AND p.weight_index = e.weight_index" : string.Empty)}\r\n" +
                           $"ORDER BY e.entry_date DESC, e.{DataSetSql.Pick(has, "meal_id", "id")}")
                    .Replace("e.NULL", "NULL", StringComparison.Ordinal);
                // The SELECT order fixes the row indexes used below: 0 day, 1 meal id, 2 meal
                // name, 3 food, 4 brand, 5 quantity, 6 portion, 7 logged time.
                var rows = new List<IReadOnlyList<object?>>();
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    // The meal id is read apart from the name so it can stand in when no name was
                    // found, e.g. meal id 2 with no reminder name gives "Meal 2".
                    var meal = DataSetSql.Whole(row[1]);
                    // The seven values match the seven columns above: Day, Meal, Food, Brand,
                    // Servings, Serving, Logged.
                    rows.Add([DataSetSql.Text(row[0]), DataSetSql.Text(row[2]) ?? (meal is { } id ? FormattableString.Invariant($"Meal {id}") : null), DataSetSql.Text(row[3]), DataSetSql.Text(row[4]),
                        DataSetSql.Real(row[5]), DataSetSql.Text(row[6]), DataSetSql.Text(row[7]),]);
                }

                // The rows come back in the query's order: newest day first, then by meal.
                return rows;
            });

    /// What was weighed and measured by day, in the units the app was set to.
    private static DataSet MyFitnessPalMeasurements(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("myfitnesspal-measurements", "MyFitnessPal: weight and measurements", "measurement", DataSetGroup.HealthFitness,
            "The weigh-ins and body measurements logged in MyFitnessPal, in the units the app was set to.", "com.myfitnesspal.mfp", null, null),
            MyFitnessPalStore, "measurements", ["entry_date", "value"],
            new DataSetColumn[]
            {
                new("Day", DataSetValueKind.Text, true, 110d), new("Measurement", DataSetValueKind.Text, true, 180d), new("Value", DataSetValueKind.Number, true, 100d),
                new("Recorded by", DataSetValueKind.Text, false, 160d),
            },
            async (connection, has, ct) =>
            {
                // Measurement names come from measurement_types only when both the type column and
                // that table exist; otherwise the Measurement column is left empty.
                var named = has.Contains("measurement_type_id") && await DataSetSql.TableExistsAsync(connection, "measurement_types").ConfigureAwait(false);
                // As in the diary, a picked column given as NULL would read m.NULL, and the
                // Replace strips the prefix.
                var sql = ($"SELECT m.entry_date, {(named ? "t.description" : "NULL")}, m.value, m.{DataSetSql.Pick(has, "source")}\r\n" +
                           $"FROM measurements m\r\n{(named ? "LEFT JOIN measurement_types t ON t.id = m.measurement_type_id" : string.Empty)}\r\nORDER BY m.entry_date DESC")
                    .Replace("m.NULL", "NULL", StringComparison.Ordinal);
                // Row indexes: 0 day, 1 measurement name, 2 value, 3 source.
                var rows = new List<IReadOnlyList<object?>>();
                // Values are passed through as read; no conversion between units is made.
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    rows.Add([DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.Real(row[2]), DataSetSql.Text(row[3]),]);

                // Newest entries come first, from the ORDER BY.
                return rows;
            });

    /// The exercise logged in MyFitnessPal: what, how long, and calories with sets and reps. Deleted entries are
    /// left out.
    private static DataSet MyFitnessPalExercise(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("myfitnesspal-exercise", "MyFitnessPal: exercise", "entry", DataSetGroup.HealthFitness,
            "The exercise logged in MyFitnessPal: day, exercise, how long, calories burned, and sets and reps for strength training.", "com.myfitnesspal.mfp", null, null),
            MyFitnessPalStore, "exercise_entries", ["entry_date"],
            new DataSetColumn[]
            {
                new("Day", DataSetValueKind.Text, true, 110d), new("Exercise", DataSetValueKind.Text, true, 260d), new("Length", DataSetValueKind.Duration, false, 90d),
                new("Calories", DataSetValueKind.Number, true, 90d), new("Sets", DataSetValueKind.Number, true, 70d), new("Reps", DataSetValueKind.Number, true, 70d),
                new("Weight", DataSetValueKind.Number, true, 80d), new("Steps", DataSetValueKind.Number, false, 80d), new("Distance (miles)", DataSetValueKind.Number, false, 130d),
                new("Recorded by", DataSetValueKind.Text, false, 160d),
            },
            async (connection, has, ct) =>
            {
                // When the exercises table is missing, `catalogue` is an empty set, so both name
                // lookups below turn off and Exercise is NULL.
                var catalogue = await DataSetSql.TableExistsAsync(connection, "exercises").ConfigureAwait(false) ? await DataSetSql.ColumnsAsync(connection, "exercises", ct).ConfigureAwait(false) : [];
                // A lookup by exercise_id needs that column on the entry and both id and
                // description in the catalogue.
                var master = has.Contains("exercise_id") && catalogue.Contains("id") && catalogue.Contains("description");
                // The second lookup matches exercise_master_id against the catalogue's master_id,
                // for entries whose exercise_id finds nothing.
                var byKey = has.Contains("exercise_master_id") && catalogue.Contains("master_id") && catalogue.Contains("description");
                // With both lookups possible, COALESCE tries the id match first and uses the
                // master match only when it yields NULL. A master id of 0 is never matched, and
                // LIMIT 1 takes one description when several share a master_id.
                var naming = master && byKey
                    ? "COALESCE((SELECT x.description FROM exercises x WHERE x.id = e.exercise_id), (SELECT x.description FROM exercises x WHERE x.master_id = e.exercise_master_id AND e.exercise_master_id <> 0 LIMIT 1))"
                    : master
                        ? "(SELECT x.description FROM exercises x WHERE x.id = e.exercise_id)"
                        : byKey
                            ? "(SELECT x.description FROM exercises x WHERE x.master_id = e.exercise_master_id AND e.exercise_master_id <> 0 LIMIT 1)"
                            : "NULL";
                // COALESCE keeps rows whose deleted value is NULL as well as 0; with no deleted
                // column at all, every row is kept.
                var live = has.Contains("deleted") ? "WHERE COALESCE(e.deleted, 0) = 0" : string.Empty;
                // Row indexes: 0 day, 1 name, 2 quantity, 3 calories, 4 sets, 5 reps, 6 weight, 7
                // steps, 8 distance, 9 source. Picks given as NULL lose their e. prefix through
                // the Replace.
                var sql = ($"SELECT e.entry_date, {naming}, e.{DataSetSql.Pick(has, "quantity")}, e.{DataSetSql.Pick(has, "calories")}, e.{DataSetSql.Pick(has, "sets")},\r\n" +
                           $"       e.{DataSetSql.Pick(has, "repetitions")}, e.{DataSetSql.Pick(has, "weight")}, e.{DataSetSql.Pick(has, "steps")},\r\n" +
                           $"       e.{DataSetSql.Pick(has, "distance_in_miles")}, e.{DataSetSql.Pick(has, "source")}\r\n" +
                           $"FROM exercise_entries e\r\n{live}\r\nORDER BY e.entry_date DESC, e.{DataSetSql.Pick(has, "id")}").Replace("e.NULL", "NULL", StringComparison.Ordinal);
                // Every figure except the day, name and source goes through PositiveNumber, so
                // zero or negative values come out empty.
                var rows = new List<IReadOnlyList<object?>>();
                // Multiplying by 60 turns minutes into seconds, e.g. 30 gives 1800; a null from
                // PositiveNumber stays null through the lifted multiply.
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    // The quantity of a cardio exercise is the time spent on it, in minutes.
                    rows.Add([DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), PositiveNumber(row[2]) * 60, PositiveNumber(row[3]), PositiveNumber(row[4]), PositiveNumber(row[5]), PositiveNumber(row[6]),
                        PositiveNumber(row[7]), PositiveNumber(row[8]), DataSetSql.Text(row[9]),]);
                }

                // Newest day first, then by entry id.
                return rows;
            });

    /// The daily steps, by whichever device and app counted them, with the goal and the calories.
    private static DataSet MyFitnessPalSteps(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("myfitnesspal-steps", "MyFitnessPal: steps", "day", DataSetGroup.HealthFitness,
            "The daily step counts MyFitnessPal kept, from each device that sent them, with the goal and calories counted.", "com.myfitnesspal.mfp", null, null),
            MyFitnessPalStore, "steps_entries", ["entry_date", "steps"],
            new DataSetColumn[]
            {
                new("Day", DataSetValueKind.Text, true, 110d), new("Steps", DataSetValueKind.Number, true, 90d), new("Goal", DataSetValueKind.Number, true, 90d),
                new("Calories", DataSetValueKind.Number, true, 90d), new("Main source", DataSetValueKind.Flag, true, 100d), new("Device", DataSetValueKind.Text, false, 200d),
            },
            async (connection, has, ct) =>
            {
                // steps and entry_date are named without a pick because FromTable was given them
                // as the required columns; the device comes from device_id, or from client_id when
                // that is the column present.
                var sql = $"SELECT entry_date, steps, {DataSetSql.Pick(has, "step_goal")}, {DataSetSql.Pick(has, "calories")}, {DataSetSql.Pick(has, "is_primary_step_source")},\r\n" +
                          $"       {DataSetSql.Pick(has, "device_id", "client_id")}\r\nFROM steps_entries\r\nORDER BY entry_date DESC";
                // Row indexes: 0 day, 1 steps, 2 goal, 3 calories, 4 primary-source flag, 5
                // device.
                var rows = new List<IReadOnlyList<object?>>();
                // Steps go through Whole rather than PositiveNumber, so a count of zero is kept,
                // while a goal or calorie figure of zero is left empty.
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    rows.Add([DataSetSql.Text(row[0]), DataSetSql.Whole(row[1]), PositiveNumber(row[2]), PositiveNumber(row[3]), DataSetSql.Flag(row[4]), DataSetSql.Text(row[5]),]);

                // One row per steps_entries record, so a day counted by two devices gives two
                // rows.
                return rows;
            });

    /// A zero or negative figure is the app's "not set", and is left empty.
    private static double? PositiveNumber(object? value) => DataSetSql.Real(value) is { } number && number > 0 ? number : null;

    // ---- Kindle -----------------------------------------------------------------------------------------------

    /// Every book and sample in the Kindle library, with how far into each one the reader is and when it was last opened.
    private static DataSet Kindle(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("kindle", "Kindle: library", "book", DataSetGroup.Activity,
            "The books in the Kindle app on this iPhone, with author, how far each was read and when it was last opened.", "com.amazon.Lassen", null, null),
            [("AppDomain-com.amazon.Lassen", "Library/Protected/BookData.sqlite"), ("AppDomain-com.amazon.Lassen", "Library/Preferences/BookData.sqlite"),], "ZBOOK", ["ZDISPLAYTITLE"],
            new DataSetColumn[]
            {
                new("Title", DataSetValueKind.Text, true, 320d), new("Author", DataSetValueKind.Text, true, 200d), new("Read to (%)", DataSetValueKind.Number, true, 100d),
                new("Last opened", DataSetValueKind.Date, true, 170d), new("Published", DataSetValueKind.Date, false, 170d), new("Publisher", DataSetValueKind.Text, false, 180d),
                new("Language", DataSetValueKind.Text, false, 90d), new("Kind", DataSetValueKind.Text, true, 110d), new("Kindle book number", DataSetValueKind.Text, false, 140d),
            },
            async (connection, has, ct) =>
            {
                // When no author column has one, the author is looked for in the title details.
                var sql = $"SELECT ZDISPLAYTITLE, {Coalesce(has, "ZDISPLAYAUTHOR", "ZSORTAUTHOR", "ZALTERNATESORTAUTHOR")}, {DataSetSql.Pick(has, "ZRAWCURRENTPOSITION", "ZLONGCURRENTPOSITION")},\r\n" +
                          $"       {DataSetSql.Pick(has, "ZRAWMAXPOSITION", "ZLONGMAXPOSITION")}, {DataSetSql.Pick(has, "ZRAWLASTACCESSTIME")},\r\n" +
                          $"       {DataSetSql.Pick(has, "ZRAWPUBLICATIONDATE")}, {DataSetSql.Pick(has, "ZRAWPUBLISHER")}, {DataSetSql.Pick(has, "ZLANGUAGE")},\r\n" +
                          $"       {DataSetSql.Pick(has, "ZRAWISDICTIONARY")}, {DataSetSql.Pick(has, "ZBOOKID")}, {DataSetSql.Pick(has, "ZRAWISHIDDEN", "ZISHIDDENBYUSER")},\r\n" +
                          $"       {DataSetSql.Pick(has, "ZRAWTITLEDETAILSJSON")}\r\nFROM ZBOOK\r\nWHERE ZDISPLAYTITLE IS NOT NULL AND ZDISPLAYTITLE <> ''\r\nORDER BY {DataSetSql.Pick(has, "ZRAWLASTACCESSTIME", "Z_PK")} DESC";
                // Row indexes: 0 title, 1 author, 2 position, 3 max position, 4 last opened, 5
                // published, 6 publisher, 7 language, 8 dictionary flag, 9 book id, 10 hidden
                // flag, 11 title details.
                var rows = new List<IReadOnlyList<object?>>();
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    // The position and max are read as real numbers so their ratio keeps its
                    // fraction.
                    var position = DataSetSql.Real(row[2]);
                    var max = DataSetSql.Real(row[3]);
                    // Progress is only worked out when 0 <= position <= max and max > 0, e.g. 250
                    // of 1000 gives 25.0; a position past the end, a negative one or a zero max
                    // leaves it empty.
                    var progress = position is { } p && p >= 0 && max is { } m && m > 0 && p <= m ? Math.Round(p / m * 100, 1) : (double?)null;
                    // The author columns are tried first and the title-details JSON only when they
                    // yield nothing. Kind is "Dictionary" when the dictionary flag is set, even on
                    // a hidden book, then "Hidden", else "Book".
                    rows.Add([DataSetSql.Text(row[0]), Author(row[1]) ?? AuthorFromDetails(row[11]), progress, DataSetSql.EitherDate(row[4]), DataSetSql.EitherDate(row[5]), DataSetSql.Text(row[6]), DataSetSql.Text(row[7]),
                        DataSetSql.Flag(row[8]) == true ? "Dictionary" : DataSetSql.Flag(row[10]) == true ? "Hidden" : "Book", DataSetSql.Text(row[9]),]);
                }

                // Rows are ordered by last opened, or by Z_PK when that column is missing, newest
                // first; books with a null or empty title are left out by the WHERE.
                return rows;
            });

    /// <summary>
    /// Keeps only the listed columns the table has, quoted, in the order given. None gives NULL,
    /// one gives that column alone, and two or more give COALESCE of them, so with only ZSORTAUTHOR
    /// and ZDISPLAYAUTHOR present, ZDISPLAYAUTHOR is tried first.
    /// </summary>
    private static string Coalesce(HashSet<string> has, params string[] columns) =>
        columns.Where(has.Contains).Select(DataSetSql.Quote).ToArray() switch
        {
            [] => "NULL",
            [var single] => single,
            var present => "COALESCE(" + string.Join(", ", present) + ")",
        };

    /// <summary>
    /// Pulls author names out of a JSON value held as text or as UTF-8 bytes. Any other value,
    /// bytes that Utf8 rejects, or JSON that fails to parse or nests past 16 levels give null.
    /// </summary>
    internal static string? AuthorFromDetails(object? value)
    {
        // Bytes go through Utf8, which also returns null for invalid UTF-8 and for text holding
        // control characters.
        var json = value switch { string s => s, byte[] bytes => Utf8(bytes), _ => null, };
        if (json is null)
            return null;
        try
        {
            // The document is disposed on return, which is safe because FindAuthors returns a
            // finished string.
            using var document = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions { MaxDepth = 16, });
            // The search starts at depth 0 from the root.
            return FindAuthors(document.RootElement, 0);
        }
        catch (System.Text.Json.JsonException)
        {
            // Badly formed JSON, including JSON deeper than MaxDepth, just means no author.
            return null;
        }
    }

    /// <summary>
    /// Walks the JSON depth-first and returns the first non-empty list of names found under a
    /// property whose name holds "author" or "contributor", ignoring case. Past depth 6 it stops
    /// and returns null.
    /// </summary>
    private static string? FindAuthors(System.Text.Json.JsonElement element, int depth)
    {
        // This depth cap is separate from the parser's MaxDepth of 16; names nested deeper than
        // this are not searched.
        if (depth > 6)
            return null;
        // Strings, numbers and other scalars hold no properties, so they fall to default and yield
        // null.
        switch (element.ValueKind)
        {
            // Array items are searched in order and the first hit wins.
            case System.Text.Json.JsonValueKind.Array:
                // An array counts as one level deeper, like an object's property.
                foreach (var item in element.EnumerateArray())
                    if (FindAuthors(item, depth + 1) is { } found)
                        return found;
                // No item held an author.
                return null;
            // An object's own properties come first, so a direct author property wins over any
            // match deeper down.
            case System.Text.Json.JsonValueKind.Object:
                // A matching property counts only when it yields some non-blank name; e.g.
                // "authors": [{"name": "A"}, {"name": "B"}] gives "A, B".
                foreach (var property in element.EnumerateObject())
                    if ((property.Name.Contains("author", StringComparison.OrdinalIgnoreCase) || property.Name.Contains("contributor", StringComparison.OrdinalIgnoreCase))
                        && string.Join(", ", Names(property.Value).Where(name => !string.IsNullOrWhiteSpace(name))) is { Length: > 0, } names)
                        return names;
                // Only when no property of this object matched are its values searched one level
                // down.
                foreach (var property in element.EnumerateObject())
                    if (FindAuthors(property.Value, depth + 1) is { } found)
                        return found;
                // Nothing found in this object or below it.
                return null;
            // Scalars hold no names.
            default: return null;
        }
    }

    /// <summary>
    /// Turns a JSON value into names: a string is one name, an array adds up the names of its
    /// items, and an object gives the value of its first string property whose name holds "name",
    /// ignoring case. Anything else yields none, and blanks are dropped by the caller.
    /// </summary>
    private static IEnumerable<string> Names(System.Text.Json.JsonElement value) => value.ValueKind switch
    {
        System.Text.Json.JsonValueKind.String => [value.GetString(),],
        System.Text.Json.JsonValueKind.Array => value.EnumerateArray().SelectMany(Names),
        System.Text.Json.JsonValueKind.Object => value.EnumerateObject().Where(property => property.Name.Contains("name", StringComparison.OrdinalIgnoreCase)
            && property.Value.ValueKind == System.Text.Json.JsonValueKind.String).Select(property => property.Value.GetString()).Take(1),
        _ => [],
    };

    /// A Kindle "author" column may hold a binary plist of author names, or JSON or plain text: this unpacks
    /// each and joins the names.
    internal static string? Author(object? value)
    {
        // Text and other non-byte values are passed to DataSetSql.Text.
        if (value is not byte[] bytes)
            return DataSetSql.Text(value);
        // Empty bytes mean no author.
        if (bytes.Length == 0)
            return null;
        // Starts empty so that a plist or text that yields nothing ends as null below.
        IEnumerable<string?> names = [];
        // Bytes that start as a binary plist take this branch; any other bytes are tried as UTF-8
        // text.
        if (Valdetec.Core.Plist.BinaryPlistReader.IsBinaryPlist(bytes))
        {
            // A keyed archive is read first, then a plain plist.
            var archive = Valdetec.Infrastructure.Categories.MessagePayloads.KeyedArchive.TryParse(bytes);
            // Only an archive with a root object is used; otherwise the bytes are read as a plain
            // plist.
            if (archive is { Root: { } root })
            {
                // A root that is a list gives one name per item; any other root is read as a
                // single text.
                var list = archive.List(root);
                // Names the archive cannot read as text are dropped later by the blank check.
                names = list is null ? [archive.Text(root)] : list.Select(archive.Text);
            }
            else
            {
                // A plain plist may fail to parse, which is caught as its own case.
                try
                {
                    // A single string is one name, an array gives AsString of each item, and any
                    // other root gives no names.
                    names = Valdetec.Core.Plist.BinaryPlistReader.Parse(bytes) switch
                    {
                        Valdetec.Core.Plist.PlistString single => [single.Value,],
                        Valdetec.Core.Plist.PlistArray array => array.Items.Select(item => item.AsString()),
                        _ => [],
                    };
                }
                catch (Valdetec.Core.Plist.PlistFormatException)
                {
                    // A plist that cannot be read gives null rather than a partial list.
                    return null;
                }
            }
        }
        else
        {
            // Bytes that fail Utf8's checks leave `names` empty, so the result is null.
            var text = Utf8(bytes);
            // Text starting with '[' or '"' after leading white space is read as JSON; anything
            // else is one name as it stands.
            if (text is not null)
                names = text.TrimStart().StartsWith('[') || text.TrimStart().StartsWith('"') ? JsonNames(text) : [text,];
        }

        // Blank and null names are dropped before joining, e.g. "A", "" and "B" give "A, B".
        var joined = string.Join(", ", names.Where(name => !string.IsNullOrWhiteSpace(name)));
        // Null rather than an empty string when no name is left.
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// Decodes strictly: the encoding is built to throw on invalid bytes, and any control character
    /// other than tab, newline or carriage return also rejects the text, so binary data is not
    /// shown as an author.
    /// </summary>
    private static string? Utf8(byte[] bytes)
    {
        try
        {
            // No byte order mark is added; invalid bytes throw a DecoderFallbackException.
            var text = new System.Text.UTF8Encoding(false, true).GetString(bytes);
            // A single stray control character makes the whole value null.
            return text.Any(character => char.IsControl(character) && character is not ('\t' or '\n' or '\r')) ? null : text;
        }
        catch (ArgumentException)
        {
            // DecoderFallbackException derives from ArgumentException, so invalid UTF-8 ends here
            // as null.
            return null;
        }
    }

    /// <summary>
    /// Reads a JSON array of strings or a single JSON string as names, skipping non-string items.
    /// Any other root gives none, and text that fails to parse is returned whole as one name.
    /// </summary>
    private static IEnumerable<string?> JsonNames(string json)
    {
        try
        {
            // ToList below runs the enumeration before the document is disposed, since a lazy
            // sequence would read the disposed document later.
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // In an array, numbers, objects and other non-string items are skipped.
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array
                ? document.RootElement.EnumerateArray().Where(item => item.ValueKind == System.Text.Json.JsonValueKind.String).Select(item => item.GetString()).ToList()
                : document.RootElement.ValueKind == System.Text.Json.JsonValueKind.String ? [document.RootElement.GetString(),] : [];
        }
        catch (System.Text.Json.JsonException)
        {
            // Text such as "[Editor] Name" that only looks like JSON is kept as a name.
            return [json,];
        }
    }

    // ---- Instacart, Uber, Zillow, Venmo -----------------------------------------------------------------------

    /// Every grocery order Instacart kept, what was put into it and from which store, when it was ordered and delivered.
    private static DataSet Instacart(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("instacart", "Instacart: orders", "item", DataSetGroup.Shopping,
            "The grocery orders the Instacart app kept on this iPhone, one row per item, with the store and when it was ordered and delivered.", "com.instacart", null, null),
            [("AppDomainGroup-group.com.instacart", "Library/Application Support/default.store"),], "ZORDERMODEL", ["ZCREATEDDATE"],
            new DataSetColumn[]
            {
                new("Ordered", DataSetValueKind.Date, true, 170d), new("Store", DataSetValueKind.Text, true, 180d), new("Item", DataSetValueKind.Text, true, 340d),
                new("Quantity", DataSetValueKind.Number, true, 90d), new("Unit", DataSetValueKind.Text, true, 90d), new("Delivered", DataSetValueKind.Date, true, 170d),
                new("Service", DataSetValueKind.Text, false, 120d),
            },
            async (connection, has, ct) =>
            {
                // The retailer join needs both the ZRETAILER column on orders and the
                // ZRETAILERMODEL table.
                var retailers = has.Contains("ZRETAILER") && await DataSetSql.TableExistsAsync(connection, "ZRETAILERMODEL").ConfigureAwait(false);
                // Orders are joined to their items, so each item gives its own row and an order
                // with no items still gives one row with empty item columns.
                var items = await DataSetSql.TableExistsAsync(connection, "ZORDERITEMMODEL").ConfigureAwait(false);
                // The product join names i.ZPRODUCT, so it is used only when the items table is
                // joined too.
                var products = items && await DataSetSql.TableExistsAsync(connection, "ZPRODUCTMODEL").ConfigureAwait(false);
                // Row indexes: 0 ordered, 1 store, 2 item, 3 quantity, 4 unit, 5 delivered, 6
                // service. Picks given as NULL lose their o. prefix through the Replace.
                var sql = ($"SELECT o.ZCREATEDDATE, {(retailers ? "r.ZNAME" : "NULL")}, {(products ? "p.ZTITLE" : "NULL")},\r\n" +
                           $"       {(items ? "i.ZQUANTITY, i.ZQUANTITYTYPE" : "NULL, NULL")}, o.{DataSetSql.Pick(has, "ZCOMPLETEDDATE")}, o.{DataSetSql.Pick(has, "ZSERVICETYPE")}\r\n" +
                           $"FROM ZORDERMODEL o\r\n{(retailers ? "LEFT JOIN ZRETAILERMODEL r ON r.Z_PK = o.ZRETAILER" : string.Empty)}\r\n{(items ? "LEFT JOIN ZORDERITEMMODEL i ON i.ZORDER = o.Z_PK" : string.Empty)}\r\n" +
                           $"{(products ? "LEFT JOIN ZPRODUCTMODEL p ON p.Z_PK = i.ZPRODUCT" : string.Empty)}\r\nORDER BY o.ZCREATEDDATE DESC").Replace("o.NULL", "NULL", StringComparison.Ordinal);
                // Both dates go through AppleDate.
                var rows = new List<IReadOnlyList<object?>>();
                // Rows of one order share its dates and store.
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    rows.Add([DataSetSql.AppleDate(row[0]), DataSetSql.Text(row[1]), DataSetSql.Text(row[2]), DataSetSql.Real(row[3]), DataSetSql.Text(row[4]), DataSetSql.AppleDate(row[5]),
                        DataSetSql.Text(row[6]),]);

                // Newest orders first.
                return rows;
            });

    /// The places Uber had saved or had a trip to, with where each one is, and a KML file of them for a map.
    private static DataSet UberPlaces(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("uber-places", "Uber: places", "place", DataSetGroup.Travel,
            "The pickup and drop-off places the Uber app remembered, with how many trips each was used for.", "com.ubercab.UberClient", null, null),
            [("AppDomain-com.ubercab.UberClient", "Documents/database.db"),], "place", ["title_segment"],
            new DataSetColumn[]
            {
                new("Place", DataSetValueKind.Text, true, 260d), new("Address", DataSetValueKind.Text, true, 320d), new("Trips", DataSetValueKind.Number, true, 80d),
                new("Last used", DataSetValueKind.Date, true, 170d), new("Label", DataSetValueKind.Text, false, 120d), new("Latitude", DataSetValueKind.Number, false, 170d),
                new("Longitude", DataSetValueKind.Number, false, 170d),
            },
            async (connection, has, ct) =>
            {
                // Latitude and longitude take the _v2 columns when present, and the plain ones
                // otherwise; the order falls back to _id when timestamp_ms is missing.
                var sql = $"SELECT title_segment, {DataSetSql.Pick(has, "subtitle_segment")}, {DataSetSql.Pick(has, "total_trips")}, {DataSetSql.Pick(has, "timestamp_ms")},\r\n" +
                          $"       {DataSetSql.Pick(has, "tag")}, {DataSetSql.Pick(has, "latitude_v2", "latitude")}, {DataSetSql.Pick(has, "longitude_v2", "longitude")}\r\n" +
                          $"FROM place\r\nORDER BY {DataSetSql.Pick(has, "timestamp_ms", "_id")} DESC";
                // Row indexes: 0 title, 1 subtitle, 2 trips, 3 time, 4 tag, 5 latitude, 6
                // longitude.
                var rows = new List<IReadOnlyList<object?>>();
                // The rows built here are also what the KML document below reads.
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    // Latitude is checked against 90 and longitude against 180 by
                    // MapsDataSets.Coordinate.
                    rows.Add([DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.Whole(row[2]), DataSetSql.UnixDateOrMilliseconds(row[3]), DataSetSql.Text(row[4]),
                        MapsDataSets.Coordinate(row[5], 90), MapsDataSets.Coordinate(row[6], 180),]);
                }

                // The document lambda takes the place name from index 0, the address from 1 and
                // the coordinates from 5 and 6; a coordinate that is not a double comes through as
                // null.
                return rows;
            }, rows => new[] { new DataSetDocument("Uber places.kml", "for Google Earth and most map apps",
                (stream, token) => Kml.WriteAsync("Uber places", rows.Select(row => ((string)row[0]!, (string?)row[1], row[5] as double?, row[6] as double?)), stream, token)), });

    /// Everything Reddit searched for, for every account signed in on the iPhone, each in the subreddit it was
    /// searched within.
    private static DataSet RedditSearches(DataSetSource source) =>
        OtherAppDataSets.FromTables(source, new DataSetInfo("reddit-searches", "Reddit: searches", "search", DataSetGroup.Information,
            "What was searched for in the Reddit app, for every account signed in on this iPhone.", "com.reddit.Reddit", null, null),
            async ct => [.. (await source.FindByPathAsync("searchHistory/SearchHistory.sqlite", ct, 5000).ConfigureAwait(false))
                .Where(file => file.Domain == "AppDomain-com.reddit.Reddit" && file.Name == "SearchHistory.sqlite"),], "ZSEARCHHISTORYQUERYENTITY", ["ZQUERYSTRING"],
            new DataSetColumn[]
            {
                new("Searched for", DataSetValueKind.Text, true, 300d), new("In", DataSetValueKind.Text, true, 200d), new("When", DataSetValueKind.Date, true, 170d),
            },
            async (connection, has, ct) =>
            {
                // Only files in the Reddit app domain whose name is SearchHistory.sqlite are read,
                // one per account, through FromTables. Newest searches come first, or by Z_PK when
                // there is no ZCREATEDAT.
                var sql = $"SELECT ZQUERYSTRING, {DataSetSql.Pick(has, "ZSUBREDDITNAME")}, {DataSetSql.Pick(has, "ZCREATEDAT")}\r\nFROM ZSEARCHHISTORYQUERYENTITY\r\nORDER BY {DataSetSql.Pick(has, "ZCREATEDAT", "Z_PK")} DESC";
                // Row indexes: 0 query, 1 subreddit, 2 time.
                var rows = new List<IReadOnlyList<object?>>();
                // A search with no subreddit shows as "All of Reddit"; one in "pics" shows as
                // "r/pics".
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                {
                    // Text is checked for null, so the fallback applies to a missing subreddit
                    // name.
                    var subreddit = DataSetSql.Text(row[1]);
                    // The prefix is added here, so the stored name is expected without it.
                    rows.Add([DataSetSql.Text(row[0]), subreddit is null ? "All of Reddit" : "r/" + subreddit, DataSetSql.AppleDate(row[2]),]);
                }

                // Rows from each account file come from its own run of this lambda.
                return rows;
            });

    /// The recent searches kept in Zillow's app group.
    private static DataSet ZillowSearches(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("zillow-searches", "Zillow: recent searches", "search", DataSetGroup.Travel,
            "The places and homes searched for in the Zillow app.", "com.zillow.ZillowMap", null, null),
            [("AppDomainGroup-group.ZillowRE", "Zillow.sqlite"),], "ZRECENTSEARCH", ["ZSEARCHTEXT"],
            new DataSetColumn[]
            {
                new("Searched for", DataSetValueKind.Text, true, 300d), new("Detail", DataSetValueKind.Text, true, 240d), new("Last searched", DataSetValueKind.Date, true, 170d),
            },
            async (connection, has, ct) =>
            {
                // Ordered by the last time each search was used, or by Z_PK when ZACCESSDATE is
                // missing.
                var sql = $"SELECT ZSEARCHTEXT, {DataSetSql.Pick(has, "ZSUBTITLE")}, {DataSetSql.Pick(has, "ZACCESSDATE")}\r\nFROM ZRECENTSEARCH\r\nORDER BY {DataSetSql.Pick(has, "ZACCESSDATE", "Z_PK")} DESC";
                // Row indexes: 0 search text, 1 subtitle, 2 last searched.
                var rows = new List<IReadOnlyList<object?>>();
                // ZACCESSDATE is read through AppleDate.
                foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    rows.Add([DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), DataSetSql.AppleDate(row[2]),]);

                // One row per recent search.
                return rows;
            });

    /// Venmo's <c>Model.sqlite</c>: the people it keeps for paying, the frequent ones first then everyone else.
    private static DataSet VenmoPeople(DataSetSource source) =>
        OtherAppDataSets.FromTable(source, new DataSetInfo("venmo-people", "Venmo: people", "person", DataSetGroup.Shopping,
            "The people the Venmo app kept on this iPhone, the ones paid or charged most often first.", "net.kortina.labs.Venmo", null, null),
            [("AppDomain-net.kortina.labs.Venmo", "Documents/Model.sqlite"),], "ZMANAGEDUSER", ["ZDISPLAYNAME"],
            new DataSetColumn[]
            {
                new("Name", DataSetValueKind.Text, true, 240d), new("Venmo user name", DataSetValueKind.Text, true, 200d), new("Frequent", DataSetValueKind.Flag, true, 90d),
                new("Joined Venmo", DataSetValueKind.Date, false, 170d),
            },
            async (connection, has, ct) =>
            {
                // The top-users table is optional; without it only ZMANAGEDUSER is read.
                var top = await DataSetSql.TableExistsAsync(connection, "ZMANAGEDTOPUSER").ConfigureAwait(false);
                // An empty set stands for "no columns" when the table is missing.
                var topColumns = top ? await DataSetSql.ColumnsAsync(connection, "ZMANAGEDTOPUSER", ct).ConfigureAwait(false) : new HashSet<string>();
                // People are keyed by identifier so the same person found in both tables becomes
                // one row; `order` keeps the order each key was first seen.
                var people = new Dictionary<string, object?[]>(StringComparer.Ordinal);
                // Since the top table is read first, its people lead the list in rank order.
                var order = new List<string>();
                // "Top" users are listed first.
                async Task Track(string table, HashSet<string> columns, bool frequent)
                {
                    // Each table's own column set drives its picks, so a column present in only
                    // one table is NULL in the other. Rows are ordered by ZRANK, or Z_PK.
                    var sql = $"SELECT {DataSetSql.Pick(columns, "ZDISPLAYNAME")}, {DataSetSql.Pick(columns, "ZUSERNAME")}, {DataSetSql.Pick(columns, "ZCREATEDAT")},\r\n" +
                              $"       {DataSetSql.Pick(columns, "ZIDENTIFIER")}\r\nFROM {DataSetSql.Quote(table)}\r\nORDER BY {DataSetSql.Pick(columns, "ZRANK", "Z_PK")}";
                    // Row indexes: 0 display name, 1 user name, 2 joined, 3 identifier.
                    foreach (var row in await DataSetSql.RowsAsync(connection, sql, ct).ConfigureAwait(false))
                    {
                        // The key falls back from identifier to user name to display name; rows
                        // with none of them all share the empty key and merge into one person.
                        var key = DataSetSql.Text(row[3]) ?? DataSetSql.Text(row[1]) ?? DataSetSql.Text(row[0]) ?? string.Empty;
                        // A person seen again keeps the first row's values; only the Frequent flag
                        // can change.
                        if (people.TryGetValue(key, out var existing))
                            existing[2] = (bool?)existing[2] == true || frequent;
                        else
                        {
                            // Values follow the columns: Name, Venmo user name, Frequent, Joined
                            // Venmo.
                            people[key] = [DataSetSql.Text(row[0]), DataSetSql.Text(row[1]), frequent, DataSetSql.AppleDate(row[2]),];
                            // Recorded once per key, so a person's place in the list is where they
                            // first appeared.
                            order.Add(key);
                        }
                    }
                }

                // The top table is read only if it has ZDISPLAYNAME, so its people are marked
                // frequent.
                if (top && topColumns.Contains("ZDISPLAYNAME"))
                    await Track("ZMANAGEDTOPUSER", topColumns, true).ConfigureAwait(false);

                // Everyone else follows; anyone already seen in the top table keeps Frequent true,
                // since the flag is ORed.
                await Track("ZMANAGEDUSER", has, false).ConfigureAwait(false);
                // Returns one row per key in first-seen order.
                return order.Select<string, IReadOnlyList<object?>>(key => people[key]).ToList();
            });
}
