namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Outcome of purging the trash: how many snapshots were removed, how many
/// objects were queued, and the bytes they held.
/// </summary>
public sealed record TrashPurgeResult(int SnapshotsRemoved, int ObjectsQueued, long BytesQueued);
