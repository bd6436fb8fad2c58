/*
 * Checks a restore plan before it runs and returns a compatibility result with a list of issues,
 * each carrying a risk level. InspectAsync loads the source and safety snapshots from the library
 * and compares the connected device's facts with the plan. It then checks the requested categories
 * against the source's tags, checks the staging directory, and asks the exact-replacement gate
 * only when the plan removes files absent from the snapshot. The first result flag depends only on
 * the source checks and the staging directory. The second is true only when every issue is rated
 * Safe. Unless another gate is supplied, ClosedExactReplacementRestoreGate is used, and it always
 * reports closed.
 */
using System.Security.Cryptography;
using Valdetec.Core.Library;
namespace Valdetec.Infrastructure.Library;
public sealed class RestorePreflightService : IRestorePreflightService
{
    private static readonly TimeSpan DefaultSafetySnapshotMaximumAge = TimeSpan.FromHours(1);
    private readonly IBackupLibrary library;
    private readonly TimeProvider timeProvider;
    private readonly TimeSpan safetySnapshotMaximumAge;
    private readonly IExactReplacementRestoreGate exactReplacementGate;
    public RestorePreflightService(IBackupLibrary library, TimeProvider? timeProvider = null, TimeSpan? safetySnapshotMaximumAge = null, IExactReplacementRestoreGate? exactReplacementGate = null)
    {
        this.library = library;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.safetySnapshotMaximumAge = safetySnapshotMaximumAge ?? DefaultSafetySnapshotMaximumAge;
        this.exactReplacementGate = exactReplacementGate ?? ClosedExactReplacementRestoreGate.Instance;
        // Checked after defaulting: null means one hour, while an explicit zero or negative span
        // throws.
        if (this.safetySnapshotMaximumAge <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(safetySnapshotMaximumAge));
    }
    public async Task<RestoreCompatibilityResult> InspectAsync(RestorePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan); var issues = new List<RestoreCompatibilityIssue>();
        var source = await library.GetSnapshotAsync(plan.SourceSnapshotId, cancellationToken).ConfigureAwait(false);
        // The source checks run independently, so one snapshot can produce several blocking issues
        // at once.
        if (source is null) issues.Add(new("source_missing", "The source snapshot is not in the library.", RestoreRisk.Blocked));
        else { if (!IsSealed(source)) issues.Add(new("source_not_finalized", "The source snapshot is not finalized.", RestoreRisk.Blocked)); if (source.Integrity is < SnapshotIntegrity.Full or SnapshotIntegrity.Unverified) issues.Add(new("source_not_full_verified", "Full integrity verification is required.", RestoreRisk.Blocked)); if (source.FileCount == 0) issues.Add(new("source_empty", "The source snapshot contains no Apple backup files.", RestoreRisk.Blocked)); ValidateCategoryScope(plan, source, issues); }
        SnapshotDescriptor? safety = null;
        if (plan.SafetySnapshotId is null) issues.Add(new("safety_snapshot_required", "A fresh full-integrity safety snapshot is mandatory.", RestoreRisk.Blocked));
        else { safety = await library.GetSnapshotAsync(plan.SafetySnapshotId.Value, cancellationToken).ConfigureAwait(false); if (safety is null || !IsSealed(safety) || safety.Integrity is < SnapshotIntegrity.Full or SnapshotIntegrity.Unverified || !string.Equals(safety.DeviceId, plan.TargetDeviceId, StringComparison.Ordinal)) issues.Add(new("safety_snapshot_invalid", "The safety snapshot must be finalized, full-verified, and belong to the target device.", RestoreRisk.Blocked)); else if (timeProvider.GetUtcNow() - safety.CreatedAt > safetySnapshotMaximumAge || safety.CreatedAt > timeProvider.GetUtcNow().AddMinutes(5)) issues.Add(new("safety_snapshot_stale", $"The mandatory safety snapshot must have completed within the last {safetySnapshotMaximumAge.TotalMinutes:N0} minutes.", RestoreRisk.Blocked)); }
        var facts = plan.TargetFacts;
        // A disconnected or missing device is only a Warning and skips the other device checks.
        // The space check runs only when the source exists and the device reports a free-byte
        // count: 10 GB free against a 12 GB source is blocked.
        if (facts is null || !facts.IsConnected) issues.Add(new("device_not_connected", "The target device is not connected.", RestoreRisk.Warning));
        else { if (!facts.IsTrusted) issues.Add(new("device_not_trusted", "The target device has not trusted this computer.", RestoreRisk.Warning)); if (!string.Equals(facts.DeviceId, plan.TargetDeviceId, StringComparison.Ordinal)) issues.Add(new("device_identity_mismatch", "The connected device is not the planned target.", RestoreRisk.Blocked)); if (!string.Equals(facts.DeviceName, plan.TargetDeviceName, StringComparison.Ordinal)) issues.Add(new("device_name_mismatch", "The connected device name does not match the confirmation target.", RestoreRisk.Blocked)); if (source is not null && facts.AvailableBytes is { } free && free < source.TotalBytes) issues.Add(new("device_space_insufficient", "The target reports less free space than the source snapshot size.", RestoreRisk.Blocked)); }
        var stagingSafe = ValidateStagingDirectory(plan.StagingDirectory, issues);
        string? exactReplacementEvidenceId = null;
        // The gate is consulted only when the plan deletes files that are not in the snapshot.
        if (plan.RemoveFilesAbsentFromSnapshot)
        {
            var gateDecision = await exactReplacementGate.InspectAsync(plan, cancellationToken).ConfigureAwait(false);
            if (!gateDecision.IsOpen)
                issues.Add(new("exact_replacement_gate_closed", "Exact-replacement restore remains disabled until disposable-device evidence passes the M6B gate.", RestoreRisk.Information));
            else if (!TryNormalizeEvidenceId(gateDecision.EvidenceId, out exactReplacementEvidenceId))
                issues.Add(new("exact_replacement_evidence_invalid", "The exact-replacement release evidence reference is invalid.", RestoreRisk.Blocked));
            else
                issues.Add(new("exact_replacement_evidence_present", "The M6B release evidence gate is open for this exact-replacement restore.", RestoreRisk.Safe));
        }
        // Recomputed from the source checks rather than read from the issue list, so blocking
        // issues about the safety snapshot, device or categories do not change this flag.
        var safe = source is not null && IsSealed(source) && source.Integrity is >= SnapshotIntegrity.Full and not SnapshotIntegrity.Unverified && source.FileCount > 0 && stagingSafe;
        // All over an empty list is true, and any Warning, Information or Blocked issue makes this
        // flag false.
        return new(safe, issues.All(issue => issue.Risk == RestoreRisk.Safe), issues, SnapshotIntegrity.Full, safety?.Id, exactReplacementEvidenceId);
    }
    /// <summary>
    /// A snapshot the finalizer sealed, or a complete one, counts as sealed; an interrupted one only
    /// when it is encrypted. &amp;&amp; binds tighter than ||.
    /// </summary>
    internal static bool IsSealed(SnapshotDescriptor snapshot) => snapshot.State is SnapshotState.Sealed or SnapshotState.Complete || snapshot.State == SnapshotState.InterruptedButValid && snapshot.IsEncrypted;
    private static bool TryNormalizeEvidenceId(string? value, out string? normalized)
    {
        normalized = value?.Trim();
        // Trimmed first, so "  abc  " becomes "abc"; the result must be 1 to 128 characters with
        // no control characters.
        if (normalized is null or { Length: < 1 or > 128 } || normalized.Any(char.IsControl))
        {
            normalized = null;
            return false;
        }
        return true;
    }
    private static void ValidateCategoryScope(RestorePlan plan, SnapshotDescriptor source, List<RestoreCompatibilityIssue> issues)
    {
        // Blank names are dropped and the rest trimmed and compared case-insensitively, so
        // "Photos" and " photos " count as one category.
        var requested = new HashSet<string>(plan.Categories.Where(category => !string.IsNullOrWhiteSpace(category)).Select(category => category.Trim()), StringComparer.OrdinalIgnoreCase);
        if (requested.Count == 0)
        {
            issues.Add(new("restore_categories_required", "The restore plan does not identify a complete source or selective category set.", RestoreRisk.Blocked));
            return;
        }

        // "All" means a complete restore only when it is the sole category; "All" together with
        // "Photos" follows the selective path.
        var fullDomainRequested = requested.Count == 1 && requested.Contains("All");
        // A tag "category:Photos" contributes "Photos"; a tag with nothing after the prefix is
        // ignored.
        var sourceCategories = new HashSet<string>(source.Tags
            .Where(tag => tag.StartsWith("category:", StringComparison.OrdinalIgnoreCase))
            .Select(tag => tag["category:".Length..])
            .Where(category => !string.IsNullOrWhiteSpace(category)), StringComparer.OrdinalIgnoreCase);
        var sourceIsTaggedSelective = source.Tags.Contains("selective", StringComparer.OrdinalIgnoreCase);
        var sourceIsSelective = sourceIsTaggedSelective || sourceCategories.Count > 0;
        // Selective provenance needs the selective and derived tags, a lineage parent, and at
        // least one category tag.
        var selectiveProvenanceIsValid = sourceIsTaggedSelective
            && source.Tags.Contains("derived", StringComparer.OrdinalIgnoreCase)
            && source.Lineage.ParentId is not null
            && sourceCategories.Count > 0;

        // Raised as Information rather than Blocked, and the checks below still run.
        if (plan.RemoveFilesAbsentFromSnapshot && sourceIsSelective)
            issues.Add(new("exact_replacement_requires_full_snapshot", "Exact replacement cannot use a selective child snapshot because absent categories could be deleted.", RestoreRisk.Information));

        if (fullDomainRequested)
        {
            if (sourceIsSelective)
                issues.Add(new("selective_category_mismatch", "A selective child snapshot must be restored with its exact category list, not as a complete backup.", RestoreRisk.Blocked));
            return;
        }

        if (sourceIsSelective && !selectiveProvenanceIsValid)
        {
            issues.Add(new("selective_snapshot_invalid", "The source has incomplete or inconsistent selective-snapshot provenance.", RestoreRisk.Blocked));
            return;
        }
        // At this point the source is not selective, so a category list cannot be restored from
        // it.
        if (!selectiveProvenanceIsValid)
        {
            issues.Add(new("selective_snapshot_required", "A category restore must use a full-verified M6C selective child snapshot.", RestoreRisk.Blocked));
            return;
        }
        // The sets must match exactly: a source tagged {Photos, Notes} with {Photos} requested is
        // a mismatch.
        if (!sourceCategories.SetEquals(requested))
            issues.Add(new("selective_category_mismatch", "The restore plan categories do not exactly match the selective child snapshot.", RestoreRisk.Blocked));
    }

    private static bool ValidateStagingDirectory(string stagingDirectory, List<RestoreCompatibilityIssue> issues)
    {
        // A fully qualified path is required so the staging location does not depend on the
        // current directory.
        if (string.IsNullOrWhiteSpace(stagingDirectory) || !Path.IsPathFullyQualified(stagingDirectory))
        { issues.Add(new("staging_path_invalid", "Restore staging must use a fully qualified disposable directory.", RestoreRisk.Blocked)); return false; }
        try
        {
            var path = Path.GetFullPath(stagingDirectory);
            if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any()) { issues.Add(new("staging_not_empty", "Restore staging must be new or empty so existing files cannot enter the restore set.", RestoreRisk.Blocked)); return false; }
            // A path that names an existing file yields false; a missing or empty directory yields
            // true.
            return !File.Exists(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { issues.Add(new("staging_path_unavailable", "The disposable restore staging directory is unavailable.", RestoreRisk.Blocked)); return false; }
    }
}

/// <summary>
/// A singleton whose decision is always closed with no evidence id. It still rejects a null plan
/// and honors cancellation.
/// </summary>
public sealed class ClosedExactReplacementRestoreGate : IExactReplacementRestoreGate
{
    private ClosedExactReplacementRestoreGate() { }
    public static ClosedExactReplacementRestoreGate Instance { get; } = new();
    public Task<ExactReplacementRestoreGateDecision> InspectAsync(RestorePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new ExactReplacementRestoreGateDecision(false, null));
    }
}
