namespace Valdetec.Core.Library;

/// <summary>
/// The record Valdetec kept of the live domain before writing: the silent
/// safety backup, quarantined apart so the Library's normal scans cannot
/// mistake it for one of anybody's backups.
/// </summary>
public sealed record RestoreSafetyBackup(string Folder, DateTimeOffset CompletedAt, SnapshotId? Snapshot);

/// <summary>
/// Everything the Library gives the user back after a restore or an undo:
/// what happened, the protection that was made first, the build's own durable
/// written-state journal, and the cross-check that reread the device.
/// </summary>
public sealed record RestoreResult(
    RestoreOutcome Outcome,
    string Headline,
    string Detail,
    RestoreSafetyBackup? SafetyBackup,
    string? JournalPath,
    string? VerificationFolder,
    IReadOnlyList<RestoreCheck>? Checks)
{
    /// <summary>
    /// Whether the phone may now differ from what it said before the run:
    /// <c>true</c> for <see cref="RestoreOutcome.VerifiedSucceeded"/>,
    /// <see cref="RestoreOutcome.VerificationDiverged"/> and
    /// <see cref="RestoreOutcome.FailedAfterCommit"/>.
    /// </summary>
    public bool PhoneMayHaveChanged =>
        Outcome is RestoreOutcome.VerifiedSucceeded
            or RestoreOutcome.VerificationDiverged
            or RestoreOutcome.FailedAfterCommit;

    /// <summary>
    /// Whether the write went through: <c>true</c> for
    /// <see cref="RestoreOutcome.VerifiedSucceeded"/> and
    /// <see cref="RestoreOutcome.VerificationDiverged"/>.
    /// </summary>
    public bool Succeeded =>
        Outcome is RestoreOutcome.VerifiedSucceeded
            or RestoreOutcome.VerificationDiverged;
}

/// <summary>
/// A write the build had started and then been interrupted from finishing —
/// carried to the relaunch so it can be reconciled rather than silently dropped.
/// </summary>
public sealed record InterruptedRestore(
    Guid OperationId,
    RestoreInterruption Kind,
    DateTimeOffset LastRecordedAt,
    string? DeviceName,
    string? SafetyFolder,
    DateTimeOffset? SafetyMadeAt);

/// <summary>
/// What one named restore category covers: a whole manifest domain, or one
/// folder inside it. Folders are recorded in the catalogue index as
/// <c>ParentPaths</c>; the prefix here is the folder's own relative path.
/// </summary>
public sealed record RestoreCategoryScope(string Domain, string? Prefix)
{
    /// <summary>
    /// The whole of a manifest domain, under any name the user chose for it.
    /// </summary>
    public static RestoreCategoryScope WholeDomain(string domain) =>
        new(domain, Prefix: null);

    /// <summary>
    /// One folder inside a manifest domain.
    /// </summary>
    public static RestoreCategoryScope Directory(string domain, string prefix) =>
        new(domain, prefix.TrimEnd('/'));

    /// <summary>
    /// Whether a catalogue entry belongs to this category.
    /// </summary>
    /// <param name="domain">The entry's manifest domain.</param>
    /// <param name="relativePath">
    /// The entry's relative path. For a directory the index can omit, this is
    /// the folder's own recorded <c>ParentPaths</c> entry.
    /// </param>
    public bool Contains(string domain, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(relativePath);

        // Domains match ignoring case, so "homedomain" falls in a "HomeDomain" scope.
        if (!string.Equals(domain, Domain, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A null prefix takes the whole domain. The "/" suffix keeps a prefix of "Media/DCIM" from
        // matching a sibling such as "Media/DCIMX", while the exact comparison still admits the
        // folder itself. Paths compare case-sensitively even though domains do not.
        return Prefix is null
            || string.Equals(relativePath, Prefix, StringComparison.Ordinal)
            || relativePath.StartsWith(Prefix + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// The directories above this one, shallowest (the manifest's own root)
    /// first, for marking <c>ParentPaths</c> with less than a full preview.
    /// </summary>
    public IReadOnlyList<string> ParentPaths()
    {
        if (Prefix is null)
        {
            return [];
        }

        // Dropping empty entries ignores leading, doubled or trailing slashes. The primary
        // constructor can take a prefix that Directory did not trim.
        string[] segments = Prefix.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            // A prefix made only of slashes names no folder below the root, so it has no parents.
            return [];
        }

        // There are as many parents as segments: the root takes the slot the folder itself would
        // fill, and the folder is not listed. For example, "Media/DCIM/100APPLE" gives "",
        // "Media", "Media/DCIM".
        string[] parents = new string[segments.Length];
        // The manifest root is recorded as the empty relative path.
        parents[0] = string.Empty;
        for (int index = 1; index < segments.Length; index++)
        {
            parents[index] = string.Join('/', segments.AsSpan(0, index).ToArray());
        }

        return parents;
    }
}

/// <summary>
/// A named category excluded from a per-category restore, with the native
/// type's own explanation.
/// </summary>
public sealed record UnofferedRestoreCategory(string Title, string Reason);
