/*
 * Wraps one ColorScheme as an entry in a theme picker. The constructor turns each of the scheme's
 * colours into a fixed immutable brush once, so a preview can be drawn from bindings alone. The
 * Choose command passes this entry back to the callback the owner supplied. IsSelected is an
 * observable flag that nothing in this class changes.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One theme in the picker: its name and exact, fixed colours.</summary>
public sealed partial class ColorSchemeChoiceViewModel : ObservableObject
{
    /// <summary>
    /// Both arguments are checked before any member is set, so a null scheme or callback throws
    /// ArgumentNullException and no half-built entry exists.
    /// </summary>
    public ColorSchemeChoiceViewModel(ColorScheme scheme, Action<ColorSchemeChoiceViewModel> choose)
    {
        ArgumentNullException.ThrowIfNull(scheme);
        ArgumentNullException.ThrowIfNull(choose);

        Scheme = scheme;
        _choose = choose;

        var colors = scheme.Colors;
        Page = new ImmutableSolidColorBrush(colors.Page);
        Surface = new ImmutableSolidColorBrush(colors.Surface);
        // Border and Frame take the scheme's subtle and strong border colours respectively; the
        // property names differ from the colour names.
        Border = new ImmutableSolidColorBrush(colors.BorderSubtle);
        Frame = new ImmutableSolidColorBrush(colors.BorderStrong);
        Text = new ImmutableSolidColorBrush(colors.TextPrimary);
        TextSecondary = new ImmutableSolidColorBrush(colors.TextSecondary);
        Accent = new ImmutableSolidColorBrush(colors.Accent);
        AccentFill = new ImmutableSolidColorBrush(colors.AccentFill);
        Success = new ImmutableSolidColorBrush(colors.Success);
        Warning = new ImmutableSolidColorBrush(colors.Warning);
        Danger = new ImmutableSolidColorBrush(colors.Danger);
    }

    private readonly Action<ColorSchemeChoiceViewModel> _choose;

    public ColorScheme Scheme { get; }
    public string Name => Scheme.Name;
    public string Description => Scheme.Description;

    public IBrush Page { get; }
    public IBrush Surface { get; }
    public IBrush Border { get; }
    public IBrush Frame { get; }
    public IBrush Text { get; }
    public IBrush TextSecondary { get; }
    public IBrush Accent { get; }
    public IBrush AccentFill { get; }
    public IBrush Success { get; }
    public IBrush Warning { get; }
    public IBrush Danger { get; }

    [ObservableProperty] private bool _isSelected;

    [RelayCommand]
    private void Choose() => _choose(this);
}
