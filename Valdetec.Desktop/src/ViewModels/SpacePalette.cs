using Avalonia.Media;
using Avalonia.Media.Immutable;
using Valdetec.Core.Catalog;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The colours of the Space Explorer: one series colour per top-level branch (−1 is the grey "everything else"),
/// one per kind of file, and the text colour that reads on a fill.
/// </summary>
public static class SpacePalette
{
    /// <summary>The grey of the remainder, as the map and rings start their families from.</summary>
    public static Color Remainder { get; } = ((ISolidColorBrush)CategoryPalette.SeriesRemainder).Color;

    /// <summary>A branch's colour by its place among its siblings; −1 is the remainder.</summary>
    public static IBrush BranchBrush(int index) => index < 0 ? CategoryPalette.SeriesRemainder : CategoryPalette.Series(index);

    /// <summary>A kind of file always takes the same series colour, "Other" the remainder grey.</summary>
    public static IBrush KindBrush(FileKind kind) => kind == FileKind.Other ? CategoryPalette.SeriesRemainder : CategoryPalette.Series((int)kind);

    /// <summary>Black or white, whichever reads better on the fill.</summary>
    public static Color TextOn(Color fill) =>
        MessengerColorContrast.Contrast(Colors.White, fill) >= MessengerColorContrast.Contrast(Colors.Black, fill)
            ? Colors.White
            : Colors.Black;
}
