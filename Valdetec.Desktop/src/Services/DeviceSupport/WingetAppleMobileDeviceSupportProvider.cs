using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Valdetec.Desktop.Services.Updates.Native;

namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>
/// Installs Apple's classic driver package through Windows Package Manager,
/// downloaded from Apple. The package installs for every Windows user, so
/// Windows shows its normal permission prompt for that step.
/// </summary>
public sealed class WingetAppleMobileDeviceSupportProvider : IDeviceSupportProvider
{
    private readonly IDeviceSupportProcessRunner _runner;

    public const string StepId = "winget";
    public const string PackageId = "Apple.AppleMobileDeviceSupport";

    public WingetAppleMobileDeviceSupportProvider(IDeviceSupportProcessRunner runner)
    {
        _runner = runner;
    }

    public string Id => StepId;
    public string Title => "Apple Mobile Device Support through Windows Package Manager";
    public string Source => "Apple's servers, via Windows Package Manager";
    public bool RequiresPermission => true;

    public string PermissionExplanation =>
        "Next, Valdetec asks Windows Package Manager to install Apple Mobile " +
        "Device Support — Apple's own driver package, downloaded from Apple. It " +
        "installs for everyone on this PC, so Windows will ask for permission: " +
        "choose Yes in that prompt. It takes about a minute.";

    public string PendingServiceGuidance =>
        "Apple Mobile Device Support is installed, but its service has not " +
        "started yet. Restart your PC, then reconnect your iPhone.";

    public string? CheckApplicability(DeviceSupportEnvironment environment)
        => ClassicDriverApplicability.Check(environment);

    public async Task<DeviceSupportProviderResult> InstallAsync(
        IProgress<DeviceSupportProgress> progress, CancellationToken cancellationToken)
    {
        // This is checked first because progress is reported before anything else runs.
        ArgumentNullException.ThrowIfNull(progress);
        progress.Report(new DeviceSupportProgress(
            Id, DeviceSupportStepState.Running,
            "Installing Apple Mobile Device Support with Windows Package Manager. Answer the Windows " +
            "permission prompt; the install itself takes about a minute."));

        try
        {
            var exitCode = await _runner.RunAsync(CreateStartInfo(), cancellationToken)
                .ConfigureAwait(false);
            return WingetResults.Interpret(
                exitCode,
                success: "Apple Mobile Device Support was installed.",
                failure: "Windows Package Manager could not install Apple Mobile Device Support",
                hint: "If you chose No in the Windows prompt, nothing was installed.");
        }
        catch (Win32Exception)
        {
            return DeviceSupportProviderResult.Failure(
                "Windows Package Manager (App Installer) is not available on this PC.");
        }
    }

    public Task StartServiceAsync(IProgress<DeviceSupportProgress> progress, CancellationToken cancellationToken)
    {
        // There is no separate start-service step to take.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every argument is a fixed constant: silent and unattended so the only UI
    /// is Windows' own consent prompt, source agreements accepted so the
    /// non-interactive run cannot stall on a console prompt, and the source
    /// pinned to winget's catalog.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo()
    {
        var start = new ProcessStartInfo(AppleDeviceSupportInstaller.WingetPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        // The "--source" value is StepId, so renaming the step id also changes which winget source
        // is asked; it has to stay "winget".
        string[] arguments =
        {
            "install",
            "--id", PackageId,
            "--source", StepId,
            "--exact",
            "--silent",
            "--accept-source-agreements",
            "--accept-package-agreements",
            "--disable-interactivity",
        };
        // With UseShellExecute off, ArgumentList passes each entry as a separate argument and the
        // runtime does the quoting, so no command line is built by hand.
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }
}

/// <summary>
/// Which Windows this step can serve. Apple's classic driver package is built
/// for x64 PCs and its drivers cannot run on ARM, so the step is skipped
/// everywhere else.
/// </summary>
internal static class ClassicDriverApplicability
{
    public static string? Check(DeviceSupportEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // This runs before the architecture check, so non-Windows gets this message whatever
        // architecture is reported.
        if (!environment.IsWindows)
        {
            return "Apple Mobile Device Support is a Windows package.";
        }

        // Only x64 returns null, meaning the step applies; x86, Arm and any other value fall to
        // the last arm.
        return environment.OsArchitecture switch
        {
            Architecture.X64 => null,
            Architecture.Arm64 =>
                "Skipped on this ARM PC: Apple's classic driver package is built for x64 PCs " +
                "and its drivers cannot run on ARM. On ARM, the Apple Devices app from Microsoft " +
                "Store is the supported route.",
            _ => "Skipped: Valdetec installs Apple's classic driver package only on 64-bit (x64) Windows.",
        };
    }
}

/// <summary>
/// Turns a Windows Package Manager exit status into a step result, with the
/// HRESULT decoded for the person instead of left as a raw hex number.
/// </summary>
internal static class WingetResults
{
    // winget reports these as successes: the installer's own "there is nothing
    // to do" answers.
    private const uint UpdateNotApplicable = 0x8A15002B;
    private const uint PackageAlreadyInstalled = 0x8A150061;

    public static DeviceSupportProviderResult Interpret(
        int exitCode, string success, string failure, string? hint = null)
    {
        // winget's HRESULTs arrive as negative ints. The unchecked cast reads the same bits as
        // unsigned, so -1978335135 becomes 0x8A150061 and matches the constant.
        var code = unchecked((uint)exitCode);
        // Zero and the two "nothing to do" codes all count as success, so running again on a PC
        // that already has the package does not fail the step.
        if (exitCode == 0 || code is UpdateNotApplicable or PackageAlreadyInstalled)
        {
            return DeviceSupportProviderResult.Success(success);
        }

        // X8 pads to eight hex digits and the invariant culture keeps the text the same under
        // every locale, so exit code -1 reads "(Windows Package Manager code 0xFFFFFFFF)".
        var text = string.Create(CultureInfo.InvariantCulture, $"{failure} (Windows Package Manager code 0x{code:X8}).");
        return DeviceSupportProviderResult.Failure(hint is null ? text : text + " " + hint);
    }
}
