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
