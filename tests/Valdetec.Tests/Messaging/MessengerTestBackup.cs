using Microsoft.Data.Sqlite;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Manifest;
using Valdetec.Core.Messaging;

namespace Valdetec.Tests.Messaging;

/// <summary>
/// A backup's files as the session hands them to the messenger registry: a catalog shaped like
/// the index (root, an app group node, one node per domain, files below) over files in a temp
/// folder, and a file system that reads them back.
/// </summary>
internal sealed class MessengerTestBackup : IBackupCatalog, IBackupFileSystem, IMessengerKeychainReader, IDisposable
{
    /// <summary>
    /// Maps an entry's Id to the temp file holding its bytes; only file entries, and their -wal
    /// siblings, have one.
    /// </summary>
    private readonly List<BackupEntry> _entries = [];
    private readonly Dictionary<long, string> _paths = [];
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "valdetec-msg-" + Guid.NewGuid().ToString("N"));

    public MessengerTestBackup()
    {
        Directory.CreateDirectory(_folder);
        // The root is Id 1 and the "Apps" group Id 2; AddEntry hangs every domain node under Id 2.
        Root = new BackupEntry(1, 0, "Backup", NodeKind.Root, "", "", null, 0, null, 0, 0, false, 0, 0);
        _entries.Add(Root);
        _entries.Add(new BackupEntry(2, 1, "Apps", NodeKind.Group, "", "", null, 0, null, 0, 0, false, 0, 0));
    }

    public BackupEntry Root { get; }

    public string Scratch => Path.Combine(_folder, "scratch");

    /// <summary>
    /// Makes a SQLite file at domain/relativePath from the given SQL. SQL given as walSql is left
    /// in a -wal file beside it, as a backup taken while the app had the store open holds it.
    /// </summary>
    public void AddDatabase(string domain, string relativePath, string sql, string? walSql = null)
    {
        // A random file name keeps two stores with the same relative path in different domains
        // from colliding.
        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".sqlite");
        // With pooling off, disposing the connection releases the file, so it can be copied and
        // deleted later.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
            if (walSql is not null)
            {
                // With autocheckpoint at 0, SQLite never moves the rows into the main file on its
                // own, so the walSql rows stay in -wal.
                command.CommandText = "PRAGMA journal_mode=WAL; PRAGMA wal_autocheckpoint=0;";
                command.ExecuteNonQuery();
                command.CommandText = walSql;
                command.ExecuteNonQuery();
                // Copied while the connection is open, so the rows stay in the -wal file only.
                var copy = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".sqlite");
                File.Copy(path, copy);
                File.Copy(path + "-wal", copy + "-wal");
                // From here the entry serves the copy, not the original that is still open.
                path = copy;
            }
        }
        AddEntry(domain, relativePath, path, walSql is not null);
    }

    /// <summary>Puts a file with the given bytes at domain/relativePath.</summary>
    public void AddFile(string domain, string relativePath, byte[] bytes)
    {
        var path = Path.Combine(_folder, Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(path, bytes);
        AddEntry(domain, relativePath, path, false);
    }

    private void AddEntry(string domain, string relativePath, string path, bool withWal)
    {
        var domainEntry = _entries.FirstOrDefault(entry => entry.Kind == NodeKind.DomainRoot && entry.Domain == domain);
        if (domainEntry is null)
        {
            // Ids are list position plus one, so they stay unique only while entries are added and
            // never removed.
            domainEntry = new BackupEntry(_entries.Count + 1, 2, domain, NodeKind.DomainRoot, domain, "", null, 0, null, 0, 1, false, 0, 0);
            _entries.Add(domainEntry);
        }
        var file = new BackupEntry(_entries.Count + 1, domainEntry.Id, Path.GetFileName(relativePath), NodeKind.File, domain,
            relativePath, null, new FileInfo(path).Length, null, 0, 0, false, 0, 0);
        _entries.Add(file);
        _paths[file.Id] = path;
        if (withWal)
        {
            // The -wal entry is a sibling in the same domain, sized from the copied -wal file.
            var wal = file with { Id = _entries.Count + 1, Name = file.Name + "-wal", RelativePath = relativePath + "-wal", Size = new FileInfo(path + "-wal").Length };
            _entries.Add(wal);
            _paths[wal.Id] = path + "-wal";
        }
    }

    public Task<BackupEntry?> GetAsync(long id, CancellationToken cancellationToken)
        => Task.FromResult(_entries.FirstOrDefault(entry => entry.Id == id));

    public Task<BackupEntry?> FindAsync(string domain, string relativePath, CancellationToken cancellationToken)
        => Task.FromResult(_entries.FirstOrDefault(entry => entry.Kind == NodeKind.File && entry.Domain == domain && entry.RelativePath == relativePath));

    /// <summary>
    /// Lookup by FileId always finds nothing; only domain and relative path lookups are served.
    /// </summary>
    public Task<BackupEntry?> FindAsync(FileId id, CancellationToken cancellationToken) => Task.FromResult<BackupEntry?>(null);

    public Task<ChildrenPage> ListChildrenAsync(long parentId, ListOptions options, CancellationToken cancellationToken)
    {
        // The root is never listed as a child, not even under parent 0.
        var children = _entries.Where(entry => entry.ParentId == parentId && entry.Id != 1).ToArray();
        // The page is cut by Offset and Limit, while the total counts every child.
        return Task.FromResult(new ChildrenPage([.. children.Skip((int)options.Offset).Take(options.Limit)], children.Length));
    }

    public Task<IReadOnlyList<BackupEntry>> GetAncestorsAsync(long id, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<BackupEntry>>([]);

    public Task<IReadOnlyList<BackupEntry>> SearchAsync(string term, SearchOptions options, CancellationToken cancellationToken)
    {
        // Kind defaults to File when none is given; the term is matched case-insensitively against
        // the relative path or the name.
        IReadOnlyList<BackupEntry> found = [.. _entries
            .Where(entry => entry.Kind == (options.Kind ?? NodeKind.File) &&
                (options.MatchPath ? entry.RelativePath : entry.Name).Contains(term, StringComparison.OrdinalIgnoreCase))
            .Skip((int)options.Offset).Take(options.Limit)];
        return Task.FromResult(found);
    }

    public Task<CatalogStats> GetStatsAsync(CancellationToken cancellationToken) => throw new NotSupportedException();

    /// <summary>
    /// An entry with no file behind it (root, group, domain) throws KeyNotFoundException from the
    /// dictionary.
    /// </summary>
    public Task<Stream> OpenReadAsync(BackupEntry entry, CancellationToken cancellationToken)
        => Task.FromResult<Stream>(File.OpenRead(_paths[entry.Id]));

    public Task<Stream> OpenReadAsync(FileId id, CancellationToken cancellationToken) => throw new FileNotFoundException();

    public string? GetBlobPath(FileId id) => null;

    public Task<BlobStatus> GetBlobStatusAsync(FileId id, CancellationToken cancellationToken) => throw new NotSupportedException();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public void Dispose()
    {
        // Pooled connections that the code under test opened on these files would keep them open;
        // clearing the pools first lets the folder be deleted.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }
}
