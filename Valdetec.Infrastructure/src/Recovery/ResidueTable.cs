using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>
/// A source table, described just closely enough to reconstruct a deleted row.
/// </summary>
public sealed class ResidueTable
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ResidueTable"/> class.
    /// </summary>
    /// <param name="name">The table name.</param>
    /// <param name="columns">The columns, in storage order, each with its declared affinity.</param>
    /// <param name="minimumStoredColumns">
    /// How many columns an intact record of this schema stores on disk, clamped to between one
    /// and the column count.
    /// </param>
    public ResidueTable(string name, IReadOnlyList<ResidueColumn> columns, int minimumStoredColumns)
    {
        // The constructor rejects an empty name and a table with no columns, so every instance has
        // at least one column.
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(columns);
        if (columns.Count == 0)
        {
            throw new ArgumentException("A table needs at least one column.", nameof(columns));
        }

        this.Name = name;
        this.Columns = columns;
        // Clamped so that, with five columns, a requested minimum of 0 becomes 1 and a requested
        // minimum of 9 becomes 5.
        this.MinimumStoredColumns = Math.Clamp(minimumStoredColumns, 1, columns.Count);
    }

    /// <summary>
    /// Gets the table name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the columns, in storage order, each with its declared affinity.
    /// </summary>
    public IReadOnlyList<ResidueColumn> Columns { get; }

    /// <summary>
    /// Gets how many columns an intact record of this schema stores on disk. A decoder uses it to
    /// tell a record that was cut short by its page edge from one that merely lost a trailing
    /// column: a shorter-than-minimum record is unreliable, while extra columns beyond the table's
    /// current width are a normal side-effect of the table having had more columns in the past.
    /// </summary>
    public int MinimumStoredColumns { get; }

    /// <summary>
    /// Gets the index of the column with the given name (case-insensitive), or <c>-1</c> when
    /// the column is not part of this table.
    /// </summary>
    public int IndexOf(string column)
    {
        for (int i = 0; i < this.Columns.Count; i++)
        {
            // Ordinal, case-insensitive matching, so "Id" and "ID" find the same column.
            if (string.Equals(this.Columns[i].Name, column, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Reads a table's columns from the live database.
    /// </summary>
    /// <remarks>
    /// Uses <c>pragma_table_xinfo</c> rather than <c>pragma_table_info</c>, so generated columns
    /// are listed too and can be told apart by their <c>hidden</c> value.
    /// </remarks>
    public static async Task<ResidueTable?> ReadAsync(
        SqliteConnection connection, string table, int? minimumStoredColumns = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrEmpty(table);

        using (SqliteCommand createCommand = connection.CreateCommand())
        {
            createCommand.CommandText =
                "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $name";
            createCommand.Parameters.AddWithValue("$name", table);
            // A missing table returns no row, so the result is not a string and no description is
            // built.
            if (await createCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not string createSql
                || createSql.Contains("WITHOUT ROWID", StringComparison.OrdinalIgnoreCase))
            {
                // WITHOUT ROWID tables store rows under their primary key, not a rowid, and their
                // free-block records lead with key columns rather than a leading rowid varint,
                // so such a table is not supported.
                return null;
            }
        }

        List<(string Name, string DeclaredType, int PrimaryKeyOrder)> columns = [];
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT name, type, pk, hidden FROM pragma_table_xinfo($name) ORDER BY cid";
            command.Parameters.AddWithValue("$name", table);

            // Columns come back in cid order, which is the order the values are read in.
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // hidden: 0 = ordinary column, 3 = stored generated column; only these are kept.
                long hidden = reader.GetInt64(3);
                // Any other hidden value drops the column.
                if (hidden is 0 or 3)
                {
                    // A column with no declared type gets an empty string, which AffinityOf maps
                    // to Blob.
                    columns.Add((reader.GetString(0), reader.IsDBNull(1) ? string.Empty : reader.GetString(1), reader.GetInt32(2)));
                }
            }
        }

        // Returning here keeps the constructor from throwing when the filter removes every column.
        if (columns.Count == 0)
        {
            return null;
        }

        // INTEGER PRIMARY KEY makes that one column an alias for the rowid — but only when it is
        // the sole primary key column. With a composite key, or none, the rowid is unrelated.
        bool singleKey = columns.Count(column => column.PrimaryKeyOrder > 0) == 1;

        // When no minimum is given, every kept column is assumed to be stored.
        return new ResidueTable(
            table,
            [.. columns.Select(column => new ResidueColumn(
                column.Name,
                AffinityOf(column.DeclaredType),
                singleKey && column.PrimaryKeyOrder > 0
                    && column.DeclaredType.Equals("INTEGER", StringComparison.OrdinalIgnoreCase)))],
            minimumStoredColumns ?? columns.Count);
    }

    /// <summary>
    /// Maps a declared column type to the storage class SQLite would apply, following the
    /// affinity rules of the SQLite file-format documentation (spec 2.9.2).
    /// </summary>
    public static ResidueAffinity AffinityOf(string declaredType)
    {
        ArgumentNullException.ThrowIfNull(declaredType);

        // The rules are tested in this order, and the first match wins. For example, "FLOATING
        // POINT" is WholeNumber because it contains "INT", even though it also contains "FLOA".
        if (declaredType.Contains("INT", StringComparison.OrdinalIgnoreCase))
        {
            return ResidueAffinity.WholeNumber;
        }

        if (declaredType.Contains("CHAR", StringComparison.OrdinalIgnoreCase)
            || declaredType.Contains("CLOB", StringComparison.OrdinalIgnoreCase)
            || declaredType.Contains("TEXT", StringComparison.OrdinalIgnoreCase))
        {
            return ResidueAffinity.Text;
        }

        // Only an empty declared type, not an unrecognised one, maps to Blob. For example,
        // "DECIMAL(10,2)" falls through to Numeric.
        if (declaredType.Length == 0 || declaredType.Contains("BLOB", StringComparison.OrdinalIgnoreCase))
        {
            return ResidueAffinity.Blob;
        }

        if (declaredType.Contains("REAL", StringComparison.OrdinalIgnoreCase)
            || declaredType.Contains("FLOA", StringComparison.OrdinalIgnoreCase)
            || declaredType.Contains("DOUB", StringComparison.OrdinalIgnoreCase))
        {
            return ResidueAffinity.Real;
        }

        return ResidueAffinity.Numeric;
    }
}
