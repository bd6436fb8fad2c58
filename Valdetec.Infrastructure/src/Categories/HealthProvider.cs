/*
 * Reads the Health SQLite database from a backup, optionally joined with a sibling sources
 * database, and turns it into a record count, per-type summaries, daily totals, charts, record
 * lists and an export. Each costly result is built once through a Lazy task. The Store, which
 * holds the connection factory, the lookups and a note, is opened first, and the overview, count,
 * chart and record loads each await it. Charts also await the overview and record tasks. Daily
 * totals come from a quantity scan cut into data_id stretches that are read in parallel, summed
 * per type, and then joined with stand hours, sleep and averaged resting heart rate into one row
 * per day. A caller's cancellation token only ends that caller's wait, because the shared loads
 * run with CancellationToken.None.
 */
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Reads the Health data Apple keeps in an encrypted backup.
/// </summary>
/// <remarks>
/// <para>
/// Health lives in a single SQLite database,
/// KnownDatabases.HealthRecords. Alongside it sits a sibling database,
/// KnownDatabases.HealthSources, that says which device or app
/// recorded each record.
/// </para>
/// </remarks>
public sealed class HealthProvider : IHealthProvider
{
    /// <summary>A night counts toward the day its end falls on six hours later.</summary>
    private const double SleepDayShiftSeconds = 21600;

    /// <summary>
    /// Kept for probing, activity steps and file reads after construction, while the lazy loads
    /// reach the opened database through _store.
    /// </summary>
    private readonly SessionDatabases _databases;

    /// <summary>
    /// Each Lazy holds a Task, so the work starts on the first access to Value and every later
    /// caller awaits that same task. A load that fails stays a faulted task and is handed back
    /// again rather than retried.
    /// </summary>
    private readonly Lazy<Task<Store>> _store;
    private readonly Lazy<Task<HealthOverview>> _overview;
    private readonly Lazy<Task<long>> _count;
    private readonly Lazy<Task<IReadOnlyList<HealthChart>>> _charts;
    private readonly Lazy<Task<IReadOnlyList<HealthRecord>>> _records;

    public HealthProvider(SessionDatabases databases)
    {
        ArgumentNullException.ThrowIfNull(databases);
        _databases = databases;
        // Opening is deferred until some member first touches _store.Value, so constructing the
        // provider does no I/O.
        _store = new(() => OpenAsync(databases));
        _overview = new(LoadOverviewAsync);
        _count = new(CountRecordsAsync);
        _charts = new(LoadChartsAsync);
        _records = new(LoadRecordsAsync);
    }

    /// <inheritdoc/>
    public CategoryId Id => CategoryId.Health;

    /// <summary>
    /// Only the NotInBackup answer is rewritten, to explain that Health needs an encrypted backup;
    /// every other availability is returned unchanged.
    /// </summary>
    public async Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        var presence = await _databases.ProbeAsync(
            KnownDatabases.HealthRecords, cancellationToken).ConfigureAwait(false);
        return presence.Availability == CategoryAvailability.NotInBackup
            ? new CategoryPresence(CategoryAvailability.NotInBackup,
                "This backup has no Health data. An iPhone includes Health data only in an "
                + "encrypted backup.")
            : presence;
    }

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        // WaitAsync lets this caller stop waiting on cancellation while the shared store and count
        // loads keep running for any other caller.
        var store = await _store.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        var count = await _count.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        var note = store.Note;
        // When the lookups cannot rank sources, a double-counting warning is appended after a
        // space to any note from opening, or becomes the whole note.
        if (!store.Lookups.SourcePriorityKnown)
        {
            note = note is null
                ? "This backup does not say which device's records come first, so daily "
                  + "totals add every device together and may count the same steps twice."
                : note + " This backup does not say which device's records come first, so "
                + "daily totals add every device together and may count the same steps twice.";
        }
        return new CategorySummary(count, "health record", note);
    }

    /// <summary>
    /// Counts rows in samples on a fresh connection that is disposed once counted, and gives 0 if
    /// that table is absent.
    /// </summary>
    private async Task<long> CountRecordsAsync()
    {
        var store = await _store.Value.ConfigureAwait(false);
        return await SimpleCategoryDatabase.GuardAsync("Health records", async () =>
        {
            await using var connection = await store.Records.OpenAsync(CancellationToken.None)
                .ConfigureAwait(false);
            return await CountAsync(connection, "samples").ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task<HealthOverview> GetOverviewAsync(CancellationToken cancellationToken)
        => _overview.Value.WaitAsync(cancellationToken);

    /// <inheritdoc/>
    public Task<IReadOnlyList<HealthChart>> GetChartsAsync(CancellationToken cancellationToken)
        => _charts.Value.WaitAsync(cancellationToken);

    private async Task<IReadOnlyList<HealthChart>> LoadChartsAsync()
    {
        var store = await _store.Value.ConfigureAwait(false);
        using var step = _databases.Activity.Begin(
            "Charting every kind of Health record", 0, false, Id);
        // Reading _overview.Value and _records.Value here starts those loads if nothing has yet,
        // so a chart request alone also triggers the overview and record reads. The chart reader
        // gets the tasks, not their results.
        return await SimpleCategoryDatabase.GuardAsync("Health records", () =>
            HealthChartReader.ReadAsync(store.Records, store.Lookups, _overview.Value, _records.Value))
            .ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<HealthRecord>> GetRecordsAsync(CancellationToken cancellationToken)
        => _records.Value.WaitAsync(cancellationToken);

    private async Task<IReadOnlyList<HealthRecord>> LoadRecordsAsync()
    {
        var store = await _store.Value.ConfigureAwait(false);
        // The activity step stays open until the read finishes, because the using declaration
        // disposes it only at the end of the method.
        using var step = _databases.Activity.Begin(
            "Reading the records from health providers", 0, false, Id);
        return await SimpleCategoryDatabase.GuardAsync("Health records", () =>
            HealthRecordReader.ReadAsync(store.Records)).ConfigureAwait(false);
    }

    // ---- export ------------------------------------------------------------------------------

    public async Task<HealthExportResult> ExportAsync(string folder, HealthExportOptions options,
        IProgress<HealthExportProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(options);
        // The overview is awaited before exporting, so the first export pays for the full
        // daily-total load if it has not yet run. ReadFileAsync is handed to the exporter as its
        // way to pull files out of the backup.
        var store = await _store.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        var overview = await GetOverviewAsync(cancellationToken).ConfigureAwait(false);
        return await SimpleCategoryDatabase.GuardAsync("Health records", () =>
            new HealthExporter(store.Records, store.Lookups, overview, options, ReadFileAsync)
                .ExportAsync(folder, progress, cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Reads one file out of the backup. Null when it cannot be had.</summary>
    private async Task<byte[]?> ReadFileAsync(string relativePath, long maximumBytes,
        CancellationToken cancellationToken)
    {
        try
        {
            // Files are looked up in the same domain as the Health records database. A missing
            // entry, an empty one or one larger than maximumBytes yields null without being
            // opened; with maximumBytes 1000, a 1001-byte entry returns null.
            var entry = await _databases.Catalog.FindAsync(
                    KnownDatabases.HealthRecords.Domain, relativePath, cancellationToken)
                .ConfigureAwait(false);
            if (entry is null || entry.Size <= 0 || entry.Size > maximumBytes)
            {
                return null;
            }
            await using var content = await _databases.Files.OpenReadAsync(entry, cancellationToken)
                .ConfigureAwait(false);
            // The whole file is buffered in memory before being copied out as an array, and the
            // size check above bounds how large that buffer can get.
            using var bytes = new MemoryStream();
            await content.CopyToAsync(bytes, cancellationToken).ConfigureAwait(false);
            return bytes.ToArray();
        }
        catch (Exception exception) when (exception is BackupException or IOException
            or UnauthorizedAccessException)
        {
            // Only backup, I/O and access failures become null; any other exception, cancellation
            // included, still reaches the caller.
            return null;
        }
    }

    // ---- opening -----------------------------------------------------------------------------

    private static async Task<Store> OpenAsync(SessionDatabases databases)
    {
        // The records database is required and any failure to open it propagates. The sources
        // database is optional and is used only when it comes back as Ready; otherwise sources
        // stays null.
        var records = await SimpleCategoryDatabase.OpenAsync(databases, KnownDatabases.HealthRecords)
            .ConfigureAwait(false);
        ReadOnlyConnectionFactory? sources = null;
        var note = records.Note;
        var result = await databases.GetAsync(KnownDatabases.HealthSources, CancellationToken.None)
            .ConfigureAwait(false);
        if (result is MaterializeResult.Ready ready)
        {
            sources = ready.Connections;
            if (ready.Note is not null)
            {
                // Notes from both databases are joined with one space so the summary can show them
                // together.
                note = note is null ? ready.Note : note + " " + ready.Note;
            }
        }
        // Lookups are loaded once here and shared by every later read, whether or not a sources
        // factory was found.
        var lookups = await SimpleCategoryDatabase.GuardAsync("Health records",
            () => HealthLookups.LoadAsync(records.Connections, sources, CancellationToken.None))
            .ConfigureAwait(false);
        return new Store(records.Connections, lookups, note);
    }

    private async Task<HealthOverview> LoadOverviewAsync()
    {
        var store = await _store.Value.ConfigureAwait(false);
        using var step = _databases.Activity.Begin(
            "Adding up each day's Health totals", 0, false, Id);
        return await SimpleCategoryDatabase.GuardAsync("Health records", async () =>
        {
            await using var connection = await store.Records.OpenAsync(CancellationToken.None)
                .ConfigureAwait(false);

            // The quantity query joins all three tables, so if any of them is missing the overview
            // fails with a readable BackupException instead of an SQL error.
            if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "samples").ConfigureAwait(false)
                || !await SimpleCategoryDatabase.TableExistsAsync(connection, "objects")
                    .ConfigureAwait(false)
                || !await SimpleCategoryDatabase.TableExistsAsync(connection,
                    "quantity_samples").ConfigureAwait(false))
            {
                throw new BackupException(
                    "The Health records in this backup have a layout Valdetec does not recognize.");
            }

            var types = await ReadTypesAsync(connection).ConfigureAwait(false);
            var days = await ReadDaysAsync(connection, store.Records,
                store.Lookups).ConfigureAwait(false);
            // Workouts and original_fhir_resources are optional, and CountAsync reports 0 when
            // their tables are missing.
            var workouts = await CountAsync(connection, "workouts").ConfigureAwait(false);
            var profiles = await CountAsync(connection, "original_fhir_resources").ConfigureAwait(false);
            return new HealthOverview(types, days, workouts, profiles,
                store.Lookups.SourcePriorityKnown);
        }).ConfigureAwait(false);
    }

    private static async Task<List<HealthTypeSummary>> ReadTypesAsync(SqliteConnection connection)
    {
        var types = new List<HealthTypeSummary>();
        await using var command = connection.CreateCommand();
        // Yields one row per distinct data_type in ascending order, with its sample count and
        // earliest and latest start_date. Samples with no type are left out.
        command.CommandText = "SELECT data_type, count(*), min(start_date), max(start_date)"
            + " FROM samples WHERE data_type IS NOT NULL GROUP BY data_type ORDER BY data_type";
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var identifier = reader.GetInt32(0);
            // A type whose start_date values are all NULL gets null first and last dates, since
            // SQL min and max skip NULLs. Other values are converted through AppleSeconds.
            types.Add(new HealthTypeSummary(
                identifier,
                HealthDataTypes.Find(identifier),
                reader.GetInt64(1),
                reader.IsDBNull(2) ? null : SimpleCategoryDatabase.AppleSeconds(reader.GetDouble(2)),
                reader.IsDBNull(3) ? null : SimpleCategoryDatabase.AppleSeconds(reader.GetDouble(3))));
        }
        return types;
    }

    private static async Task<long> CountAsync(SqliteConnection connection, string table)
    {
        // A missing table counts as 0 rather than failing, which is what lets callers count
        // optional tables.
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, table).ConfigureAwait(false))
        {
            return 0;
        }
        await using var command = connection.CreateCommand();
        // The table name is wrapped in double quotes as an SQL identifier. Because count(*) always
        // returns one integer row, the scalar here is not null.
        command.CommandText = "SELECT count(*) FROM \"" + table + "\"";
        return (long)(await command.ExecuteScalarAsync().ConfigureAwait(false))!;
    }

    // ---- a day's totals ------------------------------------------------------

    /// <summary>
    /// The one quantity read with no daily sum behind it: a resting heart rate is a
    /// level, so the overview averages what was measured in a day.
    /// </summary>
    private const int RestingHeartRate = 118;

    /// <summary>The most stretches the quantity table is cut into.</summary>
    private const int MostQuantityStretches = 8;

    /// <summary>The fewest data ids a stretch covers.</summary>
    private const long FewestIdsPerStretch = 50_000;

    /// <summary>
    /// The types whose daily totals are plain sums.
    /// </summary>
    internal static readonly int[] SummedTypes =
    {
        7,
        8,
        12,
        10,
        9,
        75,
    };

    /// <summary>
    /// Reads every per-type daily total and merges them into rows, one day each.
    /// </summary>
    /// <remarks>
    /// The summed types are joined to the totals that are not plain sums: stand hours,
    /// sleep and the resting heart rate. A day's row therefore exists where any of them does.
    /// </remarks>
    private static async Task<List<HealthDay>> ReadDaysAsync(SqliteConnection connection,
        ReadOnlyConnectionFactory records, HealthLookups lookups)
    {
        // Quantity rows come back already split by type into intervals, with resting heart rate
        // averaged per day.
        var (intervals, restingHeartRate) = await ReadQuantitiesAsync(connection, records, lookups)
            .ConfigureAwait(false);

        // Each summed type is totalled on its own thread-pool task. Task.WhenAll returns results
        // in input order, so daySets[index] belongs to SummedTypes[index].
        var daySets = await Task.WhenAll(SummedTypes.Select(type =>
            Task.Run(() => HealthDailyTotals.SumByDay(intervals[type], lookups.UtcOffsetSeconds))))
            .ConfigureAwait(false);
        var totals = new Dictionary<int, Dictionary<long, double>>();
        for (var index = 0; index < SummedTypes.Length; index++)
        {
            totals[SummedTypes[index]] = daySets[index];
        }
        var standHours = await ReadStandHoursAsync(connection, lookups).ConfigureAwait(false);
        var sleep = await ReadSleepAsync(connection, lookups).ConfigureAwait(false);

        // The day set is the sorted union of every source's keys, so rows come out in ascending
        // date order. A day that has, say, only sleep still gets a row, with its other fields
        // null.
        var days = new SortedSet<long>(restingHeartRate.Keys);
        days.UnionWith(standHours.Keys);
        days.UnionWith(sleep.Keys);
        foreach (var day in totals.Values)
        {
            days.UnionWith(day.Keys);
        }

        // Day numbers are offsets from this date: day 0 is 2001-01-01 and day 366 is 2002-01-02.
        var epoch = new DateOnly(2001, 1, 1);
        var rows = new List<HealthDay>(days.Count);
        foreach (var day in days)
        {
            // Keeps the date inside what DateOnly can hold.
            if (day is < -730_000 or > 2_900_000)
            {
                continue;
            }
            // Sleep is kept in seconds and reported in hours, so 27000 seconds becomes 7.5.
            rows.Add(new HealthDay(
                epoch.AddDays((int)day),
                Of(totals[7]), Of(totals[8]), Of(totals[12]), Of(totals[10]), Of(totals[9]),
                Of(totals[75]),
                Of(standHours),
                sleep.TryGetValue(day, out var seconds) ? seconds / 3600.0 : null,
                Of(restingHeartRate)));

            // The local function captures the current loop day and returns null where a source has
            // no value for it.
            double? Of(Dictionary<long, double> byDay)
                => byDay.TryGetValue(day, out var value) ? value : null;
        }
        return rows;
    }

    /// <summary>
    /// Cuts <c>samples</c> into data_id stretches that can be read concurrently.
    /// </summary>
    /// <remarks>
    /// The table's id extent is cut into near-equal parts, one per
    /// <see cref="FewestIdsPerStretch"/> ids, at least one and at most
    /// <see cref="MostQuantityStretches"/> or the processor count. The arithmetic is done
    /// in 128 bits so that a wide extent cannot overflow. An empty table, or an overlay,
    /// has no stretches.
    /// </remarks>
    internal static async Task<(long First, long Last)[]> QuantityStretchBoundsAsync(
        SqliteConnection connection, ReadOnlyConnectionFactory records)
    {
        // An overlay factory is never split, so its table is read in one pass on the caller's
        // connection.
        if (records.IsOverlay)
        {
            return [];
        }
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT min(data_id), max(data_id) FROM samples";
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        if (!await reader.ReadAsync().ConfigureAwait(false)
            || reader.IsDBNull(0) || reader.IsDBNull(1))
        {
            return [];
        }
        var minimum = reader.GetInt64(0);
        // For example, min 1 and max 200000 give an extent of 200000, and 200000 / 50000 = 4
        // stretches on a machine with at least four processors. An extent under 50000 divides to 0
        // and is clamped up to one stretch.
        Int128 extent = reader.GetInt64(1) - (Int128)minimum + 1;
        var stretches = (int)Int128.Clamp(
            extent / FewestIdsPerStretch, 1, Math.Min(MostQuantityStretches,
                Environment.ProcessorCount));
        var bounds = new (long First, long Last)[stretches];
        for (var index = 0; index < stretches; index++)
        {
            // Both ends use the same formula, with index and index + 1. Each Last is therefore the
            // next First minus one, and the final stretch ends at the maximum id. The example
            // above yields 1 to 50000, 50001 to 100000, 100001 to 150000 and 150001 to 200000.
            bounds[index] = ((long)(minimum + extent * index / stretches),
                (long)(minimum + extent * (index + 1) / stretches - 1));
        }
        return bounds;
    }

    private static async Task<QuantityStretch> ReadQuantityStretchAsync(
        SqliteConnection connection, (long First, long Last)? ids, HealthLookups lookups)
    {
        // The type list is written into the SQL as invariant-culture integers. The IN clause holds
        // exactly the summed types plus the resting heart rate, so every returned row fits perType
        // or the resting branch.
        var includeRests = SummedTypes.Append(RestingHeartRate)
            .Select(type => type.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .ToArray();
        await using var command = connection.CreateCommand();
        // NOT INDEXED makes SQLite scan samples without using an index. Rows with NULL start_date
        // or quantity, or whose objects.type is 2, are skipped.
        command.CommandText = "SELECT s.data_type, s.start_date, s.end_date, q.quantity, o.provenance\n"
            + "FROM samples AS s NOT INDEXED\n"
            + "JOIN quantity_samples q ON q.data_id = s.data_id\n"
            + "JOIN objects o ON o.data_id = s.data_id\n"
            + $"WHERE s.data_type IN ({string.Join(", ", includeRests)}) AND o.type IS NOT 2"
            + " AND s.start_date IS NOT NULL AND q.quantity IS NOT NULL";
        if (ids is { } bound)
        {
            // With a bound, only data_ids in that inclusive range are read, and that is how
            // parallel stretches divide the table.
            command.CommandText += " AND s.data_id BETWEEN $first AND $last";
            command.Parameters.AddWithValue("$first", bound.First);
            command.Parameters.AddWithValue("$last", bound.Last);
        }
        var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        await using (reader.ConfigureAwait(false))
        {
            var perType = new Dictionary<int, List<HealthInterval>>();
            foreach (var type in SummedTypes)
            {
                perType[type] = [];
            }
            var restingSeconds = new List<(long Day, double Bpm)>();
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var type = reader.GetInt32(0);
                var start = reader.GetDouble(1);
                var value = reader.GetDouble(3);
                var origin = reader.GetInt64(4);
                // The zone comes from the row's provenance, and a resting reading is assigned to a
                // day by its start time in that zone.
                var zone = lookups.Zone(origin);
                if (type == RestingHeartRate)
                {
                    restingSeconds.Add((HealthDailyTotals.DayOf(start,
                        lookups.UtcOffsetSeconds(zone, start)), value));
                }
                else
                {
                    // A missing end_date gives a zero-length interval at the start time. Each
                    // interval also carries its rank from the lookups for that type and
                    // provenance.
                    perType[type].Add(new HealthInterval(start,
                        reader.IsDBNull(2) ? start : reader.GetDouble(2),
                        value, lookups.Rank(type, origin), zone));
                }
            }
            return new QuantityStretch(perType, restingSeconds);
        }
    }

    private static async Task<(Dictionary<int, List<HealthInterval>> Intervals, Dictionary<long, double> Resting)>
        ReadQuantitiesAsync(SqliteConnection connection, ReadOnlyConnectionFactory records,
            HealthLookups lookups)
    {
        // With zero or one bound, the query runs with no id range at all.
        var bounds = await QuantityStretchBoundsAsync(connection, records).ConfigureAwait(false);
        // One stretch is read on this connection; several each open their own.
        QuantityStretch[] results = bounds.Length <= 1
            ? [await ReadQuantityStretchAsync(connection, null, lookups).ConfigureAwait(false)]
            : await Task.WhenAll(bounds.Select(bound => Task.Run(async () =>
            {
                // Each parallel stretch opens and disposes its own connection, so no connection is
                // shared across threads.
                await using var each = await records.OpenAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                return await ReadQuantityStretchAsync(each, bound, lookups).ConfigureAwait(false);
            }))).ConfigureAwait(false);
        // The stretches come back in ascending data_id order, and so do the merged lists.
        var intervals = SummedTypes.ToDictionary(type => type, _ => new List<HealthInterval>());
        var resting = new Dictionary<long, (double Total, int Count)>();
        foreach (var (stretchIntervals, stretchResting) in results)
        {
            foreach (var (type, chunk) in stretchIntervals)
            {
                intervals[type].AddRange(chunk);
            }
            foreach (var (day, beats) in stretchResting)
            {
                // Readings from all stretches are pooled per day before averaging, so a day with
                // 58 bpm in one stretch and 62 in another averages to 60.
                var (total, count) = resting.GetValueOrDefault(day);
                resting[day] = (total + beats, count + 1);
            }
        }
        return (intervals,
            resting.ToDictionary(pair => pair.Key, pair => pair.Value.Total / pair.Value.Count));
    }

    /// <summary>Stand hours per day: each local hour with a stood record counts once.</summary>
    private static async Task<Dictionary<long, double>> ReadStandHoursAsync(SqliteConnection connection,
        HealthLookups lookups)
    {
        // hours holds absolute local hour numbers across all days, so a later record in an hour
        // already seen adds nothing.
        var hours = new HashSet<long>();
        var byDay = new Dictionary<long, double>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "category_samples").ConfigureAwait(false))
        {
            return byDay;
        }
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT s.start_date, o.provenance FROM samples s"
            + " JOIN category_samples c ON c.data_id = s.data_id"
            + " JOIN objects o ON o.data_id = s.data_id"
            + " WHERE s.data_type = $type AND c.value = 0 AND o.type IS NOT 2"
            + " AND s.start_date IS NOT NULL";
        // Only rows of type 70 whose category value is 0 are counted here.
        command.Parameters.AddWithValue("$type", 70);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var start = reader.GetDouble(0);
            var offset = lookups.UtcOffsetSeconds(lookups.Zone(reader.GetInt64(1)), start);
            // For example, local times of 7300 and 9000 seconds both fall in hour 2, so only the
            // first of them adds one to its day.
            if (hours.Add((long)Math.Floor((start + offset) / 3600.0)))
            {
                var day = HealthDailyTotals.DayOf(start, offset);
                byDay[day] = byDay.GetValueOrDefault(day) + 1;
            }
        }
        return byDay;
    }

    /// <summary>
    /// Seconds asleep per day. Overlapping stretches count once, and a night counts
    /// toward the day its end falls on <see cref="SleepDayShiftSeconds"/> later.
    /// </summary>
    private static async Task<Dictionary<long, double>> ReadSleepAsync(SqliteConnection connection,
        HealthLookups lookups)
    {
        var stretches = new List<(double Start, double End)>();
        // Zones are keyed by start time, so two stretches starting at the same second share
        // whichever zone was read last.
        var zones = new Dictionary<double, int>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "category_samples").ConfigureAwait(false))
        {
            return new();
        }
        await using var command = connection.CreateCommand();
        // Only type 63 rows with category value 1, 3, 4 or 5 and an end after their start are
        // read.
        command.CommandText = "SELECT s.start_date, s.end_date, o.provenance FROM samples s"
            + " JOIN category_samples c ON c.data_id = s.data_id"
            + " JOIN objects o ON o.data_id = s.data_id"
            + " WHERE s.data_type = $type AND c.value IN (1, 3, 4, 5) AND o.type IS NOT 2"
            + " AND s.start_date IS NOT NULL AND s.end_date > s.start_date";
        command.Parameters.AddWithValue("$type", 63);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var start = reader.GetDouble(0);
            stretches.Add((start, reader.GetDouble(1)));
            zones[start] = lookups.Zone(reader.GetInt64(2));
        }
        // The day is picked from the end plus six hours, in the local offset at that end. A night
        // ending at 07:00 counts toward that same day, while a stretch ending at 19:00 moves past
        // midnight and counts toward the next. A start missing from zones falls back to the
        // default zone value 0.
        return HealthDailyTotals.UnionSecondsByDay(stretches,
            (start, end) => HealthDailyTotals.DayOf(end + SleepDayShiftSeconds,
                lookups.UtcOffsetSeconds(zones.GetValueOrDefault(start), end)));
    }

    /// <summary>
    /// Holds the opened records factory, the lookups shared by every read, and the combined note
    /// from opening both databases.
    /// </summary>
    private sealed record Store(ReadOnlyConnectionFactory Records, HealthLookups Lookups, string? Note);

    /// <summary>
    /// Holds one stretch's result: intervals per summed type, plus resting readings as day and bpm
    /// pairs that are not yet averaged.
    /// </summary>
    private sealed record QuantityStretch(Dictionary<int, List<HealthInterval>> Intervals,
        List<(long Day, double Bpm)> Resting);
}
