namespace Valdetec.Core.Backups;

/// <summary>Outcome of one verification step, shown as a checklist entry.</summary>
public sealed record BackupCheckStep(
    string Title,
    BackupCheckOutcome Outcome,
    string Detail,
    string? Technical = null,
    BackupCheckStepKind Kind = BackupCheckStepKind.Other);

/// <summary>A single flaggable, listable file (never literally every manifest row).</summary>
public sealed record BackupCheckIssue(
    string Domain,
    string RelativePath,
    BackupCheckIssueKind Kind,
    string Reason,
    long ManifestSize,
    long? BlobLength,
    uint? ProtectionClass,
    bool IsCacheLike,
    string Area);

/// <summary>
/// One grouped problem line: a count plus the summed declared size, grouped by kind and
/// area/class (cache-loss vs real-data-loss split). Counts/bytes are what the manifest/BDB
/// declare.
/// </summary>
public sealed record BackupCheckGroup(
    BackupCheckIssueKind Kind,
    string Area,
    bool IsCacheLike,
    long Count,
    long ManifestBytes,
    string Meaning);

/// <summary>One named Data-Protection class' observed file count.</summary>
public sealed record BackupCheckProtectionClass(
    uint ClassId,
    string Name,
    long FileCount,
    bool IsDeviceBound);
