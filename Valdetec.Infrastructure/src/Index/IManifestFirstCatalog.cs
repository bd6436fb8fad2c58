using Valdetec.Core.Catalog;

namespace Valdetec.Infrastructure.Index;

/// <summary>
/// A catalog that answers lookups by name, extension and domain straight from the manifest, so
/// category pages need not wait for the full index to be built.
/// </summary>
internal interface IManifestFirstCatalog
{
    bool IsReady { get; }

    Task<IReadOnlyList<BackupEntry>> GetDomainEntriesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> GetDomainNamesAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupEntry>> FindFilesByPathAsync(string text, int limit, CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupEntry>> FindFilesByNameAsync(
        IReadOnlyCollection<string> domains, string name, bool startsWith, int limit, CancellationToken cancellationToken);

    Task<IReadOnlyList<BackupEntry>> FindFilesByExtensionsAsync(
        IReadOnlyCollection<string> domains, IReadOnlyCollection<string> extensions, int limit, CancellationToken cancellationToken);
}
