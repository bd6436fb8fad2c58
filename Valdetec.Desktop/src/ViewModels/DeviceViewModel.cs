using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Devices;
using Valdetec.Devices;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// A device plugged into this machine, and the one action that belongs to it.
/// </summary>
public sealed partial class DeviceViewModel : ViewModelBase
{
    internal const string TrustInterrupted = "Your iPhone stopped answering before it trusted this PC. Unplug it, plug it back in, unlock it, and try again.";

    private readonly IDeviceConnector _connector;
    private readonly Func<DeviceViewModel, Task> _backup;
    private readonly SettingsStore? _settings;
    /// <summary>
    /// A set, so attaching twice over the same route counts once and one detach clears it.
    /// </summary>
    private readonly HashSet<DeviceConnectionRoute> _routes = [];
    private bool _loadingPreferences;
    private TaskCompletionSource _changed = NewChange();

    public DeviceViewModel(string udid, string serial, IDeviceConnector connector, Func<DeviceViewModel, Task> backup,
        SettingsStore? settings = null, DeviceConnectionRoute route = DeviceConnectionRoute.Usb)
    {
        Udid = udid;
        Serial = serial;
        _connector = connector;
        _backup = backup;
        _settings = settings;
        _routes.Add(route);
        // Only the identifiers are known until RefreshAsync or RunTrustAsync replaces this with
        // the connection's device.
        Device = new ConnectedDevice(udid, serial, null, null, null, null, null, null, null);
        // Suppresses OnAutoBackupEnabledChanged's write-back, so loading the stored value never
        // saves settings. AutoBackupNote is still set.
        _loadingPreferences = true;
        AutoBackupEnabled = settings?.DeviceRecord(udid).AutoBackup == true;
        _loadingPreferences = false;
    }

    public string Udid { get; }

    public CategoryTint Tint => CategoryPalette.ForName(Udid);

    public string Serial { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Name))]
    [NotifyPropertyChangedFor(nameof(AutoBackupDetail))]
    [NotifyPropertyChangedFor(nameof(ModelLine))]
    [NotifyPropertyChangedFor(nameof(Facts))]
    [NotifyPropertyChangedFor(nameof(HasFacts))]
    [NotifyPropertyChangedFor(nameof(LinkAdvice))]
    [NotifyPropertyChangedFor(nameof(HasLinkAdvice))]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    private ConnectedDevice device;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText))]
    [NotifyPropertyChangedFor(nameof(StateSymbol))]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    [NotifyPropertyChangedFor(nameof(NeedsTrust))]
    [NotifyPropertyChangedFor(nameof(IsBackingUp))]
    [NotifyPropertyChangedFor(nameof(IsWaitingToReconnect))]
    [NotifyPropertyChangedFor(nameof(IsRestoring))]
    [NotifyPropertyChangedFor(nameof(ShowsRestoreCard))]
    [NotifyPropertyChangedFor(nameof(NeedsAttention))]
    [NotifyPropertyChangedFor(nameof(ShowsBackupPreferences))]
    [NotifyPropertyChangedFor(nameof(AutomationName))]
    [NotifyCanExecuteChangedFor(nameof(BackUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(TrustCommand))]
    private DeviceUiState state;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrustHeadline))]
    [NotifyPropertyChangedFor(nameof(TrustDetail))]
    private TrustState trust;

    [ObservableProperty]
    private string? encryptionText;

    [ObservableProperty]
    private bool? willEncrypt;

    /// <summary>
    /// The encryption choice offered on this device's page, if any.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEncryptionCard))]
    [NotifyPropertyChangedFor(nameof(ShowsReadOnlyEncryptionNote))]
    [NotifyPropertyChangedFor(nameof(ShowsEncryptionSwitchHint))]
    private BackupEncryptionViewModel? encryptionCard;

    public bool ShowsEncryptionCard => EncryptionCard?.IsOffered == true;
    /// <summary>
    /// Also true when there is no card at all.
    /// </summary>
    public bool ShowsReadOnlyEncryptionNote => !ShowsEncryptionCard;
    public bool ShowsEncryptionSwitchHint => EncryptionCard?.IsWaitingForSwitch == true;

    /// <summary>
    /// These three depend on the card's own properties, which raise no notification here, so the
    /// owner calls this when the card changes.
    /// </summary>
    internal void RefreshEncryptionCard()
    {
        OnPropertyChanged(nameof(ShowsEncryptionCard));
        OnPropertyChanged(nameof(ShowsReadOnlyEncryptionNote));
        OnPropertyChanged(nameof(ShowsEncryptionSwitchHint));
    }

    [ObservableProperty]
    private string? problem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOperation))]
    private OperationHandle? operation;

    public bool HasOperation => Operation is not null;

    /// <summary>
    /// Whether this device is attached over at least one route right now.
    /// </summary>
    public bool IsAttached => _routes.Count > 0;

    public bool IsAttachedOver(DeviceConnectionRoute route) => _routes.Contains(route);

    [ObservableProperty]
    private string? reconnectText;

    public string Name => Device.DisplayName;
    public string ModelLine => Device.ModelLine;

    public bool IsReady => State == DeviceUiState.Ready;
    public bool NeedsTrust => State == DeviceUiState.NeedsTrust;
    public bool IsBackingUp => State == DeviceUiState.BackingUp;
    public bool IsWaitingToReconnect => State == DeviceUiState.WaitingToReconnect;
    public bool IsRestoring => State == DeviceUiState.Restoring;
    public bool ShowsRestoreCard => IsReady || IsRestoring;
    public bool NeedsAttention => NeedsTrust || IsWaitingToReconnect;

    public bool ShowsBackupPreferences
        => _settings is not null && State is DeviceUiState.Ready or DeviceUiState.BackingUp
            or DeviceUiState.WaitingToReconnect;

    public string StateText => State switch
    {
        DeviceUiState.Connecting => "Connecting…",
        DeviceUiState.NeedsTrust => "Trust needed",
        DeviceUiState.Ready => "Ready",
        DeviceUiState.BackingUp => "Backing up",
        DeviceUiState.WaitingToReconnect => "Waiting to reconnect",
        DeviceUiState.Restoring => "Restoring",
        _ => "Unavailable"
    };

    public Symbol StateSymbol => State switch
    {
        DeviceUiState.Ready => Symbol.CheckmarkCircle,
        DeviceUiState.BackingUp => Symbol.ArrowClockwise,
        DeviceUiState.NeedsTrust => Symbol.LockOpen,
        DeviceUiState.WaitingToReconnect => Symbol.Clock,
        DeviceUiState.Restoring => Symbol.ArrowClockwise,
        DeviceUiState.Unavailable => Symbol.PlugConnected,
        _ => Symbol.PhoneLaptop,
    };

    public string TrustHeadline => TrustCopy.Headline(Trust);

    public string TrustDetail => TrustCopy.Detail(Trust, Device.ConversationalName);

    /// <summary>The name VoiceOver and Narrator announce for this row.</summary>
    public string AutomationName => $"{Name}, {ModelLine}, {StateText}";

    /// <summary>
    /// The device's details as labelled rows, leaving out any that are empty.
    /// </summary>
    public IReadOnlyList<DeviceFact> Facts => BuildFacts(Device);

    /// <summary>
    /// Rebuilds the whole list on every read.
    /// </summary>
    public bool HasFacts => Facts.Count > 0;

    /// <summary>
    /// Advice for when the USB link is slower than the phone supports; null when there is none.
    /// </summary>
    public string? LinkAdvice => UsbLink.Advice(Device.ProductType, Device.UsbBitsPerSecond);

    public bool HasLinkAdvice => LinkAdvice is not null;

    private static List<DeviceFact> BuildFacts(ConnectedDevice device)
    {
        var facts = new List<DeviceFact>();
        var details = device.Details;

        Add("Name", device.Name);
        Add("Model", device.ModelName);
        Add("Model identifier", device.ProductType);
        Add("Model number", details?.ModelNumber);
        Add("Hardware model", details?.HardwareModel);
        Add("Region", details?.Region);
        Add("Color", details?.DeviceColor);
        // With both present this reads "os (build)"; a build without an OS version is dropped.
        Add("iOS version", device.OsVersion is { } os
            ? device.BuildVersion is { } build ? $"{os} ({build})" : os
            : null);
        Add("Activation", details?.ActivationState);
        Add("Time zone", details?.TimeZone);
        Add("Serial number", details?.SerialNumber);
        Add("UDID", device.Udid);
        Add("Phone number", details?.PhoneNumber);
        Add("IMEI", details?.Imei);
        Add("IMEI 2", details?.Imei2);
        Add("ICCID", details?.Iccid);
        Add("Carrier", details?.CarrierName);
        Add("SIM status", details?.SimStatus);
        Add("Modem firmware", details?.BasebandVersion);
        Add("Wi-Fi address", details?.WifiAddress);
        Add("Bluetooth address", details?.BluetoothAddress);
        // Storage appears only when the total is known; free space is appended only when it is
        // also known.
        if (details?.TotalDiskCapacity is { } total)
        {
            var storage = SizeFormat.Bytes(total);
            if (details.TotalDataAvailable is { } free)
                storage += " · " + SizeFormat.Bytes(free) + " free";
            Add("Storage", storage);
        }
        if (details?.BatteryPercent is { } percent)
            Add("Battery", details.BatteryIsCharging == true ? $"{percent}% · charging" : $"{percent}%");

        // How the phone is attached, as UsbLink describes it.
        Add("Connection", UsbLink.Describe(device.UsbBitsPerSecond));

        return facts;

        void Add(string label, string? value)
        {
            // Empty strings are left out just like nulls.
            if (!string.IsNullOrEmpty(value))
                facts.Add(new DeviceFact(label, value));
        }
    }

    [RelayCommand(CanExecute = nameof(IsReady))]
    private Task BackUpAsync() => _backup(this);

    [RelayCommand(CanExecute = nameof(NeedsTrust))]
    private async Task TrustAsync()
    {
        Problem = null;
        Trust = TrustState.Requested;
        try
        {
            // Open the session and ask for trust in one go; the phone shows its prompt during
            // this handshake.
            await using var connection = await _connector.ConnectAsync(Serial, CancellationToken.None);
            await RunTrustAsync(connection, CancellationToken.None);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            Trust = TrustState.Required;
            // A running backup or restore keeps its state; only the trust fields reset.
            if (!HasOperation)
                State = DeviceUiState.NeedsTrust;
            // An IOException that wraps another exception shows its own message. Anything else
            // gets the generic replug advice.
            Problem = ex is IOException { InnerException: not null } ? ex.Message : TrustInterrupted;
        }
        finally
        {
            // A request left unanswered goes back to Required, so the page is never left
            // waiting on a prompt that can no longer be answered.
            if (Trust == TrustState.Requested) Trust = TrustState.Required;
        }
    }

    internal async Task<bool> RunTrustAsync(IDeviceConnection connection, CancellationToken cancellationToken)
    {
        var progress = new DirectProgress<TrustState>(state => Trust = state);
        // Resumes on the captured context, so Device and State are set there.
        var trusted = await connection.EnsureTrustedAsync(progress, cancellationToken).ConfigureAwait(true);
        Device = connection.Device;
        // Device is replaced whatever the outcome, so a refused trust still shows the latest
        // details.
        State = trusted ? DeviceUiState.Ready : DeviceUiState.NeedsTrust;
        return trusted;
    }

    internal void ApplyEncryption(BackupEncryptionState encryption)
    {
        ArgumentNullException.ThrowIfNull(encryption);
        EncryptionText = encryption.Describe;
        WillEncrypt = encryption.WillEncrypt;
    }

    internal async Task RefreshAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = await _connector.ConnectAsync(Serial, cancellationToken);
            Device = connection.Device;
            Problem = null;
            if (connection.IsTrusted)
            {
                Trust = TrustState.Trusted;
                // As in TrustAsync, a backup or restore in progress keeps its state over a
                // refresh.
                if (!HasOperation)
                    State = DeviceUiState.Ready;
                // Encryption is only read from a trusted connection, so EncryptionText and
                // WillEncrypt keep their last values otherwise.
                ApplyEncryption(await connection.ReadEncryptionStateAsync(cancellationToken));
            }
            else
            {
                // A phone may already have been plugged in when Valdetec opened. Show the same one-tap
                // trust choice as a fresh connection instead of an inert "host trust failed" row.
                Trust = TrustState.Required;
                if (!HasOperation)
                    State = DeviceUiState.NeedsTrust;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes back to the caller instead of marking the device unavailable.
            throw;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // Preserve an existing backup/restore state and merely tell the user a refresh could not complete.
            if (!HasOperation) State = DeviceUiState.Unavailable;
            Problem = "This iPhone did not answer. Unplug it, plug it back in, and unlock it.";
        }
    }

    internal bool MarkDetached(DeviceConnectionRoute route)
    {
        // Removing a route that is not present changes nothing but still pulses waiters. Returns
        // true only once the last route is gone.
        _routes.Remove(route);
        Pulse();
        return !IsAttached;
    }

    /// <summary>
    /// Forgets every route at once, for when the phone itself has gone.
    /// </summary>
    internal void MarkDetached()
    {
        _routes.Clear();
        Pulse();
    }

    /// <summary>
    /// Records the device as attached over a route. Returns whether it was not attached before.
    /// </summary>
    internal bool MarkAttached(DeviceConnectionRoute route = DeviceConnectionRoute.Usb)
    {
        // Read before adding, so the result is true only for the first route, e.g. USB then Wi-Fi
        // returns true then false.
        var wasAttached = IsAttached;
        _routes.Add(route);
        Pulse();
        return !wasAttached;
    }

    /// <summary>
    /// Completes the next time this device is attached or detached over a route. Each change arms
    /// a fresh task, so waiters call this again after every change; once raised, a task stays raised.
    /// </summary>
    internal Task NextChangeAsync() => _changed.Task;

    /// <summary>
    /// Installs the fresh task before completing the old one, so a waiter that calls
    /// NextChangeAsync again from its continuation gets the new, pending task instead of the
    /// finished one. The exchange keeps two concurrent pulses from completing the same source twice
    /// or losing one.
    /// </summary>
    private void Pulse()
        => Interlocked.Exchange(ref _changed, NewChange()).TrySetResult();

    /// <summary>
    /// Continuations run asynchronously, so waiters never run inline inside MarkAttached or
    /// MarkDetached while the route set is being changed.
    /// </summary>
    private static TaskCompletionSource NewChange()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutoBackupDetail))]
    private bool autoBackupEnabled;

    [ObservableProperty]
    private string? autoBackupNote;

    /// <summary>
    /// What this phone's automatic backup setting means: off, waiting for a first backup to finish
    /// in the current folder, or on.
    /// </summary>
    public string AutoBackupDetail
    {
        get
        {
            // Empty without a settings store, matching ShowsBackupPreferences hiding the section.
            if (_settings is null) return string.Empty;

            var destination = _settings.ResolvedBackupDestination;
            // Compared with SameLocation rather than string equality, so automatic backup stays on
            // only while the confirmed folder still matches the current destination.
            var confirmed = SettingsStore.SameLocation(
                _settings.DeviceRecord(Udid).ConfirmedDestination, destination);
            if (!AutoBackupEnabled)
                return $"When this is on, {Name} is backed up to {destination} each time it connects "
                    + "while Valdetec is open — at most once a day.";
            if (!confirmed)
                return "Starts once a backup to " + destination + " has finished from this page. "
                    + "Automatic backups only write to a folder you have seen a backup finish in.";
            return $"On. {Name} is backed up to {destination} when it connects while Valdetec is "
                + "open — at most once a day.";
        }
    }

    /// <summary>
    /// When this phone was last backed up; null until a backup has finished.
    /// </summary>
    public string? LastBackupText
    {
        get
        {
            var last = _settings?.DeviceRecord(Udid).LastSuccessfulBackup;
            // Null until a successful backup is recorded or when there is no settings store.
            return last is { } at ? "Last backed up " + SizeFormat.DateTime(at) + "." : null;
        }
    }

    /// <summary>
    /// Raises change notifications for the backup preference text and the last backup time.
    /// </summary>
    internal void RefreshBackupHistory()
    {
        OnPropertyChanged(nameof(AutoBackupDetail));
        OnPropertyChanged(nameof(LastBackupText));
    }

    partial void OnAutoBackupEnabledChanged(bool value)
    {
        // The note follows every change, including the initial load.
        AutoBackupNote = DemoEdition.AutoBackupNote(value);
        if (_loadingPreferences || _settings is null) return;
        // Copies the stored record with only AutoBackup changed, keeping its other fields, then
        // saves straight away.
        _settings.SetDeviceRecord(Udid, _settings.DeviceRecord(Udid) with { AutoBackup = value });
        _settings.Save();
    }
}
