using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The iCloud settings group: Apple's download, whether the sign-in stays, and what
/// Valdetec does to the backup you pick and to the copy it keeps in sync on its own.
///
/// What it shows about the copies kept up to date comes from <see cref="ICloudAutoFill"/>,
/// which also runs the checks.
/// </summary>
public sealed partial class ICloudSettingsViewModel : ViewModelBase
{
    private readonly ICloudFetchFlow _flow;
    private readonly SettingsViewModel? _settings;

    public ICloudSettingsViewModel(ICloudFetchFlow flow, SettingsViewModel? settings = null)
    {
        ArgumentNullException.ThrowIfNull(flow);
        _flow = flow;
        _settings = settings;

        var choices = new List<ICloudIntervalChoice>();
        // One choice per entry of AutoFillChoices, in that order.
        choices.AddRange(ICloudPhotos.AutoFillChoices.Select(hours => new ICloudIntervalChoice(hours, IntervalLabel(hours))));
        Intervals = choices.AsReadOnly();

        ICloud.PropertyChanged += OnICloudChanged;

        // The auto-fill state changes as it runs, and the card's status has to follow it.
        Auto.PropertyChanged += (_, e) =>
        {
            // Other auto-fill properties change nothing shown here and are ignored.
            if (e.PropertyName is nameof(ICloudAutoFill.StatusText) or nameof(ICloudAutoFill.State) or nameof(ICloudAutoFill.IsOn))
            {
                OnPropertyChanged(nameof(AutoStatusText));
                OnPropertyChanged(nameof(AutoNeedsSignIn));
                CheckNowCommand.NotifyCanExecuteChanged();
                // The kept rows show Auto.ResultFor and Auto.LibraryResult, so they are rebuilt as
                // the state moves.
                RebuildKept();
            }
        };

        // Closing the window and closing the app are the same thing here, so a change of
        // what the close button does can change this note too.
        if (settings is not null)
        {
            settings.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SettingsViewModel.CloseBehavior))
                {
                    OnPropertyChanged(nameof(ClosingStopsFillIn));
                }
            };
        }

        // A finished download changes what the kept rows show.
        WeakReferenceMessenger.Default.Register<ICloudSettingsViewModel, ICloudFetchRecorded>(this, static (recipient, _) => recipient.RebuildKept());
        // Fills the rows once, since no change event has arrived yet.
        RebuildKept();
    }

    public ICloudPhotos ICloud => _flow.ICloud;

    /// <summary>
    /// The copies Valdetec writes on its own, and when it checks them.
    /// </summary>
    public ICloudAutoFill Auto => _flow.Auto;

    public static string Summary =>
        "Valdetec can download the full-size originals of your photos and videos from iCloud: to fill in what a backup is missing, or to keep a copy of your whole library on this PC.";

    public static IReadOnlyList<string> AboutPoints => ICloudFetchFlow.AboutPoints;

    public bool IsEnabled
    {
        get => ICloud.IsEnabled;
        set => ICloud.IsEnabled = value;
    }

    public bool StaySignedIn
    {
        get => ICloud.StaySignedIn;
        set => ICloud.StaySignedIn = value;
    }

    public bool IsSignedIn => ICloud.IsSignedIn;

    public string StatusText => ICloud.IsEnabled
        ? !ICloud.IsSignedIn
            ? "Not signed in. Valdetec opens Apple's sign-in page when it needs to."
            : ICloud.StaySignedIn
                ? "Signed in to iCloud. You stay signed in when Valdetec closes, until you sign out."
                : "Signed in to iCloud until Valdetec closes."
        : "Off.";

    public static string StaySignedInNote =>
        "Keeps your iCloud sign-in on this PC, encrypted for your Windows account, and keeps it active while Valdetec runs, so you don't have to sign in again after a restart. iCloud may still ask again now and then.";

    public static string AutoFillNote =>
        "Backups and the iCloud Photos copy you keep in sync are checked at this interval, and a backup also right after each new backup. Only while Valdetec is running, with its window open or its icon by the clock.";

    public IReadOnlyList<ICloudIntervalChoice> Intervals { get; }

    public ICloudIntervalChoice? SelectedInterval
    {
        // An hours value that is not among the choices shows the third choice. This needs at least
        // three choices, or the index throws.
        get => Intervals.FirstOrDefault(choice => choice.Hours == ICloud.AutoFillHours) ?? Intervals[2];
        set
        {
            // A null selection, as a selector can send while its items change, leaves the stored
            // interval alone.
            if (value is not null)
            {
                ICloud.AutoFillHours = value.Hours;
            }
        }
    }

    public ObservableCollection<ICloudKeptBackupRow> KeptRows { get; } = [];

    public bool HasKeptRows => KeptRows.Count > 0;

    public string AutoStatusText => Auto.StatusText;
    public bool AutoNeedsSignIn => Auto.NeedsSignIn;

    /// <summary>
    /// Closing the window exits Valdetec (see settings), so any check behind it stops
    /// too: the note says so rather than leaving it to be discovered.
    /// </summary>
    public bool ClosingStopsFillIn => _settings?.ExitsWhenClosed ?? false;
    public static string ClosingStopsFillInNote =>
        "Closing Valdetec's window exits it, which stops these checks until you open Valdetec again.";

    /// <summary>
    /// E.g. 1 gives "Every hour", 24 gives "Once a day", 6 gives "Every 6 hours".
    /// </summary>
    public static string IntervalLabel(int hours) => hours switch
    {
        1 => "Every hour",
        24 => "Once a day",
        _ => $"Every {hours} hours",
    };

    private bool CanSignIn() => ICloud.IsEnabled && !ICloud.IsSignedIn && ICloud.CanSignIn;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync() => await ICloud.EnsureSignedInAsync(CancellationToken.None).ConfigureAwait(true);

    /// <summary>
    /// A session kept on disk can be signed out of even while no sign-in is active.
    /// </summary>
    private bool CanSignOut() => ICloud.IsSignedIn || ICloud.HasKeptSession;

    public bool ShowSignOut => CanSignOut();

    /// <summary>
    /// Available whenever there is an account here to sign out of -- on screen or only
    /// kept.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSignOut))]
    private Task SignOutAsync() => ICloud.SignOutAsync();

    /// <summary>
    /// Refused while a check is running, so two checks never overlap from here.
    /// </summary>
    private bool CanCheckNow() => Auto.IsOn && !Auto.IsChecking;

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private Task CheckNowAsync() => Auto.CheckNowAsync();

    /// <summary>
    /// Switches the close button to keep Valdetec running by the clock, so the checks
    /// go on after the window is closed.
    /// </summary>
    [RelayCommand]
    private void KeepRunningWhenClosed()
    {
        // Without settings there is no close behaviour to change, and the command does nothing.
        if (_settings is not null)
        {
            _settings.CloseBehavior = CloseBehavior.KeepInTray;
        }
    }

    private void OnICloudChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // IsEnabled, StaySignedIn and IsSignedIn share their names with ICloudPhotos, so passing
        // the name on refreshes them.
        OnPropertyChanged(e.PropertyName);

        switch (e.PropertyName)
        {
            // A change in sign-in state moves the status text, every command's CanExecute and the
            // rows' results.
            case nameof(ICloudPhotos.IsSignedIn):
            case nameof(ICloudPhotos.IsEnabled):
            case nameof(ICloudPhotos.StaySignedIn):
            case nameof(ICloudPhotos.HasKeptSession):
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(ShowSignOut));
                SignInCommand.NotifyCanExecuteChanged();
                SignOutCommand.NotifyCanExecuteChanged();
                CheckNowCommand.NotifyCanExecuteChanged();
                RebuildKept();
                break;
            case nameof(ICloudPhotos.AutoFillHours):
                // SelectedInterval is derived from AutoFillHours and has to be raised under its
                // own name.
                OnPropertyChanged(nameof(SelectedInterval));
                break;
            // Each of these changes which rows exist or what they show.
            case nameof(ICloudPhotos.KeptFilled):
            case nameof(ICloudPhotos.LastAutoCheck):
            case nameof(ICloudPhotos.LibraryFolder):
            case nameof(ICloudPhotos.LibraryKeepSynced):
                RebuildKept();
                CheckNowCommand.NotifyCanExecuteChanged();
                break;
        }
    }

    private void RebuildKept()
    {
        // Rows are recreated rather than updated, because each row's text is fixed when it is
        // built.
        KeptRows.Clear();
        foreach (var kept in ICloud.KeptFilled)
        {
            KeptRows.Add(new ICloudKeptBackupRow(
                kept.Name,
                _flow.FolderFor(kept.Root),
                Auto.ResultFor(kept.Root),
                () => ICloud.KeepFilled(kept.Root, kept.Name, false)));
        }

        // The whole library is the last line, once it is being kept.
        if (ICloud.LibraryKeepSynced && ICloud.LibraryFolder is { } folder)
        {
            KeptRows.Add(new ICloudKeptBackupRow(
                ICloudLibraryViewModel.Title,
                folder,
                Auto.LibraryResult,
                () => ICloud.LibraryKeepSynced = false));
        }

        // HasKeptRows is not raised by the collection itself, so it is raised after every rebuild.
        OnPropertyChanged(nameof(HasKeptRows));
    }
}

/// <summary>
/// One interval in the selector.
/// </summary>
public sealed record ICloudIntervalChoice(int Hours, string Label);

/// <summary>
/// One backup Valdetec is keeping up to date, with a way to stop keeping it.
/// </summary>
public sealed partial class ICloudKeptBackupRow(string name, string folder, string? result, Action stop) : ViewModelBase
{
    /// <summary>
    /// Set once: a changed result shows up as a new row from RebuildKept, not as an update to this
    /// one.
    /// </summary>
    public string Name { get; } = name;
    public string FolderText { get; } = folder;
    public string? ResultText { get; } = result;
    public bool HasResult => ResultText is not null;

    [RelayCommand]
    private void Stop() => stop();
}
