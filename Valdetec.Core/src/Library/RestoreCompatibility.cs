/*
 * Immutable records for restore compatibility checks: facts about the target device, each issue
 * found with its risk, the combined result, and the exact-replacement gate decision.
 */
using System.Collections.Generic;

namespace Valdetec.Core.Library;

public sealed record RestoreDeviceFacts(
    string DeviceId,
    string DeviceName,
    string IOSVersion,
    string IOSBuild,
    bool IsConnected,
    bool IsTrusted,
    long? AvailableBytes,
    DeviceTransport Transport);

public sealed record RestoreCompatibilityIssue(
    string Code,
    string Message,
    RestoreRisk Risk);

/// <summary>
/// CanStage and CanRestore are independent flags, so a result can allow staging yet refuse restore;
/// the safety snapshot and evidence id are optional.
/// </summary>
public sealed record RestoreCompatibilityResult(
    bool CanStage,
    bool CanRestore,
    IReadOnlyList<RestoreCompatibilityIssue> Issues,
    SnapshotIntegrity RequiredIntegrity,
    SnapshotId? SafetySnapshotId,
    string? ExactReplacementEvidenceId = null);

public sealed record ExactReplacementRestoreGateDecision(
    bool IsOpen,
    string? EvidenceId = null);
