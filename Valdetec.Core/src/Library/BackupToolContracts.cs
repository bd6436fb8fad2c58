/*
 * Immutable records that carry backup tool results and settings: snapshot comparison counts,
 * comparison export results, integrity reports with their issues, repair outcomes and archive
 * export options.
 */
namespace Valdetec.Core.Library;

public sealed record BackupComparisonSummary(
    SnapshotId Left,
    SnapshotId Right,
    long Added,
    long Removed,
    long Changed,
    long Unchanged,
    long SizeDelta);

public sealed record BackupComparisonExportResult(
    string Path,
    BackupComparisonExportFormat Format,
    long ExportedRows,
    BackupComparisonSummary Summary);

public sealed record IntegrityIssue(
    string Code,
    string Message,
    string? Domain = null,
    string? RelativePath = null);

/// <summary>
/// Record equality compares Issues by list reference, so two reports with equal issue contents are
/// not equal unless they share the same list instance.
/// </summary>
public sealed record IntegrityReport(
    SnapshotId SnapshotId,
    IntegrityLevel Level,
    bool IsValid,
    long CheckedFiles,
    long CheckedBytes,
    IReadOnlyList<IntegrityIssue> Issues,
    DateTimeOffset CompletedAt);

public sealed record RepairResult(
    SnapshotDescriptor Snapshot,
    IntegrityReport SourceReport,
    IReadOnlyList<string> Actions);

/// <summary>
/// Omitting Password leaves it as default(ReadOnlyMemory&lt;char&gt;), an empty span of characters.
/// </summary>
public sealed record ArchiveExportOptions(
    bool Encrypt,
    ReadOnlyMemory<char> Password = default);
