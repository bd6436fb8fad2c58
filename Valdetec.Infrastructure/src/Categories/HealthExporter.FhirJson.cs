/*
 * Reads stored FHIR resources from the original_fhir_resources table and returns each blob that
 * looks like JSON, paired with a unique file name built from its type and id. Rows are read
 * ordered by type, then by row id, so duplicate-name suffixes follow that order. A SQLite error
 * while reading discards everything collected so far and returns an empty list.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Formats.Tar;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using ZstdSharp;
using Microsoft.Data.Sqlite;
using Valdetec.Core;
using Valdetec.Core.Categories;

namespace Valdetec.Infrastructure.Categories;

internal sealed partial class HealthExporter
{
    public async Task<List<(string Name, byte[] Content)>> ExportOriginalFhirJsonAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        List<(string Name, byte[] Content)> exported = [];

        // A missing table means there is nothing to export, not an error.
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "original_fhir_resources").ConfigureAwait(false))
        {
            return exported;
        }

        HashSet<string> usedNames = new(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT type, id, raw_content FROM original_fhir_resources ORDER BY type, ROWID";
        try
        {
            SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using ConfiguredAsyncDisposable readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (reader.IsDBNull(2))
                {
                    continue;
                }

                byte[]? content = reader.GetFieldValue<byte[]>(2);
                // Only a blob whose first byte is an opening bracket or brace is kept, and no
                // further JSON check is done, so leading whitespace causes a skip.
                if (content is not { Length: > 0 } || content[0] is not (byte)'[' and not (byte)'{')
                {
                    continue;
                }

                string baseName = $"{FileSafe(reader.IsDBNull(0) ? "Record" : reader.GetString(0))}-{FileSafe(reader.IsDBNull(1) ? "unnamed" : reader.GetString(1))}";
                string fileName = $"{baseName}.json";
                int duplicateIndex = 2;
                // Names differing only in case collide. For base name B, the second row gets
                // B-2.json and a third gets B-3.json, because the counter restarts at 2 for each
                // row.
                while (!usedNames.Add(fileName))
                {
                    fileName = string.Create(CultureInfo.InvariantCulture, $"{baseName}-{duplicateIndex}.json");
                    duplicateIndex++;
                }

                exported.Add((fileName, content));
            }
        }
        catch (SqliteException)
        {
            exported.Clear();
        }

        return exported;
    }
}
