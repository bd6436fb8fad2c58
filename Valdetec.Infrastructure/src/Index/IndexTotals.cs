using Valdetec.Core.Catalog;

namespace Valdetec.Infrastructure.Index;

/// <summary>
/// Aggregates the browser needs to answer without scanning every row: totals for the size
/// summary, and the full entry list per parent for the cache.
/// </summary>
internal sealed record IndexTotals(
    CatalogStats Stats,
    IReadOnlyDictionary<long, IReadOnlyList<BackupEntry>> Children,
    IReadOnlyDictionary<long, long> ChildCounts)
{
    /// <summary>
    /// One page of a listing ordered by size, largest first, answered from the in-memory entries.
    /// Returns null when the requested ordering is not one this cache serves or the parent is unknown.
    /// </summary>
    public ChildrenPage? TryList(long parentId, ListOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Any other ordering returns null so the caller can answer it elsewhere. An unknown parent
        // also returns null, which differs from a known parent with no children.
        if (options is not
            {
                Sort: SortKey.Size,
                Descending: true,
                ContainersOnly: false,
            }
        ||
            !Children.TryGetValue(parentId, out var all))
        {
            return null;
        }

        // The folded-name tie-break gives entries of equal size a fixed order, so consecutive
        // offsets never repeat or skip an entry.
        var ordered = all
            .OrderBy(entry => options.DirectoriesFirst && entry.Kind is NodeKind.Directory or NodeKind.Domain ? 0 : 1)
            .ThenByDescending(entry => entry.Size)
            .ThenBy(entry => IndexSchema.Fold(entry.Name), StringComparer.Ordinal);

        // A Limit of 0 yields one entry, and 50,000 yields 10,000.
        var limit = Math.Clamp(options.Limit, 1, 10000);
        var offset = Math.Max(0, options.Offset);
        var page = new List<BackupEntry>();
        page.AddRange(ordered.Skip((int)Math.Min(offset, int.MaxValue)).Take(limit));

        return new ChildrenPage(new ReadOnlyListView<BackupEntry>(page), ChildCounts.GetValueOrDefault(parentId, all.Count));
    }
}
