/*
 * Builds the shell's state from the injected services. The constructor creates the welcome, theme,
 * settings and background-work view models, then the optional iCloud, managed library, device and
 * restore parts, and wires callbacks between them. Construction order matters because later parts
 * read earlier ones: Settings takes Welcome.RefreshAsync, Tidying takes Settings.RefreshLocations,
 * and the session services take ICloudFetch. The class also holds the open session, the error and
 * toast messages, and the operations tray. The tray subscribes to each operation handle as it
 * arrives, and when a handle's state or title changes it re-raises the tray's derived properties.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Library;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Valdetec.Core.Devices;
using Valdetec.Core.Secrets;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services.DeviceSupport;
using Valdetec.Infrastructure.Library;
using Valdetec.Infrastructure.Storage;
using Valdetec.Devices;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Opens, reads and saves backups.</summary>
public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    public ObservableCollection<BackupItemViewModel> Sidebar { get; } = [];

    /// <summary>
    /// Changing the session raises every view flag that depends on it and re-queries
    /// CloseBackupCommand. This is how the window switches between the welcome and session views
    /// when a backup opens or closes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSession)), NotifyPropertyChangedFor(nameof(WindowTitle)),
     NotifyPropertyChangedFor(nameof(ShowSession)), NotifyPropertyChangedFor(nameof(ShowWelcome)),
        NotifyPropertyChangedFor(nameof(ShowSidebar)), NotifyPropertyChangedFor(nameof(ShowReadOnlyBadge)),
     NotifyCanExecuteChangedFor(nameof(CloseBackupCommand))]
    public partial BackupSessionViewModel? Session { get; set; }

    [ObservableProperty]
    public partial BackupItemViewModel? SelectedBackup { get; set; }

    /// <summary>Which backup folders are being written right now, compared ignoring case.</summary>
    private readonly HashSet<string> _writingBackupFolders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These timing values are internal and settable, so code in the same assembly can shorten
    /// them. Polling every 10 seconds across a 15-minute window comes to at most 90 checks.
    /// </summary>
    internal TimeSpan ReconnectWindow { get; set; } = TimeSpan.FromMinutes(15);
    internal TimeSpan ReconnectPollInterval { get; set; } = TimeSpan.FromSeconds(10);
    internal TimeSpan AutomaticPasscodeWait { get; set; } = TimeSpan.FromMinutes(10);
    private readonly PendingEncryptionChecks _encryptionChecks = new();

    public ShellViewModel(
        IBackupLocator locator,
        IBackupSessionFactory sessions,
        IPasswordStore passwords,
        IUsbmuxdProbe usbmuxd,
        IOperationTracker operations,
        IDialogHost dialogs,
        SettingsStore settings,
        Func<Task<string?>> pickFolder,
        Func<string, Task> revealInExplorer,
        IDeviceMonitor? deviceMonitor = null,
        IDeviceConnector? deviceConnector = null,
        IAppleDeviceSupportInstaller? appleDeviceSupportInstaller = null,
        ManagedBackupLibraryService? managedLibrary = null,
        IBackupLibrary? backupLibrary = null,
        IIntegrityVerifier? integrityVerifier = null,
        IRepairService? repairService = null,
        IArchiveService? archiveService = null,
        IBackupComparisonService? comparisonService = null,
        IBackupComparisonExporter? comparisonExporter = null,
        IScheduleStore? scheduleStore = null,
        LibraryWriteCoordinator? libraryWriteCoordinator = null,
        string? libraryStoragePath = null,
        string? libraryStartupWarning = null,
        Func<Task<string?>>? pickArchive = null,
        IUpdateService? updateService = null,
        Func<Uri, Task>? openUri = null,
        BackupHostServices? host = null,
        ICloudPhotos? icloud = null,
        Func<SaveFileRequest, Task<string?>>? pickSaveFile = null,
        IRestoreWorkflow? restoreWorkflow = null)
    {
        // Only deviceConnector among the optional services is kept as a field here. The others are
        // either used only during construction or handed on to child view models.
        _locator = locator;
        _sessions = sessions;
        _passwords = passwords;
        _operations = operations;
        _dialogs = dialogs;
        _settings = settings;
        _connector = deviceConnector;
        _pickFolder = pickFolder;
        _pickSaveFile = pickSaveFile;
        _revealInExplorer = revealInExplorer;
        _managedLibrary = managedLibrary;
        _scheduleStore = scheduleStore;
        // A null host becomes BackupHostServices.None, so later calls such as _host.Clock in
        // SaveNotSavedListAsync need no null check.
        _host = host ?? BackupHostServices.None;

        // Welcome is created first because Settings, Tidying, the session services and the restore
        // launcher all reach into it.
        Welcome = new WelcomeViewModel(locator, usbmuxd, OpenBackupAsync, pickFolder, settings);
        BackgroundWork = CreateBackgroundWork();
        Theme = new ThemeViewModel(settings);
        // Library counts are computed once, here. The confirm delegate shows a non-destructive
        // ConfirmDialogViewModel and returns its bool, resuming on the UI context.
        Settings = new SettingsViewModel(settings, locator, Theme, pickFolder, revealInExplorer, Welcome.RefreshAsync, null,
            libraryStoragePath, libraryStartupWarning, updateService, openUri,
            SettingsViewModel.CountLibrary(backupLibrary, scheduleStore),
            async (title, message, confirmLabel) => await dialogs
                .ShowAsync<bool>(new ConfirmDialogViewModel(title, message, confirmLabel, false, "Keep current library"))
                .ConfigureAwait(true));
        // The recycler's location delegate is evaluated on each call. It prefers the fixed
        // libraryStoragePath and otherwise reads the current resolved managed library location, so
        // a later settings change is picked up.
        Welcome.Tidying = new BackupTidying(revealInExplorer, dialogs,
            new BackupRecycler(WindowsRecycleBin.Instance, BackupFolderBusy,
                () => libraryStoragePath ?? settings.ResolvedManagedLibraryLocation),
            Settings.RefreshLocations);

        // Without an iCloud service, ICloudFetch stays null, and so does the ICloud member of the
        // session services.
        if (icloud is not null)
        {
            // The destination is read through a lambda rather than captured as a value, so a
            // changed backup destination applies to later fetches.
            ICloudFetch = new ICloudFetchFlow(icloud, dialogs, pickFolder, operations, ShowToast, revealInExplorer,
                () => settings.ResolvedBackupDestination)
            {
                Host = _host,
                OpenBackup = IngestBackupAsync,
            };
            Settings.ICloud = new ICloudSettingsViewModel(ICloudFetch, Settings);
            Welcome.ICloudLibrary = ICloudFetch.Library;
        }

        // Both save delegates go through ExtractAsync. SaveWithUnavailable passes no file name,
        // while SaveNamed wraps its single entry in a one-item list, passes the name, and sends no
        // unavailable list or taken dates.
        _sessionServices = DemoEdition.Restrict(new SessionServices(operations, pickFolder, ShowToast, revealInExplorer)
        {
            SaveWithUnavailable = (owner, entries, unavailable, takenDates) =>
                ExtractAsync(owner, entries, unavailable, null, takenDates),
            SaveNamed = (owner, entry, name) => ExtractAsync(owner, [entry], null, name, null),
            ICloud = ICloudFetch,
            Dialogs = dialogs,
            PickSaveFile = pickSaveFile,
            Settings = settings,
            KnownBackups = () => Welcome.PresentRows,
            Tidying = Welcome.Tidying,
            BackupMoved = Welcome.ForgetMoved,
            OpenWebAddress = openUri,
        });

        // ReadOnlyObservableCollection implements CollectionChanged only explicitly, hence the
        // cast to INotifyCollectionChanged.
        Operations = operations.Operations;
        ((INotifyCollectionChanged)Operations).CollectionChanged += OnOperationsChanged;

        // When pickArchive is missing, a picker that always yields null stands in, which behaves
        // as if no archive was chosen.
        if (managedLibrary is not null && backupLibrary is not null && integrityVerifier is not null
            && repairService is not null && archiveService is not null && comparisonService is not null
            && comparisonExporter is not null && scheduleStore is not null && libraryWriteCoordinator is not null
            && libraryStoragePath is not null)
        {
            Library = new ManagedLibraryViewModel(backupLibrary, managedLibrary, integrityVerifier, repairService,
                archiveService, comparisonService, comparisonExporter, scheduleStore, libraryWriteCoordinator,
                libraryStoragePath, operations, dialogs, pickFolder,
                pickArchive ?? (() => Task.FromResult<string?>(null)),
                OpenPathAsync, DemoEdition.ScheduledWorker, ShowToast, ShowError)
            {
                // The message is set only for a portable copy; installed copies get null.
                PickSaveFile = pickSaveFile,
                SchedulesUnavailable = AppDataPaths.IsPortableCopy
                    ? "Scheduled backups need Valdetec installed: this portable copy doesn't add a background task to Windows, so nothing could start it while it's closed. Back up from the iPhone page, or turn on \"Back up automatically when connected\" there."
                    : null,
            };
        }

        if (deviceMonitor is not null && deviceConnector is not null)
        {
            // Devices exists only when both the monitor and the connector are given. OnDeviceReady
            // and BackUpDeviceAsync are passed in so the device page can call back into the shell.
            Devices = new DevicesViewModel(deviceMonitor, deviceConnector, usbmuxd, BackUpDeviceAsync,
                appleDeviceSupportInstaller, settings, OnDeviceReady);
            Devices.PropertyChanged += OnDeviceSelectionChanged;
            Welcome.Devices = Devices;
            // Device setup is offered only when the installer also implements the provisioner
            // interface; a plain installer leaves Welcome.DeviceSetup unset.
            if (appleDeviceSupportInstaller is IAppleDeviceSupportProvisioner provisioner)
            {
                Welcome.DeviceSetup = new DeviceSupportSetupViewModel(provisioner, Devices, openUri);
            }
            // Runs after Devices and Welcome.Devices are assigned.
            AttachEncryptionCards();
        }

        // The restore launcher exists only where the composition root hands in the workflow; the
        // device-changes switch is its gate.
        if (restoreWorkflow is not null)
        {
            // The restore services read Devices, the welcome rows and the session descriptor
            // through lambdas, so each call sees current values. The toast callback sets
            // ToastIsGood before Toast, so ToastSymbol already matches by the time the new text is
            // announced.
            _restore = new RestoreLauncherViewModel(restoreWorkflow, new RestoreShellServices(settings, Settings.DeviceChanges,
                operations, dialogs, passwords, _host, () => Devices,
                () => [.. Welcome.Backups.Select(row => row.Descriptor)], () => Session?.Descriptor,
                (text, good) => { ToastIsGood = good; Toast = text; }, (message, detail) => { Error = message; ErrorDetail = detail; },
                () => IsOperationsOpen = true, Welcome.RefreshAsync));
        }
    }

    /// <summary>The restore launcher the Overview, the library and the device page reach; null without a workflow.</summary>
    public RestoreLauncherViewModel? RestoreFlow => _restore;

    /// <summary>The banner of a restore that did not finish, found at start; null when there is none.</summary>
    public RestoreInterruptionViewModel? RestoreInterruption => _restoreInterruption;

    /// <summary>
    /// A portable copy gets the no-op registration; installed copies get the Windows one.
    /// </summary>
    private static IScheduledWorkerRegistration ScheduledWorker => AppDataPaths.IsPortableCopy
        ? NoScheduledWorkerRegistration.Instance
        : WindowsScheduledWorkerRegistration.Instance;

    public WelcomeViewModel Welcome { get; }
    public ThemeViewModel Theme { get; }
    public SettingsViewModel Settings { get; }
    public ICloudFetchFlow? ICloudFetch { get; }
    // Non-null only when the managed backup library is wired in — the constructor's guard requires the
    // whole set.
    public ManagedLibraryViewModel? Library { get; }
    public bool HasLibrary => Library is not null;
    public DevicesViewModel? Devices { get; }
    // Same treatment as HasLibrary: devices show only when both the monitor and the connector are wired.
    public bool HasDeviceSupport => Devices is not null;
    /// <summary>Every operation started this session, running or finished — the shell's tray.</summary>
    public ReadOnlyObservableCollection<OperationHandle> Operations { get; }

    /// <summary>
    /// Changing Error re-evaluates HasNotSavedList and the save command's can-execute state.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNotSavedList)), NotifyCanExecuteChangedFor(nameof(SaveNotSavedListCommand))]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial string? ErrorDetail { get; set; }

    /// <summary>
    /// This is true only while the error shown is exactly the message stored with the not-saved
    /// list. Replacing that error with any other text, or clearing it, hides the list button and
    /// disables the command.
    /// </summary>
    public bool HasNotSavedList => _notSaved is not null && Error is not null && Error == _notSavedMessage;

    [RelayCommand(CanExecute = nameof(HasNotSavedList))]
    private async Task SaveNotSavedListAsync()
    {
        // The list is read once, before any await, so the file written is the list that was on
        // offer when the command ran; the condition is checked again because the command can be
        // invoked directly.
        var result = _notSaved;
        if (result is null || !HasNotSavedList)
        {
            return;
        }
        var path = await SaveAs.PickAsync(
            SaveFileRequest.Csv("Save the list of files not saved", NotSavedList.Name(_host.Clock.GetLocalNow())),
            _pickSaveFile, _pickFolder).ConfigureAwait(true);
        // A null path means the picker was cancelled, so nothing is written and no toast is shown.
        if (path is null)
        {
            return;
        }
        try
        {
            // The write is not cancellable. IO and access failures turn into a red toast, and any
            // other exception propagates.
            await SaveAs.WriteAsync(path, fresh => NotSavedList.WriteAsync(fresh, result, CancellationToken.None)).ConfigureAwait(true);
            ShowToast($"Saved the list as {Path.GetFileName(path)} in {Path.GetDirectoryName(path)}.", true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowToast("The list could not be saved there. Choose another place.", false);
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToastSymbol))]
    public partial string? Toast { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToastSymbol))]
    public partial bool ToastIsGood { get; set; }

    public Symbol ToastSymbol => ToastIsGood ? Symbol.CheckmarkCircle : Symbol.ErrorCircle;

    [RelayCommand]
    private void ToggleSettings()
    {
        // Toggling settings always closes the operations tray first.
        IsOperationsOpen = false;
        IsSettingsOpen = !IsSettingsOpen;
    }

    [RelayCommand]
    private void CloseSettings() => IsSettingsOpen = false;
    [ObservableProperty] public partial bool IsSettingsOpen { get; set; }
    [ObservableProperty] public partial bool IsOperationsOpen { get; set; }

    public bool HasOperations => Operations.Count > 0;

    public bool AnyOperationRunning => Operations.Any(o => o.IsRunning);

    /// <summary>
    /// The first running operation leads. When none is running it falls back to the first entry,
    /// and it is null when the tray is empty.
    /// </summary>
    public OperationHandle? LeadOperation => Operations.FirstOrDefault(o => o.IsRunning) ?? Operations.FirstOrDefault();

    /// <summary>
    /// With 0 running and 1 finished this gives "1 finished". With 0 running and 4 finished, the
    /// count comes from SizeFormat.Count plus " finished". With exactly 1 running, it shows that
    /// operation's title, or "Working" if there is none. With 3 running, it shows the formatted
    /// count plus " things running".
    /// </summary>
    public string OperationsSummary
    {
        get
        {
            var active = Operations.Count(o => o.IsRunning);
            var finished = Operations.Count - active;
            if (active == 0)
            {
                return finished == 1 ? "1 finished" : $"{SizeFormat.Count(finished)} finished";
            }
            return active == 1 ? LeadOperation?.Title ?? "Working" : $"{SizeFormat.Count(active)} things running";
        }
    }

    [RelayCommand]
    private void ToggleOperations()
    {
        IsOperationsOpen = !IsOperationsOpen;
    }

    // A handle may change phase after it lands here, and the collection says nothing when it does, so
    // each one reports its own change — the tray's summary is recomputed from whatever it holds.
    private void OnOperationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Handles that arrive are subscribed, and handles that leave are unsubscribed, so a
        // removed handle no longer raises tray updates.
        foreach (var handle in e.NewItems?.OfType<OperationHandle>() ?? [])
        {
            handle.PropertyChanged += OnOperationStateChanged;
        }
        foreach (var handle in e.OldItems?.OfType<OperationHandle>() ?? [])
        {
            handle.PropertyChanged -= OnOperationStateChanged;
        }
        RefreshOperationsSummary();
        // An empty tray closes its panel, so it is not left open with nothing to show.
        if (Operations.Count == 0)
        {
            IsOperationsOpen = false;
        }
    }

    private void OnOperationStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only state and title feed the tray summary, so other property changes are ignored.
        if (e.PropertyName is nameof(OperationHandle.State) or nameof(OperationHandle.Title))
        {
            RefreshOperationsSummary();
        }
    }

    private void RefreshOperationsSummary()
    {
        // These four properties are computed on every read and hold no stored value, so raising
        // their change notifications is all a refresh needs.
        OnPropertyChanged(nameof(HasOperations));
        OnPropertyChanged(nameof(AnyOperationRunning));
        OnPropertyChanged(nameof(LeadOperation));
        OnPropertyChanged(nameof(OperationsSummary));
    }

    public bool HasSession => Session is not null;

    /// <summary>
    /// Lock object paired with _catalogWork, because List&lt;T&gt; is not safe for concurrent
    /// writers.
    /// </summary>
    private readonly object _catalogWorkSync = new();
    private readonly List<Task> _catalogWork = [];
}
