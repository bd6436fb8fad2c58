namespace Valdetec.Devices;

/// <summary>
/// Whether a phone came or went. The monitor says Connected and its readers say Added: one value.
/// </summary>
public enum DeviceChange
{
    Added,
    Disconnected,
    Connected = Added,
}

/// <summary>
/// How the phone is attached. A wired phone is on USB: one value.
/// </summary>
public enum DeviceConnectionRoute
{
    Wired,
    Wireless,
    Usb = Wired,
}

/// <summary>A phone attached or detached, named by its UDID and serial number.</summary>
public sealed record DeviceConnectionEvent(DeviceChange Change, string Udid, string Serial, DeviceConnectionRoute Route);
