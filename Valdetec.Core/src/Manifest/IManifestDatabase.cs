namespace Valdetec.Core.Manifest;

/// <summary>The rows of a backup's file list (Manifest.db), one per file, folder or link.</summary>
public interface IManifestDatabase
{
    /// <summary>The path of the database file this reads.</summary>
    string DatabasePath { get; }

    Task<long> CountAsync(CancellationToken cancellationToken);

    Task<ManifestRow?> FindAsync(FileId id, CancellationToken cancellationToken);

    Task<ManifestRow?> FindAsync(string domain, string relativePath, CancellationToken cancellationToken);

    /// <summary>Whether any row lies below <paramref name="relativePath"/> in <paramref name="domain"/>.</summary>
    Task<bool> HasDescendantsAsync(string domain, string relativePath, CancellationToken cancellationToken);

    /// <summary>Every row, reporting the count read so far.</summary>
    IAsyncEnumerable<ManifestRow> ScanAsync(IProgress<long>? rowsRead = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> DomainsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyDictionary<string, long>> DomainFileCountsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<ManifestRow>> FindFilesByNameAsync(
        IReadOnlyCollection<string> domains, string name, bool startsWith, int limit, CancellationToken cancellationToken);

    Task<IReadOnlyList<ManifestRow>> FindFilesByExtensionsAsync(
        IReadOnlyCollection<string> domains, IReadOnlyCollection<string> extensions, int limit, CancellationToken cancellationToken);

    Task<IReadOnlyList<ManifestRow>> SearchFilePathsAsync(string term, int limit, long offset, CancellationToken cancellationToken);
}
