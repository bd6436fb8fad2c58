/*
 * Backs the Updates settings card by turning an IUpdateService's check and download results into
 * badge, title, detail and problem text, along with which commands are available. Work runs
 * through CheckCoreAsync and DownloadAsync. CheckCoreAsync is started by the Check command or by a
 * one-time startup check. Both bracket their work with BeginWork and EndWork, which set IsBusy and
 * re-raise notifications for computed properties. A check sets _availablePackage, which gates
 * download, release notes and install; a download sets DownloadedPath, which gates Show in folder
 * and Install. DisposeAsync cancels the shared lifetime token, waits out the startup check and
 * then disposes the token source.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// What the Updates settings card shows and does. Only a copy built with an
/// update feed checks (see <see cref="IUpdateService"/>). A download that
/// fails or doesn't pass the safety check is reported, never installed, and
/// the installer only starts when someone selects Install.
/// </summary>
public sealed partial class UpdateSettingsViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// The status text a portable copy shows, since it never talks to the
    /// update site.
    /// </summary>
    public const string PortableDetail =
        "This portable copy never checks online. To update it, replace its .exe with the " +
        "newer one: the Data folder beside it keeps your settings and library.";

    private readonly IUpdateService _updates;
    /// <summary>
    /// Host callbacks. The installer launcher returns false when setup couldn't be started, and
    /// InstallAsync reports that as a Problem.
    /// </summary>
    private readonly Func<string, Task> _revealFolder;
    private readonly Func<Uri, Task> _openUri;
    private readonly Func<string, Task<bool>> _launchInstaller;
    /// <summary>
    /// Null means CheckAtStartup defaults to true and changes to it are never saved.
    /// </summary>
    private readonly SettingsStore? _settings;
    private readonly bool _portableCopy;

    // Cancelled by DisposeAsync so that any check or download in flight stops.
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards publishing _backgroundCheck in StartBackgroundCheck and the one-time creation of
    /// _disposeTask in DisposeAsync, so disposal drains a check that has already been stored.
    /// </summary>
    private readonly Lock _workGate = new();
    /// <summary>
    /// Plain field, not observable: every change must be followed by the manual OnPropertyChanged
    /// and NotifyCanExecuteChanged calls seen in CheckCoreAsync and EndWork.
    /// </summary>
    private UpdatePackage? _availablePackage;
    /// <summary>
    /// An int so that Interlocked.Exchange can flip it from 0 to 1 exactly once.
    /// </summary>
    private int _backgroundStarted;
    private Task? _backgroundCheck;
    private Task? _disposeTask;
    /// <summary>
    /// Read by the CanCheck, CanDownload and CanInstall predicates and checked at the start of each
    /// work method.
    /// </summary>
    private bool _disposed;
    // True until a check or download starts. While idle, toggling
    // CheckAtStartup refreshes the status text to match.
    private bool _idle = true;

    public UpdateSettingsViewModel(
        IUpdateService updates,
        Func<string, Task> revealFolder,
        Func<Uri, Task> openUri,
        Func<string, Task<bool>>? launchInstaller = null,
        SettingsStore? settings = null,
        bool portableCopy = false)
    {
        ArgumentNullException.ThrowIfNull(updates);
        ArgumentNullException.ThrowIfNull(revealFolder);
        ArgumentNullException.ThrowIfNull(openUri);

        _updates = updates;
        _revealFolder = revealFolder;
        _openUri = openUri;
        // Without an injected launcher, InstallerLauncher.LaunchAsync is used.
        _launchInstaller = launchInstaller ?? InstallerLauncher.LaunchAsync;
        _settings = settings;
        _portableCopy = portableCopy;
        IsConfigured = updates.IsConfigured;
        CurrentVersion = updates.CurrentVersion;
        CheckAtStartup = settings?.CheckForUpdatesAtStartup ?? true;
        // Still needed here: if CheckAtStartup is assigned false, the generated setter sees no
        // change from the default, OnCheckAtStartupChanged never runs, and the status text would
        // otherwise stay unset.
        ShowIdleStatus();
    }

    /// <summary>
    /// False for a copy built without the update feed: there is nothing to
    /// check.
    /// </summary>
    public bool IsConfigured { get; }

    public string CurrentVersion { get; }

    /// <summary>
    /// Whether Valdetec asks for updates when it starts. Saved to
    /// <see cref="SettingsStore"/> so the next launch remembers it.
    /// </summary>
    [ObservableProperty]
    public partial bool CheckAtStartup { get; set; }

    [MemberNotNull(nameof(StatusBadge), nameof(StatusTitle), nameof(StatusDetail))]
    private void ShowIdleStatus()
    {
        // Unconfigured copies always show Manual text whatever CheckAtStartup is. Portable copies
        // get PortableDetail instead of the installer wording.
        if (!IsConfigured)
        {
            StatusBadge = "MANUAL UPDATES";
            StatusTitle = "Manual";
            StatusDetail = _portableCopy
                ? PortableDetail
                : "This copy never checks online. Installing a newer version keeps your " +
                  "backups, library and settings.";
            return;
        }

        StatusBadge = CheckAtStartup ? "AUTOMATIC CHECKS" : "CHECKS WHEN YOU ASK";
        StatusTitle = CheckAtStartup ? "Automatic checks" : "Checks when you ask";
        StatusDetail = CheckAtStartup
            ? "Valdetec looks for a newer version when it starts. Every download is checked to be genuine before it's offered, and nothing is installed until you select Install."
            : "Valdetec looks for a newer version only when you select Check for updates. Every download is checked to be genuine before it's offered, and nothing is installed until you select Install.";
    }

    /// <summary>
    /// Every change of IsBusy re-evaluates CanExecute on all five commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand))]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenDownloadFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenReleaseNotesCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string? StatusBadge { get; set; }

    [ObservableProperty]
    public partial string? StatusTitle { get; set; }

    [ObservableProperty]
    public partial string? StatusDetail { get; set; }

    /// <summary>
    /// Cleared when work begins, set only when a check, download or install fails.
    /// </summary>
    [ObservableProperty]
    public partial string? Problem { get; set; }

    [ObservableProperty]
    public partial string? DownloadProgressText { get; set; }

    /// <summary>
    /// The file that was fetched and verified. Setting it is what exposes
    /// “Show in folder”; applying the update is separate again, driven off
    /// <see cref="ShowInstallAction"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenDownloadFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadAction))]
    [NotifyPropertyChangedFor(nameof(ShowInstallAction))]
    [NotifyPropertyChangedFor(nameof(InstallLabel))]
    public partial string? DownloadedPath { get; set; }

    /// <summary>
    /// Downloaded and verified, and a Windows installer — so “Install”
    /// can hand it straight over. Any other asset keeps the manual
    /// show-in-folder step, because Valdetec doesn't run anything on its
    /// own.
    /// </summary>
    public bool ShowInstallAction => IsInstaller(DownloadedPath);

    /// <summary>“Install Valdetec 1.6” when the version is known, plain “Install update” otherwise.</summary>
    public string InstallLabel => _availablePackage is { } package
        ? "Install Valdetec " + package.Version
        : "Install update";

    /// <summary>
    /// Plain properties: their change notifications are raised by hand when a
    /// check or download finishes.
    /// </summary>
    public bool HasAvailableUpdate => _availablePackage is not null;

    public bool HasDownloadedUpdate => DownloadedPath is not null;

    /// <summary>
    /// True only between a check that found a package and a completed download of it.
    /// </summary>
    public bool ShowDownloadAction => _availablePackage is not null && DownloadedPath is null;

    private bool CanCheck => IsConfigured && !IsBusy && !_disposed;

    private bool CanDownload => _availablePackage is not null && !IsBusy && !_disposed;

    /// <summary>
    /// Unlike CanCheck, CanDownload and CanInstall, this predicate and CanOpenReleaseNotes don't
    /// read _disposed.
    /// </summary>
    private bool CanOpenDownloadFolder => DownloadedPath is not null && !IsBusy;

    private bool CanOpenReleaseNotes => _availablePackage?.ReleaseNotesUri is not null && !IsBusy;

    /// <summary>
    /// Needs both an .exe download and a known package. For example, a path ending "setup.EXE"
    /// qualifies through the case-insensitive compare, but ".zip" does not.
    /// </summary>
    private bool CanInstall => IsInstaller(DownloadedPath) && _availablePackage is not null && !IsBusy && !_disposed;

    private static bool IsInstaller(string? path)
        => path is not null && string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starts at most one background check per instance, and only when
    /// startup checks are on. Later calls do nothing.
    /// </summary>
    public void StartBackgroundCheck()
    {
        // The Interlocked exchange comes last, so a call rejected for being unconfigured, switched
        // off or disposed doesn't use up the single start. A later call after CheckAtStartup is
        // turned on can still run.
        if (!IsConfigured || !CheckAtStartup || _disposed || Interlocked.Exchange(ref _backgroundStarted, 1) != 0)
            return;

        // Taken so that DisposeAsync sees the published task.
        using (_workGate.EnterScope())
        {
            // CheckCoreAsync runs synchronously up to its first await, so BeginWork happens while
            // the lock is held. The stored task is what DrainAsync later waits on.
            _backgroundCheck = CheckCoreAsync();
        }
    }

    /// <summary>
    /// Manual checks aren't stored in _backgroundCheck, so DisposeAsync doesn't wait for them; they
    /// end through the cancelled lifetime token.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheck))]
    private Task CheckAsync() => CheckCoreAsync();

    /// <summary>
    /// IncludeCancelCommand generates a cancel command that signals the cancellationToken passed
    /// here.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownload), IncludeCancelCommand = true)]
    private async Task DownloadAsync(CancellationToken cancellationToken)
    {
        // A snapshot, so a check that replaces _availablePackage mid-download doesn't change what
        // this download reports or targets.
        var package = _availablePackage;
        if (package is null || _disposed)
            return;

        // Either the cancel command or disposal stops the download.
        using var work = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        var token = work.Token;
        // Stops progress reports already queued before completion from overwriting the final text.
        var finished = false;
        BeginWork("DOWNLOADING", $"Downloading Valdetec {package.Version}…");
        DownloadProgressText = $"{SizeFormat.Bytes(0)} of {SizeFormat.Bytes(package.SizeBytes)}";

        try
        {
            // Progress<T> hops back onto the UI thread before each report
            // lands, so every update below is already where one belongs.
            var progress = new Progress<UpdateDownloadProgress>(value =>
            {
                if (finished || token.IsCancellationRequested)
                    return;

                DownloadProgressText = $"{SizeFormat.Bytes(value.BytesReceived)} of {SizeFormat.Bytes(value.TotalBytes)}";
            });

            // ConfigureAwait(true) resumes on the captured UI context, so the property sets below
            // raise their notifications there.
            var path = await _updates.DownloadAsync(package, progress, token).ConfigureAwait(true);
            finished = true;
            // A cancel that lands just after the download finishes still wins.
            token.ThrowIfCancellationRequested();
            DownloadedPath = path;
            // The full size is written regardless of the last progress report, e.g. "12 MB of 12
            // MB" even if the last report showed less.
            DownloadProgressText = $"{SizeFormat.Bytes(package.SizeBytes)} of {SizeFormat.Bytes(package.SizeBytes)}";
            StatusBadge = "READY TO INSTALL";
            StatusTitle = $"Valdetec {package.Version} is ready to install";
            StatusDetail = IsInstaller(path)
                ? "Downloaded and checked. Select Install when you're ready: Valdetec's setup closes Valdetec and updates it. Your backups, library and settings are kept."
                : "Downloaded and checked. Open its folder to install it; Valdetec never runs anything on its own.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            finished = true;

            // Nothing to report once this view model has been disposed.
            if (_disposed)
                return;

            StatusBadge = "CANCELLED";
            StatusTitle = $"Valdetec {package.Version} is available";
            StatusDetail = "The download was stopped. Nothing was installed. You can download it again any time.";
            DownloadProgressText = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            finished = true;
            StatusBadge = "UPDATE PROBLEM";
            StatusTitle = "The update was not downloaded";
            StatusDetail = "Your current Valdetec wasn't changed.";
            // An InvalidDataException from the service is reported as a failed safety check; every
            // other listed exception is reported as a connection problem.
            Problem = ex is InvalidDataException
                ? "The download didn't pass Valdetec's safety check, so it was thrown away."
                : "Valdetec couldn't download the update right now. Check your internet connection and try again.";
        }
        finally
        {
            // Runs on every path, so IsBusy is always cleared and command states refreshed.
            EndWork();
        }
    }

    /// <summary>
    /// Idempotent: the first call does the work, and later calls return a ValueTask over the same
    /// drain task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        using (_workGate.EnterScope())
        {
            if (_disposeTask is null)
            {
                _disposed = true;
                // Cancelled before draining so the startup check stops promptly. The source itself
                // is disposed only in DrainAsync, after that check no longer reads the token.
                _lifetime.Cancel();
                _disposeTask = DrainAsync(_backgroundCheck);
                // CanCheck and CanDownload read _disposed, so their buttons must re-query.
                CheckCommand.NotifyCanExecuteChanged();
                DownloadCommand.NotifyCanExecuteChanged();
            }

            return new ValueTask(_disposeTask);
        }
    }

    // Waits out the background check, ignoring its cancellation, before the
    // token source is disposed.
    private async Task DrainAsync(Task? background)
    {
        if (background is not null)
        {
            try
            {
                // No UI work follows, so continuing off the captured context is fine.
                await background.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Disposed only after the startup check has finished.
        _lifetime.Dispose();
    }

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        // Install has no cancel command. Only disposal, through the lifetime token, can stop it.
        var package = _availablePackage;
        if (package is null || _disposed)
            return;

        var token = _lifetime.Token;
        // Sets IsBusy directly instead of calling BeginWork, so the status badge and _idle stay as
        // the download left them.
        IsBusy = true;
        Problem = null;

        try
        {
            // Asks the service for the package again instead of launching the stored
            // DownloadedPath, so the launched path comes from a fresh call that can still raise
            // InvalidDataException.
            var path = await _updates.DownloadAsync(package, null, token).ConfigureAwait(true);
            DownloadedPath = path;

            // A false result leaves the status unchanged and only sets Problem.
            if (await _launchInstaller(path).ConfigureAwait(true))
            {
                StatusBadge = "INSTALLING";
                StatusDetail = "Valdetec's setup is open. It closes Valdetec and updates it; your backups, library and settings are kept.";
            }
            else
            {
                Problem = "Valdetec's setup couldn't be started. Use Show in folder to run it yourself.";
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Problem = ex is InvalidDataException
                ? "The downloaded update no longer passes Valdetec's safety check, so it wasn't started. Download it again."
                : "Valdetec's setup couldn't be started. Use Show in folder to run it yourself.";
        }
        finally
        {
            EndWork();
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenDownloadFolder))]
    private Task OpenDownloadFolderAsync()
    {
        // Path.GetDirectoryName can return null, for example for a root path; then nothing is
        // revealed.
        var folder = DownloadedPath is null ? null : Path.GetDirectoryName(DownloadedPath);
        return folder is null ? Task.CompletedTask : _revealFolder(folder);
    }

    [RelayCommand(CanExecute = nameof(CanOpenReleaseNotes))]
    private Task OpenReleaseNotesAsync()
    {
        var uri = _availablePackage?.ReleaseNotesUri;
        return uri is null ? Task.CompletedTask : _openUri(uri);
    }

    private async Task CheckCoreAsync()
    {
        // Re-checked here because the startup path bypasses the command's CanExecute.
        if (!CanCheck)
            return;

        var token = _lifetime.Token;
        BeginWork("CHECKING", "Checking for updates…");
        DownloadProgressText = null;

        try
        {
            var result = await _updates.CheckAsync(token).ConfigureAwait(true);
            // A cancel that arrives after the result is back still discards it.
            token.ThrowIfCancellationRequested();

            // The result replaces the package, and any earlier download is dropped even if it was
            // the same version. The DownloadedPath setter raises its own notifications; the plain
            // properties below need manual ones.
            _availablePackage = result.Package;
            DownloadedPath = null;
            OnPropertyChanged(nameof(HasAvailableUpdate));
            OnPropertyChanged(nameof(HasDownloadedUpdate));
            OnPropertyChanged(nameof(ShowDownloadAction));

            // Reported as available only when the state is Available and a package came back. Any
            // other result reads as up to date.
            if (result is { State: UpdateCheckState.Available, Package: { } package })
            {
                StatusBadge = "UPDATE AVAILABLE";
                StatusTitle = $"Valdetec {package.Version} is available";
                // The ":D" format shows the publish date as a long date in local time.
                StatusDetail = $"Published {package.PublishedAt.ToLocalTime():D} · {SizeFormat.Bytes(package.SizeBytes)}.";
            }
            else
            {
                StatusBadge = "UP TO DATE";
                StatusTitle = "You have the latest version";
                StatusDetail = $"Valdetec {CurrentVersion} is the newest release.";
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // A failed check clears the package, turning off download, install and release notes.
            // DownloadedPath is left as it was.
            _availablePackage = null;
            OnPropertyChanged(nameof(HasAvailableUpdate));
            OnPropertyChanged(nameof(ShowDownloadAction));
            StatusBadge = "CHECK FAILED";
            StatusTitle = "Couldn't check for updates";
            StatusDetail = "Valdetec works as usual, and your backups aren't affected.";
            Problem = ex is InvalidDataException
                ? "The update information didn't pass Valdetec's safety check, so nothing was offered."
                : "Valdetec couldn't reach its update site. Check your internet connection and try again.";
        }
        finally
        {
            EndWork();
        }
    }

    /// <summary>
    /// _idle never returns to true, so after the first piece of work, toggling CheckAtStartup no
    /// longer rewrites the status. StatusTitle isn't set here and keeps its previous text.
    /// </summary>
    private void BeginWork(string badge, string detail)
    {
        _idle = false;
        IsBusy = true;
        Problem = null;
        StatusBadge = badge;
        StatusDetail = detail;
    }

    /// <summary>
    /// Clearing IsBusy refreshes the five commands. The explicit notifications below cover the
    /// plain properties that read _availablePackage and DownloadedPath.
    /// </summary>
    private void EndWork()
    {
        IsBusy = false;
        DownloadCommand.NotifyCanExecuteChanged();
        OpenReleaseNotesCommand.NotifyCanExecuteChanged();
        InstallCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(HasDownloadedUpdate));
        OnPropertyChanged(nameof(ShowInstallAction));
        OnPropertyChanged(nameof(InstallLabel));
    }

    /// <summary>
    /// The store is written only when the value actually differs from what it holds, so the
    /// constructor's initial assignment doesn't trigger a save.
    /// </summary>
    partial void OnCheckAtStartupChanged(bool value)
    {
        if (_settings is not null && _settings.CheckForUpdatesAtStartup != value)
        {
            _settings.CheckForUpdatesAtStartup = value;
            _settings.Save();
        }

        if (_idle)
            ShowIdleStatus();
    }
}
