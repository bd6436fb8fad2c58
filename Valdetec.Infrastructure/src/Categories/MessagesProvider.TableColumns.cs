using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class MessagesProvider
{
    /// <summary>
    /// Returns the set of column names present on a table.
    /// </summary>
    private static async Task<HashSet<string>> ReadTableColumnsAsync(
        SqliteConnection connection,
        string table)
    {
        // Names compare case-insensitively, so a check for "Id" also matches a column named "id".
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var command = connection.CreateCommand();
        await using var commandDisposal = command.ConfigureAwait(false);
        command.CommandText = "SELECT * FROM pragma_table_info(@table)";
        command.Parameters.AddWithValue("@table", table);

        var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        await using var readerDisposal = reader.ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            set.Add(reader.GetString(1));
        }

        return set;
    }
}
