using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Valdetec.Core.Categories;

/// <summary>
/// Resolves calendar time-zone identifiers, caching the results, and converts
/// instants for display. An unknown identifier resolves to no zone.
/// </summary>
public static class CalendarTimeZones
{
    /// <summary>Identifier marking a floating calendar time, which resolves to no zone.</summary>
    public const string Floating = "_float";

    /// <summary>
    /// Null results are cached too, so an unknown id is resolved only once. Keys are trimmed and
    /// case-sensitive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, System.TimeZoneInfo?> Resolved =
        new(StringComparer.Ordinal);

    public static bool TryFind(string? id, [NotNullWhen(true)] out System.TimeZoneInfo? zone)
    {
        zone = null;
        // Blank and floating ids return before the cache, so they never add entries.
        if (string.IsNullOrWhiteSpace(id) || string.Equals(id, Floating, StringComparison.Ordinal))
            return false;
        zone = Resolved.GetOrAdd(id.Trim(), Resolve);
        return zone is not null;
    }

    /// <summary>
    /// Converts an unspecified wall-clock value into a UTC instant for the named
    /// zone, choosing the larger offset for an ambiguous time.
    /// </summary>
    public static DateTimeOffset ToInstant(DateTime local, System.TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Unspecified kind makes the zone methods read the value as this zone's wall clock, not as
        // UTC or machine-local time.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        TimeSpan offset;
        // For a time skipped by a clock change, the earlier offset is used. The date guard keeps
        // AddHours from going below DateTime.MinValue.
        if (zone.IsInvalidTime(local))
        {
            // A skipped local time takes the offset in force twelve hours earlier.
            offset = zone.GetUtcOffset(local.Ticks > DateTime.MinValue.Ticks + 864000000000L ? local.AddHours(-12) : local);
        }
        else if (zone.IsAmbiguousTime(local))
        {
            // The larger offset picks the first occurrence. For 1:30 with offsets -4 and -5 it
            // takes -4, giving 5:30 UTC.
            offset = zone.GetAmbiguousTimeOffsets(local).Max();
        }
        else
        {
            offset = zone.GetUtcOffset(local);
        }

        // If the shifted ticks fall outside the DateTimeOffset range, the wall-clock ticks are
        // used as UTC unchanged.
        long ticks = local.Ticks - offset.Ticks;
        return ticks >= DateTimeOffset.MinValue.UtcTicks && ticks <= DateTimeOffset.MaxValue.UtcTicks
            ? new DateTimeOffset(ticks, TimeSpan.Zero)
            : new DateTimeOffset(local.Ticks, TimeSpan.Zero);
    }

    /// <summary>Converts an instant to the zone's wall-clock time for presentation.</summary>
    public static DateTime ToLocal(DateTimeOffset instant, System.TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Clamping keeps instants near the range ends from throwing when the offset is added.
        long ticks = instant.UtcTicks + zone.GetUtcOffset(instant).Ticks;
        return new DateTime(
            System.Math.Clamp(ticks, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks),
            DateTimeKind.Unspecified);
    }

    private static System.TimeZoneInfo? Resolve(string id)
    {
        if (id is "UTC" or "GMT" or "Etc/UTC" or "Etc/GMT" or "Z")
            return System.TimeZoneInfo.Utc;
        if (System.TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone))
            return zone;
        // IANA ids the host cannot find directly are retried through their Windows equivalents.
        return System.TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows)
            && System.TimeZoneInfo.TryFindSystemTimeZoneById(windows, out zone)
            ? zone
            : null;
    }
}
