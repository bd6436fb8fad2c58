/*
 * Runs Apple device-support setup on Windows. It first checks whether Apple's driver already
 * answers, then whether Apple software is installed but idle, and otherwise tries each provider in
 * list order: it skips providers that don't apply, asks permission where a provider needs it,
 * installs, and then polls until the driver answers. Progress is reported per step id; "check" and
 * "manual" cover the opening check and the Microsoft Store fallback. Plan describes the same
 * providers without running anything. The explicit IAppleDeviceSupportInstaller implementation
 * sends the wizard's call into RunAsync with consent already given.
 */
using Valdetec.Core.Devices;
using Serilog;

namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>
/// Walks the ways Windows offers to bring Apple's device support onto the PC when Apple's
/// iPhone driver does not answer, and stops at the first one that installs. A way that is not
/// available on this PC is skipped on its own, and a way that needs permission asks for it
/// first; once the user declines, the remaining ways are not tried.
/// </summary>
public sealed class AppleDeviceSupportProvisioner : IAppleDeviceSupportProvisioner, IAppleDeviceSupportInstaller
{
    /// <summary>
    /// Step ids for the two steps that belong to no provider: the opening detection and the Store
    /// fallback at the end of RunAsync.
    /// </summary>
    public const string CheckStepId = "check";
    public const string ManualStepId = "manual";

    /// <summary>
    /// With the one-second PollInterval, FirstWait gives 8 probes and SecondWait gives 25. After an
    /// install, the driver is therefore waited for about 33 seconds at most, plus probe time and
    /// any time StartServiceAsync takes.
    /// </summary>
    private static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SecondWait = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly IAppleDeviceSupportDetector _detector;
    private readonly IUsbmuxdProbe _probe;
    private readonly IReadOnlyList<IDeviceSupportProvider> _providers;
    private readonly IDeviceSupportProcessRunner _runner;
    private readonly DeviceSupportEnvironment _environment;
    // WHY: the wait is a seam so the waiting path is testable without making tests sleep.
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public AppleDeviceSupportProvisioner(
        IAppleDeviceSupportDetector detector,
        IUsbmuxdProbe probe,
        IReadOnlyList<IDeviceSupportProvider> providers,
        IDeviceSupportProcessRunner runner,
        DeviceSupportEnvironment? environment = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _detector = detector;
        _probe = probe;
        _providers = providers;
        _runner = runner;
        // Plan, RunAsync and every provider's CheckApplicability all see this one environment
        // object.
        _environment = environment ?? DeviceSupportEnvironment.Current;
        // Task.Delay matches the delegate's signature. If cancellation happens during a wait, the
        // delay throws, and the exception leaves RunAsync.
        _delay = delay ?? Task.Delay;
    }

    /// <inheritdoc />
    public IReadOnlyList<DeviceSupportPlanStep> Plan()
    {
        var steps = new List<DeviceSupportPlanStep>();
        // Builds one step per provider, in the same order RunAsync tries them. The last value is
        // the provider's reason for not applying, or null when it applies. The plan has no check
        // or manual step and does not run the detector, so RunAsync may end early and never reach
        // steps listed here.
        steps.AddRange(_providers.Select(p => new DeviceSupportPlanStep(
            p.Id, p.Title, p.Source, p.RequiresPermission, p.CheckApplicability(_environment))));

        return steps.AsReadOnly();
    }

    /// <inheritdoc />
    public async Task<DeviceSupportOutcome> RunAsync(
        DeviceSupportRunOptions options,
        IProgress<DeviceSupportProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A null options object throws here, before the consent check.
        ArgumentNullException.ThrowIfNull(options);
        // WHY: this is the last line of defence behind the screen — a caller slipping past
        // the consent gate must still install nothing.
        if (!options.UserConsented)
        {
            throw new InvalidOperationException("Apple's device support is installed only after the user has agreed to it.");
        }

        // A do-nothing sink stands in for a missing progress object, so every Report call below
        // needs no null check.
        var report = progress ?? new DirectProgress<DeviceSupportProgress>(_ => { });

        // Returns before detection or any progress report, so a non-Windows caller sees no steps
        // at all.
        if (!_environment.IsWindows)
        {
            return new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.Unsupported,
                "Installing Apple's iPhone driver automatically is available on Windows only.",
                StepId: null);
        }

        report.Report(new DeviceSupportProgress(
            CheckStepId, DeviceSupportStepState.Running,
            "Checking what Apple software is already on this PC…"));

        // This one snapshot decides both early exits: a driver that already answers, and Apple
        // software that is installed but not running.
        var snapshot = await _detector.DetectAsync(cancellationToken).ConfigureAwait(false);
        if (snapshot.IsListening)
        {
            report.Report(new DeviceSupportProgress(
                CheckStepId, DeviceSupportStepState.Succeeded,
                "Apple's iPhone driver is already running."));
            return new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.AlreadyReady,
                "Apple's iPhone driver is already running. Connected iPhones appear on their own.");
        }

        // A non-null outcome means Apple software was already present. The run ends there and no
        // provider is tried. Null means nothing was found, and the providers are tried below.
        var installedEarly = await AlreadyInstalledAsync(snapshot, report, cancellationToken)
            .ConfigureAwait(false);
        if (installedEarly is not null)
        {
            return installedEarly;
        }

        report.Report(new DeviceSupportProgress(
            CheckStepId, DeviceSupportStepState.Succeeded,
            "Apple's iPhone driver is not installed yet."));

        // Once set, every later provider is reported Skipped without being checked or asked. The
        // loop still visits each one, so every step ends in a final state.
        var declined = false;
        foreach (var provider in _providers)
        {
            // Checked before each provider. The awaited calls below also receive the token, so
            // cancelling can end the run in the middle of a step.
            cancellationToken.ThrowIfCancellationRequested();

            if (declined)
            {
                report.Report(new DeviceSupportProgress(
                    provider.Id, DeviceSupportStepState.Skipped,
                    "Not tried, because you chose not to continue."));
                continue;
            }

            // A non-null string is the reason the provider doesn't apply here, and it is shown to
            // the user as the detail of the skipped step.
            var why = provider.CheckApplicability(_environment);
            if (why is not null)
            {
                report.Report(new DeviceSupportProgress(
                    provider.Id, DeviceSupportStepState.Skipped, why));
                continue;
            }

            if (provider.RequiresPermission)
            {
                report.Report(new DeviceSupportProgress(
                    provider.Id, DeviceSupportStepState.WaitingForPermission,
                    provider.PermissionExplanation ?? provider.Title));

                var request = new DeviceSupportPermissionRequest(
                    provider.Id,
                    provider.Title,
                    provider.PermissionExplanation ?? provider.Title);

                // The provider installs only when this returns true. A refusal marks the run as
                // declined, so no later provider is asked or installed.
                var agreed = await options.ConfirmPermissionAsync(request, cancellationToken)
                    .ConfigureAwait(false);
                if (!agreed)
                {
                    report.Report(new DeviceSupportProgress(
                        provider.Id, DeviceSupportStepState.Declined,
                        "You chose not to install this. Nothing was changed."));
                    declined = true;
                    continue;
                }
            }

            DeviceSupportProviderResult result;
            try
            {
                result = await provider.InstallAsync(report, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
            {
                Log.Warning(ex, "Device-support route {Route} failed unexpectedly.", provider.Id);
                result = DeviceSupportProviderResult.Failure(
                    "This didn't work because of a problem Windows reported. " +
                    "Valdetec moved on to the next way.");
            }

            // A failed install does not set declined. The loop simply moves on, and the Store
            // fallback runs only if every provider fails or is skipped.
            if (!result.Succeeded)
            {
                report.Report(new DeviceSupportProgress(
                    provider.Id, DeviceSupportStepState.Failed, result.Detail));
                continue;
            }

            // The provider's Detail is the prefix for both the waiting message and the final
            // message of this step.
            report.Report(new DeviceSupportProgress(
                provider.Id, DeviceSupportStepState.Running,
                result.Detail + " Waiting for Apple's iPhone driver to start — usually a few seconds."));

            var running = await WaitForServiceAsync(provider, report, cancellationToken)
                .ConfigureAwait(false);
            if (running)
            {
                report.Report(new DeviceSupportProgress(
                    provider.Id, DeviceSupportStepState.Succeeded,
                    result.Detail + " Apple's iPhone driver is running."));
                return new DeviceSupportOutcome(
                    DeviceSupportOutcomeKind.Ready,
                    "Apple's iPhone driver is running. Connect your iPhone with a cable and it appears here.",
                    provider.Id);
            }

            // The install worked, but the driver didn't answer within both waits. The step still
            // counts as Succeeded and the run stops here, so later providers are not tried on top
            // of a working install.
            report.Report(new DeviceSupportProgress(
                provider.Id, DeviceSupportStepState.Succeeded, provider.PendingServiceGuidance));
            return new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.InstalledPendingService,
                provider.PendingServiceGuidance,
                provider.Id);
        }

        // Reached only when no provider installed anything. A decline wins over earlier failures,
        // so the Store is not opened for a user who said no.
        if (declined)
        {
            return new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.Declined,
                "Nothing was installed. You can try again at any time, or install the Apple Devices app " +
                "from Microsoft Store yourself.");
        }

        report.Report(new DeviceSupportProgress(
            ManualStepId, DeviceSupportStepState.Running,
            "Opening the Apple Devices app in Microsoft Store…"));

        // The || stops at the first success: the web page is opened only if the Store app link
        // could not be opened. opened is false only when both fail.
        var opened = _runner.Open(DeviceSupportLinks.StoreApp.AbsoluteUri)
                     || _runner.Open(DeviceSupportLinks.StoreWeb.AbsoluteUri);

        var message = opened
            ? "Valdetec could not install Apple's driver automatically, so it opened the Apple Devices " +
              "app in Microsoft Store. Select Get or Install there, then come back — Valdetec notices on " +
              "its own."
            : "Valdetec could not install Apple's driver automatically or open Microsoft Store (your " +
              "organization may block both). Install the Apple Devices app from Microsoft Store, or iTunes " +
              "from apple.com, then come back — Valdetec notices on its own.";

        // The manual step is marked Succeeded even when nothing could be opened. The outcome kind
        // is ManualStepsNeeded either way; only the message differs.
        report.Report(new DeviceSupportProgress(ManualStepId, DeviceSupportStepState.Succeeded, message));
        return new DeviceSupportOutcome(DeviceSupportOutcomeKind.ManualStepsNeeded, message);
    }

    /// <summary>
    /// WHY: installing a second copy of something already on the PC does nothing useful, but
    /// saying "already installed" to a user who still sees a problem would be a lie, so the
    /// installed service is given its chance to start first.
    /// </summary>
    private async Task<DeviceSupportOutcome?> AlreadyInstalledAsync(
        AppleDeviceSupportSnapshot snapshot,
        IProgress<DeviceSupportProgress> report,
        CancellationToken cancellationToken)
    {
        // Only a provider with the Id "store" is used here. If the app is installed but no such
        // provider is registered, the check falls through to the classic service below.
        // WaitForServiceAsync may call this provider's StartServiceAsync.
        if (snapshot.StoreAppInstalled && _providers.FirstOrDefault(p => p.Id == "store") is { } store)
        {
            report.Report(new DeviceSupportProgress(
                store.Id, DeviceSupportStepState.Running,
                "The Apple Devices app is already installed. Starting Apple's iPhone driver…"));

            var running = await WaitForServiceAsync(store, report, cancellationToken).ConfigureAwait(false);
            if (running)
            {
                report.Report(new DeviceSupportProgress(
                    store.Id, DeviceSupportStepState.Succeeded,
                    "The Apple Devices app was already installed; Apple's iPhone driver is now running."));
                return new DeviceSupportOutcome(
                    DeviceSupportOutcomeKind.Ready,
                    "Apple's iPhone driver is running. Connect your iPhone with a cable and it appears here.",
                    store.Id);
            }

            report.Report(new DeviceSupportProgress(
                store.Id, DeviceSupportStepState.Succeeded, store.PendingServiceGuidance));
            return new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.InstalledPendingService,
                store.PendingServiceGuidance,
                store.Id);
        }

        // Stopped or Unknown counts as installed; any other ClassicService value falls through to
        // null. Only one wait runs and no StartServiceAsync is called, since no provider owns this
        // service, so the outcome carries no step id.
        if (snapshot.ClassicService is AppleServiceState.Stopped or AppleServiceState.Unknown)
        {
            report.Report(new DeviceSupportProgress(
                CheckStepId, DeviceSupportStepState.Running,
                "Apple Mobile Device Support is already installed. Waiting for its service…"));

            if (await PollAsync(FirstWait, cancellationToken).ConfigureAwait(false))
            {
                report.Report(new DeviceSupportProgress(
                    CheckStepId, DeviceSupportStepState.Succeeded,
                    "Apple's iPhone driver is running."));
                return new DeviceSupportOutcome(
                    DeviceSupportOutcomeKind.Ready,
                    "Apple's iPhone driver is running. Connect your iPhone with a cable and it appears here.");
            }

            // WHY: a service that is installed but not running is not answered with a reinstall
            // that would not be repairing anything.
            report.Report(new DeviceSupportProgress(
                CheckStepId, DeviceSupportStepState.Succeeded,
                "Apple Mobile Device Support is installed, but its service is not running. Restart your PC " +
                "to start it, then reconnect your iPhone."));
            return new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.InstalledPendingService,
                "Apple Mobile Device Support is installed, but its service is not running. Restart your PC " +
                "to start it, then reconnect your iPhone.");
        }

        // Null tells RunAsync that no existing Apple software applies, so the providers are tried.
        return null;
    }

    /// <summary>
    /// WHY: waits twice because most of the time the driver is simply a few seconds away.
    /// Only when the first wait runs out is the service started explicitly before waiting again.
    /// </summary>
    private async Task<bool> WaitForServiceAsync(
        IDeviceSupportProvider provider,
        IProgress<DeviceSupportProgress> report,
        CancellationToken cancellationToken)
    {
        // A successful first poll returns without calling StartServiceAsync, which stays reserved
        // for a driver that is still silent after FirstWait.
        if (await PollAsync(FirstWait, cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        // StartServiceAsync returns nothing that is checked. Whether the driver started is judged
        // only by the second poll.
        await provider.StartServiceAsync(report, cancellationToken).ConfigureAwait(false);
        return await PollAsync(SecondWait, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// WHY: a one-probe check would mistake a service that is still starting for one that failed,
    /// so this waits the whole window out, probing once a second. It returns as soon as the
    /// driver answers rather than sitting through the remainder.
    /// </summary>
    private async Task<bool> PollAsync(TimeSpan duration, CancellationToken cancellationToken)
    {
        // The number of whole poll intervals in the window: 8 s gives 8 probes and 25 s gives 25.
        // The cast truncates, so 2.5 s gives 2, and any window under a second still probes once.
        var attempts = Math.Max(1, (int)(duration / PollInterval));

        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var probe = await _probe.ProbeAsync(cancellationToken).ConfigureAwait(false);
            if (probe.IsListening)
            {
                return true;
            }

            // A delay follows every failed probe, including the last one. A fully failed 8-attempt
            // poll therefore takes 8 probes and 8 one-second waits, while a success returns
            // without waiting.
            await _delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Bridges to the small installer interface that the existing Apple-companion wizard step
    /// was built against, so that step is unchanged.
    /// </summary>
    async Task<AppleDeviceSupportInstallResult> IAppleDeviceSupportInstaller.InstallAsync(
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Passes on only each progress message's text; step id and state are dropped. When no
        // progress object is given, the messages go nowhere.
        var report = new DirectProgress<DeviceSupportProgress>(p => progress?.Report(p.Message));

        // WHY: the wizard step already carries its own consent screen before calling this, so
        // every way on this list counts as already consented to here.
        var outcome = await RunAsync(
            new DeviceSupportRunOptions
            {
                UserConsented = true,
                ConfirmPermissionAsync = static (_, _) => Task.FromResult(true),
            },
            report,
            cancellationToken).ConfigureAwait(false);

        // Permission is always granted here, so the Declined kind cannot occur and the discard arm
        // covers only other kinds, which map to Failed. A pending service still counts as
        // Installed, and ManualStepsNeeded maps to StoreOpened even when the Store could not be
        // opened.
        return outcome.Kind switch
        {
            DeviceSupportOutcomeKind.AlreadyReady or
            DeviceSupportOutcomeKind.Ready or
            DeviceSupportOutcomeKind.InstalledPendingService =>
                new AppleDeviceSupportInstallResult(
                    AppleDeviceSupportInstallOutcome.Installed,
                    outcome.Detail),
            DeviceSupportOutcomeKind.ManualStepsNeeded =>
                new AppleDeviceSupportInstallResult(
                    AppleDeviceSupportInstallOutcome.StoreOpened,
                    outcome.Detail),
            DeviceSupportOutcomeKind.Unsupported =>
                new AppleDeviceSupportInstallResult(
                    AppleDeviceSupportInstallOutcome.Unsupported,
                    outcome.Detail),
            _ => new AppleDeviceSupportInstallResult(
                AppleDeviceSupportInstallOutcome.Failed,
                outcome.Detail),
        };
    }
}
