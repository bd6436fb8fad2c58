/*
 * Reads a backup's descriptor, manifest header and installed apps from one location, each
 * asynchronously and cancellable.
 */
namespace Valdetec.Core.Backups;

public interface IBackupMetadataReader
{
    Task<BackupDescriptor> ReadDescriptorAsync(BackupLocation location, CancellationToken cancellationToken);

    Task<ManifestHeader> ReadManifestHeaderAsync(BackupLocation location, CancellationToken cancellationToken);

    Task<InstalledAppCatalog> ReadInstalledAppsAsync(BackupLocation location, CancellationToken cancellationToken);
}
