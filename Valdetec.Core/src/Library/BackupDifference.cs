namespace Valdetec.Core.Library;

/// <summary>
/// Represents one logical difference discovered between two sealed backup snapshots.
/// </summary>
/// <param name="Domain">The snapshot-relative domain containing the path.</param>
/// <param name="RelativePath">The normalized logical path within the domain.</param>
/// <param name="Kind">The kind of difference.</param>
/// <param name="LeftSha256">The digest present in the left snapshot, when applicable.</param>
/// <param name="RightSha256">The digest present in the right snapshot, when applicable.</param>
/// <param name="LeftLength">The logical length present in the left snapshot, when applicable.</param>
/// <param name="RightLength">The logical length present in the right snapshot, when applicable.</param>
public sealed record BackupDifference(
    string Domain,
    string RelativePath,
    BackupDifferenceKind Kind,
    string? LeftSha256,
    string? RightSha256,
    long? LeftLength,
    long? RightLength);
