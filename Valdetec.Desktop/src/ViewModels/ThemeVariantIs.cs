using Avalonia.Data.Converters;
using Avalonia.Styling;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Converters that tell whether a theme variant is dark or light.</summary>
public static class ThemeVariantIs
{
    public static FuncValueConverter<ThemeVariant, bool> Dark { get; } = new(variant => variant == ThemeVariant.Dark);

    /// <summary>
    /// Light is the negation of Dark, so Default and any custom variant count as light.
    /// </summary>
    public static FuncValueConverter<ThemeVariant, bool> Light { get; } = new(variant => variant != ThemeVariant.Dark);
}
