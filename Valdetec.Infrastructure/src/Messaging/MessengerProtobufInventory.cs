using Valdetec.Core.Catalog;
using Valdetec.Infrastructure.Index;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Discovers protobuf files through catalog indexes without byte fallback.</summary>
internal sealed class MessengerProtobufInventory
{
    private static readonly HashSet<string> CandidateExtensions = new(
        [".pb", ".pbf", ".pbdata", ".protobuf"],
        StringComparer.OrdinalIgnoreCase);
    private readonly IBackupCatalog catalog;
    private readonly MessengerDiscoveryLifetime lifetime;
    private readonly Lazy<Task<IReadOnlyList<BackupEntry>>> _entries;

    /// <summary>Initializes a new instance of the <see cref="MessengerProtobufInventory" /> class.</summary>
    /// <param name="catalog">The catalog dependency.</param>
    /// <param name="lifetime">The lifetime dependency.</param>
    public MessengerProtobufInventory(IBackupCatalog catalog, MessengerDiscoveryLifetime lifetime)
    {
        this.catalog = catalog;
        this.lifetime = lifetime;
        // The catalog search runs once, on first use, and every caller shares its task; concurrent
        // first calls never start a second search.
        this._entries = new Lazy<Task<IReadOnlyList<BackupEntry>>>(
            () => this.lifetime.RunAsync(token => BuildAsync(catalog, token)),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Retrieves candidate protobuf files without materializing page one.</summary>
    /// <param name="domains">The selected domains.</param>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>The asynchronous operation result.</returns>
    public Task<IReadOnlyList<BackupEntry>> GetAsync(
        IReadOnlyCollection<string> domains,
        CancellationToken cancellationToken)
    {
        this.lifetime.ThrowIfStopping();
        if (this.catalog is IManifestFirstCatalog manifestFirst && !manifestFirst.IsReady)
        {
            // Until the manifest-first catalog is ready, each call queries it directly, capped at
            // 5000 results, and nothing is cached.
            return this.lifetime.RunAsync(token => manifestFirst.FindFilesByExtensionsAsync(
                    domains,
                    [.. CandidateExtensions, ".proto.bin"],
                    5000,
                    token))
                .WaitAsync(cancellationToken);
        }

        // WaitAsync cancels only this caller's wait; the shared build keeps running for other
        // callers.
        return this._entries.Value.WaitAsync(cancellationToken);
    }

    private static async Task<IReadOnlyList<BackupEntry>> BuildAsync(
        IBackupCatalog catalog,
        CancellationToken cancellationToken)
    {
        // Keyed by Id so a file matched by more than one search term is kept once.
        var entries = new Dictionary<long, BackupEntry>();
        foreach (var term in new[] { ".pb", "protobuf", ".proto.bin" })
        {
            var offset = 0L;
            IReadOnlyList<BackupEntry> page;
            do
            {
                page = await catalog.SearchAsync(
                    term,
                    new SearchOptions(Kind: NodeKind.File, Limit: 5000, Offset: offset),
                    cancellationToken).ConfigureAwait(false);
                foreach (var entry in page.Where(IsCandidate))
                    entries[entry.Id] = entry;

                // A full page of 5000 means more may follow and a shorter page ends the term, so
                // an exact multiple costs one extra empty query.
                offset += page.Count;
            } while (page.Count == 5000);
        }

        // Sorting by Id gives the same order whatever order the pages arrived in.
        return [.. entries.Values.OrderBy(static entry => entry.Id)];
    }

    /// <summary>
    /// Path.GetExtension returns only the last suffix, ".bin" for "x.proto.bin", so that name is
    /// checked separately.
    /// </summary>
    private static bool IsCandidate(BackupEntry entry) =>
        CandidateExtensions.Contains(Path.GetExtension(entry.Name)) ||
        entry.Name.EndsWith(".proto.bin", StringComparison.OrdinalIgnoreCase);
}
