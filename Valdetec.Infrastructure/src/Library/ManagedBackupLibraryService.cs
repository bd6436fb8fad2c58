using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using Valdetec.Core.Backups;
using Valdetec.Core.Library;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Library;

/// <summary>The process-owned managed library used by scheduled and external-source work.</summary>
public sealed partial class ManagedBackupLibraryService(
    IBackupLibrary library,
    ISnapshotFinalizer? finalizer = null,
    IObjectStore? objects = null,
    LibraryWriteCoordinator? writes = null,
    ILogger<ManagedBackupLibraryService>? logger = null) : IDisposable
{
    private readonly IBackupLibrary library = library;
    private readonly ISnapshotFinalizer? finalizer = finalizer;
    private readonly IObjectStore? objects = objects;
    private readonly LibraryWriteCoordinator? writes = writes;
    /// <summary>
    /// Guards one-time initialization and external registration.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly ILogger log = logger ?? NullLogger<ManagedBackupLibraryService>.Instance;
    private bool initialized;
    private int trashSweepStarted;

    [LoggerMessage(EventId = 1401, Level = LogLevel.Warning,
        Message = "Emptying expired Valdetec Trash did not finish; the next start retries.")]
    private static partial void LogTrashSweepFailed(ILogger logger, Exception exception);

    [LoggerMessage(EventId = 1402, Level = LogLevel.Warning,
        Message = "A library object file could not be deleted yet; it stays queued.")]
    private static partial void LogTrashObjectNotDeleted(ILogger logger, Exception exception);

    [LoggerMessage(EventId = 1403, Level = LogLevel.Information,
        Message = "Deleted {SnapshotCount} expired snapshots from Valdetec Trash, freeing {Bytes} bytes.")]
    private static partial void LogTrashPurged(ILogger logger, int snapshotCount, long bytes);

    /// <summary>Whether this process can actually purge trash — needs the trash catalog, the store and the coordinator.</summary>
    public bool CanPurgeTrash =>
        library is ILibraryTrashCatalog && objects is not null && writes is not null;

    /// <summary>
    /// Held so code in this assembly can await or observe the background sweep.
    /// </summary>
    internal Task? TrashSweep { get; private set; }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        StartExpiredTrashSweep();
    }

    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The flag is set only after the library initialized, so a failed attempt is retried
            // on the next call.
            if (!initialized)
            {
                await library.InitializeAsync(cancellationToken).ConfigureAwait(false);
                initialized = true;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Permanently deletes the trash records that have expired as of <paramref name="now"/>.</summary>
    public Task<TrashPurgeOutcome> PurgeExpiredTrashAsync(DateTimeOffset now, CancellationToken cancellationToken) =>
        PurgeAsync(now, ids: null, cancellationToken);

    /// <summary>Deletes every named trash record now, skipping anything that left the trash first.</summary>
    public Task<TrashPurgeOutcome> DeletePermanentlyAsync(
        IReadOnlyCollection<SnapshotId> ids, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ids);
        return PurgeAsync(DateTimeOffset.UtcNow, ids, cancellationToken);
    }

    /// <summary>
    /// Given the trash names the user checked, how much disk a purge would give back — for the
    /// confirmation. Null off the managed library, where deleting removes nothing we control.
    /// </summary>
    public async Task<long?> EstimateReclaimableBytesAsync(
        IReadOnlyCollection<SnapshotId> ids, CancellationToken cancellationToken)
    {
        // Null, not zero, tells the caller nothing here is reclaimable by this library.
        if (library is not ILibraryTrashCatalog trash)
        {
            return null;
        }
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        return await trash.EstimateReclaimableBytesAsync(ids, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>How much storage a snapshot uses here; null off the managed library.</summary>
    public async Task<SnapshotStorageUse?> GetStorageUseAsync(SnapshotId id, CancellationToken cancellationToken)
    {
        if (library is not ILibraryTrashCatalog trash)
        {
            return null;
        }
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        return await trash.GetStorageUseAsync(id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps this device's <paramref name="keepNewest"/> newest scheduled snapshots with intact lineage and
    /// moves the older scheduled ones to the trash. Repaired copies and snapshots without the scheduled tag
    /// are never counted, and the just-saved snapshot is never moved. Trashed, never deleted.
    /// </summary>
    /// <returns>Snapshots moved to the trash.</returns>
    public async Task<int> KeepNewestScheduledAsync(
        SnapshotId justSaved, int keepNewest, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // At least one snapshot is always kept.
        ArgumentOutOfRangeException.ThrowIfLessThan(keepNewest, 1);
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        SnapshotDescriptor? saved = await library.GetSnapshotAsync(justSaved, cancellationToken).ConfigureAwait(false);
        // Retention only runs when the new snapshot is itself a sealed, complete or encrypted
        // scheduled backup; its device id then scopes the whole pass.
        if (saved is null || !IsScheduledBackupOf(saved, saved.DeviceId))
        {
            return 0;
        }
        var deviceId = saved.DeviceId;
        var scheduled = new List<SnapshotDescriptor>();
        string? cursor = null;
        do
        {
            // Pages use the same size of 500 as the delete queue drain, and the whole device
            // history is gathered before anything is moved.
            SnapshotPage page = await library.ListSnapshotsAsync(cursor, DrainBatchSize, false, cancellationToken)
                .ConfigureAwait(false);
            scheduled.AddRange(page.Items.Where(snapshot => IsScheduledBackupOf(snapshot, deviceId)));
            cursor = page.NextCursor;
        }
        while (cursor is not null);
        // Only when the just-finished backup is listed among this device's scheduled ones.
        if (!scheduled.Any(snapshot => snapshot.Id == justSaved))
        {
            return 0;
        }
        var good = 0;
        var moved = 0;
        foreach (SnapshotDescriptor snapshot in scheduled)
        {
            // The first keepNewest intact entries in listing order are kept, so which snapshots
            // survive follows the catalog's paging order. A broken-lineage entry inside that
            // window is skipped but not trashed: with keepNewest 2 and [A ok, B broken, C ok, D
            // ok], A, B and C stay and only D moves.
            if (good < keepNewest)
            {
                if (snapshot.Integrity != SnapshotIntegrity.BrokenLineage)
                {
                    good++;
                }
                continue;
            }
            // The just-saved snapshot is spared even when it falls outside the kept window, so it
            // may stay as an extra beyond keepNewest.
            if (snapshot.Id == justSaved)
            {
                continue;
            }
            try
            {
                await library.MoveToTrashAsync(snapshot.Id, now, cancellationToken).ConfigureAwait(false);
                moved++;
            }
            // Gone or vanished between the read and this call — continuing is what this task wants.
            catch (Exception exception) when (exception is InvalidOperationException or KeyNotFoundException)
            {
            }
        }
        return moved;
    }

    /// <summary>The tag that marks a scheduled device backup.</summary>
    public const string ScheduledTag = "scheduled";

    /// <summary>A scheduled-device-backup snapshot that the retention task may count and trash.</summary>
    public static bool IsScheduledBackup(SnapshotDescriptor snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The tag must match "scheduled" exactly; repaired copies and unknown transports never
        // qualify.
        return snapshot.Tags.Contains(ScheduledTag, StringComparer.Ordinal)
            && snapshot.Lineage.RepairedFromId is null
            && snapshot.Transport != DeviceTransport.Unknown;
    }

    private static bool IsScheduledBackupOf(SnapshotDescriptor snapshot, string? deviceId) =>
        string.Equals(snapshot.DeviceId, deviceId, StringComparison.Ordinal)
        && snapshot.State is SnapshotState.Sealed or SnapshotState.Complete or SnapshotState.Encrypted
        && IsScheduledBackup(snapshot);

    /// <summary>Runs the expired-trash purge once per process, on a task of its own.</summary>
    private void StartExpiredTrashSweep()
    {
        // Checking CanPurgeTrash first leaves the flag unset when this process cannot purge. The
        // exchange lets only the first caller start the sweep.
        if (!CanPurgeTrash || Interlocked.Exchange(ref trashSweepStarted, 1) != 0)
        {
            return;
        }
        TrashSweep = Task.Run(async () =>
        {
            try
            {
                // The sweep is not tied to any caller's token, so a cancelled startup call does
                // not stop it.
                TrashPurgeOutcome outcome = await PurgeExpiredTrashAsync(DateTimeOffset.UtcNow, CancellationToken.None)
                    .ConfigureAwait(false);
                if (outcome.SnapshotsRemoved > 0)
                {
                    LogTrashPurged(log, outcome.SnapshotsRemoved, outcome.BytesFreed);
                }
            }
            // Best effort against a catalog or volume fault, whichever form it arrives in. Swallowed inside
            // the task on purpose: this runs unobserved beside startup, the next start tries again, and the
            // log says which fault it was.
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidOperationException
                or InvalidDataException or SqliteException)
            {
                LogTrashSweepFailed(log, exception);
            }
        });
    }

    /// <summary>Returns <see cref="TrashPurgeOutcome.Busy"/> instead of waiting when the library is being written.</summary>
    private async Task<TrashPurgeOutcome> PurgeAsync(
        DateTimeOffset now, IReadOnlyCollection<SnapshotId>? ids, CancellationToken cancellationToken)
    {
        if (!CanPurgeTrash)
        {
            // Unlike a busy library, a process without the catalog, store or coordinator fails
            // outright.
            throw new InvalidOperationException("Permanent deletion from Valdetec Trash is not available here.");
        }
        var trash = (ILibraryTrashCatalog)library;
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // A null lease means the library is being written; the purge returns Busy instead of
        // queuing behind a running backup. The lease is held through both drains and the purge.
        await using LibraryWriteLease? lease = await writes!.AcquireMaintenanceAsync(cancellationToken).ConfigureAwait(false);
        if (lease is null)
        {
            return TrashPurgeOutcome.Busy;
        }
        // Earlier emptying runs may have queued files the catalog rows went before; free those too, in
        // bounded steps so a huge queue never becomes one long lease hold.
        await DrainAsync(trash, cancellationToken).ConfigureAwait(false);
        TrashPurgeResult result = await trash.PurgeTrashAsync(now, ids, cancellationToken).ConfigureAwait(false);
        // False when some files stayed locked; those rows remain queued for a later purge.
        var drained = await DrainAsync(trash, cancellationToken).ConfigureAwait(false);
        return new TrashPurgeOutcome(true, result.SnapshotsRemoved, result.BytesQueued, drained);
    }

    const int DrainBatchSize = 500;

    private async Task<bool> DrainAsync(ILibraryTrashCatalog trash, CancellationToken cancellationToken)
    {
        while (true)
        {
            IReadOnlyList<string> batch = await trash.TakePendingObjectDeletesAsync(DrainBatchSize, cancellationToken)
                .ConfigureAwait(false);
            if (batch.Count == 0)
            {
                return true;
            }
            var deleted = new List<string>(batch.Count);
            foreach (var sha256 in batch)
            {
                // Cancelling here skips the forget step, so files deleted earlier in this batch
                // stay queued and are deleted again on the next drain.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await objects!.DeleteIfExistsAsync(sha256, cancellationToken).ConfigureAwait(false);
                    deleted.Add(sha256);
                }
                // A locked file or a vanished volume stays queued; the next pass retries.
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    LogTrashObjectNotDeleted(log, exception);
                }
            }
            // Only rows whose file was deleted are forgotten; failed ones stay queued.
            await trash.ForgetPendingObjectDeletesAsync(deleted, cancellationToken).ConfigureAwait(false);
            if (deleted.Count < batch.Count)
            {
                // Some files stayed locked. Continuing would re-read the same rows and hammer them; stop
                // and let the next launch's purge retry.
                return false;
            }
        }
    }

    /// <summary>
    /// Registers a backup created outside Valdetec once, as an external read-only snapshot (Incomplete
    /// when the source is not complete); the same stable identity returns the existing row.
    /// </summary>
    public async Task<SnapshotDescriptor> TrackExternalAsync(
        BackupDescriptor backup, DeviceTransport transport, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Initialization takes the gate itself and SemaphoreSlim is not reentrant, so it must
        // finish before the gate is taken here. This call also starts the trash sweep.
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        // Lookup and registration stay under one gate hold so two concurrent calls for the same
        // backup cannot both register it.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var id = StableExternalId(backup);
            SnapshotDescriptor? existing = await library.GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                return existing;
            }
            // Device identity falls back from UDID to serial number to the backup folder name.
            var deviceId = backup.Device.Udid ?? backup.Device.SerialNumber ?? backup.Location.FolderName;
            var registration = new SnapshotRegistration(
                id, deviceId, backup.Device.DisplayLabel,
                backup.Date ?? backup.ManifestDbLastWriteUtc,
                backup.IsComplete ? SnapshotState.External : SnapshotState.Incomplete,
                new SnapshotLineage(null, null),
                Path.GetFullPath(backup.Location.Root), transport, backup.IsEncrypted, ["external"]);
            await library.RegisterSnapshotAsync(registration, EmptyFiles(), cancellationToken).ConfigureAwait(false);
            return await library.GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The external snapshot registration was not published.");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Copies an external snapshot into the managed library and preserves its source lineage.</summary>
    public Task<SnapshotFinalizationResult> AdoptAsync(
        SnapshotDescriptor external, IProgress<(long Done, long Total)>? progress, CancellationToken cancellationToken) =>
        AdoptAsync(external, [], progress, cancellationToken);

    /// <summary>
    /// Copies an external snapshot into the managed library with the extra tags added, preserving its
    /// source lineage.
    /// </summary>
    public async Task<SnapshotFinalizationResult> AdoptAsync(
        SnapshotDescriptor external, IReadOnlyCollection<string> extraTags,
        IProgress<(long Done, long Total)>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(external);
        ArgumentNullException.ThrowIfNull(extraTags);
        if (finalizer is null)
        {
            throw new InvalidOperationException("Managed snapshot adoption is not configured in this process.");
        }
        if (external.State is not (SnapshotState.External or SnapshotState.Incomplete))
        {
            throw new InvalidOperationException("Only an external source backup can be adopted.");
        }
        var sourceRoot = Path.GetFullPath(external.SourceLocation);
        if (!Directory.Exists(sourceRoot))
        {
            throw new DirectoryNotFoundException(sourceRoot);
        }
        // Each adoption gets a fresh id; the lineage keeps a link to the external source.
        var registration = new SnapshotRegistration(
            SnapshotId.New(), external.DeviceId, external.DeviceName, external.CreatedAt,
            external.IsEncrypted ? SnapshotState.Encrypted : SnapshotState.Complete,
            new SnapshotLineage(external.Id, null),
            sourceRoot, external.Transport, external.IsEncrypted,
            external.Tags
                .Where(tag => !string.Equals(tag, "external", StringComparison.OrdinalIgnoreCase))
                .Append("managed")
                .Concat(extraTags)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray());
        return await finalizer.FinalizeAsync(
            new SnapshotFinalizationRequest(registration, sourceRoot, true), progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A backup's stable identity: the snapshot UUID when the backup has one, otherwise one derived from
    /// its folder path, date and manifest size and write time.
    /// </summary>
    private static SnapshotId StableExternalId(BackupDescriptor backup)
    {
        // An empty UUID counts as absent and falls through to the derived id.
        if (backup.SnapshotUuid is { } snapshotUuid && snapshotUuid != Guid.Empty)
        {
            return new SnapshotId(snapshotUuid);
        }
        // Four fields joined by '\n': the full root uppercased so case-only path differences give
        // the same id, the date ticks or an empty field, the manifest length, and its write ticks.
        // The id is the first 16 of the 32 SHA-256 bytes.
        var seed = string.Join(
            '\n', Path.GetFullPath(backup.Location.Root).ToUpperInvariant(),
            backup.Date?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            backup.ManifestDbLength.ToString(CultureInfo.InvariantCulture),
            backup.ManifestDbLastWriteUtc.UtcTicks.ToString(CultureInfo.InvariantCulture));
        return new SnapshotId(new Guid(
            SHA256.HashData(Encoding.UTF8.GetBytes(seed)).AsSpan(0, 16)));
    }

    /// <summary>
    /// An external registration references no stored objects, so this sequence yields nothing.
    /// </summary>
    private static async IAsyncEnumerable<SnapshotObjectReference> EmptyFiles()
    {
        await Task.CompletedTask.ConfigureAwait(false);
        yield break;
    }

    public void Dispose() => gate.Dispose();
}
