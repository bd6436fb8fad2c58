using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Names the folder a phone's backup will go into, and how much space it has. Offers starting the
/// backup, choosing another folder, cancelling, or asking to turn on backup encryption.
/// </summary>
public sealed partial class BackupDestinationDialogViewModel : DialogViewModelBase<bool>
{
    /// <summary>
    /// 32 GiB, 34,359,738,368 bytes. An estimate at or above this gets the "few hours" hint, and
    /// anything below it gets "under an hour".
    /// </summary>
    internal const long QuickFirstBackupBytes = 32L * 1024 * 1024 * 1024;

    private readonly SettingsStore _settings;
    private readonly Func<Task<string?>> _pickFolder;
    private readonly BackupPreflightFacts? _facts;
    private readonly Func<string, long?> _freeSpace;
    private readonly Func<string, string?> _missingRoot;
    private readonly string _deviceName;

    public BackupDestinationDialogViewModel(
        string deviceName,
        SettingsStore settings,
        Func<Task<string?>> pickFolder,
        BackupPreflightFacts? facts = null,
        Func<string, long?>? freeSpace = null,
        Func<string, string?>? missingRoot = null)
    {
        _settings = settings;
        _pickFolder = pickFolder;
        _facts = facts;
        // Null delegates fall back to DriveSpace. The same two delegates go to the preflight, so
        // the dialog and the preflight judge the same drive.
        _freeSpace = freeSpace ?? DriveSpace.FreeBytesOn;
        _missingRoot = missingRoot ?? DriveSpace.MissingRoot;
        _deviceName = deviceName;
        Title = "Back up " + deviceName;
        // Assigning through the property runs OnDestinationChanged, which fills Preflight and
        // Refusal. Problem below reads Refusal, so this assignment must come first.
        Destination = settings.ResolvedBackupDestination;

        // A standing refusal of the saved folder shows as soon as the dialog opens.
        Problem = Refusal;
    }

    public override string Title { get; }

    /// <summary>Where the backup will be written: the saved backup folder, or the default one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FreeSpaceText), nameof(Preflight), nameof(Checks), nameof(Warnings), nameof(Notes), nameof(HasNotes), nameof(HasWarnings), nameof(StartText), nameof(Lead), nameof(OffersEncryption))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    private string _destination;

    [ObservableProperty]
    private string? _problem;

    /// <summary>"12.4 GB free on this drive", when Windows can say — a backup is rarely small.</summary>
    public string? FreeSpaceText => _freeSpace(Destination) is { } free ? SizeFormat.Bytes(free) + " free on this drive" : null;

    // The preflight's view of this destination, when facts were passed in; recomputed each time
    // Destination changes.
    public BackupPreflight? Preflight { get; private set; }

    // A standing refusal for the folder currently on offer, tracked every time Destination changes, so
    // Start follows whatever folder is on offer now.
    private string? Refusal { get; set; }

    /// <summary>True when the chosen folder's own drive is not connected now (a removable / hibernated backup drive).</summary>
    public bool IsDestinationUnavailable => Preflight?.IsDestinationUnavailable ?? _missingRoot(Destination) is not null;

    /// <summary>True when Back up works on what is offered now, and the chosen destination is still usable.</summary>
    public bool CanStart => Refusal is null && !IsDestinationUnavailable;

    /// <summary>
    /// What the checks found, in plain words — or nothing at all when the folder is refused.
    /// </summary>
    public IReadOnlyList<PreflightCheck> Checks => Refusal is not null ? Array.Empty<PreflightCheck>() : Preflight?.Checks ?? Array.Empty<PreflightCheck>();

    /// <summary>The checks that are warnings, followed by a warning about a synced folder.</summary>
    public IReadOnlyList<PreflightCheck> Warnings
    {
        get
        {
            var checks = new List<PreflightCheck>(Checks.Where(check => check.IsWarning));
            checks.AddRange(Synced);   // after the preflight's own checks: one warning, phrased for this folder
            return checks.AsReadOnly();
        }
    }

    // One warning about a destination inside a synced folder, when the folder is not refused.
    private IEnumerable<PreflightCheck> Synced => Refusal is null && SyncedFolders.BackupWarning(Destination, null) is { } synced
        ? [new PreflightCheck(synced, PreflightTone.Warning, Symbol.CloudArrowUp)]
        : [];

    /// <summary>The checks that are not warnings.</summary>
    public IReadOnlyList<PreflightCheck> Notes => [.. Checks.Where(check => !check.IsWarning)];

    /// <summary>
    /// Every read rebuilds the whole Warnings list, including the synced-folder lookup.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;

    public bool HasNotes => Notes.Count > 0;

    /// <summary>"Start backup", or "Back up anyway" when there are warnings.</summary>
    public string StartText => CanStart && HasWarnings ? "Back up anyway" : "Start backup";

    /// <summary>What starting will do, named from the engine's own judgement of the folder — so the dialog promises a repeat or a fresh start and never the wrong one.</summary>
    public string Lead
    {
        get
        {
            // Order matters here: a disconnected drive outranks a refusal, and both outrank any
            // promise about what the backup copies.
            if (IsDestinationUnavailable)
            {
                return "This folder is on a drive that is not connected right now. Connect it, or choose another folder.";
            }

            if (Refusal is not null)
            {
                return _deviceName + " cannot be backed up to this folder. Choose another one with “Change folder…”.";
            }

            if (Preflight?.IsIncremental == true)
            {
                return "This updates the earlier backup in this folder, copying only what is new — usually far quicker than the first. The iPhone stays usable, and Valdetec keeps this PC from sleeping until it finishes.";
            }

            // Without facts Preflight is null, so this falls through to the first-backup wording
            // with the generic size.
            var kind = Preflight?.StartsOver == true ? "This backup starts over and copies" : "A first full backup copies";
            return Preflight?.EstimatedBytes is { } used
                ? $"{kind} everything on {_deviceName} — up to {SizeFormat.Bytes(used)}. {DurationHint(used)} The iPhone stays usable, and Valdetec keeps this PC from sleeping until it finishes."
                : $"{kind} everything on {_deviceName} — usually tens of gigabytes or more, and it can take hours. The iPhone stays usable, and Valdetec keeps this PC from sleeping until it finishes.";
        }
    }

    private static string DurationHint(long used) => used >= QuickFirstBackupBytes
        ? "That can take a few hours."
        : "That usually takes under an hour.";

    [RelayCommand]
    private async Task ChangeAsync()
    {
        var picked = await _pickFolder();
        if (picked is null)
        {
            return;
        }

        // A refused pick leaves Destination, Preflight and Refusal as they were. Only Problem
        // changes, to show why.
        var refusal = StorageLocationGuard.Refusal(picked, StorageRole.BackupDestination);
        if (refusal is not null)
        {
            Problem = refusal;
            return;
        }

        // Changing the folder is choosing the destination — the same boundary the standing refusal enforces.
        var restored = BackupDestinationGuard.RefusalFor(picked, _settings, _facts?.Udid, _facts?.DeviceName ?? _deviceName);
        if (restored is not null)
        {
            Problem = restored;
            return;
        }

        // Set Destination first, because its change handler recomputes Refusal, which Problem then
        // mirrors. Picking the current folder again raises no change, so Refusal stays as it was.
        Destination = picked;
        Problem = Refusal;
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private void Start()
    {
        // This repeats the CanExecute check for a caller that invokes the command without
        // consulting it.
        if (!CanStart)
        {
            return;
        }

        // Only Start saves the folder. Cancel and TurnOnEncryption close without writing settings.
        _settings.BackupDestination = Destination;
        _settings.Save();
        Close(true);
    }

    [RelayCommand]
    private void Cancel() => Close(false);

    /// <summary>True when the preflight says backup encryption can be offered for this phone.</summary>
    public bool OffersEncryption => Preflight?.OffersEncryption ?? false;

    /// <summary>Set when the person asked to turn encryption on, so the caller opens the setup ceremony.</summary>
    public bool EncryptionRequested { get; private set; }

    /// <summary>
    /// Closes this dialog and reports that the caller should open the setup ceremony.
    /// </summary>
    [RelayCommand]
    private void TurnOnEncryption()
    {
        EncryptionRequested = true;
        // This closes with false, like Cancel. The caller tells the two apart by
        // EncryptionRequested.
        Close(false);
    }

    /// <summary>True for a folder inside the phone's sync store — see <see cref="BackupDestinationGuard.IsAppleMobileSync"/>.</summary>
    internal static bool IsAppleMobileSync(string path) => BackupDestinationGuard.IsAppleMobileSync(path);

    partial void OnDestinationChanged(string value)
    {
        // This runs on every Destination change, so every property notified from Destination reads
        // values for the new folder.
        Preflight = _facts is null ? null : BackupPreflight.Evaluate(_facts, value, _freeSpace, _missingRoot);
        Refusal = BackupDestinationGuard.RefusalFor(value, _settings, _facts?.Udid, _facts?.DeviceName ?? _deviceName);
    }
}
