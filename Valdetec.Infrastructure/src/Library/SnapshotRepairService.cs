using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>Mends what the library holds about a snapshot without changing the snapshot itself.</summary>
public interface IRepairService
{
    Task<RepairResult> RepairDerivedStateAsync(SnapshotId id, CancellationToken cancellationToken);
}

/// <summary>
/// Makes a repaired copy of a snapshot: a new snapshot of every file whose stored copy is whole,
/// linked back to the original, which is left as it was.
/// </summary>
public sealed class SnapshotRepairService(IBackupLibrary library, IObjectStore objects, IIntegrityVerifier integrity) : IRepairService
{
    public async Task<RepairResult> RepairDerivedStateAsync(SnapshotId id, CancellationToken cancellationToken)
    {
        var source = await library.GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The snapshot is no longer in the library.");
        // Full rather than Deep, so missing backup markers are not issues, and every issue left
        // that has a path names one file.
        var report = await integrity.VerifyAsync(id, IntegrityLevel.Full, cancellationToken).ConfigureAwait(false);
        // Keyed by domain and path together, so the same path in two domains is judged separately.
        var damaged = report.Issues.Where(issue => issue.RelativePath is not null)
            .Select(issue => (issue.Domain, issue.RelativePath)).ToHashSet();

        var kept = new List<SnapshotObjectReference>();
        await foreach (var file in library.EnumerateFilesAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // The store is asked again because an object can disappear after verification. Files
            // dropped here are not counted in the summary below.
            if (!damaged.Contains((file.Domain, file.RelativePath)) && objects.TryGetPhysicalPath(file.Sha256, out _))
            {
                kept.Add(file);
            }
        }

        var repairedId = SnapshotId.New();
        // A trashed or damaged source gives a managed copy, so the copy is neither in the Trash
        // nor marked damaged from the start.
        var state = source.State is SnapshotState.Trashed or SnapshotState.Damaged ? SnapshotState.Managed : source.State;
        // The copy keeps the source's parent, device and creation time, and names the source as
        // its repaired-from snapshot. Registering adds one reference to each kept object.
        await library.RegisterSnapshotAsync(
            new SnapshotRegistration(repairedId, source.DeviceId, source.DeviceName, source.CreatedAt, state,
                new SnapshotLineage(source.Lineage.ParentId, id), source.SourceLocation, source.Transport, source.IsEncrypted,
                [.. source.Tags, "repaired"]),
            Each(kept), cancellationToken).ConfigureAwait(false);
        if (library is SqliteBackupLibrary catalog)
        {
            // Set after registration, which always starts a snapshot as Unverified.
            await catalog.SetIntegrityAsync(repairedId, SnapshotIntegrity.Repaired, cancellationToken).ConfigureAwait(false);
        }

        var actions = new List<string> { $"Made a copy of {kept.Count:N0} files linked to the original snapshot." };
        if (damaged.Count > 0)
        {
            actions.Add($"Left out {damaged.Count:N0} files whose stored copy was missing or damaged.");
        }

        var repaired = await library.GetSnapshotAsync(repairedId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The repaired copy was not recorded.");
        return new RepairResult(repaired, report, actions);
    }

    /// <summary>
    /// Adapts the list to the async stream RegisterSnapshotAsync takes. The awaited completed task
    /// only makes this an async iterator.
    /// </summary>
    private static async IAsyncEnumerable<SnapshotObjectReference> Each(List<SnapshotObjectReference> files)
    {
        foreach (var file in files)
        {
            yield return file;
        }

        await Task.CompletedTask.ConfigureAwait(false);
    }
}
