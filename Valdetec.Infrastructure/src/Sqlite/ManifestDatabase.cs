using System.Runtime.CompilerServices;
using Valdetec.Core.Errors;
using Valdetec.Core.Manifest;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Sqlite;

/// <summary>
/// A backup's Manifest.db, the list of every file in it, read through read-only connections:
/// the backup's own file when it is plain, or the decrypted private copy when it is encrypted.
/// </summary>
internal sealed class ManifestDatabase : IManifestDatabase, IAsyncDisposable
{
    /// <summary>
    /// Row reads these columns by position, so their order must stay fileID, domain, relativePath,
    /// flags, file.
    /// </summary>
    private const string Columns = "fileID, domain, relativePath, flags, file";

    private readonly ReadOnlyConnectionFactory _connections;
    private readonly bool _readsInPlace;

    private ManifestDatabase(ReadOnlyConnectionFactory connections, bool readsInPlace)
    {
        _connections = connections;
        _readsInPlace = readsInPlace;
    }

    /// <summary>Opens the manifest at <paramref name="path"/> and checks that it holds the Files table.</summary>
    /// <param name="readsInPlace">True when <paramref name="path"/> is the backup's own file rather than a private copy.</param>
    public static async Task<ManifestDatabase> OpenAsync(string path, bool readsInPlace, CancellationToken cancellationToken)
    {
        var database = new ManifestDatabase(ReadOnlyConnectionFactory.Create(path), readsInPlace);
        try
        {
            // One connection is opened only to check the schema, so a file with no Files table is
            // refused here rather than at its first query.
            await using var connection = await database._connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Files'";
            if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 0)
            {
                throw new BackupFormatException(BackupErrorCode.ManifestCorrupt, "Manifest.db holds no list of files.", path);
            }
        }
        catch (SqliteException exception)
        {
            // Clearing the pool on any failure leaves no handle open on the file. Provider errors
            // become a format error, and anything else, such as cancellation, is rethrown
            // unchanged.
            database._connections.ClearPool();
            throw new BackupFormatException(BackupErrorCode.ManifestCorrupt, "Manifest.db is not a readable database.", path, exception);
        }
        catch
        {
            database._connections.ClearPool();
            throw;
        }

        return database;
    }

    public string DatabasePath => _connections.DatabasePath;

    /// <summary>Completes when a background copy of the manifest has been adopted; this store never makes one.</summary>
    public Task Restored => Task.CompletedTask;

    /// <summary>Whether the manifest behind <paramref name="manifest"/> is read where the backup keeps it.</summary>
    public static bool ReadsInPlace(IManifestDatabase manifest) => Resolve(manifest)?._readsInPlace ?? true;

    /// <summary>A connection string for a private read of the manifest, for checks that open their own connection.</summary>
    public static string PrivateConnectionString(IManifestDatabase manifest) =>
        Resolve(manifest)?._connections.ConnectionString
        ?? new SqliteConnectionStringBuilder { DataSource = manifest.DatabasePath, Mode = SqliteOpenMode.ReadOnly }.ToString();

    /// <summary>
    /// A deferred manifest is unwrapped to whatever it holds now. For any other implementation this
    /// gives null, so ReadsInPlace reports true and PrivateConnectionString falls back to a plain
    /// read-only string on DatabasePath.
    /// </summary>
    private static ManifestDatabase? Resolve(IManifestDatabase manifest) => manifest switch
    {
        ManifestDatabase opened => opened,
        DeferredManifestDatabase deferred => deferred.Current as ManifestDatabase,
        _ => null,
    };

    public Task<long> CountAsync(CancellationToken cancellationToken) =>
        ScalarAsync("SELECT COUNT(*) FROM Files", null, cancellationToken);

    public async Task<ManifestRow?> FindAsync(FileId id, CancellationToken cancellationToken)
    {
        var rows = await QueryAsync($"SELECT {Columns} FROM Files WHERE fileID = $id LIMIT 1",
            command => command.Parameters.AddWithValue("$id", id.Hex), cancellationToken).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    public async Task<ManifestRow?> FindAsync(string domain, string relativePath, CancellationToken cancellationToken)
    {
        var rows = await QueryAsync($"SELECT {Columns} FROM Files WHERE domain = $domain AND relativePath = $path LIMIT 1",
            command =>
            {
                command.Parameters.AddWithValue("$domain", domain);
                command.Parameters.AddWithValue("$path", relativePath);
            }, cancellationToken).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    public async Task<bool> HasDescendantsAsync(string domain, string relativePath, CancellationToken cancellationToken)
    {
        // "Library/Prefs/" becomes "Library/Prefs/%", which matches paths under that folder but
        // not "Library/Prefs" itself or "Library/PrefsX". An empty path becomes "_%", which
        // matches any non-empty path in the domain.
        var prefix = relativePath.Length == 0 ? "_%" : LikePattern.EscapeTerm(relativePath.TrimEnd('/')) + "/%";
        return await ScalarAsync(
            "SELECT EXISTS (SELECT 1 FROM Files WHERE domain = $domain AND relativePath LIKE $prefix" + LikePattern.EscapeClause + ")",
            command =>
            {
                command.Parameters.AddWithValue("$domain", domain);
                command.Parameters.AddWithValue("$prefix", prefix);
            }, cancellationToken).ConfigureAwait(false) != 0;
    }

    public async IAsyncEnumerable<ManifestRow> ScanAsync(
        IProgress<long>? rowsRead,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {Columns} FROM Files";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        long count = 0;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Rows without a usable file id are skipped but still counted in the progress total.
            if (Row(reader) is { } row)
            {
                yield return row;
            }

            // Progress is reported every 4096 rows and once at the end.
            if (++count % 4096 == 0)
            {
                rowsRead?.Report(count);
            }
        }

        // When the count is a multiple of 4096, this final report repeats the last one.
        rowsRead?.Report(count);
    }

    public async Task<IReadOnlyList<string>> DomainsAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT domain FROM Files WHERE domain IS NOT NULL ORDER BY domain";
        var domains = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            domains.Add(reader.GetString(0));
        }

        return domains;
    }

    public async Task<IReadOnlyDictionary<string, long>> DomainFileCountsAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only rows whose flags is 1 are counted, so a domain with no such rows still appears,
        // with 0.
        command.CommandText = "SELECT domain, SUM(CASE WHEN flags = 1 THEN 1 ELSE 0 END) FROM Files WHERE domain IS NOT NULL GROUP BY domain ORDER BY domain";
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            counts[reader.GetString(0)] = reader.GetInt64(1);
        }

        return counts;
    }

    public Task<IReadOnlyList<ManifestRow>> FindFilesByNameAsync(
        IReadOnlyCollection<string> domains, string name, bool startsWith, int limit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(domains);
        ArgumentNullException.ThrowIfNull(name);
        var escaped = LikePattern.EscapeTerm(name);
        // The name is the last segment of the path: the whole path or what follows its last slash.
        var clause = startsWith
            ? "(relativePath LIKE $bare" + LikePattern.EscapeClause + " OR relativePath LIKE $nested" + LikePattern.EscapeClause + ")"
            : "(relativePath = $name OR relativePath LIKE $nested" + LikePattern.EscapeClause + ")";
        return FilesInAsync(domains, clause, limit, command =>
        {
            command.Parameters.AddWithValue("$name", name);
            command.Parameters.AddWithValue("$bare", escaped + "%");
            command.Parameters.AddWithValue("$nested", startsWith ? "%/" + escaped + "%" : "%/" + escaped);
        }, cancellationToken, startsWith ? row => !row.RelativePath[(row.RelativePath.LastIndexOf('/') + 1)..].StartsWith(name, StringComparison.OrdinalIgnoreCase) : null);
    }

    public Task<IReadOnlyList<ManifestRow>> FindFilesByExtensionsAsync(
        IReadOnlyCollection<string> domains, IReadOnlyCollection<string> extensions, int limit, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(domains);
        ArgumentNullException.ThrowIfNull(extensions);
        // No extensions gives no rows. Without this check the OR clause would be built from
        // nothing.
        if (extensions.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<ManifestRow>>([]);
        }

        var list = extensions.ToArray();
        var clause = "(" + string.Join(" OR ", list.Select((_, index) => "relativePath LIKE $ext" + index + LikePattern.EscapeClause)) + ")";
        return FilesInAsync(domains, clause, limit, command =>
        {
            for (var index = 0; index < list.Length; index++)
            {
                // Leading dots are trimmed, so ".jpg" and "jpg" both become "%.jpg".
                command.Parameters.AddWithValue("$ext" + index, "%." + LikePattern.EscapeTerm(list[index].TrimStart('.')));
            }
        }, cancellationToken, null);
    }

    public async Task<IReadOnlyList<ManifestRow>> SearchFilePathsAsync(string term, int limit, long offset, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(term);
        return await QueryAsync(
            $"SELECT {Columns} FROM Files WHERE flags = 1 AND (relativePath LIKE $term{LikePattern.EscapeClause} OR domain LIKE $term{LikePattern.EscapeClause}) ORDER BY domain, relativePath LIMIT $limit OFFSET $offset",
            command =>
            {
                command.Parameters.AddWithValue("$term", LikePattern.Contains(term));
                // In SQLite a negative LIMIT means no limit, so clamping to 0 makes a negative
                // value return nothing instead.
                command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
                command.Parameters.AddWithValue("$offset", Math.Max(0, offset));
            }, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        _connections.ClearPool();
        return ValueTask.CompletedTask;
    }

    private async Task<IReadOnlyList<ManifestRow>> FilesInAsync(
        IReadOnlyCollection<string> domains, string clause, int limit, Action<SqliteCommand> bind,
        CancellationToken cancellationToken, Func<ManifestRow, bool>? reject)
    {
        var domainList = domains.ToArray();
        // Unlike an empty extension list, an empty domain list means no domain filter: every
        // domain is searched.
        var domainClause = domainList.Length == 0
            ? string.Empty
            : " AND domain IN (" + string.Join(", ", domainList.Select((_, index) => "$d" + index)) + ")";
        var rows = await QueryAsync(
            $"SELECT {Columns} FROM Files WHERE flags = 1 AND {clause}{domainClause} ORDER BY domain, relativePath LIMIT $limit",
            command =>
            {
                bind(command);
                for (var index = 0; index < domainList.Length; index++)
                {
                    command.Parameters.AddWithValue("$d" + index, domainList[index]);
                }

                command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            }, cancellationToken).ConfigureAwait(false);
        // The reject filter runs after LIMIT, so fewer than limit rows can come back even when
        // more would match.
        return reject is null ? rows : rows.Where(row => !reject(row)).ToArray();
    }

    private async Task<IReadOnlyList<ManifestRow>> QueryAsync(string sql, Action<SqliteCommand>? bind, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind?.Invoke(command);
        var rows = new List<ManifestRow>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (Row(reader) is { } row)
            {
                rows.Add(row);
            }
        }

        return rows;
    }

    private async Task<long> ScalarAsync(string sql, Action<SqliteCommand>? bind, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind?.Invoke(command);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _connections.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception)
        {
            // A failure to open after the manifest passed its check is reported as an I/O error,
            // not as a format error.
            throw new BackupIoException(BackupErrorCode.DatabaseCorrupt, "Manifest.db could not be opened.", DatabasePath, exception);
        }
    }

    /// <summary>A row whose file id is not forty lower-case hex digits is left out.</summary>
    private static ManifestRow? Row(SqliteDataReader reader)
    {
        // A null return tells QueryAsync and ScanAsync to skip the row.
        if (reader.IsDBNull(0) || !FileId.TryParse(reader.GetString(0), out var id))
        {
            return null;
        }

        // NULL text becomes an empty string, NULL flags becomes 0 and a NULL blob becomes empty
        // memory, so a row never carries nulls.
        return new ManifestRow(
            id,
            reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            reader.IsDBNull(3) ? 0 : reader.GetInt64(3),
            reader.IsDBNull(4) ? ReadOnlyMemory<byte>.Empty : (byte[])reader.GetValue(4));
    }
}
