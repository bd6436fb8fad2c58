/*
 * Records that carry a restore request, its progress reports and its result, plus the device's
 * backup encryption state, whose Describe text depends only on WillEncrypt.
 */
namespace Valdetec.Core.Devices;

public sealed record DeviceRestoreRequest(
    string BackupDirectory,
    string SourceDeviceId,
    bool RemoveFilesAbsentFromSnapshot,
    ReadOnlyMemory<char> BackupPassword);

public sealed record DeviceRestoreProgress(
    int? Percent,
    string Phase,
    string? CurrentItem = null,
    bool CancellationIsSafe = true);

/// <summary>
/// Only Outcome is required: by default there is no failure and the transfer counts as started.
/// </summary>
public sealed record DeviceRestoreResult(
    DeviceRestoreOutcome Outcome,
    string? Detail = null,
    IReadOnlyList<BackupProblem>? Problems = null,
    DeviceRestoreFailure Failure = DeviceRestoreFailure.None,
    bool TransferStarted = true);

public sealed record BackupEncryptionState(bool WillEncrypt)
{
    public string Describe => WillEncrypt
        ? "This iPhone makes encrypted backups. Your backup password protects them."
        : "This iPhone makes unencrypted backups.";
}
