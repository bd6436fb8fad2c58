namespace Valdetec.Desktop.Services;

/// <summary>
/// Where a backup check's report was written: an HTML page and a CSV file.
/// </summary>
public sealed record BackupCheckReportFiles(string HtmlPath, string CsvPath);
