using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// What the check after a device backup found about its encryption: the new backup opened for reading when it
/// could be, a note to add to the backup's summary, and a warning when the backup is not what the phone said.
/// </summary>
internal sealed record EncryptionCheck(BackupSession? Readable, string? Note, string? Warning);
