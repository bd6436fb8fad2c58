using System.Diagnostics;

namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>
/// Starts the installers and opens the links of the device-support setup. A program that cannot
/// start throws the system's own <see cref="System.ComponentModel.Win32Exception"/>, which the
/// routes read (1223: the user said No to Windows' prompt; 740: the program needs elevation).
/// </summary>
public sealed class DeviceSupportProcessRunner : IDeviceSupportProcessRunner
{
    public Task<int> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        return WaitAsync(startInfo, cancellationToken);
    }

    public Task<int> RunElevatedAsync(
        string fileName,
        string arguments,
        string? workingDirectory,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            // Only the shell shows Windows' permission prompt for the "runas" verb.
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = workingDirectory ?? string.Empty,
        };
        return WaitAsync(startInfo, cancellationToken);
    }

    public bool Open(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        try
        {
            using var opened = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Serilog.Log.Warning(exception, "Could not open {Target}.", target);
            return false;
        }
    }

    private static async Task<int> WaitAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException(startInfo.FileName + " did not start.");
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A stopped run leaves no installer behind.
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // It ended on its own meanwhile.
            }
            throw;
        }
        return process.ExitCode;
    }
}
