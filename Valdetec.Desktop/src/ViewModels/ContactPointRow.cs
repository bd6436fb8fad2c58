using Valdetec.Core.Categories;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One value rendered as a row: its label on the left, the value on the right.
/// </summary>
/// <param name="Label">The kind of value, if any.</param>
/// <param name="Value">The value itself.</param>
/// <param name="IsFirst">The first row carries no divider above it.</param>
public sealed record ContactPointRow(string? Label, string Value, bool IsFirst)
{
    /// <summary>Whether the row has a label to show.</summary>
    public bool HasLabel => !string.IsNullOrWhiteSpace(Label);

    /// <summary>Binds the divider's visibility.</summary>
    public bool ShowDivider => !IsFirst;

    public static IReadOnlyList<ContactPointRow> From(IReadOnlyList<ContactPoint> points)
    {
        var rows = new List<ContactPointRow>();
        // Label and value are trimmed, so an all-space label hides through HasLabel. Only index 0
        // is first, so the top row has no divider. An empty input gives an empty list.
        rows.AddRange(points.Select((point, index) => new ContactPointRow(point.Label?.Trim(), point.Value.Trim(), index == 0)));
        return rows.AsReadOnly();
    }
}
