namespace Valdetec.Desktop.ViewModels;

/// <summary>How fast the phone's USB connection is, in words, and what would make it faster.</summary>
internal static class UsbLink
{
    /// <summary>USB 2's 480 Mb/s; anything above it is a USB 3 link.</summary>
    private const long HighSpeed = 480_000_000;

    /// <summary>The models whose port runs at USB 3 speed with a USB 3 cable.</summary>
    private static readonly HashSet<string> Usb3Models = new(StringComparer.Ordinal)
    {
        "iPhone16,1", "iPhone16,2", "iPhone17,1", "iPhone17,2",
    };

    /// <summary>"USB 2 · 480 Mb/s", or null when the speed is not known.</summary>
    public static string? Describe(long? bitsPerSecond) => bitsPerSecond switch
    {
        null or <= 0 => null,
        > HighSpeed => $"USB 3 · {Rate(bitsPerSecond.Value)}",
        _ => $"USB 2 · {Rate(bitsPerSecond.Value)}",
    };

    /// <summary>Advice when a phone that could use USB 3 is on a USB 2 link; null otherwise.</summary>
    public static string? Advice(string? productType, long? bitsPerSecond) =>
        productType is not null && Usb3Models.Contains(productType) && bitsPerSecond is > 0 and <= HighSpeed
            ? "This iPhone is connected at USB 2 speed. With a USB 3 cable in a USB 3 port, backups copy up to ten times faster."
            : null;

    private static string Rate(long bitsPerSecond) => bitsPerSecond >= 1_000_000_000
        ? $"{bitsPerSecond / 1_000_000_000d:0.#} Gb/s"
        : $"{bitsPerSecond / 1_000_000d:0} Mb/s";
}
