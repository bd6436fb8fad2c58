namespace Valdetec.Core.Files;

// Options of an extraction and the health of a stored file. Where callers use two names for one
// value, the second is declared equal to the first.

/// <summary>What an extraction does when the destination name is taken.</summary>
public enum CollisionPolicy
{
    Skip,
    RenameWithSuffix,
    KeepBoth = RenameWithSuffix,
    RenameNew = RenameWithSuffix
}

/// <summary>What an extraction does with symbolic links.</summary>
public enum SymlinkPolicy
{
    Skip,
    Copy,
    RecreateInsideBackup,
    ExcludeAll = Skip
}

/// <summary>How extracted files are laid out under the destination.</summary>
public enum ExtractionLayout
{
    PreserveStructure,
    FlatSegregated,
    ByMonthModified,
    DomainAndPath = PreserveStructure,
    Preserve = PreserveStructure,
    Nested = PreserveStructure,
    FullName = PreserveStructure,
    PreserveWithoutFirstFolder = FlatSegregated,
    ByDate = ByMonthModified
}

/// <summary>The state of one file's stored copy in the backup.</summary>
public enum BlobHealth
{
    Ok,
    EmptyFile,
    Missing,
    NotInManifest,
    SizeDrift,
    SizeMismatch,
    BlockBoundary,
    Partial,
    Damaged,
    DecoderMismatch,
    KeyUnavailable,
    DeviceBound,
    Unproven,
    Resident,
    Intact = Ok,
    Available = Ok,
    Empty = EmptyFile,
    CredentialsUnavailable = KeyUnavailable,
    LockedToOriginalDevice = DeviceBound
}
