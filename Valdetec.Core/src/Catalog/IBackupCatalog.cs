/*
 * Browses a backup's files as a tree of entries: one root, lookups by id, by domain and path or by
 * file id, paged children, ancestors, search and totals. Every lookup may return null, and the
 * catalog is disposed asynchronously.
 */
using Valdetec.Core.Manifest;

namespace Valdetec.Core.Catalog;

public interface IBackupCatalog : IAsyncDisposable
{
    BackupEntry Root { get; }

    Task<BackupEntry?> GetAsync(long id, CancellationToken cancellationToken);

    Task<BackupEntry?> FindAsync(string domain, string relativePath, CancellationToken cancellationToken);

    Task<BackupEntry?> FindAsync(FileId id, CancellationToken cancellationToken);

    Task<ChildrenPage> ListChildrenAsync(long parentId, ListOptions options, CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupEntry>> GetAncestorsAsync(long id, CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupEntry>> SearchAsync(string term, SearchOptions options, CancellationToken cancellationToken);

    Task<CatalogStats> GetStatsAsync(CancellationToken cancellationToken);
}
