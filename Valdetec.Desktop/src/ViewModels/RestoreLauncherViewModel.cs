using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Library;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Library;
using Valdetec.Infrastructure.Secrets;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Starts restores of backups onto an iPhone.</summary>
public sealed partial class RestoreLauncherViewModel : ViewModelBase
{
    /// <summary>Why the restore window asks the computer to stay awake.</summary>
    public const string KeepAwakeReason = "Valdetec is restoring a backup to your iPhone";

    /// <summary>The title a restore operation gives itself; the icon fallback keys on it.</summary>
    public const string OperationTitle = "Restoring";

    private readonly IRestoreWorkflow _workflow;
    private readonly RestoreShellServices _shell;

    /// <summary>Builds the launcher. Nothing asks the device until a restore starts.</summary>
    public RestoreLauncherViewModel(IRestoreWorkflow workflow, RestoreShellServices shell)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(shell);
        _workflow = workflow;
        _shell = shell;
        // The commands cache their CanExecute answer, so every flip of the gate has to reach
        // RefreshAvailability or the buttons and the off banner go stale.
        shell.Gate.EnabledChanged += (_, _) => RefreshAvailability();
    }

    /// <summary>The restore pipeline this window drives.</summary>
    public IRestoreWorkflow Workflow => _workflow;

    /// <summary>Whether restoring is possible right now.</summary>
    public bool IsAvailable => _shell.Gate.IsEnabled;

    /// <summary>For the banner that explains why restoring is turned off.</summary>
    public bool IsOff => !IsAvailable;

    /// <summary>The restore that is running or last ran, or <see langword="null"/>.</summary>
    public Task? Current { get; private set; }

    /// <summary>
    /// IsOff is derived from IsAvailable and raises no change of its own, so both names are
    /// announced here, along with all three commands.
    /// </summary>
    private void RefreshAvailability()
    {
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(IsOff));
        RestoreOpenBackupCommand.NotifyCanExecuteChanged();
        RestoreToDeviceCommand.NotifyCanExecuteChanged();
        RestoreSnapshotCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Restores the backup that is currently open.</summary>
    [RelayCommand(CanExecute = nameof(IsAvailable))]
    private async Task RestoreOpenBackupAsync()
    {
        // A command can still be executed after the gate turns off, so availability is checked
        // again here. With nothing open, OpenBackup yields null and nothing starts.
        var backup = IsAvailable ? _shell.OpenBackup() : null;
        if (backup is null)
        {
            return;
        }

        await StartAsync([FromFolder(backup)], sourceIsFixed: true, fixedTarget: null).ConfigureAwait(true);
    }

    /// <summary>Whether a restore can start onto this device.</summary>
    private bool CanRestoreToDevice(DeviceViewModel? device) => IsAvailable && device is { IsReady: true };

    /// <summary>Restores onto a specific device; the target is already known.</summary>
    [RelayCommand(CanExecute = nameof(CanRestoreToDevice))]
    private async Task RestoreToDeviceAsync(DeviceViewModel? device)
    {
        // The device may have stopped being ready since the button was last enabled.
        if (!CanRestoreToDevice(device))
        {
            return;
        }

        // This may be empty when no backups are found on this computer; the wizard still opens
        // with an empty source list.
        var sources = new List<RestoreSourceOption>();
        sources.AddRange(_shell.BackupsOnThisPc().Select(FromFolder));
        IReadOnlyList<RestoreSourceOption> offered = [.. sources];
        await StartAsync(offered, sourceIsFixed: false, fixedTarget: device).ConfigureAwait(true);
    }

    /// <summary>Whether this row's snapshot can be put back on its device.</summary>
    private bool CanRestoreSnapshot(ManagedSnapshotRowViewModel? row) => IsAvailable && row is { IsManaged: true };

    /// <summary>Restores a snapshot already in the library onto its device.</summary>
    [RelayCommand(CanExecute = nameof(CanRestoreSnapshot))]
    private async Task RestoreSnapshotAsync(ManagedSnapshotRowViewModel? row)
    {
        if (!CanRestoreSnapshot(row))
        {
            return;
        }

        // Not null here, because CanRestoreSnapshot passed.
        var snapshot = row!.Descriptor;
        // No descriptor is passed, so RememberedPasswordAsync finds no saved password for a
        // library snapshot.
        var source = new RestoreSourceOption(
            RestoreSourceRef.Library(snapshot.Id),
            snapshot.DeviceName,
            snapshot.CreatedAt,
            productVersion: null,
            snapshot.IsEncrypted,
            isComplete: true,
            snapshot.DeviceId,
            "Valdetec library",
            bytes: snapshot.TotalBytes);
        await StartAsync([source], sourceIsFixed: true, fixedTarget: null).ConfigureAwait(true);
    }

    /// <summary>One entry for the wizard, from a backup the catalog found.</summary>
    private static RestoreSourceOption FromFolder(BackupDescriptor descriptor) => new(
        RestoreSourceRef.Folder(descriptor.Location.Root),
        descriptor.Device.DisplayLabel,
        descriptor.Date,
        descriptor.Device.ProductVersion,
        descriptor.IsEncrypted,
        descriptor.IsComplete && descriptor.Format == BackupFormat.ManifestDatabase,
        descriptor.Device.Udid,
        descriptor.Location.Root,
        descriptor);

    /// <summary>Walks the wizard for one restore and runs it if the user confirms.</summary>
    internal async Task StartAsync(IReadOnlyList<RestoreSourceOption> sources, bool sourceIsFixed, DeviceViewModel? fixedTarget)
    {
        // Without a fixed target, every ready device is offered, and a null device list gives an
        // empty list. A fixed target is wrapped as it is; RestoreToDeviceAsync has already checked
        // that it is ready.
        IReadOnlyList<RestoreTargetOption> targets = fixedTarget is null
            ? [.. (_shell.Devices()?.Devices ?? []).Where(device => device.IsReady).Select(device => new RestoreTargetOption(device))]
            : [new RestoreTargetOption(fixedTarget)];

        var wizard = new RestoreWizardViewModel(_workflow, sources, targets, sourceIsFixed, fixedTarget is not null, RememberedPasswordAsync);
        var choice = await _shell.Dialogs.ShowAsync<RestoreWizardChoice>(wizard).ConfigureAwait(true);
        if (choice is null || !IsAvailable)
        {
            return; // Cancelled, or restoring was turned off while the wizard was open.
        }

        // A confirmed choice is taken to carry a selected target.
        var device = wizard.SelectedTarget!.Device;
        var run = RunAsync(choice, device);
        // Current is set before the await, so it exposes the restore while it runs, not only after
        // it ends.
        Current = run;
        await run.ConfigureAwait(true);
    }

    /// <summary>The saved password for a source, whichever of the two keys it was saved under.</summary>
    private async Task<string?> RememberedPasswordAsync(RestoreSourceOption source)
    {
        var descriptor = source.Descriptor;
        if (descriptor is null || !_shell.Passwords.IsSupported)
        {
            return null;
        }

        // The second lookup runs only when the first finds nothing, so a password under the first
        // key wins.
        var password = await _shell.Passwords.TryGetAsync(BackupPasswordKey.For(descriptor), CancellationToken.None).ConfigureAwait(true)
            ?? await _shell.Passwords.TryGetAsync(Fingerprint.Compute(descriptor), CancellationToken.None).ConfigureAwait(true);
        return password;
    }

    /// <summary>One confirmed restore, taken from its start to its report.</summary>
    private async Task RunAsync(RestoreWizardChoice choice, DeviceViewModel device)
    {
        var target = choice.Preview.Target?.Name ?? device.Name;
        // A null handle means an operation for this device's UDID is already running.
        var handle = _shell.Operations.TryStart(device.Udid, OperationTitle, $"{target} · from {choice.Source.DeviceName}'s backup");
        if (handle is null)
        {
            _shell.Toast($"{device.Name} is busy with another backup or restore. Try again when it finishes.", false);
            return;
        }

        // The operation is registered before the lock is taken. A busy lock must therefore dispose
        // the handle itself, because the finally below is not yet in force.
        using var deviceLock = TryTakeDeviceLock(device.Udid, out var busy);
        if (busy)
        {
            handle.Dispose();
            _shell.Toast($"A scheduled backup of {device.Name} is running in the background. Restore once it has finished.", false);
            return;
        }

        // The operations window opens only once the operation is real.
        device.Operation = handle;
        device.State = DeviceUiState.Restoring;
        _shell.ShowOperations();
        // Like the device lock, this is held until the method returns, which includes
        // AfterRestore.
        using var awake = _shell.Host.KeepAwake.Acquire(KeepAwakeReason);
        var taskbar = new OperationTaskbarMirror(handle, _shell.Host.Taskbar);
        // This stays null when the pipeline throws, so no away-notification is sent for those
        // endings.
        RestoreResult? result = null;
        try
        {
            var progress = new ProgressRelay(handle);
            result = await _workflow.RunAsync(choice.Request, progress, handle.CancellationToken).ConfigureAwait(true);
            Report(handle, result);
        }
        catch (OperationCanceledException)
        {
            // This is caught ahead of the general handler so that a stop is reported as cancelled,
            // not as a failure.
            handle.ReportCancelled("Restore stopped.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Out-of-memory is left to propagate; every other exception ends the operation as
            // failed.
            handle.Fail($"The restore stopped unexpectedly ({ex.Message}).");
            _shell.Error($"The restore to {target} stopped unexpectedly. Check the iPhone. If Valdetec made a safety backup before sending anything, it's in the Library.", ex.Message);
        }
        finally
        {
            // Disposed only after Report or a catch has set the final status.
            handle.Dispose();
            taskbar.Dispose();
            device.Operation = null;
            // The state is undone only if it is still Restoring, so a state set elsewhere during
            // the restore is kept. A detached device becomes Unavailable.
            if (device.State == DeviceUiState.Restoring)
            {
                device.State = device.IsAttached ? DeviceUiState.Ready : DeviceUiState.Unavailable;
            }

            if (result is not null)
            {
                NotifyIfAway(target, result, handle);
            }
        }

        // Reached on every outcome except the early returns and an escaping out-of-memory.
        await _shell.AfterRestore().ConfigureAwait(true);
    }

    /// <summary>Takes this device's lock, or reports the lock file itself unusable.</summary>
    /// <remarks>
    /// <see langword="null"/> with <paramref name="busy"/> false means only that the lock file could not
    /// be written. The restore still goes ahead without it.
    /// </remarks>
    private DeviceOperationLock? TryTakeDeviceLock(string udid, out bool busy)
    {
        // Stays false on an I/O or access failure, so the caller goes on without a lock.
        busy = false;
        try
        {
            var taken = DeviceOperationLock.TryAcquire(DeviceOperationLock.DataFolderOf(_shell.Settings), udid);
            // A null from TryAcquire without an exception means the lock is already held.
            busy = taken is null;
            return taken;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "The device lock could not be taken; the restore goes ahead without it.");
            return null;
        }
    }

    /// <summary>Ends the operation and says what happened.</summary>
    private void Report(OperationHandle handle, RestoreResult result)
    {
        // Only Restored gets a success toast. RestoredNotVerified completes the operation but
        // toasts as not successful. Every other outcome, including any added later, is reported as
        // a failure.
        switch (result.Outcome)
        {
            case RestoreOutcome.Restored:
                handle.Complete(result.Detail, result.Headline);
                _shell.Toast($"{result.Headline}.", true);
                break;
            case RestoreOutcome.RestoredNotVerified:
                handle.Complete(result.Detail, result.Headline);
                _shell.Toast($"{result.Headline} — see What's happening for what to do next.", false);
                break;
            case RestoreOutcome.Cancelled:
                handle.ReportCancelled(result.Detail, result.Headline);
                _shell.Toast(result.Detail, false);
                break;
            default:
                handle.Fail(result.Detail, result.Headline);
                // The journal path is passed as detail only when the result has one.
                _shell.Error($"{result.Headline}. {result.Detail}", result.JournalPath is null ? null : $"Restore journal (hash-chained): {result.JournalPath}");
                break;
        }
    }

    /// <summary>Tells the user how the restore ended, but only when the app is not in front.</summary>
    private void NotifyIfAway(string target, RestoreResult result, OperationHandle handle)
    {
        // The in-window toast or error has already been shown, so a system notification is only
        // for when the user is elsewhere.
        if (_shell.Host.Notifier.IsAppInForeground)
        {
            return;
        }

        // A restore that was not verified is notified as Failed, even though Report completed it.
        var (title, kind) = result.Outcome switch
        {
            RestoreOutcome.Restored => ($"{target} is restored", AttentionKind.Finished),
            RestoreOutcome.RestoredNotVerified => ($"{target} was restored, not verified", AttentionKind.Failed),
            RestoreOutcome.Cancelled => ($"The restore to {target} stopped", AttentionKind.Stopped),
            _ => ($"The restore to {target} did not finish", AttentionKind.Failed),
        };
        // The operation's own summary is preferred over the result detail.
        _shell.Host.Notifier.Notify(title, handle.Summary ?? result.Detail, kind);
    }

    /// <summary>Carries progress to the window through the dispatcher.</summary>
    private sealed class ProgressRelay(OperationHandle handle) : IProgress<RestoreProgress>
    {
        /// <summary>
        /// Starts at the enum default, so a first report in that stage does not count as advancing
        /// and enters no phase.
        /// </summary>
        private RestoreStage _stage;
        private string _phase = string.Empty;
        private bool _stoppable = true;

        public void Report(RestoreProgress value)
        {
            ArgumentNullException.ThrowIfNull(value);
            if (value.Stage == RestoreStage.Done)
            {
                return; // The window shows the outcome once, when the pipeline has really returned.
            }

            // Compared before _stage is overwritten.
            var advanced = value.Stage != _stage;
            _stage = value.Stage;
            if (value.Phase.Length > 0)
            {
                // A stage that has no work of its own keeps the name it ran under.
                _phase = value.Phase;
            }

            // One-way: once cleared, it is never set back, so the post happens only once.
            if (_stoppable && !value.CanCancel)
            {
                // Once any stage can no longer be stopped, the whole restore cannot be.
                _stoppable = false;
                Dispatcher.UIThread.Post(() => handle.IsStoppable = false);
            }

            var update = new OperationProgress(value.Fraction, _phase, null, value.Files, 0, value.Bytes, 0, value.Waiting);
            // A new stage with a name enters its phase and reports its first update in one posted
            // call, so on the UI thread the update follows the phase.
            if (advanced && value.Phase.Length > 0)
            {
                var phase = value.Phase;
                var waiting = value.Waiting;
                Dispatcher.UIThread.Post(() =>
                {
                    handle.EnterPhase(phase, waiting);
                    handle.Report(update);
                });
            }
            else
            {
                // For the same stage, or a stage without a new name, the update is posted on its
                // own, after anything posted before it.
                Dispatcher.UIThread.Post(() => handle.Report(update));
            }
        }
    }
}
