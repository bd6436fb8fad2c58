using Avalonia.Data.Converters;

namespace Valdetec.Desktop.Controls;

/// <summary>
/// Builds the accessible description for the sidebar's operations button.
/// </summary>
/// <remarks>
/// The converter below is the same behaviour packaged as a binding value, so nothing can
/// drift between the two.
/// </remarks>
public static class AutomationText
{
    /// <summary>Combines a progress report into what a screen reader announces.</summary>
    internal static string Describe(string? summary, string? percent)
    {
        // Null and empty both count as absent. The converter passes null for a missing value or
        // one that is not a string.
        bool hasSummary = !string.IsNullOrEmpty(summary),
             hasPercent = !string.IsNullOrEmpty(percent);
        // A percent with no summary is dropped. For example, "Backing up" and "42%" give "Backing
        // up, 42%. Show what is running".
        var combinedSummary = hasSummary && hasPercent ? summary + ", " + percent
            : hasSummary ? summary!
            : string.Empty;
        // With nothing to report, only the action is announced.
        return combinedSummary.Length != 0
            ? combinedSummary + ". Show what is running"
            : "Show what is running";
    }

    /// <summary>
    /// A binding value for the operations button's accessible name, built by
    /// <see cref="Describe"/>.
    /// </summary>
    public static IMultiValueConverter OperationsButton { get; } =
        new FuncMultiValueConverter<object?, string>(static values =>
            Describe(values.ElementAtOrDefault(0) as string, values.ElementAtOrDefault(1) as string));
}
