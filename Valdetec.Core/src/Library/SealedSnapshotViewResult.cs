using System.IO;

namespace Valdetec.Core.Library;

/// <summary>
/// Represents an immutable sealed snapshot view materialized as hard links or copied fallback files.
/// </summary>
/// <param name="Path">The normalized absolute engine-managed view directory.</param>
/// <param name="SnapshotId">The sealed snapshot materialized by the view.</param>
/// <param name="FileCount">The number of files materialized into the view.</param>
/// <param name="HardLinkedFiles">The number of files linked to canonical objects.</param>
/// <param name="CopiedFiles">The number of files copied because hard-linking was unavailable.</param>
/// <param name="TotalBytes">The sum of logical file lengths materialized into the view.</param>
public sealed record SealedSnapshotViewResult(
    string Path,
    SnapshotId SnapshotId,
    long FileCount,
    long HardLinkedFiles,
    long CopiedFiles,
    long TotalBytes);
