namespace Valdetec.Desktop.Services;

/// <summary>One fixed-width report column.</summary>
/// <param name="Header">The report heading.</param>
/// <param name="Width">The column width.</param>
public sealed record RecordsTableColumn(string Header, double Width);

/// <summary>One titled table.</summary>
/// <param name="Title">The section title.</param>
/// <param name="Subtitle">The count and source.</param>
/// <param name="Columns">The report columns.</param>
/// <param name="Rows">The row values.</param>
public sealed record RecordsTable(
    string Title, string Subtitle, IReadOnlyList<RecordsTableColumn> Columns, IReadOnlyList<IReadOnlyList<string>> Rows);
