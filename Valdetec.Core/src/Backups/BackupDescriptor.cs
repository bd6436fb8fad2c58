namespace Valdetec.Core.Backups;

/// <summary>
/// What a backup folder says about itself (Info.plist, Manifest.plist, Status.plist): its format,
/// encryption, the device it came from and the size and time of its file list, with the warnings
/// met while reading it.
/// </summary>
/// <param name="Version">Manifest.plist's Version.</param>
/// <param name="IsEncoded">Status.plist's IsFullBackup.</param>
/// <param name="Guid">Status.plist's UUID of the backup snapshot.</param>
/// <param name="SnapshotState">Status.plist's SnapshotState, "finished" once the backup completed.</param>
/// <param name="ManifestSchemaVersion">Status.plist's Version.</param>
/// <param name="ProtectionAssessed">Whether Manifest.plist was read, so encryption is known rather than assumed.</param>
public sealed record BackupDescriptor(
    BackupLocation Location,
    BackupFormat Format,
    bool IsEncrypted,
    bool HasManifestKey,
    string? Version,
    bool? IsEncoded,
    string? Guid,
    string? SnapshotState,
    string? ManifestSchemaVersion,
    bool ProtectionAssessed,
    DateTimeOffset? Date,
    DeviceInfo Device,
    long ManifestDbLength,
    DateTimeOffset ManifestDbLastWriteUtc,
    IReadOnlyList<BackupWarning> Warnings)
{
    public string? ManifestVersion => Version;

    public System.Guid? SnapshotUuid => System.Guid.TryParse(Guid, out var uuid) ? uuid : null;

    /// <summary>The device's UDID, or else the backup folder's name, which the device's UDID names.</summary>
    public string DeviceId => Device.Udid ?? Location.FolderName;

    /// <summary>Finished when Status.plist records the backup as finished; Unknown when there is no SnapshotState.</summary>
    public BackupCompletion Completion => SnapshotState is null
        ? BackupCompletion.Unknown
        : string.Equals(SnapshotState, "finished", StringComparison.OrdinalIgnoreCase)
            ? BackupCompletion.Finished
            : BackupCompletion.NotFinished;

    public bool IsComplete => Completion == BackupCompletion.Finished;
}
