namespace Valdetec.Desktop.ViewModels;

// Why a password is being asked for: to protect an export, or to
// unlock one that is being imported.
public enum ArchivePasswordPurpose
{
    /// <summary>
    /// ProtectExport is the zero default, so an unset purpose means protecting an export.
    /// </summary>
    ProtectExport,
    UnlockImport,
}
