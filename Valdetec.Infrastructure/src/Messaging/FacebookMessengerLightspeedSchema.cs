/*
 * Loads a snapshot of the tables and views in an open SQLite connection whose names do not match
 * sqlite_%, recording each object's column names and the stored SQL of views. LoadAsync builds the
 * instance; every other instance member only reads the dictionaries it fills and never queries the
 * database again. Lookups ignore case, but FirstColumn and Quote return identifiers in their
 * stored spelling, quoted for splicing into SQL text. CountAsync is static and queries the
 * connection directly.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>A read-only, canonical-spelling map of an already-open Lightspeed database.</summary>
internal sealed partial class FacebookMessengerLightspeedSchema
{
    /// <summary>
    /// Maps each object name to a case-insensitive map from column name to stored spelling; an
    /// object is a key here only if its column listing succeeded.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _columns;
    /// <summary>
    /// A view whose stored SQL is null is kept with empty text, so IsView still reports it.
    /// </summary>
    private readonly Dictionary<string, string> _viewSql;

    private FacebookMessengerLightspeedSchema(
        Dictionary<string, Dictionary<string, string>> columns,
        Dictionary<string, string> viewSql,
        IReadOnlyList<string> tables)
    {
        _columns = columns;
        _viewSql = viewSql;
        Tables = tables;
    }

    public IReadOnlyList<string> Tables { get; }

    public static async Task<FacebookMessengerLightspeedSchema> LoadAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var objects = new List<(string Name, string Type, string? Sql)>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT name, type, sql FROM sqlite_schema
                WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%'
                ORDER BY name COLLATE BINARY;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                objects.Add((
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2)));
            }
        }

        var columns = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var views = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tables = new List<string>();
        foreach (var (name, type, sql) in objects)
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var pragma = connection.CreateCommand();
                pragma.CommandText = "SELECT name FROM pragma_table_info($name);";
                pragma.Parameters.AddWithValue("$name", name);
                await using var reader = await pragma.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var column = reader.GetString(0);
                    // TryAdd keeps the first spelling when names differ only by case, so "Id" then
                    // "ID" both resolve to "Id".
                    names.TryAdd(column, column);
                }
            }
            catch (SqliteException)
            {
                // An object whose column listing throws is dropped entirely, so Exists, Has and
                // Tables all treat it as absent.
                continue;
            }

            columns[name] = names;
            if (type.Equals("view", StringComparison.OrdinalIgnoreCase))
            {
                views[name] = sql ?? string.Empty;
            }
            else
            {
                tables.Add(name);
            }
        }

        return new FacebookMessengerLightspeedSchema(columns, views, tables);
    }

    public bool Exists(string table) => _columns.ContainsKey(table);

    public bool IsView(string table) => _viewSql.ContainsKey(table);

    public bool Has(string table, string column) =>
        _columns.TryGetValue(table, out var names) && names.ContainsKey(column);

    /// <summary>
    /// With no columns this returns true even for an unknown table, because All over an empty array
    /// is true.
    /// </summary>
    public bool HasAll(string table, params string[] columns) => columns.All(column => Has(table, column));

    /// <summary>
    /// Candidate order sets priority: the first name the table has wins and comes back quoted in
    /// the table's own spelling; returns null if none match or the table is unknown.
    /// </summary>
    public string? FirstColumn(string table, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (_columns.TryGetValue(table, out var names) && names.TryGetValue(candidate, out var actual))
            {
                return Quote(actual);
            }
        }

        return null;
    }

    /// <summary>
    /// For an unknown table every requested column is reported missing.
    /// </summary>
    public IReadOnlyList<string> Missing(string table, params string[] columns) =>
        [.. columns.Where(column => !Has(table, column))];

    /// <summary>
    /// Given SQL "SELECT * FROM [threads] JOIN m", this yields threads and m; only a leading letter
    /// or underscore followed by letters, digits and underscores is captured. An empty set can mean
    /// not a view, no matches, or a regex timeout.
    /// </summary>
    public IReadOnlySet<string> ViewSources(string view)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!_viewSql.TryGetValue(view, out var sql))
        {
            return result;
        }

        try
        {
            foreach (Match match in ViewSourcePattern().Matches(sql))
            {
                result.Add(match.Groups[1].Value);
            }
        }
        catch (RegexMatchTimeoutException)
        {
            result.Clear();
        }

        return result;
    }

    /// <summary>
    /// Doubles embedded double quotes, so a"b becomes "a""b".
    /// </summary>
    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    public static async Task<long> CountAsync(SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        // The name is quoted as passed, without checking it against the loaded schema.
        command.CommandText = "SELECT count(*) FROM " + Quote(table) + ";";
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The 250 millisecond limit raises RegexMatchTimeoutException, which ViewSources turns into an
    /// empty result.
    /// </summary>
    [GeneratedRegex("\\b(?:FROM|JOIN)\\s+[\"`\\[]?([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, matchTimeoutMilliseconds: 250)]
    private static partial Regex ViewSourcePattern();
}
