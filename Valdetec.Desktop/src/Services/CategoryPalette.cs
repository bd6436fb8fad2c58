/*
 * Builds the app's fixed set of category, page, settings, chart and collection tints once, as
 * immutable Avalonia brushes, and hands them out by lookup. Each CategoryTint pairs a fill brush
 * with a glyph brush and one key colour, and most are built by the Solid and Gradient helpers from
 * hex strings. Lookups either switch on an enum and fall back to Neutral, or reduce an integer or
 * a name hash modulo a fixed array. Either way, any input yields a colour and the same input
 * always yields the same one.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valdetec.Core.Categories;
using FluentIcons.Common;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Fill paints the chip, Glyph inks the icon on it, and Key is the single colour a tint is reduced
/// to; Wash is built from Key once, when the record is constructed.
/// </summary>
public sealed record CategoryTint(IBrush Fill, IBrush Glyph, Color Key)
{
    /// <summary>A soft gradient derived from the key colour — a quiet wash behind the same chip.</summary>
    public IBrush Wash { get; } = new ImmutableLinearGradientBrush(
        new[]
        {
            new ImmutableGradientStop(0, Color.FromArgb(0x24, Key.R, Key.G, Key.B)),
            new ImmutableGradientStop(1, Color.FromArgb(0x00, Key.R, Key.G, Key.B)),
        },
        startPoint: new RelativePoint(0, 0, RelativeUnit.Relative),
        endPoint: new RelativePoint(0, 1, RelativeUnit.Relative));
}

public static class CategoryPalette
{
    /// <summary>
    /// Static initializers run in textual order, so this shared glyph brush must stay above every
    /// tint that Solid or Gradient builds, or those tints would capture null.
    /// </summary>
    private static readonly IBrush White = new ImmutableSolidColorBrush(Colors.White);

    // ── Solid families — the page banners ────────────────────────
    public static CategoryTint Overview { get; } = Solid("#0C8F89");
    public static CategoryTint Messengers { get; } = Solid("#9A4FD8");
    public static CategoryTint Apps { get; } = Solid("#1E8FD6");
    public static CategoryTint Files { get; } = Solid("#5F6F86");
    /// <summary>
    /// Neutral is the fallback for both For and ForPage.
    /// </summary>
    public static CategoryTint Neutral { get; } = Solid("#6E747B");

    // ── Per-category icon tints — each recognisable, none shouting ──
    private static readonly CategoryTint Photos = new(
        new ImmutableLinearGradientBrush(
            new[] { new ImmutableGradientStop(0, Color.Parse("#E8650E")), new ImmutableGradientStop(0.55, Color.Parse("#EE3F6B")), new ImmutableGradientStop(1, Color.Parse("#A54BD9")) },
            startPoint: new RelativePoint(0, 0, RelativeUnit.Relative),
            endPoint: new RelativePoint(1, 1, RelativeUnit.Relative)),
        White, Color.Parse("#EE3F6B"));

    private static readonly CategoryTint Messages = Solid("#25A244");
    private static readonly CategoryTint Contacts = Solid("#7C8088");
    private static readonly CategoryTint Calls = Solid("#1F9D55");
    private static readonly CategoryTint Voicemail = Solid("#5E5CE6");
    private static readonly CategoryTint Calendar = Solid("#E5484D");
    private static readonly CategoryTint Safari = Solid("#1677E5");
    /// <summary>
    /// Notes uses a dark glyph on its yellow fill, with a deeper amber as key, rather than the
    /// white glyph Solid would give.
    /// </summary>
    private static readonly CategoryTint Notes = new(new ImmutableSolidColorBrush(Color.Parse("#F7C948")), new ImmutableSolidColorBrush(Color.Parse("#4A3600")), Color.Parse("#E0A800"));
    private static readonly CategoryTint VoiceMemos = Solid("#E8590C");
    private static readonly CategoryTint Recovered = Solid("#9A7B4F");
    private static readonly CategoryTint Health = Solid("#E63E6D");
    private static readonly CategoryTint MoreData = Solid("#4F6BD8");

    // ── Settings tints — one colour per destination ──────────────
    public static CategoryTint SettingFolders { get; } = Solid("#1E8FD6");
    public static CategoryTint SettingLibrary { get; } = Solid("#9A4FD8");
    public static CategoryTint SettingAppearance { get; } = Solid("#E8590C");
    public static CategoryTint SettingWindow { get; } = Solid("#5F6F86");
    public static CategoryTint SettingThisPc { get; } = Solid("#1F9D55");
    /// <summary>
    /// Same colours as Notes, built as a separate instance.
    /// </summary>
    public static CategoryTint SettingBeta { get; } = new(new ImmutableSolidColorBrush(Color.Parse("#F7C948")), new ImmutableSolidColorBrush(Color.Parse("#4A3600")), Color.Parse("#E0A800"));
    /// <summary>
    /// A gradient tint's key is its starting colour.
    /// </summary>
    public static CategoryTint SettingICloud { get; } = Gradient("#2D8CE8", "#1C64D6");
    public static CategoryTint SettingUpdates { get; } = Solid("#0C8F89");
    public static CategoryTint SettingHelp { get; } = Solid("#5E5CE6");
    public static CategoryTint SettingAbout { get; } = Solid("#6E747B");
    /// <summary>
    /// SettingTints reads these properties as it is built, so each setting tint must be declared
    /// above that list.
    /// </summary>
    public static CategoryTint SettingSource { get; } = Solid("#C2255C");
    /// <summary>Every tint in the Settings nav, in nav order.</summary>
    public static IReadOnlyList<CategoryTint> SettingTints { get; } = new[]
    {
        SettingFolders, SettingLibrary, SettingAppearance, SettingWindow, SettingThisPc,
        SettingBeta, SettingICloud, SettingUpdates, SettingHelp, SettingAbout, SettingSource,
    };

    /// <summary>
    /// Any CategoryId value not listed falls to Neutral; Photos is the one gradient fill, keyed to
    /// its middle stop.
    /// </summary>
    public static CategoryTint For(CategoryId category) => category switch
    {
        CategoryId.Photos => Photos,
        CategoryId.Messages => Messages,
        CategoryId.Contacts => Contacts,
        CategoryId.Calls => Calls,
        CategoryId.Voicemail => Voicemail,
        CategoryId.Notes => Notes,
        CategoryId.VoiceMemos => VoiceMemos,
        CategoryId.Calendar => Calendar,
        CategoryId.Safari => Safari,
        CategoryId.Recovered => Recovered,
        CategoryId.Health => Health,
        CategoryId.MoreData => MoreData,
        _ => Neutral,
    };

    // ── Chart series — numeric, so each shape always hands over the same colour ──
    // A fixed order rather than a per-series designation: the legend and the bars name the
    // same colour, in the same place.
    private static readonly IBrush[] SeriesBrushes = new IBrush[]
    {
        new ImmutableSolidColorBrush(Color.Parse("#2D8CE8")), // blue
        new ImmutableSolidColorBrush(Color.Parse("#2FB060")), // green
        new ImmutableSolidColorBrush(Color.Parse("#F0A63A")), // gold
        new ImmutableSolidColorBrush(Color.Parse("#9B5DE5")), // violet
        new ImmutableSolidColorBrush(Color.Parse("#EF5B5B")), // red
        new ImmutableSolidColorBrush(Color.Parse("#17A8A0")), // teal
        new ImmutableSolidColorBrush(Color.Parse("#E05AA8")), // pink
    };

    /// <summary>How many distinct series colours there are.</summary>
    public static int SeriesCount => SeriesBrushes.Length;

    /// <summary>
    /// Indexes wrap cyclically, and the uint cast keeps negatives in range: 9 gives 9 % 7 = 2
    /// (gold), and -1 becomes 4294967295, which is 3 mod 7 (violet).
    /// </summary>
    public static IBrush Series(int index) =>
        SeriesBrushes[(uint)index % (uint)SeriesBrushes.Length];

    /// <summary>The grey for the remainder slice.</summary>
    public static IBrush SeriesRemainder { get; } =
        new ImmutableSolidColorBrush(Color.Parse("#8A9099"));

    /// <summary>
    /// Only the four page icons have banner tints; every other symbol gets Neutral.
    /// </summary>
    public static CategoryTint ForPage(Symbol icon) => icon switch
    {
        Symbol.Home => Overview,
        Symbol.People => Messengers,
        Symbol.Apps => Apps,
        Symbol.Folder => Files,
        _ => Neutral,
    };

    /// <summary>
    /// Fill and Key share one colour, with the white glyph on top.
    /// </summary>
    private static CategoryTint Solid(string colour)
    {
        var c = Color.Parse(colour);
        return new CategoryTint(new ImmutableSolidColorBrush(c), White, c);
    }

    /// <summary>
    /// Runs diagonally from the top-left corner to the bottom-right.
    /// </summary>
    private static CategoryTint Gradient(string from, string to) => new(
        new ImmutableLinearGradientBrush(
            new[] { new ImmutableGradientStop(0, Color.Parse(from)), new ImmutableGradientStop(1, Color.Parse(to)) },
            startPoint: new RelativePoint(0, 0, RelativeUnit.Relative),
            endPoint: new RelativePoint(1, 1, RelativeUnit.Relative)),
        White, Color.Parse(from));

    // ── Name tints — the dashboard's collection tiles ────────────
    private static readonly CategoryTint[] NameTints =
    {
        Gradient("#1971C2", "#364FC7"),
        Gradient("#0B7285", "#1864AB"),
        Gradient("#6741D9", "#9C36B5"),
        Gradient("#C2410C", "#A61E4D"),
        Gradient("#237A36", "#0B7285"),
        Gradient("#495567", "#2B3340"),
    };

    /// <summary>How many name tints there are.</summary>
    public static int NameTintCount => NameTints.Length;

    /// <summary>By position — for a page that tiles the collections it found.</summary>
    public static CategoryTint NameTint(int index) =>
        NameTints[(uint)index % (uint)NameTints.Length];

    /// <summary>
    /// Deterministic per name, so a collection keeps its tint across runs and pages.
    /// </summary>
    public static CategoryTint ForName(string name) => NameTints[NameIndex(name)];

    /// <summary>The same choice `ForName` makes, as an index into the name tints.</summary>
    public static int NameIndex(string name)
    {
        // A 31-multiplier polynomial hash over the characters; for "ab", 97 then 97 × 31 + 98 =
        // 3105, and 3105 % 6 = 3.
        var hash = 0;
        // A null name hashes like an empty one, to 0, and so gets the first tint.
        foreach (var ch in name ?? string.Empty)
        {
            // unchecked lets long names overflow and wrap instead of throwing in a checked build
            // context.
            hash = unchecked((hash * 31) + ch);
        }

        // Casting to uint before the modulo keeps a wrapped negative hash from giving a negative
        // index.
        return (int)((uint)hash % (uint)NameTints.Length);
    }
}
