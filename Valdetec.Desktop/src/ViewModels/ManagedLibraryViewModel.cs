/*
 * Backs a backup library page: it loads every snapshot the catalog lists, filters them by search
 * text and trash state, and runs commands on whichever rows the view reports as selected.
 * RefreshAsync pages all snapshots into allSnapshots. ApplyFilter copies the matching ones into
 * Snapshots and clears the selection. SetSelection then recomputes SelectedSnapshot, drops any
 * comparison, re-evaluates every command's CanExecute and starts a storage-use lookup. Adopt,
 * import and repair hold a write lease from LibraryWriteCoordinator while they write, report
 * through an operation handle, and reload the list when they succeed. Schedules are saved to a
 * store, and the background worker registration follows whether any enabled schedule remains.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Library;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Library;
using Microsoft.Data.Sqlite;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class ManagedLibraryViewModel : ViewModelBase
{
    /// <summary>
    /// Shown when IsCatalogBusy matches. Refresh, adopt and import use this text, while saving or
    /// removing a schedule uses its own wording of the same message.
    /// </summary>
    private const string BusyCatalogText = "Valdetec is adding a backup to the library. Try again in a few minutes.";

    /// <summary>
    /// Every row from the last successful RefreshAsync, trashed or not, with tints already
    /// assigned. ApplyFilter rebuilds Snapshots from it, and RefreshSchedulesAsync looks device
    /// names up in it, so it must be filled before schedules are refreshed.
    /// </summary>
    private readonly List<ManagedSnapshotRowViewModel> allSnapshots = [];
    /// <summary>
    /// Copy of the rows the view last passed to SetSelection, in the order given. Commands that act
    /// on one or two rows read selection[0] and selection[1] directly and rely on their CanExecute
    /// predicates for the count.
    /// </summary>
    private readonly List<ManagedSnapshotRowViewModel> selection = [];
    private readonly IBackupLibrary library;
    private readonly ManagedBackupLibraryService managedLibrary;
    private readonly IIntegrityVerifier verifier;
    private readonly IRepairService repairs;
    private readonly IArchiveService archives;
    private readonly IBackupComparisonService comparisons;
    private readonly IBackupComparisonExporter comparisonExporter;
    private readonly IScheduleStore schedules;
    /// <summary>
    /// Hands out async-disposable leases keyed by a name and libraryStoragePath. Adopt and repair
    /// key theirs by the row's device id, and import uses a fixed key.
    /// </summary>
    private readonly LibraryWriteCoordinator writeCoordinator;
    private readonly string libraryStoragePath;
    private readonly IOperationTracker operations;
    private readonly IDialogHost dialogs;
    /// <summary>
    /// Both SaveAs.PickAsync calls receive this alongside PickSaveFile. pickArchive picks the file
    /// ImportArchiveAsync reads, and a null result from it means nothing was chosen.
    /// </summary>
    private readonly Func<Task<string?>> pickFolder;
    private readonly Func<Task<string?>> pickArchive;
    private readonly Func<string, Task> openSource;
    private readonly IScheduledWorkerRegistration scheduledWorker;
    /// <summary>
    /// The bool is true for success messages and false for refusals and busy notes. reportError
    /// gets a caption plus the exception for real failures.
    /// </summary>
    private readonly Action<string, bool> notify;
    private readonly Action<string, Exception> reportError;
    /// <summary>
    /// Token source of the comparison in flight, if any. SetSelection and each new CompareAsync
    /// cancel it, and the run that created it clears the field in its finally only if the field
    /// still points at it.
    /// </summary>
    private CancellationTokenSource? compareCancellation;
    /// <summary>
    /// Token source of the storage-use lookup in flight. It follows the same ownership rule as
    /// compareCancellation: others only cancel it, and only the creating lookup disposes it.
    /// </summary>
    private CancellationTokenSource? storageCancellation;
    /// <summary>
    /// Set after the first successful refresh, so ReconcileWorkerAsync runs at most once for this
    /// view model, not on every reload.
    /// </summary>
    private bool workerReconciled;

    /// <summary>
    /// The most recent lookup task started by LoadStorageUse, or a completed task if none was
    /// started. SetSelection never awaits it, so this is the only handle for waiting on that
    /// lookup.
    /// </summary>
    internal Task StorageLoad { get; private set; } = Task.CompletedTask;

    /// <summary>Explains the background note on a build that can't schedule: the store's reason for
    /// turning itself off. Null means it says the ordinary thing.</summary>
    public string? SchedulesUnavailable { get; init; }

    /// <summary>Replaces the Save file dialog.</summary>
    public Func<SaveFileRequest, Task<string?>>? PickSaveFile { get; init; }

    /// <summary>The background-run sentence, as the page shows it: the portable edition's own
    /// statement instead of the ordinary one.</summary>
    public string BackgroundRunNote => SchedulesUnavailable ?? BackgroundRunText;

    /// <summary>
    /// RefreshAsync and CompareAsync set this true on entry and false in their finally blocks.
    /// </summary>
    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial bool HasSchedules { get; set; }

    /// <summary>
    /// Non-null only when exactly one row is selected, because SetSelection sets it that way.
    /// Changing it also raises ScheduleHeading and CanEditSchedule.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScheduleHeading), nameof(CanEditSchedule))]
    public partial ManagedSnapshotRowViewModel? SelectedSnapshot { get; set; }

    [ObservableProperty]
    public partial string Query { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ShowTrash { get; set; }

    [ObservableProperty]
    public partial string SelectionText { get; set; } = "No backups selected";

    [ObservableProperty]
    public partial string LoadText { get; set; } = "Loading your library…";

    /// <summary>
    /// Holds the progress text while a comparison runs, then the summary line. It is null after a
    /// selection change or a failed comparison.
    /// </summary>
    [ObservableProperty]
    public partial string? ComparisonText { get; set; }
    /// <summary>
    /// Set when EnsureWorkerAsync fails. It is cleared by a successful ensure or a successful
    /// removal.
    /// </summary>
    [ObservableProperty]
    public partial string? WorkerProblem { get; set; }

    /// <summary>
    /// Changing the frequency raises the three visibility flags that decide which schedule inputs
    /// apply.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowScheduleDays), nameof(ShowScheduleDayOfMonth), nameof(ShowScheduleTime))]
    public partial ScheduleFrequency SelectedFrequency { get; set; } = ScheduleFrequency.Daily;

    /// <summary>
    /// Starts at 02:00. AddScheduleAsync stores a null time as midnight through TimeSpan.Zero.
    /// </summary>
    [ObservableProperty]
    public partial TimeSpan? ScheduleTime { get; set; } = new(2, 0, 0);

    /// <summary>
    /// Only stored for Monthly schedules; every other frequency saves null in its place.
    /// </summary>
    [ObservableProperty]
    public partial int ScheduleDayOfMonth { get; set; } = 1;

    [ObservableProperty]
    public partial bool AllowWiFi { get; set; }

    /// <summary>
    /// KeepExplanation is raised with it. OnSelectedKeepChanged puts it back to the default entry
    /// whenever it is set to null.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KeepExplanation))]
    public partial KeepOption SelectedKeep { get; set; }

    /// <summary>
    /// Filtered rows the page lists. It is rebuilt from allSnapshots on every ApplyFilter, never
    /// edited one row at a time.
    /// </summary>
    public ObservableCollection<ManagedSnapshotRowViewModel> Snapshots { get; } = [];
    public ObservableCollection<SnapshotDifferenceRowViewModel> Differences { get; } = [];
    public ObservableCollection<BackupScheduleRowViewModel> ScheduleRows { get; } = [];

    /// <summary>
    /// Choices for the frequency menu, each pairing a ScheduleFrequency with its label.
    /// </summary>
    public IReadOnlyList<FrequencyOption> FrequencyOptions { get; } =
    [
        new(ScheduleFrequency.Hourly, "Every hour"),
        new(ScheduleFrequency.Daily, "Every day"),
        new(ScheduleFrequency.DaysOfWeek, "On the days I choose"),
        new(ScheduleFrequency.Monthly, "Once a month")
    ];

    /// <summary>
    /// A null Value means keep every scheduled backup. The constructor and OnSelectedKeepChanged
    /// call Single on the entry equal to DefaultKeepNewest, so exactly one entry must carry that
    /// value or Single throws.
    /// </summary>
    public IReadOnlyList<KeepOption> KeepOptions { get; } =
    [
        new(null, "Keep all"),
        new(3, "Newest 3"),
        new(DefaultKeepNewest, "Newest 5"),
        new(10, "Newest 10"),
        new(30, "Newest 30")
    ];

    /// <summary>
    /// Stores the services and callbacks as given. The one exception is libraryStoragePath, which
    /// Path.GetFullPath makes absolute before it is passed to each AcquireAsync call. The keep menu
    /// then starts on the default entry.
    /// </summary>
    public ManagedLibraryViewModel(
        IBackupLibrary library,
        ManagedBackupLibraryService managedLibrary,
        IIntegrityVerifier verifier,
        IRepairService repairs,
        IArchiveService archives,
        IBackupComparisonService comparisons,
        IBackupComparisonExporter comparisonExporter,
        IScheduleStore schedules,
        LibraryWriteCoordinator writeCoordinator,
        string libraryStoragePath,
        IOperationTracker operations,
        IDialogHost dialogs,
        Func<Task<string?>> pickFolder,
        Func<Task<string?>> pickArchive,
        Func<string, Task> openSource,
        IScheduledWorkerRegistration scheduledWorker,
        Action<string, bool> notify,
        Action<string, Exception> reportError)
    {
        this.library = library;
        this.managedLibrary = managedLibrary;
        this.verifier = verifier;
        this.repairs = repairs;
        this.archives = archives;
        this.comparisons = comparisons;
        this.comparisonExporter = comparisonExporter;
        this.schedules = schedules;
        this.writeCoordinator = writeCoordinator;
        this.libraryStoragePath = Path.GetFullPath(libraryStoragePath);
        this.operations = operations;
        this.dialogs = dialogs;
        this.pickFolder = pickFolder;
        this.pickArchive = pickArchive;
        this.openSource = openSource;
        this.scheduledWorker = scheduledWorker;
        this.notify = notify;
        this.reportError = reportError;
        // With DefaultKeepNewest at 5 this selects "Newest 5". Setting SelectedKeep here also runs
        // OnSelectedKeepChanged, which does nothing for a non-null value.
        SelectedKeep = KeepOptions.Single(option => option.Value == DefaultKeepNewest);
    }

    public const string BackgroundRunText = "Scheduled backups run in the background while you're signed in to Windows, even when Valdetec is closed.";

    public const string PortableSchedulesText = "Scheduled backups need Valdetec installed: this portable copy doesn't add a background task to "
        + "Windows, so nothing could start it while it's closed. Back up from the iPhone page, or turn on "
        + "\"Back up automatically when connected\" there.";

    /// <summary>
    /// Names the device only for a single non-trashed selection. A trashed row, several rows or no
    /// row all give the plain heading.
    /// </summary>
    public string? ScheduleHeading => SelectedSnapshot is { IsTrashed: false } snapshot
        ? "New schedule for " + snapshot.DeviceName
        : "New schedule";

    /// <summary>
    /// Reads SelectedSnapshot, which is null unless exactly one row is selected. It therefore
    /// matches CanSchedule's rule of one row that is not trashed.
    /// </summary>
    public bool CanEditSchedule => SelectedSnapshot is { IsTrashed: false };

    /// <summary>
    /// Day checkboxes apply to DaysOfWeek and Weekly. Every other frequency hides them.
    /// </summary>
    public bool ShowScheduleDays => SelectedFrequency is ScheduleFrequency.DaysOfWeek
        or ScheduleFrequency.Weekly;

    public bool ShowScheduleDayOfMonth => SelectedFrequency == ScheduleFrequency.Monthly;

    /// <summary>
    /// Hourly hides the time input, but AddScheduleAsync still stores the picker's current time
    /// with the schedule.
    /// </summary>
    public bool ShowScheduleTime => SelectedFrequency != ScheduleFrequency.Hourly;

    /// <summary>
    /// Called by the view whenever its selection changes, and by ApplyFilter with an empty set
    /// after the list is rebuilt. It copies the rows, then resets everything derived from them: the
    /// single-row selection, the count text, any comparison and its shown results, the selection
    /// flags and every command's CanExecute. Last, it starts a storage lookup for the single
    /// selected row.
    /// </summary>
    public void SetSelection(IEnumerable<ManagedSnapshotRowViewModel> selected)
    {
        selection.Clear();
        selection.AddRange(selected);
        // With two rows selected this becomes null, which also drops the device name from
        // ScheduleHeading and makes CanEditSchedule false.
        SelectedSnapshot = selection.Count == 1 ? selection[0] : null;
        // For three rows the text is SizeFormat.Count(3) followed by " backups selected". Zero and
        // one row have fixed wording.
        SelectionText = selection.Count switch
        {
            0 => "No backups selected",
            1 => "1 backup selected",
            _ => SizeFormat.Count(selection.Count) + " backups selected"
        };
        // A comparison belongs to the old selection. Cancelling it makes CompareAsync discard its
        // result, and nulling the field keeps that run's finally from touching whatever replaces
        // it.
        if (compareCancellation is not null)
        {
            compareCancellation.Cancel();
            compareCancellation = null;
        }
        ComparisonText = null;
        Differences.Clear();
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasMultipleSelection));
        // Must come after the selection is updated, because every CanExecute predicate reads
        // selection when asked.
        NotifyCommands();
        // Runs last so the lookup sees the new SelectedSnapshot. A null row only cancels the
        // previous lookup.
        LoadStorageUse(SelectedSnapshot);
    }

    // One check at a time: picking another row cancels the one underway.
    private void LoadStorageUse(ManagedSnapshotRowViewModel? row)
    {
        // Cancels before the early return, so choosing no row or an already-measured row still
        // stops a lookup for the row left behind.
        if (storageCancellation is not null)
        {
            storageCancellation.Cancel();
            storageCancellation = null;
        }
        // Skips three cases: no row, a row whose StorageText is already filled (the row keeps its
        // figure across reselection), and a row that is neither managed nor trashed.
        if (row is null || row.StorageText is not null || (!row.IsManaged && !row.IsTrashed))
        {
            return;
        }
        var cancellation = new CancellationTokenSource();
        storageCancellation = cancellation;
        // The task is stored rather than awaited, so SetSelection stays synchronous.
        StorageLoad = LoadStorageUseAsync(row, cancellation);
    }

    /// <summary>
    /// Asks the managed library for the row's storage use and writes the formatted figure onto the
    /// row itself, so it survives reselection and is skipped next time. A null total, a
    /// cancellation or one of the listed errors leaves StorageText null, which lets a later
    /// selection try again.
    /// </summary>
    private async Task LoadStorageUseAsync(ManagedSnapshotRowViewModel row,
        CancellationTokenSource cancellation)
    {
        try
        {
            var total = await CatalogTask.Run(
                token => managedLibrary.GetStorageUseAsync(row.Id, token),
                cancellation.Token).ConfigureAwait(true);
            // The result can arrive after a newer selection cancelled this lookup. The check keeps
            // a cancelled lookup from writing anything.
            if (total is not null && !cancellation.IsCancellationRequested)
            {
                row.StorageText = ManagedSnapshotRowViewModel.DescribeStorage(total);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Replaced or refreshed under it: nothing to say about a check no
            // one is waiting on.
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or UnauthorizedAccessException or SqliteException)
        {
            // The storage figure simply stays blank.
        }
        finally
        {
            // Clears the field only if it still points at this lookup. If a newer lookup has
            // replaced it, clearing it would leave SetSelection unable to cancel that newer one.
            if (ReferenceEquals(storageCancellation, cancellation))
            {
                storageCancellation = null;
            }
            // Each source is disposed here once, by the lookup that created it. LoadStorageUse
            // only ever cancels sources.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Reloads every snapshot the catalog lists, then rebuilds the filtered list and the schedule
    /// rows and sets the status line. A busy catalog or a read error leaves allSnapshots as it was
    /// and only changes LoadText; the read error is also reported. After the first successful load
    /// it reconciles the background worker once.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        var loaded = false;
        try
        {
            // Runs with CancellationToken.None, so a refresh can't be stopped once started.
            var rows = await CatalogTask.Run(async cancellationToken =>
            {
                // InitializeAsync runs before the listing on every refresh, not only the first.
                await managedLibrary.InitializeAsync(cancellationToken).ConfigureAwait(false);
                var result = new List<ManagedSnapshotRowViewModel>();
                string? cursor = null;
                // Requests pages of up to 1,000 until NextCursor is null. For example, a catalog
                // returning 1,000, then 1,000, then 500 items with a null cursor gives 2,500 rows
                // from three calls.
                do
                {
                    var page = await library.ListSnapshotsAsync(cursor, 1_000, true, cancellationToken).ConfigureAwait(false);
                    result.AddRange(page.Items.Select(item => new ManagedSnapshotRowViewModel(item)));
                    cursor = page.NextCursor;
                } while (cursor is not null);
                return result;
            }, CancellationToken.None).ConfigureAwait(true);
            // Tints are assigned over the full list, before any filtering.
            ManagedSnapshotRowViewModel.AssignTints(rows);
            allSnapshots.Clear();
            allSnapshots.AddRange(rows);
            // ApplyFilter also clears the selection, so nothing is selected after a refresh.
            ApplyFilter();
            // Must follow the allSnapshots update, because schedule rows take their device names
            // from it. An exception here is caught below like a failed load, and loaded stays
            // false.
            await RefreshSchedulesAsync().ConfigureAwait(true);
            // saved counts every non-trashed row, managed or not, while managedCount counts
            // managed rows. For example, 4 rows with 1 trashed and 2 managed give 3 and 2 and take
            // the last branch.
            var saved = allSnapshots.Count(row => !row.IsTrashed);
            var managedCount = allSnapshots.Count(row => row.IsManaged);
            LoadText = allSnapshots.Count == 0
                ? "Nothing here yet. Backups you open or make with Valdetec appear here."
                : managedCount == 0
                    ? SizeFormat.Count(saved, "backup") + " · none saved in the library yet"
                    : SizeFormat.Count(saved, "backup") + " · " + SizeFormat.Count(managedCount) + " saved in the library";
            loaded = true;
        }
        catch (Exception exception) when (IsCatalogBusy(exception))
        {
            LoadText = BusyCatalogText;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or InvalidOperationException or SqliteException)
        {
            LoadText = "Valdetec couldn't read the library. Check that its drive is connected, then select Refresh.";
            reportError("The backup library couldn't be loaded.", exception);
        }
        finally
        {
            IsLoading = false;
        }
        // Runs after the finally, so IsLoading is already false. The flag is set before the await
        // so that a refresh finishing in the meantime does not reconcile a second time.
        if (loaded && !workerReconciled)
        {
            workerReconciled = true;
            await ReconcileWorkerAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// CanOpenSource checks that the source folder exists each time the command is evaluated.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenSource))]
    private async Task OpenSourceAsync()
    {
        await openSource(selection[0].Descriptor.SourceLocation).ConfigureAwait(true);
    }

    /// <summary>
    /// Copies an external backup into the managed library. TryStart returns null while an operation
    /// with the same "adopt:" key is running, so a row can't be adopted twice at once. The copy
    /// runs under a write lease for that device, and the list is reloaded only after a successful
    /// copy.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAdopt))]
    private async Task AdoptAsync()
    {
        var row = selection[0];
        var operation = operations.TryStart("adopt:" + row.Id, "Adding to the library", row.DeviceName);
        if (operation is null)
        {
            notify("That backup is already being added to the library.", false);
            return;
        }
        var added = false;
        using (operation)
        {
            try
            {
                operation.EnterPhase("Copying files into the library (large backups take several minutes)");
                SnapshotFinalizationResult result;
                // The lease is keyed by the row's device id and the library path. await using
                // releases it even if AdoptAsync throws, and before Complete runs.
                await using (var lease = await writeCoordinator
                    .AcquireAsync(row.Descriptor.DeviceId, libraryStoragePath, operation.CancellationToken)
                    .ConfigureAwait(true))
                {
                    // Each progress report carries the file and byte counts copied so far. The
                    // fraction is null and both totals are 0.
                    result = await managedLibrary.AdoptAsync(
                        row.Descriptor,
                        new DirectProgress<(long Files, long Bytes)>(value => operation.Report(new OperationProgress(
                            null, "Copying files into the library (large backups take several minutes)",
                            null, value.Files, 0, value.Bytes, 0))),
                        operation.CancellationToken).ConfigureAwait(true);
                }
                // For example, 1,200 files and 3 GB of new objects read as the counts from
                // SizeFormat.Count and SizeFormat.Bytes, joined by a comma.
                operation.Complete("Added " + row.DeviceName + "'s backup: " + SizeFormat.Count(result.Snapshot.FileCount, "file") + ", " + SizeFormat.Bytes(result.NewObjectBytes) + " of new data.");
                notify(row.DeviceName + "'s backup is now in the library. The original folder wasn't changed.", true);
                added = true;
            }
            catch (OperationCanceledException)
            {
                operation.ReportCancelled("Stopped. The original backup folder wasn't changed.");
            }
            catch (Exception exception) when (IsCatalogBusy(exception))
            {
                operation.Fail(BusyCatalogText);
                notify(BusyCatalogText, false);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or InvalidOperationException or UnauthorizedAccessException or SqliteException)
            {
                operation.Fail(exception.Message);
                reportError("The backup couldn't be added to the library. The original folder wasn't changed.", exception);
            }
        }
        // The refresh runs after the operation handle is disposed, so the reloaded list follows a
        // finished operation.
        if (added)
        {
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyQuickAsync()
    {
        await VerifyAsync(IntegrityLevel.Quick).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyFullAsync()
    {
        await VerifyAsync(IntegrityLevel.Full).ConfigureAwait(true);
    }

    /// <summary>
    /// Checks the selected backups one at a time and stops at the first invalid report. It does
    /// this by throwing InvalidDataException, so the shared catch fails the operation with that
    /// message. ran records whether any check returned, so the list reloads after a failed check
    /// but not when the first check threw or was cancelled.
    /// </summary>
    private async Task VerifyAsync(IntegrityLevel level)
    {
        // Copied into an array because SetSelection can change selection while the awaits below
        // yield to the UI.
        var selected = selection.ToArray();
        var check = level == IntegrityLevel.Quick ? "quick" : "full";
        var ran = false;
        using (var operation = operations.Start(level == IntegrityLevel.Quick ? "Quick check" : "Full check", SelectionText))
        {
            try
            {
                var completed = 0;
                foreach (var row in selected)
                {
                    // Reports the fraction done before this row. With 4 rows, the third row
                    // reports 2 of 4, which is 0.5.
                    operation.Report(new OperationProgress(selected.Length == 0 ? 0 : (double)completed / selected.Length,
                        "Checking " + row.DeviceName + "'s backup", null, completed, selected.Length, 0, 0));
                    var report = await CatalogTask.Run(
                        token => verifier.VerifyAsync(row.Id, level, token),
                        operation.CancellationToken).ConfigureAwait(true);
                    ran = true;
                    if (!report.IsValid)
                    {
                        // For example, 2 issues on one backup give a message naming the device,
                        // the level ("quick" or "full") and SizeFormat.Count(2, "problem").
                        throw new InvalidDataException(row.DeviceName + "'s backup failed its " + check + " check: " + SizeFormat.Count(report.Issues.Count, "problem") + " found.");
                    }
                    completed++;
                }
                // Reached only when every selected backup passed.
                operation.Complete("Checked " + SizeFormat.Count(selected.Length, "backup") + ". No problems found.");
                notify(operation.Summary, true);
            }
            catch (OperationCanceledException)
            {
                operation.ReportCancelled("Check stopped.");
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or InvalidOperationException or UnauthorizedAccessException or SqliteException)
            {
                operation.Fail(exception.Message);
                reportError("A saved backup failed its check. Make a repaired copy to fix it.", exception);
            }
        }
        if (ran)
        {
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(CanArchive))]
    private async Task ArchiveAsync()
    {
        await ExportArchiveAsync(encrypted: false).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanArchive))]
    private async Task ArchiveEncryptedAsync()
    {
        await ExportArchiveAsync(encrypted: true).ConfigureAwait(true);
    }

    // Asks for a destination first, then - encrypted only - for the password.
    private async Task ExportArchiveAsync(bool encrypted)
    {
        // The row is read before any await, so a selection change while the dialogs are open
        // doesn't change which backup is exported.
        var row = selection[0];
        // The suggested name is stamped with the device name and creation time. Encrypted exports
        // use the .valdetec.enc extension and plain ones use .valdetec.
        var destination = await SaveAs.PickAsync(
            new SaveFileRequest(
                encrypted ? "Save as encrypted archive" : "Save as archive",
                SaveNames.Stamped(row.DeviceName + " backup", row.Descriptor.CreatedAt),
                encrypted ? ".valdetec.enc" : ".valdetec",
                encrypted ? "Encrypted Valdetec archive" : "Valdetec archive"),
            PickSaveFile, pickFolder).ConfigureAwait(true);
        // Null means no destination was chosen. Nothing has started yet, so there is nothing to
        // cancel or clean up.
        if (destination is null)
        {
            return;
        }
        // Declared outside the try so the finally can clear the password whether the export
        // succeeds, is cancelled or fails.
        char[]? secret = null;
        OperationHandle? operation = null;
        try
        {
            if (encrypted)
            {
                secret = await dialogs.ShowAsync<char[]>(new ArchivePasswordDialogViewModel(
                    ArchivePasswordPurpose.ProtectExport)).ConfigureAwait(true);
                // A dismissed password dialog returns before any operation starts. The finally
                // still runs but has nothing to dispose or clear.
                if (secret is null)
                {
                    return;
                }
            }
            operation = operations.Start(
                encrypted ? "Saving encrypted archive" : "Saving archive",
                row.DeviceName + " · to " + Path.GetDirectoryName(destination));
            // Copies the handle into a non-null local for the lambda, since operation is a
            // nullable variable. The lambda reads running.CancellationToken.
            var running = operation;
            // SaveAs.WriteAsync supplies the path the lambda creates and fills. The file stream is
            // disposed when the lambda finishes.
            var result = await SaveAs.WriteAsync(destination, async fresh =>
            {
                await using var file = File.Create(fresh);
                return await archives.ExportAsync(
                    row.Id, file,
                    new ArchiveExportOptions(encrypted, secret is null ? default : secret),
                    running.CancellationToken).ConfigureAwait(false);
            }).ConfigureAwait(true);
            operation.Complete($"Saved {SizeFormat.Count(result.FileCount, "file")} to {destination}.");
            notify("Saved " + Path.GetFileName(destination) + ".", true);
        }
        catch (OperationCanceledException)
        {
            operation?.ReportCancelled("Stopped. No archive was saved.");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or InvalidOperationException or UnauthorizedAccessException or SqliteException)
        {
            operation?.Fail(exception.Message);
            reportError("The archive couldn't be saved.", exception);
        }
        finally
        {
            // Disposed by hand because the handle may never have been created, for example when
            // the password dialog was dismissed.
            operation?.Dispose();
            if (secret is not null)
            {
                // Overwrites the password characters with zeros after every path through the
                // method.
                secret.AsSpan().Clear();
            }
        }
    }

    /// <summary>
    /// Imports an archive file into the library. Names ending in either .enc suffix checked below
    /// (compared case-insensitively) are treated as encrypted and need a password first; any other
    /// name is imported with no secret. The import holds a write lease, and the list is reloaded
    /// only when something was added.
    /// </summary>
    [RelayCommand]
    private async Task ImportArchiveAsync()
    {
        var file = await pickArchive().ConfigureAwait(true);
        if (file is null)
        {
            return;
        }
        char[]? secret = null;
        OperationHandle? operation = null;
        var added = false;
        try
        {
            if (file.EndsWith(".valdetec.enc", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".dockside.enc", StringComparison.OrdinalIgnoreCase))
            {
                secret = await dialogs.ShowAsync<char[]>(new ArchivePasswordDialogViewModel(
                    ArchivePasswordPurpose.UnlockImport)).ConfigureAwait(true);
                if (secret is null)
                {
                    return;
                }
            }
            operation = operations.Start("Importing archive", Path.GetFileName(file));
            SnapshotFinalizationResult result;
            // The lease uses the fixed key "archive-import" with the library path, because no
            // device id is available here before the archive is read.
            await using (var lease = await writeCoordinator
                .AcquireAsync("archive-import", libraryStoragePath, operation.CancellationToken)
                .ConfigureAwait(true))
            {
                result = await archives.ImportAsync(
                    file,
                    secret is null ? default : secret,
                    operation.CancellationToken).ConfigureAwait(true);
            }
            // The device name comes from the imported snapshot, not from any selected row.
            operation.Complete($"Added {result.Snapshot.DeviceName}'s backup from the archive: {SizeFormat.Count(result.Snapshot.FileCount, "file")}.");
            notify("The archive was checked and added to the library.", true);
            added = true;
        }
        catch (OperationCanceledException)
        {
            operation?.ReportCancelled("Import stopped. Nothing was added to the library.");
        }
        catch (Exception exception) when (IsCatalogBusy(exception))
        {
            operation?.Fail(BusyCatalogText);
            notify(BusyCatalogText, false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or InvalidOperationException or UnauthorizedAccessException or SqliteException)
        {
            operation?.Fail(exception.Message);
            reportError("The archive couldn't be imported.", exception);
        }
        finally
        {
            operation?.Dispose();
            if (secret is not null)
            {
                secret.AsSpan().Clear();
            }
        }
        if (added)
        {
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Asks the repair service to rebuild the derived state of one managed backup, while holding
    /// the write lease for that device. The messages tell the user the original wasn't changed. The
    /// list reloads only after success.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRepair))]
    private async Task RepairAsync()
    {
        var row = selection[0];
        var repaired = false;
        using (var operation = operations.Start("Making a repaired copy", row.DeviceName))
        {
            try
            {
                await using (var lease = await writeCoordinator
                    .AcquireAsync(row.Descriptor.DeviceId, libraryStoragePath, operation.CancellationToken)
                    .ConfigureAwait(true))
                {
                    // Runs inside the lease block, so the lease is released before Complete and
                    // notify.
                    await CatalogTask.Run(token => repairs.RepairDerivedStateAsync(row.Id, token),
                        operation.CancellationToken).ConfigureAwait(true);
                }
                operation.Complete("Made a repaired copy of " + row.DeviceName + "'s backup.");
                notify("Made a repaired copy. The original wasn't changed.", true);
                repaired = true;
            }
            catch (OperationCanceledException)
            {
                operation.ReportCancelled("Stopped. The original wasn't changed.");
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or InvalidOperationException or UnauthorizedAccessException or SqliteException)
            {
                operation.Fail(exception.Message);
                reportError("The repaired copy couldn't be made. The original wasn't changed.", exception);
            }
        }
        if (repaired)
        {
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Moves each selected row to Trash inside one catalog run. Every row gets the same timestamp,
    /// so the single deletion date shown applies to all of them. If one move throws, the rows
    /// before it stay trashed. The refresh afterwards runs in every case, so the list shows
    /// whatever changed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTrash))]
    private async Task MoveToTrashAsync()
    {
        var rows = selection.ToArray();
        var now = DateTimeOffset.UtcNow;
        try
        {
            await CatalogTask.Run(async token =>
            {
                foreach (var row in rows)
                {
                    await library.MoveToTrashAsync(row.Id, now, token).ConfigureAwait(false);
                }
            }, CancellationToken.None).ConfigureAwait(true);
            // The deletion date is the move time plus SqliteBackupLibrary.TrashRetention, shown as
            // a local short date. For example, a retention of N days shows the date N days after
            // the move.
            var deleteOn = (now + SqliteBackupLibrary.TrashRetention).ToLocalTime();
            var deleteDate = deleteOn.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
            notify("Moved to Trash. It's deleted for good on " + deleteDate + "; restore it from Trash before then to keep it.", true);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or KeyNotFoundException or UnauthorizedAccessException or SqliteException)
        {
            reportError("The backup couldn't be moved to Trash.", exception);
        }
        // Unconditional, so a partial failure still shows the rows that did move.
        await RefreshAsync().ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanRestoreTrash))]
    private async Task RestoreFromTrashAsync()
    {
        // The array is taken before the await, so a selection change during the run can't alter
        // the set being restored.
        var rows = selection.ToArray();
        try
        {
            await CatalogTask.Run(async token =>
            {
                foreach (var row in rows)
                {
                    await library.RestoreFromTrashAsync(row.Id, token).ConfigureAwait(false);
                }
            }, CancellationToken.None).ConfigureAwait(true);
            notify("Restored from Trash.", true);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or KeyNotFoundException or UnauthorizedAccessException or SqliteException)
        {
            reportError("The backup couldn't be restored from Trash.", exception);
        }
        // Runs after success or failure alike, matching MoveToTrashAsync.
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Estimates the bytes to be freed, asks for confirmation, then purges. A failed estimate stops
    /// before the dialog. A null estimate only drops the size sentence from it. A purge that didn't
    /// run because the write gate was held is a refusal, not an error. The list reloads whenever
    /// the user confirmed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeletePermanently))]
    private async Task DeletePermanentlyAsync()
    {
        // The ids are captured before the estimate and dialog awaits, so the confirmed set is the
        // one that was estimated.
        var ids = selection.Select(row => row.Id).ToArray();
        long? freed;
        try
        {
            freed = await CatalogTask.Run(token => managedLibrary.EstimateReclaimableBytesAsync(ids, token),
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or UnauthorizedAccessException or SqliteException)
        {
            reportError("Valdetec couldn't work out what deleting these would free.", exception);
            return;
        }
        // One id reads "this saved backup". Three ids read "these", then SizeFormat.Count(3), then
        // "saved backups".
        var what = ids.Length == 1 ? "this saved backup" : "these " + SizeFormat.Count(ids.Length) + " saved backups";
        // Uses pattern matching to take the value of a non-null estimate. A null estimate gives an
        // empty string.
        var freedNote = freed is { } bytes ? "This frees about " + SizeFormat.Bytes(bytes) + ". " : string.Empty;
        if (!await dialogs.ShowAsync<bool>(new ConfirmDialogViewModel(
            "Delete permanently",
            "Permanently delete " + what + " from Trash? " + freedNote + "Files that other saved backups also use are kept. This can't be undone.",
            "Delete permanently",
            destructive: true,
            "Keep in Trash")).ConfigureAwait(true))
        {
            return;
        }
        using (var operation = operations.Start("Deleting from Trash", SelectionText))
        {
            try
            {
                // A copy or import in progress holds the library's single write gate:
                // Ran distinguishes that from a genuine 0-byte purge.
                var outcome = await CatalogTask.Run(
                    token => managedLibrary.DeletePermanentlyAsync(ids, token), operation.CancellationToken).ConfigureAwait(true);
                if (!outcome.Ran)
                {
                    operation.Fail("Valdetec is saving a backup right now, so nothing was deleted. Try again when it finishes.");
                    notify("Valdetec is saving a backup right now, so nothing was deleted. Try again when it finishes.", false);
                }
                else
                {
                    // When some files couldn't be removed, the summary adds that they are deleted
                    // next time. Otherwise nothing is added.
                    var remainder = outcome.AllFilesDeleted ? string.Empty : " A few files were in use; Valdetec deletes them next time.";
                    operation.Complete($"Deleted {SizeFormat.Count(outcome.SnapshotsRemoved, "saved backup")} for good and freed {SizeFormat.Bytes(outcome.BytesFreed)}.{remainder}");
                    notify("Deleted for good. " + SizeFormat.Bytes(outcome.BytesFreed) + " freed.", true);
                }
            }
            catch (OperationCanceledException)
            {
                operation.ReportCancelled("Stopped. Anything not yet deleted is still in Trash.");
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException
                or UnauthorizedAccessException or SqliteException)
            {
                operation.Fail(exception.Message);
                reportError("The backups couldn't be deleted from Trash.", exception);
            }
        }
        // Reloads after success, cancellation or failure, but not when the dialog was declined.
        await RefreshAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Compares the first two selected backups. One catalog run returns a summary and at most the
    /// first 100 differences. Each run gets its own token source; a newer comparison or a selection
    /// change cancels it, and a cancelled run shows nothing and reports nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCompare))]
    private async Task CompareAsync()
    {
        var left = selection[0];
        var right = selection[1];
        // The previous source is only cancelled here. Its own run disposes it.
        compareCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        compareCancellation = cancellation;
        IsLoading = true;
        Differences.Clear();
        ComparisonText = "Comparing the two backups. Large backups take a few seconds.";
        try
        {
            var (summary, page) = await CatalogTask.Run(async token =>
            {
                var result = await comparisons.SummarizeAsync(left.Id, right.Id, token).ConfigureAwait(false);
                var items = new List<BackupDifference>(100);
                await foreach (var difference in comparisons.EnumerateAsync(left.Id, right.Id, false, token).ConfigureAwait(false))
                {
                    items.Add(difference);
                    // Stops after 100 items. The summary line comes from SummarizeAsync, not from
                    // this capped list.
                    if (items.Count == 100)
                    {
                        break;
                    }
                }
                return (result, items);
            }, cancellation.Token).ConfigureAwait(true);
            // The work may finish just as the comparison is cancelled. This check stops a
            // superseded result from being shown.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }
            // Counts use "N0" in the current culture. For example, a SizeDelta of -2,048 shows the
            // bytes for 2,048 followed by " smaller", and a delta of 0 takes the " larger" branch.
            ComparisonText = left.DeviceName + ": " + summary.Added.ToString("N0") + " added · "
                + summary.Removed.ToString("N0") + " removed · " + summary.Changed.ToString("N0") + " changed · "
                + summary.Unchanged.ToString("N0") + " unchanged · " + SizeFormat.Bytes(Math.Abs(summary.SizeDelta))
                + (summary.SizeDelta < 0 ? " smaller" : " larger");
            foreach (var difference in page)
            {
                Differences.Add(new SnapshotDifferenceRowViewModel(difference));
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer selection replaced this comparison.
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or InvalidDataException
            or UnauthorizedAccessException or SqliteException)
        {
            // Errors from a superseded comparison are dropped, so only the current one reports.
            if (!cancellation.IsCancellationRequested)
            {
                ComparisonText = null;
                reportError("The two backups couldn't be compared.", exception);
            }
        }
        finally
        {
            // Same ownership rule as the storage lookup: clear the field only if it is still this
            // run's source.
            if (ReferenceEquals(compareCancellation, cancellation))
            {
                compareCancellation = null;
            }
            cancellation.Dispose();
            // Cleared in every case, including a superseded run.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The command parameter names the export format. A null or unrecognised name returns before
    /// any dialog. The default file name names both backups' creation minutes and goes through
    /// ExportFiles.SafeName. The extension is the lowercased format name, so Csv gives ".csv" with
    /// the label "CSV spreadsheet", and any other unlisted format gets its uppercased name plus "
    /// file".
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCompare))]
    private async Task ExportComparisonAsync(string? formatName)
    {
        if (!Enum.TryParse(formatName, ignoreCase: true, out BackupComparisonExportFormat format))
        {
            return;
        }
        // The ids and names are read before the picker await, so the export uses the pair that was
        // selected when the command ran.
        var left = selection[0].Id;
        var right = selection[1].Id;
        var destination = await SaveAs.PickAsync(
            new SaveFileRequest(
                "Save comparison",
                Services.ExportAll.ExportFiles.SafeName($"{selection[0].DeviceName} backups {SaveNames.Minute(selection[0].Descriptor.CreatedAt)} and {SaveNames.Minute(selection[1].Descriptor.CreatedAt)} compared"),
                "." + format.ToString().ToLowerInvariant(),
                format switch
                {
                    BackupComparisonExportFormat.Csv => "CSV spreadsheet",
                    BackupComparisonExportFormat.Html => "Web page",
                    _ => format.ToString().ToUpperInvariant() + " file"
                }),
            PickSaveFile, pickFolder).ConfigureAwait(true);
        if (destination is null)
        {
            return;
        }
        // using var disposes the handle when the method returns, after every catch below.
        using var operation = operations.Start("Saving comparison", "to " + Path.GetDirectoryName(destination));
        try
        {
            // The export runs inside CatalogTask.Run with the operation's token. The exporter
            // writes to the path that SaveAs.WriteAsync supplies.
            var result = await CatalogTask.Run(
                token => SaveAs.WriteAsync(destination, fresh => comparisonExporter.ExportAsync(left, right, fresh, format, false, token)),
                operation.CancellationToken).ConfigureAwait(true);
            operation.Complete($"Saved {SizeFormat.Count(result.ExportedRows, "difference")} to {destination}.");
            notify("Saved " + Path.GetFileName(destination) + ".", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Stopped. No file was saved.");
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or UnauthorizedAccessException or SqliteException)
        {
            operation.Fail(exception.Message);
            reportError("The comparison couldn't be saved.", exception);
        }
    }

    /// <summary>
    /// Refuses in order: the demo edition, a schedule store that reported itself unavailable, then
    /// a DaysOfWeek schedule with no day checked. Otherwise it builds a schedule for the selected
    /// row's device, saves it, reloads the schedule rows and makes sure the background worker is
    /// registered, reporting any registration failure.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSchedule))]
    private async Task AddScheduleAsync()
    {
        if (Desktop.Demo.DemoEdition.Refuse(Desktop.Demo.DemoFeature.ScheduledBackups, notify))
        {
            return;
        }
        if (SchedulesUnavailable is { } unavailable)
        {
            notify(unavailable, false);
            return;
        }
        // The checked days are passed for every frequency, but only DaysOfWeek requires at least
        // one of them.
        var selectedDays = SelectedDays();
        if (SelectedFrequency == ScheduleFrequency.DaysOfWeek && selectedDays.Count == 0)
        {
            notify("Choose at least one day for this schedule.", false);
            return;
        }
        // Each save gets a new id, so saving twice makes two schedules. The keep count is
        // SelectedKeep.Value, and null means keep all.
        var schedule = new BackupSchedule(
            Guid.NewGuid(),
            selection[0].Descriptor.DeviceId,
            true,
            SelectedFrequency,
            TimeOnly.FromTimeSpan(ScheduleTime ?? TimeSpan.Zero),
            selectedDays,
            SelectedFrequency == ScheduleFrequency.Monthly ? ScheduleDayOfMonth : null,
            AllowWiFi,
            null,
            null,
            DateTimeOffset.Now,
            null,
            null,
            null,
            SelectedKeep.Value);
        try
        {
            await CatalogTask.Run(token => schedules.SaveAsync(schedule, token), CancellationToken.None).ConfigureAwait(true);
            await RefreshSchedulesAsync().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or ArgumentException or UnauthorizedAccessException or SqliteException)
        {
            // Busy is checked inside the catch, because a busy SqliteException also matches the
            // type filter.
            reportError(IsCatalogBusy(exception)
                ? "The backup schedule wasn't saved. Valdetec is adding a backup to the library. Try again in a few minutes."
                : "The backup schedule couldn't be saved.", exception);
            return;
        }
        // Only runs after a successful save. It reports its own failure, so the success note
        // appears only when the worker is in place.
        if (await EnsureWorkerAsync(true).ConfigureAwait(true))
        {
            notify("Schedule saved. Backups run in the background while you're signed in to Windows.", true);
        }
    }

    /// <summary>
    /// Deletes one schedule and reloads the rows. If no enabled schedule remains, the worker
    /// registration is removed. The removal message is shown even when unregistering fails, since
    /// RemoveWorkerAsync swallows its errors.
    /// </summary>
    [RelayCommand]
    private async Task DeleteScheduleAsync(BackupScheduleRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }
        try
        {
            await CatalogTask.Run(token => schedules.DeleteAsync(row.Schedule.Id, token), CancellationToken.None).ConfigureAwait(true);
            await RefreshSchedulesAsync().ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException
            or UnauthorizedAccessException or SqliteException)
        {
            reportError(IsCatalogBusy(exception)
                ? "The backup schedule wasn't removed. Valdetec is adding a backup to the library. Try again in a few minutes."
                : "The backup schedule couldn't be removed.", exception);
            return;
        }
        // Reads the just-reloaded rows, so the check reflects the store after the deletion.
        if (!ScheduleRows.Any(item => item.Schedule.Enabled))
        {
            await RemoveWorkerAsync().ConfigureAwait(true);
        }
        notify("The backup schedule was removed.", true);
    }

    /// <summary>
    /// Lets the user retry registration after WorkerProblem was set. A failure is reported again.
    /// </summary>
    [RelayCommand]
    private async Task RetryWorkerAsync()
    {
        if (await EnsureWorkerAsync(true).ConfigureAwait(true))
        {
            notify("Scheduled backups are set up.", true);
        }
    }

    /// <summary>
    /// Called once, after the first successful refresh, when ScheduleRows is already loaded. An
    /// ensure failure only sets WorkerProblem, with no error report, because reportFailure is
    /// false.
    /// </summary>
    private async Task ReconcileWorkerAsync()
    {
        // The task registration follows the library's schedules, never the reverse.
        if (ScheduleRows.Any(item => item.Schedule.Enabled))
        {
            await EnsureWorkerAsync(false).ConfigureAwait(true);
        }
        else
        {
            await RemoveWorkerAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Returns true and clears WorkerProblem on success. On one of the listed platform or IO errors
    /// it sets WorkerProblem, reports only when asked, and returns false. Other exception types
    /// propagate.
    /// </summary>
    private async Task<bool> EnsureWorkerAsync(bool reportFailure)
    {
        try
        {
            await scheduledWorker.EnsureAsync(CancellationToken.None).ConfigureAwait(true);
            WorkerProblem = null;
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException
            or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            WorkerProblem = "Windows wouldn't set up the background task, so scheduled backups won't run yet.";
            if (reportFailure)
            {
                reportError("The schedule was saved, but Windows wouldn't set up the background task, so it "
                    + "won't run yet. Valdetec will try again the next time it opens.", exception);
            }
            return false;
        }
    }

    /// <summary>
    /// Clears WorkerProblem only after a successful removal. A failed removal leaves WorkerProblem
    /// as it was.
    /// </summary>
    private async Task RemoveWorkerAsync()
    {
        try
        {
            await scheduledWorker.RemoveAsync(CancellationToken.None).ConfigureAwait(true);
            WorkerProblem = null;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException
            or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // A registration that could not be removed keeps running, which is the safe failure.
        }
    }

    /// <summary>
    /// SQLite's primary result codes 5 and 6 are SQLITE_BUSY and SQLITE_LOCKED. Any other code, or
    /// a non-SQLite exception, is not treated as busy.
    /// </summary>
    private static bool IsCatalogBusy(Exception exception) =>
        exception is SqliteException { SqliteErrorCode: 5 or 6 };

    /// <summary>
    /// Builds a new set from the seven checkboxes on each call. Monday starts checked, so a fresh
    /// DaysOfWeek schedule has one day.
    /// </summary>
    private HashSet<DayOfWeek> SelectedDays()
    {
        var days = new HashSet<DayOfWeek>();
        if (Sunday) days.Add(DayOfWeek.Sunday);
        if (Monday) days.Add(DayOfWeek.Monday);
        if (Tuesday) days.Add(DayOfWeek.Tuesday);
        if (Wednesday) days.Add(DayOfWeek.Wednesday);
        if (Thursday) days.Add(DayOfWeek.Thursday);
        if (Friday) days.Add(DayOfWeek.Friday);
        if (Saturday) days.Add(DayOfWeek.Saturday);
        return days;
    }

    /// <summary>
    /// Both handlers rebuild the list, and through ApplyFilter they also clear the selection.
    /// </summary>
    partial void OnQueryChanged(string value) => ApplyFilter();
    partial void OnShowTrashChanged(bool value) => ApplyFilter();

    /// <summary>
    /// A null keep choice is replaced with the default entry, so SelectedKeep.Value is never read
    /// from a null option.
    /// </summary>
    partial void OnSelectedKeepChanged(KeepOption? value)
    {
        if (value is null)
        {
            SelectedKeep = KeepOptions.Single(option => option.Value == DefaultKeepNewest);
        }
    }

    /// <summary>What the picked number does, said in words.</summary>
    public string KeepExplanation => SelectedKeep?.Value is { } count
        ? "After each scheduled backup, Valdetec moves this iPhone's scheduled backups older than the newest "
            + SizeFormat.Count(count) + " to Trash, where they stay for " + TrashDays + " days; files shared with "
            + "backups you keep are not deleted."
        : "Every scheduled backup is kept until you move it to Trash yourself.";

    /// <summary>
    /// Reloads the schedule list from the store, each named by the device its newest library backup has.
    /// </summary>
    private async Task RefreshSchedulesAsync()
    {
        // Reloads all schedules from the store and rebuilds the rows from scratch.
        var list = await CatalogTask.Run(schedules.ListAsync, CancellationToken.None).ConfigureAwait(true);
        ScheduleRows.Clear();
        foreach (var schedule in list)
        {
            // Matches device ids case-insensitively and takes the name of the newest matching
            // snapshot, trashed or not. With no match, the raw device id is shown instead.
            var name = allSnapshots
                .Where(row => string.Equals(row.Descriptor.DeviceId, schedule.DeviceId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(row => row.Descriptor.CreatedAt)
                .Select(row => row.DeviceName)
                .FirstOrDefault() ?? schedule.DeviceId;
            ScheduleRows.Add(new BackupScheduleRowViewModel(schedule, name));
        }
        // Reflects the rows just rebuilt.
        HasSchedules = ScheduleRows.Count > 0;
    }

    /// <summary>
    /// Formats the retention in whole days. For example, a retention of 30 days gives "30", and the
    /// "0" format rounds any fraction.
    /// </summary>
    private static string TrashDays =>
        SqliteBackupLibrary.TrashRetention.TotalDays.ToString("0", System.Globalization.CultureInfo.CurrentCulture);

    [ObservableProperty] public partial bool Sunday { get; set; }
    [ObservableProperty] public partial bool Monday { get; set; } = true;
    [ObservableProperty] public partial bool Tuesday { get; set; }
    [ObservableProperty] public partial bool Wednesday { get; set; }
    [ObservableProperty] public partial bool Thursday { get; set; }
    [ObservableProperty] public partial bool Friday { get; set; }
    [ObservableProperty] public partial bool Saturday { get; set; }
    /// <summary>
    /// Both flags are raised by SetSelection, since they are computed from selection and not
    /// stored.
    /// </summary>
    public bool HasSelection => selection.Count > 0;
    public bool HasMultipleSelection => selection.Count > 1;

    /// <summary>
    /// A bindable mirror of CanArchive. NotifyCommands raises it as a property change.
    /// </summary>
    public bool CanSaveArchive => CanArchive();

    /// <summary>
    /// Read from the managed library service on every get.
    /// </summary>
    public bool CanPurgeTrash => managedLibrary.CanPurgeTrash;

    /// <summary>
    /// A capital H in the current culture's short time pattern means a 24-hour clock. For example,
    /// "HH:mm" gives "24HourClock" and "h:mm tt" gives "12HourClock".
    /// </summary>
    public static string ClockIdentifier =>
        System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('H')
            ? "24HourClock"
            : "12HourClock";

    /// <summary>
    /// Shows trashed rows only in the Trash view, and non-trashed rows otherwise. A trimmed, empty
    /// query keeps every row of that view. Otherwise a row matches if its device name or source
    /// text contains the query (current culture, case-insensitive) or its id text does (ordinal,
    /// case-insensitive). The selection is cleared afterwards.
    /// </summary>
    private void ApplyFilter()
    {
        var query = Query.Trim();
        Snapshots.Clear();
        foreach (var row in allSnapshots.Where(row =>
            (ShowTrash ? row.IsTrashed : !row.IsTrashed)
            && (query.Length == 0 || row.DeviceName.Contains(query, StringComparison.CurrentCultureIgnoreCase) || row.SourceText.Contains(query, StringComparison.CurrentCultureIgnoreCase) || row.Id.ToString().Contains(query, StringComparison.OrdinalIgnoreCase))))
        {
            Snapshots.Add(row);
        }
        // Clearing the selection also cancels any comparison and storage lookup and re-evaluates
        // every command.
        SetSelection(Array.Empty<ManagedSnapshotRowViewModel>());
    }

    /// <summary>
    /// Each predicate reads selection when the command asks, and NotifyCommands makes them ask
    /// again after every SetSelection. This one also checks that the source folder exists on disk
    /// each time.
    /// </summary>
    private bool CanOpenSource() => selection.Count == 1 && Directory.Exists(selection[0].Descriptor.SourceLocation);
    private bool CanAdopt() => selection.Count == 1 && selection[0].IsExternal;
    private bool CanVerify() => selection.Count > 0 && selection.All(row => row.IsManaged);
    private bool CanArchive() => selection.Count == 1 && selection[0].IsManaged;
    private bool CanRepair() => selection.Count == 1 && selection[0].IsManaged;
    private bool CanTrash() => selection.Count > 0 && selection.All(row => row.IsManaged);
    private bool CanRestoreTrash() => selection.Count > 0 && selection.All(row => row.IsTrashed);
    /// <summary>
    /// Also needs the managed library to allow purging, in addition to an all-trashed selection.
    /// </summary>
    private bool CanDeletePermanently() => managedLibrary.CanPurgeTrash && selection.Count > 0 && selection.All(row => row.IsTrashed);
    private bool CanCompare() => selection.Count == 2 && selection.All(row => row.IsManaged);
    /// <summary>
    /// Unlike the other single-row commands, this one accepts any row that isn't trashed, managed
    /// or not.
    /// </summary>
    private bool CanSchedule() => selection.Count == 1 && !selection[0].IsTrashed;

    /// <summary>
    /// The *Command properties are generated from the [RelayCommand] methods. Without these calls
    /// the buttons would keep the state from the previous selection. CanSaveArchive is a plain
    /// property, so it is raised as a property change. Commands without a CanExecute predicate
    /// aren't listed.
    /// </summary>
    private void NotifyCommands()
    {
        OpenSourceCommand.NotifyCanExecuteChanged();
        AdoptCommand.NotifyCanExecuteChanged();
        VerifyQuickCommand.NotifyCanExecuteChanged();
        VerifyFullCommand.NotifyCanExecuteChanged();
        ArchiveCommand.NotifyCanExecuteChanged();
        ArchiveEncryptedCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSaveArchive));
        RepairCommand.NotifyCanExecuteChanged();
        MoveToTrashCommand.NotifyCanExecuteChanged();
        RestoreFromTrashCommand.NotifyCanExecuteChanged();
        DeletePermanentlyCommand.NotifyCanExecuteChanged();
        CompareCommand.NotifyCanExecuteChanged();
        ExportComparisonCommand.NotifyCanExecuteChanged();
        AddScheduleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>What the keep menu starts at.</summary>
    public const int DefaultKeepNewest = 5;
}
