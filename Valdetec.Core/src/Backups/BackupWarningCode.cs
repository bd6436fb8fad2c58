namespace Valdetec.Core.Backups;

/// <summary>
/// InfoPlistMissing is the zero value, so a default code reads as it.
/// </summary>
public enum BackupWarningCode
{
    InfoPlistMissing,
    InfoPlistUnreadable,
    StatusPlistMissing,
    StatusPlistUnreadable,
    ManifestPlistMissing,
    ManifestPlistUnreadable,
    KeybagMissing,
    ManifestKeyMissing,
    EncryptionInferredFromManifest,
    SnapshotNotFinished,
    ManifestDbMissing,
    ManifestDbUnreadable,
}

/// <summary>Something found wrong while reading a backup's own description, with a sentence saying what.</summary>
public sealed record BackupWarning(BackupWarningCode Code, string Message);
