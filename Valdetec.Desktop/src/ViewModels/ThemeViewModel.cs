// Theme view-model: the system/light/dark choice, plus the exact colours inside light and dark.

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Colours page: which exact colours the app uses, chosen from the palettes in
/// <see cref="ColorSchemes"/>. There is one choice for light and one for dark; the system/light/dark
/// switch on the page decides how the app follows Windows, and which of the two is showing.
/// </summary>
public sealed partial class ThemeViewModel : ViewModelBase
{
    private readonly SettingsStore _settings;
    /// <summary>
    /// Stays false for the whole constructor, so OnChoiceChanged neither applies nor saves the
    /// loaded choice.
    /// </summary>
    private readonly bool _ready;

    public ThemeViewModel(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;

        LightSchemes = [.. ColorSchemes.Light.Select(scheme => new ColorSchemeChoiceViewModel(scheme, ChooseScheme))];
        DarkSchemes = [.. ColorSchemes.Dark.Select(scheme => new ColorSchemeChoiceViewModel(scheme, ChooseScheme))];
        // Select matches by reference, so Find must return an instance from the same list.
        // Otherwise First throws.
        SelectedLight = Select(LightSchemes, ColorSchemes.Find(settings.LightScheme, false));
        SelectedDark = Select(DarkSchemes, ColorSchemes.Find(settings.DarkScheme, true));

        // Assigned before _ready: this load must not trigger an apply or a Save.
        Choice = settings.Theme;
        // Applied directly here, because OnChoiceChanged skips everything before _ready is set.
        Apply(Choice);
        ApplySchemes();
        _ready = true;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystem), nameof(IsLight), nameof(IsDark))]
    public partial ThemeChoice Choice { get; set; }

    public bool IsSystem => Choice == ThemeChoice.System;

    public bool IsLight => Choice == ThemeChoice.Light;

    public bool IsDark => Choice == ThemeChoice.Dark;

    public IReadOnlyList<ColorSchemeChoiceViewModel> LightSchemes { get; }

    public IReadOnlyList<ColorSchemeChoiceViewModel> DarkSchemes { get; }

    [ObservableProperty]
    public partial ColorSchemeChoiceViewModel SelectedLight { get; private set; }

    [ObservableProperty]
    public partial ColorSchemeChoiceViewModel SelectedDark { get; private set; }

    [RelayCommand]
    private void Choose(ThemeChoice choice) => Choice = choice;

    /// <summary>Applies a colour block now and remembers which one is chosen for it.</summary>
    private void ChooseScheme(ColorSchemeChoiceViewModel choice)
    {
        // The scheme's IsDark flag decides which list it is looked up in. A scheme missing from
        // that list makes Select throw.
        if (choice.Scheme.IsDark)
        {
            SelectedDark = Select(DarkSchemes, choice.Scheme);
            _settings.DarkScheme = choice.Scheme.Id;
        }
        else
        {
            SelectedLight = Select(LightSchemes, choice.Scheme);
            _settings.LightScheme = choice.Scheme.Id;
        }

        // Both schemes are reapplied together, then saved.
        ApplySchemes();
        _settings.Save();
    }

    private static ColorSchemeChoiceViewModel Select(
        IReadOnlyList<ColorSchemeChoiceViewModel> choices, ColorScheme scheme)
    {
        // Throws InvalidOperationException if no choice holds this exact instance.
        var selected = choices.First(choice => ReferenceEquals(choice.Scheme, scheme));
        foreach (var choice in choices)
        {
            // Afterwards, exactly one choice in the list has IsSelected set.
            choice.IsSelected = ReferenceEquals(choice, selected);
        }

        return selected;
    }

    private void ApplySchemes()
    {
        // Without a running Application on this thread nothing is applied, but ChooseScheme still saves.
        if (Avalonia.Application.Current is { } app && app.CheckAccess())
        {
            ColorSchemes.Apply(app, SelectedLight.Scheme, SelectedDark.Scheme);
        }
    }

    private static void Apply(ThemeChoice choice)
    {
        if (Avalonia.Application.Current is { } app && app.CheckAccess())
        {
            // System maps to Default, which leaves the variant to follow the OS.
            app.RequestedThemeVariant = choice switch
            {
                ThemeChoice.Light => Avalonia.Styling.ThemeVariant.Light,
                ThemeChoice.Dark => Avalonia.Styling.ThemeVariant.Dark,
                _ => Avalonia.Styling.ThemeVariant.Default,
            };
        }
    }

    /// <summary>
    /// The toolkit calls this only when the value actually changes, so choosing the current theme
    /// again saves nothing.
    /// </summary>
    partial void OnChoiceChanged(ThemeChoice value)
    {
        if (!_ready)
        {
            return;
        }

        Apply(value);
        _settings.Theme = value;
        _settings.Save();
    }
}
