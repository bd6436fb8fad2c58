/*
 * Enums for reading and checking backups: format, arrival issues, decryption scope, check issues,
 * outcomes, phases, steps and the overall verdict. Several add alias members equal to an earlier
 * member, so either name gives the same value and comparisons treat them as one.
 */
namespace Valdetec.Core.Backups;

public enum BackupFormat
{
    Unknown,

    ManifestDatabase,

    LegacyMbdb,

    /// <summary>
    /// Alias of ManifestDatabase: the two compare equal and cannot both be switch cases.
    /// </summary>
    AppleBackup = ManifestDatabase,

    Legacy = LegacyMbdb,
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

    NotApplicable = NotEncrypted,

    Complete = EveryFile,

    Scoped = NamedFilesOnly,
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

    /// <summary>
    /// Each alias here shares its target's value, so a stored or compared value cannot tell which
    /// name was meant.
    /// </summary>
    MissingFromBackup = Missing,

    DoesNotMatchItsHash = Damaged,

    Corrupt = Damaged,

    Protected = DeviceBound,
}

public enum BackupCheckOutcome
{
    Passed,

    Note,

    Skipped,

    Warning,

    CouldNotRun,

    Failed,

    /// <summary>
    /// Mismatch and Critical both equal Failed, so ToString on that value may print any of the
    /// three names.
    /// </summary>
    Mismatch = Failed,

    Trusted = Passed,

    Accounted = Note,

    Unavailable = Skipped,

    Critical = Failed,
}

public enum BackupCheckPhase
{
    Markers,

    ManifestIntegrity,

    Inventory,

    Files,

    Decryption,

    Folder = Markers,

    Manifest = ManifestIntegrity,

    Decrypting = Decryption,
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

    InfoPlist = BackupDetails,

    ManifestPlist = BackupSettings,

    Status = Finished,

    Preflight = FileList,

    Inventory = Folder,

    Orphan = UnlistedFiles,

    OtherFile = OtherFiles,

    Protection = DeviceBound,
}

public enum BackupCheckVerdict
{
    Healthy,

    HealthyWithNotes,

    Problems,
}
