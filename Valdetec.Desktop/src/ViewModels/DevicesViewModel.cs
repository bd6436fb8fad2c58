/*
 * Tracks attached iPhones for the desktop UI by pairing a service probe with a device monitor.
 * StartAsync cancels any earlier run, probes the usbmuxd service, seeds Devices from a monitor
 * snapshot, and then leaves DiscoverAsync running unawaited on a token linked to the caller's.
 * DiscoverAsync alternates between watching attach and detach events and, once that watch ends or
 * fails, polling the service until it listens again and reseeding. Devices with an operation in
 * progress stay listed through detaches and service loss, while the rest are removed. The optional
 * install command installs Apple's support, polls until the driver listens and then calls
 * StartAsync, and Stop cancels both the discovery run and any running install.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Devices;
using Valdetec.Devices;
using Valdetec.Desktop.Services;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class DevicesViewModel : ViewModelBase
{
    /// <summary>
    /// ProbeAsync compares DeviceSoftwareDetail against this exact text, so the restart message
    /// keeps showing across repeated failed probes.
    /// </summary>
    private const string DeviceSoftwareNeedsRestart = "Apple's iPhone driver stopped responding. If the Apple Devices app was just updated or removed, open it once or reinstall it from Microsoft Store — Valdetec reconnects on its own.";
    private const string DeviceSoftwareRunning = "Apple's iPhone driver is running. Connected iPhones appear here.";

    private readonly IDeviceMonitor _monitor;
    private readonly IDeviceConnector _connector;
    private readonly IUsbmuxdProbe _usbmuxd;
    private readonly IAppleDeviceSupportInstaller? _appleDeviceSupport;
    private readonly Func<DeviceViewModel, Task> _backup;
    private readonly SettingsStore? _settings;
    private readonly Action<DeviceViewModel>? _deviceReady;
    /// <summary>
    /// Token source for the current discovery run. StartAsync cancels and replaces it, and Stop
    /// cancels it and clears it.
    /// </summary>
    private CancellationTokenSource? _watch;
    /// <summary>
    /// Kept in a field only so Stop can cancel an install that is still running.
    /// </summary>
    private CancellationTokenSource? _installation;

    public DevicesViewModel(
        IDeviceMonitor monitor, IDeviceConnector connector, IUsbmuxdProbe usbmuxd,
        Func<DeviceViewModel, Task> backup,
        IAppleDeviceSupportInstaller? appleDeviceSupport = null,
        SettingsStore? settings = null,
        Action<DeviceViewModel>? deviceReady = null)
    {
        _monitor = monitor;
        _connector = connector;
        _usbmuxd = usbmuxd;
        _backup = backup;
        _appleDeviceSupport = appleDeviceSupport;
        _settings = settings;
        _deviceReady = deviceReady;
    }

    public ObservableCollection<DeviceViewModel> Devices { get; } = [];
    public bool HasDevices => Devices.Count > 0;

    /// <summary>
    /// The delay WaitForServiceAsync waits before each probe while the service is down.
    /// </summary>
    internal TimeSpan ServicePollInterval { get; set; } = TimeSpan.FromSeconds(3);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial DeviceViewModel? Selected { get; set; }

    public bool HasSelection => Selected is not null;

    [RelayCommand]
    private void Select(DeviceViewModel device) => Selected = device;

    [RelayCommand]
    private void Deselect() => Selected = null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsAppleSoftware))]
    [NotifyPropertyChangedFor(nameof(CanInstallAppleDeviceSupport))]
    [NotifyCanExecuteChangedFor(nameof(InstallAppleDeviceSupportCommand))]
    public partial bool DeviceSoftwareReady { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsAppleSoftware))]
    [NotifyPropertyChangedFor(nameof(CanInstallAppleDeviceSupport))]
    [NotifyCanExecuteChangedFor(nameof(InstallAppleDeviceSupportCommand))]
    public partial bool IsDeviceSoftwareChecked { get; set; }

    [ObservableProperty]
    public partial string DeviceSoftwareDetail { get; set; } = "Checking for Apple's iPhone driver…";

    /// <summary>
    /// Stays false until a probe, a watch event or a service loss has set IsDeviceSoftwareChecked.
    /// </summary>
    public bool NeedsAppleSoftware => IsDeviceSoftwareChecked && !DeviceSoftwareReady;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstallAppleDeviceSupport))]
    [NotifyPropertyChangedFor(nameof(InstallButtonText))]
    [NotifyCanExecuteChangedFor(nameof(InstallAppleDeviceSupportCommand))]
    public partial bool IsInstallingAppleDeviceSupport { get; set; }

    /// <summary>
    /// Also acts as the install command's CanExecute, and the notify attributes on the three
    /// properties it reads re-evaluate it.
    /// </summary>
    public bool CanInstallAppleDeviceSupport =>
        NeedsAppleSoftware && !IsInstallingAppleDeviceSupport && _appleDeviceSupport is not null;

    public string InstallButtonText => IsInstallingAppleDeviceSupport
        ? "Installing Apple's iPhone driver…"
        : "Install automatically";

    public static string InstallGuidance => "Apple's iPhone driver isn't installed or isn't running yet. Browsing backups already on this PC doesn't need it.";

    [RelayCommand(CanExecute = nameof(CanInstallAppleDeviceSupport))]
    private async Task InstallAppleDeviceSupportAsync()
    {
        // CanExecute already excludes a null installer, but a direct call to the method does not
        // go through that check.
        if (_appleDeviceSupport is null)
        {
            return;
        }

        IsInstallingAppleDeviceSupport = true;
        // Each install run gets its own source, stored in the field so Stop can reach it.
        var installation = new CancellationTokenSource();
        _installation = installation;
        var cancellationToken = installation.Token;
        try
        {
            // Each progress report from the installer is written straight into
            // DeviceSoftwareDetail.
            var result = await _appleDeviceSupport
                .InstallAsync(new DirectProgress<string>(detail => DeviceSoftwareDetail = detail), cancellationToken)
                .ConfigureAwait(true);
            DeviceSoftwareDetail = result.Detail;
            // For any outcome other than Installed, the installer's own detail text stays on
            // screen and nothing more happens.
            if (result.Outcome != AppleDeviceSupportInstallOutcome.Installed)
            {
                return;
            }

            DeviceSoftwareDetail = "The Apple Devices app is installed. Starting Apple's iPhone driver…";
            // Returns false after 20 one-second attempts in which the driver never started
            // listening.
            if (!await WaitForDeviceSoftwareAsync(cancellationToken).ConfigureAwait(true))
            {
                DeviceSoftwareDetail = "The Apple Devices app is installed, but Apple's iPhone driver has not started yet. Open the Apple Devices app once — Valdetec notices on its own.";
                return;
            }

            DeviceSoftwareDetail = "Apple's iPhone driver is running. Looking for connected iPhones…";
            // The discovery run's token is linked to this install token, so cancelling the install
            // also cancels the run it started.
            await StartAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            DeviceSoftwareDetail = "Installing Apple's iPhone driver was cancelled. Nothing more will be installed.";
        }
        finally
        {
            // Clears the field only if it still holds this run's source; Stop may already have
            // nulled it.
            if (ReferenceEquals(_installation, installation))
            {
                _installation = null;
            }
            installation.Dispose();
            IsInstallingAppleDeviceSupport = false;
        }
    }

    private async Task<bool> WaitForDeviceSoftwareAsync(CancellationToken cancellationToken)
    {
        // Gives the driver about 20 seconds plus probe time. Each probe error other than
        // cancellation is logged and counted as not ready, while cancellation propagates to the
        // installer's catch.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                await ProbeAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Warning(exception, "Checking for Apple's iPhone driver failed; trying again.");
                DeviceSoftwareReady = false;
            }

            if (DeviceSoftwareReady)
            {
                return true;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(true);
        }

        return false;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Cancelling the earlier run first keeps only one discovery loop alive at a time.
        var previous = _watch;
        if (previous is not null)
        {
            await previous.CancelAsync().ConfigureAwait(true);
        }

        // Linked so that either the caller's token or Stop ends this run.
        var watch = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _watch = watch;
        try
        {
            // Only cancellation is swallowed here; any other probe failure propagates to the
            // caller, and discovery does not start.
            await ProbeAsync(watch.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // SeedAsync returns false when the snapshot failed or was cancelled. DiscoverAsync then
        // waits for the service before it watches.
        var seeded = await SeedAsync(watch.Token).ConfigureAwait(true);
        if (!watch.IsCancellationRequested)
        {
            // Not awaited. DiscoverAsync catches its own failures, except OutOfMemoryException.
            _ = DiscoverAsync(seeded, watch.Token);
        }
    }

    public void Stop()
    {
        // Devices already in the list are left as they are.
        _watch?.Cancel();
        _watch = null;
        _installation?.Cancel();
        _installation = null;
    }

    public async Task ProbeAsync(CancellationToken cancellationToken)
    {
        var status = await _usbmuxd.ProbeAsync(cancellationToken).ConfigureAwait(true);
        // Example: with Ready true, a probe that is not listening shows the restart text. On the
        // next failed probe Ready is false, but the detail still equals that text, so it stays.
        // Once the service listens, status.Detail replaces it.
        var restartNeeded = !status.IsListening &&
                            (DeviceSoftwareReady || DeviceSoftwareDetail == DeviceSoftwareNeedsRestart);
        DeviceSoftwareReady = status.IsListening;
        DeviceSoftwareDetail = restartNeeded
            ? DeviceSoftwareNeedsRestart
            : status.Detail;
        // Reached only when the probe returns, so a probe that throws leaves all three properties
        // unchanged.
        IsDeviceSoftwareChecked = true;
    }

    private async Task<bool> SeedAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<DeviceConnectionEvent> attached;
        try
        {
            attached = await _monitor.SnapshotAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            ServiceLost(exception, "listing connected iPhones");
            return false;
        }

        foreach (var change in attached)
        {
            // TryHandleAsync returns false only on cancellation, and seeding then stops partway
            // through the snapshot.
            if (!await TryHandleAsync(change, cancellationToken).ConfigureAwait(true))
            {
                return false;
            }
        }

        return true;
    }

    private async Task DiscoverAsync(bool seeded, CancellationToken cancellationToken)
    {
        try
        {
            // Cycle: once seeded, watch until the stream ends or fails. Then mark it unseeded,
            // poll until the service listens, reseed, and repeat.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (!seeded)
                {
                    await WaitForServiceAsync(cancellationToken).ConfigureAwait(true);
                    seeded = await SeedAsync(cancellationToken).ConfigureAwait(true);
                    if (!seeded)
                    {
                        // A failed reseed goes back to polling, but the loop condition checks
                        // cancellation first.
                        continue;
                    }
                }

                await WatchAsync(cancellationToken).ConfigureAwait(true);
                seeded = false;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException || cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log.Error(exception, "iPhone discovery stopped unexpectedly.");
        }
    }

    private async Task WaitForServiceAsync(CancellationToken cancellationToken)
    {
        // The do-while always delays before its first probe, so after a service loss the probe
        // waits at least one ServicePollInterval.
        do
        {
            await Task.Delay(ServicePollInterval, cancellationToken).ConfigureAwait(true);
            try
            {
                await ProbeAsync(cancellationToken).ConfigureAwait(true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log.Warning(exception, "Checking for Apple's iPhone driver failed; trying again.");
                DeviceSoftwareReady = false;
            }
        } while (!DeviceSoftwareReady);
    }

    private async Task WatchAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var change in _monitor.WatchAsync(cancellationToken).ConfigureAwait(true))
            {
                // An Added event shows the driver is running, so the status is set to ready
                // without a probe.
                if (change.Change == DeviceChange.Added && !DeviceSoftwareReady)
                {
                    DeviceSoftwareReady = true;
                    DeviceSoftwareDetail = DeviceSoftwareRunning;
                    IsDeviceSoftwareChecked = true;
                }

                // The result is ignored here; cancellation ends the loop through the enumerator's
                // own token.
                await TryHandleAsync(change, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            ServiceLost(exception, "watching for iPhones");
            return;
        }

        // A stream that ends normally after cancellation throws so that DiscoverAsync exits.
        // Otherwise the end of the stream is treated as service loss.
        cancellationToken.ThrowIfCancellationRequested();
        ServiceLost(null, "watching for iPhones");
    }

    private async Task<bool> TryHandleAsync(DeviceConnectionEvent change, CancellationToken cancellationToken)
    {
        try
        {
            // Every change other than Added is handled as a removal.
            if (change.Change == DeviceChange.Added)
            {
                await AddAsync(change, cancellationToken).ConfigureAwait(true);
            }
            else
            {
                Remove(change.Udid, change.Route);
            }

            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            Log.Warning(exception, "Reading an attached iPhone failed; discovery carries on.");
            var failed = Devices.FirstOrDefault(d => d.Udid == change.Udid);
            if (failed is not null)
            {
                if (!failed.HasOperation)
                {
                    failed.State = DeviceUiState.Unavailable;
                }
                failed.Problem = "This iPhone did not answer. Unplug it, plug it back in, and unlock it.";
            }

            return true;
        }
    }

    private void ServiceLost(Exception? exception, string during)
    {
        // IOExceptions and a null exception are not logged.
        if (exception is not null and not IOException)
        {
            Log.Warning(exception, "Device discovery failed while {During}; it waits for Apple's driver and tries again.", during);
        }

        // The restart text only replaces the detail when the service had been ready; otherwise the
        // last probe's detail stays.
        if (DeviceSoftwareReady)
        {
            DeviceSoftwareReady = false;
            DeviceSoftwareDetail = DeviceSoftwareNeedsRestart;
        }

        IsDeviceSoftwareChecked = true;
        // Enumerating a copy allows removing from the ObservableCollection inside the loop.
        foreach (var lost in Devices.ToList())
        {
            // Busy devices stay listed and are marked detached, and a device mid-backup shows as
            // unavailable with a disconnect problem.
            if (lost.HasOperation)
            {
                lost.MarkDetached();
                if (lost.IsBackingUp)
                {
                    lost.State = DeviceUiState.Unavailable;
                    lost.Problem = "This iPhone was disconnected.";
                }

                continue;
            }

            // Clearing Selected before removal keeps it from pointing at a device that has left
            // the list.
            if (ReferenceEquals(Selected, lost))
            {
                Selected = null;
            }

            Devices.Remove(lost);
        }

        // HasDevices is computed from Count, so it needs a manual notification.
        OnPropertyChanged(nameof(HasDevices));
    }

    private async Task AddAsync(DeviceConnectionEvent change, CancellationToken cancellationToken)
    {
        var existing = Devices.FirstOrDefault(d => d.Udid == change.Udid);
        if (existing is not null)
        {
            // Its return value decides below whether the device is announced after the refresh.
            var connected = existing.MarkAttached(change.Route);
            // On reattach during an operation, the device is not refreshed. It only drops its
            // problem text and moves from Unavailable back to BackingUp.
            if (existing.HasOperation)
            {
                existing.Problem = null;
                if (existing.State == DeviceUiState.Unavailable)
                {
                    existing.State = DeviceUiState.BackingUp;
                }

                return;
            }

            await existing.RefreshAsync(cancellationToken).ConfigureAwait(true);
            if (connected)
            {
                AnnounceIfReady(existing);
            }

            return;
        }

        // The device is added before its refresh, so it appears in the list while its details
        // load.
        var device = new DeviceViewModel(change.Udid, change.Serial, _connector, _backup, _settings, change.Route);
        Devices.Add(device);
        OnPropertyChanged(nameof(HasDevices));
        await device.RefreshAsync(cancellationToken).ConfigureAwait(true);
        AnnounceIfReady(device);
    }

    /// <summary>
    /// Announces only devices that are ready and have no operation running.
    /// </summary>
    private void AnnounceIfReady(DeviceViewModel device)
    {
        if (device.IsReady && !device.HasOperation)
        {
            _deviceReady?.Invoke(device);
        }
    }

    private void Remove(string udid, DeviceConnectionRoute route)
    {
        // Removals for a UDID that is not in the list are ignored.
        var device = Devices.FirstOrDefault(d => d.Udid == udid);
        if (device is null)
        {
            return;
        }

        // When MarkDetached returns false, the device stays as it is.
        if (!device.MarkDetached(route))
        {
            return;
        }

        // Busy devices stay listed. Only one that is backing up is marked unavailable with a
        // disconnect problem.
        if (device.HasOperation)
        {
            if (device.IsBackingUp)
            {
                device.State = DeviceUiState.Unavailable;
                device.Problem = "This iPhone was disconnected.";
            }

            return;
        }

        if (ReferenceEquals(Selected, device))
        {
            Selected = null;
        }

        Devices.Remove(device);
        OnPropertyChanged(nameof(HasDevices));
    }
}

/// <summary>
/// A label and value pair, with no behaviour of its own.
/// </summary>
public sealed record DeviceFact(string Label, string Value);
