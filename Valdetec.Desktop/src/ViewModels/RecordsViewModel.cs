using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>The per-source contribution of one merged row: its label and where it lives.</summary>
/// <param name="Label">"From", "To", "Location" — what this source contributed to the row.</param>
/// <param name="Address">The address this source contributed, or null when it contributed no row.</param>
public sealed record RecordsRowLink(string Label, Func<int /* merged row index */, string?>? Address);

/// <summary>The document formats a page offers, and what they do.</summary>
/// <param name="header">The file name for one merged row, so a GPS or health page can name the file by its day and type.</param>
/// <param name="saveAll">Writes the rows as one file in the requested format.</param>
/// <param name="saveEach">Writes one file per row into the folder and returns how many it wrote.</param>
public sealed class RecordsDocuments(
    Func<int /* merged row index */, string>? header,
    Func<IReadOnlyList<int>, RecordsDocumentFormat, string /* path */, CancellationToken, Task>? saveAll,
    Func<IReadOnlyList<int>, RecordsDocumentFormat, string /* folder */, CancellationToken, Task<int>>? saveEach)
{
    public Func<int, string>? Name { get; } = header;
    public Func<IReadOnlyList<int>, RecordsDocumentFormat, string, CancellationToken, Task>? WriteOneFileAsync { get; } = saveAll;
    public Func<IReadOnlyList<int>, RecordsDocumentFormat, string, CancellationToken, Task<int>>? WriteEachAsync { get; } = saveEach;
}
