using Avalonia.Controls;
using Avalonia.Media;
using Valdetec.Core.Catalog;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One row of a chart: a database, with what it weighs and how many files back it.
/// Optionally carries a secondary line (<see cref="Secondary"/>), its share of the whole
/// (<see cref="OfTotal"/>), its own colour and the backup entry it stands for.
/// </summary>
public sealed record StorageSlice(string Name, long Bytes, long Files, double Share,
    string? Secondary = null, double OfTotal = 0d, IBrush? Fill = null,
    BackupEntry? Entry = null)
{
    /// <summary>The row's own series colour where the chart has one, the shared remainder tone otherwise.</summary>
    public IBrush Colour => Fill ?? CategoryPalette.SeriesRemainder;

    /// <summary>The size, in the iPhone's own 1024-based units.</summary>
    public string BytesText => SizeFormat.Bytes(Bytes);

    /// <summary>How many files, spelled as part of the same statement.</summary>
    public string FilesText => SizeFormat.Count(Files) + (Files == 1 ? " file" : " files");

    /// <summary>
    /// The share, percent of the backup: 0.08 is 8, 3.125 is 3.1. This is the form both the text
    /// and the bar width read, so they cannot tell two different stories.
    /// </summary>
    public double BarPercent => Math.Round(Share * 100, 1);

    /// <summary>
    /// What this database is of the whole, as a percentage rounded to one decimal and kept between
    /// 0 and 100.
    /// </summary>
    public double TotalPercent => Math.Round(Math.Clamp(OfTotal, 0, 1) * 100, 1);

    /// <summary>
    /// How much of the whole the database is, as text; anything above zero that rounds below 0.1
    /// reads as "&lt;0.1%".
    /// </summary>
    public string PercentText => OfTotal > 0 && TotalPercent is < 0.1
        ? "<0.1%"
        : TotalPercent.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "%";

    /// <summary>Whether the row has a secondary line.</summary>
    public bool HasSecondary => !string.IsNullOrWhiteSpace(Secondary);

    /// <summary>The secondary line where there is one, the name otherwise.</summary>
    public string? ToolTipText => Secondary ?? Name;

    /// <summary>
    /// How much of the bar's track the name's column takes: a share of what is left after the
    /// figures, kept beyond zero and short of the whole width so the bar is always drawn in it rather
    /// than only read in its colour.
    /// </summary>
    public GridLength FilledWidth => new(Math.Clamp(Share, 0.004, 1), GridUnitType.Star);

    /// <summary>The rest of the track: what this database is not of it.</summary>
    public GridLength RemainingWidth => new(Math.Clamp(1 - Share, 0, 0.996), GridUnitType.Star);
}
