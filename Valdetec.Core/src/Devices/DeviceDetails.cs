namespace Valdetec.Core.Devices;

/// <summary>
/// Data-only snapshot of the device's info values plus battery and disk capacity.
/// </summary>
public sealed record DeviceDetails(
    string? SerialNumber = null,
    string? PhoneNumber = null,
    string? Imei = null,
    string? Imei2 = null,
    string? Iccid = null,
    string? ModelNumber = null,
    string? Region = null,
    string? HardwareModel = null,
    string? DeviceColor = null,
    string? ActivationState = null,
    string? TimeZone = null,
    string? BasebandVersion = null,
    string? CarrierName = null,
    string? SimStatus = null,
    string? WifiAddress = null,
    string? BluetoothAddress = null,
    long? TotalDiskCapacity = null,
    long? TotalDataAvailable = null,
    int? BatteryPercent = null,
    bool? BatteryIsCharging = null);
