using Avalonia.Media;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One part of a share bar: the fraction of the whole it takes (0 to 1), the brush it is drawn with and what it is.
/// </summary>
public sealed record ShareSegment(double Share, IBrush Brush, string Label);
