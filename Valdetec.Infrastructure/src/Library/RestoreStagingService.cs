using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Lays a snapshot out as a backup folder in the restore's staging directory, so the device
/// receives exactly the sealed snapshot and nothing else.
/// </summary>
public sealed class RestoreStagingService(ISealedSnapshotViewService views, IBackupLibrary library) : IRestoreStagingService
{
    public async Task<RestoreStageResult> StageAsync(RestorePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var snapshot = await library.GetSnapshotAsync(plan.SourceSnapshotId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The snapshot to restore is no longer in the library.");
        var folder = Path.Combine(plan.StagingDirectory, "backup");
        var view = await views.MaterializeAsync(plan.SourceSnapshotId, folder, null, cancellationToken).ConfigureAwait(false);
        return new RestoreStageResult(plan.SourceSnapshotId, view.Path, snapshot.DeviceId, view.FileCount, view.TotalBytes);
    }
}
