/*
 * Holds eight fixed colour schemes, four light and four dark, and turns a chosen scheme into the
 * resource dictionary the Avalonia UI reads. Find looks a scheme up by id within one mode, using a
 * case-sensitive ordinal comparison, and falls back to that mode's default for an unknown or null
 * id. Build goes through BrushKeys and makes one SolidColorBrush per key from the scheme's
 * colours, then adds the scrollbar thumb colour and a hero gradient. Hero gets the gradient by
 * darkening the accent fill step by step until a white-on-band contrast test passes. Apply builds
 * the dictionaries for a light and a dark scheme, installs them as the application's two theme
 * variants, and also copies each accent into the Fluent theme palette when one is present.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The four light and four dark colour schemes, as colours, and the resource dictionary each one becomes.
/// This is the one place a colour is written down; views and viewmodels only ever use the
/// resource keys, which is what makes swapping a scheme complete.
/// </summary>
public static class ColorSchemes
{
    /// <summary>
    /// Build stores a raw Color under this key, not a brush, so anything that reads it must expect
    /// a Color; it takes the scheme's ControlBorder value.
    /// </summary>
    public const string ScrollBarThumbColorKey = "ScrollBarThumbBackgroundColor";
    /// <summary>
    /// Build stores the diagonal LinearGradientBrush from Hero under this key, so every scheme gets
    /// its own gradient without writing any hero colours by hand.
    /// </summary>
    public const string HeroKey = "HeroBrush";

    // Each scheme's accent is a family: a bright border/selection/ring tone, a
    // deeper control fill for white text, an on-tints label and soft tints to
    // match, the way a platform dictionary does it.

    /// <summary>Apple's blue on neutral greys. The default light scheme.</summary>
    public static ColorScheme LightBlue { get; } = new(
        "light-blue", "Blue", false,
        "Apple's blue on neutral greys. Blue means you can act on it; green, orange and red keep their meaning.",
        new ColorSchemeColors
        {
            Page = C("#F5F5F7"), Surface = C("#FFFFFF"), SurfaceAlt = C("#F0F0F3"),
            Sidebar = C("#EBEBEF"), Popup = C("#FFFFFF"),
            BorderSubtle = C("#D5D5DA"), BorderStrong = C("#B4B4BC"),
            TextPrimary = C("#1D1D1F"), TextSecondary = C("#5C5C64"), TextInverse = C("#FFFFFF"),
            ControlFill = C("#FFFFFF"), ControlFillHover = C("#F3F3F6"), ControlFillPressed = C("#EAEAEE"),
            ControlStroke = C("#B9B9C0"), ControlStrokeHover = C("#94949C"), ControlStrokeDisabled = C("#D9D9DE"),
            ControlBorder = C("#86868F"),
            HoverOverlay = C("#0F1D1D1F"), PressedOverlay = C("#1A1D1D1F"),
            Scrim = C("#59101012"), BarTrack = C("#E3E3E8"),
            ToolTipBackground = C("#2C2C2E"), ToolTipForeground = C("#FFFFFF"), ToolTipBorder = C("#2C2C2E"),
            Accent = C("#0066CC"), AccentHover = C("#0058B0"), AccentPressed = C("#004A94"),
            AccentOnSoft = C("#0058B0"), AccentSoft = C("#DCE7FA"), AccentSoftStrong = C("#C7DAF7"),
            CheckedFill = C("#DCE7FA"), CheckedFillHover = C("#C7DAF7"),
            AccentFill = C("#0066CC"), AccentFillHover = C("#0058B0"), AccentFillPressed = C("#004A94"),
            OnAccentFill = C("#FFFFFF"),
            Success = C("#1E7B39"), SuccessOnSoft = C("#19662F"), SuccessSoft = C("#E2F3E6"),
            Warning = C("#975A00"), WarningOnSoft = C("#844E00"), WarningSoft = C("#FFF0C2"),
            Danger = C("#C42B25"), DangerOnSoft = C("#AE241F"), DangerSoft = C("#FADCDA"),
        });

    /// <summary>Valdetec's teal, deep and calm, on cool greys.</summary>
    public static ColorScheme LightTeal { get; } = new(
        "light-teal", "Teal", false,
        "Valdetec's teal, deep and calm, on cool greys, with a leaf green for things that are fine.",
        new ColorSchemeColors
        {
            Page = C("#F3F5F5"), Surface = C("#FFFFFF"), SurfaceAlt = C("#EDF1F0"),
            Sidebar = C("#E8EDEC"), Popup = C("#FFFFFF"),
            BorderSubtle = C("#D0D7D6"), BorderStrong = C("#AAB6B4"),
            TextPrimary = C("#142220"), TextSecondary = C("#52605D"), TextInverse = C("#FFFFFF"),
            ControlFill = C("#FFFFFF"), ControlFillHover = C("#F1F5F4"), ControlFillPressed = C("#E7EDEC"),
            ControlStroke = C("#B2BBB9"), ControlStrokeHover = C("#8B9795"), ControlStrokeDisabled = C("#D5DBDA"),
            ControlBorder = C("#7F8D8A"),
            HoverOverlay = C("#0F142220"), PressedOverlay = C("#1A142220"),
            Scrim = C("#59101412"), BarTrack = C("#E0E6E5"),
            ToolTipBackground = C("#26302F"), ToolTipForeground = C("#FFFFFF"), ToolTipBorder = C("#26302F"),
            Accent = C("#0B7570"), AccentHover = C("#09635F"), AccentPressed = C("#07524F"),
            AccentOnSoft = C("#08615D"), AccentSoft = C("#DDF1EE"), AccentSoftStrong = C("#C2E5E0"),
            CheckedFill = C("#DDF1EE"), CheckedFillHover = C("#C2E5E0"),
            AccentFill = C("#0B7570"), AccentFillHover = C("#09635F"), AccentFillPressed = C("#07524F"),
            OnAccentFill = C("#FFFFFF"),
            Success = C("#3D7A12"), SuccessOnSoft = C("#336610"), SuccessSoft = C("#EDF5D6"),
            Warning = C("#975A00"), WarningOnSoft = C("#844E00"), WarningSoft = C("#FFF0C2"),
            Danger = C("#C42B25"), DangerOnSoft = C("#AE241F"), DangerSoft = C("#FADCDA"),
        });

    /// <summary>An indigo deep enough for white text, on cool neutrals. Chosen for being
    /// furthest from green, orange and red, which are the only colours that carry meaning.</summary>
    public static ColorScheme LightIndigo { get; } = new(
        "light-indigo", "Indigo", false,
        "A deep indigo on cool greys, set furthest from the green, orange and red that carry meaning.",
        new ColorSchemeColors
        {
            Page = C("#F6F6F9"), Surface = C("#FFFFFF"), SurfaceAlt = C("#F0F0F5"),
            Sidebar = C("#EBEBF2"), Popup = C("#FFFFFF"),
            BorderSubtle = C("#D5D5DD"), BorderStrong = C("#B5B5C4"),
            TextPrimary = C("#1B1B23"), TextSecondary = C("#5A5A6E"), TextInverse = C("#FFFFFF"),
            ControlFill = C("#FFFFFF"), ControlFillHover = C("#F3F3F8"), ControlFillPressed = C("#EAEAF1"),
            ControlStroke = C("#B8B8C3"), ControlStrokeHover = C("#9393A2"), ControlStrokeDisabled = C("#D9D9E1"),
            ControlBorder = C("#878799"),
            HoverOverlay = C("#0F1B1B23"), PressedOverlay = C("#1A1B1B23"),
            Scrim = C("#59111118"), BarTrack = C("#E5E5EE"),
            ToolTipBackground = C("#2A2A35"), ToolTipForeground = C("#FFFFFF"), ToolTipBorder = C("#2A2A35"),
            Accent = C("#4F46E5"), AccentHover = C("#4338CA"), AccentPressed = C("#3730A3"),
            AccentOnSoft = C("#4338CA"), AccentSoft = C("#ECECFE"), AccentSoftStrong = C("#DCDBFD"),
            CheckedFill = C("#ECECFE"), CheckedFillHover = C("#DCDBFD"),
            AccentFill = C("#4F46E5"), AccentFillHover = C("#4338CA"), AccentFillPressed = C("#3730A3"),
            OnAccentFill = C("#FFFFFF"),
            Success = C("#1E7B39"), SuccessOnSoft = C("#19662F"), SuccessSoft = C("#E2F3E6"),
            Warning = C("#975A00"), WarningOnSoft = C("#844E00"), WarningSoft = C("#FFF0C2"),
            Danger = C("#C42B25"), DangerOnSoft = C("#AE241F"), DangerSoft = C("#FADCDA"),
        });

    /// <summary>Pure black and white with one strong accent, every colour at 7:1 or more.</summary>
    public static ColorScheme LightContrast { get; } = new(
        "light-contrast", "High contrast", false,
        "Black text on white, dark outlines on every card and control, and every colour at 7:1 or more.",
        new ColorSchemeColors
        {
            Page = C("#FFFFFF"), Surface = C("#FFFFFF"), SurfaceAlt = C("#F0F0F0"),
            Sidebar = C("#F0F0F0"), Popup = C("#FFFFFF"),
            BorderSubtle = C("#767676"), BorderStrong = C("#3B3B3B"),
            TextPrimary = C("#000000"), TextSecondary = C("#333333"), TextInverse = C("#FFFFFF"),
            ControlFill = C("#FFFFFF"), ControlFillHover = C("#EBEBEB"), ControlFillPressed = C("#DCDCDC"),
            ControlStroke = C("#3B3B3B"), ControlStrokeHover = C("#000000"), ControlStrokeDisabled = C("#9A9A9A"),
            ControlBorder = C("#3B3B3B"),
            HoverOverlay = C("#14000000"), PressedOverlay = C("#26000000"),
            Scrim = C("#80000000"), BarTrack = C("#D0D0D0"),
            ToolTipBackground = C("#000000"), ToolTipForeground = C("#FFFFFF"), ToolTipBorder = C("#000000"),
            Accent = C("#0037A8"), AccentHover = C("#002C87"), AccentPressed = C("#00226A"),
            AccentOnSoft = C("#002C87"), AccentSoft = C("#E1EAFF"), AccentSoftStrong = C("#C7D6FF"),
            CheckedFill = C("#E1EAFF"), CheckedFillHover = C("#C7D6FF"),
            AccentFill = C("#0037A8"), AccentFillHover = C("#002C87"), AccentFillPressed = C("#00226A"),
            OnAccentFill = C("#FFFFFF"),
            Success = C("#0B6623"), SuccessOnSoft = C("#09561D"), SuccessSoft = C("#DDF2E2"),
            Warning = C("#7A4600"), WarningOnSoft = C("#6B3D00"), WarningSoft = C("#FFEBC7"),
            Danger = C("#A8001A"), DangerOnSoft = C("#960017"), DangerSoft = C("#FFE0E0"),
        });

    /// <summary>Apple's blue on graphite. The default dark scheme.</summary>
    public static ColorScheme DarkBlue { get; } = new(
        "dark-blue", "Blue", true,
        "Apple's blue on graphite. Blue means you can act on it; green, orange and red keep their meaning.",
        new ColorSchemeColors
        {
            Page = C("#121214"), Surface = C("#1C1C1F"), SurfaceAlt = C("#26262A"),
            Sidebar = C("#17171A"), Popup = C("#26262A"),
            BorderSubtle = C("#38383D"), BorderStrong = C("#4B4B52"),
            TextPrimary = C("#F5F5F7"), TextSecondary = C("#A9A9B1"), TextInverse = C("#121214"),
            ControlFill = C("#26262A"), ControlFillHover = C("#303035"), ControlFillPressed = C("#222226"),
            ControlStroke = C("#4B4B51"), ControlStrokeHover = C("#67676E"), ControlStrokeDisabled = C("#36363B"),
            ControlBorder = C("#707079"),
            HoverOverlay = C("#14FFFFFF"), PressedOverlay = C("#24FFFFFF"),
            Scrim = C("#A6000000"),
            BarTrack = C("#2C2C31"),
            ToolTipBackground = C("#34343A"), ToolTipForeground = C("#F5F5F7"), ToolTipBorder = C("#4B4B52"),
            Accent = C("#4DA2FF"), AccentHover = C("#6DB3FF"), AccentPressed = C("#3591F5"),
            AccentOnSoft = C("#6CB2FF"), AccentSoft = C("#172638"), AccentSoftStrong = C("#1E3550"),
            CheckedFill = C("#1E3550"), CheckedFillHover = C("#26436A"),
            AccentFill = C("#0A68D0"), AccentFillHover = C("#0B6FDD"), AccentFillPressed = C("#0A61C1"),
            OnAccentFill = C("#FFFFFF"),
            Success = C("#5BCB7B"), SuccessOnSoft = C("#5BCB7B"), SuccessSoft = C("#183323"),
            Warning = C("#F2B24E"), WarningOnSoft = C("#F2B24E"), WarningSoft = C("#3A2E0E"),
            Danger = C("#FF6E66"), DangerOnSoft = C("#FF7B74"), DangerSoft = C("#4A1C1D"),
        });

    /// <summary>Valdetec's teal on a deep green-grey dark scheme.</summary>
    public static ColorScheme DarkTeal { get; } = new(
        "dark-teal", "Teal", true,
        "Valdetec's teal on deep green-grey, with a leaf green for things that are fine.",
        new ColorSchemeColors
        {
            Page = C("#101414"), Surface = C("#191E1E"), SurfaceAlt = C("#232A29"),
            Sidebar = C("#141919"), Popup = C("#232A29"),
            BorderSubtle = C("#333A3A"), BorderStrong = C("#455150"),
            TextPrimary = C("#EEF3F2"), TextSecondary = C("#9EACAA"), TextInverse = C("#101414"),
            ControlFill = C("#232A29"), ControlFillHover = C("#2C3433"), ControlFillPressed = C("#1F2525"),
            ControlStroke = C("#434E4D"), ControlStrokeHover = C("#5C6B6A"), ControlStrokeDisabled = C("#303838"),
            ControlBorder = C("#6A7A78"),
            HoverOverlay = C("#14FFFFFF"), PressedOverlay = C("#24FFFFFF"),
            Scrim = C("#A6000000"),
            BarTrack = C("#2A3232"),
            ToolTipBackground = C("#2E3837"), ToolTipForeground = C("#EEF3F2"), ToolTipBorder = C("#455150"),
            Accent = C("#4CC2B7"), AccentHover = C("#66CDC3"), AccentPressed = C("#38AFA4"),
            AccentOnSoft = C("#5ACBC0"), AccentSoft = C("#13302D"), AccentSoftStrong = C("#1A423E"),
            CheckedFill = C("#1A423E"), CheckedFillHover = C("#22524D"),
            AccentFill = C("#0C7773"), AccentFillHover = C("#0D7F7A"), AccentFillPressed = C("#0B6F6B"),
            OnAccentFill = C("#FFFFFF"),
            Success = C("#A0D672"), SuccessOnSoft = C("#A0D672"), SuccessSoft = C("#22311A"),
            Warning = C("#F2B24E"), WarningOnSoft = C("#F2B24E"), WarningSoft = C("#3A2E0E"),
            Danger = C("#FF6E66"), DangerOnSoft = C("#FF7B74"), DangerSoft = C("#4A1C1D"),
        });

    /// <summary>A soft indigo on a blue-black dark scheme.</summary>
    public static ColorScheme DarkIndigo { get; } = new(
        "dark-indigo", "Indigo", true,
        "A soft indigo on blue-black, set furthest from the green, orange and red that carry meaning.",
        new ColorSchemeColors
        {
            Page = C("#121218"), Surface = C("#1B1B23"), SurfaceAlt = C("#25252F"),
            Sidebar = C("#16161D"), Popup = C("#25252F"),
            BorderSubtle = C("#373742"), BorderStrong = C("#484859"),
            TextPrimary = C("#F2F2F7"), TextSecondary = C("#A8A8BA"), TextInverse = C("#121218"),
            ControlFill = C("#25252F"), ControlFillHover = C("#2F2F3B"), ControlFillPressed = C("#212129"),
            ControlStroke = C("#4A4A58"), ControlStrokeHover = C("#666677"), ControlStrokeDisabled = C("#35353F"),
            ControlBorder = C("#6E6E82"),
            HoverOverlay = C("#14FFFFFF"), PressedOverlay = C("#24FFFFFF"),
            Scrim = C("#A6000000"),
            BarTrack = C("#2C2C38"),
            ToolTipBackground = C("#32323E"), ToolTipForeground = C("#F2F2F7"), ToolTipBorder = C("#484859"),
            Accent = C("#A5A1FF"), AccentHover = C("#B9B6FF"), AccentPressed = C("#9089F7"),
            AccentOnSoft = C("#B0ACFF"), AccentSoft = C("#22213F"), AccentSoftStrong = C("#2D2B56"),
            CheckedFill = C("#2D2B56"), CheckedFillHover = C("#37346A"),
            AccentFill = C("#5F57DC"), AccentFillHover = C("#675FDE"), AccentFillPressed = C("#564EDA"),
            OnAccentFill = C("#FFFFFF"),
            Success = C("#5BCB7B"), SuccessOnSoft = C("#5BCB7B"), SuccessSoft = C("#183323"),
            Warning = C("#F2B24E"), WarningOnSoft = C("#F2B24E"), WarningSoft = C("#3A2E0E"),
            Danger = C("#FF6E66"), DangerOnSoft = C("#FF7B74"), DangerSoft = C("#4A1C1D"),
        });

    /// <summary>All black and white, pure, with a strong accent.</summary>
    public static ColorScheme DarkContrast { get; } = new(
        "dark-contrast", "High contrast", true,
        "White text on black, light outlines on every card and control, and every colour at 7:1 or more.",
        new ColorSchemeColors
        {
            Page = C("#000000"), Surface = C("#0A0A0A"), SurfaceAlt = C("#1A1A1A"),
            Sidebar = C("#000000"), Popup = C("#1A1A1A"),
            BorderSubtle = C("#8A8A8A"), BorderStrong = C("#C8C8C8"),
            TextPrimary = C("#FFFFFF"), TextSecondary = C("#D6D6D6"), TextInverse = C("#000000"),
            ControlFill = C("#1A1A1A"), ControlFillHover = C("#262626"), ControlFillPressed = C("#111111"),
            ControlStroke = C("#A0A0A0"), ControlStrokeHover = C("#FFFFFF"), ControlStrokeDisabled = C("#555555"),
            ControlBorder = C("#A0A0A0"),
            HoverOverlay = C("#1FFFFFFF"), PressedOverlay = C("#33FFFFFF"),
            Scrim = C("#CC000000"),
            BarTrack = C("#3A3A3A"),
            ToolTipBackground = C("#1A1A1A"), ToolTipForeground = C("#FFFFFF"), ToolTipBorder = C("#FFFFFF"),
            Accent = C("#75B6FF"), AccentHover = C("#99C9FF"), AccentPressed = C("#5AA6FF"),
            AccentOnSoft = C("#99C9FF"), AccentSoft = C("#0D2A4D"), AccentSoftStrong = C("#143A66"),
            CheckedFill = C("#143A66"), CheckedFillHover = C("#1B4A80"),
            AccentFill = C("#75B6FF"), AccentFillHover = C("#99C9FF"), AccentFillPressed = C("#5AA6FF"),
            OnAccentFill = C("#000000"),
            Success = C("#6EE08F"), SuccessOnSoft = C("#6EE08F"), SuccessSoft = C("#0E3319"),
            Warning = C("#FFC85C"), WarningOnSoft = C("#FFC85C"), WarningSoft = C("#3D2D0A"),
            Danger = C("#FF7D75"), DangerOnSoft = C("#FF9C96"), DangerSoft = C("#3D0E0D"),
        });

    /// <summary>
    /// Static auto-property initialisers run in the order they appear in the source, so this list
    /// must stay below the four light schemes it names; placed above them, it would capture nulls.
    /// </summary>
    public static IReadOnlyList<ColorScheme> Light { get; } =
        new[] { LightBlue, LightTeal, LightIndigo, LightContrast };

    /// <summary>
    /// The same ordering rule holds here. These four dark schemes are the only ones Find searches
    /// when isDark is true.
    /// </summary>
    public static IReadOnlyList<ColorScheme> Dark { get; } =
        new[] { DarkBlue, DarkTeal, DarkIndigo, DarkContrast };

    /// <summary>
    /// Find returns this when no light scheme has the requested id, so it must always be one of the
    /// members of Light.
    /// </summary>
    public static ColorScheme DefaultLight => LightBlue;
    /// <summary>
    /// Find returns this when no dark scheme has the requested id; it is DarkBlue, the first entry
    /// in Dark.
    /// </summary>
    public static ColorScheme DefaultDark => DarkBlue;

    /// <summary>The scheme with this id among the light or dark ones, or that mode's default.</summary>
    public static ColorScheme Find(string id, bool isDark) =>
        (isDark ? Dark : Light).FirstOrDefault(scheme => string.Equals(scheme.Id, id, StringComparison.Ordinal))
        ?? (isDark ? DefaultDark : DefaultLight);

    /// <summary>
    /// The two ends of the hero gradient: the accent fill deepened until white labels,
    /// and the translucent chips on top of it, read at 4.6:1 or more.
    /// </summary>
    public static (Color Start, Color End) Hero(ColorScheme scheme)
    {
        // Fails before any colour maths runs, so a null scheme never reaches Colors.
        ArgumentNullException.ThrowIfNull(scheme);
        // The gradient comes from the deeper control fill, not the bright Accent, because that
        // fill is the tone meant to carry white text.
        var fill = scheme.Colors.AccentFill;
        // Darkening starts at 18%, so even a fill that already passes the test comes out visibly
        // deeper. For DarkBlue's AccentFill (10, 104, 208), the first candidate is (8, 85, 171).
        var amount = 0.18;
        // Raises the darkening by 0.02 each time the candidate still fails the contrast test. The
        // loop stops at the first amount that passes, or once the amount reaches about 0.7. In
        // that second case the last amount is used without being checked, so a very light fill may
        // still come out below the 4.6:1 target.
        while (amount < 0.7 && !WhiteLabelsRead(Deepen(fill, amount)))
            amount += 0.02;
        // The start is the first band that passes. The end is 22 points darker, which is at most
        // about 0.92, so Deepen's factor stays positive. Because the end is darker than the start,
        // white text keeps at least the start's contrast along the whole gradient.
        return (Deepen(fill, amount), Deepen(fill, amount + 0.22));
    }

    /// <summary>
    /// A band passes only if plain white text on it reaches 4.6:1, and if a translucent chip laid
    /// on the band also holds its own near-white label at 4.6:1. Both checks must pass.
    /// </summary>
    static bool WhiteLabelsRead(Color band)
    {
        // Models the chip as white at alpha 31 out of 255 laid over the band. Over a black band
        // this gives (31, 31, 31).
        var chip = Over(Color.FromArgb(31, 255, 255, 255), band);
        // Models the chip's label as white at alpha 224 laid over that chip. On the (31, 31, 31)
        // chip this gives 224 + 31 × 31/255 ≈ 227.8, which rounds to 228 per channel.
        var chipText = Over(Color.FromArgb(224, 255, 255, 255), chip);
        // The chip is lighter than the band, so its test is usually the harder of the two to pass.
        // Contrast is symmetric, so the order of its arguments does not matter.
        return Contrast(Colors.White, band) >= 4.6 && Contrast(chipText, chip) >= 4.6;
    }

    /// <summary>
    /// Alpha-composites one colour over another, channel by channel, using only the top colour's
    /// alpha. The under colour is treated as opaque, and the result is always fully opaque.
    /// </summary>
    static Color Over(Color top, Color under)
    {
        // Alpha 255 returns the top colour unchanged, and alpha 0 returns the under colour's RGB.
        var alpha = top.A / 255d;
        // Each weighted channel sum stays within 0 to 255, so rounding and the byte cast cannot
        // overflow.
        return Color.FromRgb(
            (byte)Math.Round(top.R * alpha + under.R * (1 - alpha)),
            (byte)Math.Round(top.G * alpha + under.G * (1 - alpha)),
            (byte)Math.Round(top.B * alpha + under.B * (1 - alpha)));
    }

    /// <summary>
    /// Contrast ratio of two colours, computed from their relative luminances. It ranges from 1,
    /// for equal luminance, to 21, for black against white.
    /// </summary>
    static double Contrast(Color a, Color b)
    {
        var first = Luminance(a);
        var second = Luminance(b);
        // Adding 0.05 to both sides keeps the ratio finite against pure black. White (1.0) against
        // black (0.0) gives 1.05 / 0.05 = 21.
        return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
    }

    /// <summary>
    /// Relative luminance on a 0 to 1 scale, from linearised sRGB channels. Alpha is ignored, so
    /// callers pass opaque colours that have already been composited.
    /// </summary>
    static double Luminance(Color color)
    {
        // Undoes the sRGB transfer curve for one channel, turning a 0 to 255 byte into a linear
        // light value between 0 and 1.
        static double Channel(byte value)
        {
            // Scales the byte to 0 to 1 before the curve is applied; 255 becomes 1.0.
            var v = value / 255d;
            // Below the 0.04045 threshold the curve is a straight line; above it, it is a 2.4
            // power. For example, 128/255 ≈ 0.502 gives about 0.216.
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        // The weights add up to 1, so white comes out as exactly 1.0. Green counts most, so a
        // change in the green channel moves the contrast far more than the same change in blue.
        return 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
    }

    /// <summary>
    /// Moves a colour toward black by scaling every channel by (1 − amount): 0 leaves it unchanged,
    /// and 0.5 halves each channel. The result is opaque whatever the input's alpha, and Hero only
    /// passes amounts between 0.18 and about 0.92.
    /// </summary>
    static Color Deepen(Color color, double amount) => Color.FromRgb(
        (byte)Math.Round(color.R * (1 - amount)),
        (byte)Math.Round(color.G * (1 - amount)),
        (byte)Math.Round(color.B * (1 - amount)));

    /// <summary>The resource dictionary a scheme becomes: a brush for every key, the
    /// scrollbar thumb colour and the hero gradient.</summary>
    public static ResourceDictionary Build(ColorScheme scheme)
    {
        // Rejects null up front, before an empty dictionary is made or any colour delegate runs.
        ArgumentNullException.ThrowIfNull(scheme);
        // Each call returns a new dictionary, so the dictionaries for the two theme variants never
        // share brush instances.
        var dictionary = new ResourceDictionary();
        // Each delegate in BrushKeys reads one colour from the scheme, and a new solid brush is
        // made for it. Several keys map to the same colour but still get separate brushes.
        foreach (var (key, color) in BrushKeys)
            dictionary[key] = new SolidColorBrush(color(scheme.Colors));
        // Stored as a Color rather than a brush, under the key the scrollbar thumb reads, and tied
        // to ControlBorder.
        dictionary[ScrollBarThumbColorKey] = scheme.Colors.ControlBorder;
        // Runs the contrast search once per Build, so the gradient always matches the scheme's
        // current AccentFill.
        var (start, end) = Hero(scheme);
        // Relative points (0,0) and (1,1) run the gradient from the top-left to the bottom-right
        // of whatever it fills, whatever the element's size.
        dictionary[HeroKey] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(start, 0), new GradientStop(end, 1) },
        };
        // Only the keys from BrushKeys, plus the scrollbar colour and the hero gradient, are
        // added; keys listed in FixedKeys never appear in the result.
        return dictionary;
    }

    /// <summary>Puts the two schemes into the application's light and dark theme
    /// dictionaries and hands their accents to the Fluent palettes.</summary>
    public static void Apply(Application application, ColorScheme light, ColorScheme dark)
    {
        // All three arguments are checked before any dictionary is replaced, so a null argument
        // leaves the application's resources unchanged.
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(light);
        ArgumentNullException.ThrowIfNull(dark);
        // Assigning by variant key replaces the previous light dictionary as a whole, so no
        // brushes from an earlier light scheme remain.
        application.Resources.ThemeDictionaries[ThemeVariant.Light] = Build(light);
        // Same for the dark variant. Building both dictionaries up front means switching the
        // system between light and dark mode needs no further call.
        application.Resources.ThemeDictionaries[ThemeVariant.Dark] = Build(dark);

        // Only the first FluentTheme among the application's styles is updated.
        var fluent = application.Styles.OfType<FluentTheme>().FirstOrDefault();
        // With no Fluent theme, the theme dictionaries set above still take effect; only the
        // palette accent step is skipped.
        if (fluent is null)
            return;
        // Each palette is updated only if the Fluent theme defines one for that variant, so a
        // missing palette is skipped rather than created.
        if (fluent.Palettes.TryGetValue(ThemeVariant.Light, out var lightPalette))
            lightPalette.Accent = light.Colors.Accent;
        // The dark palette takes the dark scheme's bright Accent, not its deeper AccentFill.
        if (fluent.Palettes.TryGetValue(ThemeVariant.Dark, out var darkPalette))
            darkPalette.Accent = dark.Colors.Accent;
    }

    /// <summary>
    /// Every brush key a scheme supplies, paired with the colour it reads from the scheme.
    /// </summary>
    public static IReadOnlyList<(string Key, Func<ColorSchemeColors, Color> Color)> BrushKeys { get; } = new (string, Func<ColorSchemeColors, Color>)[]
    {
        ("AppBackground", c => c.Page),
        ("SurfaceBackground", c => c.Surface),
        ("TextControlBackground", c => c.Surface),
        ("TextControlBackgroundPointerOver", c => c.Surface),
        ("TextControlBackgroundFocused", c => c.Surface),
        ("SurfaceAlt", c => c.SurfaceAlt),
        ("SidebarBackground", c => c.Sidebar),
        ("ComboBoxDropDownBackground", c => c.Popup),
        ("TimePickerFlyoutPresenterBackground", c => c.Popup),
        ("MenuFlyoutPresenterBackground", c => c.Popup),
        ("FlyoutPresenterBackground", c => c.Popup),
        ("BorderSubtle", c => c.BorderSubtle),
        ("ComboBoxDropDownBorderBrush", c => c.BorderSubtle),
        ("TimePickerFlyoutPresenterBorderBrush", c => c.BorderSubtle),
        ("MenuFlyoutPresenterBorderBrush", c => c.BorderSubtle),
        ("FlyoutBorderThemeBrush", c => c.BorderSubtle),
        ("ExpanderHeaderBorderBrush", c => c.BorderSubtle),
        ("ExpanderHeaderBorderBrushPointerOver", c => c.BorderSubtle),
        ("ExpanderHeaderBorderBrushPressed", c => c.BorderSubtle),
        ("ExpanderHeaderBorderBrushDisabled", c => c.BorderSubtle),
        ("ExpanderContentBorderBrush", c => c.BorderSubtle),
        ("BorderStrong", c => c.BorderStrong),
        ("TextPrimary", c => c.TextPrimary),
        ("ButtonForeground", c => c.TextPrimary),
        ("ButtonForegroundPointerOver", c => c.TextPrimary),
        ("ButtonForegroundPressed", c => c.TextPrimary),
        ("ToggleButtonForeground", c => c.TextPrimary),
        ("ToggleButtonForegroundPointerOver", c => c.TextPrimary),
        ("ToggleButtonForegroundPressed", c => c.TextPrimary),
        ("TextSecondary", c => c.TextSecondary),
        ("ButtonForegroundDisabled", c => c.TextSecondary),
        ("ToggleButtonForegroundDisabled", c => c.TextSecondary),
        ("ToggleButtonForegroundCheckedDisabled", c => c.TextSecondary),
        ("ComboBoxDropDownGlyphForeground", c => c.TextSecondary),
        ("RadioButtonOuterEllipseStrokePointerOver", c => c.TextSecondary),
        ("RadioButtonOuterEllipseStrokePressed", c => c.TextSecondary),
        ("ScrollBarThumbFillPointerOver", c => c.TextSecondary),
        ("ScrollBarThumbFillPressed", c => c.TextSecondary),
        ("TextControlBorderBrushPointerOver", c => c.TextSecondary),
        ("CheckBoxCheckBackgroundStrokeUncheckedPointerOver", c => c.TextSecondary),
        ("CheckBoxCheckBackgroundStrokeUncheckedPressed", c => c.TextSecondary),
        ("TextControlPlaceholderForeground", c => c.TextSecondary),
        ("TextControlPlaceholderForegroundPointerOver", c => c.TextSecondary),
        ("TextControlPlaceholderForegroundFocused", c => c.TextSecondary),
        ("ComboBoxPlaceHolderForeground", c => c.TextSecondary),
        ("ComboBoxPlaceHolderForegroundFocusedPressed", c => c.TextSecondary),
        ("TextInverse", c => c.TextInverse),
        ("ControlFill", c => c.ControlFill),
        ("ButtonBackground", c => c.ControlFill),
        ("ToggleButtonBackground", c => c.ControlFill),
        ("RepeatButtonBackground", c => c.ControlFill),
        ("ComboBoxBackground", c => c.ControlFill),
        ("TimePickerButtonBackground", c => c.ControlFill),
        ("ComboBoxBackgroundUnfocused", c => c.ControlFill),
        ("ControlFillHover", c => c.ControlFillHover),
        ("ButtonBackgroundPointerOver", c => c.ControlFillHover),
        ("ToggleButtonBackgroundPointerOver", c => c.ControlFillHover),
        ("RepeatButtonBackgroundPointerOver", c => c.ControlFillHover),
        ("ComboBoxBackgroundPointerOver", c => c.ControlFillHover),
        ("TimePickerButtonBackgroundPointerOver", c => c.ControlFillHover),
        ("ExpanderHeaderBackgroundPointerOver", c => c.ControlFillHover),
        ("ControlFillPressed", c => c.ControlFillPressed),
        ("ButtonBackgroundPressed", c => c.ControlFillPressed),
        ("ToggleButtonBackgroundPressed", c => c.ControlFillPressed),
        ("RepeatButtonBackgroundPressed", c => c.ControlFillPressed),
        ("ComboBoxBackgroundPressed", c => c.ControlFillPressed),
        ("TimePickerButtonBackgroundPressed", c => c.ControlFillPressed),
        ("ExpanderHeaderBackgroundPressed", c => c.ControlFillPressed),
        ("ControlStroke", c => c.ControlStroke),
        ("ButtonBorderBrush", c => c.ControlStroke),
        ("ToggleButtonBorderBrush", c => c.ControlStroke),
        ("RepeatButtonBorderBrush", c => c.ControlStroke),
        ("ComboBoxBorderBrush", c => c.ControlStroke),
        ("TimePickerButtonBorderBrush", c => c.ControlStroke),
        ("TimePickerSpacerFill", c => c.ControlStroke),
        ("ControlStrokeHover", c => c.ControlStrokeHover),
        ("ButtonBorderBrushPointerOver", c => c.ControlStrokeHover),
        ("ButtonBorderBrushPressed", c => c.ControlStrokeHover),
        ("ToggleButtonBorderBrushPointerOver", c => c.ControlStrokeHover),
        ("ToggleButtonBorderBrushPressed", c => c.ControlStrokeHover),
        ("RepeatButtonBorderBrushPointerOver", c => c.ControlStrokeHover),
        ("RepeatButtonBorderBrushPressed", c => c.ControlStrokeHover),
        ("ComboBoxBorderBrushPointerOver", c => c.ControlStrokeHover),
        ("ComboBoxBorderBrushPressed", c => c.ControlStrokeHover),
        ("TimePickerButtonBorderBrushPointerOver", c => c.ControlStrokeHover),
        ("TimePickerButtonBorderBrushPressed", c => c.ControlStrokeHover),
        ("ButtonBorderBrushDisabled", c => c.ControlStrokeDisabled),
        ("ToggleButtonBorderBrushDisabled", c => c.ControlStrokeDisabled),
        ("RepeatButtonBorderBrushDisabled", c => c.ControlStrokeDisabled),
        ("ToggleButtonBorderBrushCheckedDisabled", c => c.ControlStrokeDisabled),
        ("ComboBoxBorderBrushDisabled", c => c.ControlStrokeDisabled),
        ("TimePickerButtonBorderBrushDisabled", c => c.ControlStrokeDisabled),
        ("ControlBorder", c => c.ControlBorder),
        ("TextControlBorderBrush", c => c.ControlBorder),
        ("CheckBoxCheckBackgroundStrokeUnchecked", c => c.ControlBorder),
        ("RadioButtonOuterEllipseStroke", c => c.ControlBorder),
        ("ScrollBarPanningThumbBackground", c => c.ControlBorder),
        ("HoverOverlay", c => c.HoverOverlay),
        ("PressedOverlay", c => c.PressedOverlay),
        ("ScrimBrush", c => c.Scrim),
        ("BarTrack", c => c.BarTrack),
        ("ToolTipBackground", c => c.ToolTipBackground),
        ("ToolTipForeground", c => c.ToolTipForeground),
        ("ToolTipBorderBrush", c => c.ToolTipBorder),
        ("AccentBrush", c => c.Accent),
        ("BarBrush", c => c.Accent),
        ("ToggleButtonBorderBrushChecked", c => c.Accent),
        ("ToggleButtonBorderBrushCheckedPointerOver", c => c.Accent),
        ("ToggleButtonBorderBrushCheckedPressed", c => c.Accent),
        ("AccentHoverBrush", c => c.AccentHover),
        ("AccentPressedBrush", c => c.AccentPressed),
        ("AccentOnSoft", c => c.AccentOnSoft),
        ("ToggleButtonForegroundChecked", c => c.AccentOnSoft),
        ("ToggleButtonForegroundCheckedPointerOver", c => c.AccentOnSoft),
        ("ToggleButtonForegroundCheckedPressed", c => c.AccentOnSoft),
        ("AccentSoft", c => c.AccentSoft),
        ("AccentSoftStrong", c => c.AccentSoftStrong),
        ("ToggleButtonBackgroundChecked", c => c.CheckedFill),
        ("ToggleButtonBackgroundCheckedPointerOver", c => c.CheckedFillHover),
        ("ToggleButtonBackgroundCheckedPressed", c => c.CheckedFillHover),
        ("AccentFill", c => c.AccentFill),
        ("AccentFillHover", c => c.AccentFillHover),
        ("AccentFillPressed", c => c.AccentFillPressed),
        ("OnAccentFill", c => c.OnAccentFill),
        ("SuccessBrush", c => c.Success),
        ("SuccessOnSoft", c => c.SuccessOnSoft),
        ("SuccessSoft", c => c.SuccessSoft),
        ("WarningBrush", c => c.Warning),
        ("WarningOnSoft", c => c.WarningOnSoft),
        ("WarningSoft", c => c.WarningSoft),
        ("DangerBrush", c => c.Danger),
        ("DangerOnSoft", c => c.DangerOnSoft),
        ("DangerSoft", c => c.DangerSoft),
    };

    /// <summary>Resource keys that no scheme supplies.</summary>
    public static IReadOnlySet<string> FixedKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "MessengerDividerBrush",
        "MessageIncomingBubble", "MessageIncomingText", "MessageIncomingSecondaryText",
        "MessageIMessageBubble", "MessageSmsBubble", "MessageSelectedRow",
        "MessageOutgoingText", "MessageOutgoingSecondaryText",
        "ChartSeries", "ChartSleepDeep", "ChartSleepCore", "ChartSleepRem", "ChartSleepAwake",
        "ICloudBrush", "ICloudOnSoft", "ICloudSoft",
        "ElevationLow", "ElevationMedium",
        "ButtonBackgroundDisabled", "ToggleButtonBackgroundDisabled",
        "RepeatButtonBackgroundDisabled", "ToggleButtonBackgroundCheckedDisabled",
        "ComboBoxBackgroundDisabled", "TimePickerButtonBackgroundDisabled",
        "ExpanderHeaderBackground", "ExpanderHeaderBackgroundDisabled", "ExpanderContentBackground",
        "ScrollBarBackground", "ScrollBarBackgroundPointerOver",
        "ScrollBarTrackFill", "ScrollBarTrackFillPointerOver",
        "ScrollBarTrackStroke", "ScrollBarTrackStrokePointerOver",
    };

    /// <summary>
    /// Parses a hex string into a Color. The eight-digit form puts alpha first, which is how the
    /// overlay and scrim values get their transparency. A string that cannot be parsed makes the
    /// class fail during static initialisation.
    /// </summary>
    static Color C(string hex) => Color.Parse(hex);
}
