namespace Valdetec.Core.Files;

/// <summary>What to extract: node ids (files, symlinks, or directory subtrees) into a destination.</summary>
public sealed record ExtractionRequest(
    IReadOnlyList<long> NodeIds,
    string DestinationRoot,
    CollisionPolicy Collision = CollisionPolicy.Skip,
    SymlinkPolicy Symlinks = SymlinkPolicy.Skip,
    bool PreserveTimestamps = true,
    ExtractionLayout Layout = ExtractionLayout.DomainAndPath,
    int? MaxParallelism = null,
    bool VerifyWrites = true,
    string? FileName = null,
    IReadOnlyDictionary<long, DateTimeOffset>? TakenDates = null);

/// <summary>Counts known before extraction starts.</summary>
/// <param name="SameNames">
/// For each <see cref="ExtractionLayout"/>, how many planned files already exist on disk at that
/// layout's path. Null when not checked.
/// </param>
public sealed record ExtractionPlan(
    long FileCount,
    long SymlinkCount,
    long DirectoryCount,
    long TotalBytes,
    IReadOnlyDictionary<ExtractionLayout, long>? SameNames = null)
{
    /// <summary>How many planned files already exist on disk at <paramref name="layout"/>. 0 when unchecked.</summary>
    public long SameNameCount(ExtractionLayout layout) =>
        SameNames?.GetValueOrDefault(layout) ?? 0L;
}

public sealed record ExtractionProgress(
    long FilesDone,
    long TotalFiles,
    long BytesDone,
    long TotalBytes,
    string CurrentName);
