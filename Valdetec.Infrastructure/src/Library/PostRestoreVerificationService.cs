/*
 * Resumes a restore from its operation journal and proves the reconnected iPhone holds the
 * restored data. The request and backup folder are checked, the journal is opened, and its last
 * state must allow verification. The device is then connected and matched by identity, and a full
 * encrypted backup is taken into the private folder. That backup is probed, finalized as a
 * snapshot linked to the source snapshot, and checked for full-object integrity. Each outcome is
 * appended to the journal before a result is returned, and the connection is disposed before any
 * captured exception is rethrown.
 */
using Valdetec.Core.Backups;
using Valdetec.Core.Devices;
using Valdetec.Core.Library;
using Valdetec.Infrastructure.Backups;
using System.Runtime.ExceptionServices;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Resumes a persisted restore once the target iPhone reconnects
/// and proves finalization plus full-depth integrity against a complete backup.
/// </summary>
public sealed class PostRestoreVerificationService : IPostRestoreVerificationService
{
    private readonly IRestoreJournalFactory journals;
    private readonly IDeviceConnector devices;
    private readonly ISnapshotFinalizer finalizer;
    private readonly IIntegrityVerifier integrity;
    /// <summary>
    /// Stamps the verification snapshot's creation time, so tests can supply a fixed clock.
    /// </summary>
    private readonly TimeProvider timeProvider;

    public PostRestoreVerificationService(
        IRestoreJournalFactory journals,
        IDeviceConnector devices,
        ISnapshotFinalizer finalizer,
        IIntegrityVerifier integrity,
        TimeProvider? timeProvider = null)
    {
        this.journals = journals;
        this.devices = devices;
        this.finalizer = finalizer;
        this.integrity = integrity;
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<PostRestoreVerificationResult> VerifyAsync(
        PostRestoreVerificationRequest request,
        IProgress<DeviceBackupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Every check here runs before the journal is opened, so a bad request or folder throws
        // without writing any journal entry.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.TargetDeviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.TargetDeviceName);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.DeviceSerial);
        var operationDirectory = ValidatePrivateBackupDestination(request.BackupDestination, request.TargetDeviceId);

        // await using disposes the journal on every exit path, including a rethrown failure.
        await using var journal = await journals.OpenAsync(
            request.OperationId, cancellationToken).ConfigureAwait(false);
        var entries = await journal.ReadAllAsync(cancellationToken).ConfigureAwait(false);
        // A last state of Failed is accepted, so a failed verification can be retried. An empty
        // journal, or a last state such as Completed, throws instead.
        if (entries.Count == 0
            || entries[^1].State is not (RestoreOperationState.Restored
                or RestoreOperationState.VerifyingByBackup
                or RestoreOperationState.Failed))
        {
            throw new InvalidOperationException(
                "Post-restore verification requires a valid operation journal waiting for reconnect.");
        }

        // Each branch below assigns result. primary holds any exception until the connection has
        // been disposed.
        PostRestoreVerificationResult result;
        Exception? primary = null;
        IDeviceConnection? connection = null;
        try
        {
            connection = await devices.ConnectAsync(
                request.DeviceSerial, cancellationToken).ConfigureAwait(false);
            // All three must hold: the connection is trusted, the UDID matches exactly, and the
            // name matches the target name or a non-empty alternate name. For example, a device
            // renamed to the alternate still passes when its UDID matches.
            if (!connection.IsTrusted
                || !string.Equals(connection.Device.Udid, request.TargetDeviceId, StringComparison.Ordinal)
                || !(string.Equals(connection.Device.Name, request.TargetDeviceName, StringComparison.Ordinal)
                     || request.AlternateDeviceName is { Length: > 0 } alternateName
                        && string.Equals(connection.Device.Name, alternateName, StringComparison.Ordinal)))
            {
                // A mismatch is journaled and returned as Failed without taking any backup.
                await journal.AppendAsync(
                    RestoreOperationState.Failed, "reconnect_identity_mismatch",
                    "The reconnected trusted iPhone does not match the restore target.",
                    cancellationToken).ConfigureAwait(false);
                result = new(request.OperationId, RestoreOperationState.Failed,
                    journal.Path, null, null, [],
                    "The reconnected trusted iPhone does not match the restore target.");
            }
            else
            {
                // This entry is written before the backup starts, so an interrupted run leaves
                // VerifyingByBackup as the last state, and that state still passes the check above
                // on the next run.
                await journal.AppendAsync(
                    RestoreOperationState.VerifyingByBackup, "post_restore_backup_started",
                    "The matching iPhone reconnected; a full post-restore verification backup started.",
                    cancellationToken).ConfigureAwait(false);
                // Validation can return a path that does not exist yet, so the folder is created
                // here.
                Directory.CreateDirectory(operationDirectory);
                // Read before the backup; WillEncrypt later chooses between the Encrypted and
                // Plaintext snapshot states.
                var encryption = await connection.ReadEncryptionStateAsync(cancellationToken)
                    .ConfigureAwait(false);
                // An encrypted backup is always requested. Without a caller progress sink, a
                // Progress instance with no handlers is passed instead.
                var backup = await connection.BackupAsync(
                    operationDirectory,
                    encrypted: true,
                    progress ?? new Progress<DeviceBackupProgress>(),
                    cancellationToken).ConfigureAwait(false);
                if (backup.Outcome != BackupOutcome.Completed)
                {
                    var terminal = backup.Outcome == BackupOutcome.Cancelled
                        ? "Post-restore verification was cancelled; the private backup remains resumable."
                        : "The post-restore verification backup did not complete.";
                    // CancellationToken.None lets the Failed entry be written even when the
                    // caller's token has already been cancelled.
                    await journal.AppendAsync(
                        RestoreOperationState.Failed, "post_restore_backup_incomplete", terminal,
                        CancellationToken.None).ConfigureAwait(false);
                    result = new(request.OperationId, RestoreOperationState.Failed,
                        journal.Path, null, null, backup.Problems, terminal);
                }
                else
                {
                    // Only a probe that reports a backup whose descriptor is complete lets
                    // finalization go ahead.
                    var probe = await new BackupLocator().ProbeAsync(
                        backup.BackupDirectory, cancellationToken).ConfigureAwait(false);
                    if (probe is not ProbeResult.Backup { Descriptor.IsComplete: true })
                    {
                        await journal.AppendAsync(
                            RestoreOperationState.Failed, "post_restore_backup_invalid",
                            "The post-restore backup did not produce a complete Apple backup set.",
                            CancellationToken.None).ConfigureAwait(false);
                        result = new(request.OperationId, RestoreOperationState.Failed,
                            journal.Path, null, null, backup.Problems,
                            "The post-restore backup did not produce a complete Apple backup set.");
                    }
                    else
                    {
                        // The snapshot gets a fresh id and points back to the source snapshot. Its
                        // tags carry the operation id in N format, which is 32 hex digits with no
                        // hyphens.
                        var verificationSnapshot = SnapshotId.New();
                        var finalized = await finalizer.FinalizeAsync(
                            new SnapshotFinalizationRequest(
                                new(verificationSnapshot, request.TargetDeviceId,
                                    request.TargetDeviceName, timeProvider.GetUtcNow(),
                                    encryption.WillEncrypt
                                        ? SnapshotState.Encrypted : SnapshotState.Plaintext,
                                    new(request.SourceSnapshotId, null),
                                    backup.BackupDirectory, DeviceTransport.Usb,
                                    encryption.WillEncrypt,
                                    ["post-restore", $"operation:{request.OperationId:N}"]),
                                backup.BackupDirectory, true),
                            cancellationToken: cancellationToken).ConfigureAwait(false);
                        // FullObject runs the deepest integrity level against the snapshot just
                        // finalized.
                        var integrityReport = await integrity.VerifyAsync(
                            finalized.Snapshot.Id, IntegrityLevel.FullObject,
                            cancellationToken).ConfigureAwait(false);
                        // Any problem the device reported fails the run even when integrity
                        // passes. When both failures occur, the omitted-files reason is the one
                        // recorded. The snapshot and report are still returned for inspection.
                        if (!integrityReport.IsValid || backup.Problems.Count > 0)
                        {
                            var reason = backup.Problems.Count > 0
                                ? "The verification snapshot was preserved, but the iPhone reported omitted files."
                                : "The verification snapshot failed full object integrity.";
                            await journal.AppendAsync(
                                RestoreOperationState.Failed, "post_restore_verification_incomplete",
                                reason, CancellationToken.None).ConfigureAwait(false);
                            result = new(request.OperationId, RestoreOperationState.Failed,
                                journal.Path, finalized.Snapshot, integrityReport,
                                backup.Problems, reason);
                        }
                        else
                        {
                            await journal.AppendAsync(
                                RestoreOperationState.Completed, "restore_completed",
                                $"Post-restore snapshot {verificationSnapshot} passed full integrity verification.",
                                CancellationToken.None).ConfigureAwait(false);
                            // The with expression copies the finalized snapshot record and marks
                            // only the returned copy as Verified.
                            result = new(request.OperationId, RestoreOperationState.Completed,
                                journal.Path,
                                finalized.Snapshot with
                                {
                                    Integrity = SnapshotIntegrity.Verified
                                },
                                integrityReport, backup.Problems);
                        }
                    }
                }
            }
        }
        catch (Exception failure)
        {
            primary = failure;
            result = null!;
        }
        // The connection is disposed on every path that opened it, whether it succeeded, failed or
        // threw.
        if (connection is not null)
            await connection.DisposeAsync();
        // Capture.Throw rethrows the original exception with its original stack trace, not as a
        // new exception thrown here.
        if (primary is not null) ExceptionDispatchInfo.Capture(primary).Throw();
        return result;
    }

    /// <summary>
    /// Returns the absolute folder for the backup. The path must be fully qualified and must not be
    /// a file. A missing folder is accepted. An existing folder may hold only entries named exactly
    /// like the target device id that are real directories, not reparse points.
    /// </summary>
    private static string ValidatePrivateBackupDestination(
        string value, string targetDeviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        if (!Path.IsPathFullyQualified(value))
        {
            throw new ArgumentException(
                "Post-restore backup storage must use a fully qualified path.", nameof(value));
        }
        var fullPath = Path.GetFullPath(value);
        // A file at the path is rejected, because the backup needs a directory there.
        if (File.Exists(fullPath))
            throw new IOException("The post-restore backup path is a file.");
        if (!Directory.Exists(fullPath))
            return fullPath;
        // For example, with target id "abc" a folder holding only a directory "abc" passes. A file
        // named "abc" fails, because DirectoryInfo.Exists is false for a file, and any other name
        // fails as well.
        foreach (var entry in Directory.EnumerateFileSystemEntries(fullPath))
        {
            var child = new DirectoryInfo(entry);
            // The reparse-point check rejects links and junctions, so the backup cannot be
            // redirected outside this folder.
            if (!string.Equals(child.Name, targetDeviceId, StringComparison.Ordinal)
                || !child.Exists || (child.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException(
                    "The post-restore backup path must be empty or contain only this operation's resumable device directory.");
            }
        }
        return fullPath;
    }
}
