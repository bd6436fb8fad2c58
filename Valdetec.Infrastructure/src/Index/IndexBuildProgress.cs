namespace Valdetec.Infrastructure.Index;

/// <summary>Progress while scanning a manifest: rows indexed so far out of the total.</summary>
public sealed record IndexBuildProgress(long RowsIndexed, long TotalRows);

/// <summary>The outcome of a scan.</summary>
public sealed record IndexBuildResult(
    long FileCount,
    long DirectoryCount,
    long TotalBytes,
    int DomainCount,
    long MalformedRecords,
    long AnomalousRows,
    TimeSpan Elapsed);
