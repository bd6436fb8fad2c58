using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Valdetec.Desktop.Charts;

/// <summary>The resource-derived look every chart paints with. Every colour is read from the
/// Valdetec design system — the same keys the rest of the dashboard uses — so a chart changes
/// mood with the theme and never hard-codes one. The series colours are the recovery-state scale,
/// lifted by intensity and leading with the userset accent; the surface
/// colours are the neutrals, so the plot recedes and the data leads.</summary>
public sealed record ChartPalette(
    IBrush Surface,
    IBrush Raised,
    IBrush TextPrimary,
    IBrush TextSecondary,
    IBrush Grid,
    IBrush Axis,
    IBrush Hover,
    IReadOnlyList<Color> Series,
    FontFamily Font)
{
    // The series slots, and what each means. A chart that needs a specific stage colour reaches by
    // role rather than counting into the series list — the charts differ in how many slots they take.
    public const int Main = 0;

    /// <summary>
    /// These values index Series, which follows SeriesKeys order, so reordering the keys changes
    /// what each slot means.
    /// </summary>
    public const int SleepDeep = 1;
    public const int SleepCore = 2;
    public const int SleepRem = 3;
    public const int SleepAwake = 4;

    /// <summary>The brush of one series slot — the midpoint-family mark colour that carries the
    /// series through its line, its bars and its dots. Clamps so a count above the colours still has
    /// an answer.</summary>
    public IBrush SeriesBrush(int slot) => new SolidColorBrush(
        Series[System.Math.Clamp(slot, 0, Series.Count - 1)]);

    /// <summary>The same palette with the main series slot recoloured when the chart carries its own
    /// colour — a metric's series is its own clinical colour, not the accent. Asking for nothing
    /// leaves it untouched.</summary>
    public ChartPalette WithMain(Color? main) => main is not { } colour ? this : this with
    {
        Series = new List<Color>(Series)
        {
            [Main] = colour,
        },
    };

    /// <summary>Reads the live palette out of a resource host — a view passes itself, so a re-themed
    /// app repaints the next time a chart draws. A missing key falls through to the app level and
    /// then to a neutral, so a chart can never be left black.</summary>
    public static ChartPalette For(IResourceHost? host, ThemeVariant theme)
    {
        // Any brush resource is kept as it is; a missing key or a value that is not a brush gets a
        // solid fallback.
        IBrush Brush(string key, Color fallback) => Find(host, theme, key) as IBrush
                                                    ?? new SolidColorBrush(fallback);
        // Only a solid-colour brush yields a hue; a bare Color resource or a gradient falls back.
        Color Hue(string key, Color fallback) => Find(host, theme, key) is ISolidColorBrush brush
            ? brush.Color : fallback;

        // The cool, wet end of the scale — and it leads: the blue-green produces the highest
        // saturation before hue error and never touches the amber-red end, which stays the bad end.
        var series = new List<Color>();
        // There is one entry per key, so a palette built here always has five series colours.
        foreach (var key in SeriesKeys)
        {
            // Every slot shares this fallback, so without resources all series paint in one
            // colour.
            series.Add(Hue(key, Color.Parse("#0A8F88")));
        }

        // The arguments are positional, so Grid takes BorderSubtle and Axis takes BorderStrong.
        return new ChartPalette(
            Brush("SurfaceBackground", Colors.White),
            Brush("SurfaceAlt", Color.Parse("#EFEDE8")),
            Brush("TextPrimary", Color.Parse("#1D211F")),
            Brush("TextSecondary", Color.Parse("#5F6762")),
            Brush("BorderSubtle", Color.Parse("#D9D4CB")),
            Brush("BorderStrong", Color.Parse("#B8B0A4")),
            Brush("HoverOverlay", Color.Parse("#0F1D211F")),
            series,
            Find(host, theme, "UiFont") as FontFamily ?? FontFamily.Default);
    }

    /// <summary>The series tokens, in draw order.</summary>
    private static readonly string[] SeriesKeys =
    [
        "ChartSeries",
        "ChartSleepDeep",
        "ChartSleepCore",
        "ChartSleepRem",
        "ChartSleepAwake",
    ];

    private static object? Find(IResourceHost? host, ThemeVariant theme, string key)
    {
        // The host is searched first, so its keys win over application-level ones.
        if (host is not null && host.TryFindResource(key, theme, out var value))
        {
            return value;
        }

        // The null-conditional yields a bool?, so comparing with true treats a missing Application
        // as not found.
        return Application.Current?.TryGetResource(key, theme, out var app ) == true ? app : null;
    }
}
