/*
 * Immutable record holding a purge result: whether it ran, counts removed and freed, and whether
 * all files were deleted.
 */
namespace Valdetec.Infrastructure.Library;

public sealed record TrashPurgeOutcome(
    bool Ran,
    int SnapshotsRemoved,
    long BytesFreed,
    bool AllFilesDeleted = true)
{
    /// <summary>
    /// Single shared instance for a run that did not happen: zero counts, with AllFilesDeleted left
    /// true.
    /// </summary>
    public static TrashPurgeOutcome Busy { get; } = new(false, 0, 0, true);
}
