/*
 * Starts the desktop application and tears it down. On framework start it resolves the data
 * folders, sets up Serilog logging and loads settings. It may then move the library to the
 * location Settings chose, and it sweeps leftover scratch folders on a background task. Next it
 * creates the main window, composes the services into a Microsoft dependency injection container,
 * binds the resolved shell view model to the window, and posts the shell's asynchronous start to
 * the UI thread. Shutdown can arrive through the desktop Exit event, Dispose or process exit; the
 * shell is disposed first, then the service provider once, each within a time budget, before the
 * log is flushed.
 */
using System.Globalization;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Valdetec.Core.Backups;
using Valdetec.Core.Devices;
using Valdetec.Core.Library;
using Valdetec.Core.Secrets;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.DeviceSupport;
using Valdetec.Desktop.ViewModels;
using Valdetec.Devices;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Crypto;
using Valdetec.Infrastructure.Devices;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Library;
using Valdetec.Infrastructure.Security;
using Valdetec.Infrastructure.Secrets;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Storage;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;

namespace Valdetec.Desktop;

/// <summary>
/// The composition root: the only place that knows which service implements
/// which abstraction.
/// </summary>
public sealed partial class App : Application, IDisposable
{
    /// <summary>
    /// Checked in InitializeShellAsync; when present among the arguments, the welcome screen's
    /// device setup starts its first-run flow.
    /// </summary>
    internal const string SetupDeviceSupportArgument = "--setup-device-support";

    /// <summary>
    /// Default wait for each asynchronous disposal at shutdown before it is abandoned and logged;
    /// both the shell and the service provider get this budget unless a caller passes another.
    /// </summary>
    private static readonly TimeSpan ShutdownBudget = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Owned by this instance and taken out with Interlocked.Exchange during cleanup, so only one
    /// caller ever disposes it.
    /// </summary>
    private ServiceProvider? _services;
    private ShellViewModel? _shell;
    private NotificationAreaIcon? _tray;
    private ExitRequestSignal? _exitRequests;
    /// <summary>
    /// 0 until Cleanup begins and 1 afterwards; swapping it with Interlocked.Exchange lets only the
    /// first caller through.
    /// </summary>
    private int _cleanupStarted;

    public override void Initialize()
    {
        // Loading App.axaml brings in the Fluent theme and the application's own
        // resources and styles. Marking both sides of the load keeps the cost of
        // the styles apart from the platform start.
        StartupTimeline.Mark("platform");
        AvaloniaXamlLoader.Load(this);
        StartupTimeline.Mark("styles");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        StartupTimeline.Mark("framework-init");
        // The variable's value, or null when unset, is handed to AppDataPaths as the root; the
        // folders are created before logging because the log file is written under paths.Logs.
        var paths = new AppDataPaths(Environment.GetEnvironmentVariable("VALDETEC_DATA_ROOT"));
        paths.EnsureCreated();

        // Logging first, everything after depends on being able to report.
        ConfigureLogging(paths);
        StartupTimeline.Mark("ready-to-show");

        var settings = SettingsStore.Load(paths.SettingsFile);
        // The library is where Settings last chose; a change there takes effect at the next start.
        if (settings.ManagedLibraryLocation is { Length: > 0 } library)
        {
            // The root stays the same, so settings and logs stay put, while the library moves to
            // the chosen folder; EnsureCreated runs again so that folder exists too.
            paths = new AppDataPaths(paths.Root, library);
            paths.EnsureCreated();
        }
        settings.ApplyStartupHardening();
        // A null result means the previous session's scratch folders could not be checked; that
        // null later becomes the toast notice.
        var previousScratchSession = ScratchRegistry.AdoptOrphans(paths.Scratch);
        var leftovers = ScratchSweeper.Peek(previousScratchSession);
        // Only the sweep itself runs in the background, so the window is not held up by deleting
        // folders; the task is not awaited, and its errors are handled inside it.
        _ = Task.Run(() =>
        {
            try
            {
                var swept = ScratchSweeper.Sweep(leftovers);
                Log.Information(
                    "Startup sweep reclaimed {Reclaimed} scratch folders, {Live} still in use.",
                    swept.Reclaimed,
                    swept.StillLive);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Folders that are still locked are left to the next start.
                Log.Warning(ex, "Startup sweep could not finish; the next start retries.");
            }
        });
        StartupTimeline.Mark("scratch-sweep");

        // The window comes first: its dialog host and pickers are what the shell is given.
        var window = new MainWindow();
        // The services are built after the window exists because BuildServices registers the
        // window's dialog host and its picker methods.
        _services = BuildServices(paths, settings, window);
        StartupTimeline.Mark("service-composition");
        // Installed after composition; the handlers read _shell, which stays null until the next
        // lines, so a UI-thread error before then is only logged.
        InstallCrashHandlers();

        var shell = _services.GetRequiredService<ShellViewModel>();
        _shell = shell;

        window.Bind(shell);
        StartupTimeline.Mark("window-created");
        // Opened fires once the window is shown; the handler records the first-frame mark and may
        // end a probe run.
        window.Opened += OnFirstFramePainted;

        // Only the classic desktop lifetime gets a main window, the teardown hook and the tray;
        // under any other lifetime the window is bound but not assigned here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = window;
            AttachTeardown(desktop, TearDown);
            // The tray is tried only when LongRunningService.TryStart succeeds, and TryInstall can
            // still yield null; window.Tray is assigned either way, so the window sees null when
            // there is no tray.
            _tray = LongRunningService.TryStart() ? NotificationAreaIcon.TryInstall(shell, () => window) : null;
            window.Tray = _tray;
        }

        // Post queues the call on the UI thread, where window methods must run; nothing is
        // listened for when Program.Instance is null.
        Program.Instance?.Listen(() => Dispatcher.UIThread.Post(window.BringToFront));
        // The returned listener is kept so TearDown can dispose it.
        _exitRequests = ExitRequestSignal.Listen(() => Dispatcher.UIThread.Post(window.RequestExit));
        // Process exit also reaches Cleanup; the _cleanupStarted guard makes any repeat a no-op.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Cleanup();

        var libraryUnavailableNotice = previousScratchSession is not null
            ? null
            : "Startup could not check private library workspaces left by a previous session. New workspaces still stay out of the backup folder.";
        var args = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args;
        // Posted rather than awaited, so this method returns and the framework can show the window
        // before the shell finishes initializing.
        Dispatcher.UIThread.Post(() => InitializeShellAsync(shell, libraryUnavailableNotice, args));

        base.OnFrameworkInitializationCompleted();
        StartupTimeline.Mark("framework-complete");
    }

    /// <summary>
    /// Runs on the UI thread after the window is bound, in this order: shell initialization, an
    /// optional folder to open, the optional device setup, then the notice.
    /// </summary>
    private static async Task InitializeShellAsync(ShellViewModel shell, string? libraryUnavailableNotice, string[]? args)
    {
        await shell.InitializeAsync();
        // A backup folder named on the command line is opened once the shell is ready.
        if (args?.FirstOrDefault(arg => !arg.StartsWith("--", StringComparison.Ordinal)) is { } folder)
        {
            await shell.OpenPathAsync(Path.GetFullPath(folder));
        }
        // The installer's first start asks for Apple's device support to be set up.
        if (args?.Contains(SetupDeviceSupportArgument, StringComparer.Ordinal) == true)
        {
            shell.Welcome.DeviceSetup?.BeginFirstRun();
        }
        // The notice only shows when nothing set a toast during initialization or opening, so it
        // never replaces another message.
        if (libraryUnavailableNotice is not null && shell.Toast is null)
        {
            // Marks the notice as not a success before its text is set.
            shell.ToastIsGood = false;
            shell.Toast = libraryUnavailableNotice;
        }
    }

    /// <summary>
    /// Last resort: anything that still reaches here is logged, and errors on the
    /// window are turned into a plain message. Valdetec must never just disappear mid-backup.
    /// </summary>
    private void InstallCrashHandlers()
    {
        // Setting Handled stops the dispatcher from rethrowing, so the application keeps running;
        // the shell shows the error only once it has been assigned.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Error(e.Exception, "An unexpected error reached the window; Valdetec kept running.");
            e.Handled = true;
            _shell?.ShowUnexpectedError(e.Exception);
        };
        // SetObserved keeps a faulted task that nobody awaited from escalating to a process crash.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Warning(e.Exception, "A background task failed without being observed.");
            e.SetObserved();
        };
        // This event cannot prevent termination; it records the error and flushes Serilog so the
        // entry reaches the file before the process ends.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Fatal(e.ExceptionObject as Exception, "Valdetec stopped because of an unexpected error.");
            Log.CloseAndFlush();
        };
    }

    /// <summary>
    /// Records the startup timeline once the window has opened. When a probe path
    /// is set, the probe is written shortly afterwards and the application shuts down.
    /// </summary>
    private void OnFirstFramePainted(object? sender, EventArgs e)
    {
        StartupTimeline.Mark("first-frame");
        Log.Information("Startup timeline: {Timeline}", StartupTimeline.Describe());
        // Without a probe path, only the timeline is logged and the application runs normally.
        if (StartupTimeline.ProbePath is null)
            return;

        // After 750 ms on the UI thread the probe is written and the desktop lifetime shuts down,
        // which raises Exit and so runs TearDown.
        DispatcherTimer.RunOnce(() =>
        {
            StartupTimeline.WriteProbe();
            (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }, TimeSpan.FromMilliseconds(750));
    }

    /// <summary>
    /// Every registration is a singleton, built lazily on first resolve and shared. Disposing the
    /// provider disposes the disposable services it created, but not the instances passed in
    /// directly, such as paths, settings and the window's dialog host.
    /// </summary>
    internal static ServiceProvider BuildServices(AppDataPaths paths, SettingsStore settings, MainWindow window)
    {
        var services = new ServiceCollection();
        // Routes Microsoft.Extensions.Logging through the static Serilog logger configured
        // earlier, so the ILoggerFactory given to UsbmuxDeviceConnector writes to the same log.
        services.AddLogging(builder => builder.AddSerilog());

        services.AddSingleton(paths);
        services.AddSingleton(settings);
        services.AddSingleton<IndexCacheStore>();
        services.AddSingleton<IBackupMetadataReader, BackupMetadataReader>();
        services.AddSingleton<IBackupLocator, BackupLocator>();

        // One unlock-key cache, shared by the password store.
        services.AddSingleton(_ => new UnlockKeyCache(Path.Combine(paths.Secrets, "unlock")));
        // ActivatorUtilities builds the factory from the container, and DemoEdition.Restrict wraps
        // it before any consumer receives it.
        services.AddSingleton<IBackupSessionFactory>(provider => DemoEdition.Restrict(
            ActivatorUtilities.CreateInstance<BackupSessionFactory>(provider)));
        services.AddSingleton<IUsbmuxdProbe, UsbmuxdProbe>();
        services.AddSingleton<IAppleDeviceSupportDetector, AppleDeviceSupportDetector>();
        services.AddSingleton<IDeviceSupportProcessRunner, DeviceSupportProcessRunner>();
        // The provisioner is registered under its concrete type, and the installer interface
        // resolves that same registration, so both names yield one instance.
        services.AddSingleton(provider =>
            CreateDeviceSupportProvisioner(provider, paths));
        services.AddSingleton<IAppleDeviceSupportInstaller>(provider =>
            provider.GetRequiredService<AppleDeviceSupportProvisioner>());
        services.AddSingleton<IPasswordStore>(provider => PasswordStore.Create(
            paths, provider.GetRequiredService<UnlockKeyCache>()));
        services.AddSingleton<IOperationTracker, OperationTracker>();
        // The library, comparison cache, schedule store and write coordinator all open the same
        // paths.LibraryCatalog file.
        services.AddSingleton<IBackupLibrary>(_ => new SqliteBackupLibrary(paths.LibraryCatalog));
        services.AddSingleton<IObjectStore>(_ => new ContentAddressedObjectStore(paths.ObjectStore));
        services.AddSingleton<ISnapshotFinalizer, SnapshotFinalizer>();
        services.AddSingleton<ISealedSnapshotViewService, SealedSnapshotViewService>();
        // Cached in the shared library catalog.
        services.AddSingleton<IBackupComparisonSummaryCache>(
            _ => new SqliteBackupComparisonSummaryCache(paths.LibraryCatalog));
        services.AddSingleton<IBackupComparisonService, BackupComparisonService>();
        services.AddSingleton<IBackupComparisonExporter, BackupComparisonExporter>();
        services.AddSingleton<IIntegrityVerifier, SnapshotIntegrityVerifier>();
        services.AddSingleton<IRepairService, SnapshotRepairService>();
        services.AddSingleton<IArchiveService>(provider => new ValdetecArchiveService(
            provider.GetRequiredService<IBackupLibrary>(),
            provider.GetRequiredService<IObjectStore>(),
            paths.Scratch));
        services.AddSingleton<IScheduleStore>(_ => new SqliteScheduleStore(paths.LibraryCatalog));
        services.AddSingleton(_ => new LibraryWriteCoordinator(paths.LibraryCatalog));
        services.AddSingleton<ManagedBackupLibraryService>();
        AddRestore(services, paths, settings);

        // Demo editions and portable copies never check for updates.
        var updates = DemoEdition.ChecksForUpdates && !AppDataPaths.IsPortableCopy
            ? UpdateConfiguration.Load(Path.Combine(AppContext.BaseDirectory, "updates.json"))
            : null;
        // When no update configuration was loaded, the shared DisabledUpdateService stands in, so
        // the shell always receives an update service.
        services.AddSingleton<IUpdateService>(_ => updates is { } update
            ? new SignedUpdateService(update, Path.Combine(paths.Cache, "updates"))
            : DisabledUpdateService.Instance);

        services.AddSingleton<IDeviceMonitor, UsbmuxDeviceMonitor>();
        services.AddSingleton<IDeviceConnector>(provider =>
            new UsbmuxDeviceConnector(Path.Combine(paths.Root, "pairing"), provider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()));

        // iCloud keeps its preferences and session in the data folder; no sign-in service is built.
        services.AddSingleton(_ => new ICloudPhotos(paths.Root, null));

        // The shell's dialogs show in the window, and its pickers are the window's. iCloud is
        // given only where the edition fetches from it, as updates are above.
        services.AddSingleton<IDialogHost>(window.Dialogs);
        // GetRequiredService throws when a type is missing, while GetService returns null, so
        // those parameters accept absence; every one of them is registered above, and only iCloud
        // depends on the edition.
        services.AddSingleton(provider => new ShellViewModel(
            provider.GetRequiredService<IBackupLocator>(),
            provider.GetRequiredService<IBackupSessionFactory>(),
            provider.GetRequiredService<IPasswordStore>(),
            provider.GetRequiredService<IUsbmuxdProbe>(),
            provider.GetRequiredService<IOperationTracker>(),
            provider.GetRequiredService<IDialogHost>(),
            settings,
            window.PickFolderAsync,
            OpenInWindowsAsync,
            provider.GetService<IDeviceMonitor>(),
            provider.GetService<IDeviceConnector>(),
            provider.GetService<IAppleDeviceSupportInstaller>(),
            provider.GetService<ManagedBackupLibraryService>(),
            provider.GetService<IBackupLibrary>(),
            provider.GetService<IIntegrityVerifier>(),
            provider.GetService<IRepairService>(),
            provider.GetService<IArchiveService>(),
            provider.GetService<IBackupComparisonService>(),
            provider.GetService<IBackupComparisonExporter>(),
            provider.GetService<IScheduleStore>(),
            provider.GetService<LibraryWriteCoordinator>(),
            paths.Library,
            pickArchive: window.PickArchiveAsync,
            updateService: provider.GetRequiredService<IUpdateService>(),
            openUri: OpenExternalUriAsync,
            icloud: DemoEdition.FetchesFromICloud ? provider.GetService<ICloudPhotos>() : null,
            pickSaveFile: window.PickSaveFileAsync,
            restoreWorkflow: provider.GetService<IRestoreWorkflow>()));

        return services.BuildServiceProvider();
    }

    private static void AddRestore(
        ServiceCollection services,
        AppDataPaths paths,
        SettingsStore settings)
    {
        // Restore work lives under the library folder: journals in restore/journals, and the
        // folder itself is the workflow's WorkRoot.
        var workRoot = Path.Combine(paths.Library, "restore");

        services.AddSingleton<IRestorePreflightService>(provider => new RestorePreflightService(
            provider.GetRequiredService<IBackupLibrary>(),
            null,
            TimeSpan.FromHours(6),
            null));

        services.AddSingleton<ISelectiveSnapshotDerivationService, SelectiveSnapshotDerivationService>();
        services.AddSingleton<IRestoreJournalFactory>(_ => new RestoreJournalFactory(Path.Combine(
            workRoot, "journals")));
        services.AddSingleton<IRestoreStagingService, RestoreStagingService>();
        services.AddSingleton<IRestoreCoordinator, RestoreCoordinator>();
        services.AddSingleton<IPostRestoreVerificationService, PostRestoreVerificationService>();
        // BackupDestination is a delegate, so the workflow reads the settings value at the moment
        // it is needed rather than at startup.
        services.AddSingleton(_ => new RestoreWorkflowOptions
        {
            WorkRoot = workRoot,
            BackupDestination = () => settings.ResolvedBackupDestination
        });
        services.AddSingleton<IRestoreWorkflow, RestoreWorkflowService>();
    }

    private static AppleDeviceSupportProvisioner CreateDeviceSupportProvisioner(
        IServiceProvider provider,
        AppDataPaths paths)
    {
        var processes = provider.GetRequiredService<IDeviceSupportProcessRunner>();
        // The three providers are handed to the provisioner in this order, each sharing the one
        // process runner.
        var providers = new IDeviceSupportProvider[]
        {
            new StoreAppleDevicesProvider(processes),
            new WingetAppleMobileDeviceSupportProvider(processes),
            // The direct download checks the installer's Authenticode signature.
            new AppleDirectDownloadProvider(
                new AppleInstallerDownloader(),
                new AuthenticodeVerifier(true),
                processes,
                Path.Combine(paths.Cache, "apple-device-support"))
        };
        return new AppleDeviceSupportProvisioner(
            provider.GetRequiredService<IAppleDeviceSupportDetector>(),
            provider.GetRequiredService<IUsbmuxdProbe>(),
            providers,
            processes);
    }

    /// <summary>
    /// VALDETEC_LOG_LEVEL is compared case-insensitively, so "Debug" also works; any other value,
    /// or none, gives Information.
    /// </summary>
    private static void ConfigureLogging(AppDataPaths paths)
    {
        // VALDETEC_LOG_LEVEL exists solely for diagnosing a runtime defect without
        // a rebuild. Day to day the level stays at Information.
        var level = string.Equals(Environment.GetEnvironmentVariable("VALDETEC_LOG_LEVEL"), "debug",
            StringComparison.OrdinalIgnoreCase)
            ? new LoggerConfiguration().MinimumLevel.Debug()
            : new LoggerConfiguration().MinimumLevel.Information();

        // Serilog adds the roll period to "app-.log", and rolls again past 10 * 1024 * 1024 =
        // 10,485,760 bytes. It keeps seven files, and the invariant culture keeps numbers and
        // times identical across locales.
        Log.Logger = level
            .WriteTo.File(Path.Combine(paths.Logs, "app-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: CultureInfo.InvariantCulture)
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: CultureInfo.InvariantCulture)
            .CreateLogger();
    }

    /// <summary>
    /// Folders open in Explorer on Windows and through shell execution elsewhere; files open
    /// through shell execution after the launch check; a missing path is only logged.
    /// Win32Exception from a failed launch is logged rather than thrown; an empty or null path
    /// throws.
    /// </summary>
    internal static async Task OpenInWindowsAsync(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        try
        {
            if (Directory.Exists(path) && !OperatingSystem.IsWindows())
            {
                // Without Explorer, the system's own file manager is asked to open the folder.
                using var opener = Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            else if (Directory.Exists(path))
            {
                using var opener = new Process();
                opener.StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "explorer.exe"),
                    // Explorer opens the folder directly; no shell verb runs.
                    Arguments = "\"" + Path.TrimEndingDirectorySeparator(path) + "\"",
                    UseShellExecute = false
                };
                opener.Start();
            }
            else if (File.Exists(path))
            {
                // Only the file name is checked, so a file refused by the policy is never handed
                // to shell execution.
                if (ShellLaunchPolicy.IsDangerous(Path.GetFileName(path)))
                {
                    Log.Warning("Refused to open a program, script or shortcut copied from a backup.");
                    return;
                }
                using var opener = new Process();
                opener.StartInfo = new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                };
                opener.Start();
            }
            else
            {
                Log.Warning("There was nothing to open: the folder or file no longer exists.");
            }
        }
        catch (Win32Exception ex)
        {
            Log.Warning(ex, "Windows could not open the folder or file.");
        }
        // All the work above is synchronous; the await only lets the method keep the Task
        // signature the shell's delegate expects.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>Opens only absolute http and https links.</summary>
    private static async Task OpenExternalUriAsync(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Relative links and other schemes, such as file or mailto, are refused; only absolute
        // http and https addresses reach shell execution.
        if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            Log.Warning("Refused to open a link that is not a web address.");
            return;
        }

        try
        {
            using var opener = new Process();
            opener.StartInfo = new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            };
            opener.Start();
        }
        catch (Win32Exception ex)
        {
            Log.Warning(ex, "The web page could not be opened.");
        }
        await Task.CompletedTask.ConfigureAwait(false);
    }

    internal static void AttachTeardown(IClassicDesktopStyleApplicationLifetime desktop, Action teardown)
    {
        ArgumentNullException.ThrowIfNull(desktop);
        ArgumentNullException.ThrowIfNull(teardown);
        // Exit fires when the desktop lifetime ends, so teardown runs once per lifetime rather
        // than per window close.
        desktop.Exit += (_, _) => teardown();
    }

    private void TearDown()
    {
        // Each field is swapped to null before use, so a repeated call finds nothing left to
        // dispose.
        var exitRequests = Interlocked.Exchange(ref _exitRequests, null);
        exitRequests?.Dispose();
        var tray = Interlocked.Exchange(ref _tray, null);
        tray?.Dispose();

        // The active session closes before the services it depends on.
        var shell = Interlocked.Exchange(ref _shell, null);
        if (shell is not null)
        {
            // If the shell takes longer than the budget, WaitForShutdown logs it and teardown
            // moves on without cancelling the disposal.
            WaitForShutdown(() => shell.DisposeAsync().AsTask(), "the active backup session");
        }

        Cleanup();
    }

    /// <summary>
    /// Dispose goes straight to Cleanup, so it releases only the service provider and the log, not
    /// the shell or tray.
    /// </summary>
    public void Dispose() => Cleanup();

    private void Cleanup()
    {
        // Exit and Dispose may both arrive; the service provider is disposed once.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) != 0)
        {
            return;
        }

        var services = Interlocked.Exchange(ref _services, null);
        TryDisposeServiceProvider(services, ShutdownBudget);
        Log.CloseAndFlush();
    }

    /// <summary>
    /// Returns true when there is nothing to dispose or disposal finished within the budget, and
    /// false on timeout or a caught failure.
    /// </summary>
    internal static bool TryDisposeServiceProvider(ServiceProvider? services, TimeSpan budget)
    {
        if (services is null)
            return true;

        return WaitForShutdown(() => services.DisposeAsync().AsTask(), "application services", budget);
    }

    private static bool WaitForShutdown(
        Func<Task> cleanupFactory,
        string component,
        TimeSpan? budget = null)
    {
        try
        {
            var cleanup = cleanupFactory();
            // Wait blocks the calling thread for up to the budget; a faulted disposal arrives as
            // an AggregateException and is caught below.
            if (cleanup.Wait(budget ?? ShutdownBudget))
                return true;

            Log.Warning("Shutdown left {Component} for startup recovery after exceeding the cleanup budget.", component);
            return false;
        }
        catch (Exception ex) when (ex is AggregateException
            or OperationCanceledException
            or InvalidOperationException
            or IOException
            or UnauthorizedAccessException)
        {
            // These failures are logged and reported as false, so shutdown continues with the next
            // step.
            Log.Warning(ex, "Shutdown could not finish cleaning up {Component}.", component);
            return false;
        }
    }
}
