using Valdetec.Core.Categories;
using Valdetec.Core.Devices;
using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

public sealed partial class RestoreWorkflowService
{
    /// <summary>
    /// The restore itself: the checks of the preview, the restore set, a safety backup of the
    /// iPhone, the check of the chosen categories, the restore through the coordinator and, once
    /// the iPhone is back, its verification.
    /// </summary>
    public async Task<RestoreResult> RunAsync(RestoreRequest request, IProgress<RestoreProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var run = new Run(request, progress);
        var operationId = Guid.NewGuid();
        // The id is registered before any work. The sweep in FindInterruptedAsync therefore
        // removes no scratch while this run is active, and the finally block removes the id again.
        _activeOperations.TryAdd(operationId, 0);
        var scratch = NewScratch();
        try
        {
            // The preview's checks run again here, so conditions are read afresh at the moment the
            // restore starts.
            var preview = await PreviewAsync(request, cancellationToken).ConfigureAwait(false);
            run.Source = preview.Source;
            run.Target = preview.Target;
            if (!preview.CanStart)
            {
                return run.Finish(RestoreOutcome.Blocked, "The restore can't start",
                    "Nothing on the iPhone was changed. Fix what the checks name, then try again.", preview.Checks);
            }

            SnapshotId restoreSet;
            RestoreSafetyBackup? safety;
            try
            {
                restoreSet = await PrepareRestoreSetAsync(run, preview, scratch, cancellationToken).ConfigureAwait(false);
                // The restore set is prepared before the safety backup. A library or derivation
                // failure therefore stops the run before the iPhone is backed up.
                safety = await TakeSafetyBackupAsync(run, operationId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or InvalidOperationException)
            {
                // Only these three exception types become Failed. Others propagate after the
                // finally block has run, including the OperationCanceledException from a safety
                // backup cancelled on the phone.
                return run.Finish(RestoreOutcome.Failed, run.StageFailure(), exception.Message + " Nothing on the iPhone was changed.");
            }

            if (safety is null)
            {
                // Finish was already called inside TakeSafetyBackupAsync. Finish replaces Result,
                // so this Failed result is the one returned.
                return run.Finish(RestoreOutcome.Failed, run.StageFailure(), "Nothing on the iPhone was changed.");
            }

            run.Safety = safety;
            if (await ProveSafetyPasswordAsync(run, safety, cancellationToken).ConfigureAwait(false) is { } passwordCheck)
            {
                return run.Finish(RestoreOutcome.Blocked, passwordCheck.Title, passwordCheck.Detail, [passwordCheck], safety);
            }

            // The scope check reads the safety backup's manifest. It can only run after that
            // backup exists and its password has been proven.
            if (request.Mode != RestoreMode.Everything
                && await InspectSelectedScopesAsync(run, restoreSet, safety, scratch, cancellationToken).ConfigureAwait(false) is { } scopeCheck)
            {
                return run.Finish(RestoreOutcome.Blocked, scopeCheck.Title, scopeCheck.Detail, [scopeCheck], safety);
            }

            var target = run.Target!;
            // "All" names a complete restore; the iPhone is described as the preview found it.
            var plan = new RestorePlan(operationId, restoreSet, target.Udid ?? target.Serial, target.Name, false,
                request.Mode == RestoreMode.Everything ? ["All"] : [.. request.Categories.Select(category => category.ToString())],
                Path.Combine(scratch, "staging"), safety.Snapshot,
                new RestoreDeviceFacts(target.Udid ?? target.Serial, target.Name, target.OsVersion, string.Empty, true, target.IsTrusted,
                    target.FreeBytes, DeviceTransport.Usb));
            // The size text is formatted once and reused in every coordinator progress message.
            var size = Bytes(preview.BytesToSend);
            var execution = await _coordinator.ExecuteNonPruningAsync(
                new RestoreExecutionRequest(plan, request.TargetSerial, request.ConfirmationDeviceName, request.SourcePassword),
                new SynchronousProgress<RestoreExecutionProgress>(update => run.FromCoordinator(update, size)),
                cancellationToken).ConfigureAwait(false);
            run.JournalPath = execution.JournalPath;
            // Only a Completed device outcome goes on to the wait and the verification. Every
            // other outcome is mapped by DeviceFailure.
            var result = execution.DeviceResult.Outcome != DeviceRestoreOutcome.Completed
                ? DeviceFailure(run, execution.DeviceResult, safety)
                : await FinishAfterCommitAsync(run, operationId, restoreSet, safety).ConfigureAwait(false);
            // The outcome closes the journal, so a later start does not take this restore for an interrupted one.
            await AppendJournalAsync(operationId, TerminalState(result.Outcome), OutcomeReportedCode, result.Headline).ConfigureAwait(false);
            return result;
        }
        finally
        {
            // The id is removed before the scratch folder is deleted.
            _activeOperations.TryRemove(operationId, out _);
            try
            {
                Directory.Delete(scratch, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Left for the sweep of orphaned work at the next start.
            }
        }
    }
}
