namespace Valdetec.Core.Devices;

/// <summary>Opens a session with the iPhone of a given serial number.</summary>
public interface IDeviceConnector
{
    Task<IDeviceConnection> ConnectAsync(string serial, CancellationToken cancellationToken);
}

/// <summary>
/// A session with one connected iPhone: trust, backup encryption and its password, and backups.
/// Disposing ends the session.
/// </summary>
public interface IDeviceConnection : IAsyncDisposable
{
    ConnectedDevice Device { get; }

    /// <summary>Whether the iPhone trusts this computer now.</summary>
    bool IsTrusted { get; }

    /// <summary>Asks the iPhone to trust this computer, reporting each step; true once it does.</summary>
    Task<bool> EnsureTrustedAsync(IProgress<TrustState> progress, CancellationToken cancellationToken);

    Task<BackupEncryptionState> ReadEncryptionStateAsync(CancellationToken cancellationToken);

    Task<BackupPasswordChangeResult> SetBackupPasswordAsync(ReadOnlyMemory<char> newPassword,
        IProgress<BackupPasswordChangeProgress> progress, CancellationToken cancellationToken);

    Task<BackupPasswordChangeResult> ChangeBackupPasswordAsync(ReadOnlyMemory<char> currentPassword,
        ReadOnlyMemory<char> newPassword, IProgress<BackupPasswordChangeProgress> progress, CancellationToken cancellationToken);

    Task<BackupPasswordChangeResult> RemoveBackupPasswordAsync(ReadOnlyMemory<char> currentPassword,
        IProgress<BackupPasswordChangeProgress> progress, CancellationToken cancellationToken);

    /// <summary>Backs the iPhone up into <paramref name="backupDirectory"/>.</summary>
    Task<DeviceBackupResult> BackupAsync(string backupDirectory, bool encrypted,
        IProgress<DeviceBackupProgress> progress, CancellationToken cancellationToken);

    /// <summary>Sends the backup in <see cref="DeviceRestoreRequest.BackupDirectory"/> to the iPhone, which takes it as its own.</summary>
    Task<DeviceRestoreResult> RestoreAsync(DeviceRestoreRequest request,
        IProgress<DeviceRestoreProgress> progress, CancellationToken cancellationToken);
}

/// <summary>Checks whether the usbmux service that reaches iPhones over USB is listening on this machine.</summary>
public interface IUsbmuxdProbe
{
    Task<UsbmuxdStatus> ProbeAsync(CancellationToken cancellationToken);
}

/// <summary>Whether the usbmux service listens, and a sentence about it.</summary>
public sealed record UsbmuxdStatus(bool IsListening, string Detail);
