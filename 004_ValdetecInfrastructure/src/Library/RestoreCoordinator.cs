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
        // Not an async method, so a plan in the wrong mode throws at call time rather than
        // returning a faulted task.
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
        // This entry point is the mirror of the non-pruning one: only plans with remove enabled
        // are accepted.
        return request.Plan.RemoveFilesAbsentFromSnapshot
            ? ExecuteAsync(request, exactReplacement: true, progress, cancellationToken)
            : throw new InvalidOperationException("The exact-replacement M6B coordinator requires a plan with remove enabled.");
    }

    private static async Task AppendCancellationAsync(
        IRestoreOperationJournal journal)
    {
        // Uses CancellationToken.None so the cancellation record is still written when the
        // caller's token has already fired.
        await journal.AppendAsync(RestoreOperationState.Cancelled, "cancelled_before_commit", "Restore was cancelled before the device protocol committed.", CancellationToken.None).ConfigureAwait(false);
    }

    private static void Report(IProgress<RestoreExecutionProgress>? progress,
        RestoreOperationState state,
        string phase,
        int? percent,
        RestoreCancellationBoundary boundary)
    {
        // Progress is optional; with no reporter, phases pass silently.
        progress?.Report(new RestoreExecutionProgress(state, phase, percent, boundary));
    }
}
