using Valdetec.Core.Backups;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// What the checks after a device backup found: the combined verdict on the files, the full check's own report when
/// it ran, the sentence about how many photos are saved in full, and whether some are not.
/// </summary>
internal sealed record NewBackupCheck(
    BackupVerification Verification,
    BackupCheckReport? Check,
    string? PhotoSummary,
    bool PhotosIncomplete);
