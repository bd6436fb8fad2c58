using Netimobiledevice.Usbmuxd;
using Valdetec.Core.Devices;

namespace Valdetec.Devices;

/// <summary>
/// Asks Apple's device service for its list of phones, to tell whether it is answering.
/// </summary>
public sealed class UsbmuxdProbe : IUsbmuxdProbe
{
    public async Task<UsbmuxdStatus> ProbeAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Usbmux.GetDeviceListAsync(string.Empty, logger: null, cancellationToken).ConfigureAwait(false);
            return new UsbmuxdStatus(true, "Apple's iPhone driver is running. Connected iPhones appear here.");
        }
        catch (Exception exception) when (UsbmuxDeviceMonitor.IsServiceFailure(exception))
        {
            return new UsbmuxdStatus(false, UsbmuxDeviceMonitor.Unavailable(exception).Message);
        }
    }
}
