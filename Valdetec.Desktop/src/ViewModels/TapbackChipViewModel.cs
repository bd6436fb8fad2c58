namespace Valdetec.Desktop.ViewModels;

using Valdetec.Core.Categories;

/// <summary>A Tapback summary as a chip: its glyph and, when more than one person contributed, a count.</summary>
public sealed class TapbackChipViewModel
{
    public TapbackChipViewModel(TapbackSummary summary, HandleResolver? names = null)
    {
        _summary = summary;
        _names = names;
    }

    public string Text
    {
        get
        {
            var glyph = MessageDescriptions.TapbackGlyph(_summary);
            // A single reactor shows the glyph alone. Three reactors show the glyph followed by
            // "×3".
            return _summary.From.Count > 1
                ? $"{glyph} ×{_summary.From.Count}"
                : glyph;
        }
    }

    public string Tooltip => string.Join(
        ", ", _summary.From.Select(f => _names?.Resolve(f) ?? f));

    private readonly TapbackSummary _summary;
    private readonly HandleResolver? _names;
}
