using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One place backups are looked for, with whether it can be reached right now.
/// </summary>
public sealed partial class BackupScanLocationViewModel : ViewModelBase
{
    public const string BuiltInHeading = "Built in · always checked";
    public const string AddedHeading = "Added by you";

    private readonly bool _userChosen;

    internal BackupScanLocationViewModel(string path, string label, bool canRemove,
        bool userChosen, Func<string, Task> open, Func<string, Task> remove,
        string? groupHeading = null)
    {
        Path = path;
        Label = label;
        CanRemove = canRemove;
        GroupHeading = groupHeading;
        _userChosen = userChosen;
        // State starts null, so Open stays disabled until a check reports the location Available.
        OpenCommand = new AsyncRelayCommand(() => open(path), () => State == ScanRootState.Available);
        // CanRemove never changes, so this command never needs re-evaluating.
        RemoveCommand = new AsyncRelayCommand(() => remove(path), () => CanRemove);
    }

    public string Path { get; }
    public string Label { get; }
    public bool CanRemove { get; }
    /// <summary>
    /// The heading that opens a contiguous group, null for a row that continues
    /// one.
    /// </summary>
    public string? GroupHeading { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Exists), nameof(StatusText))]
    public partial ScanRootState? State { get; private set; }

    public bool Exists => State == ScanRootState.Available;

    /// <summary>
    /// A null state means no check has finished yet. Any state not listed falls to the last
    /// message.
    /// </summary>
    public string StatusText => State switch
    {
        null => "Checking…",
        ScanRootState.Available => "Available",
        ScanRootState.NotConnected => "Not connected right now",
        ScanRootState.NotReachable => "Not reachable right now",
        _ => "Created by the first backup",
    };

    public IAsyncRelayCommand OpenCommand { get; }
    /// <summary>
    /// Enabled only where the location can be removed.
    /// </summary>
    public IAsyncRelayCommand RemoveCommand { get; }

    internal async Task CheckAsync(Func<string, bool> exists, TimeSpan timeout)
    {
        // Resuming on the captured context keeps the State change notifications on the caller's
        // context.
        var state = await ScanRootStatus.ClassifyAsync(
            Path, _userChosen, exists, timeout).ConfigureAwait(true);
        // CanExecute is not re-read when State changes, so Open has to be told explicitly.
        State = state;
        OpenCommand.NotifyCanExecuteChanged();
    }
}
