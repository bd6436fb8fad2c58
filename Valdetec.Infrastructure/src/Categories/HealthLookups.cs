/*
 * Builds in-memory lookup tables from a records database and an optional sources database, then
 * answers per-provenance questions about source name, version, device description, time zone and
 * priority rank. LoadAsync reads every provenance row first, turning each time zone name into an
 * index into a shared zone list, and then loads sources, devices and per-data-type source order.
 * If that second load throws a SqliteException, all source-derived tables are cleared, so name,
 * device and rank lookups fall back to empty strings and int.MaxValue. Provenance-keyed accessors
 * return such defaults for unknown ids instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

internal sealed class HealthLookups
{
    private readonly Dictionary<long, Provenance> _provenances = new();
    private readonly Dictionary<long, (string Name, long LogicalSource)> _sources = new();
    private readonly Dictionary<long, string> _devices = new();
    /// <summary>
    /// Maps data type to logical source id to that source's position in logical_source_order, with
    /// 0 being the first row.
    /// </summary>
    private readonly Dictionary<int, Dictionary<long, int>> _ranks = new();
    /// <summary>
    /// Index 0 is the local zone, used for empty or unresolvable names; ZoneIndex appends each
    /// newly resolved zone after it.
    /// </summary>
    private readonly List<TimeZoneInfo> _zones = [TimeZoneInfo.Local];
    /// <summary>
    /// Caches each zone name, including ones that failed to resolve and map to 0, so the system
    /// lookup runs once per distinct name.
    /// </summary>
    private readonly Dictionary<string, int> _zoneIndexes = new(StringComparer.Ordinal);

    /// <summary>
    /// Set true only by a completed sources load that found at least one order row; reset to false
    /// when that load fails.
    /// </summary>
    internal bool SourcePriorityKnown { get; private set; }

    /// <summary>
    /// Two-step join from provenance to source id to source name; empty when either step misses.
    /// </summary>
    internal string SourceName(long provenance) =>
        _provenances.TryGetValue(provenance, out var row) && _sources.TryGetValue(row.Source, out var source)
            ? source.Name
            : string.Empty;

    internal string SourceVersion(long provenance) =>
        _provenances.TryGetValue(provenance, out var row) ? row.SourceVersion : string.Empty;

    internal string Device(long provenance) =>
        _provenances.TryGetValue(provenance, out var row) && _devices.TryGetValue(row.Device, out var device)
            ? device
            : string.Empty;

    internal int Zone(long provenance) =>
        _provenances.TryGetValue(provenance, out var row) ? row.Zone : 0;

    /// <summary>
    /// The offset is taken at the given instant, so daylight saving applies per value; zone should
    /// be an index from Zone, and 0 is returned when the seconds give no instant.
    /// </summary>
    internal double UtcOffsetSeconds(int zone, double appleSeconds)
    {
        if (SimpleCategoryDatabase.AppleSeconds(appleSeconds) is not { } instant)
        {
            return 0;
        }

        return _zones[zone].GetUtcOffset(instant).TotalSeconds;
    }

    /// <summary>
    /// Lower means higher priority; a source with no order row gets int.MaxValue and sorts after
    /// every ranked one.
    /// </summary>
    internal int Rank(int dataType, long provenance)
    {
        if (_provenances.TryGetValue(provenance, out var row)
            && _sources.TryGetValue(row.Source, out var source)
            && _ranks.TryGetValue(dataType, out var ranks)
            && ranks.TryGetValue(source.LogicalSource, out var rank))
        {
            return rank;
        }

        return int.MaxValue;
    }

    internal static async Task<HealthLookups> LoadAsync(
        ReadOnlyConnectionFactory records,
        ReadOnlyConnectionFactory? sources,
        CancellationToken cancellationToken)
    {
        var lookups = new HealthLookups();
        await using var connection = await records.OpenAsync(cancellationToken).ConfigureAwait(false);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ROWID, source_id, device_id, source_version, tz_name FROM data_provenances";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Null source and device ids are stored as 0 and a null zone name becomes zone 0.
                lookups._provenances[reader.GetInt64(0)] = new Provenance(
                    reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
                    reader.IsDBNull(2) ? 0 : reader.GetInt64(2),
                    reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    lookups.ZoneIndex(reader.IsDBNull(4) ? null : reader.GetString(4)));
            }
        }

        if (sources is not null)
        {
            try
            {
                await lookups.LoadSourcesAsync(sources, cancellationToken).ConfigureAwait(false);
            }
            catch (SqliteException)
            {
                // Discards whatever the failed load had already added, so source data is all or
                // nothing.
                lookups._sources.Clear();
                lookups._devices.Clear();
                lookups._ranks.Clear();
                lookups.SourcePriorityKnown = false;
            }
        }

        return lookups;
    }

    private async Task LoadSourcesAsync(ReadOnlyConnectionFactory sources, CancellationToken cancellationToken)
    {
        await using var connection = await sources.OpenAsync(cancellationToken).ConfigureAwait(false);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ROWID, name, logical_source_id FROM sources";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                _sources[reader.GetInt64(0)] = (
                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    reader.IsDBNull(2) ? 0 : reader.GetInt64(2));
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT ROWID, name, manufacturer, model, hardware, software FROM source_devices";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string Text(int ordinal) => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
                var text = DeviceText(Text(1), Text(2), Text(3), Text(4), Text(5));
                // Devices with no usable field are left out, so Device returns an empty string for
                // them.
                if (text.Length > 0)
                {
                    _devices[reader.GetInt64(0)] = text;
                }
            }
        }

        using (var command = connection.CreateCommand())
        {
            // Sorting by ROWID within each data type makes table row order the priority order.
            command.CommandText = "SELECT data_type, logical_source FROM logical_source_order ORDER BY data_type, ROWID";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var dataType = reader.GetInt32(0);
                if (!_ranks.TryGetValue(dataType, out var ranks))
                {
                    _ranks[dataType] = ranks = new Dictionary<long, int>();
                }

                // ranks.Count is the next free position and TryAdd keeps the first one for a
                // repeated source: rows (5,A),(5,B),(5,A) give A=0, B=1, and the third row is
                // ignored.
                ranks.TryAdd(reader.GetInt64(0 + 1), ranks.Count);
            }
        }

        SourcePriorityKnown = _ranks.Count > 0;
    }

    private static string DeviceText(string name, string manufacturer, string model, string hardware, string software)
    {
        var parts = new List<string>(5);
        Add("name", name);
        Add("manufacturer", manufacturer);
        Add("model", model);
        Add("hardware", hardware);
        Add("software", software);
        // Example: name "Watch" and model "X" with the rest empty give "<<HKDevice>, name:Watch,
        // model:X>".
        return parts.Count == 0 ? string.Empty : "<<HKDevice>, " + string.Join(", ", parts) + ">";

        void Add(string label, string value)
        {
            // Blank values and the unknown-device placeholder are skipped rather than written as
            // labels with no content.
            if (!string.IsNullOrWhiteSpace(value) && value is not ("<<UnknownDevice>>"))
            {
                parts.Add(label + ":" + value);
            }
        }
    }

    private int ZoneIndex(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return 0;
        }

        if (_zoneIndexes.TryGetValue(name, out var index))
        {
            return index;
        }

        // A name the system cannot resolve falls back to the local zone at index 0 and is still
        // cached.
        index = 0;
        if (TimeZoneInfo.TryFindSystemTimeZoneById(name, out var zone))
        {
            index = _zones.Count;
            _zones.Add(zone);
        }

        _zoneIndexes[name] = index;
        return index;
    }

    /// <summary>
    /// Source and Device are row ids into the sources and devices tables; Zone is an index into the
    /// zone list.
    /// </summary>
    internal readonly record struct Provenance(
        long Source,
        long Device,
        string SourceVersion,
        int Zone);
}
