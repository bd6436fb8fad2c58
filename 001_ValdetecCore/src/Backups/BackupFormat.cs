namespace Valdetec.Core.Backups;

/// <summary>
/// Unknown is the zero value, so an unset format reads as Unknown.
/// </summary>
public enum BackupFormat
{
    Unknown,

    ManifestDatabase,

    LegacyMbdb,
}

public enum BackupArrivalIssueKind
{
    Missing,

    WrongSize,

    NeverFinished,

    Unconfirmed,
}

public enum BackupCheckDecryption
{
    NotEncrypted,

    EveryFile,

    NamedFilesOnly,
}

public enum BackupCheckIssueKind
{
    Missing,

    Damaged,

    Unreadable,

    DeviceBound,

    SizeDrift,

    Unverifiable,

    ProtectionDrift,

    MissingFromBackup = Missing,

    DoesNotMatchItsHash = Damaged,

    Corrupt = Damaged,

    Protected = DeviceBound,
}

/// <summary>
/// Passed is the zero value, so an unset outcome reads as Passed.
/// </summary>
public enum BackupCheckOutcome
{
    Passed,

    Note,

    Skipped,

    Warning,

    CouldNotRun,

    Failed,

    Mismatch = Failed,
}

public enum BackupCheckPhase
{
    Markers,

    ManifestIntegrity,

    Inventory,

    Files,

    Decryption,
}

public enum BackupCheckStepKind
{
    Other,

    BackupDetails,

    BackupSettings,

    Finished,

    FileList,

    Folder,

    UnlistedFiles,

    OtherFiles,

    Encryption,

    DeviceBound,
}

/// <summary>
/// Healthy is the zero value, so an unset verdict reads as healthy.
/// </summary>
public enum BackupCheckVerdict
{
    Healthy,

    HealthyWithNotes,

    Problems,
}
