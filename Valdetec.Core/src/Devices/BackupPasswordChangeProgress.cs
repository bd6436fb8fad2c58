namespace Valdetec.Core.Devices;


/// <summary>Progress reported while changing a backup password.</summary>
public sealed record BackupPasswordChangeProgress(BackupPasswordChangeStage Stage);
