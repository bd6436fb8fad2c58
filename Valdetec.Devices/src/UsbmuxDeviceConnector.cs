/*
 * Opens a lockdown client over usbmux for a device serial, keeping pair records in a local
 * directory, and hands the client to a UsbmuxDeviceConnection that then owns it. Errors that
 * IsDeviceFault accepts become an IOException with a user-facing message.
 */
using Valdetec.Core.Devices;
using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.Lockdown;

namespace Valdetec.Devices;

/// <summary>
/// USB-only device connector. Opens a lockdown session over usbmux and keeps the
/// pair records in a cache directory on this machine.
/// </summary>
public sealed class UsbmuxDeviceConnector : IDeviceConnector
{
    private readonly string _pairRecordCacheDirectory;
    /// <summary>
    /// When null, no logger is created and null goes to both the client and the connection.
    /// </summary>
    private readonly ILoggerFactory? _loggers;

    public UsbmuxDeviceConnector(string pairRecordCacheDirectory, ILoggerFactory? loggers = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(pairRecordCacheDirectory);
        _pairRecordCacheDirectory = pairRecordCacheDirectory;
        _loggers = loggers;
    }

    public async Task<IDeviceConnection> ConnectAsync(string serial, CancellationToken cancellationToken)
    {
        // Made on each connect rather than in the constructor; does nothing if the directory
        // already exists.
        Directory.CreateDirectory(_pairRecordCacheDirectory);
        ILogger? logger = _loggers?.CreateLogger("Valdetec.Devices.Lockdown");
        UsbmuxLockdownClient? client = null;
        try
        {
            client = await MobileDevice.CreateUsingUsbmuxAsync(
                serial,
                "",
                "Netimobiledevice",
                false,
                null,
                null,
                "",
                null,
                _pairRecordCacheDirectory,
                62078,
                "",
                logger).ConfigureAwait(false);
            var connection = new UsbmuxDeviceConnection(client, logger);
            // Without this, the finally block would dispose the client that the returned
            // connection still uses.
            client = null; // ownership transferred
            return connection;
        }
        catch (Exception ex) when (UsbmuxDeviceConnection.IsDeviceFault(ex))
        {
            // Only exceptions accepted by IsDeviceFault are wrapped, keeping the original as the
            // inner exception; all others propagate unchanged.
            throw new IOException("The iPhone could not be reached. Unplug it, plug it back in, and unlock it.", ex);
        }
        finally
        {
            // Disposes the client if the UsbmuxDeviceConnection constructor throws after the
            // client was created.
            client?.Dispose(); // no-op once ownership was transferred (client == null)
        }
    }
}
