using System.Collections.Specialized;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Devices;
using Valdetec.Core.Errors;
using Valdetec.Core.Library;
using Valdetec.Core.Secrets;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Library;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The window's view model. It owns the services a flow needs and decides which page fills the window: the welcome
/// page while no backup is open, the backup's page once the scan finishes. Opening or closing a backup replaces that
/// page, which is what moves the user between them.
///
/// What a flow may do to the window is <see cref="IShellWorkspace"/> (opening a backup without owning the window),
/// <see cref="IDialogHost"/> (pushing confirmation content over this window), <see cref="IStatusBadge"/> (stating
/// background work) and the <see cref="IOperationTracker"/> lease; settings, devices and passwords are read through
/// their services. Nothing else. <see cref="ShellViewModel"/> is the one place that turns backup descriptors into
/// window pages, and the one this partial exists in.
/// </summary>
/// <remarks>
/// The remaining flows come in one further way: they need what the shell owns — the open session and the sign-in
/// state — so rather than taking that all apart to hand a flow a few fields, the flow reads it through
/// <see cref="SessionServices"/>.
/// </remarks>
public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    private BackupRekeyLauncherViewModel? _backupRekey;

    private readonly IBackupLocator _locator;
    private readonly IBackupSessionFactory _sessions;
    private readonly IPasswordStore _passwords;
    private readonly IOperationTracker _operations;
    private readonly IDialogHost _dialogs;
    private readonly SettingsStore _settings;
    private readonly IDeviceConnector _connector;
    private readonly Func<Task<string?>> _pickFolder;
    private readonly Func<SaveFileRequest, Task<string?>> _pickSaveFile;
    private readonly Func<string, Task> _revealInExplorer;
    private readonly ManagedBackupLibraryService _managedLibrary;
    private readonly IScheduleStore _scheduleStore;
    private readonly BackupHostServices _host;

    private bool _disposed;
    private Task? _disposeTask;

    /// <summary>
    /// What every flow reads and waits on: every page the shell owns. A mutating flow holds the gate it writes on a
    /// page through the services its own page shares with the shell, which is what serializes it against a page switch.
    /// </summary>
    private readonly SessionServices _sessionServices;

    /// <summary>
    /// Where the last save dialog pointed, so the next one opens where the user left it, and where a new folder suggests
    /// starting. In memory only: it lives as long as the window does.
    /// </summary>
    private string? _lastDestination;

    /// <summary>
    /// Held while a selected backup is being replaced, so clicking two page switchers in quick succession cannot open
    /// two sessions and discard one of them without disposing it.
    /// </summary>
    private bool _switchingBackup;

    /// <summary>
    /// How many backups are being opened right now. Counted rather than flagged, because opening a backup is slow and a
    /// flag cleared by whichever open finished first would be wrong for a backup that is still opening.
    /// </summary>
    private int _openingBackups;

    /// <summary>
    /// A result the window could not put where the user was sending it, kept until the user asks about that result.
    /// </summary>
    private ExtractionResultViewModel? _notSaved;

    private string? _notSavedMessage;

    /// <summary>
    /// How many times one backup may continue after losing the phone before the remaining attempts are given up.
    /// </summary>
    internal const int MaxReconnects = 3;

    /// <summary>
    /// The operation title a phone backup and the resumed continuation share: one operation covers the backup until it
    /// is done or has stopped for good, whether the link held throughout or the phone had to be reconnected partway.
    /// </summary>
    internal const string DeviceBackupTitle = "Backing up";

    /// <summary>
    /// The first phase named after a backup continues once the phone is back: the iPhone checks what is already here
    /// first, which is why it can be quiet for a few minutes.
    /// </summary>
    private const string ContinuingAfterReconnectPhase =
        "Continuing where the backup stopped — your iPhone checks what is already here first, which can take a few minutes. It shows nothing on its screen meanwhile unless it asks for its passcode.";

    /// <summary>
    /// The settings section a newly shown device card points at, named so a test does not have to know which card it
    /// reads.
    /// </summary>
    public const string DeviceChangesSectionName = "DeviceChangesSection";

    private RestoreLauncherViewModel? _restore;
    private RestoreInterruptionViewModel? _restoreInterruption;
    private BackupSessionViewModel? _previousSession;
    private BackupItemViewModel? _selectedLibraryItem;
    private string? _errorMessage;
    private string? _toastMessage;
    private string? _title;
    private bool _isSettingsOpen;
    private bool _isOperationsOpen;
    private bool _isLibraryOpen;
    private bool _toastIsError;

    /// <summary>
    /// What the window is busy with in the background, summed over the page on screen, the backup being read, and any
    /// number of updates.
    /// </summary>
    public BackgroundWorkViewModel BackgroundWork { get; }

    /// <summary>
    /// The status bar: one line per job that owns its own progress bar. It stays shown while any of it is.
    /// </summary>
    private BackgroundWorkViewModel CreateBackgroundWork()
    {
        BackgroundWorkViewModel bar = new(DescribeBackgroundWork);

        // The welcome page sizes backups asynchronously, so the bar re-reads what it describes when that changes.
        Welcome.PropertyChanged += (_, e) =>
        {
            // Only a change to SizeWork matters here, so other welcome-page changes do not re-read
            // the bar.
            if (e.PropertyName == nameof(Welcome.SizeWork))
            {
                bar.Poke();
            }
        };
        return bar;
    }

    private BackgroundWorkState DescribeBackgroundWork()
    {
        // With no backup open, the bar starts from the idle state.
        BackgroundWorkState state = Session?.DescribeBackgroundWork() ?? BackgroundWorkState.Idle;
        BackgroundWorkLine? sizing = Welcome.SizeWork;
        // The sizing line is appended after the session's own lines, so it shows even while no
        // backup is open.
        return sizing is null ? state : new BackgroundWorkState([.. state.Lines, sizing], true);
    }

    /// <summary>
    /// Re-reads the status bar when something the shell owns that a page's own bar cannot reach changes.
    /// </summary>
    private void OnBackgroundWorkChanged(object? sender, EventArgs e) => BackgroundWork.Poke();

    // Encrypting a device's backups is offered on its own page, so each device's card is attached once the device is
    // listed, and to devices listed afterwards too.
    internal ILogger? EncryptionLogger { get; set; }

    private void AttachEncryptionCards()
    {
        // Without a device list or a connector, no card is attached and no event is subscribed, so
        // devices listed later get no card either.
        if (Devices is null || _connector is null)
        {
            return;
        }

        foreach (DeviceViewModel device in Devices.Devices)
        {
            AttachEncryptionCard(device);
        }

        // Subscribed after the loop: devices already listed are handled above, and only devices
        // added from now on arrive through the event.
        Devices.Devices.CollectionChanged += OnDeviceRowsChanged;
        Settings.DeviceChanges.EnabledChanged += OnDeviceChangesEnabledChanged;
    }

    private void OnDeviceRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // NewItems is null for removals and resets, which then attach nothing. Removed devices
        // keep their cards.
        foreach (DeviceViewModel device in e.NewItems?.OfType<DeviceViewModel>()
                                           ?? Array.Empty<DeviceViewModel>())
        {
            AttachEncryptionCard(device);
        }
    }

    private void AttachEncryptionCard(DeviceViewModel device)
    {
        // An existing card is kept, so a device row seen twice never gets a second card. Refresh
        // runs either way.
        device.EncryptionCard ??= new(
            device,
            new(_connector, _dialogs, _passwords, _operations, _settings, _encryptionChecks, ShowToast, EncryptionLogger));
        device.EncryptionCard.Refresh();
    }

    private void RefreshSelectedEncryptionCard() => Devices?.Selected?.EncryptionCard?.Refresh();

    /// <summary>
    /// Runs the pending encryption change for a device about to be backed up and reports whether the backup should go
    /// ahead. A device without an encryption card, or a change that fails, returns false, so the backup keeps the
    /// encryption it had rather than running under one chosen and then abandoned.
    /// </summary>
    private static async Task<bool> TurnOnEncryptionBeforeBackupAsync(DeviceViewModel device)
    {
        BackupEncryptionViewModel? card = device.EncryptionCard;
        // A device without a card returns false without running anything, so the backup keeps its
        // current encryption.
        return card is not null && await card.RunAsync(BackupPasswordChangeKind.TurnOn);
    }

    /// <summary>
    /// Answers what the device just said the backup it finished holds and whether that is what it meant, from the
    /// database the backup was made into with the password in hand for that purpose. When there was a change, the
    /// new backup shows whether the phone kept what it said it would keep; when there was none, an encrypted backup
    /// is opened with the password remembered for the device. A check that cannot reach a verdict says nothing rather
    /// than disputing one.
    /// </summary>
    private async Task<EncryptionCheck> CheckBackupEncryptionAsync(
        DeviceViewModel device,
        BackupDescriptor descriptor,
        BackupSession opened,
        OperationHandle handle)
    {
        // Take removes the pending check, so each confirmed change is answered by one backup only.
        // A later backup with no new change finds nothing here and is tested with the remembered
        // password instead.
        PendingEncryptionCheck? pending = _encryptionChecks.Take(device.Udid);
        BackupEncryptionViewModel? card = device.EncryptionCard;
        ILogger logger = EncryptionLogger ?? NullLogger.Instance;
        string name = device.Name;

        // Time from the host's clock, so a test gets the clock's time and the user gets the time the message has to mean.
        DateTimeOffset now = _host.Clock.GetLocalNow();
        // Short time in the user's culture, because the verdicts below show it to the user.
        string at = now.ToString("t", CultureInfo.CurrentCulture);
        // A state that differs from what the phone confirmed is reported before any password is
        // tried, so this verdict needs no password and keeps the session that was already opened.
        if (pending != null && descriptor.IsEncrypted != pending.ExpectEncrypted)
        {
            string verdict = pending.ExpectEncrypted
                ? $"Warning: the backup of {name} made at {at} is not encrypted, although {name} confirmed it would encrypt its backups. It leaves out saved passwords and Health data. Check encryption on {name}'s page, then back up again."
                : $"Warning: the backup of {name} made at {at} is still encrypted, although {name} confirmed encryption was turned off. It needs the old password to open. Check encryption on {name}'s page, then back up again.";
            LogCheck(logger, pending.Kind, "encryption state differs from what the phone confirmed");
            card?.ReportVerification(verdict, false);
            return new(opened, null, verdict);
        }

        if (!descriptor.IsEncrypted)
        {
            // With no change pending and no encryption, there is nothing to prove, and the caller
            // keeps the session it already has.
            if (pending is null)
            {
                return new(opened, null, null);
            }

            string verdictSucceeded =
                "As expected after turning encryption off, the backup made at " + at + " is not encrypted.";
            LogCheck(logger, pending.Kind, "passed");
            card?.ReportVerification(verdictSucceeded, true);
            return new(opened, verdictSucceeded, null);
        }

        // rememberedKey stays null unless the password is read from the store, which is what the
        // forget step below depends on.
        string? rememberedKey = null;
        string? password = pending?.RevealPassword();
        if (password is null)
        {
            // A change made with another tool: the password the user used to open these backups is the test, and it
            // opening is what passing means — this backup was encrypted with it, whether anything has remembered it.
            rememberedKey = DeviceBackupPasswordKey.For(device.Udid);
            password = await _passwords.TryGetAsync(rememberedKey, CancellationToken.None);
        }

        // No password from either source means no verdict and no session, rather than a claim that
        // the backup is wrong.
        if (password is null)
        {
            return new(null, null, null);
        }

        handle.EnterPhase(
            pending is null
                ? "Opening the new backup with the password remembered for this iPhone"
                : "Checking that the new backup opens with the password you set",
            false);
        // Only the fraction, phase and detail of the open are passed on. The byte and file counts
        // are reported as zero.
        DirectProgress<OpenProgress> progress = new(p => handle.Report(new OperationProgress(
            p.Fraction, Describe(p.Phase), p.Detail, 0, 0, 0, 0, false)));
        OpenResult result;
        try
        {
            result = await _sessions.OpenAsync(descriptor, password, progress, CancellationToken.None);
        }
        catch (Exception exception) when (exception is BackupException or IOException)
        {
            string verdictFailed = $"The backup made at {at} could not be opened to check its password, so the password you set is not proven yet. Open the backup from the home page to try it.";
            if (pending is not null)
            {
                card?.ReportVerification(verdictFailed, false);
            }

            // Without a pending change, the remembered-password open is only a convenience, so a
            // failure to open stays silent.
            return new(null, pending is null ? null : verdictFailed, null);
        }
        finally
        {
            // Drops this method's reference once the open has finished, whether it succeeded or
            // threw.
            password = null;
        }

        // The pattern also requires a non-null session. An Opened result without one falls through
        // to the could-not-check verdict at the end.
        if (result is OpenResult.Opened { Session: { } readable })
        {
            if (pending is null)
            {
                // Without a pending change, the card is left alone and only a note goes back with
                // the readable session.
                return new(readable, $"It opened with the password remembered for {name}.", null);
            }

            string verdictPassed =
                $"Checked at {at}: the backup made after the change opens with the password you set, so {name}'s encryption is working as intended.";
            LogCheck(logger, pending.Kind, "passed");
            card?.ReportVerification(verdictPassed, true);
            return new(
                readable,
                "Valdetec unlocked it with the password you set — encryption is working as intended.",
                null);
        }

        if (result is OpenResult.WrongPassword)
        {
            if (pending is not null)
            {
                string verdictFailed =
                    $"Warning: the backup of {name} made at {at} does not open with the password you set. Do not rely on that password. " +
                    $"If you know the password {name} has, change it again here; if not, the iPhone's owner can clear it on the phone " +
                    $"(Settings › General › Transfer or Reset iPhone › Reset › Reset All Settings, which keeps data) and turn encryption on again. Then back up again.";
                LogCheck(logger, pending.Kind, "failed: the password did not unlock the new backup");
                card?.ReportVerification(verdictFailed, false);
                return new(null, null, verdictFailed);
            }

            // Only reached when pending is null. In that case RevealPassword was never called, the
            // password came from the store, and rememberedKey was set above, so the key is never
            // null here.
            await _passwords.RemoveAsync(rememberedKey!, CancellationToken.None);
            if (card is not null)
            {
                // The stored password was just removed, so the card must stop showing it as
                // remembered.
                card.IsRemembered = false;
                card.ReportVerification(
                    $"The password remembered for {name} does not open its backup made at {at}, so the phone's backup password was changed somewhere else. Valdetec forgot the old one; type the current password when you open the backup.",
                    false);
            }

            return new(null, $"The password remembered for {name} no longer opens its backups, so Valdetec forgot it.", null);
        }

        // Any other result, such as an unsupported backup, lands here. Only an Unsupported result
        // carries its own reason.
        string verdictCouldNotCheck = $"The backup made at {at} could not be checked with the password you set: {DescribeOpenFailure(result)}";
        if (pending is not null)
        {
            card?.ReportVerification(verdictCouldNotCheck, false);
        }

        return new(null, pending is null ? null : verdictCouldNotCheck, null);
    }

    private static string DescribeOpenFailure(OpenResult result) => result switch
    {
        OpenResult.Unsupported unsupported => unsupported.Reason,
        _ => "it did not open.",
    };

    [LoggerMessage(
        EventId = 6211,
        Level = LogLevel.Information,
        Message = "Post-backup encryption check after {Kind}: {Verdict}.")]
    private static partial void LogCheck(ILogger logger, BackupPasswordChangeKind kind, string verdict);

    /// <summary>
    /// The entry in the home and settings menus. Built at first use, so a run that never changes a backup password
    /// never builds the launcher.
    /// </summary>
    public BackupRekeyLauncherViewModel BackupRekey => _backupRekey ??= new(new BackupRekeyShellServices(
        _settings,
        _operations,
        _dialogs,
        _passwords,
        () => Session,
        () => Devices), null);

    /// <summary>
    /// Where the checking step says which proof it is setting up. The manifest phase names its size, because the bar
    /// pauses while it runs and an unexplained pause would look like the program being stuck.
    /// </summary>
    private static string FullCheckPhase(BackupCheckPhase phase, long manifestBytes) => phase switch
    {
        BackupCheckPhase.Markers => "Checking that the backup finished",
        BackupCheckPhase.ManifestIntegrity =>
            $"Checking the new backup's list of files for damage ({SizeFormat.Bytes(manifestBytes)}). The bar pauses until this finishes, usually a few seconds.",
        BackupCheckPhase.Inventory => "Listing the backup folder",
        BackupCheckPhase.Files => "Checking that every file in the backup is on this drive",
        _ => "Testing that every encrypted file opens with the backup's password",
    };

    /// <summary>
    /// Records whether a device still owes the thorough check on its backup folder: a check that ran clears the debt,
    /// one that did not marks the folder as unchecked. Settings are saved only when that mark changes.
    /// </summary>
    private void RecordFullCheck(string udid, string backupFolder, bool ran)
    {
        DeviceBackupRecord record = _settings.DeviceRecord(udid);
        // A run that finished records null, which clears the mark. Otherwise the normalized folder
        // is stored.
        string? owed = ran ? null : SettingsStore.TryNormalizeLocation(backupFolder);
        // The comparison ignores case, so a folder that differs only in letter case does not cause
        // a save.
        if (!string.Equals(record.UncheckedBackup, owed, StringComparison.OrdinalIgnoreCase))
        {
            _settings.SetDeviceRecord(udid, record with { UncheckedBackup = owed });
            _settings.Save();
        }
    }

    /// <summary>
    /// The device whose own backup folder this is and that still owes the thorough check on it, when one does. It is
    /// matched by the folder recorded for the device rather than by where the backup was chosen from.
    /// </summary>
    /// <returns>The identifier of the device the folder is its own for, or <c>null</c> when no device owes one.</returns>
    private string? DeviceOwedFullCheck(string backupFolder)
        => _settings.KnownDevices.FirstOrDefault(udid =>
            SettingsStore.SameLocation(_settings.DeviceRecord(udid).UncheckedBackup, backupFolder));

    /// <summary>
    /// Runs the thorough check a newly opened backup still owes, and clears the debt once the check card receives a
    /// report.
    /// </summary>
    private async Task RunOwedFullCheckAsync(BackupSessionViewModel session)
    {
        // The folder is captured once, so the handler below keeps matching this backup's folder
        // for as long as the card exists.
        string folder = session.Descriptor.Location.Root;

        // The card keeps the last report it was given, so a fresh one can be recognized by the card changing rather
        // than by what the command returns: a run that failed to start and one that found nothing owed both return.
        BackupCheckViewModel card = session.Overview.Check;
        // Subscribed before the early return below, so a check the user starts later by hand on
        // this card also clears the debt. The handler is never removed and looks the device up
        // again each time, so once the debt is cleared it does nothing.
        card.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BackupCheckViewModel.Report) && card.Report is not null
                && DeviceOwedFullCheck(folder) is { } udid)
            {
                RecordFullCheck(udid, folder, true);
            }
        };

        // The device lookup runs first, so a folder that owes nothing never touches the command.
        if (DeviceOwedFullCheck(folder) is null || !card.IsAvailable || !card.RunCommand.CanExecute(null))
        {
            return;
        }

        try
        {
            // When a report arrives during this run, the handler above has already cleared the
            // debt by the time this returns.
            await card.RunCommand.ExecuteAsync(null);
        }
        catch (Exception exception)
        {
            // A reading that fails outright leaves the debt in place for the next one.
            Serilog.Log.Warning(exception, "The full check owed to a newly opened backup did not finish.");
        }
    }
}
