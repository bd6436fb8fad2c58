/*
 * Shows how many of one backup's photos and videos are only small copies, how many full-size
 * originals are already downloaded from iCloud and how many remain, and offers commands to
 * download, choose a folder, sign in and keep the backup filled. The constructor gets a
 * per-session fill object from the flow and subscribes to fill, iCloud, auto-fill, busy and
 * messenger notifications. Each of these leads to Refresh, which re-raises every derived property
 * and re-evaluates the sync command. EnsureLoadedAsync must run before counts appear, and
 * DisposeAsync removes every subscription the constructor made.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Valdetec.Cloud;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
namespace Valdetec.Desktop.ViewModels;
public sealed partial class ICloudSyncPageViewModel : SessionPageViewModel, IAsyncDisposable
{
public const string Title = "Sync with iCloud";
private readonly BackupSession _session;
private readonly ICloudFetchFlow _flow;
private readonly SessionWorkScope _work;
private readonly ICloudSessionFill _fill;
private readonly string _root;
private BackupGapsResult? _gaps;
private bool _noLibrary;
private bool _unreadable;
private Task? _loading;
internal ICloudSyncPageViewModel(
    BackupSession session,
    ICloudFetchFlow flow,
    SessionWorkScope work)
{
    ArgumentNullException.ThrowIfNull(session);
    ArgumentNullException.ThrowIfNull(flow);
    _session = session;
    _flow = flow;
    _work = work;
    // Key derived from the backup root; the folder, kept-filled flag, last fetch and auto-fill
    // result are all looked up per backup by this key.
    _root = ICloudPhotos.Key(
        session.Descriptor.Location.Root);
    // Created before Folder because the folder callback below refreshes it.
    _fill = flow.FillFor(session, work);
    Folder = new ICloudFolderViewModel(
        flow.FolderFor(_root),
        flow.PickFolder,
        chosen =>
        {
            ICloud.SetFolderFor(_root, chosen);
            _fill.RefreshAsync();
            Refresh();
        });
    _fill.PropertyChanged += OnFillChanged;
    ICloud.PropertyChanged += OnChanged;
    flow.Auto.PropertyChanged += OnChanged;
    flow.BusyChanged += OnBusyChanged;
    // Static handlers get the page through the recipient argument; DisposeAsync unregisters both
    // messages.
    WeakReferenceMessenger.Default.Register<ICloudSyncPageViewModel,
        ICloudFetchRecorded>(
        this,
        static (page, _) => page.Refresh());
    WeakReferenceMessenger.Default.Register<ICloudSyncPageViewModel,
        ICloudAutoChecked>(
        this,
        static (page, _) => page.Refresh());
}
private ICloudPhotos ICloud => _flow.ICloud;
public string DeviceName => _session.Descriptor.Device.DisplayLabel;
public ICloudFolderViewModel Folder { get; }

public bool IsLoading
{
    get
    {
        var task = _loading;
        // True before any load has started, since all three outcome fields are still unset, and
        // also after a cancelled load, because cancellation sets none of them.
        return (task is not null && !task.IsCompleted)
            || (_gaps is null && !_noLibrary && !_unreadable);
    }
}
public long InBackup => _gaps?.InBackup ?? 0;
/// <summary>
/// Clamped to Missing, so with 10 missing and 12 fetched this is 10 and Remaining is 0; with 4
/// fetched, Remaining is 6.
/// </summary>
public long FromICloud => Math.Min(_fill.Fetched.Count, Missing);
public long Missing => _gaps?.Missing.Count ?? 0;
public long Remaining => Math.Max(0, Missing - FromICloud);
/// <summary>
/// False for an empty library, even once counts are known.
/// </summary>
public bool HasCounts => _gaps is not null
    && InBackup + Missing > 0;
public bool HasRemaining => Remaining > 0;
public string InBackupLegend =>
    $"In this backup · {InBackup:N0}";
public string FromICloudLegend =>
    $"From iCloud · {FromICloud:N0}";
public string RemainingLegend =>
    $"Only small copies · {Remaining:N0}";
public string Headline
{
    get
    {
        // Library states are checked before counts, so an unreadable library never reports
        // numbers.
        if (_noLibrary)
        {
            return "This backup has no photo library, "
                + "so there is nothing to get from iCloud.";
        }

        if (_unreadable)
        {
            return "Valdetec could not read this "
                + "backup's photo library just now.";
        }

        if (_gaps is null)
        {
            return "Counting this backup's photos and videos…";
        }

        if (Missing == 0)
        {
            return "Every photo and video in this backup "
                + "is saved in full. There is nothing to "
                + "get from iCloud.";
        }

        if (FromICloud == 0)
        {
            return Missing == 1
                ? "1 photo or video in this backup is only a "
                    + "small copy. Its full-size original is "
                    + "in iCloud."
                : $"{Missing:N0} photos and videos in this "
                    + "backup are only small copies. Their "
                    + "full-size originals are in iCloud.";
        }

        return Remaining == 0
            ? $"All {Missing:N0} originals this backup was "
                + "missing are on this PC, downloaded from "
                + "iCloud."
            : $"{FromICloud:N0} of the {Missing:N0} originals "
                + "this backup is missing are on this PC. "
                + $"{Remaining:N0} "
                + (Remaining == 1
                    ? "is still only a small copy."
                    : "are still only small copies.");
    }
}
/// <summary>
/// With 4 fetched and 6 remaining this gives "Download the remaining 6"; with nothing remaining the
/// button checks for new items instead.
/// </summary>
public string SyncText => Remaining == 0
    ? "Check for new ones"
    : FromICloud == 0
        ? Remaining == 1
            ? "Download 1 original"
            : $"Download {Remaining:N0} originals"
        : $"Download the remaining {Remaining:N0}";
public bool KeepInSync
{
    get => ICloud.IsEnabled && ICloud.IsKeptFilled(_root);
    set
    {
        // The value isn't stored here; the getter reads iCloud state, so the guard stops a
        // binding's write-back of the same value from starting another run.
        if (value != KeepInSync)
        {
            // Fire-and-forget; the toggle shows the new state only after SetKeepInSyncAsync
            // refreshes.
            _ = SetKeepInSyncAsync(value);
        }
    }
}
public string KeepInSyncDetail =>
    "After each backup of this iPhone, and every "
    + ICloudFetchFlow.Hours(ICloud.AutoFillHours)
    + ", while Valdetec is running. How often "
    + "is in Settings > iCloud.";
public bool IsSyncing => _flow.IsBusy;
public string AccountText => ICloud.IsSignedIn
    ? "Signed in to iCloud"
    : "Not signed in to iCloud";
public bool IsSignedIn => ICloud.IsSignedIn;
public bool CanSignInHere => ICloud.IsEnabled
    && !ICloud.IsSignedIn;
public bool NeedsSignIn =>
    _flow.Auto.NeedsSignIn && KeepInSync;
public string? StatusText
{
    get
    {
        if (IsSyncing)
        {
            return "Downloading from iCloud. Progress is "
                + "at the bottom of the window.";
        }

        if (NeedsSignIn)
        {
            return "Waiting for you to sign in to iCloud.";
        }

        // An auto-fill result is shown only if a last auto-check time also exists; otherwise the
        // last fetch time, or no status at all.
        var result = _flow.Auto.ResultFor(_root);
        if (result is not null
            && ICloud.LastAutoCheck is { } checkedAt)
        {
            return "Checked "
                + SizeFormat.DateTime(checkedAt)
                + ". " + result;
        }

        return ICloud.LastFetchFor(_root) is { } fetch
            ? $"Last synced {SizeFormat.DateTime(fetch.When)}."
            : null;
    }
}
public bool HasStatus => StatusText is not null;
/// <summary>
/// Checks the disk on every read, so it only updates when Refresh re-raises it.
/// </summary>
public bool HasNotFetchedList => File.Exists(Path.Combine(
    Folder.Folder,
    "Not fetched from iCloud.csv"));
public static IReadOnlyList<string> Steps { get; } =
    new[]
    {
        "Valdetec finds the photos and videos this backup "
            + "holds only small copies of.",
        "It downloads their full-size originals from your "
            + "iCloud Photos into the folder below.",
        "The backup itself isn't changed. In Photos, these "
            + "show an iCloud label and open from the folder."
    };
internal Task Loading => _loading ?? Task.CompletedTask;
/// <summary>
/// The ??= makes repeated calls share one load task.
/// </summary>
public Task EnsureLoadedAsync() =>
    _loading ??= LoadAsync();
private async Task LoadAsync()
{
    try
    {
        // Resuming on the captured context, so the fields and the later Refresh run there.
        _gaps = await _fill.GapsAsync().ConfigureAwait(true);
        // A null gaps result means the backup has no photo library.
        _noLibrary = _gaps is null;
        // If this throws, _gaps may already be set while _unreadable also becomes true; Headline
        // checks _unreadable first.
        await _fill.EnsureKnownAsync().ConfigureAwait(true);
    }
    catch (OperationCanceledException)
    {
    }
    catch (Exception exception) when (exception is
        BackupException or IOException
        or UnauthorizedAccessException
        or Microsoft.Data.Sqlite.SqliteException
        or ObjectDisposedException)
    {
        Serilog.Log.Warning(exception,
            "The Sync with iCloud page could not read the "
            + "backup's photo library.");
        _unreadable = true;
    }
    // Runs on every outcome, including cancellation, so IsLoading is re-read once the task
    // completes.
    Refresh();
}
/// <summary>
/// Requires loaded counts, so syncing stays disabled while loading or when there is no library.
/// </summary>
private bool CanSync() => !IsSyncing
    && Folder.IsUsable
    && _gaps is not null;
[RelayCommand(CanExecute = nameof(CanSync))]
private async Task SyncAsync()
{
    // Starting the run before refreshing, so IsSyncing and the disabled command show while it is
    // in progress.
    var run = _flow.SyncBackupAsync(_session, _work);
    Refresh();
    await run.ConfigureAwait(true);
    Refresh();
}
[RelayCommand]
private async Task OpenFolderAsync()
{
    if (Directory.Exists(Folder.Folder))
    {
        await _flow.Reveal(Folder.Folder).ConfigureAwait(true);
    }
}
[RelayCommand]
private async Task OpenNotFetchedListAsync()
{
    var path = Path.Combine(
        Folder.Folder,
        "Not fetched from iCloud.csv");
    if (File.Exists(path))
    {
        await _flow.Reveal(path).ConfigureAwait(true);
    }
}
[RelayCommand]
private async Task SignInAsync() =>
    await ICloud.EnsureSignedInAsync(CancellationToken.None)
        .ConfigureAwait(true);
[RelayCommand]
private Task SignOutAsync() => ICloud.SignOutAsync();
private async Task SetKeepInSyncAsync(bool keep)
{
    // Enabling is attempted only when turning on while iCloud is off; if it fails, the change
    // notification makes the toggle fall back to the stored state.
    if (keep && !ICloud.IsEnabled
        && !await _flow.EnableAsync().ConfigureAwait(true))
    {
        OnPropertyChanged(nameof(KeepInSync));
        return;
    }

    ICloud.KeepFilled(_root, DeviceName, keep);
    if (keep)
    {
        // Turning on stores the page's current folder for this backup.
        ICloud.SetFolderFor(_root, Folder.Folder);
    }

    Refresh();
}
private void OnFillChanged(
    object? sender, System.ComponentModel.PropertyChangedEventArgs e)
{
    // Only Summary changes trigger a refresh; other fill property changes are ignored.
    if (e.PropertyName == nameof(ICloudSessionFill.Summary))
    {
        Refresh();
    }
}
private void OnChanged(
    object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
    Refresh();
private void OnBusyChanged(object? sender, EventArgs e) => Refresh();

private void Refresh()
{
    foreach (var name in new[]
    {
        nameof(IsLoading),
        nameof(InBackup),
        nameof(FromICloud), nameof(Missing), nameof(Remaining),
        nameof(HasCounts), nameof(HasRemaining),
        nameof(InBackupLegend), nameof(FromICloudLegend),
        nameof(RemainingLegend),
        nameof(Headline), nameof(SyncText),
        nameof(KeepInSync), nameof(KeepInSyncDetail),
        nameof(IsSyncing), nameof(NeedsSignIn), nameof(StatusText),
        nameof(HasStatus), nameof(HasNotFetchedList),
        nameof(AccountText),
        nameof(IsSignedIn), nameof(CanSignInHere)
    })
    {
        OnPropertyChanged(name);
    }
    // The command's CanExecute depends on IsSyncing, folder usability and loaded counts, so it
    // must be re-queried with each refresh.
    SyncCommand.NotifyCanExecuteChanged();
}
public ValueTask DisposeAsync()
{
    _fill.PropertyChanged -= OnFillChanged;
    ICloud.PropertyChanged -= OnChanged;
    _flow.Auto.PropertyChanged -= OnChanged;
    _flow.BusyChanged -= OnBusyChanged;
    WeakReferenceMessenger.Default.UnregisterAll(this);
    return ValueTask.CompletedTask;
}
}
