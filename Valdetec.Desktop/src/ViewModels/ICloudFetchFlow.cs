using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Valdetec.Cloud;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Microsoft.Data.Sqlite;
using Serilog;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Fetches full-size originals from iCloud Photos: either what a backup lacks, or a copy of the whole
/// library kept on this PC.
///
/// <para>
/// It is run two ways: on a button, and automatically through <see cref="ICloudAutoFill"/>. A backup's
/// fetch ends in <see cref="SyncBackupAsync(BackupSession, SessionWorkScope?)"/> or
/// <see cref="FillInAsync"/>; the library copy's in <see cref="SyncLibraryAsync"/> or
/// <see cref="SyncLibraryAutomaticallyAsync"/>.
/// </para>
/// <para>
/// One fetch of this kind runs at a time: <see cref="OperationKey"/>'s <see cref="IOperationTracker"/>
/// entry takes the place of a lock here.
/// </para>
/// </summary>
public sealed partial class ICloudFetchFlow
{
    /// <summary>
    /// The file in a fetch's folder that lists what the last fetch into it left out, and why.
    /// </summary>
    public const string NotFetchedName = "Not fetched from iCloud.csv";

    /// <summary>
    /// What the Photos page says this is for, in the plainest of words, before anyone has agreed to
    /// anything.
    /// </summary>
    public const string Summary = "Valdetec can download the full-size originals of your photos and videos from iCloud: to fill in what a backup is missing, or to keep a copy of your whole library on this PC.";

    /// <summary>Over a single backup's fetch, in the operations footer and the notification.</summary>
    public const string SyncTitle = "Syncing originals from iCloud";

    /// <summary>Over the library copy's one, in the operations footer and the notification.</summary>
    public const string LibraryTitle = "Updating your iCloud Photos copy";

    /// <summary>What <see cref="SuggestedFolder"/> names the folder, one level down.</summary>
    public const string DefaultFolderName = "iCloud Photos from Valdetec";

    private readonly IDialogHost _dialogs;
    private readonly IOperationTracker _operations;
    private readonly Action<string, bool> _toast;
    private readonly Func<string?> _backupsFolder;

    /// <summary>
    /// Passed to every fetch through Options.
    /// </summary>
    internal TimeSpan BusyWait { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The host's own seams for what a fetch should do: notify the user when it ended while they were
    /// in another window, and keep the machine awake while it runs.
    /// </summary>
    public BackupHostServices Host { get; init; } = BackupHostServices.None;

    /// <summary>
    /// Keyed by the session itself so that reopening the same folder reuses the walk it already did:
    /// a <see cref="ConditionalWeakTable{TKey,TValue}"/> so a session that closes takes its fetch with it.
    /// </summary>
    private readonly ConditionalWeakTable<BackupSession, ICloudSessionFill> _fills = new();

    public ICloudFetchFlow(ICloudPhotos icloud, IDialogHost dialogs, Func<Task<string?>> pickFolder,
        IOperationTracker operations, Action<string, bool> toast, Func<string, Task> reveal,
        Func<string?>? backupsFolder = null)
    {
        ArgumentNullException.ThrowIfNull(icloud);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(pickFolder);
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentNullException.ThrowIfNull(toast);
        ArgumentNullException.ThrowIfNull(reveal);

        ICloud = icloud;
        _dialogs = dialogs;
        PickFolder = pickFolder;
        _operations = operations;
        _toast = toast;
        Reveal = reveal;
        // With no backups folder given, LibraryFolder suggests a folder without a drive hint.
        _backupsFolder = backupsFolder ?? (() => null);
        Auto = new ICloudAutoFill(this);
        Library = new ICloudLibraryViewModel(this);

        // Cancels any running fetch on sign-out. The handler holds this flow for as long as icloud
        // lives.
        icloud.SignedOut += (_, _) => StopRunning();
    }

    public ICloudPhotos ICloud { get; }

    /// <summary>The whole of what this flow does on its own, kept over all the backups.</summary>
    public ICloudAutoFill Auto { get; }

    /// <summary>The copy of the whole library; its folder, its progress, its daily check.</summary>
    public ICloudLibraryViewModel Library { get; }

    internal Func<Task<string?>> PickFolder { get; }
    internal Func<string, Task> Reveal { get; }

    internal bool IsBusy => _operations.IsBusy(OperationKey);

    /// <summary>
    /// One fetch of this kind at a time: the entry in <see cref="IOperationTracker"/> under this key is
    /// that lock.
    /// </summary>
    public const string OperationKey = "icloud-photos";

    /// <summary>
    /// The reason Valdetec holds the machine awake while fetching its photos from iCloud, as the OS
    /// sees it.
    /// </summary>
    public const string KeepAwakeReason = "Valdetec is fetching photos from iCloud";

    /// <summary>
    /// Opens a backup by its folder for an automatic fill, where the host can do that.
    /// </summary>
    internal Func<string, CancellationToken, Task<ICloudBackupAccess>>? OpenBackup { get; init; }

    /// <summary>
    /// Where to put the folder when nothing has been said: the last one chosen, else a folder in
    /// Pictures when Pictures is not a synced folder, else a folder at the root of the drive
    /// <paramref name="nearPath"/> is on, else at the root of the system drive.
    /// </summary>
    public static string SuggestedFolder(string? lastFolder, string? nearPath, string? pictures = null)
    {
        // Only a fully qualified last folder is reused, because a relative one would depend on the
        // current directory.
        if (lastFolder is { Length: > 0 } last && Path.IsPathFullyQualified(last))
        {
            return last;
        }

        // DoNotVerify returns the path even when the folder does not exist yet.
        pictures ??= Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify);
        // Pictures is used only when SyncedFolders.Describe reports nothing for it.
        if (pictures is { Length: > 0 } && Path.IsPathFullyQualified(pictures)
            && SyncedFolders.Describe(pictures) is null)
        {
            return Path.Combine(pictures, DefaultFolderName);
        }

        var near = nearPath is { Length: > 0 } path && Path.IsPathFullyQualified(path)
            ? Path.GetPathRoot(path)
            : null;
        // nearPath "D:\Backups\Phone" gives "D:\iCloud Photos from Valdetec". With no usable
        // nearPath the system drive's root is used, and "C:\" only when even that has no root.
        string drive = near is { Length: > 0 } ? near : Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";

        return Path.Combine(drive, DefaultFolderName);
    }

    /// <summary>
    /// The backup root is the drive hint, so an unset folder is suggested on the backup's own
    /// drive.
    /// </summary>
    internal string FolderFor(string backupRoot) => ICloud.FolderFor(backupRoot)
        ?? SuggestedFolder(ICloud.LastFolder, backupRoot);

    /// <summary>
    /// The library copy's folder: its own, else what <see cref="SuggestedFolder"/> gives near the
    /// backups folder.
    /// </summary>
    internal string LibraryFolder => ICloud.LibraryFolder
        ?? SuggestedFolder(ICloud.LastFolder, _backupsFolder());

    /// <summary>
    /// GetValue runs the factory only when the session has no fill yet, so the first caller's work
    /// scope is the one kept. A later call with a different scope gets the existing fill unchanged.
    /// </summary>
    internal ICloudSessionFill FillFor(BackupSession session, SessionWorkScope? work) => _fills.GetValue(
        session,
        opened => new ICloudSessionFill(opened, ICloud, work));

    /// <summary>
    /// Connects a backup's completeness banner (and its Photos page, when there is one) to what iCloud
    /// can fill in for that backup.
    /// </summary>
    /// <param name="page">
    /// The Photos page, when there is one: shown the copies a fetch brought down, so they can be
    /// pictured and played at once.
    /// </param>
    internal void Attach(PhotoCompletenessViewModel banner, BackupSession session, SessionServices? services,
        PhotosPageViewModel? page = null)
    {
        ArgumentNullException.ThrowIfNull(banner);
        ArgumentNullException.ThrowIfNull(session);

        // Taken once; the messenger filters below compare against this key case-insensitively.
        var root = ICloudPhotos.Key(session.Descriptor.Location.Root);
        var fill = FillFor(session, services?.Work);
        if (services?.OpenICloudSync is { } syncIt)
        {
            // The note is worked out again each time the banner asks, not once here.
            banner.OfferICloudFetch(syncIt, () => NoteFor(root, fill));
        }

        void OnFillChanged(object? _, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ICloudSessionFill.Summary))
            {
                banner.ShowFromICloud(fill.Summary);
                if (page is not null)
                {
                    var fetched = fill.Fetched;
                    // Captures the list as it stands now. An empty list clears the page's iCloud
                    // source.
                    page.ShowFromICloud(fetched.Count == 0 ? null : id => fetched.Find(id)?.Path);
                    page.Viewer.FromICloud = fetched.Count == 0 ? null : fill.Find;
                }
            }
        }

        fill.PropertyChanged += OnFillChanged;
        // Called once by hand, so a fill already known before Attach shows at once.
        OnFillChanged(fill, new PropertyChangedEventArgs(nameof(ICloudSessionFill.Summary)));

        void OnBannerChanged(object? _, PropertyChangedEventArgs e)
        {
            // The walk is what knows whether an item has to be fetched: ask it whenever the banner has
            // just read that the library holds items the backup lacks.
            if (e.PropertyName == nameof(PhotoCompletenessViewModel.Result)
                && banner.Result is { NotInBackup: > 0 })
            {
                // Started and not awaited.
                _ = fill.EnsureKnownAsync();
            }
        }

        banner.PropertyChanged += OnBannerChanged;
        // The same check, done once now, for a banner that already had its result before the
        // subscription.
        if (banner.Result is { NotInBackup: > 0 })
        {
            _ = fill.EnsureKnownAsync();
        }

        // A recorded fetch with no backup root is news for every banner; one with a root only for its own.
        WeakReferenceMessenger.Default.Register<PhotoCompletenessViewModel, ICloudFetchRecorded>(
            banner, (recipient, message) =>
            {
                // An empty BackupRoot reaches every banner.
                if (message.BackupRoot.Length == 0 || string.Equals(message.BackupRoot, root, StringComparison.OrdinalIgnoreCase))
                {
                    recipient.RefreshICloudNote();
                }
            });

        WeakReferenceMessenger.Default.Register<PhotoCompletenessViewModel, ICloudAutoChecked>(
            banner, (recipient, _) => recipient.RefreshICloudNote());

        WeakReferenceMessenger.Default.Register<PhotoCompletenessViewModel, ICloudSyncChanged>(
            banner, (recipient, message) =>
            {
                if (string.Equals(message.BackupRoot, root, StringComparison.OrdinalIgnoreCase))
                {
                    recipient.RefreshICloudNote();
                }
            });
    }

    internal string? NoteFor(string root, ICloudSessionFill fill)
    {
        // The kept-in-sync wording appears only while iCloud use is on and the backup is kept
        // filled. Otherwise the last fetch shows only while the fill still has copies, so a record
        // alone shows nothing.
        if (ICloud.IsEnabled && ICloud.IsKeptFilled(root))
        {
            return ICloud.LastAutoCheck is { } checked_
                ? "Kept in sync with iCloud · checked " + SizeFormat.DateTime(checked_)
                : "Kept in sync with iCloud";
        }

        var record = ICloud.LastFetchFor(root);
        return record is not null && fill.Fetched.Count > 0
            ? $"Last synced with iCloud {record.When.ToLocalTime():d}"
            : null;
    }

    /// <summary>
    /// Only 1 and 24 get words. Any other count is spelled out, so 48 gives "48 hours", never "2
    /// days".
    /// </summary>
    internal static string Hours(int hours) => hours switch
    {
        1 => "hour",
        24 => "day",
        _ => $"{hours} hours",
    };

    /// <summary>
    /// Asks iCloud for what a backup still lacks and sends it down into the backup's folder, after the
    /// one-time agreement and a sign-in.
    /// </summary>
    internal async Task SyncBackupAsync(BackupSession session, SessionWorkScope? work)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The agreement comes first, so declining records no folder.
        if (!await PrepareAsync())
        {
            return;
        }

        // Where the folder comes from, in order: the one this backup already has recorded against it,
        // then the last folder chosen, then SuggestedFolder's own fallback.
        var root = session.Descriptor.Location.Root;
        string folder = FolderFor(root);

        // Recorded now rather than after the run: RunAsync's own record is of what actually came back.
        ICloud.SetFolderFor(root, folder);
        ICloud.LastFolder = folder;

        // Comes after the folder is recorded, so a refused sign-in still leaves that folder chosen
        // next time.
        if (!await SignInAsync())
        {
            return;
        }

        // Start shows a toast when another fetch holds the slot.
        OperationHandle? handle = Start(SyncTitle, folder);
        if (handle is null)
        {
            return;
        }

        try
        {
            var fill = FillFor(session, work);
            var choice = new ICloudFetchChoice(folder, IncludeLivePhotoVideos: true);

            await RunAsync(
                handle,
                choice,
                remember: Remember(root, folder),
                quiet: false,
                work: async (connection, token) =>
                {
                    var (gaps, walkEnded) = await GapsAsync(handle, fill, token).ConfigureAwait(true);
                    if (walkEnded)
                    {
                        // The walk ended with the backup closed rather than read to the end: what it found
                        // is not the answer to what this backup lacks.
                        return new Outcome(null, null,
                            "the backup was closed before its photo library could be read");
                    }

                    if (gaps is null)
                    {
                        return new Outcome(null, null, "this backup has no photo library");
                    }

                    return await FetchMissingAsync(
                        handle, connection, gaps, root, folder, skip: null, token).ConfigureAwait(false);
                }).ConfigureAwait(true);
        }
        finally
        {
            handle?.Dispose();
        }
    }

    /// <summary>
    /// Brings the copy of the whole library up to date, after the one-time agreement and a sign-in.
    /// </summary>
    public async Task SyncLibraryAsync()
    {
        if (!await PrepareAsync())
        {
            return;
        }

        string folder = LibraryFolder;

        // Recorded before the run, in the manner of SyncBackupAsync above.
        ICloud.LibraryFolder = folder;

        if (!await SignInAsync())
        {
            return;
        }

        var handle = Start(LibraryTitle, folder);
        try
        {
            if (handle is not null)
            {
                // A manual sync is never incremental, so it never stops early on known pages.
                await RunLibraryAsync(handle, folder, quiet: false, incremental: false).ConfigureAwait(true);
            }
        }
        finally
        {
            handle?.Dispose();
        }
    }

    /// <summary>
    /// <see cref="SyncLibraryAsync"/> without asking anyone anything: the daily check from the
    /// background. Once the library has been walked through completely, a check goes on from where the
    /// last one got to rather than from the top.
    /// </summary>
    internal async Task<ICloudFillRun> SyncLibraryAutomaticallyAsync()
    {
        // No fallback to SuggestedFolder here: a background check never picks a folder on its own.
        var folder = ICloud.LibraryFolder;
        if (folder is null)
        {
            return new ICloudFillRun(0, null, false, "No folder chosen yet.");
        }

        if (!ICloud.IsSignedIn)
        {
            // A daily check changes nothing until the user comes back, so it is waiting rather than
            // failing.
            return new ICloudFillRun(0, null, NeedsSignIn: true,
                "Waiting for you to sign in to iCloud.");
        }

        // Claim rather than Start, so a background run gives no busy toast.
        var handle = Claim(LibraryTitle, folder);
        if (handle is null)
        {
            return new ICloudFillRun(0, null, false,
                "Another fetch from iCloud was running; checked again next time.");
        }

        try
        {
            // Until one walk has reached the end, every automatic check walks the whole library.
            return await RunLibraryAsync(handle, folder, quiet: true, ICloud.LibraryComplete).ConfigureAwait(true);
        }
        finally
        {
            handle?.Dispose();
        }
    }

    private async Task<ICloudFillRun> RunLibraryAsync(OperationHandle handle, string folder, bool quiet,
        bool incremental)
    {
        var choice = new ICloudFetchChoice(folder, IncludeLivePhotoVideos: true);

        // How many originals the copy holds once the run is over, written with the record below.
        int? holds = null;

        // holds is set on the worker inside the work delegate and read in the remember callback.
        // RunAsync calls that callback only after the work has finished, so by then holds is set,
        // or the load failed.
        var report = await RunAsync(handle, choice,
            result =>
            {
                // The library folder can be changed while a run is going. The copy's completeness
                // and count are written only when the run was for the folder still chosen, but
                // RecordLibraryFetch runs either way.
                if (string.Equals(ICloud.LibraryFolder, folder, StringComparison.OrdinalIgnoreCase))
                {
                    // Remembered only when the walk reached its end.
                    if (result.WentThroughAll)
                    {
                        ICloud.LibraryComplete = true;
                    }

                    // Falls back to the previous count, then 0, when the ledger could not be read:
                    // after an earlier 1,200, a failed load keeps 1,200.
                    ICloud.LibraryLastSync = new ICloudFetchRecord(folder,
                        holds ?? ICloud.LibraryLastSync?.Originals ?? 0, DateTimeOffset.Now);
                }

                ICloud.RecordLibraryFetch(folder);
            },
            quiet,
            async (connection, token) =>
            {
                var opened = await OpenLibraryAsync(handle, connection, token).ConfigureAwait(false);
                if (opened.Library is null)
                {
                    // Goes down RunAsync's failure path, with the failure's advice.
                    return new Outcome(null, null, null, opened.Failure);
                }

                // Two pages of what an earlier check saw, when this is one of those, before concluding
                // that nothing new is waiting.
                var options = Options(choice) with
                {
                    StopAfterKnownPages = incremental ? 2 : null,
                };

                // The options stop after two already-seen pages only on an incremental check.
                var result = await new CloudFetcher(connection.Client, opened.Library, options).FetchLibraryAsync(
                    Progress(handle), token).ConfigureAwait(false);

                try
                {
                    holds = FetchLedger.Load(folder).Originals;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warning("The iCloud Photos copy's record could not be counted ({Kind}).", ex.GetType().Name);
                }

                // Gaps stays null because a library fetch has no backup whose unreachable items
                // could be named.
                return new Outcome(null, result, null, CoversAll: result.WentThroughAll);
            }).ConfigureAwait(true);

        // A quiet run passes its handle so that a clean run with nothing saved can dismiss its
        // footer entry. A manual run keeps its entry.
        return Run(report, quiet ? handle : null);
    }

    /// <summary>
    /// Fills in a kept backup from iCloud without asking anyone anything: opens it, counts what it
    /// still lacks, and fetches that. Items iCloud turned out not to have are added to
    /// <paramref name="notInCloud"/> and left out of later runs.
    /// </summary>
    internal async Task<ICloudFillRun> FillInAsync(ICloudKeptBackup kept, ISet<string> notInCloud,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(kept);
        ArgumentNullException.ThrowIfNull(notInCloud);
        var culture = CultureInfo.CurrentCulture;

        if (OpenBackup is not { } open)
        {
            return new ICloudFillRun(0, "Valdetec cannot open backups on its own here.", false, "Not checked.");
        }

        var access = await open(kept.Root, cancellationToken).ConfigureAwait(true);
        if (access.Session is not { } session)
        {
            // The fallback is worded to follow "This backup ".
            string problem = access.Problem ?? "could not be opened";
            return new ICloudFillRun(0, "This backup " + problem + ".", false,
                "Not checked: this backup " + problem + ".");
        }

        BackupGapsResult? gaps;
        try
        {
            // WaitAsync only stops the waiting on cancellation; GapsAsync takes no token, so the
            // walk itself goes on. OperationCanceledException is not among the kinds caught, so it
            // reaches the caller after the finally has released the backup.
            gaps = await FillFor(session, access.Work).GapsAsync().WaitAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException
            or SqliteException or ObjectDisposedException)
        {
            Log.Warning(ex, "The automatic iCloud sync could not read a backup's photo library.");
            return new ICloudFillRun(0, "Its photo library could not be read.", false,
                "Not checked: the backup's photo library could not be read.");
        }
        finally
        {
            // Released before any download: the gaps are already read, so the backup is not held
            // open for the length of a fetch.
            if (access.Release is { } release)
            {
                await release().ConfigureAwait(true);
            }
        }

        if (gaps is null)
        {
            return new ICloudFillRun(0, null, false, "This backup has no photo library.");
        }

        string folder = FolderFor(kept.Root);
        // Runs off the window's thread. The folders are this fetch's own first, then the earlier
        // ones.
        var there = await Task.Run(() => FetchedOriginals.Match(gaps, Folders(kept.Root, folder)), cancellationToken)
            .ConfigureAwait(true);
        string here = Normalized(folder);

        // Items without an ItemName cannot be asked for and are never counted. Items in notInCloud
        // are left out, so something iCloud no longer has is not counted again on every run.
        int toFetch = gaps.Missing.Count(item => item.ItemName is { } name
            && StillToFetch(there, item, here)
            && !notInCloud.Contains(name));
        // With there.Count 3 and 10 missing this reads "3 of the 10 originals it lacks are on this
        // PC."
        string onThisPc = string.Create(culture, $"{there.Count:N0} of the {gaps.Missing.Count:N0} originals it lacks are on this PC.");

        if (toFetch == 0)
        {
            return new ICloudFillRun(0, null, false, "Nothing new. " + onThisPc);
        }

        // Sign-in is checked only once something is known to be missing, so a signed-out user
        // whose backup lacks nothing sees "Nothing new" rather than a wait.
        if (!ICloud.IsSignedIn)
        {
            return new ICloudFillRun(0, null, NeedsSignIn: true,
                string.Create(culture, $"{toFetch:N0} to download once you sign in. ") + onThisPc);
        }

        // Claim rather than Start, so no busy toast comes from the background.
        var handle = Claim(SyncTitle, kept.Name + " · " + folder);
        try
        {
            if (handle is null)
            {
                return new ICloudFillRun(0, null, false,
                    "Another fetch from iCloud was running; this backup is checked again next time.");
            }

            var choice = new ICloudFetchChoice(folder, IncludeLivePhotoVideos: true);
            var report = await RunAsync(handle, choice, Remember(kept.Root, folder), quiet: true,
                (connection, token) => FetchMissingAsync(handle, connection, gaps, kept.Root, folder, notInCloud, token))
                .ConfigureAwait(true);

            // Added to the caller's set so that later runs skip them.
            foreach (var file in report.Result?.Files.Where(file => file.Outcome == FetchOutcome.NotInCloud) ?? [])
            {
                notInCloud.Add(file.ItemName);
            }

            return Run(report, handle);
        }
        finally
        {
            handle?.Dispose();
        }
    }

    private sealed record Outcome(
        BackupGapsResult? Gaps,
        FetchResult? Result,
        // Why a fetch could not go ahead: what the report falls back to when the fetch itself has
        // nothing to say.
        string? Problem,
        // The same as a classified failure, such as the library itself not being readable.
        CloudFailure? Failure = null,
        // Whether the pass accounted for everything the fetch was asked about, so that an old list of
        // what was left out can be replaced.
        bool CoversAll = false);

    /// <summary>
    /// Opens the iCloud Photos library for a fetch, saying so in the operation's phase.
    /// </summary>
    /// <summary>
    /// What the backup lacks, through the fill that shares the reading; WalkEnded when the backup
    /// closed before its photo library was read to the end.
    /// </summary>
    private static async Task<(BackupGapsResult? Gaps, bool WalkEnded)> GapsAsync(
        OperationHandle handle, ICloudSessionFill fill, CancellationToken cancellationToken)
    {
        handle.EnterPhase("Finding what this backup lacks");
        try
        {
            return (await fill.GapsAsync().WaitAsync(cancellationToken).ConfigureAwait(true), false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, true);
        }
    }

    private static async Task<(CloudPhotoLibrary? Library, CloudFailure? Failure)> OpenLibraryAsync(
        OperationHandle handle, ICloudConnection connection, CancellationToken cancellationToken)
    {
        handle.EnterPhase("Opening your iCloud Photos library");
        return await CloudPhotoLibrary.OpenAsync(connection.Client, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches what a backup lacks into <paramref name="folder"/>, leaving out what already has a copy
    /// and what <paramref name="skip"/> names, and reports the copies already there as already had.
    /// </summary>
    private async Task<Outcome> FetchMissingAsync(
        OperationHandle handle,
        ICloudConnection connection,
        BackupGapsResult gaps,
        string root,
        string folder,
        ISet<string>? skip,
        CancellationToken token)
    {
        // Where each asset already has a copy: the folder this fetch uses first, then every one this
        // backup's fetches have been sent to before.
        var there = FetchedOriginals.Match(gaps, Folders(root, folder));
        // Normalized once, so StillToFetch compares folders in one form.
        string here = Normalized(folder);

        // skip is what an earlier run found iCloud no longer has.
        var requests = gaps.Missing
            .Where(item => item.ItemName is { } name
                && StillToFetch(there, item, here)
                && skip?.Contains(name) != true)
            .Select(item => new FetchRequest(item.ItemName!, item.FileName, item.Taken, item.Checksum))
            .ToArray();

        FetchResult result = new();
        // False when any missing item is being skipped. Those items are not in this run's left-out
        // list, so an older list that may name them is kept.
        bool coversAll = skip is null || !gaps.Missing.Any(item => item.ItemName is { } name && skip.Contains(name));

        // With nothing to request the library is never opened, so a backup whose gaps are all
        // covered makes no call to iCloud.
        if (requests.Length != 0)
        {
            var opened = await OpenLibraryAsync(handle, connection, token).ConfigureAwait(false);
            if (opened.Library is null)
            {
                return new Outcome(gaps, null, null, opened.Failure);
            }

            result = await new CloudFetcher(connection.Client, opened.Library, Options(
                        new ICloudFetchChoice(folder, IncludeLivePhotoVideos: true)))
                .FetchAsync(requests, Progress(handle), token)
                .ConfigureAwait(false);
        }

        var reported = new HashSet<string>(result.Files.Select(file => file.ItemName), StringComparer.OrdinalIgnoreCase);
        foreach (var item in gaps.Missing)
        {
            // A copy found in any of the folders is reported as already had, unless the fetcher
            // already reported that item, for instance one asked for again for its missing Live
            // Photo video. The set is case-insensitive to match.
            if (there.Find(item.LocalId) is { } copy && !reported.Contains(copy.ItemName))
            {
                result.Files.Add(
                    new FetchedFile(copy.ItemName, FetchOutcome.AlreadyThere, copy.Path, 0, null, item.FileName,
                        item.Taken));
            }
        }

        return new Outcome(gaps, result, null, CoversAll: coversAll);
    }

    /// <summary>
    /// Whether <paramref name="item"/> still needs asking for: it has no copy yet, or its copy in
    /// <paramref name="folder"/> still lacks its Live Photo video.
    /// </summary>
    private static bool StillToFetch(FetchedOriginals there, MissingOriginal item, string folder)
    {
        // A copy counts as done unless it lacks its video and sits in this fetch's folder. A copy
        // in an older folder that lacks its video is left as it is.
        var copy = there.Find(item.LocalId);
        return copy is null || (copy.VideoMissing
            && string.Equals(copy.Folder, folder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "D:\Photos\" and "D:\Photos" both become "D:\Photos", and a relative path is resolved
    /// against the current directory, so the folder comparisons match either spelling.
    /// </summary>
    private static string Normalized(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    /// <summary>
    /// What an automatic run comes to: how much arrived, the problem worth telling about, and whether
    /// it is waiting for a sign-in. A quiet run that brought nothing and went cleanly leaves no entry
    /// behind in the operations footer.
    /// </summary>
    private static ICloudFillRun Run(RunReport report, OperationHandle? quietHandle)
    {
        // A sign-out can arrive as a failure before the fetch or as the reason it stopped, and
        // either one marks the run as waiting.
        bool signedOut = report.Failure?.Problem == CloudProblem.SessionNotAccepted
            || report.Result?.Stopped?.Problem == CloudProblem.SessionNotAccepted;
        int saved = (report.Result?.Saved ?? 0) + (report.Result?.VideosSaved ?? 0);
        // With no result at all the run is never clean, so a run that failed before fetching
        // always keeps its footer entry.
        bool clean = report.Result is { EndedEarly: false } result
            && result.Failed + result.TooLarge + result.VideosFailed == 0;

        if (quietHandle is not null && saved == 0 && clean)
        {
            quietHandle.Dismiss();
        }

        // A sign-out is kept out of problem because the waiting flag carries it instead.
        string? problem = report.Failure?.Advice
            ?? (report.Result is { EndedEarly: true } && !signedOut ? report.Summary : null);
        return new ICloudFillRun(saved, problem, signedOut, report.Summary);
    }

    /// <summary>
    /// An asking that got as far as asking iCloud: what each kind ended with, and the message a user
    /// sees about it.
    /// </summary>
    private sealed record RunReport(
        FetchResult? Result,
        CloudFailure? Failure,
        string Summary);

    /// <summary>
    /// The message a user sees about a finished fetch: what was saved, what was already there, what
    /// could not be fetched and why a fetch ended early.
    /// </summary>
    internal static string Describe(FetchResult result, BackupGapsResult? gaps, string folder)
    {
        ArgumentNullException.ThrowIfNull(result);
        var culture = CultureInfo.CurrentCulture;

        var parts = new List<string>();
        // Saved 1 and VideosSaved 3 give "1 original and 3 Live Photo videos". With Saved 0 only
        // the videos part is used.
        string photos = result.Saved == 1 ? "1 original" : string.Create(culture, $"{result.Saved:N0} originals");
        string videos = result.VideosSaved == 1
            ? "1 Live Photo video"
            : string.Create(culture, $"{result.VideosSaved:N0} Live Photo videos");
        string saved = result.Saved > 0 && result.VideosSaved > 0
            ? photos + " and " + videos
            : (result.Saved > 0 ? photos : videos);

        // With both counts at 0 the saved text is not used.
        parts.Add(result.Saved + result.VideosSaved > 0
            ? string.Create(culture, $"Fetched {saved} ({SizeFormat.Bytes(result.BytesSaved)}) into {folder}, each checked against iCloud's checksum.")
            : "Nothing new was fetched into " + folder + ".");

        if (result.AlreadyThere > 0)
        {
            parts.Add(string.Create(culture, $"{result.AlreadyThere:N0} {(result.AlreadyThere == 1 ? "was" : "were")} already there from an earlier fetch."));
        }

        if (result.NotInCloud > 0)
        {
            parts.Add(string.Create(culture, $"{result.NotInCloud:N0} {(result.NotInCloud == 1 ? "is" : "are")} no longer in iCloud."));
        }

        if (gaps is { WithoutItemName: > 0 } g)
        {
            // Tells somebody why an item can still be missing after a fetch that otherwise worked, rather
            // than leaving them thinking it was not tried.
            parts.Add(string.Create(culture, $"{g.WithoutItemName:N0} {(g.WithoutItemName == 1 ? "has" : "have")} no record in the backup of where {(g.WithoutItemName == 1 ? "it is" : "they are")} in iCloud, so {(g.WithoutItemName == 1 ? "it" : "they")} could not be asked for."));
        }

        // TooLarge counts as a failure here, as it does in the CSV.
        int failed = result.Failed + result.TooLarge;
        if (failed > 0 || result.VideosFailed > 0)
        {
            var which = new List<string>();
            if (failed > 0)
            {
                which.Add(string.Create(culture, $"{failed:N0} {(failed == 1 ? "original" : "originals")}"));
            }

            if (result.VideosFailed > 0)
            {
                which.Add(string.Create(culture, $"{result.VideosFailed:N0} Live Photo {(result.VideosFailed == 1 ? "video" : "videos")}"));
            }

            parts.Add(string.Join(" and ", which) + " could not be fetched; " + NotFetchedName + " in the folder names each one and why.");
        }

        if (result.EndedEarly)
        {
            string advice = result.Stopped?.Advice ?? "It ended early because " + result.StoppedBecause + ".";
            parts.Add(advice + (result.NotAttempted > 0
                ? string.Create(culture, $" {result.NotAttempted:N0} {(result.NotAttempted == 1 ? "was" : "were")} not reached. Fetch again to carry on: what is already saved is skipped.")
                : " Fetch again to carry on: what is already saved is skipped."));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Writes everything a fetch left out, and why, as a CSV in <paramref name="folder"/>, so it can be
    /// sorted and filtered later rather than seen only in one passing message. Returns the file's path,
    /// or null when nothing was left out and so nothing was written.
    /// </summary>
    internal static async Task<string?> WriteNotFetchedAsync(FetchResult result, string folder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(result);

        // NotInCloud items go into the list too, though Describe reports them apart from the
        // failures. Video problems are listed alongside.
        FetchedFile[] missed = [.. result.Files.Where(file => file.Outcome is FetchOutcome.Failed
            or FetchOutcome.TooLarge or FetchOutcome.NotInCloud), .. result.VideoProblems];
        if (missed.Length == 0)
        {
            return null;
        }

        var csv = new StringBuilder("File,Taken,Why it was not fetched\r\n");
        foreach (var file in missed)
        {
            csv.Append(Core.Text.CsvCell.Encode(file.FileName)).Append(',')
                .Append(Core.Text.CsvCell.Encode(
                    file.Taken?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))).Append(',')
                .Append(Core.Text.CsvCell.Encode(file.Reason)).Append("\r\n");
        }

        // Created here because a run that saved nothing may not have created the folder.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, NotFetchedName);

        // UTF-8 with the BOM rather than without it: a spreadsheet that has to guess a file's encoding
        // gets names with accents wrong.
        await File.WriteAllTextAsync(path, csv.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
            cancellationToken).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Records what a fetch left out in its folder, and removes an older list when
    /// <paramref name="replacesOld"/> and nothing is left out now. A list that cannot be written is
    /// logged rather than thrown.
    /// </summary>
    internal static async Task NoteLeftOutAsync(FetchResult result, string folder, bool replacesOld)
    {
        try
        {
            // With CancellationToken.None the list is still written when the run's own token has
            // been cancelled by the time it ended.
            if (await WriteNotFetchedAsync(result, folder, CancellationToken.None).ConfigureAwait(true) is null
                && replacesOld)
            {
                // Only when replacesOld. A run that ended early or skipped items keeps the older
                // list, since that list may name items this run never tried.
                var stale = Path.Combine(folder, NotFetchedName);
                if (File.Exists(stale))
                {
                    File.Delete(stale);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning("The list of what was not fetched from iCloud could not be written ({Kind}).",
                ex.GetType().Name);
        }
    }

    internal void NotifySignInNeeded()
    {
        _toast(
            "Valdetec needs you to sign in to iCloud again to keep your photos in sync. Open Valdetec and choose Sign in under Settings > iCloud.",
            false);

        if (!Host.Notifier.IsAppInForeground)
        {
            Host.Notifier.Notify(
                "Sign in to iCloud again",
                "Valdetec needs you to sign in to iCloud again to keep your photos in sync. Open Valdetec and choose Sign in under Settings > iCloud.",
                AttentionKind.Failed);
        }
    }
    private IReadOnlyList<string> Folders(string root, string folder) =>
    [
        folder,
        .. ICloud.FoldersFor(root),
    ];

    private async Task<ICloudFetchFlow.RunReport> RunAsync(
        OperationHandle handle,
        ICloudFetchChoice choice,
        Action<FetchResult> remember,
        bool quiet,
        Func<ICloudConnection, CancellationToken, Task<Outcome>> work)
    {
        var token = handle.CancellationToken;

        // A connection of its own for this fetch, disposed whichever way the run ends.
        using var connection = ICloud.Connect();
        // Null when there is no signed-in session. The handle is failed so that the footer says
        // why.
        if (connection is null)
        {
            handle.Fail("Not signed in to iCloud.");
            return new RunReport(null, null, "Not signed in to iCloud.");
        }

        // Held for exactly as long as the fetch runs.
        using var keepAwake = Host.KeepAwake.Acquire(KeepAwakeReason);
        try
        {
            // On a thread of its own rather than the window's: a fetch is sustained work. The rest of
            // this method comes back onto the window's thread.
            var outcome = await Task.Run(() => work(connection, token), token).ConfigureAwait(true);

            // Runs whenever the work returned, even when it reports a failure, and before any
            // ForgetSession below.
            ICloud.KeepSession();

            if (outcome.Failure is { } failure)
            {
                if (failure.Problem == CloudProblem.SessionNotAccepted)
                {
                    ICloud.ForgetSession();
                }

                Log.Warning("iCloud fetch could not start: {Problem}.", failure.Problem);
                handle.Fail(failure.Advice);
                _toast(failure.Advice, false);
                NotifyIfAway(handle, failure.Advice);
                return new RunReport(null, failure, failure.Advice);
            }

            if (outcome.Result is not { } result)
            {
                var summary = "Nothing was fetched: " + (outcome.Problem ?? "the fetch did not get that far") + ".";
                handle.Fail(summary);
                _toast(summary, false);
                return new RunReport(null, null, summary);
            }

            // Remembered whenever there has been a fetch, before what was left out is written.
            remember(result);

            // An older list is replaced only when the pass covered every item and did not end
            // early.
            await NoteLeftOutAsync(result, choice.Folder, outcome.CoversAll && !result.EndedEarly).ConfigureAwait(true);

            string summary2 = Describe(result, outcome.Gaps, choice.Folder);
            Log.Information(
                "iCloud fetch ended: {Saved} saved, {Videos} videos, {Already} already there, {NotInCloud} not in iCloud, {Failed} failed, {NotReached} not reached, stopped: {Stopped}, automatic: {Automatic}.",
                result.Saved, result.VideosSaved, result.AlreadyThere, result.NotInCloud,
                result.Failed + result.TooLarge, result.NotAttempted, result.Stopped?.Problem.ToString() ?? result.StoppedBecause ?? "no", quiet);

            // An account that turned out to be signed out is forgotten here.
            if (result.Stopped?.Problem == CloudProblem.SessionNotAccepted)
            {
                ICloud.ForgetSession();
            }

            // A stop the user asked for is told apart from any other early end by StoppedBecause's
            // exact text, so that text and this literal have to change together.
            if (result.StoppedBecause == "it was stopped")
            {
                handle.ReportCancelled(summary2);
            }
            else if (result.EndedEarly)
            {
                handle.Fail(summary2);
            }
            else
            {
                handle.Complete(summary2);
            }

            // The automatic run says nothing when nothing happened: a daily toast for "no change" trains
            // everybody to ignore toasts.
            bool clean = !result.EndedEarly && result.Failed + result.TooLarge + result.VideosFailed == 0;
            // Silent only for a quiet run that saved nothing and ended cleanly; a manual run
            // always toasts.
            if (!quiet || result.Saved + result.VideosSaved > 0 || !clean)
            {
                _toast(summary2, clean);
                NotifyIfAway(handle, summary2);
            }

            if (choice.OpenWhenDone && result.Saved + result.VideosSaved > 0 && !result.EndedEarly)
            {
                await Reveal(choice.Folder).ConfigureAwait(true);
            }

            return new RunReport(result, null, summary2);
        }
        catch (OperationCanceledException)
        {
            // A stop gives no toast and no away notification; only the footer entry says so.
            const string cancelled = "Stopped. What was already saved is kept, and syncing again carries on from there.";
            handle.ReportCancelled(cancelled);
            return new RunReport(null, null, cancelled);
        }
        catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException
            or SqliteException or ObjectDisposedException)
        {
            Log.Warning(ex, "iCloud fetch failed.");
            string failed = "The fetch could not be finished: " + ex.Message;
            handle.Fail(failed);
            _toast(failed, false);
            return new RunReport(null, null, failed);
        }
    }

    /// <summary>
    /// Tells the user how a fetch ended when they are in another window.
    /// </summary>
    private void NotifyIfAway(OperationHandle handle, string summary)
    {
        if (Host.Notifier.IsAppInForeground)
        {
            return;
        }

        // Read after Complete, Fail or ReportCancelled has set the state. Any state other than
        // Completed or Cancelled is shown as not finished.
        var (title, kind) = handle.State switch
        {
            OperationState.Completed => ("Fetching from iCloud finished", AttentionKind.Finished),
            OperationState.Cancelled => ("Fetching from iCloud stopped", AttentionKind.Stopped),
            _ => ("Fetching from iCloud did not finish", AttentionKind.Failed),
        };

        Host.Notifier.Notify(title, summary, kind);
    }

    private static DirectProgress<FetchProgress> Progress(OperationHandle handle) => new(step =>
    {
        // A Total of 0 or less reports no fraction. Otherwise the fraction is clamped, so 12 done
        // of 10 shows as 1.
        handle.Report(new OperationProgress(
            step.Total <= 0 ? null : Math.Clamp((double)step.Done / step.Total, 0, 1),
            "Fetching from iCloud",
            step.Current,
            step.Done,
            step.Total,
            step.BytesSaved));
    });

    private FetchOptions Options(ICloudFetchChoice choice) => new(choice.Folder)
    {
        IncludeLivePhotoVideos = choice.IncludeLivePhotoVideos,
        BusyWait = BusyWait,
    };

    private Action<FetchResult> Remember(string backupRoot, string folder) => result =>
    {
        // Counts originals saved and already there, not videos: 3 saved and 5 already there record
        // 8. A run that found none writes no record, so the last one stays.
        int saved = result.Saved + result.AlreadyThere;
        if (saved > 0)
        {
            ICloud.RecordFetch(backupRoot, new ICloudFetchRecord(folder, saved, DateTimeOffset.Now));
        }
    };

    /// <summary>
    /// Claims this flow's one in-flight slot for a fetch the user asked for, and says so when another
    /// fetch already holds it.
    /// </summary>
    private OperationHandle? Start(string title, string folder)
    {
        var handle = Claim(title, folder);
        if (handle is null)
        {
            _toast("Valdetec is already fetching from iCloud. That has to finish, or be stopped, first.", false);
        }

        return handle;
    }

    private OperationHandle? Claim(string title, string detail)
    {
        var handle = _operations.TryStart(OperationKey, title, detail);
        if (handle is not null)
        {
            // The handler removes itself once the handle finishes, and BusyChanged is raised here
            // for the start.
            handle.PropertyChanged += OnRunChanged;
            RaiseBusyChanged();
        }

        return handle;
    }

    /// <summary>
    /// The flow's once a fetch ends: whichever way it ended, and whoever ended it.
    /// </summary>
    private void OnRunChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OperationHandle.State)
            && sender is OperationHandle { IsFinished: true } handle)
        {
            // Unsubscribed at the first finished state, so a finished handle raises BusyChanged
            // only once.
            handle.PropertyChanged -= OnRunChanged;
            RaiseBusyChanged();
        }
    }

    /// <summary>
    /// Raised when a fetch of this kind starts or finishes.
    /// </summary>
    public event EventHandler? BusyChanged;

    private void RaiseBusyChanged()
    {
        // Listeners always hear BusyChanged on the window's thread: it is invoked directly there
        // and posted from anywhere else.
        if (Dispatcher.UIThread.CheckAccess())
        {
            BusyChanged?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            Dispatcher.UIThread.Post(() => BusyChanged?.Invoke(this, EventArgs.Empty));
        }
    }

    /// <summary>
    /// Stops any fetch running, the backup's and the library copy's alike (both run under the one
    /// <see cref="OperationKey"/>); a no-op otherwise.
    /// </summary>
    internal void StopRunning()
    {
        // ToList takes a snapshot, so the loop does not enumerate the tracker's collection while
        // cancelling.
        foreach (var operation in _operations.Operations
            .Where(operation => operation.IsRunning && operation.Key == OperationKey)
            .ToList())
        {
            operation.Cancel();
        }
    }

    /// <summary>
    /// Asks for the same one-time agreement every fetch here asks first, for a caller that uses iCloud
    /// Photos directly.
    /// </summary>
    internal Task<bool> EnableAsync() => PrepareAsync();

    /// <summary>
    /// The one confirmation every fetch this flow runs shares: asked once, the first time any of them
    /// is asked for (<see cref="ICloudPhotos.IsEnabled"/>).
    /// </summary>
    private async Task<bool> PrepareAsync()
    {
        if (ICloud.IsEnabled)
        {
            return true;
        }

        bool agreed = await _dialogs.ShowAsync<bool>(new ConfirmDialogViewModel(
            "Use iCloud Photos with Valdetec?",
            Notice,
            "Turn on and continue",
            destructive: false,
            denyLabel: "Not now")).ConfigureAwait(true);

        // "Not now" leaves IsEnabled off, so the question comes back on the next fetch.
        if (agreed)
        {
            ICloud.IsEnabled = true;
        }

        return agreed;
    }

    private async Task<bool> SignInAsync()
    {
        // Not cancellable from here.
        if (await ICloud.EnsureSignedInAsync(CancellationToken.None).ConfigureAwait(true))
        {
            return true;
        }

        _toast("Not signed in to iCloud, so nothing was fetched.", false);
        return false;
    }

    public static IReadOnlyList<string> AboutPoints { get; } =
    [
        "You sign in on Apple's own page. Valdetec never sees your password.",
        "Valdetec only reads from iCloud. Nothing in iCloud or in a backup is changed or deleted.",
        "It uses the private connection icloud.com itself uses. Apple doesn't offer it to other apps and can change it, which would stop this working until Valdetec is updated.",
        "Apple's iCloud terms don't allow automated access, so use this at your own risk.",
        "With Advanced Data Protection on, first turn on Access iCloud Data on the Web on your iPhone.",
    ];

    /// <summary>
    /// Has to stay below AboutPoints. Static initializers in one file run top to bottom, and with
    /// AboutPoints still null here string.Join would throw and the type would fail to initialise.
    /// </summary>
    public static string Notice { get; } = Summary + "\n\n• "
        + string.Join("\n• ", AboutPoints);
}
