/*
 * Immutable plan for one restore: source snapshot, target device, categories, staging directory,
 * and whether files absent from the snapshot are removed.
 */
using System;
using System.Collections.Generic;

namespace Valdetec.Core.Library;

public sealed record RestorePlan(
    Guid OperationId,
    SnapshotId SourceSnapshotId,
    string TargetDeviceId,
    string TargetDeviceName,
    bool RemoveFilesAbsentFromSnapshot,
    IReadOnlyList<string> Categories,
    string StagingDirectory,
    SnapshotId? SafetySnapshotId = null,
    RestoreDeviceFacts? TargetFacts = null);
