namespace Valdetec.Core.Devices;

public sealed record ConnectedDevice(
    string Udid,
    string Serial,
    string? Name,
    string? ProductType,
    string? ModelName,
    string? OsVersion,
    string BuildVersion,
    DeviceDetails? Details = null,
    long? UsbBitsPerSecond = null)
{
    /// <summary>
    /// Only a null Name falls back; an empty Name stays empty, unlike ConversationalName.
    /// </summary>
    public string DisplayName => Name ?? "iPhone";

    /// <summary>
    /// Conversational form of the device's name for use in prose. Falls back to "your iPhone"
    /// when the name is missing or empty.
    /// </summary>
    public string ConversationalName => string.IsNullOrEmpty(Name) ? "your iPhone" : Name;

    public string ModelLine
    {
        get
        {
            // ModelName wins over ProductType; the iOS suffix is dropped when OsVersion is null or
            // empty.
            var model = ModelName ?? ProductType ?? "iPhone";
            return string.IsNullOrEmpty(OsVersion) ? model : $"{model} · iOS {OsVersion}";
        }
    }
}
