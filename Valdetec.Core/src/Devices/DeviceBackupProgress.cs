namespace Valdetec.Core.Devices;

/// <summary>
/// Status update emitted while a device backup runs.
/// </summary>
/// <param name="Phase">Current phase of the backup.</param>
/// <param name="DevicePercent">Device progress as a percentage.</param>
/// <param name="FilesReceived">Number of files received so far.</param>
/// <param name="BytesReceived">Number of bytes received so far.</param>
/// <param name="CurrentFile">File currently being received, if any.</param>
/// <param name="SnapshotState">Snapshot state reported by the device, if any.</param>
public sealed record DeviceBackupProgress(
    BackupPhase Phase,
    int DevicePercent,
    long FilesReceived,
    long BytesReceived,
    string? CurrentFile,
    string? SnapshotState);
