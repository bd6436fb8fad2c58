/*
 * Collects, once per discovery lifetime, the backup entries whose domain classifies as an app, app
 * group or app plugin with an identifier. All callers share that one result instead of each
 * scanning the catalog. A lazily started build task is held and handed to every caller: GetAsync
 * awaits it, and StartPrewarm starts it early. The build reads the manifest's domain list when a
 * manifest-first catalog isn't ready yet. Otherwise it pages through the children of each root
 * group.
 */
using Valdetec.Core.Catalog;
using Valdetec.Infrastructure.Index;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>One lifetime-owned Messenger candidate enumeration shared by all presence probes.</summary>
internal sealed class MessengerContainerInventory
{
    private readonly IBackupCatalog _catalog;
    private readonly MessengerDiscoveryLifetime _lifetime;
    /// <summary>
    /// Lazy caches the task itself, so a build that faults stays faulted for every later caller of
    /// this instance.
    /// </summary>
    private readonly Lazy<Task<IReadOnlyList<MessengerContainerCandidate>>> _candidates;
    private const int PageSize = 512;
    public MessengerContainerInventory(IBackupCatalog catalog, MessengerDiscoveryLifetime lifetime)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
        _lifetime = lifetime;
        // Single-flight: every presence probe waits on this shared Task instead of enumerating the catalog itself.
        _candidates = new(() => lifetime.RunAsync(BuildAsync), LazyThreadSafetyMode.ExecutionAndPublication);
    }
    public Task<IReadOnlyList<MessengerContainerCandidate>> GetAsync(CancellationToken cancellationToken)
    {
        _lifetime.ThrowIfStopping();
        // WaitAsync lets a caller's token end only that caller's wait, while the shared build
        // keeps running for the other probes.
        return _candidates.Value.WaitAsync(cancellationToken);
    }
    public void StartPrewarm()
    {
        _lifetime.ThrowIfStopping();
        // The continuation runs only when the build faults, and it reads the task's Exception so
        // the failure counts as observed even if no caller ever awaits the task.
        _candidates.Value.ContinueWith(static completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
            TaskScheduler.Default);
    }
    private async Task<IReadOnlyList<MessengerContainerCandidate>> BuildAsync(CancellationToken cancellationToken)
    {
        // This matches only a manifest-first catalog whose IsReady is false; a ready one, or any
        // other catalog, takes the paged path below.
        if (_catalog is IManifestFirstCatalog { IsReady: false } manifestCatalog)
        {
            IReadOnlyList<BackupEntry> withoutDirectoryCount = await manifestCatalog.GetDomainEntriesAsync(cancellationToken).ConfigureAwait(false);
            List<MessengerContainerCandidate> narrowedFromManifest = new();
            // ToCandidate returns null for entries outside the three app categories, and OfType
            // drops those nulls.
            narrowedFromManifest.AddRange(withoutDirectoryCount.Select(ToCandidate).OfType<MessengerContainerCandidate>());
            return narrowedFromManifest.AsReadOnly();
        }
        List<MessengerContainerCandidate> candidates = new();
        // Only one page of up to 1000 root children, sorted by path, is read, and only its Group
        // entries are paged further.
        ChildrenPage roots = await _catalog.ListChildrenAsync(_catalog.Root.Id, new ListOptions(SortKey.Path, Limit: 1000),
            cancellationToken).ConfigureAwait(false);
        foreach (BackupEntry group in roots.Entries.Where(entry => entry.Kind == NodeKind.Group))
        {
            long offset = 0;
            ChildrenPage page;
            do
            {
                page = await _catalog.ListChildrenAsync(group.Id, new ListOptions(Offset: offset, Limit: PageSize),
                    cancellationToken).ConfigureAwait(false);
                foreach (BackupEntry entry in page.Entries)
                    if (DomainClassifier.Classify(entry.Domain) is var (category, identifier) && identifier is not null && category is
                        DomainCategory.AppGroup or DomainCategory.AppPlugin or DomainCategory.App)
                        candidates.Add(new MessengerContainerCandidate(entry, identifier, category));
                // A short/empty page could otherwise spin forever until cancellation.
                offset += page.Entries.Count;
            } while (offset < page.TotalCount && page.Entries.Count != 0);
        }
        return candidates;
    }
    /// <summary>
    /// Applies the same filter as the paged loop: an identifier must be present and the category
    /// must be AppGroup, AppPlugin or App.
    /// </summary>
    private static MessengerContainerCandidate? ToCandidate(BackupEntry entry)
    {
        var (category, identifier) = DomainClassifier.Classify(entry.Domain);
        if (identifier is null || category is not
            DomainCategory.AppGroup and not DomainCategory.AppPlugin and not DomainCategory.App)
            return null;
        return new MessengerContainerCandidate(entry, identifier, category);
    }
}

/// <summary>
/// Pairs a catalog entry with the identifier and category its domain classified to.
/// </summary>
internal sealed record MessengerContainerCandidate(BackupEntry Entry, string Identifier, DomainCategory Category);
