using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Categories;
using Valdetec.Core.Text;

namespace Valdetec.Infrastructure.DataSets;

/// <summary>
/// Writes one catalogued category as a CSV file for a spreadsheet and a JSON file for
/// an analysis script, naming files after what they hold.
/// <para>
/// Pure file I/O - no backup format, no SQLite.
/// </para>
/// </summary>
public static class DataSetExporter
{
    /// <summary>
    /// What was written for one category, so an index page can link it without
    /// listing the folder again.
    /// </summary>
    /// <param name="Csv">The file that opens in Excel, Numbers or Sheets.</param>
    /// <param name="Json">The clean file for a script or another database to read back.</param>
    /// <param name="Documents">The category's own documents, such as contacts' vCard format.</param>
    public sealed record Written(string Csv, string Json, IReadOnlyList<string> Documents);

    // Excel and Numbers read a UTF-8 CSV as UTF-8 only when it opens with a byte-order
    // mark; without one they assume the local code page and turn every accent and
    // emoji into mojibake.
    private static readonly UTF8Encoding Utf8WithMark = new(encoderShouldEmitUTF8Identifier: true);
    /// <summary>
    /// The index page needs no mark, because its meta charset tag declares UTF-8.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// This set belongs to the running OS, so the same title can come out differently on Windows
    /// and on macOS.
    /// </summary>
    private static readonly char[] InvalidNameCharacters = Path.GetInvalidFileNameChars();

    /// <summary>
    /// Writes one catalogued category as both a CSV and a JSON file into
    /// <paramref name="folder"/>, named after what the data is. Each file is written
    /// into a partial sibling and moved into place when complete, so a cancelled or
    /// crashed export never leaves a file that looks finished.
    /// </summary>
    public static async Task<Written> WriteAsync(
        DataSetInfo info,
        DataSetTable table,
        string folder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentException.ThrowIfNullOrEmpty(folder);

        _ = Directory.CreateDirectory(folder);

        // Each extension is made unique on its own. If only "X.csv" already exists, this export
        // writes "X (2).csv" next to "X.json".
        string csv = UniquePath(folder, info.Title, ".csv");
        await WriteFileAsync(csv, stream => WriteCsvAsync(table, stream, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        string json = UniquePath(folder, info.Title, ".json");
        await WriteFileAsync(json, stream => WriteJsonAsync(info, table, stream, cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        List<string> documents = [];
        // A null Documents list counts as no documents. Documents are named after their own
        // FileName, not the category title, and keep its extension.
        foreach (DataSetDocument document in table.Documents ?? [])
        {
            string extension = Path.GetExtension(document.FileName);
            string path = UniquePath(folder, Path.GetFileNameWithoutExtension(document.FileName), extension);
            await WriteFileAsync(path, stream => document.WriteAsync(stream, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            documents.Add(path);
        }

        // These are the final paths after the move, not the partial names.
        return new Written(csv, json, documents);
    }

    /// <summary>
    /// Writes a catalogued category as CSV: a header row, then every record, RFC 4180
    /// quoted, the file behind Excel, Numbers and Google Sheets, so the table opens as
    /// columns instead of one pasted line.
    /// </summary>
    public static async Task WriteCsvAsync(DataSetTable table, Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(table);

        // The stream belongs to WriteFileAsync, which flushes and closes it, so it stays open
        // here. CRLF line endings follow RFC 4180.
        StreamWriter writer = new(stream, Utf8WithMark, bufferSize: 65536, leaveOpen: true)
        {
            NewLine = "\r\n",
        };
        await using (writer.ConfigureAwait(false))
        {
            // The header row is written even when there are no rows, so an empty category still
            // opens with its columns.
            await writer.WriteLineAsync(string.Join(
                ',', table.Columns.Select(column => CsvCell.Encode(column.Header))))
                .ConfigureAwait(false);

            StringBuilder line = new(capacity: 256);
            foreach (IReadOnlyList<object?> row in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                _ = line.Clear();
                for (int index = 0; index < table.Columns.Count; index++)
                {
                    if (index > 0)
                    {
                        _ = line.Append(',');
                    }

                    // A short row is padded with empty cells, and values beyond the column count
                    // are dropped. The JSON writer follows the same rule.
                    object? value = index < row.Count ? row[index] : null;
                    _ = line.Append(CsvCell.Encode(
                        DataSetText.ForFile(value, table.Columns[index].Kind)));
                }

                // This overload writes the builder directly, so no string is made for each row.
                await writer.WriteLineAsync(line, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Streams a catalogued category as JSON - the name, the description, the table's
    /// note, then each record as an object keyed by column - so a script or another
    /// database imports it without parsing Excel's format. Written a record at a time
    /// and flushed in blocks, so a large category never sits in memory as one document.
    /// </summary>
    public static async Task WriteJsonAsync(
        DataSetInfo info,
        DataSetTable table,
        Stream stream,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(table);

        Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true });
        await using (writer.ConfigureAwait(false))
        {
            writer.WriteStartObject();
            writer.WriteString("dataSet", info.Title);
            writer.WriteString("description", info.Description);
            if (table.Note is not null)
            {
                writer.WriteString("note", table.Note);
            }

            writer.WriteStartArray("rows");
            int sinceFlush = 0;
            foreach (IReadOnlyList<object?> row in table.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                writer.WriteStartObject();
                for (int index = 0; index < table.Columns.Count; index++)
                {
                    // Header text becomes the property name as it stands.
                    writer.WritePropertyName(table.Columns[index].Header);
                    WriteValue(writer, index < row.Count ? row[index] : null);
                }

                writer.WriteEndObject();
                // The writer buffers in memory until it is flushed, so a flush every 512 rows
                // keeps that buffer small.
                if (++sinceFlush >= 512)
                {
                    sinceFlush = 0;
                    await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes an <c>index.html</c> that lists every file exported, grouped, with its
    /// item count and description, followed by the kinds of data that were not saved
    /// and why.
    /// </summary>
    public static async Task WriteIndexAsync(
        string folder,
        string heading,
        IReadOnlyList<(DataSetInfo Info, long Count, Written Written)> written,
        IReadOnlyList<(string Kind, string Reason)> skipped,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(written);
        ArgumentNullException.ThrowIfNull(skipped);

        StringBuilder html = new();
        _ = html.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\">")
            .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
            .Append("<title>").Append(Html(heading)).Append("</title><style>")
            .Append("body{font:15px/1.5 system-ui,Segoe UI,sans-serif;margin:32px auto;max-width:880px;padding:0 16px;color:#1b1c1a;background:#fbfbf9}")
            .Append("h1{font-size:22px;margin:0 0 4px}h2{font-size:15px;margin:28px 0 8px;color:#5a5d57;text-transform:uppercase;letter-spacing:.04em}")
            .Append("table{border-collapse:collapse;width:100%}td,th{text-align:left;padding:7px 10px;border-bottom:1px solid #e3e4df;vertical-align:top}")
            .Append("th{font-weight:600;color:#5a5d57}td.n{text-align:right;font-variant-numeric:tabular-nums;white-space:nowrap}")
            .Append("a{color:#087f7a}p.m{color:#5a5d57;margin:0}")
            .Append("@media(prefers-color-scheme:dark){body{background:#121314;color:#eceeed}td,th{border-color:#2a2d30}th,h2,p.m{color:#a3a7a2}a{color:#5fd1c8}}")
            .Append("</style></head><body><h1>").Append(Html(heading)).Append("</h1>")
            .Append("<p class=\"m\">Saved by Valdetec from an iPhone backup. Each kind of data is a CSV file for spreadsheets and a JSON file for programs; some have a third file in the form another app imports.</p>");

        // Groups follow DataSetGroups.Position. Inside a group, rows keep the order of written.
        foreach (var group in written.GroupBy(item => item.Info.Group).OrderBy(g => DataSetGroups.Position(g.Key)))
        {
            _ = html.Append("<h2>").Append(Html(GroupTitle(group.Key))).Append("</h2>")
                .Append("<table><tr><th>Data</th><th>Items</th><th>Files</th><th>What it is</th></tr>");
            foreach ((DataSetInfo info, long count, Written files) in group)
            {
                _ = html.Append("<tr><td>").Append(Html(info.Title)).Append("</td><td class=\"n\">")
                    .Append(count.ToString("N0", CultureInfo.InvariantCulture)).Append("</td><td>");
                string[] links = [files.Csv, files.Json, .. files.Documents];
                foreach (string file in links)
                {
                    string name = Path.GetFileName(file);
                    // Only the bare file name is linked, relative to the index in the same folder.
                    // Escaping turns "Call log.csv" into "Call%20log.csv", so spaces, '#' and '?'
                    // still work in the link.
                    _ = html.Append("<a href=\"").Append(Html(Uri.EscapeDataString(name))).Append("\">")
                        .Append(Html(name)).Append("</a><br>");
                }

                _ = html.Append("</td><td>").Append(Html(info.Description)).Append("</td></tr>");
            }

            _ = html.Append("</table>");
        }

        // The "Not saved" section appears only when something was skipped.
        if (skipped.Count > 0)
        {
            _ = html.Append("<h2>Not saved</h2><table><tr><th>Data</th><th>Why</th></tr>");
            foreach ((string kind, string reason) in skipped)
            {
                _ = html.Append("<tr><td>").Append(Html(kind)).Append("</td><td>").Append(Html(reason))
                    .Append("</td></tr>");
            }

            _ = html.Append("</table>");
        }

        _ = html.Append("</body></html>\n");

        // The index is also made unique, so a second export into the same folder writes "index
        // (2).html" and does not replace the first one.
        await WriteFileAsync(UniquePath(folder, "index", ".html"), async stream =>
        {
            await stream.WriteAsync(Utf8.GetBytes(html.ToString()), cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The heading shown on the index page for a group of categories.
    /// </summary>
    public static string GroupTitle(DataSetGroup group) => group switch
    {
        DataSetGroup.People => "This iPhone",
        DataSetGroup.Messaging => "Apple apps",
        DataSetGroup.OtherApps => "Other apps",
        DataSetGroup.Social => "Social",
        DataSetGroup.MediaLibrary => "Music, video and books",
        DataSetGroup.Health => "Health and fitness",
        DataSetGroup.Shopping => "Shopping, food and money",
        DataSetGroup.TravelPlaces => "Travel and places",
        DataSetGroup.Learning => "Learning",
        DataSetGroup.Browsing => "Browsing and search",
        DataSetGroup.Tools => "Tools and productivity",
        _ => "Files and databases",
    };

    /// <summary>
    /// A file name made safe on Windows and macOS: reserved characters become spaces,
    /// trailing dots and spaces are trimmed (Windows silently strips them, which would
    /// let two different names collide), and reserved device names are prefixed.
    /// </summary>
    public static string SafeName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        StringBuilder clean = new(name.Length);
        foreach (char c in name)
        {
            // Control characters are replaced as well as the OS's invalid characters.
            _ = clean.Append(Array.IndexOf(InvalidNameCharacters, c) >= 0 || char.IsControl(c) ? ' ' : c);
        }

        // Splitting on spaces and rejoining collapses runs of spaces and drops leading ones. "
        // Call :  log?. " becomes "Call log" wherever ':' and '?' count as invalid.
        string result = string.Join(' ', clean.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .TrimEnd('.', ' ');

        // Spaces left just before the last dot are trimmed, so the name does not
        // end in a space ahead of its extension. A dot that opens the name is left alone.
        int extension = result.LastIndexOf('.');
        // Requiring extension > 0 means a name that starts with a dot, such as ".notes", is left
        // unchanged.
        if (extension > 0)
        {
            result = string.Concat(result.AsSpan(0, extension).TrimEnd(' '), result.AsSpan(extension));
        }

        // A valid name can still be long enough to overrun the filesystem's limit
        // once joined with the folder; keep the part that tells files apart at a
        // glance (the beginning) and drop the tail.
        const int maximumBaseLength = 96;
        if (result.Length > maximumBaseLength)
        {
            // The cut can end on a dot or space, so the name is trimmed again.
            result = result[..maximumBaseLength].TrimEnd('.', ' ');
        }

        // Compare the part before the first dot with the base name too:
        // `CON.backup` is just as reserved as `CON` on Windows.
        string stem = result.Split('.', StringSplitOptions.None)[0];
        // COM and LPT are reserved only with one digit after them: "COM1" is reserved, but "COMX"
        // and "COM10" are not. "con.backup" becomes "_con.backup".
        bool reserved = stem.Length is 3 or 4
            && (stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
                || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
                || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
                || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
                || ((stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                     || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                    && stem.Length == 4 && char.IsAsciiDigit(stem[3])));

        // A name made only of invalid characters, spaces or dots ends up empty and becomes
        // "Untitled".
        return result.Length == 0 ? "Untitled" : reserved ? "_" + result : result;
    }

    /// <summary>
    /// A path inside <paramref name="folder"/> for the named file, made unique against
    /// what is already there with a " (2)", " (3)" suffix - Windows' own convention,
    /// which looks natural in Explorer and sorts next to the name it belongs with.
    /// </summary>
    public static string UniquePath(string folder, string baseName, string extension)
    {
        string name = SafeName(baseName);
        string path = Path.Combine(folder, name + extension);
        // Numbering starts at 2, so the first clash gives "Name (2)". A folder with the same name
        // also counts as a clash, since it would block the move.
        int suffix = 2;
        while (File.Exists(path) || Directory.Exists(path))
        {
            path = Path.Combine(folder, string.Create(
                CultureInfo.InvariantCulture, $"{name} ({suffix}){extension}"));
            suffix++;
        }

        return path;
    }

    /// <summary>
    /// Writes into a partial file that is moved into place once complete, so a
    /// cancelled or crashed export never leaves a file that looks finished.
    /// </summary>
    private static async Task WriteFileAsync(
        string path, Func<Stream, Task> write, CancellationToken cancellationToken)
    {
        // FileMode.Create replaces a partial file left behind by an earlier failed run.
        string partial = path + ".valdetec-partial";
        try
        {
            FileStream stream = new(
                partial, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 65536, useAsync: true);
            await using (stream.ConfigureAwait(false))
            {
                await write(stream).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // A cancellation that arrives after writing finishes still stops the file from
            // appearing under its final name.
            cancellationToken.ThrowIfCancellationRequested();
            // Move refuses to overwrite, so if the name has been taken since UniquePath checked
            // it, this throws and the catch below removes the partial file.
            File.Move(partial, path, overwrite: false);
        }
        catch
        {
            try
            {
                File.Delete(partial);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                // Best-effort. The caller already has the real failure.
            }

            // A bare throw rethrows the original failure, including cancellation, with its stack
            // intact.
            throw;
        }
    }

    private static void WriteValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string text:
                writer.WriteStringValue(text);
                break;
            case bool flag:
                writer.WriteBooleanValue(flag);
                break;
            case long number:
                writer.WriteNumberValue(number);
                break;
            case int number:
                writer.WriteNumberValue(number);
                break;
            // NaN and infinities have no JSON number form, and the writer throws on them, so they
            // fall through to text.
            case double number when double.IsFinite(number):
                writer.WriteNumberValue(number);
                break;
            case DateTimeOffset date:
                // Dates use the same text as the CSV, so the two files agree.
                writer.WriteStringValue(DataSetText.ForFile(date, DataSetValueKind.Date));
                break;
            default:
                // Any other type, including float and decimal, is written as its text form.
                writer.WriteStringValue(DataSetText.ForFile(value, DataSetValueKind.Text));
                break;
        }
    }

    /// <summary>
    /// HtmlEncode also encodes quotes, so the result can go inside a double-quoted attribute.
    /// </summary>
    private static string Html(string text) => WebUtility.HtmlEncode(text);
}
