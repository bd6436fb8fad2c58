namespace Valdetec.Core.Errors;

/// <summary>
/// What went wrong, as a code callers switch on. Where callers use two names for one value, the
/// second is declared equal to the first.
/// </summary>
public enum BackupErrorCode
{
    Internal,
    Canceled,
    IoFailure,
    DiskFull,
    WriteDenied,
    InvalidBackup,
    InvalidPassword,
    InvalidFileId,
    ManifestCorrupt,
    ManifestRecordMalformed,
    DatabaseCorrupt,
    NotAFileRecord,
    EntryUnreadable,
    OutOfRange,
    ProtectedBackup,
    EncryptedItem,
    DestinationAlreadyExists,
    VerifyMismatch,
    Unknown = Internal,
    Cancelled = Canceled,
    IoError = IoFailure,
    DestinationFull = DiskFull,
    DestinationOccupied = DestinationAlreadyExists,
    DatabaseQueryFailed,
    NotEnoughDiskSpace = DiskFull,
}
