namespace Valdetec.Core.Library;

// Kinds and states of the managed backup library, its schedules and restores. Where callers use
// two names for one value, the second is declared equal to the first.

public enum BackupComparisonExportFormat
{
    Csv,
    Json,
    Html
}

public enum BackupDifferenceKind
{
    Added,
    Removed,
    Changed,
    Unchanged,
    AddedInRight = Added,
    RemovedFromLeft = Removed
}

public enum IntegrityLevel
{
    Quick,
    Full,
    FullObject,
    Deep
}

public enum FindMyState
{
    Unknown,
    Off,
    On
}

public enum DeviceTransport
{
    Unknown,
    Usb,
    Wifi,
    Local,
    UsbDevice = Usb,
    FolderImport = Local
}

/// <summary>Ordered from "nothing known" to "fully checked"; callers compare with &lt; and &gt;=.</summary>
public enum SnapshotIntegrity
{
    Unverified,
    Missing,
    BrokenLineage,
    ChecksumsChanged,
    FilesArePresent,
    Full,
    Verified,
    BackupFileIsEncrypted,
    Repaired,
    NotVerified = Unverified,
    EveryFileMatchesItsCheck = Verified
}

public enum SnapshotState
{
    Discovered,
    Copying,
    Organizing,
    Incomplete,
    Interrupted,
    InterruptedButValid,
    Complete,
    Verified,
    Managed,
    EncryptionPending,
    Encrypted,
    Plaintext,
    Archived,
    Quarantined,
    Damaged,
    Trashed,
    Deleted,
    Orphaned,
    // Infrastructure registers a found backup as External and seals an adopted one; the Library
    // page reads the same two states as Discovered and Managed.
    External = Discovered,
    Sealed = Managed
}

public enum ScheduleFrequency
{
    Hourly,
    Daily,
    DaysOfWeek,
    Weekly,
    Monthly,
    EveryHour = Hourly,
    EveryDay = Daily,
    Weekdays = DaysOfWeek,
    SelectedDays = DaysOfWeek,
    DayOfEachMonth = Monthly
}

public enum ScheduledBackupAttemptState
{
    Completed,
    Deferred,
    NeedsAttention,
    Failed
}

public enum RestoreRisk
{
    Safe,
    Information,
    Warning,
    Blocked
}

public enum RestoreCheckSeverity
{
    Passed,
    Notice,
    Warning,
    StrongWarning,
    Blocker,
    Pass = Passed,
    Note = Notice
}

public enum RestoreMode
{
    Everything,
    SelectedCategories,
    Selected = SelectedCategories
}

/// <summary>Stages in the order a restore runs through them.</summary>
public enum RestoreStage
{
    InspectingDestination,
    TakingSafetyBackup,
    VerifyingSafetyBackup,
    PreparingSnapshot,
    BuildingRestoreSet,
    PreparingRestoreSet,
    Restoring,
    AwaitingRestart,
    VerifyingRestore,
    Finished,
    Done = Finished
}

public enum RestoreOperationState
{
    Started,
    Starting,
    Prepared,
    Transferring,
    AboutToChangeDevice,
    Restored,
    VerifyingByBackup,
    Completed,
    Succeeded,
    PartiallySucceeded,
    Failed,
    Cancelled
}

/// <summary>Whether cancelling now can still leave the device untouched.</summary>
public enum RestoreCancellationBoundary
{
    BeforeCommitBoundary,
    PastCommitBoundary
}

public enum RestoreOutcome
{
    Blocked,
    Rejected,
    Cancelled,
    Failed,
    FailedAfterCommit,
    PartiallySucceeded,
    VerificationDiverged,
    VerifiedSucceeded,
    Succeeded = VerifiedSucceeded,
    Restored = VerifiedSucceeded,
    RestoredNotVerified = VerificationDiverged
}

public enum RestoreInterruption
{
    BeforeTheRestore,
    UnknownOutcome,
    InCertainty = UnknownOutcome
}

public enum TemporalFilterMode
{
    None,
    Range
}

/// <summary>Which clock a date filter reads: this computer's zone or the device's (<see cref="TemporalFilter.DeviceTimeZoneId"/>).</summary>
public enum TemporalZoneMode
{
    Local,
    Device
}
