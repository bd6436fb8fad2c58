using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Keeps your whole iCloud Photos library on this PC as a folder of files -- your photos
/// apart from anything else you have filed away in iCloud, and no albums.
///
/// This sits on the Backups page because it is where the other copy of your photos
/// lives: one on another drive is a machine fault, one in iCloud is a sign-in away, and
/// the two together survive more than either one, which is what making a backup is for.
/// </summary>
public sealed partial class ICloudLibraryViewModel : ViewModelBase
{
    public const string Title = "iCloud Photos copy";

    public static string Description =>
        "Your whole iCloud Photos library as files in a folder on this PC, apart from any backup. " +
        "Valdetec only adds to it: nothing is deleted from the folder or from iCloud.";

    public static string ShortDescription => "Your whole library in a folder, apart from any backup.";

    public ICloudFolderViewModel Folder { get; }

    private readonly ICloudFetchFlow _flow;

    internal ICloudLibraryViewModel(ICloudFetchFlow flow)
    {
        _flow = flow;
        // The box starts at the flow's default folder. Only choosing a folder stores it as the
        // library folder.
        Folder = new ICloudFolderViewModel(
            flow.LibraryFolder,
            flow.PickFolder,
            chosen => ICloud.LibraryFolder = chosen);

        ICloud.PropertyChanged += OnChanged;
        flow.Auto.PropertyChanged += OnChanged;
        // IsSyncing and the Sync command's CanExecute both read the flow's busy flag, so they are
        // raised again whenever it changes.
        flow.BusyChanged += (_, _) => Refresh();

        // A message is sent when a copy has just finished: the busy flag has dropped before
        // it arrives.
        WeakReferenceMessenger.Default.Register<ICloudLibraryViewModel, ICloudFetchRecorded>(this, (card, _) => card.Refresh());

        // An automatic check can change whether a sign-in is needed.
        WeakReferenceMessenger.Default.Register<ICloudLibraryViewModel, ICloudAutoChecked>(this, (card, _) => card.Refresh());
    }

    private ICloudPhotos ICloud => _flow.ICloud;

    public bool HasCopy => ICloud.LibraryLastSync is not null;
    public bool IsSyncing => _flow.IsBusy;

    public string AccountText => ICloud.IsSignedIn ? "Signed in to iCloud" : "Not signed in to iCloud";
    public bool IsSignedIn => ICloud.IsSignedIn;
    public bool CanSignInHere => ICloud.IsEnabled && !ICloud.IsSignedIn;

    [RelayCommand]
    private async Task SignInAsync()
        => await ICloud.EnsureSignedInAsync(CancellationToken.None).ConfigureAwait(true);

    [RelayCommand]
    private Task SignOutAsync() => ICloud.SignOutAsync();

    public bool KeepUpToDate
    {
        get => ICloud.IsEnabled && ICloud.LibraryKeepSynced;
        set
        {
            // Setting the value it already has does nothing, so the binding writing back the same
            // value never starts the enable flow.
            if (value == KeepUpToDate)
            {
                return;
            }

            // Not awaited: the getter keeps reading the stored settings, so the box shows the old
            // value until SetKeepUpToDateAsync stores the new one or raises the change again.
            _ = SetKeepUpToDateAsync(value);
        }
    }

    public string KeepUpToDateDetail
        => "New photos are added every " + ICloudFetchFlow.Hours(ICloud.AutoFillHours) +
           " while Valdetec is running. Nothing is ever deleted from the folder.";

    /// <summary>
    /// What to say under the copy: that a download is under way, or where it stands. Null
    /// until one has run, which is when the summary about being up to date would be a lie.
    /// </summary>
    public string? StatusText
    {
        get
        {
            // Order matters: a running download outranks a pending sign-in, and both outrank the
            // last result.
            if (IsSyncing)
            {
                return "Downloading from iCloud. Progress is at the bottom of the window.";
            }

            if (KeepUpToDate && _flow.Auto.NeedsSignIn)
            {
                return "Waiting for you to sign in to iCloud.";
            }

            return ICloud.LibraryLastSync is { } last
                ? $"{last.Originals:N0} photos and videos · updated {SizeFormat.DateTime(last.When)}"
                : null;
        }
    }

    public bool HasStatus => StatusText is not null;

    public string SyncText => HasCopy ? "Update now" : "Download library";

    private bool CanSync() => !IsSyncing && Folder.IsUsable;

    [RelayCommand(CanExecute = nameof(CanSync))]
    private async Task SyncAsync()
    {
        // The folder in the box is stored first, so the download goes where the box says.
        ICloud.LibraryFolder = Folder.Folder;
        var download = _flow.SyncLibraryAsync();
        // Refreshed before awaiting, so the button and status show the busy state as soon as the
        // flow has set it, not only after the download ends.
        Refresh();
        await download.ConfigureAwait(true);
        // Refreshed again afterwards to show the new count, time and button text.
        Refresh();
    }

    [RelayCommand]
    private async Task OpenFolderAsync()
    {
        // Nothing happens when the folder does not exist yet, e.g. before the first download.
        if (Directory.Exists(Folder.Folder))
        {
            await _flow.Reveal(Folder.Folder).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Turning it on is the same flow as turning iCloud on, and can be refused the same
    /// way: what the box shows has to follow that, because OnChanged keeps the two in
    /// step.
    /// </summary>
    private async Task SetKeepUpToDateAsync(bool keep)
    {
        // If turning iCloud on is refused, raising KeepUpToDate makes the box reread the getter,
        // which is still false, so the tick is undone.
        if (keep && !ICloud.IsEnabled && !await _flow.EnableAsync().ConfigureAwait(true))
        {
            OnPropertyChanged(nameof(KeepUpToDate));
            return;
        }

        if (keep)
        {
            // Turning it on records the folder in the box as the folder to keep synced.
            ICloud.LibraryFolder = Folder.Folder;
        }

        ICloud.LibraryKeepSynced = keep;
        Refresh();
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        // Until a folder has been chosen, the box follows the default the flow offers.
        if (ICloud.LibraryFolder is null && !string.Equals(Folder.Folder, _flow.LibraryFolder, StringComparison.OrdinalIgnoreCase))
        {
            Folder.Folder = _flow.LibraryFolder;
        }

        // Every property derived from ICloud or the flow has to be listed here, or it goes stale
        // on screen.
        foreach (var name in new[] { nameof(HasCopy), nameof(IsSyncing), nameof(KeepUpToDate), nameof(KeepUpToDateDetail), nameof(StatusText), nameof(HasStatus), nameof(SyncText), nameof(AccountText), nameof(IsSignedIn), nameof(CanSignInHere) })
        {
            OnPropertyChanged(name);
        }

        // CanSync depends on IsSyncing and Folder.IsUsable.
        SyncCommand.NotifyCanExecuteChanged();
    }
}
