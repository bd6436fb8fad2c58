/*
 * Turns a read-only health sample database into per-day chart series. ReadAsync first checks that
 * the samples, objects and quantity_samples tables exist, then scans quantity samples in one or
 * more id stretches, each on its own connection, and merges the parts into summed intervals,
 * per-day levels and per-day counts. It then reads sleep and other category samples, workout
 * minutes, the overview's daily totals and per-day counts for the remaining types. The charts list
 * and the charted set of type codes are shared by every step, and a code claimed by an earlier
 * step is skipped by later ones, so the order of the steps decides which source charts a code.
 * Charts built from the clinical records are appended last, and the whole list is sorted before it
 * is returned.
 */
using System.Data.Common;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

internal static class HealthChartReader
{
    /// <summary>
    /// Stage values stored in the category value column of sleep samples (code 63), used as keys of
    /// the sleep dictionary in ReadStatesAsync.
    /// </summary>
    private const int SleepInBed = 0;
    private const int SleepUnspecified = 1;
    private const int SleepAwake = 2;
    private const int SleepCore = 3;
    private const int SleepDeep = 4;
    private const int SleepRem = 5;
    /// <summary>
    /// Six hours in seconds, added to a segment's end before taking its day. A segment ending at
    /// 23:30 lands on the next date, and one ending at 07:00 stays on its own date.
    /// </summary>
    private const double SleepDayShiftSeconds = 21600d;

    /// <summary>
    /// Day numbers throughout are offsets from this date: day 0 is 2001-01-01 and day 31 is
    /// 2001-02-01.
    /// </summary>
    private static readonly DateOnly FirstDay = new(2001, 1, 1);

    // Tables whose rows name a record kind, with the label and group each
    // kind is charted under.
    private static readonly (string Table, string Name, HealthChartGroup Group)[] RecordTables =
    [
        ("diagnostic_test_result_samples", "Lab results received", HealthChartGroup.Records),
        ("diagnostic_test_report_samples", "Lab reports received", HealthChartGroup.Records),
        ("medication_order_samples", "Medication orders", HealthChartGroup.Records),
        ("medication_record_samples", "Medication records", HealthChartGroup.Records),
        ("medication_dispense_record_samples", "Medications dispensed", HealthChartGroup.Records),
        ("vaccination_record_samples", "Immunization records", HealthChartGroup.Records),
        ("condition_record_samples", "Condition records", HealthChartGroup.Records),
        ("allergy_record_samples", "Allergy records", HealthChartGroup.Records),
        ("procedure_record_samples", "Procedure records", HealthChartGroup.Records),
        ("clinical_note_record_samples", "Clinical notes", HealthChartGroup.Records),
        ("coverage_record_samples", "Insurance records", HealthChartGroup.Records),
        ("account_owner_samples", "Provider account records", HealthChartGroup.Records),
        ("signed_clinical_data_record_samples", "Signed health records", HealthChartGroup.Records),
        ("verifiable_clinical_record_samples", "Verifiable health records", HealthChartGroup.Records),
        ("medical_downloadable_attachments", "Record attachments", HealthChartGroup.Records),
        ("unknown_record_samples", "Unrecognized provider records", HealthChartGroup.Records),
        ("medication_dose_event_samples", "Medication doses logged", HealthChartGroup.Journals),
        ("state_of_mind_samples", "State of mind entries", HealthChartGroup.Journals),
        ("scored_assessment_samples", "Questionnaires answered", HealthChartGroup.Journals),
        ("vision_prescription", "Vision prescriptions", HealthChartGroup.Journals),
    ];

    /// Longitudinal series for every quantity that actually has samples.
    internal static async Task<IReadOnlyList<HealthChart>> ReadAsync(
        ReadOnlyConnectionFactory records, HealthLookups lookups,
        Task<HealthOverview> overview, Task<IReadOnlyList<HealthRecord>> clinical)
    {
        // All four arguments are required; the two tasks are awaited further down, so they should
        // already be started by the caller.
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(lookups);
        ArgumentNullException.ThrowIfNull(overview);
        ArgumentNullException.ThrowIfNull(clinical);

        await using var connection = await records.OpenAsync().ConfigureAwait(false);
        // Without any one of these three core tables nothing can be charted, including the
        // clinical records.
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "samples").ConfigureAwait(false) ||
            !await SimpleCategoryDatabase.TableExistsAsync(connection, "objects").ConfigureAwait(false) ||
            !await SimpleCategoryDatabase.TableExistsAsync(connection, "quantity_samples").ConfigureAwait(false))
        {
            // Awaiting the overview task even on this path means a fault in it is thrown here
            // instead of being left unobserved.
            _ = await overview.ConfigureAwait(false);
            return [];
        }

        // Charts accumulate here in whatever order the steps below produce them; the final order
        // is set by the sort at the end.
        var charts = new List<HealthChart>();
        // Type codes that already have a chart. Add and AddLevels return early for a code already
        // in the set, and the count loop below checks it too.
        var charted = new HashSet<int>();

        // Quantity stretches scan on separate connections. Sleep, the minor
        // category tables, workouts, and the record counts share the
        // remaining connection.
        var raw = await ReadQuantitiesAsync(connection, records, lookups).ConfigureAwait(false);
        foreach (var (code, byDay) in raw.Totals)
        {
            // Raw intervals for Total-aggregated types are summed per day by
            // HealthDailyTotals.SumByDay, which is given the lookups' offset function.
            Add(charts, charted, code, HealthChartKind.DailyTotal, HealthDailyTotals.SumByDay(byDay, lookups.UtcOffsetSeconds));
        }

        foreach (var (code, byDay) in raw.Levels)
        {
            // Average-style quantities become Range charts carrying the mean, lowest, highest and
            // count for each day.
            AddLevels(charts, charted, code, byDay);
        }

        // Per-day counts for codes that are not plain quantities. ReadStatesAsync and
        // CountRecordsAsync add to this same dictionary.
        var counts = raw.Counts;

        if (await SimpleCategoryDatabase.TableExistsAsync(connection, "category_samples").ConfigureAwait(false))
        {
            // Sleep is charted here, and other category codes not yet charted are counted into
            // counts.
            await ReadStatesAsync(connection, lookups, charts, charted, counts).ConfigureAwait(false);
        }

        var workouts = await ReadWorkoutsAsync(connection, lookups).ConfigureAwait(false);
        if (workouts is { Count: > 0 })
        {
            // Code 79 is claimed once workouts have minutes, so the record-count pass below skips
            // it.
            charted.Add(79);
            charts.Add(Chart("workouts", "Workouts", HealthChartGroup.Activity,
                HealthChartKind.Events, null, "min", workouts));
        }

        // Labels for codes found in the record and journal tables, consulted only for codes the
        // catalog does not name.
        var kinds = await NameRecordKindsAsync(connection).ConfigureAwait(false);
        var summary = await overview.ConfigureAwait(false);
        // The overview's seven daily totals are charted and their codes claimed before the minor
        // types are picked.
        AddDailyTotals(summary, charts, charted);

        // Types listed in the overview that have neither a chart nor a count yet are counted per
        // day from the samples table.
        var minor = summary.Types
            .Select(type => type.Code)
            .Where(code => !charted.Contains(code) && !counts.ContainsKey(code))
            .ToArray();
        await CountRecordsAsync(connection, lookups, minor, counts).ConfigureAwait(false);

        foreach (var (code, byDay) in counts)
        {
            // A code already charted, for example by a daily total or a level chart, keeps that
            // chart and gets no count chart.
            if (!charted.Add(code))
            {
                continue;
            }

            // The catalog name and group win whenever the catalog names the code or no record
            // table lists it; otherwise the label and group from RecordTables or
            // clinical_record_samples are used.
            var (name, group) = HealthChartCatalog.IsNamed(code) || !kinds.TryGetValue(code, out var kind)
                ? (HealthChartCatalog.NameOf(code), HealthChartCatalog.GroupOf(code))
                : kind;
            var chart = Chart(HealthChart.IdOf(code), name, group, HealthChartKind.Events,
                null, "records", byDay.ToDictionary(pair => pair.Key, pair => (double)pair.Value));
            // Chart drops days outside the calendar range, so a count chart can come out empty and
            // is then left out.
            if (chart.Days.Count > 0)
            {
                charts.Add(chart);
            }
        }

        // Clinical record charts are added without consulting charted, so they are never
        // suppressed by the steps above.
        charts.AddRange(HealthRecordReader.Charts(await clinical.ConfigureAwait(false)));

        // Sort keys: group, test family rank, catalog rank, type code, then place, with charts
        // lacking a type or place after those that have one; the ordinal Id comparison breaks any
        // remaining tie.
        return
        [
            .. charts
                .OrderBy(chart => chart.Group)
                .ThenBy(chart => HealthTestFamilies.RankOf(chart.Part))
                .ThenBy(chart => HealthChartCatalog.RankOf(chart.Id))
                .ThenBy(chart => chart.Type?.Code ?? int.MaxValue)
                .ThenBy(chart => chart.Place ?? int.MaxValue)
                .ThenBy(chart => chart.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(chart => chart.Id, StringComparer.Ordinal),
        ];
    }

    /// <summary>
    /// DateOnly reaches about 730,119 days before FirstDay and about 2.92 million days after it, so
    /// these bounds keep Date from throwing on far-off day numbers.
    /// </summary>
    private static bool IsCalendarDay(long day) => day is >= -730_000 and <= 2_900_000;

    /// <summary>
    /// Charts the per-day values the overview already computed. Days with a null or non-finite
    /// value are skipped, and a code with no usable day gets no chart and is not claimed.
    /// </summary>
    private static void AddDailyTotals(HealthOverview overview, List<HealthChart> charts, HashSet<int> charted)
    {
        void Totals(int code, Func<HealthDay, double?> value, string? unit = null)
        {
            var days = new List<DateOnly>();
            var values = new List<double>();
            foreach (var day in overview.Days)
            {
                // The empty property pattern matches only a non-null value, so a day without steps
                // is left out of the series rather than charted as zero.
                if (value(day) is { } quantity && double.IsFinite(quantity))
                {
                    days.Add(day.Date);
                    values.Add(quantity);
                }
            }

            if (days.Count == 0)
            {
                return;
            }

            // Unlike Add, this claims the code without checking whether it was already in the set.
            charted.Add(code);
            // When an explicit unit is given, no data type is attached, so the chart carries that
            // unit instead of the type's own.
            charts.Add(new HealthChart(HealthChart.IdOf(code), HealthChartCatalog.NameOf(code),
                HealthChartCatalog.GroupOf(code), HealthChartKind.DailyTotal,
                unit is null ? HealthDataTypes.Find(code) : null, unit, days,
                [new(HealthChartCatalog.NameOf(code), values)]));
        }

        Totals(7, day => day.Steps);
        Totals(8, day => day.DistanceMeters);
        Totals(12, day => day.FlightsClimbed);
        Totals(10, day => day.ActiveEnergyKilocalories);
        Totals(9, day => day.RestingEnergyKilocalories);
        Totals(75, day => day.ExerciseMinutes);
        // Stand hours carry an explicit "hr" unit and therefore no data type.
        Totals(70, day => day.StandHours, "hr");
    }

    /// <summary>
    /// Results of one quantity scan, keyed by type code: raw intervals for Total types, per-day
    /// aggregates for other quantity types, and per-day sample counts for non-quantity types.
    /// </summary>
    private sealed class QuantityScan
    {
        public Dictionary<int, List<HealthInterval>> Totals { get; } = [];
        public Dictionary<int, Dictionary<long, Level>> Levels { get; } = [];
        public Dictionary<int, Dictionary<long, long>> Counts { get; } = [];
    }

    /// <summary>
    /// Builds a chart from a per-day map. The code is claimed before the chart is built, so a code
    /// whose days all fall outside the calendar range stays out of later passes yet gets no chart.
    /// </summary>
    private static void Add(List<HealthChart> charts, HashSet<int> charted, int code, HealthChartKind kind,
        Dictionary<long, double> byDay, string? unit = null)
    {
        if (!charted.Add(code))
        {
            return;
        }

        // A data type is attached only when no explicit unit is given.
        var chart = Chart(HealthChart.IdOf(code), HealthChartCatalog.NameOf(code),
            HealthChartCatalog.GroupOf(code), kind, unit is null ? HealthDataTypes.Find(code) : null, unit, byDay);
        if (chart.Days.Count > 0)
        {
            charts.Add(chart);
        }
    }

    /// <summary>
    /// Keeps calendar days only, sorts them ascending, and builds one series named like the chart
    /// with values aligned to those days. For example, {5: 2.0, 3: 1.0} gives dates 2001-01-04 and
    /// 2001-01-06 with values [1.0, 2.0].
    /// </summary>
    private static HealthChart Chart(string id, string name, HealthChartGroup group,
        HealthChartKind kind, HealthDataType? type, string? unit, Dictionary<long, double> byDay)
    {
        var days = byDay.Keys.Where(IsCalendarDay).Order().ToArray();
        return new(id, name, group, kind, type, unit,
            days.Select(Date).ToArray(),
            [new(name, days.Select(day => byDay[day]).ToArray())]);
    }

    /// <summary>
    /// Builds a Range chart whose single series holds, per day, the mean Sum / Count, the lowest
    /// and highest values and the sample count. For example, Sum 210 over Count 3 gives a mean of
    /// 70.
    /// </summary>
    private static void AddLevels(List<HealthChart> charts, HashSet<int> charted, int code,
        Dictionary<long, Level> byDay)
    {
        if (!charted.Add(code))
        {
            return;
        }

        var days = byDay.Keys.Where(IsCalendarDay).Order().ToArray();
        if (days.Length == 0)
        {
            return;
        }

        var name = HealthChartCatalog.NameOf(code);
        charts.Add(new HealthChart(HealthChart.IdOf(code), name, HealthChartCatalog.GroupOf(code),
            HealthChartKind.Range, HealthDataTypes.Find(code), null,
            days.Select(Date).ToArray(),
            [
                new(name,
                    days.Select(day => byDay[day].Sum / byDay[day].Count).ToArray(),
                    days.Select(day => byDay[day].Lowest).ToArray(),
                    days.Select(day => byDay[day].Highest).ToArray(),
                    days.Select(day => byDay[day].Count).ToArray()),
            ]));
    }

    /// <summary>
    /// The cast to int is safe for days that pass IsCalendarDay, which is how Chart, AddLevels and
    /// the sleep chart filter them.
    /// </summary>
    private static DateOnly Date(long day) => FirstDay.AddDays((int)day);

    /// <summary>
    /// Seconds slept on a night converted to hours, with 0 for a night that has no entry. For
    /// example, 27,000 seconds gives 7.5.
    /// </summary>
    internal static double NightHours(Dictionary<long, double> byNight, long night) =>
        byNight.GetValueOrDefault(night) / 3_600;

    /// <summary>
    /// Splits the quantity scan over the id stretches from QuantityStretchBoundsAsync and folds the
    /// partial scans into one.
    /// </summary>
    private static async Task<QuantityScan> ReadQuantitiesAsync(
        SqliteConnection connection, ReadOnlyConnectionFactory records, HealthLookups lookups)
    {
        // Statistics is how Apple records minimum and maximum summaries for
        // an interval; optional in schemas we have not seen.
        var hasExtremes = await SimpleCategoryDatabase.TableExistsAsync(
            connection, "quantity_sample_statistics").ConfigureAwait(false);

        // With zero or one bound, a single scan runs on the caller's connection with no id filter;
        // with more, each bound gets its own task and connection.
        var bounds = await HealthProvider.QuantityStretchBoundsAsync(connection, records)
            .ConfigureAwait(false);

        // One scan per stretch of data ids, run concurrently, the parts
        // merged afterward — sums and counts come out the same however the
        // work is split.
        QuantityScan[] stretches = bounds.Length <= 1
            ? [await ReadQuantityStretchAsync(connection, null, lookups, hasExtremes).ConfigureAwait(false)]
            : await Task.WhenAll(bounds.Select(bound => Task.Run(async () =>
            {
                // A SqliteConnection is not safe across threads: each worker
                // gets one of its own.
                await using var worker = await records.OpenAsync().ConfigureAwait(false);
                // Each worker connection is disposed when its scan finishes, before the results
                // are merged.
                return await ReadQuantityStretchAsync(worker, bound, lookups, hasExtremes)
                    .ConfigureAwait(false);
            }))).ConfigureAwait(false);

        // Merge step: Total intervals are concatenated, levels for the same code and day are
        // combined, and counts are added.
        var scan = new QuantityScan();
        foreach (var stretch in stretches)
        {
            foreach (var (code, part) in stretch.Totals)
            {
                if (!scan.Totals.TryGetValue(code, out var all))
                {
                    scan.Totals[code] = all = [];
                }

                all.AddRange(part);
            }

            foreach (var (code, part) in stretch.Levels)
            {
                if (!scan.Levels.TryGetValue(code, out var all))
                {
                    scan.Levels[code] = all = [];
                }

                foreach (var (day, level) in part)
                {
                    // Combining keeps the mean exact because sums and counts are added, not means.
                    // For example, {Sum 10, Count 2, Low 4, High 6} plus {Sum 9, Count 1, Low 9,
                    // High 9} gives {19, 3, 4, 9}.
                    var end = all.TryGetValue(day, out var prior)
                        ? new Level
                        {
                            Sum = prior.Sum + level.Sum,
                            Count = prior.Count + level.Count,
                            Lowest = Math.Min(prior.Lowest, level.Lowest),
                            Highest = Math.Max(prior.Highest, level.Highest),
                        }
                        : level;
                    all[day] = end;
                }
            }

            foreach (var (code, part) in stretch.Counts)
            {
                if (!scan.Counts.TryGetValue(code, out var all))
                {
                    scan.Counts[code] = all = [];
                }

                foreach (var (day, count) in part)
                {
                    // A day missing from the merged map starts at 0 via GetValueOrDefault.
                    all[day] = all.GetValueOrDefault(day) + count;
                }
            }
        }

        return scan;
    }

    /// <summary>
    /// Scans quantity samples whose data ids fall in the given inclusive range, or all of them when
    /// ids is null.
    /// </summary>
    private static async Task<QuantityScan> ReadQuantityStretchAsync(
        SqliteConnection connection, (long First, long Last)? ids, HealthLookups lookups, bool hasExtremes)
    {
        var scan = new QuantityScan();

        using var command = connection.CreateCommand();
        // Type codes in HealthProvider.SummedTypes are excluded in the SQL itself; invariant
        // formatting keeps the numbers as plain digits in the IN list.
        var summed = string.Join(", ", HealthProvider.SummedTypes
            .Select(type => type.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // NOT INDEXED makes SQLite scan samples without an index. The LEFT JOIN keeps samples that
        // have no statistics row, so columns 5 and 6 are NULL for them, just as when the table is
        // absent.
        command.CommandText = $"""
                               SELECT s.data_type, s.start_date, s.end_date, q.quantity, o.provenance, {(hasExtremes ? "x.min, x.max" : "NULL, NULL")}
                               FROM samples AS s NOT INDEXED
                               JOIN quantity_samples q ON q.data_id = s.data_id
                               JOIN objects o ON o.data_id = s.data_id
                               {(hasExtremes ? "LEFT JOIN quantity_sample_statistics x ON x.owner_id = s.data_id" : string.Empty)}
                               WHERE s.data_type NOT IN ({summed}) AND o.type IS NOT 2 AND s.start_date IS NOT NULL AND q.quantity IS NOT NULL
                               """;
        if (ids is { } chunk)
        {
            // Both ends of the stretch are bound as parameters and included by BETWEEN.
            command.CommandText += " AND s.data_id BETWEEN $first AND $last";
            command.Parameters.AddWithValue("$first", chunk.First);
            command.Parameters.AddWithValue("$last", chunk.Last);
        }

        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var code = reader.GetInt32(0);
            var day = reader.GetDouble(1);
            var value = reader.GetDouble(3);
            // Rows whose value or start is NaN or infinite are dropped before anything is
            // recorded.
            if (!double.IsFinite(value) || !double.IsFinite(day))
            {
                continue;
            }

            // The time zone comes from the row's provenance and decides which local day the sample
            // falls on.
            var zone = lookups.Zone(reader.GetInt64(4));
            var type = HealthDataTypes.Find(code);
            // Unknown codes and codes whose kind is not Quantity are only counted per day of their
            // start.
            if (type is null || type.Kind != HealthValueKind.Quantity)
            {
                Count(scan.Counts, code, HealthDailyTotals.DayOf(day, lookups.UtcOffsetSeconds(zone, day)));
                continue;
            }

            // Total types keep raw intervals for SumByDay; a missing end falls back to the start,
            // and the provenance rank goes along with each interval.
            if (type.Aggregation == HealthAggregation.Total)
            {
                if (!scan.Totals.TryGetValue(code, out var intervals))
                {
                    scan.Totals[code] = intervals = [];
                }

                intervals.Add(new HealthInterval(day, reader.IsDBNull(2) ? day : reader.GetDouble(2),
                    value, lookups.Rank(code, reader.GetInt64(4)), zone));
                continue;
            }

            if (!scan.Levels.TryGetValue(code, out var levels))
            {
                scan.Levels[code] = levels = [];
            }

            // Sample minimum and maximum, used only when consistent with the
            // mean; otherwise the mean stands in for both.
            var lowest = value;
            var highest = value;
            if (!reader.IsDBNull(5) && !reader.IsDBNull(6))
            {
                var minimum = reader.GetDouble(5);
                var maximum = reader.GetDouble(6);
                // The tolerance is relative to the mean. For value 100, a minimum of 98 and a
                // maximum of 103 are accepted, giving 98 to 103, while a minimum of 101 is
                // rejected and both ends stay 100.
                var tolerance = Math.Abs(value) * 1e-9;
                if (minimum <= value + tolerance && maximum >= value - tolerance)
                {
                    lowest = Math.Min(value, minimum);
                    highest = Math.Max(value, maximum);
                }
            }

            // The per-day key is the local day of the sample's start, computed with the zone's
            // offset at that moment.
            var night = HealthDailyTotals.DayOf(day, lookups.UtcOffsetSeconds(zone, day));
            levels[night] = levels.TryGetValue(night, out var prior)
                ? new Level { Sum = prior.Sum + value, Count = prior.Count + 1, Lowest = Math.Min(prior.Lowest, lowest), Highest = Math.Max(prior.Highest, highest) }
                : new Level { Sum = value, Count = 1, Lowest = lowest, Highest = highest };
        }

        return scan;
    }

    /// <summary>
    /// Adds one to the count for a code on a day, creating the inner map the first time the code
    /// appears.
    /// </summary>
    private static void Count(Dictionary<int, Dictionary<long, long>> counts, int code, long day)
    {
        if (!counts.TryGetValue(code, out var byDay))
        {
            counts[code] = byDay = [];
        }

        byDay[day] = byDay.GetValueOrDefault(day) + 1;
    }

    /// <summary>
    /// Reads sleep stages into the sleep and time-in-bed charts and counts
    /// the other category samples per day.
    /// </summary>
    /// <remarks>
    /// A night is the day its segment ends on, shifted by six hours.
    /// </remarks>
    private static async Task ReadStatesAsync(SqliteConnection connection, HealthLookups lookups,
        List<HealthChart> charts, HashSet<int> charted, Dictionary<int, Dictionary<long, long>> counts)
    {
        // Segments grouped by stage value; zones maps a segment start time to its provenance's
        // zone, and when two segments share a start the last one read sets the zone.
        var sleep = new Dictionary<long, List<(double Start, double End)>>();
        var zones = new Dictionary<double, int>();
        using (var command = connection.CreateCommand())
        {
            // In SQLite a CROSS JOIN keeps the written table order in the query plan, so
            // category_samples drives the scan.
            command.CommandText = """
                                  SELECT s.data_type, s.start_date, s.end_date, c.value, o.provenance
                                  FROM category_samples c
                                  CROSS JOIN samples s ON s.data_id = c.data_id
                                  CROSS JOIN objects o ON o.data_id = c.data_id
                                  WHERE o.type IS NOT 2 AND s.start_date IS NOT NULL AND s.data_type IS NOT NULL
                                  """;
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var code = reader.GetInt32(0);
                var start = reader.GetDouble(1);
                var zone = lookups.Zone(reader.GetInt64(4));
                if (code == 63)
                {
                    // Only sleep segments with an end after their start and a stage value are
                    // kept; any other sleep row is skipped without being counted.
                    if (!reader.IsDBNull(2) && !reader.IsDBNull(3) && reader.GetDouble(2) > start)
                    {
                        var stage = reader.GetInt64(3);
                        if (!sleep.TryGetValue(stage, out var stageStretches))
                        {
                            sleep[stage] = stageStretches = [];
                        }

                        stageStretches.Add((start, reader.GetDouble(2)));
                        zones[start] = zone;
                    }

                    continue;
                }

                // Other category codes are counted by the local day of their start unless an
                // earlier step already charted them.
                if (!charted.Contains(code))
                {
                    Count(counts, code, HealthDailyTotals.DayOf(start, lookups.UtcOffsetSeconds(zone, start)));
                }
            }
        }

        if (sleep.Count == 0)
        {
            return;
        }

        // Code 63 is claimed once any segment was read, even if no night passes the calendar
        // check.
        charted.Add(63);

        // A segment's night is the local day of its end plus six hours, using the zone recorded
        // for its start and that zone's offset at the end.
        long NightOf(double start, double end) => HealthDailyTotals.DayOf(end + SleepDayShiftSeconds,
            lookups.UtcOffsetSeconds(zones.GetValueOrDefault(start), end));
        IEnumerable<(double Start, double End)> SleepIntervals(int stage) =>
            sleep.GetValueOrDefault(stage) ?? [];
        // The segments of every listed stage are passed together to UnionSecondsByDay and keyed by
        // NightOf.
        Dictionary<long, double> SecondsByDay(params int[] stages) =>
            HealthDailyTotals.UnionSecondsByDay(stages.SelectMany(SleepIntervals).ToList(), NightOf);

        // "Asleep" spans the unspecified, core, deep and REM stages; awake
        // segments and in-bed time are not asleep.
        var deep = SecondsByDay(SleepDeep);
        var core = SecondsByDay(SleepCore);
        var rem = SecondsByDay(SleepRem);
        var awake = SecondsByDay(SleepAwake);
        var asleep = SecondsByDay(SleepUnspecified, SleepCore, SleepDeep, SleepRem);
        // A night appears in the sleep chart only if it has asleep or awake time; nights with only
        // in-bed segments show up only in the time-in-bed chart.
        var nights = asleep.Keys.Concat(awake.Keys).Distinct().Where(IsCalendarDay).Order().ToArray();
        if (nights.Length > 0)
        {
            // Series order: deep, core, REM, then the remainder of asleep time not covered by
            // those three, and finally awake. For example, 8 h asleep with 1 h deep, 4 h core and
            // 2 h REM leaves 1 h in the fourth series; the remainder is clamped at zero.
            var stages = HealthChartCatalog.SleepStages;
            charts.Add(new HealthChart("sleep", "Sleep", HealthChartGroup.Sleep, HealthChartKind.Sleep, null,
                "hr", nights.Select(Date).ToArray(),
                [
                    new(stages[0], nights.Select(night => NightHours(deep, night)).ToArray()),
                    new(stages[1], nights.Select(night => NightHours(core, night)).ToArray()),
                    new(stages[2], nights.Select(night => NightHours(rem, night)).ToArray()),
                    new(stages[3], nights.Select(day => Math.Max(0.0,
                        asleep.GetValueOrDefault(day) - deep.GetValueOrDefault(day) - core.GetValueOrDefault(day) - rem.GetValueOrDefault(day)) / 3_600).ToArray()),
                    new(stages[4], nights.Select(night => NightHours(awake, night)).ToArray()),
                ]));
        }

        // Time in bed is charted separately and converted to hours before Chart filters and sorts
        // the nights.
        var inBed = SecondsByDay(SleepInBed);
        if (inBed.Count > 0)
        {
            charts.Add(Chart("time-in-bed", "Time in bed", HealthChartGroup.Sleep,
                HealthChartKind.DailyTotal, null, "hr", inBed.ToDictionary(pair => pair.Key, pair => pair.Value / 3_600)));
        }
    }

    /// <summary>
    /// Sums workout minutes per local day of each workout's start.
    /// </summary>
    private static async Task<Dictionary<long, double>> ReadWorkoutsAsync(
        SqliteConnection connection, HealthLookups lookups)
    {
        var minutes = new Dictionary<long, double>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "workouts").ConfigureAwait(false))
        {
            return minutes;
        }

        var hasActivities = await SimpleCategoryDatabase.TableExistsAsync(
            connection, "workout_activities").ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandText = $"""
                               SELECT s.start_date, s.end_date, o.provenance, {(hasActivities ? "a.duration" : "NULL")}
                               FROM workouts w
                               CROSS JOIN samples s ON s.data_id = w.data_id
                               CROSS JOIN objects o ON o.data_id = w.data_id
                               {(hasActivities ? "LEFT JOIN workout_activities a ON a.owner_id = w.data_id AND a.is_primary_activity = 1" : string.Empty)}
                               WHERE o.type IS NOT 2 AND s.start_date IS NOT NULL
                               """;
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var start = reader.GetDouble(0);
            // A primary activity's duration is preferred; otherwise end minus start is used, and 0
            // when there is no end. For example, a workout running 2,700 seconds adds 45 minutes.
            var seconds = !reader.IsDBNull(3) ? reader.GetDouble(3)
                : reader.IsDBNull(1) ? 0 : reader.GetDouble(1) - start;
            // Non-finite or negative durations are dropped, so a workout ending before it starts
            // adds nothing.
            if (!double.IsFinite(seconds) || seconds < 0)
            {
                continue;
            }

            var day = HealthDailyTotals.DayOf(start, lookups.UtcOffsetSeconds(lookups.Zone(reader.GetInt64(2)), start));
            minutes[day] = minutes.GetValueOrDefault(day) + seconds / 60;
        }

        return minutes;
    }

    /// <summary>
    /// Maps codes to a label and group from the record tables. TryAdd keeps the first table in
    /// RecordTables order that lists a code, and clinical_record_samples labels only codes no
    /// earlier table claimed.
    /// </summary>
    private static async Task<Dictionary<int, (string Name, HealthChartGroup Group)>> NameRecordKindsAsync(
        SqliteConnection connection)
    {
        var kinds = new Dictionary<int, (string, HealthChartGroup)>();
        foreach (var (table, name, group) in RecordTables)
        {
            foreach (var (code, _) in await TypesInAsync(connection, table, null).ConfigureAwait(false))
            {
                kinds.TryAdd(code, (name, group));
            }
        }

        foreach (var (code, describing) in await TypesInAsync(connection, "clinical_record_samples",
                     "fhir_resource_resource_type").ConfigureAwait(false))
        {
            // A resource type "X" gives the label "Provider records (X)", and a blank one gives
            // the plain "Provider records".
            kinds.TryAdd(code, (string.IsNullOrWhiteSpace(describing) ? "Provider records" : "Provider records (" + describing + ")", HealthChartGroup.Records));
        }

        return kinds;
    }

    /// <summary>
    /// Lists each code found in the table once, paired with the describing value of its largest row
    /// group, because rows come ordered by count descending and the seen set keeps only the first
    /// row per code.
    /// </summary>
    private static async Task<List<(int Code, string? Describing)>> TypesInAsync(
        SqliteConnection connection, string table, string? describing)
    {
        var types = new List<(int, string?)>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, table).ConfigureAwait(false))
        {
            return types;
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"""
                               SELECT s.data_type, {(describing is null ? "NULL" : "t." + describing)}, count(*)
                               FROM "{table}" t
                               CROSS JOIN samples s ON s.data_id = t.data_id
                               WHERE s.data_type IS NOT NULL
                               GROUP BY 1, 2
                               ORDER BY 3 DESC
                               """;
        // A missing describing column or other schema mismatch raises SqliteException, which
        // leaves this table's list empty rather than failing the whole read.
        try
        {
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            var seen = new HashSet<int>();
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                if (seen.Add(reader.GetInt32(0)))
                {
                    types.Add((reader.GetInt32(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
                }
            }
        }
        catch (SqliteException)
        {
            // An unexpected schema leaves the kinds in this table unnamed.
            types.Clear();
        }

        return types;
    }

    /// <summary>
    /// Counts samples per local start day for codes that reached this step with no chart or count;
    /// an empty code list skips the query entirely.
    /// </summary>
    private static async Task CountRecordsAsync(SqliteConnection connection, HealthLookups lookups,
        int[] codes, Dictionary<int, Dictionary<long, long>> counts)
    {
        if (codes.Length == 0)
        {
            return;
        }

        using var command = connection.CreateCommand();
        // The codes are integers formatted with the invariant culture and joined straight into the
        // IN list.
        command.CommandText = "SELECT s.data_type, s.start_date, o.provenance\n" +
            "FROM samples s\nJOIN objects o ON o.data_id = s.data_id\n" +
            "WHERE s.data_type IN (" + string.Join(", ",
                codes.Select(code => code.ToString(System.Globalization.CultureInfo.InvariantCulture))) + ")\n" +
            "  AND o.type IS NOT 2 AND s.start_date IS NOT NULL";
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var start = reader.GetDouble(1);
            Count(counts, reader.GetInt32(0),
                HealthDailyTotals.DayOf(start, lookups.UtcOffsetSeconds(lookups.Zone(reader.GetInt64(2)), start)));
        }
    }

    /// <summary>
    /// Running per-day aggregate for one quantity type. The mean is not stored; AddLevels derives
    /// it as Sum / Count.
    /// </summary>
    private struct Level
    {
        public double Sum;
        public long Count;
        public double Lowest;
        public double Highest;
    }
}
