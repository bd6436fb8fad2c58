namespace Valdetec.Core.Catalog;

/// <summary>A page of catalog nodes together with the total matching count.</summary>
public sealed record ChildrenPage(IReadOnlyList<BackupEntry> Entries, long TotalCount);

/// <summary>Search options for the catalog.</summary>
/// <param name="ScopeId">Subtree to search within (a directory id); null = whole catalog.</param>
/// <param name="MatchPath">Also match the directory / relative path, not just the filename.</param>
/// <param name="Kind">Restrict to one node kind.</param>
/// <param name="Limit">Page size.</param>
/// <param name="Offset">Rows to skip (for paging).</param>
/// <param name="Sort">Result ordering.</param>
/// <param name="Descending">Reverse the sort direction.</param>
public sealed record SearchOptions(
    long? ScopeId = null,
    bool MatchPath = false,
    NodeKind? Kind = null,
    int Limit = 500,
    long Offset = 0,
    SortKey Sort = SortKey.Name,
    bool Descending = false)
{
    /// <summary>Largest page size.</summary>
    public const int MaxLimit = 5000;

    /// <summary>Search defaults (no scope, no path match, name sort, limit 500).</summary>
    public static SearchOptions Default { get; } = new();
}

/// <summary>Catalog-wide counts for the sidebar footer and Welcome stats.</summary>
public sealed record CatalogStats(
    long FileCount,
    long DirectoryCount,
    long TotalBytes,
    int DomainCount,
    DateTimeOffset BuiltAt,
    bool FromPersistentCache);

/// <summary>Byte total and file count for one file extension.</summary>
public sealed record ExtensionTotal(string Extension, long Bytes, long Files);
