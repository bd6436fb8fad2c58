using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Sha256 is lowercase hex; ObjectCount also includes indexes, views and triggers, TableCount only
/// objects of type table, and ColumnCount the table_xinfo rows read.
/// </summary>
public sealed record MessengerDatabaseSchemaFingerprint(string Sha256, int ObjectCount, int TableCount, int ColumnCount);

internal static class MessengerDatabaseSchema
{
    public static async Task<MessengerDatabaseSchemaFingerprint> FingerprintAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        List<SchemaObject> objects = new();
        using (SqliteCommand command = connection.CreateCommand())
        {
            // ORDER BY makes the serialization independent of storage order, and COALESCE turns a
            // null sql into an empty string so every cell can be read with GetString.
            command.CommandText = """
            SELECT type, name, tbl_name, COALESCE(sql, '')
            FROM sqlite_schema
            WHERE name NOT LIKE 'sqlite_%'
            ORDER BY type, name, tbl_name, sql;
            """;
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                objects.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
        }
        // The capacity is only an initial size estimate; the builder grows as needed.
        StringBuilder contract = new(objects.Count * 128);
        int columnCount = 0;
        foreach (SchemaObject item in objects)
        {
            Append(contract, item.Type);
            Append(contract, item.Name);
            Append(contract, item.TableName);
            Append(contract, item.Sql);
            // Only tables get column metadata appended, and only they are counted in TableCount.
            if (!item.Type.Equals("table", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                using SqliteCommand columns = connection.CreateCommand();
                // table_xinfo includes generated columns. The identifier is schema-sourced, so quote
                // doubling keeps the statement valid; user rows are never interpolated.
                columns.CommandText = "PRAGMA table_xinfo(" + QuoteIdentifier(item.Name) + ");";
                await using SqliteDataReader metadata = await columns.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await metadata.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // PRAGMA rows are an ordered sequence of scalar cells.
                    columnCount++;
                    for (int ordinal = 0; ordinal < metadata.FieldCount; ordinal++)
                        Append(contract, metadata.IsDBNull(ordinal) ? string.Empty : Convert.ToString(metadata.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
                }
            }
            catch (SqliteException)
            {
                // A table whose columns can't be read adds this fixed marker instead of failing
                // the whole fingerprint.
                Append(contract, "<columns-unavailable>");
            }
        }
        // The hash input is the UTF-8 encoding of the full contract text.
        return new(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(contract.ToString()))), objects.Count,
            objects.Count(item => item.Type.Equals("table", StringComparison.OrdinalIgnoreCase)), columnCount);
    }
    /// <summary>
    /// Prefixing each value with its length keeps field boundaries unambiguous: "ab","c" serializes
    /// as "2:ab\n1:c\n" while "a","bc" gives "1:a\n2:bc\n".
    /// </summary>
    private static void Append(StringBuilder destination, string value)
        => destination.Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(value).Append('\n');
    /// <summary>
    /// Doubles any embedded double quote and wraps the result in quotes, so my"t becomes "my""t".
    /// </summary>
    private static string QuoteIdentifier(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    private sealed record SchemaObject(string Type, string Name, string TableName, string Sql);
}
