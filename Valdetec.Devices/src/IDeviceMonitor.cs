namespace Valdetec.Devices;

/// <summary>
/// Lists the phones attached to this computer and watches them come and go.
/// </summary>
public interface IDeviceMonitor
{
    IAsyncEnumerable<DeviceConnectionEvent> WatchAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<DeviceConnectionEvent>> SnapshotAsync(CancellationToken cancellationToken);
}
