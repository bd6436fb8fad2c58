using System.Globalization;
using Valdetec.Core.Catalog;
using Valdetec.Core.Manifest;
using Valdetec.Infrastructure.Sqlite;
using SortKey = Valdetec.Core.Catalog.SortKey;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Index;

/// <summary>
/// The browsable tree of a backup, read from the index database that <see cref="IndexBuilder"/> writes.
/// </summary>
internal sealed class IndexCatalog : IBackupCatalog, ISpaceCatalog
{
    /// <summary>
    /// The column order here is what QueryAsync reads by position, so add or move columns in both
    /// places together. The LEFT JOIN keeps nodes that have no domain row, and their domain comes
    /// back as null.
    /// </summary>
    private const string Select = """
        SELECT n.id, n.parent_id, n.name, n.node_kind, d.name, n.rel_path, n.file_id, n.size, n.mtime,
               n.child_count, n.file_count, n.has_key, n.prot_class, n.mode
        FROM nodes n LEFT JOIN domains d ON d.id = n.domain_id
        """;

    /// <summary>Every node under the scope, the scope included.</summary>
    private const string Subtree = """
        WITH RECURSIVE scope(id) AS (SELECT $scope UNION ALL SELECT n.id FROM nodes n JOIN scope s ON n.parent_id = s.id)
        """;

    private readonly ReadOnlyConnectionFactory _connections;
    private readonly bool _fromPersistentCache;

    private IndexCatalog(ReadOnlyConnectionFactory connections, bool fromPersistentCache, Task restored)
    {
        _connections = connections;
        _fromPersistentCache = fromPersistentCache;
        Restored = restored;
        // Node 1 is used until OpenAsync reads the real row. If the index has no node 1, this
        // placeholder stays.
        Root = new BackupEntry(1, 0, "Backup", NodeKind.Root, string.Empty, string.Empty, null, 0, null, 0, 0, false, 0, 0);
    }

    /// <summary>Opens a finished index; <paramref name="restored"/> completes when copies kept beside it are back.</summary>
    public static async Task<IndexCatalog> OpenAsync(string indexPath, bool fromPersistentCache, Task? restored, CancellationToken cancellationToken)
    {
        var catalog = new IndexCatalog(ReadOnlyConnectionFactory.Create(indexPath), fromPersistentCache, restored ?? Task.CompletedTask);
        if (await catalog.GetAsync(1, cancellationToken).ConfigureAwait(false) is { } root)
        {
            catalog.Root = root;
        }

        return catalog;
    }

    public BackupEntry Root { get; private set; }

    /// <summary>Completes when the copies kept for this backup have been restored.</summary>
    public Task Restored { get; }

    public async Task<BackupEntry?> GetAsync(long id, CancellationToken cancellationToken) =>
        (await QueryAsync(Select + " WHERE n.id = $id", command => command.Parameters.AddWithValue("$id", id), cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();

    public async Task<BackupEntry?> FindAsync(string domain, string relativePath, CancellationToken cancellationToken) =>
        (await QueryAsync(Select + " WHERE d.name = $domain AND n.rel_path = $path ORDER BY n.node_kind LIMIT 1", command =>
        {
            command.Parameters.AddWithValue("$domain", domain);
            command.Parameters.AddWithValue("$path", relativePath);
        }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    public async Task<BackupEntry?> FindAsync(FileId id, CancellationToken cancellationToken) =>
        !id.IsValid ? null : (await QueryAsync(Select + " WHERE n.file_id = $fileId LIMIT 1",
            command => command.Parameters.AddWithValue("$fileId", id.Hex), cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    public async Task<ChildrenPage> ListChildrenAsync(long parentId, ListOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Sorting on sort_group in ascending order puts group 0, the one ContainersOnly keeps,
        // first.
        var filter = " WHERE n.parent_id = $parent" + (options.ContainersOnly ? " AND n.sort_group = 0" : string.Empty);
        var order = (options.DirectoriesFirst ? "n.sort_group, " : string.Empty) + OrderBy(options.Sort, options.Descending);
        void Bind(SqliteCommand command)
        {
            command.Parameters.AddWithValue("$parent", parentId);
            // A limit of 0 or less becomes 1 and a large one becomes 10000. A negative offset
            // becomes 0.
            command.Parameters.AddWithValue("$limit", Math.Clamp(options.Limit, 1, 10000));
            command.Parameters.AddWithValue("$offset", Math.Max(0, options.Offset));
        }

        var entries = await QueryAsync(Select + filter + " ORDER BY " + order + " LIMIT $limit OFFSET $offset", Bind, cancellationToken).ConfigureAwait(false);
        // The count uses the same filter without LIMIT, so total covers every matching child, not
        // just this page.
        var total = await ScalarAsync("SELECT COUNT(*) FROM nodes n" + filter, Bind, cancellationToken).ConfigureAwait(false);
        return new ChildrenPage(new ReadOnlyListView<BackupEntry>(entries), total);
    }

    /// <summary>
    /// Depth 1 is the parent. The walk stops at the first parent_id that has no node row, and the
    /// join drops that id. The entry itself is never included.
    /// </summary>
    public async Task<IReadOnlyList<BackupEntry>> GetAncestorsAsync(long id, CancellationToken cancellationToken)
    {
        // The root comes first and the entry's own parent last.
        const string sql = """
            WITH RECURSIVE up(id, depth) AS (
                SELECT parent_id, 1 FROM nodes WHERE id = $id
                UNION ALL SELECT n.parent_id, up.depth + 1 FROM nodes n JOIN up ON n.id = up.id)
            """;
        return new ReadOnlyListView<BackupEntry>(await QueryAsync(
            sql + " " + Select + " JOIN up ON up.id = n.id ORDER BY up.depth DESC",
            command => command.Parameters.AddWithValue("$id", id), cancellationToken).ConfigureAwait(false));
    }

    public async Task<IReadOnlyList<BackupEntry>> SearchAsync(string term, SearchOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(term);
        ArgumentNullException.ThrowIfNull(options);
        // The scope includes the scope node itself, and n.id <> 1 keeps node 1 out of every
        // result. $scope is bound to 1 when unscoped, but only the scoped SQL reads it.
        var sql = (options.ScopeId is null ? string.Empty : Subtree + " ")
            + Select
            + (options.ScopeId is null ? string.Empty : " JOIN scope ON scope.id = n.id")
            + " WHERE n.id <> 1 AND " + (options.MatchPath ? "n.rel_path" : "n.name_fold") + " LIKE $term" + LikePattern.EscapeClause
            + (options.Kind is null ? string.Empty : " AND n.node_kind = $kind")
            + " ORDER BY " + OrderBy(options.Sort, options.Descending) + " LIMIT $limit OFFSET $offset";
        return new ReadOnlyListView<BackupEntry>(await QueryAsync(sql, command =>
        {
            command.Parameters.AddWithValue("$term", LikePattern.Contains(options.MatchPath ? term : IndexSchema.Fold(term)));
            command.Parameters.AddWithValue("$scope", options.ScopeId ?? 1);
            command.Parameters.AddWithValue("$kind", (int)(options.Kind ?? NodeKind.File));
            command.Parameters.AddWithValue("$limit", Math.Clamp(options.Limit, 1, SearchOptions.MaxLimit));
            command.Parameters.AddWithValue("$offset", Math.Max(0, options.Offset));
        }, cancellationToken).ConfigureAwait(false));
    }

    public async Task<CatalogStats> GetStatsAsync(CancellationToken cancellationToken)
    {
        var meta = new Dictionary<string, string>(StringComparer.Ordinal);
        await using (var connection = await _connections.OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT key, value FROM meta";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                meta[reader.GetString(0)] = reader.GetString(1);
            }
        }

        // A missing or unparseable key counts as 0. A missing build time therefore becomes the
        // Unix epoch.
        long Number(string key) => meta.TryGetValue(key, out var text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
        var builtAt = DateTimeOffset.FromUnixTimeSeconds(Number(IndexSchema.MetaBuiltAt));
        return new CatalogStats(
            Number(IndexSchema.MetaFileCount), Number(IndexSchema.MetaDirectoryCount), Number(IndexSchema.MetaTotalBytes),
            (int)Number(IndexSchema.MetaDomainCount), builtAt, _fromPersistentCache);
    }

    public async Task<SpaceAnalysis> AnalyzeSpaceAsync(long scopeId, int largestCount, CancellationToken cancellationToken)
    {
        void Bind(SqliteCommand command)
        {
            command.Parameters.AddWithValue("$scope", scopeId);
            command.Parameters.AddWithValue("$kind", (int)NodeKind.File);
            command.Parameters.AddWithValue("$largest", Math.Max(0, largestCount));
        }

        // A largestCount of 0 or less returns no entries. Equal sizes are ordered by name.
        var largest = await QueryAsync(
            Subtree + " " + Select + " JOIN scope ON scope.id = n.id WHERE n.node_kind = $kind ORDER BY n.size DESC, n.name_fold LIMIT $largest",
            Bind, cancellationToken).ConfigureAwait(false);

        long files = 0, bytes = 0;
        // Extensions are compared ignoring case, so "a.JPG" and "b.jpg" share one total, kept
        // under the first spelling seen.
        var extensions = new Dictionary<string, (long Bytes, long Files)>(StringComparer.OrdinalIgnoreCase);
        await using (var connection = await _connections.OpenAsync(cancellationToken).ConfigureAwait(false))
        await using (var command = connection.CreateCommand())
        {
            // The totals are summed here rather than in SQL so that they can be grouped by
            // FileKinds.ExtensionOf.
            command.CommandText = Subtree + " SELECT n.name, n.size FROM nodes n JOIN scope ON scope.id = n.id WHERE n.node_kind = $kind";
            Bind(command);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var size = reader.GetInt64(1);
                files++;
                bytes += size;
                var extension = FileKinds.ExtensionOf(reader.GetString(0));
                var total = extensions.GetValueOrDefault(extension);
                extensions[extension] = (total.Bytes + size, total.Files + 1);
            }
        }

        return new SpaceAnalysis(scopeId, files, bytes, new ReadOnlyListView<BackupEntry>(largest),
            extensions.OrderByDescending(pair => pair.Value.Bytes)
                .Select(pair => new ExtensionTotal(pair.Key, pair.Value.Bytes, pair.Value.Files)).ToArray());
    }

    public ValueTask DisposeAsync()
    {
        // Each query opens its own connection. Clearing the pool closes the idle ones so the index
        // file is not left held open.
        _connections.ClearPool();
        return ValueTask.CompletedTask;
    }

    /// <summary>The column to sort by is chosen from a fixed list, never from text the caller gives.</summary>
    private static string OrderBy(SortKey sort, bool descending)
    {
        var column = sort switch
        {
            SortKey.Size => "n.size",
            SortKey.Modified => "n.mtime",
            SortKey.Kind => "n.node_kind",
            SortKey.Path => "n.rel_path",
            _ => "n.name_fold",
        };
        // name_fold and then id are appended so that no two rows tie. Without them, LIMIT/OFFSET
        // pages could repeat or skip entries that share a size or date.
        return column + (descending ? " DESC" : string.Empty) + ", n.name_fold, n.id";
    }

    /// <summary>
    /// Each call opens and disposes its own connection. A null domain becomes empty, and a null or
    /// unparseable file id becomes null.
    /// </summary>
    private async Task<List<BackupEntry>> QueryAsync(string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind(command);
        var entries = new List<BackupEntry>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            entries.Add(new BackupEntry(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                (NodeKind)reader.GetInt32(3),
                reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                reader.GetString(5),
                reader.IsDBNull(6) || !FileId.TryParse(reader.GetString(6), out var fileId) ? null : fileId,
                reader.GetInt64(7),
                reader.IsDBNull(8) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(8)),
                reader.GetInt32(9),
                reader.GetInt64(10),
                reader.GetInt64(11) != 0,
                (uint)reader.GetInt64(12),
                (uint)reader.GetInt64(13)));
        }

        return entries;
    }

    private async Task<long> ScalarAsync(string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        await using var connection = await _connections.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        bind(command);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }
}
