
/*
 * Immutable snapshot metadata: device, timestamps, state, integrity, lineage, source, transport,
 * encryption, counts, tags and optional trash and purge times.
 */
namespace Valdetec.Core.Library;

/// <summary>
/// Record equality compares Tags by list reference, not by contents.
/// </summary>
public sealed record SnapshotDescriptor(
    SnapshotId Id,
    string DeviceId,
    string DeviceName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    SnapshotState State,
    SnapshotIntegrity Integrity,
    SnapshotLineage Lineage,
    string SourceLocation,
    DeviceTransport Transport,
    bool IsEncrypted,
    long FileCount,
    long TotalBytes,
    IReadOnlyList<string> Tags,
    DateTimeOffset? TrashedAt,
    DateTimeOffset? PurgeAfter);
