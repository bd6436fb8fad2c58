using Microsoft.Data.Sqlite;
using System.Globalization;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>
/// Checks whether a row decoded from the freelist is still present in its table, by looking it
/// up on its primary key.
/// </summary>
/// <remarks>
/// A freed page's B-tree pages — an index's, or a table interior page's — can still hold an
/// intact copy of a live row: the one they pointed at before that row was reinserted elsewhere.
/// Reported as a deleted row, such a copy would contradict a row the parser confirms is present,
/// so live records are removed before the residue stream is handed to it rather than weakening
/// the parser's comparison of two incompatible identities (spec 3.7.1).
///
/// The lookup is by the same columns the bookmark-matching stage compares on, and the same
/// caveats apply (spec 5.3.2): a table with no primary key has no identity to match on — the
/// record then stays in the residue stream, as its row is indistinguishable from an unrelated
/// reinsertion.
/// </remarks>
public static class LiveRows
{
    /// <summary>
    /// Gets a value indicating whether <paramref name="record"/>'s table still holds a row under
    /// the identity of the record's own decoded primary key columns.
    /// </summary>
    public static async Task<bool> ExistsAsync(
        SqliteConnection connection, ResidueRecord record, IReadOnlyList<int> identityColumns,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(identityColumns);

        // With no identity columns the row cannot be identified, so the record is reported as not
        // live and stays in the residue stream.
        if (identityColumns.Count == 0)
        {
            return false;
        }

        using SqliteCommand command = connection.CreateCommand();
        List<string> predicates = new(identityColumns.Count);
        foreach (int index in identityColumns)
        {
            // The key column lies past the decoded prefix, so there is nothing to look it up by
            // and the record is kept.
            if (index < 0 || index >= record.DecodedColumns)
            {
                return false;
            }

            // An INTEGER PRIMARY KEY column is an alias for the rowid: a record stores NULL for
            // it, so compare against the record's rowid instead — the same adjustment the
            // bookmark-matching stage makes (spec 5.3.2).
            object? value = record.Values[index];
            if (record.Table.Columns[index].IsRowIdAlias)
            {
                // No rowid was recovered, so the aliased key is unknown and the record is kept.
                if (record.RowId is not long aliased)
                {
                    return false;
                }

                value = aliased;
            }

            // Parameters are named $p0, $p1 and so on, in predicate order.
            string parameter = "$p" + predicates.Count.ToString(CultureInfo.InvariantCulture);
            // IS is used instead of = so that a NULL key value matches a stored NULL, which =
            // never does.
            predicates.Add($"{Quote(record.Table.Columns[index].Name)} IS {parameter}");
            // A SQL NULL is passed as DBNull.Value.
            command.Parameters.AddWithValue(parameter, value ?? DBNull.Value);
        }

        // SELECT 1 FROM "<table>" WHERE <c0> IS ? AND <c1> IS ? ...
        command.CommandText =
            $"SELECT 1 FROM {Quote(record.Table.Name)} WHERE {string.Join(" AND ", predicates)} LIMIT 1";
        // ExecuteScalar returns null when no row matches.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string identifier) =>
        "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
