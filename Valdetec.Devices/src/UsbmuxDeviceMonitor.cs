using System.Runtime.CompilerServices;
using Valdetec.Core.Devices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Netimobiledevice;
using Netimobiledevice.Usbmuxd;


namespace Valdetec.Devices;




/// <summary>
/// Lists and watches the phones attached to this computer through Apple's device service.
/// </summary>
/// <remarks>
/// <para>
/// The service reports phones being attached and detached; every other kind of message is ignored.
/// Each phone is named by its serial number, and is reported as wireless when the service sees it over
/// the network and as wired otherwise.
/// </para>
/// <para>
/// The listener is started, and the device list is requested, on the thread pool, so neither continues
/// on the caller's synchronization context. When the listener fails, watching ends with an
/// <see cref="IOException"/>.
/// </para>
/// </remarks>
public sealed partial class UsbmuxDeviceMonitor : IDeviceMonitor
{
    /// <summary>Within this time of the last warning, a repeated loss of the service is logged at debug level only.</summary>
    private static readonly TimeSpan RepeatWarningQuietPeriod = TimeSpan.FromMinutes(10);

    private readonly ILogger<UsbmuxDeviceMonitor> _logger;
    private readonly string _usbmuxAddress;

    /// <summary>
    /// The moment the service last stopped answering, as the system's tick counter counts it, or
    /// <see cref="long.MinValue"/> when it has not yet done so.
    /// </summary>
    private long _lastLostWarning = long.MinValue;

    /// <summary>The phones the last device list named.</summary>
    private IReadOnlyList<DeviceConnectionEvent> _listed = [];


    /// <summary>
    /// Creates a monitor that asks the service at its default address.
    /// </summary>
    public UsbmuxDeviceMonitor(ILogger<UsbmuxDeviceMonitor>? logger = null) : this(logger, string.Empty)
    {
    }

    /// <summary>
    /// Creates a monitor that asks the service at a specific address.
    /// </summary>
    /// <remarks>
    /// Only the device list request uses this address; the listener always connects to the default one.
    /// </remarks>
    internal UsbmuxDeviceMonitor(ILogger<UsbmuxDeviceMonitor>? logger, string usbmuxAddress)
    {
        _logger = logger ?? NullLogger<UsbmuxDeviceMonitor>.Instance;
        _usbmuxAddress = usbmuxAddress;
    }

    [LoggerMessage(EventId = 6100, Level = LogLevel.Warning,
        Message = "Apple's device service stopped answering the discovery listener; discovery waits for it to come back.")]
    private partial void ServiceLostWarning(Exception exception);

    [LoggerMessage(EventId = 6102, Level = LogLevel.Debug,
        Message = "Apple's device service stopped answering the discovery listener again.")]
    private partial void ServiceLostAgain(Exception exception);

    private void ServiceLost(Exception exception)
    {
        var now = Environment.TickCount64;
        var previousWarning = Interlocked.Read(ref _lastLostWarning);
        // The long.MinValue check also keeps now - previousWarning from overflowing. For example,
        // a warning at 1,000,000 ms and a loss at 1,300,000 ms gives 300,000, which is under
        // 600,000, so that loss is logged at debug only.
        if (previousWarning != long.MinValue && now - previousWarning < (long)RepeatWarningQuietPeriod.TotalMilliseconds)
        {
            ServiceLostAgain(exception);
            return;
        }

        // The time is stored only when a warning is logged, so the quiet period runs from the last
        // warning rather than the last loss.
        Interlocked.Exchange(ref _lastLostWarning, now);
        ServiceLostWarning(exception);
    }

    [LoggerMessage(EventId = 6101, Level = LogLevel.Debug,
        Message = "Apple's device service did not answer a device list request.")]
    private partial void SnapshotFailed(Exception exception);

    public async IAsyncEnumerable<DeviceConnectionEvent> WatchAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so the listener's failure callback never runs this loop
        // inline on its own thread. Only the first failure is kept; later ones are ignored by
        // TrySetResult.
        var faulted = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var watcher = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        await using var events = new UsbmuxdConnectionMonitor(exception => faulted.TrySetResult(exception));
        // If the token is already cancelled, Start never runs and the await throws.
        await Task.Run(events.Start, cancellationToken).ConfigureAwait(false);
        // The listener reports only what it sees from its start on, so a phone the last device list
        // named and that went before that start is reported gone here.
        var listed = _listed;
        var attached = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        foreach (var gone in listed.ExceptBy(attached.Select(static d => d.Udid), static d => d.Udid, StringComparer.Ordinal))
        {
            yield return gone with { Change = DeviceChange.Disconnected };
        }
        await using var changes = events.WatchAsync(watcher.Token).GetAsyncEnumerator(watcher.Token);

        while (true)
        {
            // The ValueTask becomes a Task so it can be passed to WhenAny and still be awaited
            // afterwards; a ValueTask may be awaited only once.
            var moved = changes.MoveNextAsync().AsTask();
            var resources = await Task.WhenAny(moved, faulted.Task).ConfigureAwait(false);

            // If the fault and the next move are both complete, the move is handled first. An
            // event already delivered is therefore yielded before the failure is reported.
            if (resources == faulted.Task && !moved.IsCompleted)
            {
                var exception = await faulted.Task.ConfigureAwait(false);

                // Once the listener has failed, the outstanding wait will not hear from it again,
                // so it is cancelled and awaited before the failure is reported.
                await watcher.CancelAsync().ConfigureAwait(false);
                // Only cancellation is swallowed here; any other exception from the move
                // propagates instead of the IOException.
                await ObserveAsync(moved).ConfigureAwait(false);

                ServiceLost(exception);
                throw new IOException(
                    "Apple's iPhone driver is not answering.", exception);
            }

            // False ends watching normally. A move that failed or was cancelled by the caller
            // rethrows here.
            if (!await moved.ConfigureAwait(false))
            {
                break;
            }

            var message = changes.Current;
            // Message types other than attach and detach map to null and yield nothing.
            var change = message.EventType switch
            {
                UsbmuxdConnectionEventType.Attached => (DeviceChange?) DeviceChange.Connected,
                UsbmuxdConnectionEventType.Detached => DeviceChange.Disconnected,
                _ => null
            };

            if (change is { } answered)
            {
                // The phone is named by its serial number.
                var device = message.Device;
                yield return new DeviceConnectionEvent(
                    answered,
                    device.Serial,
                    device.Serial,
                    device.ConnectionType == UsbmuxdConnectionType.Network
                        ? DeviceConnectionRoute.Wireless
                        : DeviceConnectionRoute.Wired);
            }
        }
    }

    public async Task<IReadOnlyList<DeviceConnectionEvent>> SnapshotAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<UsbmuxdDevice> devices;

        try
        {
            // The request is started on the thread pool, so it never continues on the caller's
            // synchronization context.
            devices = await Task.Run(
                () => Usbmux.GetDeviceListAsync(_usbmuxAddress, logger: null, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            SnapshotFailed(exception);
            // Only service failures become an IOException; cancellation and other exceptions
            // propagate unchanged.
            throw Unavailable(exception);
        }

        // A phone is listed more than once when it is visible over USB and over the local network.
        // Its entries collapse to one by serial number, with the USB connection preferred.
        return _listed = devices
            .GroupBy(static d => d.Serial, StringComparer.Ordinal)
            .Select(static g =>
            {
                // OrderBy is stable, so the USB entry sorts first. Among non-USB entries the first
                // listed is kept, and any type other than Network counts as wired.
                var device = g.OrderBy(
                    static device => device.ConnectionType != UsbmuxdConnectionType.Usb ? 1 : 0).First();
                return new DeviceConnectionEvent(DeviceChange.Connected, g.Key, g.Key,
                    device.ConnectionType == UsbmuxdConnectionType.Network
                        ? DeviceConnectionRoute.Wireless
                        : DeviceConnectionRoute.Wired);
            })
            .ToList();
    }

    /// <summary>
    /// Whether the failure came from not being able to talk to the device service at all.
    /// </summary>
    internal static bool IsServiceFailure(Exception exception)
        => exception is NetimobiledeviceException or System.Net.Sockets.SocketException;

    internal static IOException Unavailable(Exception inner)
        => new("Apple's iPhone driver is not answering.", inner);

    private static async Task ObserveAsync(Task<bool> pending)
    {
        try
        {
            await pending.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The wait was cancelled on purpose; the failure that caused it is reported by the caller.
        }
    }
}
