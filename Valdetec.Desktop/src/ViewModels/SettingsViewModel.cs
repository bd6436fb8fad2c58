using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Library;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Library;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The settings page: look and feel, where the library is kept, the scan sources and a health check.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    public const string LicenseFileName = "LICENSE.txt";

    public const string ThirdPartyNoticesFileName = "THIRD-PARTY-NOTICES.txt";

    private readonly SettingsStore _settings;
    private readonly IBackupLocator _locator;
    private readonly Func<Task<string?>> _pickFolder;
    private readonly Func<string, Task> _revealInExplorer;
    private readonly Func<Task> _refreshWelcome;
    private readonly Func<CancellationToken, Task<LibraryContents>>? _libraryContents;
    private readonly Func<string, string?, string, Task<bool>>? _confirm;
    private readonly Func<Uri, Task> _openUri;

    public SettingsViewModel(SettingsStore settings, IBackupLocator locator, ThemeViewModel theme,
        Func<Task<string?>> pickFolder, Func<string, Task> revealInExplorer, Func<Task> refreshWelcome,
        WindowsMediaCapabilities? mediaCapabilities = null,
        string? activeLibraryLocation = null, string? libraryStartupWarning = null,
        IUpdateService? updateService = null, Func<Uri, Task>? openUri = null,
        Func<CancellationToken, Task<LibraryContents>>? libraryContents = null,
        Func<string, string?, string, Task<bool>>? confirm = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(locator);
        ArgumentNullException.ThrowIfNull(theme);
        ArgumentNullException.ThrowIfNull(pickFolder);
        ArgumentNullException.ThrowIfNull(revealInExplorer);
        ArgumentNullException.ThrowIfNull(refreshWelcome);
        _settings = settings;
        _locator = locator;
        _pickFolder = pickFolder;
        _revealInExplorer = revealInExplorer;
        _refreshWelcome = refreshWelcome;
        _libraryContents = libraryContents;
        _confirm = confirm;
        // When no opener is given, the website and help commands do nothing rather than fail.
        _openUri = openUri ?? (_ => Task.CompletedTask);
        Theme = theme;
        MediaCapabilities = mediaCapabilities ?? WindowsMediaCapabilities.Detect();
        CloseBehavior = settings.CloseBehavior;
        LibraryLocation = settings.ResolvedManagedLibraryLocation;
        ActiveLibraryLocation = activeLibraryLocation ?? LibraryLocation;
        LibraryStartupWarning = libraryStartupWarning;
        // Without an update service the disabled one is used, so Updates and Support are still
        // built. Support is told whether updates are configured.
        var service = updateService ?? DisabledUpdateService.Instance;
        Updates = new UpdateSettingsViewModel(service, revealInExplorer, openUri ?? (_ => Task.CompletedTask),
            settings: settings, portableCopy: Valdetec.Infrastructure.Storage.AppDataPaths.IsPortableCopy);
        Support = new SupportViewModel(settings.DataPaths.Logs, revealInExplorer, service.IsConfigured);
        // This sets BackupDestination, which starts the free-space load, and starts every row's
        // availability check.
        RefreshLocations();
    }

    /// <summary>The app's appearance settings.</summary>
    public ThemeViewModel Theme { get; }

    /// <summary>
    /// Which media this Windows can open, checked once, so the page states what is and is not covered.
    /// </summary>
    public WindowsMediaCapabilities MediaCapabilities { get; }

    /// <summary>Checking for, downloading and installing updates, and the preference for applying them.</summary>
    public UpdateSettingsViewModel Updates { get; }

    /// <summary>Diagnostics: the log folder and how to send a problem report. See <seealso cref="SupportViewModel"/>.</summary>
    public SupportViewModel Support { get; }

    public string VersionText { get; } = $"Valdetec {SignedUpdateService.ApplicationVersion}";

    /// <summary>Where Valdetec's own software licences are shipped, exposed for tests to point at a temporary folder.</summary>
    internal string? LegalDirectory { get; set; } = AppContext.BaseDirectory;

    /// <summary>The iCloud settings block, or null when this build has none.</summary>
    public ICloudSettingsViewModel? ICloud
    {
        get;
        internal set
        {
            // HasICloud is computed from ICloud, so its change is raised here alongside it.
            field = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasICloud));
        }
    }

    /// <summary>Whether this build has a cloud library to switch on, which decides if the block appears at all.</summary>
    public bool HasICloud => ICloud is not null;

    /// <summary>The location the current session is actually using, which only changes after a restart.</summary>
    public string ActiveLibraryLocation { get; }

    /// <summary>A warning from opening the library at startup, or null.</summary>
    public string? LibraryStartupWarning { get; }

    /// <summary>The folder check used for every scan row, exposed for tests.</summary>
    internal Func<string, bool>? DirectoryExists { get; set; }

    /// <summary>Where the library will be kept on the next start, which can differ from <see cref="ActiveLibraryLocation"/> until the app restarts.</summary>
    [ObservableProperty] private string _libraryLocation = string.Empty;

    [ObservableProperty] private string _libraryCapabilityText = "Not tested yet";

    [ObservableProperty] private bool _libraryRestartRequired;

    [ObservableProperty] private string? _libraryProblem;

    [ObservableProperty] private string _libraryRestartText =
        "Restart Valdetec to use this library. The previous library stays untouched in its old folder.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DestinationSyncWarning))]
    private string? _backupDestination = string.Empty;

    /// <summary>
    /// The warning to show under the destination, when it is inside a cloud sync folder, or null.
    /// Backups are large and churn constantly, so syncing them can quickly fill that cloud account.
    /// </summary>
    public string? DestinationSyncWarning => SyncedFolders.BackupWarning(BackupDestination);

    /// <summary>How much free space the drive under the destination has, worked out off the page's own thread.</summary>
    [ObservableProperty] private string? _destinationFreeText;

    /// <summary>Plain-language explanation below the location list when a change cannot be made safely.</summary>
    [ObservableProperty] private string? _problem;

    /// <summary>
    /// How long a folder or drive check waits before treating the folder as unavailable. A drive that has
    /// stopped answering (a disconnected network drive, a powered off disk) then leaves nothing blocked.
    /// </summary>
    internal TimeSpan CheckTimeout { get; set; } = ScanRootStatus.CheckTimeout;

    /// <summary>
    /// Every folder row's own availability check, so tests wait for one call's checks to finish instead
    /// of sleeping. A refresh replaces the task.
    /// </summary>
    internal Task LocationChecks { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Why a file from the About section could not be shown, or null.
    /// </summary>
    [ObservableProperty]
    private string? _aboutProblem;

    /// <summary>
    /// Token for the last destination refresh, so a slow drive cannot show an old answer over a newer folder.
    /// </summary>
    private int _destinationVersion;

    /// <summary>What closing the window does: keep running in the tray, exit, or ask each time.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeepsRunningWhenClosed))]
    [NotifyPropertyChangedFor(nameof(ExitsWhenClosed))]
    [NotifyPropertyChangedFor(nameof(AsksWhenClosed))]
    private CloseBehavior _closeBehavior;

    /// <summary>
    /// The extra places Valdetec looked for existing backups, beyond its own folder.
    /// </summary>
    public ObservableCollection<BackupScanLocationViewModel> ScanLocations { get; } = [];

    public bool KeepsRunningWhenClosed => CloseBehavior == CloseBehavior.KeepInTray;

    public bool ExitsWhenClosed => CloseBehavior == CloseBehavior.Exit;

    public bool AsksWhenClosed => CloseBehavior == CloseBehavior.Ask;

    [RelayCommand]
    private void ChooseCloseBehavior(CloseBehavior behavior) => CloseBehavior = behavior;

    /// <summary>
    /// How many saved backups and how many schedules the current library holds, for the confirmation
    /// that asks before pointing the next session at an empty library over them. Null makes the
    /// command trust the activation guard alone, so a library that cannot be counted still switches.
    /// </summary>
    public static Func<CancellationToken, Task<LibraryContents>>? CountLibrary(
        IBackupLibrary library, IScheduleStore schedules)
    {
        // With no library or no schedule store there is no counter. ConfirmEmptyLibraryAsync then
        // reads the current library as empty and lets the switch through without asking.
        if (library is null || schedules is null)
        {
            return null;
        }

        // Snapshots are read in pages of 1000 until the cursor comes back null, so a library of
        // 2,500 snapshots takes three calls. Deleted and orphaned snapshots are not counted as
        // saved. Schedules are counted as one list.
        return cancellationToken => CatalogTask.Run(async token =>
        {
            await library.InitializeAsync(token).ConfigureAwait(false);
            var saved = 0;
            string? cursor = null!;
            do
            {
                var page = await library.ListSnapshotsAsync(cursor, 1000, true, token).ConfigureAwait(false);
                saved += page.Items.Count(item => item.State is not SnapshotState.Deleted
                                                  and not SnapshotState.Orphaned);
                cursor = page.NextCursor;
            } while (cursor is not null);

            var jobs = await schedules.ListAsync(token).ConfigureAwait(false);
            return new LibraryContents(saved, jobs.Count);
        }, cancellationToken);
    }

    /// <summary>
    /// The backup destination's free space, worked out off the page's own thread and superseded if the user
    /// picks another folder first. A drive that never answers is bounded by <see cref="CheckTimeout"/>.
    /// </summary>
    private async Task LoadDestinationFreeTextAsync(string? destination)
    {
        // Every call takes a new token before it awaits. Only the call that still holds the latest
        // token writes its result, so a slow drive that answers after a newer folder was picked
        // cannot show an old figure. Clearing the text first means the previous drive's figure
        // never stays under a new folder while the check runs.
        var version = Interlocked.Increment(ref _destinationVersion);
        DestinationFreeText = null;
        long? free;
        try
        {
            // WaitAsync bounds the wait, not the work. A drive that never answers leaves the
            // Task.Run running on the pool, but the page stops waiting after CheckTimeout.
            // ConfigureAwait(true) resumes on the page's thread, so the property change below is
            // raised there.
            free = await Task.Run(() => DriveSpace.FreeBytesOn(destination)).WaitAsync(CheckTimeout).ConfigureAwait(true);
        }
        catch (TimeoutException)
        {
            // A timeout is treated like a drive with no known free space, so nothing is shown.
            free = null;
        }

        if (version == _destinationVersion)
        {
            // A drive with no answer or no figure shows nothing rather than zero.
            DestinationFreeText = free is long bytes ? $"{SizeFormat.Bytes(bytes)} free on this drive" : null;
        }
    }

    [RelayCommand]
    private Task OpenWebsiteAsync() => _openUri(WebsiteUri);

    [RelayCommand]
    private Task OpenLicenseAsync()
        => OpenLegalFileAsync(LicenseFileName, "Valdetec's license");

    [RelayCommand]
    private Task OpenThirdPartyNoticesAsync()
        => OpenLegalFileAsync(ThirdPartyNoticesFileName, "The third-party licenses");

    /// <summary>
    /// Reveal a bundled legal file in the file manager, the same way a Support log is shown, rather than
    /// opening it in an editor or a browser.
    /// </summary>
    private async Task OpenLegalFileAsync(string fileName, string what)
    {
        var path = Path.Combine(LegalDirectory!, fileName);
        // A missing file only sets AboutProblem. A found file clears any earlier message before
        // the folder is revealed.
        if (!File.Exists(path))
        {
            AboutProblem = $"{what} could not be found in Valdetec's folder ({fileName} is missing). " +
                           "Reinstalling Valdetec puts the file back.";
            return;
        }

        AboutProblem = null;
        await _revealInExplorer(path).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ChangeDestinationAsync()
    {
        var folder = await _pickFolder().ConfigureAwait(true);
        if (folder is null)
        {
            return; // cancelled
        }

        // The same choice the welcome page offers is checked here too, before saving, so a mistaken pick
        // cannot become the destination and then fail every backup afterwards.
        var refusal = StorageLocationGuard.Refusal(folder, StorageRole.BackupDestination);
        if (refusal is not null)
        {
            Problem = refusal;
            return;
        }

        var problem = BackupDestinationGuard.RefusalFor(folder, _settings, null, null);
        if (problem is not null)
        {
            Problem = problem;
            return;
        }

        // Stored as a full path with no trailing separator, the same form that AddLocation and
        // AllScanPaths compare against.
        var destination = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        _settings.BackupDestination = destination;
        _settings.Save();
        // Problem is shared by every location action, so a successful change clears any earlier
        // refusal.
        Problem = null;
        RefreshLocations();
        await _refreshWelcome().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ChangeLibraryLocationAsync()
    {
        var folder = await _pickFolder().ConfigureAwait(true);
        if (folder is null)
        {
            return;
        }

        // Normalizing before any check means the guard, the manifest test, the catalogue test and
        // the saved setting all see one form of the path. For example, "D:\Lib\" and "D:\Lib"
        // become the same path.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

        // The same placement checks applied before building a library anywhere.
        var placement = StorageLocationGuard.Refusal(normalized, StorageRole.Library);
        if (placement is not null)
        {
            LibraryProblem = placement;
            return;
        }

        // An Apple backup folder, or a single device's backup inside one, is not a place for the library.
        if (BackupDestinationDialogViewModel.IsAppleMobileSync(normalized)
            || File.Exists(Path.Combine(normalized, "Manifest.plist"))
            || File.Exists(Path.Combine(normalized, "Manifest.db")))
        {
            LibraryProblem = "Choose a library folder of its own, not an iPhone backup or an iTunes or " +
                             "Apple Devices backup folder.";
            return;
        }

        // The capability text is updated even when the folder is refused, so the page shows why.
        // Refusal happens if any of the three checks fails: available, writable, atomic rename.
        var capabilities = await StorageCapabilityProbe.ProbeAsync(normalized).ConfigureAwait(true);
        LibraryCapabilityText = DescribeCapabilities(capabilities);
        if (!capabilities.IsAvailable || !capabilities.IsWritable || !capabilities.SupportsAtomicRename)
        {
            Log.Warning("Library location {Folder} refused: {Limitation}", normalized, capabilities.Limitation);
            LibraryProblem = "Valdetec can't keep its library there. It needs a folder it can create and " +
                             "rename files in, on this PC, a USB drive or a network drive.";
            return;
        }

        // A folder that already holds a library is opened as it is; one without a library starts a new,
        // empty one, which costs confirming first.
        var existing = File.Exists(Path.Combine(normalized, "catalog.db"));
        if (!existing && !await ConfirmEmptyLibraryAsync(normalized).ConfigureAwait(true))
        {
            return;
        }

        // Only the setting for the next start changes here. ActiveLibraryLocation stays at the
        // folder this session opened.
        _settings.ManagedLibraryLocation = normalized;
        _settings.Save();
        LibraryLocation = normalized;
        LibraryRestartText = existing
            ? "Restart Valdetec to open the library already in that folder. The current library stays untouched in its old folder."
            : "Restart Valdetec to start the new, empty library. The current library, its saved backups and its schedules stay untouched in the old folder; switch back to use them again.";
        LibraryRestartRequired = true;
        LibraryProblem = null;
    }

    /// <summary>
    /// Ask before pointing the next session at a library that is empty despite a non-empty one holding
    /// saved backups and backup schedules. False only when the user goes back to pick the other folder.
    /// </summary>
    private async Task<bool> ConfirmEmptyLibraryAsync(string folder)
    {
        // With no confirmation dialog, the switch always goes ahead unasked.
        if (_confirm is null)
        {
            return true;
        }

        // An uncounted library never blocks the switch: the activation guard still catches a real
        // conflict when the folder is actually picked up.
        var contents = default(LibraryContents);
        if (_libraryContents is not null)
        {
            try
            {
                contents = await _libraryContents(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                           or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
            {
                Log.Warning(ex, "The current library could not be counted before switching folders.");
            }
        }

        if (contents.SavedBackups == 0 && contents.Schedules == 0)
        {
            return true;
        }

        // The (false, false) case has already returned above, so the last arm only covers
        // schedules without saved backups.
        var describes = (contents.SavedBackups > 0, contents.Schedules > 0) switch
        {
            (true, true) => $"Your {SizeFormat.Count(contents.SavedBackups, "saved backup")} and {SizeFormat.Count(contents.Schedules, "backup schedule")}",
            (true, false) => $"Your {SizeFormat.Count(contents.SavedBackups, "saved backup")}",
            _ => $"Your {SizeFormat.Count(contents.Schedules, "backup schedule")}",
        };
        // The note about schedules not running appears only when there is at least one schedule.
        var schedulesNote = contents.Schedules > 0
            ? " Those schedules won't run until you switch back."
            : string.Empty;
        return await _confirm(
            "Start an empty library?",
            $"{describes} stay in the current library at {ActiveLibraryLocation}. The library in {folder} starts empty.{schedulesNote}",
            "Start an empty library here").ConfigureAwait(true);
    }

    [RelayCommand]
    private Task GetHeifExtensionsAsync() => _openUri(WindowsMediaCapabilities.HeifExtensionsUri);

    [RelayCommand]
    private Task OpenOptionalFeaturesAsync() => _openUri(WindowsMediaCapabilities.OptionalFeaturesUri);

    [RelayCommand]
    private async Task ProbeLibraryLocationAsync()
    {
        LibraryProblem = null;
        // This text is shown while the probe runs, and the result replaces it.
        LibraryCapabilityText = "Testing…";
        var capabilities = await StorageCapabilityProbe.ProbeAsync(LibraryLocation).ConfigureAwait(true);
        LibraryCapabilityText = DescribeCapabilities(capabilities);
    }

    [RelayCommand]
    private async Task AddScanLocationAsync()
    {
        var folder = await _pickFolder().ConfigureAwait(true);
        if (folder is null)
        {
            return;
        }

        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // The duplicate test ignores case and a trailing separator. It covers the built-in roots,
        // the added folders and the destination, so "d:\backups\" matches a saved "D:\Backups".
        if (AllScanPaths().Any(path => string.Equals(Path.TrimEndingDirectorySeparator(path), normalized,
                StringComparison.OrdinalIgnoreCase)))
        {
            Problem = "That folder is already included in the backup scan.";
            return;
        }

        _settings.BackupSearchLocations.Add(normalized);
        _settings.Save();
        Problem = null;
        RefreshLocations();
        await _refreshWelcome().ConfigureAwait(true);
    }

    private async Task OpenLocationAsync(string path)
    {
        // The same classification the row's own status badge uses, so a folder that has stopped answering
        // reports as unavailable here too instead of handing the shell a path that cannot be reached.
        if (await ScanRootStatus.ClassifyAsync(path, true, DirectoryExists, CheckTimeout).ConfigureAwait(true) != ScanRootState.Available)
        {
            Problem = "That folder is not available on this PC right now.";
            return;
        }

        Problem = null;
        await _revealInExplorer(path).ConfigureAwait(true);
    }

    private async Task RemoveLocationAsync(string path)
    {
        // Matching ignores case, so every saved entry that differs from the row's path only in
        // case is removed together with it.
        _settings.BackupSearchLocations.RemoveAll(candidate => string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase));
        _settings.Save();
        Problem = null;
        RefreshLocations();
        await _refreshWelcome().ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuild the scan list, then let <see cref="RecheckLocationsAsync"/> check each folder's
    /// reachability in the background.
    /// </summary>
    internal void RefreshLocations()
    {
        // The destination row is added first. AddLocation's duplicate check then drops any
        // built-in root or added folder that is the destination itself.
        BackupDestination = _settings.ResolvedBackupDestination;
        ScanLocations.Clear();
        ScanLocations.Add(new BackupScanLocationViewModel(
            BackupDestination,
            "Valdetec backup destination",
            canRemove: false,
            userChosen: false,
            OpenLocationAsync,
            RemoveLocationAsync,
            groupHeading: "Built in · always checked"));

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var path in _locator.DefaultSearchRoots)
        {
            AddLocation(path, LabelForAppleRoot(path, appData, profile), canRemove: false, userChosen: false);
        }

        foreach (var saved in _settings.BackupSearchLocations)
        {
            AddLocation(saved, "Added folder", canRemove: true, userChosen: true);
        }

        // The checks run in the background. LocationChecks holds the task so tests can await it.
        _ = RecheckLocationsAsync();
    }

    /// <summary>
    /// Re-check whether each folder can be reached right now, off this page's own thread, and update
    /// every row as it finishes. Returns once every row has been checked.
    /// </summary>
    internal Task RecheckLocationsAsync()
    {
        // Each refresh replaces LocationChecks. Rows from an earlier refresh still finish their
        // own checks, but they are no longer in the list.
        LocationChecks = Task.WhenAll(ScanLocations.Select(row => row.CheckAsync(DirectoryExists, CheckTimeout)));
        return LocationChecks;
    }

    private void AddLocation(string path, string label, bool canRemove, bool userChosen)
    {
        var normalized = Path.TrimEndingDirectorySeparator(path);
        // The first row with a path wins. Built-in roots are added before saved folders, so a
        // saved folder that is also a built-in root shows as built in.
        if (ScanLocations.Any(item => string.Equals(item.Path, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // A label already in use (two folders that are both called Backup) gets the name of the
        // parent folder it is under, so no two rows read the same.
        if (ScanLocations.Any(item => string.Equals(item.Label, label, StringComparison.Ordinal)))
        {
            // For example, a second "Added folder" at D:\Old\Backup becomes "Added folder · Old".
            // Every added folder after the first shares that label and so gets a parent suffix.
            label = label + " · " + Path.GetFileName(Path.GetDirectoryName(normalized) ?? normalized);
        }

        // Only the first folder the user added carries the note saying so.
        var note = !canRemove || ScanLocations.Any(item => item.CanRemove)
            ? null
            : "Added by you";
        ScanLocations.Add(new BackupScanLocationViewModel(
            normalized,
            label,
            canRemove,
            userChosen,
            OpenLocationAsync,
            RemoveLocationAsync,
            note));
    }

    internal static string LabelForAppleRoot(string path, string appData, string profile)
    {
        // Both sides are made full and stripped of a trailing separator before a case-insensitive
        // compare. GetFullPath can throw on a malformed path, and that falls back to the generic
        // label.
        static bool Same(string left, string right) => string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
        try
        {
            if (Same(path, Path.Combine(appData, "Apple Computer", "MobileSync", "Backup")))
            {
                return "iTunes backups";
            }

            if (Same(path, Path.Combine(profile, "Apple", "MobileSync", "Backup")))
            {
                return "Apple Devices app backups";
            }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "Apple backup folder";
        }

        return "Apple backup folder";
    }

    /// <summary>
    /// Every scan root, built in and added, including the destination itself so a
    /// picked destination cannot be added a second time.
    /// </summary>
    private IEnumerable<string> AllScanPaths()
        => _locator.DefaultSearchRoots
            .Concat(_settings.BackupSearchLocations)
            .Append(_settings.ResolvedBackupDestination);

    /// <summary>
    /// Plain words for what the probe found, naming only what can be acted on; the free space is
    /// omitted where the probe found none.
    /// </summary>
    internal static string DescribeCapabilities(StorageCapabilities capabilities)
    {
        if (!capabilities.IsAvailable)
        {
            return "Not connected. Is the drive plugged in?";
        }

        if (!capabilities.IsWritable || !capabilities.SupportsAtomicRename)
        {
            return "Valdetec can't use this folder";
        }

        var kind = capabilities.IsNetwork ? "Network drive" : "This PC or a USB drive";
        var space = capabilities.AvailableBytes is { } bytes ? $" · {SizeFormat.Bytes(bytes)} free" : string.Empty;
        return $"{kind} · works here{space}";
    }

    /// <summary>The settings page's device changes block, built the first time it is read.</summary>
    public DeviceChangesSettingsViewModel DeviceChanges
        => field ??= new DeviceChangesSettingsViewModel(_settings);

    /// <summary>
    /// Each change starts a new load without awaiting it. The version token in
    /// LoadDestinationFreeTextAsync decides which result is shown.
    /// </summary>
    partial void OnBackupDestinationChanged(string? value) => _ = LoadDestinationFreeTextAsync(value);

    partial void OnCloseBehaviorChanged(CloseBehavior value)
    {
        // The constructor sets CloseBehavior from the settings. This check keeps that assignment,
        // or picking the current choice again, from saving the file.
        if (_settings.CloseBehavior != value)
        {
            _settings.CloseBehavior = value;
            _settings.Save();
        }
    }

    public static Uri WebsiteUri { get; } = new("https://product.example");

    /// <summary>
    /// The number of saved backups and backup schedules in an opened library, for the confirmation
    /// before a switch that would leave the app running against a different, empty one.
    /// </summary>
    /// <param name="SavedBackups">Saved backups, never the removed or failed ones.</param>
    /// <param name="Schedules">Recurring backup schedules.</param>
    public readonly record struct LibraryContents(int SavedBackups, int Schedules);
}
