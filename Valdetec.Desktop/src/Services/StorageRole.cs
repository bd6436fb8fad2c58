/*
 * The role a storage location plays: backup destination or library.
 */
namespace Valdetec.Desktop.Services;

public enum StorageRole
{
    BackupDestination,
    Library,
}
