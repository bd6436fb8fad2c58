using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Valdetec.Desktop.Controls;

/// <summary>
/// Resolves the app's own theme resources into brushes, colours and a font,
/// so the Space view can read them outside XAML's static resource lookup.
/// Each value falls back to a fixed light or dark colour when its resource
/// is not found.
/// </summary>
public sealed record SpaceTheme(
    Color SurfaceColour,
    IBrush TextPrimary,
    IBrush TextSecondary,
    IBrush Accent,
    IBrush TooltipBackground,
    IPen TooltipBorder,
    IBrush TooltipText,
    IBrush TooltipSecondary,
    IBrush CentreFill,
    FontFamily Font)
{
    /// <summary>
    /// Resolves every Space palette key against <paramref name="host"/>'s
    /// effective value for the supplied theme variant.
    /// </summary>
    public static SpaceTheme For(IResourceHost host, ThemeVariant theme)
    {
        // Only the exact Dark variant picks the dark fallbacks; Default, Light and any other
        // variant get the light ones.
        bool dark = theme == ThemeVariant.Dark;

        IBrush tooltipText = Brush("ToolTipForeground", dark ? "#F2F2F0" : "#1D211F", host, theme);

        // The border brush goes through ToImmutable because ImmutablePen takes only an immutable
        // brush.
        return new SpaceTheme(
            SurfaceColour: Colour("SurfaceBackground", dark ? "#1C1E20" : "#FFFFFF", host, theme),
            TextPrimary: Brush("TextPrimary", dark ? "#F2F2F0" : "#1D211F", host, theme),
            TextSecondary: Brush("TextSecondary", dark ? "#A9AFAB" : "#5F6762", host, theme),
            Accent: Brush("AccentBrush", dark ? "#5FD1C8" : "#087F7A", host, theme),

            TooltipBackground: Brush("ToolTipBackground", dark ? "#26292C" : "#FFFFFF", host, theme),
            TooltipBorder: new ImmutablePen(
                Brush("ToolTipBorderBrush", dark ? "#3A3E42" : "#D9D4CB", host, theme).ToImmutable()),
            TooltipText: tooltipText,
            TooltipSecondary: Brush("TextSecondary", dark ? "#A9AFAB" : "#5F6762", host, theme),

            CentreFill: Brush("SurfaceAlt", dark ? "#26292C" : "#EFEDE8", host, theme),

            Font: Resource("UiFont", host, theme) as FontFamily ?? FontFamily.Default);
    }

    private static object? Resource(string key, IResourceHost host, ThemeVariant theme)
        => host.TryFindResource(key, theme, out object? value) ? value : null;

    /// <summary>
    /// A resource of any non-brush type, such as a Color, counts as missing and the fallback brush
    /// is built.
    /// </summary>
    private static IBrush Brush(string key, string fallback, IResourceHost host, ThemeVariant theme)
        => Resource(key, host, theme) as IBrush ?? new ImmutableSolidColorBrush(Color.Parse(fallback));

    private static Color Colour(string key, string fallback, IResourceHost host, ThemeVariant theme)
    {
        // Only a solid colour brush yields a colour, so a gradient brush or a bare Color resource
        // under this key falls back.
        if (Resource(key, host, theme) is ISolidColorBrush solid)
        {
            return solid.Color;
        }

        return Color.Parse(fallback);
    }
}
