/*
 * Immutable records carry the inputs and outputs for deriving a snapshot limited to chosen
 * categories and for verifying a device after a restore, plus single restore check findings whose
 * severity decides whether they block.
 */
using Valdetec.Core.Categories;
using Valdetec.Core.Devices;

namespace Valdetec.Core.Library;

public sealed record SelectiveSnapshotDerivationRequest(
    SnapshotId SourceSnapshotId,
    SnapshotId DerivedSnapshotId,
    IReadOnlySet<CategoryId> Categories,
    string WorkingDirectory);

public sealed record SelectiveSnapshotDerivationResult(
    SnapshotDescriptor Snapshot,
    IReadOnlySet<CategoryId> Categories,
    long SourceManifestRows,
    long SelectedManifestRows,
    long SelectedPayloadFiles,
    IntegrityReport Integrity);

/// <summary>
/// AlternateDeviceName defaults to null, so callers may omit it.
/// </summary>
public sealed record PostRestoreVerificationRequest(
    Guid OperationId,
    SnapshotId SourceSnapshotId,
    string TargetDeviceId,
    string TargetDeviceName,
    string DeviceSerial,
    string BackupDestination,
    string? AlternateDeviceName = null);

public sealed record PostRestoreVerificationResult(
    Guid OperationId,
    RestoreOperationState State,
    string JournalPath,
    SnapshotDescriptor Snapshot,
    IntegrityReport Integrity,
    IReadOnlyList<BackupProblem> BackupProblems,
    string? Detail = null);

public sealed record RestoreCheck(
    string Code,
    RestoreCheckSeverity Severity,
    string Title,
    string Detail)
{
    /// <summary>
    /// Computed from Severity on each read; any severity other than Blocker gives false.
    /// </summary>
    public bool IsBlocker => Severity == RestoreCheckSeverity.Blocker;
}
