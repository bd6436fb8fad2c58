/*
 * Installs a device driver package by downloading an installer bundle from apple.com, checking its
 * signature, unpacking it and running the inner MSI through msiexec. InstallAsync creates a fresh
 * working folder, hands the sequence to DownloadVerifyAndInstallAsync, turns the expected
 * exceptions into failure results and deletes the folder in a finally block. The injected
 * downloader, Authenticode verifier and process runner do the network, signature and process work;
 * this class only orders the steps, reports progress, and returns at the first check that fails.
 * AppleInstallerDownloader calls IsAppleHost to check where its own redirects ended.
 */
using System.Diagnostics;
using Valdetec.Infrastructure.Security;
using Microsoft.Win32.SafeHandles;
using Serilog;

namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>
/// Installs Apple Mobile Device Support straight from apple.com.
///
/// Apple's iTunes installer (<c>iTunes64Setup.exe</c>) carries the driver package. Valdetec
/// does not install iTunes and deletes everything it downloaded once the work is done.
///
/// Trust rules, in the order the work happens: download from apple.com and refuse a download
/// that ended anywhere else; verify the Authenticode signature is Apple Inc.'s; then unpack the
/// bundle with <c>/extract</c> into the working folder; verify the extracted MSI's signature the
/// same way; only then install it silently through <c>msiexec</c>.
/// </summary>
public sealed class AppleDirectDownloadProvider : IDeviceSupportProvider
{
    /// <summary>Step name used on the inventory page.</summary>
    public const string StepId = "apple-download";

    /// <summary>The file Apple's iTunes page links to.</summary>
    public const string SetupFileName = "iTunes64Setup.exe";

    /// <summary>The driver package inside the bundle; the only member that gets installed.</summary>
    public const string DriverPackageName = "AppleMobileDeviceSupport64.msi";

    /// <summary>Approximate bundle size for the consent copy.</summary>
    public const string ApproximateSize = "about 200 MB";

    /// <summary>
    /// Windows error and msiexec exit codes: the first two are compared with
    /// Win32Exception.NativeErrorCode, the last two with the exit status msiexec returns.
    /// </summary>
    private const int ErrorCancelled = 1223;
    private const int ErrorElevationRequired = 740;
    private const int ErrorInstallUserExit = 1602;
    private const int ErrorSuccessRebootRequired = 3010;

    private readonly IAppleInstallerDownloader _downloader;
    private readonly IAuthenticodeVerifier _verifier;
    private readonly IDeviceSupportProcessRunner _runner;
    /// <summary>
    /// Parent folder only; each InstallAsync call works in its own subfolder beneath it.
    /// </summary>
    private readonly string _workRoot;

    /// <summary>Creates the provider. <paramref name="workRoot"/> is where the working folders for each install are created.</summary>
    public AppleDirectDownloadProvider(
        IAppleInstallerDownloader downloader,
        IAuthenticodeVerifier verifier,
        IDeviceSupportProcessRunner runner,
        string workRoot)
    {
        _downloader = downloader;
        _verifier = verifier;
        _runner = runner;
        _workRoot = workRoot;
    }

    /// <inheritdoc />
    public string Id => StepId;

    /// <inheritdoc />
    public string Title => "Apple Mobile Device Support from apple.com";

    /// <inheritdoc />
    public string Source => "apple.com (inside Apple's iTunes installer)";

    /// <inheritdoc />
    public bool RequiresPermission => true;

    /// <inheritdoc />
    public string PermissionExplanation =>
        "Next, Valdetec downloads Apple's iTunes installer from apple.com (about 200 MB), " +
        "checks that Apple signed it, and installs only the Apple Mobile Device Support driver " +
        "from inside it — not iTunes. Windows will ask for permission to install the driver: " +
        "choose Yes. The downloaded files are deleted afterwards.";

    /// <inheritdoc />
    public string PendingServiceGuidance =>
        "Apple Mobile Device Support is installed, but its service has not started yet. " +
        "Restart your PC, then reconnect your iPhone.";

    /// <inheritdoc />
    public string CheckApplicability(DeviceSupportEnvironment environment)
        => ClassicDriverApplicability.Check(environment);

    /// <inheritdoc />
    public Task StartServiceAsync(IProgress<DeviceSupportProgress> progress, CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <inheritdoc />
    public async Task<DeviceSupportProviderResult> InstallAsync(
        IProgress<DeviceSupportProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);

        // The "N" format gives 32 hex digits with no dashes, and [..12] keeps the first 12, so
        // each run gets a new subfolder. This matters because the downloader opens its target with
        // FileMode.CreateNew, which throws if a file is already there.
        string work = Path.Combine(_workRoot, Guid.NewGuid().ToString("N")[..12]);
        try
        {
            Directory.CreateDirectory(work);
            return await DownloadVerifyAndInstallAsync(work, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (AppleDownloadException exception)
        {
            // AppleDownloadException derives from HttpRequestException, so it must be caught
            // first. Otherwise its reason text would be lost to the generic network message below.
            return DeviceSupportProviderResult.Failure(
                "The download from apple.com did not finish (" + exception.Message + "). Check the internet connection and try again.");
        }
        catch (HttpRequestException exception)
        {
            Log.Warning(exception, "Downloading Apple's installer failed.");
            return DeviceSupportProviderResult.Failure(
                "The download from apple.com did not finish. Check the internet connection and try again.");
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            // Raised when the elevated /extract fallback is declined. Declining the msiexec prompt
            // is handled inside DownloadVerifyAndInstallAsync.
            return DeviceSupportProviderResult.Failure(
                "You chose No in the Windows permission prompt, so nothing was installed.");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            Log.Warning(exception, "Windows would not run Apple's installer.");
            return DeviceSupportProviderResult.Failure(
                "Windows would not run Apple's installer on this PC. Security software or your organization's settings may be blocking it.");
        }
        catch (UnauthorizedAccessException exception)
        {
            Log.Warning(exception, "Saving Apple's installer was refused.");
            return DeviceSupportProviderResult.Failure(
                "Windows did not let Valdetec save Apple's installer in its own folder.");
        }
        catch (InvalidOperationException exception)
        {
            Log.Warning(exception, "Starting Apple's installer failed.");
            return DeviceSupportProviderResult.Failure("Windows did not start Apple's installer.");
        }
        catch (IOException exception)
        {
            // Covers disk-full and file-in-use failures while writing or unpacking.
            // OperationCanceledException is not caught anywhere here, so a caller's cancellation
            // still propagates, after the finally block has cleaned up.
            Log.Warning(exception, "Saving Apple's installer failed.");
            return DeviceSupportProviderResult.Failure(
                "Valdetec could not save Apple's installer. Check that the drive Windows is on has about 400 MB free, then try again.");
        }
        finally
        {
            // Runs on success, on every failure result and on cancellation, so neither the bundle
            // nor its extracted files outlive the call.
            DeleteQuietly(work);
        }
    }

    private async Task<DeviceSupportProviderResult> DownloadVerifyAndInstallAsync(
        string work,
        IProgress<DeviceSupportProgress> progress,
        CancellationToken cancellationToken)
    {
        string setupPath = Path.Combine(work, SetupFileName);

        progress.Report(new DeviceSupportProgress(
            Id, DeviceSupportStepState.Running,
            "Downloading Apple's iTunes installer from apple.com (about 200 MB)…"));

        // Turns the downloader's (received, total) tuples into step progress that carries byte
        // counts. The downloader reports about once per MiB and once more at the end.
        var reporter = new DirectProgress<(long Received, long? Total)>(p =>
            progress.Report(new DeviceSupportProgress(
                Id, DeviceSupportStepState.Running,
                "Downloading Apple's iTunes installer from apple.com…",
                p.Received, p.Total)));

        DownloadedFile download = await _downloader.DownloadAsync(DeviceSupportLinks.AppleDirectDownload, setupPath, reporter, cancellationToken).ConfigureAwait(false);
        // Checks the returned FinalUri no matter which downloader was injected, and reports a
        // rejection as a result rather than an exception.
        if (!IsAppleHost(download.FinalUri))
        {
            // The downloader follows redirects; make sure the bytes we open are the bytes
            // Apple served, not whatever the link laundered them through.
            return DeviceSupportProviderResult.Failure(
                "The apple.com download link led to " + download.FinalUri.Host + ", not Apple, so Valdetec deleted it without running it.");
        }

        progress.Report(new DeviceSupportProgress(Id, DeviceSupportStepState.Running, "Checking that Apple signed the installer…"));
        // The handle is opened with FileShare.Read and held through ExtractAsync, so no process
        // can open the file for writing between the signature check and the unpack.
        using (SafeFileHandle setup = File.OpenHandle(
            download.Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None))
        {
            AuthenticodeVerdict setupVerdict = _verifier.Verify(setup, download.Path);
            if (!setupVerdict.IsSignedBy("Apple Inc."))
            {
                return Refused("The downloaded installer", setupVerdict);
            }

            progress.Report(new DeviceSupportProgress(
                Id, DeviceSupportStepState.Running, "Unpacking the driver package from Apple's installer. This takes about half a minute."));
            await ExtractAsync(download.Path, work, cancellationToken).ConfigureAwait(false);
        }

        // Searches the working folder and a limited depth of subfolders for the package name and
        // takes the first match. The setup file lives in the same folder but has a different name.
        string? driver = Directory
            .EnumerateFiles(work, DriverPackageName, new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2 })
            .FirstOrDefault();
        if (driver is null)
        {
            return DeviceSupportProviderResult.Failure("Apple's installer did not contain the Apple Mobile Device Support package Valdetec looks for.");
        }

        using SafeFileHandle handle = File.OpenHandle(driver, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None);
        // The using declaration keeps this read-shared handle open until the method returns, so
        // the MSI that passed verification stays locked against writers while msiexec runs.
        AuthenticodeVerdict verdict = _verifier.Verify(handle, driver);
        if (!verdict.IsSignedBy("Apple Inc.")) return Refused("The driver package inside Apple's installer", verdict);

        // CanCancel: false tells the UI not to offer cancellation once msiexec may be running.
        progress.Report(new DeviceSupportProgress(
            Id, DeviceSupportStepState.Running,
            "Installing Apple Mobile Device Support. Answer the Windows permission prompt; the install takes about a minute and cannot be interrupted.",
            CanCancel: false));
        int status;
        try
        {
            // msiexec is started by full path from the system directory instead of a PATH lookup.
            // /qn suppresses its UI, /norestart lets it return 3010 instead of rebooting, and the
            // driver path is quoted because it may contain spaces.
            status = await _runner.RunElevatedAsync(
                Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i \"" + driver + "\" /qn /norestart", work, cancellationToken).ConfigureAwait(false);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return DeviceSupportProviderResult.Failure("You chose No in the Windows permission prompt, so nothing was installed.");
        }

        // Maps msiexec's exit code to a result. For example, 0 and 3010 count as success (3010
        // adds the restart note), 1602 counts as a cancellation, and 1603 becomes "stopped with
        // code 1603". Invariant formatting keeps the digits culture-neutral.
        return status switch
        {
            0 => DeviceSupportProviderResult.Success("Apple Mobile Device Support was installed from apple.com."),
            ErrorSuccessRebootRequired => DeviceSupportProviderResult.Success(
                "Apple Mobile Device Support was installed from apple.com. Windows wants a restart to finish."),
            ErrorInstallUserExit => DeviceSupportProviderResult.Failure("The installation was cancelled, so nothing was installed."),
            _ => DeviceSupportProviderResult.Failure(FormattableString.Invariant($"Apple's driver installer stopped with code {status}.")),
        };
    }

    /// <summary>
    /// Runs the bundle once without elevation and with no window. Only a Win32Exception with code
    /// 740 triggers the elevated retry. The exit code is not examined;
    /// DownloadVerifyAndInstallAsync judges success by whether the package turns up afterwards.
    /// </summary>
    private async Task ExtractAsync(string setupPath, string work, CancellationToken cancellationToken)
    {
        // /extract normally needs no admin rights; the fallback is only for a PC where Windows
        // demands elevation even to unpack.
        var info = new ProcessStartInfo(setupPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = work,
        };
        // ArgumentList quotes each argument itself, so /extract is passed as a single token.
        info.ArgumentList.Add("/extract");

        try
        {
            await _runner.RunAsync(info, cancellationToken).ConfigureAwait(false);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == ErrorElevationRequired)
        {
            // The elevated runner takes a raw argument string. If this prompt is declined, the
            // resulting Win32Exception 1223 reaches InstallAsync's catch blocks.
            await _runner.RunElevatedAsync(setupPath, "/extract", work, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Whether <paramref name="uri"/> is on apple.com, not a prefix that merely ends in "apple.com".</summary>
    internal static bool IsAppleHost(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps
           && (string.Equals(uri.Host, "apple.com", StringComparison.OrdinalIgnoreCase)
               || uri.Host.EndsWith(".apple.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds the refusal text. A trusted verdict means the signature checked out but the signer
    /// differs, so that signer's name is shown, or "someone else" when it is null. An untrusted
    /// verdict shows the verifier's own Detail text instead.
    /// </summary>
    private static DeviceSupportProviderResult Refused(string what, AuthenticodeVerdict verdict)
    {
        string detail = verdict.IsTrusted ? "It is signed by " + (verdict.SignerCommonName ?? "someone else") + ", not Apple Inc." : verdict.Detail;
        return DeviceSupportProviderResult.Failure(what + " did not pass Windows' signature check (" + detail + "), so Valdetec deleted it without running it.");
    }

    /// <summary>
    /// Tries the recursive delete up to five times, sleeping 200 ms after each IOException or
    /// UnauthorizedAccessException, for about one second of waiting in total. After the fifth
    /// failure it returns silently, leaving the folder in place. A folder that is already gone
    /// counts as success.
    /// </summary>
    private static void DeleteQuietly(string folder)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
                return;
            }
            catch (IOException) { Thread.Sleep(200); }
            catch (UnauthorizedAccessException) { Thread.Sleep(200); }
        }
    }
}
