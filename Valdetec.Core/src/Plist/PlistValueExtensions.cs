namespace Valdetec.Core.Plist;

/// <summary>
/// Null-tolerant accessors over <see cref="PlistValue"/>: each returns null when the value is absent
/// or of another kind, so lookups can be chained, e.g. <c>root.Get("$top").Get("root")</c>.
/// </summary>
public static class PlistValueExtensions
{
    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>The value under <paramref name="key"/> when <paramref name="value"/> is a dictionary.</summary>
    public static PlistValue? Get(this PlistValue? value, string key) =>
        value is PlistDict dict && dict.Items.TryGetValue(key, out var item) ? item : null;

    public static string? AsString(this PlistValue? value) => (value as PlistString)?.Value;

    public static long? AsInteger(this PlistValue? value) => (value as PlistInteger)?.Value;

    /// <summary>A real, or an integer widened to a real.</summary>
    public static double? AsReal(this PlistValue? value) => value switch
    {
        PlistReal real => real.Value,
        PlistInteger integer => integer.Value,
        _ => null,
    };

    public static bool? AsBool(this PlistValue? value) => (value as PlistBool)?.Value;

    public static ReadOnlyMemory<byte>? AsData(this PlistValue? value) => (value as PlistData)?.Bytes;

    public static IReadOnlyList<PlistValue>? AsArray(this PlistValue? value) => (value as PlistArray)?.Items;

    public static IReadOnlyDictionary<string, PlistValue>? AsDict(this PlistValue? value) => (value as PlistDict)?.Items;

    /// <summary>
    /// Seconds since 2001-01-01 UTC as a date; null when not finite or outside the range of
    /// <see cref="DateTimeOffset"/>.
    /// </summary>
    public static DateTimeOffset? FromAppleSeconds(this double seconds)
    {
        if (!double.IsFinite(seconds)) return null;
        var ticks = seconds * TimeSpan.TicksPerSecond;
        if (ticks < (DateTimeOffset.MinValue - AppleEpoch).Ticks || ticks > (DateTimeOffset.MaxValue - AppleEpoch).Ticks)
            return null;
        return AppleEpoch.AddTicks((long)ticks);
    }
}
