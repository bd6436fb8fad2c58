using System.Diagnostics;

namespace Valdetec.Devices;

/// <summary>
/// Measures one transfer: its wall-clock time before and after the first file, the CPU time of the
/// Apple mobile-device services and of this process, and the USB rate reported with it.
/// </summary>
internal sealed class TransferMeasurement
{
    // Process names of the Apple mobile-device services.
    internal static readonly string[] AppleServiceProcessNames = ["AppleMobileDeviceProcess", "AppleMobileDeviceService"];

    private readonly Func<TimeSpan?> _appleServiceCpu;
    private readonly Func<TimeSpan> _valdetecCpu;
    private readonly long _started = Stopwatch.GetTimestamp();

    private readonly TimeSpan? _appleServiceCpuAtStart;
    private readonly TimeSpan _valdetecCpuAtStart;
    private long _firstFile;

    public TransferMeasurement() : this(ReadAppleServiceCpu, ReadOwnCpu)
    {
    }

    /// <param name="appleServiceCpu">
    /// CPU time of the Apple mobile-device services, or <see langword="null"/> when no reading is available.
    /// </param>
    /// <param name="valdetecCpu">CPU time of this process.</param>
    internal TransferMeasurement(Func<TimeSpan?> appleServiceCpu, Func<TimeSpan> valdetecCpu)
    {
        _appleServiceCpu = appleServiceCpu;
        _valdetecCpu = valdetecCpu;
        _appleServiceCpuAtStart = appleServiceCpu();
        _valdetecCpuAtStart = valdetecCpu();
    }

    /// <summary>
    /// Marks when the first file starts. Only the first call counts, so a transfer's worker threads
    /// can all call it.
    /// </summary>
    public void MarkFirstFile() =>
        Interlocked.CompareExchange(ref _firstFile, Stopwatch.GetTimestamp(), 0);

    /// <summary>
    /// Reports the transfer: its time, CPU and throughput, measured from construction to now.
    /// </summary>
    /// <param name="usbBitsPerSecond">
    /// What the USB link negotiated, or <see langword="null"/> when it is not known.
    /// </param>
    public TransferReport Finish(long files, long bytes, long? usbBitsPerSecond)
    {
        long finished = Stopwatch.GetTimestamp();
        // This reads the value atomically, pairing with the CompareExchange writer.
        long firstFile = Interlocked.Read(ref _firstFile);

        TimeSpan total = Stopwatch.GetElapsedTime(_started, finished);
        // Zero means MarkFirstFile was never called, so the whole time counts as before the first
        // file and Transferring is zero. For example, with a 10 s total and the first file at 2 s,
        // the report gives 2 s before and 8 s transferring.
        TimeSpan beforeFirstFile = firstFile == 0 ? total : Stopwatch.GetElapsedTime(_started, firstFile);

        // The sum covers only processes running at each reading, so one that exits in between can
        // make it fall. Such a reading is dropped rather than reported as negative.
        TimeSpan? appleServiceCpu = _appleServiceCpuAtStart is { } atStart && _appleServiceCpu() is { } atEnd && atEnd >= atStart
                                        ? atEnd - atStart
                                        : null;
        TimeSpan valdetecCpu = _valdetecCpu() - _valdetecCpuAtStart;

        // The process CPU is clamped so the report never carries a negative time.
        return new TransferReport(files, bytes, beforeFirstFile, total - beforeFirstFile, usbBitsPerSecond, appleServiceCpu,
                                  valdetecCpu < TimeSpan.Zero ? TimeSpan.Zero : valdetecCpu);
    }

    private static TimeSpan ReadOwnCpu()
    {
        using Process self = Process.GetCurrentProcess();
        return self.TotalProcessorTime;
    }

    /// <summary>
    /// Sums the CPU both Apple services have used so far, or <see langword="null"/> when no reading
    /// is available.
    /// </summary>
    private static TimeSpan? ReadAppleServiceCpu()
    {
        var cpu = TimeSpan.Zero;
        var anyFound = false;

        foreach (string name in AppleServiceProcessNames)
        {
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(name);
            }
            catch (System.InvalidOperationException)
            {
                // If one name cannot be listed, the other service is still summed.
                continue;
            }

            foreach (Process process in processes)
            {
                // Each handle is disposed even when reading its CPU fails.
                using (process)
                {
                    try
                    {
                        cpu += process.TotalProcessorTime;
                        anyFound = true;
                    }
                    catch (Exception exc) when (exc is System.InvalidOperationException
                                                    or System.ComponentModel.Win32Exception
                                                    or NotSupportedException)
                    {
                        // It exited between listing it and reading it, or this process may not inspect it.
                    }
                }
            }
        }

        // Null rather than zero, so "no service found" stays distinct from "used no CPU".
        return anyFound ? cpu : null;
    }
}
