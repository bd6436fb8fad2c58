/*
 * Runs the shell's startup sequence, opens backups for the iCloud flow, and tracks one device
 * backup across reconnects. InitializeAsync loads the managed library, refreshes the welcome view,
 * the library and devices, then shows an interrupted restore if one is found. IngestBackupAsync
 * turns a backup root into an open session, or into a failure phrase. On success it hands the
 * session and the device lock to a dispose callback that the caller owns. DeviceBackupRun folds
 * each attempt's counts, transfer time and received paths into run totals, and EndAttempt must be
 * called between attempts.
 */
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Devices;
using Valdetec.Core.Errors;
using Valdetec.Core.Library;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Resumes on the captured context after each await (ConfigureAwait(true)), because ShowError
    /// and the property-change notifications below touch view state.
    /// </summary>
    public async Task InitializeAsync()
    {
        Settings.Updates.StartBackgroundCheck();
        if (_managedLibrary is not null)
        {
            try
            {
                // Library initialization runs through CatalogTask.Run; if it throws one of the
                // listed exceptions, the error is shown and startup goes on without the library.
                await Desktop.Services.CatalogTask.Run(
                        _managedLibrary.InitializeAsync, CancellationToken.None)
                    .ConfigureAwait(true);
            }
            catch (Exception ex) when (
                ex is IOException or System.IO.InvalidDataException
                    or UnauthorizedAccessException or InvalidOperationException
                    or SqliteException)
            {
                // The drive can be unreadable or the database damaged; the
                // rest of the window still works without the library.
                ShowError(
                    "The managed backup library could not be loaded. "
                    + "You can still open external backups.",
                    ex);
            }
        }
        // Welcome is refreshed before discovered backups are tracked; the library view is
        // refreshed only when a library exists and is open.
        await Welcome.RefreshAsync().ConfigureAwait(true);
        TrackDiscoveredBackups();
        if (Library is not null && IsLibraryOpen)
        {
            await Library.RefreshAsync().ConfigureAwait(true);
        }
        if (Devices is not null)
        {
            await Devices.StartAsync(CancellationToken.None).ConfigureAwait(true);
        }
        // Only the first interrupted restore returned by the workflow is surfaced.
        if (_restore?.Workflow is { } restores
            && (await restores.FindInterruptedAsync(CancellationToken.None).ConfigureAwait(true)).FirstOrDefault() is { } interrupted)
        {
            _restoreInterruption = new RestoreInterruptionViewModel(interrupted, _revealInExplorer,
                id => restores.AcknowledgeInterruptedAsync(id, CancellationToken.None));
            // Dismissal clears the field and raises the change so the bound view drops the
            // interruption panel.
            _restoreInterruption.Dismissed += (_, _) =>
            {
                _restoreInterruption = null;
                OnPropertyChanged(nameof(RestoreInterruption));
            };
            OnPropertyChanged(nameof(RestoreInterruption));
        }
    }

    /// <summary>
    /// Failure texts are short phrases, not full sentences; a result with a session and no failure
    /// means the backup is usable.
    /// </summary>
    private async Task<ICloudBackupAccess> IngestBackupAsync(string root,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(root);
        string key = ICloudPhotos.Key(root);
        var current = Session;
        // If the window already has this backup open (keys compared case-insensitively), its
        // session and work scope are reused with no dispose callback, so the caller cannot close
        // the window's own session.
        if (current is not null && string.Equals(
                ICloudPhotos.Key(current.Descriptor.Location.Root), key,
                StringComparison.OrdinalIgnoreCase))
        {
            return new ICloudBackupAccess(current.Session,
                current.WorkScope, null, null);
        }

        BackupDescriptor descriptor;
        try
        {
            var probed = await _locator.ProbeAsync(root, cancellationToken)
                .ConfigureAwait(true);
            // Any probe result other than a backup carrying a descriptor is reported the same way
            // as a probe that throws.
            if (probed is not ProbeResult.Backup { Descriptor: { } probedDescriptor } match)
            {
                return new ICloudBackupAccess(null, null,
                    "could not be found: its drive may not be connected",
                    null);
            }
            descriptor = probedDescriptor;
        }
        catch (Exception ex) when (ex is BackupException or IOException
            or UnauthorizedAccessException)
        {
            return new ICloudBackupAccess(null, null,
                "could not be found: its drive may not be connected", null);
        }

        DeviceOperationLock? release = null;
        // Only backups with a non-empty device UDID take the device lock; if another operation
        // holds it, the method returns without opening anything.
        if (descriptor.Device.Udid is { Length: > 0 } udid)
        {
            if (!TryTakeDeviceLock(udid, out release))
            {
                return new ICloudBackupAccess(null, null,
                    "is being backed up right now; it is checked once that finishes",
                    null);
            }
        }

        try
        {
            BackupSession? opened = null;
            string? failure = null;
            // Unencrypted backups open directly with a progress sink that nobody reads.
            if (!descriptor.IsEncrypted)
            {
                var openResult = await _sessions
                    .OpenAsync(descriptor, null, new Progress<OpenProgress>(), cancellationToken)
                    .ConfigureAwait(true);
                opened = (openResult as OpenResult.Opened)?.Session;
                failure = opened is null ? "could not be opened" : null;
            }
            else
            {
                // Encrypted backups are tried only with a remembered password; nothing here
                // prompts the user, and RememberedFailure separates 'no password stored' from
                // 'stored one failed'.
                UnlockDialogViewModel unlock = new(descriptor, _sessions, _passwords,
                    Valdetec.Infrastructure.Index.Fingerprint.Compute(descriptor),
                    DeviceBackupPasswordKey.ForBackup(descriptor));
                var outcome = await unlock.TryRememberedAsync(cancellationToken)
                    .ConfigureAwait(true);
                opened = outcome?.Session;
                if (opened is null)
                {
                    string? reason = unlock.RememberedFailure;
                    failure = reason is null
                        ? "needs its password, which is not remembered on this PC: "
                          + "open it once in Valdetec with Remember password ticked"
                        : $"could not be opened: {reason}";
                }
            }
            if (opened is null)
            {
                // The lock is released on failure here because no callback will ever own it.
                release?.Dispose();
                return new ICloudBackupAccess(null, null, failure, null);
            }

            // Ownership of the session and lock moves to the callback; nulling release stops the
            // catch below from disposing a lock the callback still needs.
            var backupSession = opened;
            var backupRelease = release;
            release = null;
            return new ICloudBackupAccess(backupSession, null, null, async () =>
            {
                // The lock is released in finally, so it is freed even when disposing the session
                // throws.
                try
                {
                    await backupSession.DisposeAsync().ConfigureAwait(true);
                }
                finally
                {
                    backupRelease?.Dispose();
                }
            });
        }
        catch (Exception ex) when (ex is BackupException or IOException
            or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException)
        {
            // Cancellation is caught here too, so a cancelled open returns 'could not be opened'
            // instead of propagating.
            release?.Dispose();
            Log.Warning(ex,
                "A backup kept filled in from iCloud could not be opened.");
            return new ICloudBackupAccess(null, null, "could not be opened", null);
        }
    }

    internal sealed partial class DeviceBackupRun
    {
        /// <summary>
        /// Timestamps and elapsed times come from this provider, so a fake clock can drive the
        /// timing tests.
        /// </summary>
        private readonly TimeProvider _clock;
        private readonly Lock _passcodeGate = new();
        private bool _awaitingPasscode;
        private ITimer? _passcodeTimer;
        /// <summary>
        /// Totals from finished attempts; the device's counts start again at zero on each
        /// reconnect.
        /// </summary>
        private long _filesBefore;
        private long _bytesBefore;
        /// <summary>
        /// Previous report of the current attempt, or null before its first report.
        /// </summary>
        private DeviceBackupProgress? _last;
        private bool _transferring;
        /// <summary>
        /// Timestamp at which the current Copying stretch began; only meaningful while
        /// _transferring is true.
        /// </summary>
        private long _transferStarted;

        /// <summary>One backup of a device, across however many attempts the reconnects take.</summary>
        public DeviceBackupRun(TimeProvider clock) => _clock = clock;

        /// <summary>What the device said it sent, over every attempt.</summary>
        public DeviceBackupReceipt Receipt { get; } = new();

        /// <summary>Files received over every attempt.</summary>
        public long Files { get; private set; }

        /// <summary>Bytes received over every attempt.</summary>
        public long Bytes { get; private set; }

        /// <summary>How long files were actually flowing, over every attempt.</summary>
        public TimeSpan TransferTime { get; private set; }

        /// <summary>Whether the finished backup was recorded as the device's latest.</summary>
        public bool Recorded { get; set; }

        /// <summary>
        /// Takes one report of the running attempt: the totals, the file the device has just sent, whether files are
        /// flowing, and whether the phone waits for its passcode. True when the phone starts waiting for it.
        /// </summary>
        public bool Observe(DeviceBackupProgress update, TimeSpan? passcodeWait, CancellationTokenSource? attempt)
        {
            // A path is recorded only when the received count rises past the last report. For
            // example, with a last report of 5 and this one at 6 naming "a", "a" is added.
            if (update.FilesReceived > (_last?.FilesReceived ?? 0) && update.CurrentFile is { } file)
            {
                Receipt.Add(file);
            }

            // With 120 files from earlier attempts and this attempt at 30, Files becomes 150.
            Files = _filesBefore + update.FilesReceived;
            Bytes = _bytesBefore + update.BytesReceived;
            var copying = update.Phase == BackupPhase.Copying;
            // Transfer time counts only Copying stretches: entering Copying starts the clock, and
            // leaving it adds the elapsed time.
            if (copying && !_transferring)
            {
                _transferStarted = _clock.GetTimestamp();
                _transferring = true;
            }
            else if (!copying && _transferring)
            {
                TransferTime += _clock.GetElapsedTime(_transferStarted);
                _transferring = false;
            }

            _last = update;
            return WatchPasscode(update.Phase == BackupPhase.Waiting, passcodeWait, attempt);
        }
        /// <summary>
        /// Records whether the attempt is waiting on the user. Its
        /// transitions are serialized under the gate; the timer belongs to
        /// the one attempt that started it and is dropped at every later
        /// transition.
        /// </summary>
        private bool WatchPasscode(bool awaiting, TimeSpan? passcodeWait,
            CancellationTokenSource? attempt)
        {
            using (_passcodeGate.EnterScope())
            {
                // Repeated reports in the same state change nothing, so a phone that keeps
                // reporting Waiting does not restart its deadline.
                if (awaiting == _awaitingPasscode)
                {
                    return false;
                }

                _awaitingPasscode = awaiting;
                // Every transition drops the previous timer, so a deadline from an earlier wait
                // cannot cancel after the phone resumes.
                _passcodeTimer?.Dispose();
                _passcodeTimer = null;
                // The timer fires once (infinite period) after the wait and cancels the attempt;
                // without a wait or an attempt, waiting is recorded but never timed out.
                if (awaiting && passcodeWait is { } wait
                    && attempt is not null)
                {
                    _passcodeTimer = _clock.CreateTimer(static state =>
                    {
                        CancelQuietly((CancellationTokenSource)state!);
                    }, attempt, wait, Timeout.InfiniteTimeSpan);
                }
                // True only on the transition into waiting, so the caller reacts once per wait.
                return awaiting;
            }
        }

        private static void CancelQuietly(CancellationTokenSource attempt)
        {
            try
            {
                attempt.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The run ended between the deadline and this callback.
            }
        }

        /// <summary>
        /// Stops the passcode wait of the finished attempt and puts the
        /// per-attempt bookkeeping back.
        /// </summary>
        public void EndAttempt()
        {
            // The gate is taken so this cannot interleave with a WatchPasscode transition from a
            // progress report.
            using (_passcodeGate.EnterScope())
            {
                _passcodeTimer?.Dispose();
                _passcodeTimer = null;
                _awaitingPasscode = false;
            }
            // The finished attempt's totals become the base the next attempt's counts are added
            // to.
            _filesBefore = Files;
            _bytesBefore = Bytes;
            // Clearing _last makes the next attempt's first report compare against zero, so its
            // first file is recorded.
            _last = null;
            // A Copying stretch cut off by the end of an attempt is still counted.
            if (_transferring)
            {
                TransferTime += _clock.GetElapsedTime(_transferStarted);
                _transferring = false;
            }
        }
    }

    /// <summary>The files the device reported as sent during one backup, by the path it wrote them to.</summary>
    internal sealed class DeviceBackupReceipt
    {
        /// <summary>
        /// Paths compare ordinally, case-sensitively; a path sent twice is kept once.
        /// </summary>
        private readonly HashSet<string> _files = new(StringComparer.Ordinal);

        /// <summary>
        /// Counts distinct paths, so it can be lower than the run's Files total.
        /// </summary>
        public long FilesReceived => _files.Count;

        public IReadOnlyCollection<string> Files => _files;

        public bool Contains(string path) => _files.Contains(path);

        internal void Add(string path) => _files.Add(path);
    }
}
