/*
 * Declares the immutable records that a restore operation passes around: the request with its
 * plan, device serial, confirmation name and password, the progress reports, the staging and final
 * results, and the journal entries.
 */
using System.Text;
using System.Text.Json;
using Valdetec.Core.Devices;
using Valdetec.Core.Text;

namespace Valdetec.Core.Library;

public sealed record RestoreJournalEntry(
    long Sequence,
    DateTimeOffset RecordedAt,
    RestoreOperationState State,
    string Code,
    string Detail,
    string PreviousHash,
    string Hash);

public sealed record RestoreStageResult(
    SnapshotId SnapshotId,
    string BackupDirectory,
    string SourceDeviceId,
    long FileCount,
    long TotalBytes);

public sealed record RestoreExecutionRequest(
    RestorePlan Plan,
    string DeviceSerial,
    string ConfirmationDeviceName,
    ReadOnlyMemory<char> BackupPassword)
{
    /// <summary>
    /// A record's ToString is built from PrintMembers, so this replacement writes *** in place of
    /// the password's characters; returning true tells ToString that members were written.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Plan = ");
        builder.Append(Plan);
        builder.Append(", DeviceSerial = ");
        builder.Append(DeviceSerial);
        builder.Append(", ConfirmationDeviceName = ");
        builder.Append(ConfirmationDeviceName);
        builder.Append(", BackupPassword = ***");
        return true;
    }
}

public sealed record RestoreExecutionProgress(
    RestoreOperationState State,
    string Phase,
    int? Percent,
    RestoreCancellationBoundary CancellationBoundary);

/// <summary>
/// Detail defaults to null, so callers may leave it out.
/// </summary>
public sealed record RestoreExecutionResult(
    Guid OperationId,
    RestoreOperationState State,
    string JournalPath,
    RestoreStageResult Stage,
    DeviceRestoreResult DeviceResult,
    string? Detail = null);
