namespace Valdetec.Infrastructure.Library;

/// <summary>
/// A snapshot's share of the library store. <see cref="OwnBytes"/> is held only by
/// this snapshot; <see cref="SharedBytes"/> is held under digests some other snapshot
/// also references.
/// </summary>
public sealed record SnapshotStorageUse(long OwnBytes, long SharedBytes);
