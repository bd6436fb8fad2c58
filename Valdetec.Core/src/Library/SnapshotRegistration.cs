
/*
 * Snapshot fields known at creation; lacks the descriptor's update time, integrity, counts and
 * trash times.
 */
namespace Valdetec.Core.Library;

/// <summary>
/// Omitted Tags stay null rather than empty.
/// </summary>
public sealed record SnapshotRegistration(
    SnapshotId Id,
    string DeviceId,
    string DeviceName,
    DateTimeOffset CreatedAt,
    SnapshotState State,
    SnapshotLineage Lineage,
    string SourceLocation,
    DeviceTransport Transport,
    bool IsEncrypted,
    IReadOnlyList<string>? Tags = null);
