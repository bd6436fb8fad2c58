/*
 * Helpers for the data set readers that inspect a SQLite schema, build column references that
 * tolerate missing columns, fetch rows as plain object arrays, and turn loosely typed cells into
 * text, numbers, flags and dates. ColumnsAsync gives the set that Pick chooses names from. Pick's
 * output can go into SQL run by RowsAsync, and the value converters then read the resulting cells.
 */
using System.Data.Common;
using System.Globalization;
using Valdetec.Infrastructure.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.DataSets;

// SQL helpers the data set readers share.
internal static class DataSetSql
{
    internal static Task<bool> TableExistsAsync(SqliteConnection connection, string table) =>
        SimpleCategoryDatabase.TableExistsAsync(connection, table);

    // The first of several candidate tables that exists, or null.
    internal static async Task<string?> FirstTableAsync(SqliteConnection connection, params string[] tables)
    {
        // Candidates are checked in order, so the preferred table should be listed first.
        foreach (var table in tables)
        {
            if (await TableExistsAsync(connection, table).ConfigureAwait(false))
            {
                return table;
            }
        }
        return null;
    }

    // The column names a table actually carries.
    internal static async Task<HashSet<string>> ColumnsAsync(SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        // Case-insensitive, matching SQLite's own treatment of identifiers.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(" + Quote(table) + ")";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            columns.Add(reader.GetString(1));
        }
        return columns;
    }

    // The first of several column names the schema actually has, or NULL.
    internal static string Pick(HashSet<string> columns, params string[] candidates)
    {
        // Returns the literal NULL when none match, so a SELECT built from Pick still runs and
        // yields null cells. With candidates ZTITLE and ZNAME and only ZNAME present, the result
        // is ZNAME in quotes.
        var name = candidates.FirstOrDefault(columns.Contains);
        return name is null ? "NULL" : Quote(name);
    }

    /// <summary>
    /// Embedded quotes are doubled: a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    // Every row's cells, null where the column is NULL.
    internal static async Task<List<object?[]>> RowsAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        var rows = new List<object?[]>();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        }
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var row = new object?[reader.FieldCount];
            for (var index = 0; index < row.Length; index++)
            {
                // DBNull becomes null, so the converters below treat a missing value and NULL
                // alike.
                row[index] = reader.IsDBNull(index) ? null : reader.GetValue(index);
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Empty strings and blobs count as no text, and numbers are formatted culture-invariantly.
    /// </summary>
    internal static string? Text(object? value) => value switch
    {
        null => null,
        string text => text.Length == 0 ? null : text,
        byte[] => null,
        IFormattable format => format.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };

    /// <summary>
    /// A double is truncated only when it is finite and below 9e18 in magnitude, which is inside
    /// long's range, so the cast cannot overflow: 3.9 gives 3. Strings must parse as invariant
    /// integers.
    /// </summary>
    internal static long? Whole(object? value) => value switch
    {
        null => null,
        long number => number,
        double number when double.IsFinite(number) && Math.Abs(number) < 9.0E18 => (long)number,
        string text when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) => number,
        _ => null,
    };

    internal static double? Real(object? value) => SimpleCategoryDatabase.ReadNumber(value ?? DBNull.Value);

    /// <summary>
    /// Any nonzero whole value is true, and values Whole cannot read give null.
    /// </summary>
    internal static bool? Flag(object? value) => Whole(value) is { } number ? number != 0 : null;

    // Seconds since 2001 UTC.
    internal static DateTimeOffset? AppleDate(object? value) =>
        Real(value) is { } seconds && seconds != 0 ? SimpleCategoryDatabase.AppleSeconds(seconds) : null;

    // Seconds since 1970 UTC.
    internal static DateTimeOffset? UnixDate(object? value) =>
        Whole(value) is { } seconds && seconds > 0 ? SimpleCategoryDatabase.UnixSeconds(seconds) : null;

    /// <summary>
    /// Values above 100 billion are taken as milliseconds: 1_700_000_000_000 becomes 1_700_000_000
    /// seconds. Zero and negative values give null.
    /// </summary>
    internal static DateTimeOffset? UnixDateOrMilliseconds(object? value) =>
        Whole(value) is { } number && number > 0 ? UnixDate(number > 100_000_000_000 ? number / 1000 : number) : null;

    // Smaller values are seconds since 2001, larger ones seconds since 1970.
    internal static DateTimeOffset? EitherDate(object? value)
    {
        // Non-numeric, zero or negative input gives null.
        if (Real(value) is not { } number || number <= 0)
        {
            return null;
        }
        // For example, 500_000_000 is read as seconds since 2001 and 1_600_000_000 as Unix
        // seconds, truncated to whole seconds.
        return number < 1_168_300_800 ? SimpleCategoryDatabase.AppleSeconds(number) : SimpleCategoryDatabase.UnixSeconds((long)number);
    }

    /// <summary>
    /// Exposes the private Apple epoch value to other code.
    /// </summary>
    internal static DateTimeOffset AppleEpochStart => AppleEpoch;
    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    // First iPhone shipped in 2007; older dates are noise in any recorded system or user file.
    private static readonly DateTimeOffset FirstIPhone = new(2007, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Null and anything earlier than FirstIPhone become null, and later dates pass through
    /// unchanged.
    /// </summary>
    internal static DateTimeOffset? Recorded(DateTimeOffset? date) => date is { } real && real >= FirstIPhone ? real : null;
}
