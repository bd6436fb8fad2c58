/*
 * Immutable records describe a tabular result: columns and rows, plus an optional note, files,
 * generated documents, links and a selection export whose delegate does the saving, reports
 * progress and returns problems.
 */
namespace Valdetec.Core.Categories;

public sealed record DataSetFile(string Domain, string RelativePath, string SaveAs);

public sealed record DataSetDocument(
   string FileName,
   string Description,
   Func<Stream, CancellationToken, Task> WriteAsync);

public sealed record DataSetTable(
   IReadOnlyList<DataSetColumn> Columns,
   IReadOnlyList<IReadOnlyList<object?>> Rows,
   string? Note = null,
   IReadOnlyList<DataSetFile>? Files = null,
   IReadOnlyList<DataSetDocument>? Documents = null,
   DataSetSelectionExport? SelectionExport = null,
   IReadOnlyList<string>? Links = null)
{
   /// <summary>
   /// Builds a table with an empty row list and no files, documents, selection export or links.
   /// </summary>
   public static DataSetTable Empty(IReadOnlyList<DataSetColumn> columns, string? note = null) =>
      new(columns, [], note);
}

public sealed record DataSetSelectionExport(
   Func<IReadOnlyList<int>, string, IProgress<DataSetExportProgress>?, CancellationToken, Task<DataSetSelectionResult>> SaveAsync)
{
   public Func<int, string>? FileName { get; init; }
}

public sealed record DataSetSelectionResult(string Folder, int Files, IReadOnlyList<string> Problems);

/// <summary>
/// Done and Total are plain counts; nothing here checks Done against Total.
/// </summary>
public sealed record DataSetExportProgress(string Title, int Done, int Total);
