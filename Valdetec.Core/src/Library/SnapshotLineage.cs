namespace Valdetec.Core.Library;

/// <summary>Immutable repair and validation relationships for a snapshot.</summary>
public sealed record SnapshotLineage(SnapshotId? ParentId, SnapshotId? RepairedFromId);
