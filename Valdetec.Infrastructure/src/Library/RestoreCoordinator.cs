/*
 * Runs a restore of a backup snapshot onto a connected iPhone in a fixed order: preflight
 * inspection, staging, connection and identity check, then the device transfer. A journal for the
 * operation is opened first, and each step appends an entry to it, so the journal path returned in
 * every result shows how far the run got. Both public entry points check the plan's remove flag
 * and then call one shared private method, passing whether this is an exact replacement. Progress
 * reports carry a boundary marker that moves from before to past the commit point once the device
 * transfer is announced.
 */
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Devices;
using Valdetec.Core.Keybag;
using Valdetec.Core.Library;
using Valdetec.Core.Manifest;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Crypto;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Coordinates preflight, confined staging, and device execution under
/// a journal.
/// </summary>
public sealed partial class RestoreCoordinator : IRestoreCoordinator
{
    private readonly IRestorePreflightService preflight;
    private readonly IRestoreStagingService staging;
    private readonly IRestoreJournalFactory journals;
    private readonly IDeviceConnector devices;

    public RestoreCoordinator(IRestorePreflightService preflight,
        IRestoreStagingService staging,
        IRestoreJournalFactory journals,
        IDeviceConnector devices)
    {
        this.preflight = preflight;
        this.staging = staging;
        this.journals = journals;
        this.devices = devices;
    }

    public Task<RestoreExecutionResult> ExecuteNonPruningAsync(
        RestoreExecutionRequest request,
        IProgress<RestoreExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The method is not async, so a plan with removal enabled makes the call itself throw,
        // before any journal is opened, rather than returning a faulted task.
        return request.Plan.RemoveFilesAbsentFromSnapshot
            ? throw new InvalidOperationException("Exact-replacement restore is not available through the non-pruning M6A coordinator.")
            : ExecuteAsync(request, exactReplacement: false, progress, cancellationToken);
    }

    public Task<RestoreExecutionResult> ExecuteExactReplacementAsync(
        RestoreExecutionRequest request,
        IProgress<RestoreExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // This is the mirror of the non-pruning check: only plans with removal enabled pass, and
        // the exactReplacement flag later reaches the device request.
        return request.Plan.RemoveFilesAbsentFromSnapshot
            ? ExecuteAsync(request, exactReplacement: true, progress, cancellationToken)
            : throw new InvalidOperationException("The exact-replacement M6B coordinator requires a plan with remove enabled.");
    }

    /// <summary>
    /// Checks the plan, stages the snapshot and hands it to the device, recording each step in the
    /// operation's journal so an interruption can be told about afterwards.
    /// </summary>
    private async Task<RestoreExecutionResult> ExecuteAsync(
        RestoreExecutionRequest request,
        bool exactReplacement,
        IProgress<RestoreExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        var plan = request.Plan;
        await using var journal = await journals.OpenAsync(plan.OperationId, cancellationToken).ConfigureAwait(false);
        // This is a placeholder stage result with zero counts. It fills the result when preflight
        // blocks the run before anything is staged.
        var unstaged = new RestoreStageResult(plan.SourceSnapshotId, plan.StagingDirectory, plan.TargetDeviceId, 0, 0);
        await journal.AppendAsync(RestoreOperationState.Started, exactReplacement ? "exact_replacement" : "non_pruning",
            "Restore started.", cancellationToken).ConfigureAwait(false);
        Report(progress, RestoreOperationState.Started, "Checking the backup and the iPhone", null, RestoreCancellationBoundary.BeforeCommitBoundary);

        // Staging and restoring both have to be allowed. When either is refused, the issue
        // messages are joined with spaces; for example, "A." and "B." become the reason "A. B.".
        var compatibility = await preflight.InspectAsync(plan, cancellationToken).ConfigureAwait(false);
        if (!compatibility.CanStage || !compatibility.CanRestore)
        {
            var reason = string.Join(" ", compatibility.Issues.Select(issue => issue.Message));
            // CancellationToken.None lets the failure entry be written even if the caller's token
            // has already been cancelled.
            await journal.AppendAsync(RestoreOperationState.Failed, "preflight_blocked", reason, CancellationToken.None).ConfigureAwait(false);
            return new RestoreExecutionResult(plan.OperationId, RestoreOperationState.Failed, journal.Path, unstaged,
                new DeviceRestoreResult(DeviceRestoreOutcome.Failed, reason, TransferStarted: false), reason);
        }

        RestoreStageResult stage;
        try
        {
            Report(progress, RestoreOperationState.Starting, "Preparing the backup to send", null, RestoreCancellationBoundary.BeforeCommitBoundary);
            stage = await staging.StageAsync(plan, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during staging is journaled as happening before the commit point and
            // then rethrown, so the caller still sees the cancellation.
            await AppendCancellationAsync(journal).ConfigureAwait(false);
            throw;
        }

        await journal.AppendAsync(RestoreOperationState.Prepared, "staged",
            $"{stage.FileCount} files staged.", cancellationToken).ConfigureAwait(false);

        // Both resources are declared with await using, so they are disposed in reverse order: the
        // connection is disposed before the journal.
        await using var connection = await devices.ConnectAsync(request.DeviceSerial, cancellationToken).ConfigureAwait(false);
        // The ordinal comparison requires an exact, case-sensitive name match. A mismatch ends the
        // run with nothing sent, and the staged result is still returned.
        if (!string.Equals(connection.Device.Name, request.ConfirmationDeviceName, StringComparison.Ordinal))
        {
            const string mismatch = "The connected iPhone is not the one named when the restore was confirmed.";
            await journal.AppendAsync(RestoreOperationState.Failed, "device_mismatch", mismatch, CancellationToken.None).ConfigureAwait(false);
            return new RestoreExecutionResult(plan.OperationId, RestoreOperationState.Failed, journal.Path, stage,
                new DeviceRestoreResult(DeviceRestoreOutcome.Failed, mismatch, Failure: DeviceRestoreFailure.DeviceRejected, TransferStarted: false), mismatch);
        }

        // From here the iPhone may change: an interruption now leaves its state unknown.
        await journal.AppendAsync(RestoreOperationState.AboutToChangeDevice, "device_restore_started",
            $"Sending {stage.FileCount} files to the iPhone.", cancellationToken).ConfigureAwait(false);
        // The first transfer report starts at 0 percent and is already marked past the commit
        // point.
        Report(progress, RestoreOperationState.AboutToChangeDevice, "Sending the backup to the iPhone", 0, RestoreCancellationBoundary.PastCommitBoundary);
        // Each device progress update is re-reported as Transferring, using the device's phase
        // text and percent.
        var device = await connection.RestoreAsync(
            new DeviceRestoreRequest(stage.BackupDirectory, stage.SourceDeviceId, exactReplacement, request.BackupPassword),
            new RestoreWorkflowService.SynchronousProgress<DeviceRestoreProgress>(update =>
                Report(progress, RestoreOperationState.Transferring, update.Phase, update.Percent, RestoreCancellationBoundary.PastCommitBoundary)),
            cancellationToken).ConfigureAwait(false);

        // Any outcome other than Completed or Cancelled counts as Failed. The device's own detail
        // text is used whenever it is not null.
        var (state, code, detail) = device.Outcome switch
        {
            DeviceRestoreOutcome.Completed => (RestoreOperationState.Restored, "device_restored", "The iPhone took the backup and restarts to finish."),
            DeviceRestoreOutcome.Cancelled => (RestoreOperationState.Cancelled, "device_restore_cancelled", device.Detail ?? "The restore was cancelled."),
            _ => (RestoreOperationState.Failed, "device_restore_failed", device.Detail ?? "The iPhone did not take the backup.")
        };
        // The final entry ignores the caller's token so the outcome is always recorded after the
        // device has been touched.
        await journal.AppendAsync(state, code, detail, CancellationToken.None).ConfigureAwait(false);
        // The percent is set to 100 only on completion. Cancelled and failed runs report no
        // percent.
        Report(progress, state, detail, device.Outcome == DeviceRestoreOutcome.Completed ? 100 : null, RestoreCancellationBoundary.PastCommitBoundary);
        return new RestoreExecutionResult(plan.OperationId, state, journal.Path, stage, device, detail);
    }

    /// <summary>
    /// Writes the pre-commit cancellation entry with CancellationToken.None, because the caller's
    /// token is normally already cancelled at this point.
    /// </summary>
    private static async Task AppendCancellationAsync(
        IRestoreOperationJournal journal)
    {
        await journal.AppendAsync(RestoreOperationState.Cancelled, "cancelled_before_commit", "Restore was cancelled before the device protocol committed.", CancellationToken.None).ConfigureAwait(false);
    }

    private static void Report(IProgress<RestoreExecutionProgress>? progress,
        RestoreOperationState state,
        string phase,
        int? percent,
        RestoreCancellationBoundary boundary)
    {
        // With a null progress sink, reporting does nothing.
        progress?.Report(new RestoreExecutionProgress(state, phase, percent, boundary));
    }
}
