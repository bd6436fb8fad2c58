using System.Diagnostics;
using Valdetec.Core.Devices;

namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>
/// Tells whether Apple's iPhone driver answers, whether the Apple Devices app is installed for
/// this user, and the state of the older Apple Mobile Device Service. Off Windows neither Apple
/// install exists, so only the driver's answer is looked at.
/// </summary>
public sealed class AppleDeviceSupportDetector : IAppleDeviceSupportDetector
{
    /// <summary>The service Apple's classic driver package installs.</summary>
    public const string ClassicServiceName = "Apple Mobile Device Service";

    /// <summary>The package family prefix of the Apple Devices app.</summary>
    public const string StorePackagePrefix = "AppleInc.AppleDevices_";

    /// <summary>sc.exe's answer for a service that does not exist.</summary>
    private const int ServiceDoesNotExist = 1060;

    private readonly IUsbmuxdProbe _probe;

    public AppleDeviceSupportDetector(IUsbmuxdProbe probe)
    {
        _probe = probe;
    }

    public async Task<AppleDeviceSupportSnapshot> DetectAsync(CancellationToken cancellationToken)
    {
        var status = await _probe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        if (!OperatingSystem.IsWindows())
        {
            return new AppleDeviceSupportSnapshot(status.IsListening, false, AppleServiceState.NotInstalled);
        }

        return new AppleDeviceSupportSnapshot(
            status.IsListening,
            StoreAppInstalled(),
            await ClassicServiceAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>A Store app gets its own folder under the user's Packages folder once installed.</summary>
    private static bool StoreAppInstalled()
    {
        var packages = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        try
        {
            return Directory.Exists(packages)
                && Directory.EnumerateDirectories(packages, StorePackagePrefix + "*").Any();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static async Task<AppleServiceState> ClassicServiceAsync(CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add("query");
        start.ArgumentList.Add(ClassicServiceName);
        try
        {
            using var process = Process.Start(start);
            if (process is null)
                return AppleServiceState.Unknown;
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            if (process.ExitCode == ServiceDoesNotExist)
                return AppleServiceState.NotInstalled;
            if (output.Contains("RUNNING", StringComparison.Ordinal))
                return AppleServiceState.Running;
            return output.Contains("STOPPED", StringComparison.Ordinal) ? AppleServiceState.Stopped : AppleServiceState.Unknown;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return AppleServiceState.Unknown;
        }
    }
}
