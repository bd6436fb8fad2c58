using System.Data.Common;
using System.Text;
using Valdetec.Core.Text;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.DataSets;

/// <summary>Writes a database's tables as CSV files plus the schema as SQL.</summary>
internal static class DatabaseTables
{
    // Binary cells ride inline up to this size; larger blobs are summarized in place.
    private const int MaxInlineBytes = 256;

    private const int MaxTables = 2000;

    /// <summary>Saves every table of the database open on <paramref name="connection"/>.</summary>
    internal static async Task<int> SaveAsync(
        SqliteConnection connection, string folder, CancellationToken cancellationToken)
    {
        // Read the catalogue before any data loop holds a reader.
        var tables = new List<(string Name, string? Sql)>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT name, sql FROM sqlite_master WHERE type = 'table' " +
                              "AND name NOT LIKE 'sqlite_%' ORDER BY name";
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            // Catalogue rows past MaxTables are never read, so those tables get neither a CSV nor
            // a schema entry.
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                   && tables.Count < MaxTables)
                tables.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
        }

        Directory.CreateDirectory(folder);
        var files = 0;
        var schema = new StringBuilder();
        foreach (var (name, sql) in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The definition is appended before the table is read, so it survives a read failure
            // below.
            if (sql is not null) schema.Append(sql).Append(";\n\n");
            try
            {
                if (await SaveTableAsync(connection, name, folder, cancellationToken).ConfigureAwait(false))
                    files++;
            }
            catch (SqliteException)
            {
                // WITHOUT ROWID and virtual tables can fail to read; the schema is kept.
                schema.Append("-- ").Append(name).Append(": could not be read as a table\n\n");
            }
        }

        // A unique name: two databases whose names sanitize to the same stem must not
        // interleave through a fixed name.
        await File.WriteAllTextAsync(DataSetExporter.UniquePath(folder, "Table definitions", ".sql"),
                schema.ToString(), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        // The extra one counts the SQL file, which is written even when no table yields a CSV.
        return files + 1;
    }

    private static async Task<bool> SaveTableAsync(
        SqliteConnection connection, string table, string folder, CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM " + DataSetSql.Quote(table);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        // An empty table yields no file.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            return false;

        // Stage under a partial name and promote only a completed file.
        var path = DataSetExporter.UniquePath(folder, table, ".csv");
        var partial = path + ".valdetec-partial";
        try
        {
            // The UTF-8 byte order mark and CRLF line ends suit spreadsheet readers; the SQL file
            // is written without a mark.
            await using (var stream = new StreamWriter(partial, false, new UTF8Encoding(true), 65536)
            {
                NewLine = "\r\n",
            })
            {
                var header = new StringBuilder(512);
                for (var i = 0; i < reader.FieldCount; i++)
                    header.Append(i > 0 ? "," : string.Empty).Append(CsvCell.Encode(reader.GetName(i), false));
                await stream.WriteLineAsync(header, cancellationToken).ConfigureAwait(false);

                // A do-while, because the emptiness check already moved to the first row; a plain
                // while loop would drop that row.
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The header builder is reused as the row buffer.
                    header.Clear();
                    for (var i = 0; i < reader.FieldCount; i++)
                        header.Append(i > 0 ? "," : string.Empty).Append(CsvCell.Encode(Cell(reader, i), false));
                    await stream.WriteLineAsync(header, cancellationToken).ConfigureAwait(false);
                }
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false));
            }
            // Move claims the name atomically and fails if one appeared since UniquePath
            // looked — a racing export can never be clobbered.
            File.Move(partial, path);
            return true;
        }
        catch
        {
            // Only I/O and access errors from the cleanup are swallowed, so the rethrow still
            // carries the original failure.
            try { File.Delete(partial); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    private static string Cell(SqliteDataReader reader, int column)
    {
        // NULL and an empty string both export as an empty cell, so the CSV cannot tell them
        // apart.
        if (reader.IsDBNull(column)) return string.Empty;
        var value = reader.GetValue(column);
        // Invariant culture keeps '.' as the decimal separator on any locale, and "R" lets doubles
        // round-trip. A 3-byte blob becomes "0x" plus six hex digits.
        return value switch
        {
            string text => text,
            long integer => integer.ToString(System.Globalization.CultureInfo.InvariantCulture),
            double real => real.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            byte[] blob when blob.Length <= MaxInlineBytes => "0x" + Convert.ToHexString(blob),
            byte[] blob => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"[{blob.Length} bytes of data]"),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
        };
    }
}
