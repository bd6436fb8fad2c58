/*
 * Writes a header line and then each row as comma-joined cells to a UTF-8 file with a byte order
 * mark and CRLF line endings. Any existing file at the path is replaced.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Core.Text;

namespace Valdetec.Desktop.Services;

public static class CsvWriter
{
    public static async Task WriteAsync(
        string path,
        IReadOnlyList<string> header,
        IEnumerable<IReadOnlyList<string>> rows,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(rows);

        var stream = new StreamWriter(
            path,
            append: false,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        await using var disposal = stream.ConfigureAwait(false);
        stream.NewLine = "\r\n";

        await stream.WriteLineAsync(Line(header)).ConfigureAwait(false);
        // Rows are enumerated lazily. Cancellation is checked before each row, so a cancelled
        // write leaves the header and any rows already written.
        foreach (IReadOnlyList<string> row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await stream.WriteLineAsync(Line(row)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cells are encoded by CsvCell.Encode; an empty list yields an empty line.
    /// </summary>
    internal static string Line(IReadOnlyList<string> cells)
    {
        var line = new StringBuilder(cells.Count * 16);
        for (int i = 0; i < cells.Count; i++)
        {
            if (i > 0)
                line.Append(',');
            line.Append(Escape(cells[i]));
        }
        return line.ToString();
    }

    private static string Escape(string cell) => CsvCell.Encode(cell, false);
}
