using Valdetec.Core.Devices;
using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>The catalog of snapshots kept in the managed library.</summary>
public interface IBackupLibrary
{
    Task InitializeAsync(CancellationToken cancellationToken);

    Task<SnapshotDescriptor?> GetSnapshotAsync(SnapshotId id, CancellationToken cancellationToken);

    Task<SnapshotPage> ListSnapshotsAsync(string? cursor, int limit, bool includeArchived, CancellationToken cancellationToken);

    /// <summary>The files of a snapshot in domain and path order, from <paramref name="relativePathFrom"/> on when one is given.</summary>
    IAsyncEnumerable<SnapshotObjectReference> EnumerateFilesAsync(
        SnapshotId id, string? domain = null, string? relativePathFrom = null, CancellationToken cancellationToken = default);

    Task RegisterSnapshotAsync(
        SnapshotRegistration registration, IAsyncEnumerable<SnapshotObjectReference> files, CancellationToken cancellationToken);

    Task MoveToTrashAsync(SnapshotId id, DateTimeOffset now, CancellationToken cancellationToken);

    Task RestoreFromTrashAsync(SnapshotId id, CancellationToken cancellationToken);
}

/// <summary>A library that can say what its trash holds and release it.</summary>
public interface ILibraryTrashCatalog
{
    Task<long> EstimateReclaimableBytesAsync(IReadOnlyCollection<SnapshotId> ids, CancellationToken cancellationToken);

    Task<SnapshotStorageUse> GetStorageUseAsync(SnapshotId id, CancellationToken cancellationToken);

    Task<TrashPurgeResult> PurgeTrashAsync(DateTimeOffset now, IReadOnlyCollection<SnapshotId>? ids, CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> TakePendingObjectDeletesAsync(int limit, CancellationToken cancellationToken);

    Task ForgetPendingObjectDeletesAsync(IReadOnlyCollection<string> sha256, CancellationToken cancellationToken);
}

/// <summary>A library that can build a snapshot on an earlier one, storing only what changed.</summary>
public interface ISnapshotReuseCatalog
{
    Task<HashSet<long>> ListObjectLengthsAsync(CancellationToken cancellationToken);

    Task<SnapshotId?> FindLatestFromSourceAsync(string deviceId, string sourceRoot, CancellationToken cancellationToken);

    Task RegisterSnapshotBuiltOnAsync(
        SnapshotRegistration registration, IAsyncEnumerable<SnapshotObjectReference> files, SnapshotId baseId, CancellationToken cancellationToken);
}

/// <summary>Content-addressed storage of the library's files.</summary>
public interface IObjectStore
{
    Task<StoredObject> PutAsync(Stream content, CancellationToken cancellationToken);

    Task<Stream> OpenReadAsync(string sha256, CancellationToken cancellationToken);

    bool TryGetPhysicalPath(string sha256, out string? path);

    Task DeleteIfExistsAsync(string sha256, CancellationToken cancellationToken);
}

public interface IIntegrityVerifier
{
    Task<IntegrityReport> VerifyAsync(SnapshotId id, IntegrityLevel level, CancellationToken cancellationToken);
}

public interface ISealedSnapshotViewService
{
    Task<SealedSnapshotViewResult> MaterializeAsync(
        SnapshotId id, string destination, IProgress<(long Files, long Bytes)>? progress, CancellationToken cancellationToken);
}

public interface IBackupComparisonSummaryCache
{
    Task<BackupComparisonSummary?> GetAsync(SnapshotId left, SnapshotId right, CancellationToken cancellationToken);

    Task StoreAsync(BackupComparisonSummary summary, CancellationToken cancellationToken);
}

public interface IBackupComparisonService
{
    Task<BackupComparisonSummary> SummarizeAsync(SnapshotId left, SnapshotId right, CancellationToken cancellationToken);

    IAsyncEnumerable<BackupDifference> EnumerateAsync(SnapshotId left, SnapshotId right, bool includeUnchanged, CancellationToken cancellationToken);
}

public interface IBackupComparisonExporter
{
    Task<BackupComparisonExportResult> ExportAsync(
        SnapshotId left, SnapshotId right, string destination, BackupComparisonExportFormat format, bool includeUnchanged, CancellationToken cancellationToken);
}

public interface IScheduleStore
{
    Task<IReadOnlyList<BackupSchedule>> ListAsync(CancellationToken cancellationToken);

    Task SaveAsync(BackupSchedule schedule, CancellationToken cancellationToken);

    Task DeleteAsync(Guid scheduleId, CancellationToken cancellationToken);
}

public interface ISnapshotFinalizer
{
    Task<SnapshotFinalizationResult> FinalizeAsync(
        SnapshotFinalizationRequest request, IProgress<(long Files, long Bytes)>? progress = null, CancellationToken cancellationToken = default);
}

public interface ISelectiveSnapshotDerivationService
{
    Task<SelectiveSnapshotDerivationResult> DeriveAsync(
        SelectiveSnapshotDerivationRequest request, ReadOnlyMemory<char> backupPassword, CancellationToken cancellationToken);
}

public interface IRestorePreflightService
{
    Task<RestoreCompatibilityResult> InspectAsync(RestorePlan plan, CancellationToken cancellationToken);
}

public interface IExactReplacementRestoreGate
{
    Task<ExactReplacementRestoreGateDecision> InspectAsync(RestorePlan plan, CancellationToken cancellationToken);
}

public interface IRestoreOperationJournal : IAsyncDisposable
{
    /// <summary>Where the journal is kept.</summary>
    string Path { get; }

    Task<RestoreJournalEntry> AppendAsync(RestoreOperationState state, string code, string detail, CancellationToken cancellationToken);

    Task<IReadOnlyList<RestoreJournalEntry>> ReadAllAsync(CancellationToken cancellationToken);
}

public interface IRestoreJournalFactory
{
    Task<IRestoreOperationJournal> OpenAsync(Guid operationId, CancellationToken cancellationToken);
}

/// <summary>Prepares, inside the operation's own folder, what a restore sends to the device.</summary>
public interface IRestoreStagingService
{
    Task<RestoreStageResult> StageAsync(RestorePlan plan, CancellationToken cancellationToken);
}

public interface IRestoreCoordinator
{
    Task<RestoreExecutionResult> ExecuteNonPruningAsync(
        RestoreExecutionRequest request, IProgress<RestoreExecutionProgress>? progress, CancellationToken cancellationToken);

    Task<RestoreExecutionResult> ExecuteExactReplacementAsync(
        RestoreExecutionRequest request, IProgress<RestoreExecutionProgress>? progress, CancellationToken cancellationToken);
}

public interface IPostRestoreVerificationService
{
    Task<PostRestoreVerificationResult> VerifyAsync(
        PostRestoreVerificationRequest request, IProgress<DeviceBackupProgress>? progress, CancellationToken cancellationToken);
}

public interface IRestoreWorkflow
{
    Task<RestoreSourceSummary> DescribeSourceAsync(RestoreSourceRef source, CancellationToken cancellationToken);

    Task<bool> CheckPasswordAsync(RestoreSourceRef source, ReadOnlyMemory<char> password, CancellationToken cancellationToken);

    Task<RestorePlanPreview> PreviewAsync(RestoreRequest request, CancellationToken cancellationToken);

    Task<RestoreResult> RunAsync(RestoreRequest request, IProgress<RestoreProgress>? progress, CancellationToken cancellationToken);

    Task<IReadOnlyList<InterruptedRestore>> FindInterruptedAsync(CancellationToken cancellationToken);

    Task AcknowledgeInterruptedAsync(Guid operationId, CancellationToken cancellationToken);
}

/// <summary>A device connection that can also say whether Find My is on.</summary>
public interface IDeviceRestoreReadiness
{
    Task<FindMyState> ReadFindMyStateAsync(CancellationToken cancellationToken);
}

/// <summary>Where and how a restore works, set once at start.</summary>
public sealed class RestoreWorkflowOptions
{
    public required string WorkRoot { get; init; }

    public Func<string> BackupDestination { get; init; } = () => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>How fast a device takes a restore, for the time a preview estimates.</summary>
    public long DeviceBytesPerSecond { get; init; } = 25L * 1024 * 1024;

    /// <summary>How fast this PC's disk copies, for the time a preview estimates.</summary>
    public long DiskBytesPerSecond { get; init; } = 100L * 1024 * 1024;

    /// <summary>How long the iPhone may take to come back after it restarts.</summary>
    public TimeSpan ReconnectTimeout { get; init; } = TimeSpan.FromMinutes(20);

    /// <summary>How long after the restore the iPhone is expected to be gone while it restarts.</summary>
    public TimeSpan RestartGracePeriod { get; init; } = TimeSpan.FromMinutes(2);

    public TimeSpan ReconnectPollInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long to wait once the iPhone is back before talking to it.</summary>
    public TimeSpan SettleAfterReconnect { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Free bytes on the volume that holds a path.</summary>
    public Func<string, long> FreeSpace { get; init; } = path => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}
