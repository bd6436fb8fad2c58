using System.Collections.Concurrent;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Valdetec.Desktop.ViewModels;

/// <summary>The same colours as a calendar, decoded once.</summary>
public sealed record CalendarColors(Color Color, IBrush Accent, IBrush Soft);

/// <summary>
/// The colour to draw a calendar with, derived in exactly one place.
/// </summary>
/// <remarks>
/// Parsing it once, keyed by that exact hex, means everything that draws a calendar uses the
/// same colour by construction.
/// </remarks>
internal static class CalendarPalette
{
    /// <summary>
    /// Keyed by the parsed colour as eight hex digits, so "ff3b30" and "#FF3B30" share one entry
    /// ("#FFFF3B30"). Without a readable hex, the calendar name is the key.
    /// </summary>
    public static CalendarColors For(string? hex, string calendarName)
    {
        var key = TryParse(hex, out var stored) ? "#" + stored.ToUInt32().ToString("X8", CultureInfo.InvariantCulture) : "name:" + calendarName;
        // Under a race the factory can run more than once. Each run gives equal colours, and only
        // one result is kept.
        return Cache.GetOrAdd(key, (_) => Create(TryParse(hex, out var stored) ? stored : FallbackFor(calendarName)));
    }

    /// <summary>
    /// The colour exactly as the calendar provider reported it.
    /// </summary>
    internal static bool TryParse(string? hex, out Color color)
    {
        color = default;
        if (hex is null) return false;

        var digits = hex.Trim().TrimStart('#');
        // Any length other than six or eight fails, so a three-digit shorthand falls back to the
        // name colour. Only the first six digits are read.
        if (digits.Length is not (6 or 8) || !uint.TryParse(digits.AsSpan(0, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) return false;

        // iCloud sends eight, with the alpha byte appended on the wrong end.
        color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }

    /// <summary>
    /// Lightens or darkens a colour until it reads against the surface it sits on.
    /// </summary>
    /// <remarks>
    /// Only extreme luminance is moved. A muted source is the calendar's own deliberate choice
    /// and stays; it is merely kept from being unreadable. Saturation is floored separately,
    /// because adding lightness alone rinses a calendar out into a pastel.
    /// </remarks>
    internal static Color Readable(Color color)
    {
        var hsl = color.ToHsl();
        // Near-greys (saturation under 0.15) stay grey. Anything more coloured is floored at 0.45.
        // Lightness 0.9 clamps to 0.6, and 0.1 clamps to 0.42.
        var saturation = hsl.S < 0.15 ? hsl.S : Math.Max(hsl.S, 0.45);
        return HslColor.ToRgb(hsl.H, saturation, Math.Clamp(hsl.L, 0.42, 0.6));
    }

    /// <summary>
    /// Deterministic, so a calendar that arrives without a colour does not wear a new one
    /// every launch.
    /// </summary>
    private static Color FallbackFor(string name)
    {
        var index = 0;
        // Case-insensitive, so renaming "work" to "Work" keeps its colour. Overflow wraps
        // silently.
        foreach (var character in name) index = (index * 31) + char.ToUpperInvariant(character);
        // The uint cast keeps a wrapped negative hash in range.
        return Color.Parse(Fallback[(int)((uint)index % (uint)Fallback.Length)]);
    }

    private static CalendarColors Create(Color stored)
    {
        var readable = Readable(stored);
        // The soft brush is the same colour at alpha 56 of 255, about 22%.
        return new(
            readable,
            new ImmutableSolidColorBrush(readable),
            new ImmutableSolidColorBrush(Color.FromArgb(56, readable.R, readable.G, readable.B)));
    }

    // Apple's own system colours.
    private static readonly string[] Fallback = ["#FF3B30", "#FF9500", "#FFCC00", "#34C759", "#007AFF", "#AF52DE", "#A2845E"];

    /// <summary>
    /// Ignoring case matches the name hash. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CalendarColors> Cache = new(StringComparer.OrdinalIgnoreCase);
}
