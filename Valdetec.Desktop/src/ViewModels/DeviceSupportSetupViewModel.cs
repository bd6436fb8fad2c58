using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.DeviceSupport;
using FluentIcons.Common;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The panel that sets up iPhone access: it explains what Apple's driver is for, asks for
/// consent, runs the <see cref="IAppleDeviceSupportProvisioner"/> worker with live step
/// progress, and follows <see cref="DevicesViewModel"/> so a driver that arrives on its
/// own is noticed too.
/// </summary>
/// <remarks>
/// Nothing is installed unless the person presses Install (or first-run setup starts it
/// after discovery found no driver). Steps that need Windows' permission ask through a
/// confirmation card first. When the automatic route cannot finish, the panel offers the
/// Microsoft Store and Apple's own instructions instead.
/// </remarks>
public sealed partial class DeviceSupportSetupViewModel : ViewModelBase
{
    /// <summary>The consent text shown above the Install button.</summary>
    public const string ConsentText =
        "Valdetec installs Apple's free iPhone driver: the Apple Devices app from Microsoft Store, "
        + "or — if the Store can't — Apple Mobile Device Support from Apple, after asking you "
        + "(Windows also asks for permission). Apple's license terms apply. Valdetec itself never "
        + "includes Apple software.";

    /// <summary>
    /// The notice when discovery finds the driver running after setup had already reported
    /// an unfinished outcome.
    /// </summary>
    internal const string NoticedReadyDetail =
        "Apple's iPhone driver is running. Connect your iPhone with a cable and it appears here.";

    /// <summary>
    /// The outcome when the install itself died for a reason nobody anticipated
    /// (anticipated failures map to declines/repairs instead): Valdetec degrades to
    /// the manual route rather than surfacing the exception text — or leaving the UI
    /// silently idle mid-install.
    /// </summary>
    internal const string UnexpectedFailureDetail =
        "Valdetec couldn't finish the automatic install. Install the Apple Devices app from "
        + "Microsoft Store, or iTunes from apple.com, then come back — Valdetec notices on its own.";

    private readonly IAppleDeviceSupportProvisioner _provisioner;
    private readonly DevicesViewModel _devices;
    private readonly Func<Uri, Task> _openUri;
    private CancellationTokenSource? _run;
    private TaskCompletionSource<bool>? _permission;
    private bool _autoStartPending;

    /// <summary>The plain-English steps, in order, with their live state.</summary>
    public ObservableCollection<DeviceSupportStepViewModel> Steps { get; } = [];

    public DeviceSupportSetupViewModel(
        IAppleDeviceSupportProvisioner provisioner,
        DevicesViewModel devices,
        Func<Uri, Task>? openUri)
    {
        ArgumentNullException.ThrowIfNull(provisioner);
        ArgumentNullException.ThrowIfNull(devices);
        _provisioner = provisioner;
        _devices = devices;
        // Without an opener, the Store, instructions and license links do nothing instead of
        // throwing.
        _openUri = openUri ?? (_ => Task.CompletedTask);

        // The steps are in place before anything runs, so the panel can list the plan up front.
        ResetSteps();
        _devices.PropertyChanged += OnDevicesChanged;
    }

    /// <summary>
    /// Starts the first-run presentation: once discovery has checked for Apple's driver,
    /// setup either reports it as already present or installs it automatically.
    /// </summary>
    public void BeginFirstRun()
    {
        IsFirstRun = true;
        _autoStartPending = true;
        // If discovery has already checked for the driver, this acts now; otherwise
        // OnDevicesChanged retries once the check completes.
        TryAutoStart();
    }

    /// <summary>True on the first-run presentation: the task-worded title, the gentle dismissal.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible), nameof(Title), nameof(Summary), nameof(CanDismiss))]
    public partial bool IsFirstRun { get; set; }

    /// <summary>True while the worker is running.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(
        IsVisible), nameof(Title), nameof(Summary), nameof(CanStart), nameof(ShowStartButton), nameof(CanDismiss), nameof(ShowProgress), nameof(ShowReopen))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool IsWorking { get; set; }

    /// <summary>True while the worker waits for the person to answer the confirmation.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowProgress))]
    public partial bool IsAwaitingPermission { get; set; }

    /// <summary>The confirmation's title.</summary>
    [ObservableProperty]
    public partial string PermissionTitle { get; set; }

    /// <summary>The confirmation's plain-English ask.</summary>
    [ObservableProperty]
    public partial string PermissionText { get; set; }

    /// <summary>The latest progress line, worded for a person.</summary>
    [ObservableProperty]
    public partial string StatusText { get; set; } = string.Empty;

    /// <summary>True while an installer is downloading and byte counts are known.</summary>
    [ObservableProperty]
    public partial bool HasDownloadProgress { get; set; }

    /// <summary>The download progress bar's position, 0–1.</summary>
    [ObservableProperty]
    public partial double DownloadFraction { get; set; }

    /// <summary>The download progress' own words ("142 MB of 212 MB").</summary>
    [ObservableProperty]
    public partial string DownloadText { get; set; }

    /// <summary>True while Cancel may interrupt the worker right now.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    public partial bool CanCancelNow { get; set; }

    /// <summary>
    /// What Install did last. Success and the manual options are different presentations,
    /// and all three are different from the before-state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsVisible), nameof(Title), nameof(Summary), nameof(IsReady), nameof(ShowConsent),
        nameof(CanStart), nameof(ShowStartButton), nameof(StartButtonText), nameof(ShowManualOptions),
        nameof(CanDismiss), nameof(DismissText), nameof(HeaderSymbol))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial DeviceSupportOutcome? Outcome { get; set; }

    /// <summary>
    /// True only while a panel the member closed with "Hide for now" or "Done" stays closed.
    /// A member who hides setup must still be able to bring it back without restarting
    /// Valdetec.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible), nameof(ShowReopen))]
    public partial bool IsDismissed { get; set; }

    /// <summary>
    /// True only when a closed setup panel should offer a way back: the driver is still
    /// missing and nothing is happening, so "Set up iPhone connection" would be both
    /// present and honest.
    /// </summary>
    public bool ShowReopen => IsDismissed && _devices.NeedsAppleSoftware && !IsWorking;

    /// <summary>True unless dismissed, while first run, the worker, an outcome, or a missing driver calls for the panel.</summary>
    public bool IsVisible => !IsDismissed
        && (IsFirstRun || IsWorking || Outcome is not null || _devices.NeedsAppleSoftware);

    /// <summary>True once setup no longer recommends anything — driver present or the install finished.</summary>
    public bool IsReady => Outcome?.IsReady == true;

    /// <summary>True while the worker is running and no member answer is pending.</summary>
    public bool ShowProgress => IsWorking && !IsAwaitingPermission;

    /// <summary>True while there is still an offer to explain: hidden once setup is ready.</summary>
    public bool ShowConsent => !IsReady;

    /// <summary>True when Install may start an attempt: nothing running and not ready yet.</summary>
    public bool CanStart => !IsWorking && !IsReady;

    /// <summary>True when the Install button is shown.</summary>
    public bool ShowStartButton => CanStart;

    /// <summary>The Install button's words: first attempt or "Try again" after an outcome.</summary>
    public string StartButtonText => Outcome is null ? "Install automatically" : "Try again";

    /// <summary>
    /// True when the install was declined or needs manual steps: the Microsoft Store and
    /// Apple's instructions appear as the member's own way to get the driver.
    /// </summary>
    public bool ShowManualOptions => Outcome?.Kind is DeviceSupportOutcomeKind.Declined or DeviceSupportOutcomeKind.ManualStepsNeeded;

    /// <summary>True when nothing is running and there is an outcome or a first-run panel to close.</summary>
    public bool CanDismiss => !IsWorking && (Outcome is not null || IsFirstRun);

    /// <summary>The dismissal words: "Hide for now" until setup is ready, "Done" afterwards.</summary>
    public string DismissText => IsReady ? "Done" : "Hide for now";

    /// <summary>One symbol for the panel's state, so a glance reads success vs. wait.</summary>
    public Symbol HeaderSymbol => Outcome?.Kind switch
    {
        DeviceSupportOutcomeKind.AlreadyReady or DeviceSupportOutcomeKind.Ready => Symbol.Checkmark,
        DeviceSupportOutcomeKind.InstalledPendingService => Symbol.ArrowSync,
        DeviceSupportOutcomeKind.Declined or DeviceSupportOutcomeKind.ManualStepsNeeded => Symbol.ArrowExport,
        _ => Symbol.PhoneLaptop
    };

    /// <summary>The panel's title, matched to what just happened (or the before-state).</summary>
    public string Title => Outcome?.Kind switch
    {
        DeviceSupportOutcomeKind.AlreadyReady or DeviceSupportOutcomeKind.Ready => "iPhone connection is ready",
        DeviceSupportOutcomeKind.InstalledPendingService => "Almost ready",
        DeviceSupportOutcomeKind.ManualStepsNeeded => "One step left: install the Apple Devices app",
        DeviceSupportOutcomeKind.Declined => "iPhone connection is not set up",
        DeviceSupportOutcomeKind.Unsupported => "iPhone connection",
        _ => IsFirstRun ? "Finishing setup: iPhone connection"
            : IsWorking ? "Setting up iPhone connection"
            : "Set up iPhone connection"
    };

    /// <summary>The panel's lead sentence, matched to the state.</summary>
    public string Summary => Outcome?.Detail ?? (IsWorking
        ? "Valdetec is installing Apple's free iPhone driver. It usually takes about a minute, "
          + "and you can keep browsing backups meanwhile."
        : IsFirstRun && !_devices.IsDeviceSoftwareChecked
            ? "Checking whether Apple's iPhone driver is already on this PC…"
            : "To back up or browse a connected iPhone, Windows needs Apple's free iPhone driver. "
              + "Valdetec can install it for you — usually about a minute. Backups already on "
              + "this PC never need it.");

    /// <summary>
    /// Installs Apple's driver, or tries again after a failed, declined, or manual outcome,
    /// clearing the last outcome.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // Close a stale first-run assumption permanently: this deliberate attempt wins over it.
        _autoStartPending = false;
        // Reopening from any later state retries after a failure and restages the
        // consent/progress cards. A successful install has no Start affordance to click.
        IsDismissed = false;
        // Clearing the outcome first drops IsReady and the manual options before the busy state
        // begins.
        Outcome = null;
        IsWorking = true;
        CanCancelNow = true;
        HasDownloadProgress = false;
        StatusText = "Starting…";
        // The steps are rebuilt from the plan, so states and details from an earlier attempt never
        // carry over.
        ResetSteps();

        var run = new CancellationTokenSource();
        _run = run;
        try
        {
            var result = await _provisioner.RunAsync(
                    new DeviceSupportRunOptions
                    {
                        // The button is the consent; steps that need Windows' permission
                        // still ask through the confirmation card first.
                        UserConsented = true,
                        ConfirmPermissionAsync = AskPermissionAsync
                    },
                    new DirectProgress<DeviceSupportProgress>(p => OnUiThread(() => Apply(p))),
                    run.Token)
                .ConfigureAwait(true);
            // The status line takes the outcome's wording, so it matches the summary once Outcome
            // is set.
            StatusText = result.Detail;
            Outcome = result;

            // Notice the driver now, without waiting for the next rediscovery cycle.
            await RefreshDiscoveryAsync(result).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusText = "Stopped. Nothing more will be installed; anything that already finished stays installed.";
            // After a stop the outcome stays null, so the button reads "Install automatically"
            // again rather than "Try again".
            foreach (var step in Steps.Where(s => s.IsActive))
            {
                step.State = DeviceSupportStepState.Declined;
                step.Detail = "Stopped.";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The provisioner reports expected failures as normal outcomes; anything that
            // still escapes must not leave the panel stuck in a busy, unanswerable state.
            Log.Error(ex, "Setting up Apple's iPhone driver failed unexpectedly; the card offers the manual route.");
            foreach (var step in Steps.Where(s => s.IsActive))
            {
                step.State = DeviceSupportStepState.Failed;
                step.Detail = "Stopped by an unexpected problem.";
            }
            // ??= keeps an outcome this attempt already stored. Only an attempt with no outcome
            // falls back to the manual route.
            Outcome ??= new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.ManualStepsNeeded, UnexpectedFailureDetail);
            StatusText = Outcome.Detail;
        }
        finally
        {
            // The field is cleared only if it still holds this run's source, so a source stored by
            // a later start is not dropped.
            if (ReferenceEquals(_run, run))
            {
                _run = null;
            }
            // After this, Cancel finds no source and does nothing, so a disposed source is never
            // cancelled.
            run.Dispose();
            // Reset here too, so a permission card never stays on screen after the run has ended,
            // whatever path ended it.
            IsAwaitingPermission = false;
            HasDownloadProgress = false;
            // This is set last because it re-enables Install and Dismiss and recomputes the title,
            // after the other state has settled.
            IsWorking = false;
        }
    }

    /// <summary>
    /// After an install, reruns discovery so the device card appears now instead of on
    /// the next watch cycle: a restart when ready, otherwise a probe.
    /// </summary>
    private async Task RefreshDiscoveryAsync(DeviceSupportOutcome outcome)
    {
        try
        {
            if (outcome.IsReady)
            {
                // The refresh does not use the run's token, so Cancel pressed at this point does
                // not interrupt it.
                await _devices.StartAsync(CancellationToken.None).ConfigureAwait(true);
            }
            else
            {
                await _devices.ProbeAsync(CancellationToken.None).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best-effort nicety: a restart or probe failure must never take the panel's
            // outcome (already stated above it) down with it.
            Log.Warning(ex, "Restarting iPhone discovery after setup failed; discovery keeps watching on its own.");
        }
    }

    /// <summary>Stops the worker; repairs already applied stay applied, and the result says so.</summary>
    [RelayCommand(CanExecute = nameof(CanCancelNow))]
    private void Cancel()
    {
        // With no run in progress the field is null and Cancel does nothing.
        _run?.Cancel();
    }

    /// <summary>Brings setup back after a "Hide for now" — readiness stays untouched.</summary>
    [RelayCommand]
    private void Reopen()
    {
        IsDismissed = false;
    }

    /// <summary>The confirmation card's "Allow" button: lets the worker continue.</summary>
    [RelayCommand]
    private void AllowPermission()
    {
        // TrySetResult ignores a second click, or a click after the ask was cancelled; with no ask
        // pending, nothing happens.
        _permission?.TrySetResult(true);
    }

    /// <summary>The confirmation card's "Don’t allow" button: skips that one step honestly.</summary>
    [RelayCommand]
    private void DenyPermission()
    {
        _permission?.TrySetResult(false);
    }

    /// <summary>The manual step "Open the Microsoft Store" link.</summary>
    [RelayCommand]
    private Task OpenStoreAsync()
    {
        return _openUri(DeviceSupportLinks.StoreApp);
    }

    /// <summary>The manual step "Open Apple’s instructions" link.</summary>
    [RelayCommand]
    private Task OpenAppleSupportAsync()
    {
        return _openUri(DeviceSupportLinks.AppleSupport);
    }

    /// <summary>The manual step "Open Apple’s license" link.</summary>
    [RelayCommand]
    private Task OpenLicenseAsync()
    {
        return _openUri(DeviceSupportLinks.AppleLicense);
    }

    /// <summary>"Hide for now" / "Done": closes the panel. Never erases anything already installed.</summary>
    [RelayCommand]
    private void Dismiss()
    {
        IsDismissed = true;
        // Closing also ends the first-run presentation, so a later Reopen does not put
        // the first-run panel back on screen.
        IsFirstRun = false;
    }

    /// <summary>The worker reports through here (always marshalled onto the UI thread by the caller).</summary>
    private void Apply(DeviceSupportProgress progress)
    {
        StatusText = progress.Message;
        // A late report that arrives after the run ended cannot re-enable Cancel.
        CanCancelNow = progress.CanCancel && IsWorking;

        if (progress.BytesReceived is { } received)
        {
            HasDownloadProgress = true;
            // An indeterminate total (unknown length) still shows honest running bytes
            // beside a zero bar rather than pretending to a percentage.
            DownloadFraction = progress.BytesTotal is { } total && total > 0
                ? Math.Clamp((double)received / total, 0, 1)
                : 0;
            // For example, "150 MB of 200 MB" when the total is known, and just "150 MB" when it
            // is not.
            DownloadText = progress.BytesTotal is { } knownTotal && knownTotal > 0
                ? SizeFormat.Bytes(received) + " of " + SizeFormat.Bytes(knownTotal)
                : SizeFormat.Bytes(received);
        }
        else
        {
            // A report without byte counts hides the bar, so one download's bar does not linger
            // into the next step.
            HasDownloadProgress = false;
        }

        // A report for a step id not in the plan updates only the status line.
        var step = Steps.FirstOrDefault(s => s.Id == progress.StepId);
        if (step is not null)
        {
            step.State = progress.State;
            // Running and waiting use fixed wording; every other state shows the worker's own
            // message as the step's detail.
            step.Detail = progress.State is DeviceSupportStepState.Running
                ? "In progress."
                : progress.State is DeviceSupportStepState.WaitingForPermission
                    ? "Waiting for your answer below."
                    : progress.Message;
        }
    }

    /// <summary>
    /// Relays a permission ask from the worker's task onto the UI thread and parks until
    /// the member answers. Cancelling the run completes the wait too, so the worker never
    /// hangs on a card nobody can reach anymore.
    /// </summary>
    private Task<bool> AskPermissionAsync(DeviceSupportPermissionRequest request, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the worker's continuation off the thread that
        // answers. Without it, TrySetResult from the Allow or Deny button would run the rest of
        // the worker inline on the UI thread.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // If the token is already cancelled, the callback runs at once and the ask ends as
        // cancelled before any card is shown.
        var registration = cancellationToken.Register(() => answer.TrySetCanceled(cancellationToken));
        OnUiThread(() =>
        {
            // The card is tied to this answer, so Allow and Deny always complete the most recent
            // ask.
            _permission = answer;
            PermissionTitle = request.Title;
            PermissionText = request.Explanation;
            IsAwaitingPermission = true;
        });
        return AwaitAnswerAsync(answer, registration);
    }

    private async Task<bool> AwaitAnswerAsync(
        TaskCompletionSource<bool> answer,
        CancellationTokenRegistration registration)
    {
        try
        {
            // ConfigureAwait(false) means the finally below may run on any thread, which is why
            // the card is cleared through OnUiThread.
            return await answer.Task.ConfigureAwait(false);
        }
        finally
        {
            // Release the cancellation callback, then clear the card on the UI thread if
            // it still belongs to this ask.
            await registration.DisposeAsync().ConfigureAwait(false);
            OnUiThread(() =>
            {
                // A newer ask may already own the card. Only the ask that still holds it may clear
                // it, so a later card is not hidden early.
                if (ReferenceEquals(_permission, answer))
                {
                    _permission = null;
                    IsAwaitingPermission = false;
                }
            });
        }
    }

    private void ResetSteps()
    {
        Steps.Clear();
        // The plan's order is the order the steps are shown in, and Apply finds them by Id.
        foreach (var declaration in _provisioner.Plan())
        {
            Steps.Add(new DeviceSupportStepViewModel(declaration));
        }
    }

    private void OnDevicesChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Discovery can find Apple's driver without this panel's worker ever finishing;
        // left stale, the panel would keep offering a setup that is already done.
        if (e.PropertyName is nameof(DevicesViewModel.NeedsAppleSoftware)
            or nameof(DevicesViewModel.IsDeviceSoftwareChecked)
            or nameof(DevicesViewModel.DeviceSoftwareReady))
        {
            // The outcome is updated before the dependent notifications below, so they read the
            // new state.
            NoticeDriverArrived();
            // These read the device list, so their notifications follow its changes.
            OnPropertyChanged(nameof(IsVisible));
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(ShowReopen));
            // Discovery finishing its check is what lets a pending first-run start proceed.
            TryAutoStart();
        }
    }

    private void NoticeDriverArrived()
    {
        // Only unfinished outcomes are upgraded. A null outcome, AlreadyReady, Ready and
        // Unsupported are left as they are.
        if (_devices.DeviceSoftwareReady && !IsWorking
            && Outcome?.Kind is DeviceSupportOutcomeKind.InstalledPendingService or DeviceSupportOutcomeKind.ManualStepsNeeded or DeviceSupportOutcomeKind.Declined)
        {
            Outcome = new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.Ready,
                NoticedReadyDetail);
            StatusText = Outcome.Detail;
        }
    }

    private void TryAutoStart()
    {
        // Wait until discovery has checked for the driver before acting on first run.
        if (!_autoStartPending || !_devices.IsDeviceSoftwareChecked || IsWorking)
        {
            return;
        }
        // The flag is cleared before acting, so a change notification raised while acting cannot
        // start setup twice.
        _autoStartPending = false;
        if (_devices.DeviceSoftwareReady)
        {
            Outcome = new DeviceSupportOutcome(
                DeviceSupportOutcomeKind.AlreadyReady,
                "Apple's iPhone driver is already on this PC, so there was nothing to install. "
                + "Connect your iPhone with a cable and it appears here.");
            return;
        }
        // The driver is missing: first run installs it automatically.
        StartCommand.Execute(null);
    }

    // ---------------------------------------------------------------------
    //  Threading
    // ---------------------------------------------------------------------

    private static void OnUiThread(Action action)
    {
        // On the UI thread the action runs inline, so callers need not know which thread they are
        // on.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            // Invoke blocks the calling thread until the action has run. AskPermissionAsync relies
            // on this so that _permission and the card are set before the worker starts awaiting.
            Avalonia.Threading.Dispatcher.UIThread.Invoke(action);
        }
    }

    public override string ToString()
    {
        // The invariant culture keeps this text the same whatever culture the thread uses.
        return string.Create(CultureInfo.InvariantCulture, $"{Title}: {StatusText}");
    }
}
