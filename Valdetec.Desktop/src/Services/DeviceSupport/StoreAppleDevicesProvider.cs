using System.ComponentModel;
using System.Diagnostics;
using Valdetec.Desktop.Services.Updates.Native;

namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>
/// Installs Apple's own Apple Devices app from Microsoft Store through Windows Package Manager.
/// The app brings Apple's iPhone driver with it, on x64 and ARM PCs alike.
/// </summary>
public sealed class StoreAppleDevicesProvider : IDeviceSupportProvider
{
    /// <summary>The id <see cref="AppleDeviceSupportProvisioner"/> looks for when the app is already there.</summary>
    public const string StepId = "store";

    /// <summary>The Apple Devices app in Microsoft Store.</summary>
    public const string StoreProductId = "9NP83LWLPZ9K";

    private readonly IDeviceSupportProcessRunner _runner;

    public StoreAppleDevicesProvider(IDeviceSupportProcessRunner runner)
    {
        _runner = runner;
    }

    public string Id => StepId;
    public string Title => "The Apple Devices app from Microsoft Store";
    public string Source => "Microsoft Store";
    /// <summary>
    /// No Windows prompt: InstallAsync uses the runner's plain RunAsync, never RunElevatedAsync.
    /// </summary>
    public bool RequiresPermission => false;

    public string PermissionExplanation =>
        "Next, Valdetec installs Apple's free Apple Devices app from Microsoft Store. It brings " +
        "Apple's iPhone driver with it.";

    public string PendingServiceGuidance =>
        "The Apple Devices app is installed, but Apple's iPhone driver has not started yet. " +
        "Open the Apple Devices app once, then reconnect your iPhone.";

    public string? CheckApplicability(DeviceSupportEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Only the system matters; x64 and ARM PCs both apply.
        return environment.IsWindows ? null : "The Apple Devices app is a Windows app.";
    }

    public async Task<DeviceSupportProviderResult> InstallAsync(
        IProgress<DeviceSupportProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        progress.Report(new DeviceSupportProgress(
            Id, DeviceSupportStepState.Running,
            "Installing the Apple Devices app from Microsoft Store. This can take a few minutes."));

        // The per-user winget path is started directly rather than searched for on PATH.
        var start = new ProcessStartInfo(AppleDeviceSupportInstaller.WingetPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // Each flag is its own ArgumentList entry, so no quoting is needed. The accept and
        // no-interactivity flags keep winget from waiting on a prompt nobody can see in a hidden
        // window.
        foreach (var argument in new[]
                 {
                     "install", "--id", StoreProductId, "--source", "msstore", "--exact",
                     "--accept-source-agreements", "--accept-package-agreements", "--disable-interactivity",
                 })
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            // Cancellation is not caught here; it passes through to the caller.
            var exitCode = await _runner.RunAsync(start, cancellationToken).ConfigureAwait(false);
            return WingetResults.Interpret(
                exitCode,
                success: "The Apple Devices app was installed.",
                failure: "Microsoft Store could not install the Apple Devices app");
        }
        catch (Win32Exception)
        {
            // Reached when winget.exe itself could not be started; a nonzero exit code goes
            // through WingetResults instead.
            return DeviceSupportProviderResult.Failure(
                "Windows Package Manager (App Installer) is not available on this PC.");
        }
    }

    /// <summary>The app starts Apple's driver the first time it is opened, which only the user can do.</summary>
    public Task StartServiceAsync(IProgress<DeviceSupportProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        progress.Report(new DeviceSupportProgress(
            Id, DeviceSupportStepState.Running,
            "Waiting for Apple's iPhone driver. If it does not start, open the Apple Devices app once."));
        // Completes at once: nothing is started, only the progress message is reported.
        return Task.CompletedTask;
    }
}
