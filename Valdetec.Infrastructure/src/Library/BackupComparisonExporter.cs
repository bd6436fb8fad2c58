/*
 * Writes a comparison of two snapshots to a new CSV, JSON or HTML file without ever leaving a
 * partial file at the destination. ExportAsync builds the output in a uniquely named staging file
 * beside the destination, renames it into place once the format writer finishes, and deletes the
 * staging file on any failure. Each writer streams rows from comparisons.EnumerateAsync and
 * returns how many it wrote. The result also carries the summary from SummarizeAsync, whatever the
 * format.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Valdetec.Core.Library;
using Valdetec.Core.Text;

namespace Valdetec.Infrastructure.Library;

public sealed class BackupComparisonExporter(IBackupComparisonService comparisons) : IBackupComparisonExporter
{
    public async Task<BackupComparisonExportResult> ExportAsync(
        SnapshotId left, SnapshotId right, string destination,
        BackupComparisonExportFormat format, bool includeUnchanged, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        // An existing destination is refused before any work starts. Move with overwrite false
        // still throws IOException if a file appears there during the export.
        var finalPath = Path.GetFullPath(destination);
        if (File.Exists(finalPath)) throw new IOException($"Comparison export already exists: {finalPath}");
        var directory = Path.GetDirectoryName(finalPath);
        if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("The comparison export requires a destination directory.");
        Directory.CreateDirectory(directory);
        // Staging lives in the destination directory so the final Move is a rename on the same
        // volume. The GUID in "N" format keeps concurrent exports of the same name from colliding.
        var staging = Path.Combine(directory, $".{Path.GetFileName(finalPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // The summary is fetched before the format is checked. An unknown format therefore
            // throws only after summarizing, but before any staging file exists.
            var summary = await comparisons.SummarizeAsync(left, right, cancellationToken).ConfigureAwait(false);
            var rows = format switch
            {
                BackupComparisonExportFormat.Csv => await WriteCsvAsync(staging, left, right, includeUnchanged, cancellationToken).ConfigureAwait(false),
                BackupComparisonExportFormat.Json => await WriteJsonAsync(staging, summary, includeUnchanged, cancellationToken).ConfigureAwait(false),
                BackupComparisonExportFormat.Html => await WriteHtmlAsync(staging, summary, includeUnchanged, cancellationToken).ConfigureAwait(false),
                _ => throw new ArgumentOutOfRangeException(nameof(format))
            };
            // After a successful rename the staging path no longer exists, so the finally block
            // deletes nothing. On any exception before this point it removes the half-written
            // file.
            File.Move(staging, finalPath, overwrite: false);
            return new BackupComparisonExportResult(finalPath, format, rows, summary);
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    /// <summary>
    /// Uses left and right directly, while the JSON and HTML writers read them back from the
    /// summary.
    /// </summary>
    private async Task<long> WriteCsvAsync(string path, SnapshotId left, SnapshotId right, bool includeUnchanged, CancellationToken cancellationToken)
    {
        await using var stream = CreateStaging(path);
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        await writer.WriteLineAsync("Domain,Relative path,Change,Left SHA-256,Right SHA-256,Left bytes,Right bytes").ConfigureAwait(false);
        // Counts data rows only; the header line is not included.
        long rows = 0;
        await foreach (var item in comparisons.EnumerateAsync(left, right, includeUnchanged, cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing length gives null through ?., and CsvCell.Encode decides how that cell is
            // written. Lengths use the invariant culture so digits never carry locale grouping.
            await writer.WriteLineAsync(string.Join(',', Csv(item.Domain), Csv(item.RelativePath), Csv(item.Kind.ToString()), Csv(item.LeftSha256), Csv(item.RightSha256), Csv(item.LeftLength?.ToString(CultureInfo.InvariantCulture)), Csv(item.RightLength?.ToString(CultureInfo.InvariantCulture)))).ConfigureAwait(false);
            rows++;
        }
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        return rows;
    }

    private async Task<long> WriteJsonAsync(string path, BackupComparisonSummary summary, bool includeUnchanged, CancellationToken cancellationToken)
    {
        await using var stream = CreateStaging(path);
        // Utf8JsonWriter is disposed before the stream because await using releases in reverse
        // order.
        await using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WritePropertyName("summary");
        // The summary is nested under "summary", and every item becomes one element of the
        // "differences" array.
        JsonSerializer.Serialize(writer, summary);
        writer.WriteStartArray("differences");
        long rows = 0;
        await foreach (var item in comparisons.EnumerateAsync(summary.Left, summary.Right, includeUnchanged, cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            JsonSerializer.Serialize(writer, item);
            rows++;
            // rows & 1023 is zero when rows is a multiple of 1024, for example 1024 or 2048. This
            // flushes the writer's pending bytes every 1024 items rather than holding the whole
            // array in memory.
            if ((rows & 1023) == 0) await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        return rows;
    }

    private async Task<long> WriteHtmlAsync(string path, BackupComparisonSummary summary, bool includeUnchanged, CancellationToken cancellationToken)
    {
        await using var stream = CreateStaging(path);
        // No byte order mark here; the meta charset tag declares the encoding instead.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        await writer.WriteAsync("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">\r\n" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\r\n" +
            "<title>Valdetec backup comparison</title>\r\n" +
            "<style>body{font:14px system-ui;margin:24px;color:#1b1b1b}table{border-collapse:collapse;width:100%}\r\n" +
            "th,td{padding:7px 9px;border-bottom:1px solid #ddd;text-align:left;vertical-align:top}\r\n" +
            "th{position:sticky;top:0;background:#fff}code{overflow-wrap:anywhere}.summary{display:flex;gap:20px;flex-wrap:wrap}</style>\r\n" +
            "</head><body><h1>Backup comparison</h1>").ConfigureAwait(false);
        // Every value taken from data goes through Html, so a path containing "<" cannot inject
        // markup.
        await writer.WriteAsync($"<p><code>{Html(summary.Left.ToString())}</code> to <code>{Html(summary.Right.ToString())}</code></p>").ConfigureAwait(false);
        await writer.WriteAsync($"<div class=\"summary\"><span>Added: {summary.Added}</span><span>Removed: {summary.Removed}</span>" +
            $"<span>Changed: {summary.Changed}</span><span>Unchanged: {summary.Unchanged}</span>" +
            $"<span>Size delta: {summary.SizeDelta.ToString(CultureInfo.InvariantCulture)} bytes</span></div>" +
            "<table><thead><tr><th>Domain</th><th>Path</th><th>Change</th><th>Left SHA-256</th><th>Right SHA-256</th><th>Left bytes</th><th>Right bytes</th></tr></thead><tbody>").ConfigureAwait(false);
        long rows = 0;
        await foreach (var item in comparisons.EnumerateAsync(summary.Left, summary.Right, includeUnchanged, cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null length becomes an empty cell, because Html maps null to an empty string.
            await writer.WriteAsync($"<tr><td>{Html(item.Domain)}</td><td>{Html(item.RelativePath)}</td><td>{Html(item.Kind.ToString())}</td><td><code>{Html(item.LeftSha256)}</code></td><td><code>{Html(item.RightSha256)}</code></td><td>{Html(item.LeftLength?.ToString(CultureInfo.InvariantCulture))}</td><td>{Html(item.RightLength?.ToString(CultureInfo.InvariantCulture))}</td></tr>").ConfigureAwait(false);
            rows++;
            if ((rows & 1023) == 0) await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        await writer.WriteAsync("</tbody></table></body></html>").ConfigureAwait(false);
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// CreateNew fails if the path already exists, and FileShare.None keeps other writers out. The
    /// buffer is 131072 bytes (128 KiB). WriteThrough asks the OS to push writes to the device
    /// rather than only its cache.
    /// </summary>
    private static FileStream CreateStaging(string path) => new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous | FileOptions.WriteThrough);
    private static string Csv(string? value) => CsvCell.Encode(value, true);
    private static string Html(string? value) => HtmlEncoder.Default.Encode(value ?? string.Empty);
}
