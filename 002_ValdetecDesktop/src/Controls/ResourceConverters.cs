using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Valdetec.Desktop.Controls;

/// <summary>The converters Styles/Resources.axaml puts under keys for the views.</summary>
public static class ResourceConverters
{
    /// <summary>"#RRGGBB" (or "#AARRGGBB") to a colour; anything else leaves the binding's fallback.</summary>
    public static IValueConverter HexColor { get; } = new FuncValueConverter<string?, object?>(
        hex => Color.TryParse(hex, out var color) ? color : Avalonia.AvaloniaProperty.UnsetValue);
}
