/*
 * Collects every sender of one reaction glyph in arrival order, keeping repeats, and shows a count
 * once there are two or more.
 */
namespace Valdetec.Desktop.ViewModels;

public sealed class MessengerReactionViewModel : ViewModelBase
{
    private readonly List<string> _from = [];
    private readonly Func<string, string>? _resolveName;

    public MessengerReactionViewModel(string glyph, string from,
        Func<string, string>? resolveName = null)
    {
        Glyph = glyph;
        _from.Add(from);
        _resolveName = resolveName;
    }

    public string Glyph { get; }
    public string Text => _from.Count > 1 ? $"{Glyph} {_from.Count}" : Glyph;
    /// <summary>
    /// With no resolver, or a null result, the raw sender value is shown.
    /// </summary>
    public string Tooltip => string.Join(", ", _from.Select(value => _resolveName?.Invoke(value) ?? value));

    /// <summary>
    /// Only Tooltip is raised, since Text holds no names.
    /// </summary>
    internal void RefreshNames() => OnPropertyChanged(nameof(Tooltip));

    internal void Add(string from)
    {
        _from.Add(from);
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(Tooltip));
    }
}
