namespace Valdetec.Devices;

/// <summary>
/// How long a transfer took before and after its first file, the CPU it used, and how fast it moved the bytes.
/// </summary>
/// <param name="Files">The files transferred.</param>
/// <param name="Bytes">The bytes transferred.</param>
/// <param name="BeforeFirstFile">Wall-clock time before the first file started.</param>
/// <param name="Transferring">Wall-clock time from the first file to the end.</param>
/// <param name="UsbBitsPerSecond">
/// The rate the USB link negotiated for this transfer, or <see langword="null"/> when it is not known.
/// </param>
/// <param name="AppleServiceCpu">
/// How long the Apple mobile-device services spent on CPU during the transfer, or
/// <see langword="null"/> when no usable reading was available.
/// </param>
/// <param name="ValdetecCpu">How long this process spent on CPU during the transfer.</param>
internal sealed record TransferReport(
    long Files, long Bytes,
    TimeSpan BeforeFirstFile, TimeSpan Transferring,
    long? UsbBitsPerSecond,
    TimeSpan? AppleServiceCpu, TimeSpan ValdetecCpu)
{
    /// <summary>Megabytes – thousands of kilobytes – per <see cref="Transferring">second</see>.</summary>
    public double MegabytesPerSecond => Transferring > TimeSpan.Zero ? Bytes / 1_000_000.0 / Transferring.TotalSeconds : 0;

    /// <summary><see cref="UsbBitsPerSecond"/> divided by thousands of thousands of bits.</summary>
    public long? UsbMegabitsPerSecond => UsbBitsPerSecond / 1_000_000;
}
