using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Reads the FHIR resources kept in the health database and groups the numeric
/// results into charts. Read-only.
/// </summary>
internal static class HealthRecordReader
{
    internal static async Task<IReadOnlyList<HealthRecord>> ReadAsync(ReadOnlyConnectionFactory records)
    {
        ArgumentNullException.ThrowIfNull(records);
        var connection = await records.OpenAsync().ConfigureAwait(false);
        await using var connectionScope = connection.ConfigureAwait(false);

        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "original_fhir_resources").ConfigureAwait(false))
        {
            return [];
        }

        var names = await ReadDisplayNamesAsync(connection).ConfigureAwait(false);
        var found = new List<HealthRecord>();
        using (var command = connection.CreateCommand())
        {
            // Row order fixes which report wins a shared result id in Linked and which text wins a
            // tie in MostUsed.
            command.CommandText = "SELECT ROWID, type, id, raw_content FROM original_fhir_resources ORDER BY ROWID";
            var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Only plain JSON bodies are read; anything else is left alone.
                byte[]? body = reader.IsDBNull(3) ? null : reader.GetFieldValue<byte[]>(3);
                if (body is not { Length: > 0 })
                {
                    continue;
                }

                var text = body[0];
                // The first byte must be '[' or '{' in ASCII, so only bodies that open as a JSON
                // array or object reach the parser.
                if (text is not (0x5B or 0x7B))
                {
                    continue;
                }

                // A missing type falls back to "Record" and a missing id to an empty string, so
                // every row with a JSON body still yields a record.
                var type = reader.IsDBNull(1) ? "Record" : reader.GetString(1);
                var id = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                var rowId = reader.GetInt64(0);

                found.Add(FhirRecords.Read(type, id, body, names.GetValueOrDefault(rowId)));
            }
        }

        // A report lists its results by id; each result learns the report it belongs to.
        return Linked(found);
    }

    internal static List<HealthRecord> Linked(List<HealthRecord> records)
    {
        // Maps a result id to the report's name and the id's position in that report's list.
        // TryAdd keeps the first report that lists an id, so a later report never moves a result.
        var question = new Dictionary<string, (string Part, int Place)>(StringComparer.Ordinal);
        foreach (var test in records)
        {
            for (var i = 0; i < test.Results.Count; i++)
            {
                question.TryAdd(test.Results[i], (test.Name, i));
            }
        }

        if (question.Count == 0)
        {
            return records; // nothing to link
        }

        for (var i = 0; i < records.Count; i++)
        {
            var result = records[i];
            // Only these kinds take a panel; other kinds keep theirs even when a report lists
            // their id.
            if (result.Kind is not (HealthRecordKind.Blood or HealthRecordKind.Measurement or HealthRecordKind.Symptom))
            {
                continue;
            }
            if (question.TryGetValue(result.Id, out var asked))
            {
                // Records are replaced with copies, so the caller's list is changed in place and
                // also returned.
                records[i] = result with { Panel = asked.Part, Place = asked.Place };
            }
        }
        return records;
    }

    /// <summary>
    /// The display names stored for the FHIR resources, keyed by the resource's row.
    /// Records of object type 2 are left out.
    /// </summary>
    static async Task<Dictionary<long, string>> ReadDisplayNamesAsync(SqliteConnection connection)
    {
        var names = new Dictionary<long, string>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "clinical_record_samples").ConfigureAwait(false) ||
            !await SimpleCategoryDatabase.TableExistsAsync(connection, "objects").ConfigureAwait(false))
        {
            return names;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT c.original_fhir_resource_rowid, c.display_name
            FROM clinical_record_samples c
            JOIN objects o ON o.data_id = c.data_id
            WHERE c.original_fhir_resource_rowid IS NOT NULL AND c.display_name IS NOT NULL AND o.type IS NOT 2
            """;
        try
        {
            var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // A row with several display names keeps the first one returned.
                names.TryAdd(reader.GetInt64(0), reader.GetString(1));
            }
        }
        catch (SqliteException)
        {
            // An older schema without these columns: go on without display names.
            names.Clear();
        }
        return names;
    }

    /// <summary>
    /// Groups the numeric, dated results by kind, test and unit into charts. Readings
    /// on one day are averaged, with their lowest, highest and count. A group with
    /// fewer than two days is skipped. Charts that share a name get their unit, their
    /// code, or both appended.
    /// </summary>
    internal static List<HealthChart> Charts(IReadOnlyList<HealthRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        var dated = records.Where(record => record is
            { Kind: HealthRecordKind.Measurement or HealthRecordKind.Blood, Number: not null, Day: not null }).ToArray();
        var testOf = TestKeys(dated);
        var charts = new List<(HealthChart Chart, string Code)>();
        var groups = dated
            .GroupBy(record => (record.Kind, testOf(record), UnitKey(record.Unit)));
        foreach (var measurements in groups)
        {
            var all = measurements.ToArray();
            var days = new List<DateOnly>();
            var average = new List<double>();
            var low = new List<double>();
            var high = new List<double>();
            var count = new List<long>();
            foreach (var day in all.GroupBy(result => result.Day!.Value).OrderBy(day => day.Key))
            {
                var values = day.Select(result => result.Number!.Value).ToArray();
                days.Add(day.Key);
                average.Add(values.Average());
                low.Add(values.Min());
                high.Add(values.Max());
                count.Add(values.Length);
            }
            // Days are distinct dates, so ten readings on one day still count as one day and are
            // skipped.
            if (days.Count < FewestDaysToChart)
            {
                continue; // one dot is not a pattern
            }

            var label = MostUsed(all, result => result.Name.Trim());
            var unit = MostUsed(all, result => result.Unit.Trim());
            var (normal, normalVaries) = LatestRange(all);
            var panel = MostUsedSaid(all, result => result.Panel);
            (var group, var part) = measurements.Key.Kind == HealthRecordKind.Measurement
                ? (HealthChartGroup.Body, null)
                : HealthTestFamilies.Classify(panel, label, MostUsedSaid(all, result => result.Department));
            charts.Add((new HealthChart(
                $"lab-{measurements.Key.Kind}-{measurements.Key.Item2}-{measurements.Key.Item3}".ToLowerInvariant(),
                label,
                group,
                HealthChartKind.Record,
                null,
                unit,
                days,
                [new HealthChartSeries(label, average, low, high, count)])
            {
                Normal = normal,
                NormalVaries = normalVaries,
                Part = part,
                Place = all.Where(result => result.Panel.Trim() == panel).Min(result => result.Place)
            }, measurements.Key.Item2));
        }

        // A name used by several charts cannot tell them apart, so each gets its unit,
        // its code, or both, whichever does.
        foreach (var ambiguous in Enumerable.Range(0, charts.Count)
            .GroupBy(index => charts[index].Chart.Name.ToUpperInvariant())
            .Where(group => group.Count() > 1)
            .ToList())
        {
            var peers = ambiguous.ToArray();
            foreach (var index in peers)
            {
                (var chart, var code) = charts[index];
                var unit = string.IsNullOrWhiteSpace(chart.Unit) ? "no unit" : chart.Unit;
                // For example, two "Glucose" charts in mg/dL and mmol/L become "Glucose (mg/dL)"
                // and "Glucose (mmol/L)". A code key "loinc:A+B" is shown as "LOINC A, B".
                var alone = peers.Count(other => UnitKey(charts[other].Chart.Unit ?? string.Empty)
                    == UnitKey(chart.Unit ?? string.Empty)) == 1;
                var sameUnit = peers.All(other => UnitKey(charts[other].Chart.Unit ?? string.Empty)
                    == UnitKey(chart.Unit ?? string.Empty));
                var measured = code.StartsWith(CodePrefix, StringComparison.Ordinal)
                    ? "LOINC " + code[CodePrefix.Length..].Replace("+", ", ", StringComparison.Ordinal)
                    : "no code";
                var name = alone ? $"{chart.Name} ({unit})" : sameUnit ? $"{chart.Name} ({measured})" : $"{chart.Name} ({unit}, {measured})";
                charts[index] = (chart with
                {
                    Name = name, Series = [chart.Series[0] with { Name = name }]
                }, code);
            }
        }

        return charts.Select(item => item.Chart).ToList();
    }

    const int FewestDaysToChart = 2;

    /// <summary>Prefix of the test keys built from codes.</summary>
    const string CodePrefix = "loinc:";

    static Func<HealthRecord, string> TestKeys(IReadOnlyList<HealthRecord> results)
    {
        // A code seen with more than one unit does not tell the tests apart and is
        // left out of the key.
        var groups = new HashSet<string>();
        // For example, if code A appears with mg/dL in one result and mmol/L in another, a result
        // coded A and B is keyed "loinc:B".
        foreach (var code in results.SelectMany(result => result.Codes.Select(code => (code, unit: UnitKey(result.Unit))))
            .GroupBy(pair => pair.code, StringComparer.Ordinal)
            .Where(code => code.Select(pair => pair.unit).Distinct(StringComparer.Ordinal).Skip(1).Any())
            .Select(code => code.Key))
        {
            groups.Add(code);
        }
        return result =>
        {
            var codes = result.Codes.Where(code => !groups.Contains(code))
                .Order(StringComparer.Ordinal).ToArray();
            // Without a usable code, the trimmed, upper-cased name is the key.
            return codes.Length == 0 ? "name:" + result.Name.Trim().ToUpperInvariant()
                : CodePrefix + string.Join("+", codes);
        };
    }

    /// <summary>Compatible units compare without case, spaces and µ/μ.</summary>
    internal static string UnitKey(string unit)
    {
        var key = unit.Trim().Replace('µ', 'u').Replace('μ', 'u').ToUpperInvariant();
        // For example, "mcg/mL" becomes "UG/ML" and "µmol/l" becomes "UMOL/L".
        key = key.Replace("MCL", "UL", StringComparison.Ordinal)
            .Replace("MCG", "UG", StringComparison.Ordinal)
            .Replace("MCMOL", "UMOL", StringComparison.Ordinal);
        // A unit that is wholly one bracketed note, such as "{ratio}", or is "RATIO" or "1",
        // counts as no unit.
        return key is ['(', .., ')'] or ['{', .., '}'] && key.IndexOfAny(['(', '{'], 1) < 0 || key is "RATIO" or "1"
            ? string.Empty : key;
    }

    /// <summary>
    /// The most common text among the results that have one; ties go to the most
    /// recently recorded one.
    /// </summary>
    static string MostUsedSaid(HealthRecord[] results, Func<HealthRecord, string> text)
    {
        // Length is tested before trimming, so whitespace-only text counts and trims to an empty
        // string.
        var saying = results.Where(result => text(result).Length > 0).ToArray();
        return saying.Length == 0 ? string.Empty : MostUsed(saying, result => text(result).Trim());
    }

    /// <summary>
    /// First() throws on an empty array; both callers pass at least one result.
    /// </summary>
    static string MostUsed(HealthRecord[] results, Func<HealthRecord, string> text) => results
        .Select((result, index) => (Text: text(result), result.Day, index))
        .GroupBy(item => item.Text, StringComparer.Ordinal)
        .OrderByDescending(group => group.Count())
        .ThenByDescending(group => group.Max(item => item.Day))
        .ThenByDescending(group => group.Max(item => item.index))
        .First().Key;

    /// <summary>
    /// The latest normal range among the results, and whether the ranges differ
    /// between results. An empty range counts as none.
    /// </summary>
    static ((double Lower, double Upper)? Range, bool Varies) LatestRange(HealthRecord[] results)
    {
        var ranged = results.Where(result => result is { NormalLow: not null } or { NormalHigh: not null })
            .OrderBy(result => result.Day).ThenBy(result => result.Moment).ToArray();
        if (ranged.Length == 0)
        {
            return (null, false);
        }
        var latest = NormalRangeOf(ranged[^1]);
        var varies = ranged.Select(NormalRangeOf).Distinct().Skip(1).Any();
        // For example, low 70 and high 99 give (70, 99), and only a high of 5 gives (-∞, 5). Equal
        // or reversed bounds count as no range.
        return latest.Upper > latest.Lower ? (latest, varies) : (null, false);
    }

    internal static (double Lower, double Upper) NormalRangeOf(HealthRecord result) =>
        (result.NormalLow ?? double.NegativeInfinity, result.NormalHigh ?? double.PositiveInfinity);
}
