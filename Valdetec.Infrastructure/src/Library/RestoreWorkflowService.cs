/*
 * Plans, checks and carries out the steps of restoring an iPhone from a backup folder on the PC or
 * a snapshot in the library's object store. The public preview methods only read: they describe
 * source and target, collect passed, notice and blocker checks, and estimate space and time, using
 * scratch folders they delete afterwards. The private steps prepare a verified source snapshot,
 * derive a category-only set, take and seal a safety backup, test it against password and
 * categories, then wait for the restart and verify. A Run object carries progress and the result;
 * TakeSafetyBackupAsync must run before FinishAfterCommitAsync, which reads the folder it sets.
 * Operation journals let FindInterruptedAsync report unfinished restores.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Devices;
using Valdetec.Core.Library;
using Valdetec.Infrastructure.Backups;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// The restore workflow. It describes a library snapshot or a backup folder as what a restore needs to
/// know about it, reads the target iPhone's side of the same questions, previews the plan, makes and
/// seals the safety backup the restore is built on, checks a category restore against the iPhone,
/// verifies the result after the iPhone's restart, and reports restores that were interrupted.
/// </summary>
public sealed partial class RestoreWorkflowService(
    IBackupLibrary library,
    IObjectStore objects,
    ManagedBackupLibraryService managed,
    ISnapshotFinalizer finalizer,
    IIntegrityVerifier integrity,
    ISelectiveSnapshotDerivationService derivation,
    IRestoreCoordinator coordinator,
    IPostRestoreVerificationService verification,
    IRestoreJournalFactory journals,
    IDeviceConnector devices,
    IBackupMetadataReader metadata,
    RestoreWorkflowOptions options)
    : IRestoreWorkflow
{
    /// <summary>
    /// The primary-constructor parameters are copied into readonly fields, so every member works
    /// against the same collaborators for the life of the service.
    /// </summary>
    private readonly IBackupLibrary _library = library;
    private readonly IObjectStore _objects = objects;
    private readonly ManagedBackupLibraryService _managed = managed;
    private readonly ISnapshotFinalizer _finalizer = finalizer;
    private readonly IIntegrityVerifier _integrity = integrity;
    private readonly ISelectiveSnapshotDerivationService _derivation = derivation;
    private readonly IRestoreCoordinator _coordinator = coordinator;
    private readonly IPostRestoreVerificationService _verification = verification;
    private readonly IRestoreJournalFactory _journals = journals;
    private readonly IDeviceConnector _devices = devices;
    private readonly IBackupMetadataReader _metadata = metadata;
    private readonly RestoreWorkflowOptions _options = options;

    /// <summary>The tag every pre-restore safety backup carries, so it is never mistaken for a recorded device backup.</summary>
    internal const string SafetyTag = "restore-safety";

    /// <summary>The Valdetec-owned container inside the backups folder; never mixed with device backups.</summary>
    internal const string RestoresFolderName = "Valdetec restores";

    /// <summary>The safety backup of one restore operation.</summary>
    internal const string BeforeFolderName = "Before restore";

    /// <summary>The verification backup of one restore operation.</summary>
    internal const string AfterFolderName = "After restore";

    /// <summary>Recorded when the owner has been told about an interrupted restore, so it is reported once.</summary>
    internal const string OutcomeReportedCode = "outcome_reported";

    /// <summary>Recorded when the owner dismisses that report. The journal itself is never deleted.</summary>
    internal const string AcknowledgedCode = "interruption_acknowledged";

    /// <summary>
    /// Appended to a journal's full path to name the marker file that AcknowledgeInterruptedAsync
    /// writes when the journal itself cannot take the acknowledgement; FindInterruptedAsync skips
    /// any journal that has such a marker.
    /// </summary>
    private const string AcknowledgedSuffix = ".acknowledged";

    /// <summary>The typical duration of the iPhone's restart between Apple's two phases.</summary>
    private static readonly TimeSpan TypicalRestart = TimeSpan.FromMinutes(10);

    /// <summary>The restore operations running in this process.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _activeOperations = new();

    /// <summary>
    /// Builds the summary from one of two sources. A folder is read directly through the metadata
    /// reader and measured on disk; a library snapshot first has its plists unpacked into a scratch
    /// view, and its own recorded fields fill any gaps the descriptor leaves. Neither branch writes
    /// to the source.
    /// </summary>
    public async Task<RestoreSourceSummary> DescribeSourceAsync(
        RestoreSourceRef source,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A set BackupFolder wins; otherwise the reference is taken to hold a Snapshot, which the
        // snapshot branch below dereferences with the null-forgiving operator.
        if (source.BackupFolder is { } folder)
        {
            var readDescriptor = await _metadata.ReadDescriptorAsync(
                new BackupLocation(folder), cancellationToken).ConfigureAwait(false);
            // Measure walks the whole folder synchronously, so it runs on the thread pool; its
            // total bytes and file count become the reported source size.
            var (bytes, files) = await Task.Run(
                    () => RestoreManifestTools.Measure(folder, cancellationToken), cancellationToken)
                .ConfigureAwait(false);

            // Here the device's display label is used as the name, while the snapshot branch
            // prefers the device's own name; the folder path itself is passed as the location
            // text.
            return new RestoreSourceSummary(
                source, readDescriptor.Device.DisplayLabel, readDescriptor.Device.Udid,
                readDescriptor.Device.ProductType, readDescriptor.Device.ProductVersion,
                readDescriptor.Date, bytes, files, readDescriptor.IsEncrypted,
                readDescriptor.IsComplete, readDescriptor.Format, folder);
        }

        // For a snapshot source the size, file count and encryption come from the library record
        // rather than the descriptor, because the unpacked view holds only two plists.
        var snapshot = await RequireSnapshotAsync(source.Snapshot!.Value, cancellationToken).ConfigureAwait(false);
        // Each call gets its own scratch folder, removed in the finally block whether the read
        // succeeds or throws.
        var scratch = NewScratch();

        try
        {
            var metadataFolder = await MaterializeMetadataAsync(snapshot, scratch, cancellationToken)
                .ConfigureAwait(false);
            var descriptor = await _metadata.ReadDescriptorAsync(
                new BackupLocation(metadataFolder), cancellationToken).ConfigureAwait(false);
            // The format is decided by whether the snapshot's file list holds a $backup
            // Manifest.db: present gives AppleBackup, absent gives Unknown, which PreviewAsync
            // then reports as an unreadable file list.
            var fileListReferenced = await FindFileAsync(snapshot.Id, "Manifest.db",
                cancellationToken).ConfigureAwait(false) is not null;

            // Completeness needs both the unpacked Status.plist to say so and the library to
            // consider the snapshot sealed, so an unsealed copy of a finished backup still counts
            // as incomplete.
            return new RestoreSourceSummary(
                source, descriptor.Device.Name ?? snapshot.DeviceName,
                descriptor.Device.Udid ?? snapshot.DeviceId, descriptor.Device.ProductType,
                descriptor.Device.ProductVersion, descriptor.Date ?? snapshot.CreatedAt,
                snapshot.TotalBytes, snapshot.FileCount, snapshot.IsEncrypted,
                descriptor.IsComplete && RestorePreflightService.IsSealed(snapshot),
                fileListReferenced ? BackupFormat.AppleBackup : BackupFormat.Unknown, "Valdetec library");
        }
        finally
        {
            RestoreManifestTools.DeleteScratch(scratch);
        }
    }

    /// <summary>
    /// Returns true for an unencrypted source whatever the password, true when the password unlocks
    /// the manifest key, and false when it does not or when the source's header is unreadable.
    /// </summary>
    public async Task<bool> CheckPasswordAsync(
        RestoreSourceRef source,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);

        var scratch = NewScratch();

        try
        {
            var header = await ReadSourceHeaderAsync(source, scratch, cancellationToken).ConfigureAwait(false);

            if (!header.IsEncrypted)
                return true;

            // A null key means the password did not unlock the keybag.
            var key = await RestoreManifestTools.TryUnlockManifestKeyAsync(header, password, cancellationToken)
                .ConfigureAwait(false);

            if (key is null)
                return false;

            // The unlocked key is only proof that the password works, so it is wiped at once
            // instead of being kept.
            CryptographicOperations.ZeroMemory(key);
            return true;
        }
        catch (InvalidDataException)
        {
            // CheckPassword deliberately reports an unusable backup as an invalid credential.
            return false;
        }
        finally
        {
            RestoreManifestTools.DeleteScratch(scratch);
        }
    }

    /// <summary>
    /// Collects every check rather than stopping at the first blocker, so the user sees all
    /// problems in one pass; nothing on the iPhone or in the source is changed. The result carries
    /// the sorted checks, the space needs, a duration estimate, the byte count to send,
    /// per-category sizes and the folder the safety backup would go in.
    /// </summary>
    public async Task<RestorePlanPreview> PreviewAsync(
        RestoreRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var checks = new List<RestoreCheck>();

        // Source and target are read one after the other; a target that cannot be reached comes
        // back null, which turns several later checks off and makes CheckTarget add a
        // not-connected blocker.
        var source = await DescribeSourceAsync(request.Source, cancellationToken).ConfigureAwait(false);
        var target = await ReadTargetAsync(request.TargetSerial, cancellationToken).ConfigureAwait(false);

        CheckSource(source, checks);

        // Tracks whether the source manifest can be opened for a category listing; the password
        // checks below can still clear it.
        var sourceReadable = source.Format == BackupFormat.AppleBackup;

        // Legacy sources skip the password checks, since CheckSource already blocks their format.
        if (source.IsEncrypted && source.Format != BackupFormat.Legacy)
        {
            if (request.SourcePassword.IsEmpty)
            {
                // Without a password the source manifest cannot be read, so the Selected-mode
                // scope listing below is skipped.
                sourceReadable = false;
                checks.Add(new RestoreCheck(
                    "source_password_missing",
                    RestoreCheckSeverity.Blocker,
                    "This backup's password is needed",
                    "The backup is encrypted. Its password is passed to the iPhone so it can read the " +
                    "backup; Valdetec never stores it unless you asked it to remember it."));
            }
            else if (!await CheckPasswordAsync(request.Source, request.SourcePassword, cancellationToken)
                         .ConfigureAwait(false))
            {
                // A wrong password and an unreadable header both land here, because
                // CheckPasswordAsync returns false for either.
                sourceReadable = false;
                checks.Add(new RestoreCheck(
                    "source_password_wrong",
                    RestoreCheckSeverity.Blocker,
                    "That password doesn't open this backup",
                    "It is the password that was set for encrypted backups when this backup was made — " +
                    "not the iPhone's passcode or your Apple Account password."));
            }
            else
            {
                checks.Add(Passed("source_password_ok", "The backup's password works",
                    "Checked against the backup's keybag. It is used for this restore and not stored."));
            }
        }

        CheckTarget(target, request, checks);

        // Only an Everything restore with a reachable target gets the replacement notice; its text
        // names the source date through DateText, which gives a fixed phrase when the date is
        // missing.
        if (target is not null && request.Mode == RestoreMode.Everything)
        {
            checks.Add(new RestoreCheck(
                "everything_replaces",
                RestoreCheckSeverity.Notice,
                "Everything on " + target.Name + " is replaced",
                $"Messages, contacts, photos, notes, app data and settings on {target.Name} become what " +
                $"is in this backup of {DateText(source.Date)}. Anything added since then will no " +
                "longer appear in its apps. Valdetec's safety backup, made first, is how to get it back."));
        }

        if (target is not null)
        {
            // CheckVersions returns null when the versions are acceptable for the mode, and that
            // null is turned into a passed check.
            var versionCheck = SelectiveRestorePolicy.CheckVersions(
                source.ProductVersion, target.OsVersion, request.Mode);

            checks.Add(versionCheck ?? Passed("ios_compatible", "iOS versions are compatible",
                $"Backup from iOS {source.ProductVersion}; the iPhone runs iOS {target.OsVersion}."));
        }

        var categorySizes = new List<RestoreCategorySize>();
        // Starts at the whole source size; in Selected mode, when the scope could be listed, it is
        // narrowed to the bytes of the chosen categories.
        var bytesToSend = source.Bytes;

        if (request.Mode == RestoreMode.Selected)
        {
            CheckCategoryChoice(request.Categories, checks);

            // Listing the scope needs a readable manifest, at least one category and only offered
            // categories; otherwise the blockers from CheckCategoryChoice or the password checks
            // already stop the restore and the size list stays empty.
            if (sourceReadable && request.Categories.Count > 0 &&
                request.Categories.All(SelectiveRestorePolicy.IsOffered))
            {
                var scope = await ListSourceScopeAsync(request, cancellationToken).ConfigureAwait(false);

                // Categories are walked in their sort order, so the size list has a stable order
                // regardless of the set's own iteration order.
                foreach (var category in request.Categories.Order())
                {
                    var files = scope.Where(file => file.Category == category).ToArray();
                    categorySizes.Add(new RestoreCategorySize(category, files.Length, files.Sum(file => file.Size)));

                    // A chosen category with no files in the backup is a blocker, and its size
                    // entry is still recorded with zero files and zero bytes.
                    if (files.Length == 0)
                    {
                        checks.Add(new RestoreCheck(
                            "category_absent",
                            RestoreCheckSeverity.Blocker,
                            "This backup has no " + SelectiveRestorePolicy.Title(category),
                            "There are no " + SelectiveRestorePolicy.Title(category) +
                            " files in it to restore. Untick it, or choose another backup."));
                    }
                }

                // Example: two chosen categories of 2 GB and 10 GB give 12 GB to send, even when
                // the whole backup is 60 GB.
                bytesToSend = categorySizes.Sum(size => size.Bytes);
            }
        }

        // An encrypting target with no password supplied is blocked in both modes; the detail text
        // explains why each mode needs it.
        if (target is not null && target.WillEncrypt && request.TargetBackupPassword.IsEmpty)
        {
            checks.Add(new RestoreCheck(
                "target_password_missing",
                RestoreCheckSeverity.Blocker,
                target.Name + "'s backup password is needed",
                request.Mode == RestoreMode.Everything
                    ? target.Name + " encrypts its backups, so the safety backup Valdetec makes first is " +
                      "locked with " + target.Name + "'s backup password, and you need that password to " +
                      "go back to it. If nobody knows it, on " + target.Name + " go to Settings → General → " +
                      "Transfer or Reset iPhone → Reset → Reset All Settings (this clears the backup " +
                      "password without erasing data), then check again."
                    : target.Name + " encrypts its backups. To restore only some categories, Valdetec " +
                      "reads the file list of the safety backup it makes first, to prove nothing " +
                      "mismatched is left behind — and that list is encrypted with " + target.Name +
                      "'s backup password."));
        }

        // The phone space check runs only when the target reported its free bytes. Example: 5 GB
        // free against 12 GB to send is a blocker asking the user to free 7 GB.
        if (target?.FreeBytes is long freeBytes)
        {
            checks.Add(freeBytes < bytesToSend
                ? new RestoreCheck(
                    "phone_space_short",
                    RestoreCheckSeverity.Blocker,
                    target.Name + " doesn't have room for this restore",
                    $"It has {Bytes(freeBytes)} free and this restore sends {Bytes(bytesToSend)}. " +
                    $"Valdetec never deletes anything on the iPhone to make room, so free up " +
                    Bytes(bytesToSend - freeBytes) + " on it first.")
                : Passed("phone_space_ok", target.Name + " has room",
                    Bytes(freeBytes) + " free; this restore sends " + Bytes(bytesToSend) + "."));
        }

        // Safety backups go in a fixed subfolder of the configured backup destination.
        var destination = _options.BackupDestination();
        var restoresFolder = Path.Combine(destination, RestoresFolderName);

        // Only a folder source can contain the restores folder; IsWithin is called with the
        // restores folder as the path and the source as the containing folder, so it is true when
        // the safety backup would be written inside the source.
        if (source.Ref.BackupFolder is { } sourceFolder && IsWithin(restoresFolder, sourceFolder))
        {
            checks.Add(new RestoreCheck(
                "safety_inside_source",
                RestoreCheckSeverity.Blocker,
                "The backup folder is set inside this backup",
                "The safety backup would be written to " + restoresFolder + ", which is inside the " +
                "backup being restored, and Valdetec never writes inside a source backup. Choose " +
                "another folder for new backups in Settings."));
        }

        // One need per volume, or a single combined need when the destination and the work root
        // share a volume.
        var spaceNeeds = EstimateSpace(source, target, request.Mode, bytesToSend, destination);

        foreach (var need in spaceNeeds)
        {
            // A need whose free space could not be read shows 0 free in a blocker's text and a
            // could-not-be-read phrase in a passed check.
            checks.Add(need.IsShort
                ? new RestoreCheck(
                    "pc_space_short",
                    RestoreCheckSeverity.Blocker,
                    "Not enough free space on " + need.Volume,
                    $"This restore needs up to {Bytes(need.RequiredBytes)} on {need.Volume} " +
                    $"({need.Purpose}); it has {Bytes(need.FreeBytes ?? 0)} free.")
                : Passed("pc_space_ok", "Room on " + need.Volume,
                    $"Needs up to {Bytes(need.RequiredBytes)} ({need.Purpose}); " +
                    (need.FreeBytes is { } free ? Bytes(free) + " free" : "free space could not be read") + "."));
        }

        // OrderByDescending is stable, so checks of equal severity keep the order they were added
        // in, with a higher Severity value first.
        IReadOnlyList<RestoreCheck> ordered = [.. checks.OrderByDescending(check => check.Severity)];

        return new RestorePlanPreview(
            source,
            target,
            ordered,
            spaceNeeds,
            EstimateDuration(source, target, bytesToSend, request.Mode),
            bytesToSend,
            categorySizes,
            restoresFolder);
    }

    /// <summary>
    /// Adds at most one format blocker plus exactly one completeness check, so a Legacy or Unknown
    /// source reports both its format and whether it finished.
    /// </summary>
    private static void CheckSource(RestoreSourceSummary source, List<RestoreCheck> checks)
    {
        if (source.Format == BackupFormat.Legacy)
        {
            checks.Add(new RestoreCheck(
                "source_legacy_format",
                RestoreCheckSeverity.Blocker,
                "This backup is from iOS 9 or earlier",
                "Its old format cannot be restored to an iPhone that runs a current iOS."));
        }
        else if (source.Format != BackupFormat.AppleBackup)
        {
            checks.Add(new RestoreCheck(
                "source_unreadable",
                RestoreCheckSeverity.Blocker,
                "This backup's file list is missing",
                "Manifest.db is not there, so the backup cannot be read or restored."));
        }

        // The completeness entry is added even after a format blocker, giving date, size and file
        // count when the backup finished and a blocker when it did not.
        checks.Add(source.IsComplete
            ? Passed("source_complete", "The backup finished normally",
                $"Made {DateText(source.Date)}; {Bytes(source.Bytes)} in " +
                source.FileCount.ToString("N0", CultureInfo.CurrentCulture) + " files.")
            : new RestoreCheck(
                "source_incomplete",
                RestoreCheckSeverity.Blocker,
                "This backup may not have finished",
                "Nothing in this backup records that it finished, so files may be missing. Restoring it " +
                "could leave the iPhone with half of something; choose a complete backup."));
    }

    /// <summary>
    /// Stops at the first missing precondition: no target gives only the not-connected blocker, an
    /// untrusted target only the trust blocker; a trusted one gets the ready check plus one Find My
    /// check.
    /// </summary>
    private static void CheckTarget(
        RestoreTargetSummary? target, RestoreRequest request, List<RestoreCheck> checks)
    {
        if (target is null)
        {
            checks.Add(new RestoreCheck(
                "target_not_connected",
                RestoreCheckSeverity.Blocker,
                "The iPhone isn't connected",
                "Connect it with a cable and unlock it, then check again."));

            return;
        }

        if (!target.IsTrusted)
        {
            checks.Add(new RestoreCheck(
                "target_not_trusted",
                RestoreCheckSeverity.Blocker,
                target.Name + " doesn't trust this PC yet",
                "Open its page in Valdetec and tap Trust on the iPhone when it asks, then check again."));

            return;
        }

        checks.Add(Passed("target_ready", target.Name + " is connected and trusts this PC",
            "iOS " + (target.OsVersion ?? "unknown") + "."));

        // Unknown, and any other Find My state, is only a notice, because the iPhone itself
        // refuses the restore before receiving anything when Find My is on.
        checks.Add(target.FindMy switch
        {
            FindMyState.Off => Passed("find_my_off", "Find My is off", "Apple requires this for any restore."),
            FindMyState.On => new RestoreCheck(
                "find_my_on",
                RestoreCheckSeverity.Blocker,
                "Turn off Find My first",
                "Apple does not allow a restore while Find My is on. On " + target.Name +
                ": Settings → your name → Find My → Find My iPhone → Off (it asks for your Apple Account " +
                "password). Turn it back on afterwards."),
            _ => new RestoreCheck(
                "find_my_unknown",
                RestoreCheckSeverity.Notice,
                "Find My could not be checked",
                target.Name + " did not say. If Find My is on, the iPhone refuses the restore before " +
                "receiving anything, and Valdetec tells you; turning it off first (Settings → your " +
                "name → Find My) avoids the wait.")
        });
    }

    /// <summary>
    /// An empty set gets only the none-chosen blocker. Otherwise each category that is not offered
    /// gets its own blocker, and the replacement notice is added once.
    /// </summary>
    private static void CheckCategoryChoice(
        IReadOnlySet<CategoryId> categories, List<RestoreCheck> checks)
    {
        if (categories.Count == 0)
        {
            checks.Add(new RestoreCheck(
                "categories_none",
                RestoreCheckSeverity.Blocker,
                "No categories chosen",
                "Tick at least one category, or restore Everything."));

            return;
        }

        foreach (var category in categories.Where(category => !SelectiveRestorePolicy.IsOffered(category)))
        {
            checks.Add(new RestoreCheck(
                "category_not_offered",
                RestoreCheckSeverity.Blocker,
                SelectiveRestorePolicy.Title(category) + " can't be restored on its own",
                "Valdetec only restores categories whose complete set of files it can prove."));
        }

        checks.Add(new RestoreCheck(
            "selected_replaces",
            RestoreCheckSeverity.Notice,
            "Chosen categories are replaced, not merged",
            "Each chosen category on the iPhone becomes exactly what is in the backup. " +
            "Everything else is not sent and is not touched."));
    }

    /// <summary>
    /// Connects once to read trust, encryption and Find My. Encryption and Find My are read only
    /// from a trusted connection; an untrusted one reports no encryption and an Unknown Find My
    /// state. Connection failures of the listed kinds return null, which the preview treats as not
    /// connected.
    /// </summary>
    private async Task<RestoreTargetSummary?> ReadTargetAsync(string serial, CancellationToken cancellationToken)
    {
        // Validation happens before the try block, so a null or blank serial throws rather than
        // being reported as a missing iPhone.
        ArgumentException.ThrowIfNullOrWhiteSpace(serial);

        try
        {
            await using var connection = await _devices.ConnectAsync(serial, cancellationToken).ConfigureAwait(false);

            var trusted = connection.IsTrusted;
            var willEncrypt = false;
            var findMy = FindMyState.Unknown;
            if (trusted)
            {
                willEncrypt = (await connection.ReadEncryptionStateAsync(cancellationToken)
                    .ConfigureAwait(false)).WillEncrypt;
                // Find My is read only when the connection also implements
                // IDeviceRestoreReadiness; otherwise it stays Unknown.
                if (connection is IDeviceRestoreReadiness readiness)
                    findMy = await readiness.ReadFindMyStateAsync(cancellationToken).ConfigureAwait(false);
            }

            // Free and total space come from the optional device details and stay null when those
            // are absent, which turns off the phone space check and makes TargetUsed fall back to
            // the source size.
            var device = connection.Device;

            return new RestoreTargetSummary(
                device.Udid, serial,
                device.Name ?? device.DisplayName, device.ProductType,
                device.OsVersion, device.Details?.TotalDataAvailable, device.Details?.TotalDiskCapacity,
                trusted, willEncrypt, findMy);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds up worst-case disk use for the safety and verification backups, the library copies and
    /// the restore set. Example, Everything from a 30 GB folder onto a phone using 40 GB: phone
    /// need is 40 GB, library need 30 GB, backups need 80 GB and work need 140 GB; on one shared
    /// volume that becomes a single 220 GB need.
    /// </summary>
    private IReadOnlyList<RestoreSpaceNeed> EstimateSpace(
        RestoreSourceSummary source,
        RestoreTargetSummary? target,
        RestoreMode mode,
        long bytesToSend,
        string destination)
    {
        var targetUsed = TargetUsed(target, source);

        // An Everything restore replaces the phone's contents, so afterwards it holds about the
        // larger of the two sizes; a Selected restore adds the sent bytes to what is already
        // there.
        var phoneNeed = mode == RestoreMode.Everything
            ? Math.Max(targetUsed, bytesToSend)
            : targetUsed + bytesToSend;

        // A library snapshot is already stored, so only a folder source costs another copy.
        var libraryNeed = source.Ref.Snapshot is null ? source.Bytes : 0;
        var destinationVolume = VolumeOf(destination);
        var workVolume = VolumeOf(_options.WorkRoot);
        var backupsNeed = targetUsed + phoneNeed;
        // Matches the purpose text of the work-volume need: the library's checked copies plus the
        // restore set of bytesToSend.
        var workNeed = libraryNeed + targetUsed + phoneNeed + bytesToSend;

        // Volume roots are compared ignoring case; when they match, one volume must hold both
        // needs at once.
        if (string.Equals(destinationVolume, workVolume, StringComparison.OrdinalIgnoreCase))
        {
            return
            [
                new RestoreSpaceNeed(
                    destinationVolume,
                    backupsNeed + workNeed,
                    _options.FreeSpace(destination),
                    "safety and verification backups, and their copies in the Valdetec library")
            ];
        }

        return
        [
            new RestoreSpaceNeed(
                destinationVolume,
                backupsNeed,
                _options.FreeSpace(destination),
                "the safety and verification backups"),
            new RestoreSpaceNeed(
                workVolume,
                workNeed,
                _options.FreeSpace(_options.WorkRoot),
                "the Valdetec library's checked copies and the restore set")
        ];
    }

    /// <summary>
    /// Estimates each phase from two configured throughputs, device and disk, each clamped to at
    /// least one byte per second so a zero setting cannot divide by zero. Example with a phone
    /// using 40 GB: phase one is 40 GB at device speed plus 80 GB at disk speed.
    /// </summary>
    private RestoreDurationEstimate EstimateDuration(
        RestoreSourceSummary source,
        RestoreTargetSummary? target,
        long bytesToSend,
        RestoreMode mode)
    {
        TimeSpan Device(long bytes) => TimeSpan.FromSeconds(bytes / (double)Math.Max(1, _options.DeviceBytesPerSecond));
        TimeSpan Disk(long bytes) => TimeSpan.FromSeconds(bytes / (double)Math.Max(1, _options.DiskBytesPerSecond));

        var targetUsed = TargetUsed(target, source);

        var backupAfter = mode == RestoreMode.Everything
            ? Math.Max(targetUsed, bytesToSend)
            : targetUsed + bytesToSend;

        var libraryCopy = source.Ref.Snapshot is null ? source.Bytes : 0;

        // The disk term is doubled, as the safety backup is both written to the backup folder and
        // sealed into the library; the after-restore term below is built the same way.
        var phaseOne = Device(targetUsed) + Disk(targetUsed * 2);
        var preparation = Disk(libraryCopy * 2) + Disk(bytesToSend);
        var phaseTwo = Device(bytesToSend);

        return new RestoreDurationEstimate(
            phaseOne,
            preparation,
            phaseTwo,
            TypicalRestart,
            Device(backupAfter) + Disk(backupAfter * 2));
    }

    /// <summary>
    /// Used bytes are capacity minus free when both are known and consistent. Example: 128 GB
    /// capacity and 28 GB free give 100 GB. If either is missing, or free exceeds capacity, the
    /// source size is used.
    /// </summary>
    private static long TargetUsed(RestoreTargetSummary? target, RestoreSourceSummary source)
    {
        if (target?.CapacityBytes is { } capacity && target.FreeBytes is { } free && capacity >= free)
            return capacity - free;

        // Without the iPhone's sizes, the source size stands in for what is there now.
        return source.Bytes;
    }

    /// <summary>
    /// What the selected categories hold in the backup, enumerated from the source's own file list.
    /// </summary>
    private async Task<IReadOnlyList<RestoreScopedFile>> ListSourceScopeAsync(
        RestoreRequest request, CancellationToken cancellationToken)
    {
        // The scratch folder holds the plaintext manifest and any unpacked plists, and is removed
        // even if the listing fails.
        var scratch = NewScratch();

        try
        {
            var plaintext = Path.Combine(scratch, "source-manifest.db");
            await WriteSourceManifestAsync(
                request.Source, request.SourcePassword, plaintext, scratch, cancellationToken)
                .ConfigureAwait(false);

            return await RestoreManifestTools.ListScopedFilesAsync(
                    plaintext, request.Categories, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            RestoreManifestTools.DeleteScratch(scratch);
        }
    }

    /// <summary>
    /// Writes a plaintext Manifest.db for a restore source into <paramref name="destination"/>.
    /// A folder source's own manifest is only read — the PC's copy is never altered; a library
    /// copy is read and decrypted with its own keybag, which never writes to the library.
    /// </summary>
    private async Task WriteSourceManifestAsync(
        RestoreSourceRef source,
        ReadOnlyMemory<char> password,
        string destination,
        string scratch,
        CancellationToken cancellationToken)
    {
        // The folder branch opens the PC's Manifest.db read-only with shared read access, so other
        // readers are not locked out and the file is not modified.
        if (source.BackupFolder is { } backupFolder)
        {
            var location = new BackupLocation(backupFolder);
            // For an unencrypted folder the key is null and the copy is plain; a wrong password
            // throws UnauthorizedAccessException from ManifestKeyAsync before the file is opened.
            var key = await ManifestKeyAsync(location, password, cancellationToken).ConfigureAwait(false);

            try
            {
                await using var manifest = new FileStream(
                    location.ManifestDbPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);

                await RestoreManifestTools.CopyPlaintextAsync(
                        manifest, key, destination, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                // The manifest key is wiped whether the copy succeeds or throws.
                Zero(key);
            }

            return;
        }

        await WriteSnapshotManifestAsync(source.Snapshot!.Value, password, destination, scratch, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Finds the snapshot's Manifest.db in the object store by its hash and writes its plaintext to
    /// destination. An encrypted snapshot first has its plists unpacked into scratch so the header
    /// reader can unlock the key; a missing manifest throws InvalidDataException and a wrong
    /// password UnauthorizedAccessException.
    /// </summary>
    private async Task WriteSnapshotManifestAsync(
        SnapshotId snapshotId,
        ReadOnlyMemory<char> password,
        string destination,
        string scratch,
        CancellationToken cancellationToken)
    {
        var snapshot = await RequireSnapshotAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        var manifestRef = await FindFileAsync(snapshotId, "Manifest.db", cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("The library copy has no Manifest.db.");

        // Stays null for an unencrypted snapshot and is passed to CopyPlaintextAsync as is.
        byte[]? key = null;

        if (snapshot.IsEncrypted)
        {
            var metadataFolder = await MaterializeMetadataAsync(snapshot, scratch, cancellationToken)
                .ConfigureAwait(false);
            key = await ManifestKeyAsync(new BackupLocation(metadataFolder), password, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new UnauthorizedAccessException("The backup password could not unlock the library copy.");
        }

        try
        {
            await using var manifest = await _objects.OpenReadAsync(manifestRef.Sha256, cancellationToken)
                .ConfigureAwait(false);

            await RestoreManifestTools.CopyPlaintextAsync(
                    manifest, key, destination, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            Zero(key);
        }
    }

    /// <summary>
    /// Returns null for an unencrypted backup, the key when the password works, and throws when it
    /// does not, so callers cannot mistake a wrong password for an unencrypted backup.
    /// </summary>
    private async Task<byte[]?> ManifestKeyAsync(
        BackupLocation location, ReadOnlyMemory<char> password, CancellationToken cancellationToken)
    {
        var header = await _metadata.ReadManifestHeaderAsync(location, cancellationToken).ConfigureAwait(false);

        if (!header.IsEncrypted)
            return null;

        return await RestoreManifestTools.TryUnlockManifestKeyAsync(header, password, cancellationToken)
                   .ConfigureAwait(false)
               ?? throw new UnauthorizedAccessException("The backup password did not unlock this backup.");
    }

    /// <summary>
    /// The snapshot branch needs a scratch view because the metadata reader reads from a folder,
    /// not from the object store.
    /// </summary>
    private async Task<ManifestHeader> ReadSourceHeaderAsync(
        RestoreSourceRef source, string scratch, CancellationToken cancellationToken)
    {
        if (source.BackupFolder is { } backupFolder)
            return await _metadata.ReadManifestHeaderAsync(new BackupLocation(backupFolder), cancellationToken)
                .ConfigureAwait(false);

        var snapshot = await RequireSnapshotAsync(source.Snapshot!.Value, cancellationToken).ConfigureAwait(false);
        var folder = await MaterializeMetadataAsync(snapshot, scratch, cancellationToken).ConfigureAwait(false);

        return await _metadata.ReadManifestHeaderAsync(new BackupLocation(folder), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a library snapshot's Manifest.plist and Status.plist into a view folder, where the
    /// ordinary backup reader can read them. It never writes into the library.
    /// </summary>
    private async Task<string> MaterializeMetadataAsync(
        SnapshotDescriptor snapshot, string scratch, CancellationToken cancellationToken)
    {
        // Device id characters that are invalid in file names become underscores, and an id that
        // leaves nothing falls back to a fixed name. Example: an id containing '/' gets '_' in its
        // place.
        var safeName = string.Concat(snapshot.DeviceId.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
        var view = Path.Combine(scratch, "metadata", safeName.Length == 0 ? "backup" : safeName);
        Directory.CreateDirectory(view);

        // Only these two plists are unpacked; a missing one is skipped, leaving the reader to deal
        // with its absence.
        foreach (var name in new[]
                 {
                     "Manifest.plist",
                     "Status.plist"
                 })
        {
            var found = await FindFileAsync(snapshot.Id, name, cancellationToken).ConfigureAwait(false);

            if (found is null)
                continue;

            await using var input = await _objects.OpenReadAsync(found.Sha256, cancellationToken)
                .ConfigureAwait(false);
            // CreateNew throws if the file already exists, so a view folder can be filled only
            // once per scratch folder.
            await using var output = new FileStream(
                Path.Combine(view, name), FileMode.CreateNew, FileAccess.Write, FileShare.None);

            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }

        return view;
    }

    /// <summary>
    /// Enumerates the $backup domain from a prefix of the wanted path and returns the first entry
    /// whose path matches exactly, or null. The loop stops at the first entry that sorts after the
    /// path or lies in another domain, so a match is found only if it comes before those.
    /// </summary>
    private async Task<SnapshotObjectReference?> FindFileAsync(
        SnapshotId snapshotId, string relativePath, CancellationToken cancellationToken)
    {
        // The prefix is the path without its last character, e.g. Manifest.d for Manifest.db.
        await foreach (var file in _library.EnumerateFilesAsync(
                           snapshotId, "$backup", relativePath[..^1], cancellationToken)
                           .ConfigureAwait(false))
        {
            var comparison = string.CompareOrdinal(file.RelativePath, relativePath);

            if (comparison == 0 && string.Equals(file.Domain, "$backup", StringComparison.Ordinal))
                return file;

            if (comparison > 0 || !string.Equals(file.Domain, "$backup", StringComparison.Ordinal))
                break;
        }

        return null;
    }

    /// <summary>
    /// A snapshot no longer in the library surfaces as KeyNotFoundException with a message meant
    /// for the user.
    /// </summary>
    private async Task<SnapshotDescriptor> RequireSnapshotAsync(
        SnapshotId id, CancellationToken cancellationToken)
    {
        return await _library.GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false)
               ?? throw new KeyNotFoundException("That backup is no longer in the Valdetec library.");
    }

    /// <summary>
    /// Each scratch folder is a fresh 32-hex-digit folder under the work root's scratch folder; the
    /// caller is responsible for deleting it.
    /// </summary>
    private string NewScratch()
    {
        var folder = Path.Combine(_options.WorkRoot, "scratch", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static RestoreCheck Passed(string code, string title, string detail) =>
        new(code, RestoreCheckSeverity.Passed, title, detail);

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or lies inside it.</summary>
    private static bool IsWithin(string path, string folder)
    {
        // Both paths are made absolute, stripped of a trailing separator and given exactly one, so
        // a folder a does not contain a sibling ab, while a folder counts as within itself; case
        // is ignored.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        var candidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;

        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the root of the full path, or the path itself when it cannot be resolved, so an odd
    /// path still gets its own space need.
    /// </summary>
    private static string VolumeOf(string path)
    {
        try
        {
            return Path.GetPathRoot(Path.GetFullPath(path)) ?? path;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or
                                              PathTooLongException)
        {
            return path;
        }
    }

    private static void Zero(byte[]? key)
    {
        if (key is not null)
            CryptographicOperations.ZeroMemory(key);
    }

    /// <summary>
    /// Formats a byte count in 1024-based units with at most one decimal in the current culture.
    /// Example: 1536 gives 1.5 KB and 1048576 gives 1 MB; values under 1024, negatives included,
    /// are shown as plain bytes, and PB is the largest unit.
    /// </summary>
    internal static string Bytes(long value)
    {
        if (value < 1024)
            return value == 1 ? "1 byte" : value.ToString(CultureInfo.CurrentCulture) + " bytes";

        string[] units = ["KB", "MB", "GB", "TB", "PB"];
        var size = value / 1024d;
        var unit = 0;

        while (size >= 1024d && unit < units.Length - 1)
        {
            size /= 1024d;
            unit++;
        }

        return size.ToString("0.#", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    /// <summary>
    /// Shows the time in local time with the current culture's short general format, or a fixed
    /// phrase when there is no date; check texts and result headlines use it.
    /// </summary>
    internal static string DateText(DateTimeOffset? value) =>
        value is { } date
            ? date.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
            : "at an unknown time";

    /// <summary>One operation journal per physical restore operation.</summary>
    private string JournalRoot => Path.Combine(_options.WorkRoot, "journals");

    /// <summary>
    /// Reports every operation journal that was prepared but never finished. It only reads, so
    /// the user always sees an interruption while its evidence still exists. A journal that cannot
    /// be read is reported as an interruption rather than hidden: it only exists because a restore
    /// was prepared. A journal that was already reported is not re-reported, and no journal is
    /// deleted from here.
    /// </summary>
    public async Task<IReadOnlyList<InterruptedRestore>> FindInterruptedAsync(
        CancellationToken cancellationToken)
    {
        // Old scratch and work folders are swept first, but SweepOrphanedWork does nothing while
        // this process has a restore running.
        SweepOrphanedWork();

        if (!Directory.Exists(JournalRoot))
            return [];

        var interrupted = new List<InterruptedRestore>();
        IReadOnlyList<SnapshotDescriptor>? safety = null;

        foreach (var path in Directory.EnumerateFiles(JournalRoot, "*.jsonl"))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Skipped: file names that are not an operation id in 32-digit form, operations
            // running in this process, and journals already acknowledged through a marker file.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out var operationId) ||
                _activeOperations.ContainsKey(operationId) ||
                File.Exists(path + AcknowledgedSuffix))
                continue;

            RestoreInterruption? kind;
            DateTimeOffset lastRecordedAt;

            try
            {
                // The journal is disposed before classification, so no handle stays open while the
                // library is queried.
                var journal = await _journals.OpenAsync(operationId, cancellationToken).ConfigureAwait(false);
                IReadOnlyList<RestoreJournalEntry> entries;

                try
                {
                    entries = await journal.ReadAllAsync(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    await journal.DisposeAsync();
                }

                kind = Classify(entries);

                // The last entry's time stands for the time of the interruption; an empty journal
                // falls back to the file's last write time.
                lastRecordedAt = entries.Count > 0
                    ? entries[^1].RecordedAt
                    : File.GetLastWriteTimeUtc(path);
            }
            catch (InvalidDataException)
            {
                // Unreadable content is classified as BeforeTheRestore with the file's time, so
                // the journal is still reported.
                kind = RestoreInterruption.BeforeTheRestore;
                lastRecordedAt = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // IO and access errors skip the journal for this scan only; it is looked at again
                // on the next call.
                continue;
            }

            if (kind is null)
                continue;

            // Safety backups are listed at most once per scan, and only when some journal needs
            // reporting.
            safety ??= await ListSafetyBackupsAsync(cancellationToken).ConfigureAwait(false);

            var tag = string.Create(
                CultureInfo.InvariantCulture, $"operation:{operationId:N}");

            // The safety backup is matched through the operation tag sealed onto it; when none is
            // found the report still goes out with no device name, folder or time.
            var evidence = safety.FirstOrDefault(snapshot => snapshot.Tags.Contains(tag, StringComparer.Ordinal));

            interrupted.Add(new InterruptedRestore(
                operationId, kind.Value, lastRecordedAt, evidence?.DeviceName, evidence?.SourceLocation,
                evidence?.CreatedAt));
        }

        // Newest interruption first.
        return [.. interrupted.OrderByDescending(item => item.LastRecordedAt)];
    }

    /// <summary>
    /// Acknowledges an interruption without deleting its evidence. When the journal cannot be read
    /// or written, a marker file beside it records the acknowledgement instead.
    /// </summary>
    public async Task AcknowledgeInterruptedAsync(Guid operationId, CancellationToken cancellationToken)
    {
        // The marker path is built from the same operation-id file name that the scan enumerates.
        var path = Path.Combine(JournalRoot, operationId.ToString("N") + ".jsonl");

        try
        {
            var journalState = RestoreOperationState.Started;

            var journal = await _journals.OpenAsync(operationId, cancellationToken).ConfigureAwait(false);

            try
            {
                var entries = await journal.ReadAllAsync(cancellationToken).ConfigureAwait(false);
                // The acknowledgement repeats the journal's last state, so appending it does not
                // change the recorded state; an empty journal uses Started.
                journalState = entries.Count > 0 ? entries[^1].State : RestoreOperationState.Started;

                // Once this entry exists, Classify returns null for the journal, so it is not
                // reported again.
                await journal.AppendAsync(
                    journalState,
                    AcknowledgedCode,
                    "The owner was told on start-up and dismissed the notice.",
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                await journal.DisposeAsync();
            }
        }
        catch (Exception exception) when (exception is
                                              InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // The journal's content stays untouched; the acknowledgement goes into a marker file.
            await File.WriteAllTextAsync(path + AcknowledgedSuffix, string.Empty, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Maps a journal's recorded states to the interruption the user is shown, or none.</summary>
    internal static RestoreInterruption? Classify(IReadOnlyList<RestoreJournalEntry> entries)
    {
        // A terminal state, or an earlier report or acknowledgement anywhere in the list, ends
        // reporting. Example: Prepared then Transferring gives UnknownOutcome; Prepared alone
        // gives BeforeTheRestore; Prepared then Failed gives null; a journal with none of these
        // states gives null.
        if (entries.Any(entry => entry.State is RestoreOperationState.PartiallySucceeded or
                                    RestoreOperationState.Succeeded or RestoreOperationState.Cancelled or
                                    RestoreOperationState.Failed) ||
            entries.Any(entry => entry.Code is OutcomeReportedCode or AcknowledgedCode))
            return null;

        if (entries.Any(entry => entry.State is RestoreOperationState.AboutToChangeDevice or RestoreOperationState.Transferring))
            return RestoreInterruption.UnknownOutcome;

        return entries.Any(entry => entry.State == RestoreOperationState.Prepared)
            ? RestoreInterruption.BeforeTheRestore
            : null;
    }

    /// <summary>The journal state that records a restore outcome.</summary>
    private static RestoreOperationState TerminalState(RestoreOutcome outcome) => outcome switch
    {
        RestoreOutcome.Succeeded          => RestoreOperationState.Succeeded,
        RestoreOutcome.PartiallySucceeded => RestoreOperationState.PartiallySucceeded,
        RestoreOutcome.Cancelled          => RestoreOperationState.Cancelled,
        _                                 => RestoreOperationState.Failed
    };

    /// <summary>
    /// Pages through non-archived snapshots 200 at a time and keeps those carrying the safety tag.
    /// A library error ends the listing early and returns what was collected, so the interruption
    /// is still reported, just without its evidence.
    /// </summary>
    private async Task<IReadOnlyList<SnapshotDescriptor>> ListSafetyBackupsAsync(
        CancellationToken cancellationToken)
    {
        var safety = new List<SnapshotDescriptor>();

        try
        {
            string? cursor = null;

            do
            {
                var page = await _library.ListSnapshotsAsync(
                        cursor, limit: 200, includeArchived: false, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                safety.AddRange(page.Items.Where(
                    snapshot => snapshot.Tags.Contains(SafetyTag, StringComparer.Ordinal)));

                cursor = page.NextCursor;
            } while (cursor is not null);
        }
        catch (Exception exception) when (exception is
                                              IOException or InvalidOperationException or
                                              UnauthorizedAccessException or SqliteException)
        {
            // A library problem must not hide the journal's own warning.
        }

        return safety;
    }

    /// <summary>
    /// Removes abandoned scratch folders, but only when this process is not running a restore.
    /// </summary>
    private void SweepOrphanedWork()
    {
        // Nothing is removed while any restore is active in this process, because that restore's
        // scratch lives under the same root.
        if (!_activeOperations.IsEmpty || !Directory.Exists(_options.WorkRoot))
            return;

        foreach (var folder in Directory.EnumerateDirectories(_options.WorkRoot))
        {
            var name = Path.GetFileName(folder);

            // Direct children named with exactly 12 lowercase hex digits are removed whole.
            if (name.Length == 12 && name.All(char.IsAsciiHexDigitLower))
            {
                RestoreManifestTools.DeleteScratch(folder);
                continue;
            }

            // Scratch lives one level deeper; sweep its operation folders, not the shared parent.
            if (!string.Equals(name, "scratch", StringComparison.OrdinalIgnoreCase))
                continue;

            // Inside the scratch folder each operation's folder is removed, while the scratch
            // folder itself stays.
            foreach (var operation in Directory.EnumerateDirectories(folder))
                RestoreManifestTools.DeleteScratch(operation);
        }
    }

    /// <summary>
    /// Makes sure the restore can be carried out, and returns the library snapshot it will be carried
    /// out from — building a Selected-mode restore set first when needed.
    /// </summary>
    private async Task<SnapshotId> PrepareRestoreSetAsync(
        Run run, RestorePlanPreview preview, string scratch, CancellationToken cancellationToken)
    {
        // The source snapshot is prepared first in both modes; Everything restores it as is,
        // Selected derives a new snapshot from it holding only the chosen categories.
        var request = run.Request;
        var source = await PrepareSourceAsync(run, preview.Source, cancellationToken).ConfigureAwait(false);

        if (request.Mode == RestoreMode.Everything)
            return source;

        var categoryList = CategoryList(request.Categories);
        run.Say(RestoreStage.BuildingRestoreSet, "Building a restore set that holds only " + categoryList,
            waiting: true);

        // The derivation gets a new snapshot id, the category set and the scratch folder, plus the
        // source password.
        var derived = await _derivation.DeriveAsync(
                new SelectiveSnapshotDerivationRequest(source, SnapshotId.New(), request.Categories, scratch),
                request.SourcePassword, cancellationToken)
            .ConfigureAwait(false);

        return derived.Snapshot.Id;
    }

    /// <summary>
    /// Returns a deep-verified library snapshot for the source. A library snapshot already Verified
    /// or Repaired is used directly, otherwise it is verified now. A folder is registered as an
    /// external backup, then reused through an adopted copy with the same Manifest.db hash, or else
    /// copied in and verified.
    /// </summary>
    private async Task<SnapshotId> PrepareSourceAsync(
        Run run, RestoreSourceSummary summary, CancellationToken cancellationToken)
    {
        if (summary.Ref.Snapshot is { } managedId)
        {
            var descriptor = await RequireSnapshotAsync(managedId, cancellationToken).ConfigureAwait(false);

            if (descriptor.Integrity is SnapshotIntegrity.Verified or SnapshotIntegrity.Repaired)
                return managedId;

            run.Say(RestoreStage.PreparingSnapshot,
                "Checking every file of the library copy before it is used", waiting: true);

            await VerifyOrThrowAsync(managedId,
                    "The library copy of this backup failed its integrity check.", cancellationToken)
                .ConfigureAwait(false);

            return managedId;
        }

        var folder = summary.Ref.BackupFolder!;
        var location = new BackupLocation(folder);

        var descriptorForImport = await _metadata.ReadDescriptorAsync(location, cancellationToken)
            .ConfigureAwait(false);
        // The folder is recorded as an external backup; its id is what adopted copies name as
        // their lineage parent, which FindAdoptedCopyAsync matches.
        var external = await _managed.TrackExternalAsync(
                descriptorForImport, DeviceTransport.FolderImport, cancellationToken)
            .ConfigureAwait(false);

        run.Say(RestoreStage.PreparingSnapshot,
            "Checking whether this backup is already in the Valdetec library", waiting: true);

        // The hash of the folder's Manifest.db identifies the copy, so a matching adopted copy is
        // reused instead of copying the whole backup again.
        var manifestSha = await RestoreManifestTools.HashFileAsync(location.ManifestDbPath, cancellationToken)
            .ConfigureAwait(false);

        if (await FindAdoptedCopyAsync(external.Id, manifestSha, cancellationToken).ConfigureAwait(false)
            is { } existing)
            return existing;

        run.Say(RestoreStage.PreparingSnapshot,
            "Copying the backup into the Valdetec library and checking every file (" +
            BytesText(summary.Bytes) + "). The original folder is only read, never changed.", fraction: 0);

        // Progress is the fraction of the summary's bytes copied, clamped to 0..1, or null when
        // the summary size is zero so nothing is divided by zero.
        var copyProgress = new SynchronousProgress<(long FilesDone, long BytesDone)>(update =>
            run.Report(RestoreStage.PreparingSnapshot,
                summary.Bytes > 0 ? Math.Clamp(update.BytesDone / (double)summary.Bytes, 0, 1) : null,
                update.FilesDone, update.BytesDone));

        // The adopted copy is deep-verified right after, so a copy that fails its check throws
        // instead of being restored.
        var adopted = await _managed.AdoptAsync(external, copyProgress, cancellationToken).ConfigureAwait(false);

        run.Say(RestoreStage.PreparingSnapshot, "Verifying the library copy, file by file", waiting: true);

        await VerifyOrThrowAsync(adopted.Snapshot.Id,
                "The library copy of this backup failed its integrity check.", cancellationToken)
            .ConfigureAwait(false);

        return adopted.Snapshot.Id;
    }

    /// <summary>
    /// Finds a copy of a folder backup that is already in the library: a sealed, verified, non-selective
    /// snapshot adopted from the same external backup whose Manifest.db has the same hash.
    /// </summary>
    private async Task<SnapshotId?> FindAdoptedCopyAsync(
        SnapshotId externalId, string manifestSha, CancellationToken cancellationToken)
    {
        // Walks the library page by page, 200 snapshots at a time, until a match is found or the
        // cursor runs out.
        string? cursor = null;

        do
        {
            var page = await _library.ListSnapshotsAsync(
                    cursor, limit: 200, includeArchived: false, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            foreach (var candidate in page.Items)
            {
                // Skips anything not adopted from this external backup, not sealed, not Verified
                // or Repaired, or tagged selective in any case, so a derived category-only set is
                // never reused as a full copy.
                if (candidate.Lineage.ParentId != externalId ||
                    !RestorePreflightService.IsSealed(candidate) ||
                    candidate.Integrity is not (SnapshotIntegrity.Verified or SnapshotIntegrity.Repaired) ||
                    candidate.Tags.Contains("selective", StringComparer.OrdinalIgnoreCase))
                    continue;

                var manifest = await FindFileAsync(
                        candidate.Id, "Manifest.db", cancellationToken)
                    .ConfigureAwait(false);

                // Hashes are compared ignoring case, so upper- and lower-case hex spellings match.
                if (manifest is not null && string.Equals(manifest.Sha256, manifestSha, StringComparison.OrdinalIgnoreCase))
                    return candidate.Id;
            }

            cursor = page.NextCursor;
        } while (cursor is not null);

        return null;
    }

    private async Task VerifyOrThrowAsync(
        SnapshotId id, string failure, CancellationToken cancellationToken)
    {
        // Deep verification is used each time a snapshot is about to be relied on; an invalid
        // result becomes InvalidDataException carrying the caller's message.
        var result = await _integrity.VerifyAsync(id, IntegrityLevel.Deep, cancellationToken)
            .ConfigureAwait(false);

        if (!result.IsValid)
            throw new InvalidDataException(failure);
    }

    /// <summary>
    /// Makes one Apple backup of the target iPhone, seals it in the library as a safety backup,
    /// and proves it readable — the restore's way back. Returns null when the backup could not
    /// be made usably; the result has then already been recorded on the run.
    /// </summary>
    private async Task<RestoreSafetyBackup?> TakeSafetyBackupAsync(
        Run run, Guid operationId, CancellationToken cancellationToken)
    {
        var target = run.Target!;

        // Each operation gets its own folder under the restores folder, named by local time as
        // year-month-day hour.minute.second followed by the first six hex digits of the operation
        // id, so folders sort by time and two operations in the same second still differ.
        var operationRoot = Path.Combine(
            _options.BackupDestination(), RestoresFolderName,
            _options.Clock.GetLocalNow().ToString("yyyy-MM-dd HH.mm.ss",
                CultureInfo.InvariantCulture) + " " + operationId.ToString("N")[..6]);
        // Stored on the run because FinishAfterCommitAsync builds the verification folder beside
        // the safety one from it.
        run.RestoreFolder = operationRoot;
        var beforeRoot = Path.Combine(operationRoot, BeforeFolderName);
        Directory.CreateDirectory(beforeRoot);

        run.Say(RestoreStage.TakingSafetyBackup,
            "Safety backup of " + target.Name + " — your way back if anything goes wrong. Getting the " +
            "iPhone ready first takes a few minutes, and it shows nothing on its screen until copying starts.",
            waiting: true);

        DeviceBackupResult backup;
        bool willEncrypt;

        // A fresh connection is opened for the backup and disposed before the outcome is handled.
        await using (var connection = await _devices.ConnectAsync(target.Serial, cancellationToken).ConfigureAwait(false))
        {
            // The connected device must still be trusted and carry the same UDID as the one
            // previewed; otherwise the run finishes as Blocked before anything is backed up.
            if (!connection.IsTrusted || !string.Equals(connection.Device.Udid, target.Udid, StringComparison.Ordinal))
            {
                run.Finish(
                    RestoreOutcome.Blocked,
                    "Restore did not start",
                    "The connected iPhone is no longer the trusted " + target.Name + ", so Valdetec did not back it " +
                    "up or change anything.");

                return null;
            }

            // Read again on this connection rather than taken from the preview, because the seal
            // state below depends on it.
            willEncrypt = (await connection.ReadEncryptionStateAsync(cancellationToken).ConfigureAwait(false))
                .WillEncrypt;

            var backupProgress = new SynchronousProgress<DeviceBackupProgress>(update =>
                run.FromBackup(
                    RestoreStage.TakingSafetyBackup, update,
                    "Safety backup of " + target.Name + " — copying files. The iPhone stays usable; avoid " +
                    "changing anything on it until the restore finishes, because changes made now are not " +
                    "in the safety backup."));

            // The backup is requested with encryption on.
            backup = await connection.BackupAsync(
                    beforeRoot, encrypted: true, backupProgress, cancellationToken)
                .ConfigureAwait(false);
        }

        switch (backup.Outcome)
        {
            // A user cancel becomes OperationCanceledException for the caller rather than a
            // Blocked result.
            case BackupOutcome.UserCancelled:
                throw new OperationCanceledException(cancellationToken);

            // A disconnect leaves whatever was copied in the before folder and names that folder
            // in the message.
            case BackupOutcome.DeviceDisconnected:
                run.Finish(
                    RestoreOutcome.Blocked,
                    "Restore did not start",
                    target.Name + " disconnected during the safety backup, so Valdetec stopped before " +
                    "changing anything. What was copied is in " + beforeRoot + ".");

                return null;

            // A failed backup uses the iPhone's reason when it gave one.
            case BackupOutcome.Failed:
                run.Finish(
                    RestoreOutcome.Blocked,
                    "Restore did not start",
                    "The safety backup did not finish (" + (backup.FailureReason ?? "the iPhone gave no reason") +
                    "), so Valdetec stopped before changing anything.");

                return null;
        }

        // Any file the iPhone could not supply makes the safety backup incomplete, so even one
        // problem blocks the restore.
        if (backup.Problems.Count > 0)
        {
            run.Finish(
                RestoreOutcome.Blocked,
                "Restore did not start",
                $"{backup.Problems.Count:N0} files could not be read from {target.Name} during the safety " +
                $"backup, so it is not a complete way back. Valdetec stopped before changing anything; " +
                $"the partial backup is in {backup.BackupDirectory}.");

            return null;
        }

        // Prove the folder Valdetec wrote is one its own reader counts as a complete backup.
        var probe = await new BackupLocator().ProbeAsync(backup.BackupDirectory, cancellationToken)
            .ConfigureAwait(false);

        // The property pattern both checks that the probe found a complete Apple-format backup and
        // captures its descriptor for sealing.
        if (probe is not ProbeResult.Backup
            {
                Descriptor: { IsComplete: true, Format: BackupFormat.AppleBackup } safetyDescriptor
            })
        {
            run.Finish(
                RestoreOutcome.Blocked,
                "Restore did not start",
                "The safety backup in " + backup.BackupDirectory + " is not a complete Apple backup, so " +
                "Valdetec stopped before changing anything.");

            return null;
        }

        // The completion time is taken once the backup is proved, and becomes the safety backup's
        // time in every later message.
        var completedAt = _options.Clock.GetUtcNow();
        run.Say(RestoreStage.VerifyingSafetyBackup,
            "Sealing the safety backup in the Valdetec library and checking every file", fraction: 0);

        // Measured synchronously on the calling thread; the total is only the denominator for
        // sealing progress, and zero gives null fractions.
        var (rawBytes, _) = RestoreManifestTools.Measure(backup.BackupDirectory, cancellationToken);

        var finalizeProgress = new SynchronousProgress<(long FilesDone, long BytesDone)>(update =>
            run.Report(RestoreStage.VerifyingSafetyBackup,
                rawBytes > 0 ? Math.Clamp(update.BytesDone / (double)rawBytes, 0, 1) : null,
                update.FilesDone, update.BytesDone));

        // The safety backup is registered under a new id with no lineage, tagged with the safety
        // tag and operation: plus the operation id, which FindInterruptedAsync matches against a
        // journal. It is Encrypted when either the backup or the device says so, otherwise
        // Archived; PreserveSource keeps the folder in place beside the library copy.
        var finalized = await _finalizer.FinalizeAsync(
                new SnapshotFinalizationRequest(
                    new SnapshotRegistration(
                        SnapshotId.New(), target.Udid, target.Name, completedAt,
                        safetyDescriptor.IsEncrypted || willEncrypt ? SnapshotState.Encrypted : SnapshotState.Archived,
                        new SnapshotLineage(null, null), backup.BackupDirectory, DeviceTransport.UsbDevice,
                        safetyDescriptor.IsEncrypted,
                        [SafetyTag, $"operation:{operationId:N}"]),
                    backup.BackupDirectory, PreserveSource: true),
                finalizeProgress, cancellationToken)
            .ConfigureAwait(false);

        run.Say(RestoreStage.VerifyingSafetyBackup,
            "Verifying the safety backup, file by file", waiting: true);

        // Only a copy that passes deep verification becomes the run's safety backup.
        await VerifyOrThrowAsync(finalized.Snapshot.Id,
                "The safety backup failed its integrity check.", cancellationToken)
            .ConfigureAwait(false);

        // Both are stored on the run because the password proof, the scope inspection and the
        // final messages read them from there.
        run.Safety = new RestoreSafetyBackup(backup.BackupDirectory, completedAt, finalized.Snapshot.Id);
        run.SafetyEncrypted = safetyDescriptor.IsEncrypted;

        return run.Safety;
    }

    /// <summary>
    /// Proves the target password against the safety backup this process just made — a real
    /// manifest unlock, not a comparison of two strings — so a wrong password is refused before
    /// it is handed on to the phone. Returns null when the safety backup is not encrypted or the
    /// password opens it.
    /// </summary>
    private async Task<RestoreCheck?> ProveSafetyPasswordAsync(
        Run run, RestoreSafetyBackup safety, CancellationToken cancellationToken)
    {
        // An unencrypted safety backup needs no password, so there is nothing to prove.
        if (!run.SafetyEncrypted)
            return null;

        var target = run.Target!;

        var header = await _metadata.ReadManifestHeaderAsync(
                new BackupLocation(safety.Folder), cancellationToken)
            .ConfigureAwait(false);
        // The target password is tried against the safety folder's own manifest header; a working
        // key is wiped at once.
        var key = await RestoreManifestTools.TryUnlockManifestKeyAsync(
                header, run.Request.TargetBackupPassword, cancellationToken)
            .ConfigureAwait(false);

        if (key is not null)
        {
            Zero(key);
            return null;
        }

        return new RestoreCheck(
            "target_password_wrong",
            RestoreCheckSeverity.Blocker,
            "That isn't " + target.Name + "'s backup password",
            "It did not open the safety backup Valdetec just made, so that backup could not be your way " +
            "back. Nothing on " + target.Name + " was changed.");
    }

    /// <summary>
    /// Compares the chosen categories in the restore set with the same categories in the safety
    /// backup. Files the iPhone has there that the restore set lacks stay behind: if any of them could
    /// be a database, the restore must not run; otherwise they are reported as a notice. Returns
    /// null when nothing is left behind.
    /// </summary>
    private async Task<RestoreCheck?> InspectSelectedScopesAsync(
        Run run,
        SnapshotId restoreSnapshot,
        RestoreSafetyBackup safety,
        string scratch,
        CancellationToken cancellationToken)
    {
        var request = run.Request;
        var target = run.Target!;

        run.Say(RestoreStage.InspectingDestination,
            $"Checking which {CategoryList(request.Categories)} files are on {target.Name} now", waiting: true);

        // The scratch folder is created here because the caller only passes a path.
        Directory.CreateDirectory(scratch);
        var sourcePlain = Path.Combine(scratch, "restore-set-manifest.db");
        var targetPlain = Path.Combine(scratch, "safety-manifest.db");

        // The restore set's manifest is decrypted with the source password, with a restore-set
        // subfolder for its unpacked plists so they stay apart from the other scratch files.
        await WriteSnapshotManifestAsync(
                restoreSnapshot, request.SourcePassword, sourcePlain, Path.Combine(scratch, "restore-set"),
                cancellationToken)
            .ConfigureAwait(false);

        var safetyLocation = new BackupLocation(safety.Folder);
        byte[]? targetKey = null;

        // An encrypted safety manifest needs the target password; a failed unlock returns a
        // blocker before any file is compared.
        if (run.SafetyEncrypted)
        {
            var safetyHeader = await _metadata.ReadManifestHeaderAsync(safetyLocation, cancellationToken)
                .ConfigureAwait(false);
            targetKey = await RestoreManifestTools.TryUnlockManifestKeyAsync(
                    safetyHeader, request.TargetBackupPassword, cancellationToken)
                .ConfigureAwait(false);

            if (targetKey is null)
            {
                return new RestoreCheck(
                    "target_password_wrong",
                    RestoreCheckSeverity.Blocker,
                    "That isn't " + target.Name + "'s backup password",
                    "It did not open the safety backup Valdetec just made, so Valdetec cannot prove a " +
                    "category restore is safe. Nothing on " + target.Name + " was changed.");
            }
        }

        try
        {
            // The safety backup's Manifest.db is opened read-only with shared read access and
            // copied out as plaintext; the folder itself is left as written.
            await using (var manifest = new FileStream(
                             safetyLocation.ManifestDbPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                             1024 * 1024,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                await RestoreManifestTools.CopyPlaintextAsync(
                        manifest, targetKey, targetPlain, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            Zero(targetKey);
        }

        var sourceFiles = await RestoreManifestTools.ListScopedFilesAsync(
                sourcePlain, request.Categories, cancellationToken)
            .ConfigureAwait(false);
        var targetFiles = await RestoreManifestTools.ListScopedFilesAsync(
                targetPlain, request.Categories, cancellationToken)
            .ConfigureAwait(false);
        // Leftovers come from comparing the iPhone's files in the chosen categories with those of
        // the restore set.
        var leftovers = RestoreManifestTools.Leftovers(targetFiles, sourceFiles);

        // Leftovers that SelectiveRestorePolicy treats as database-like are the dangerous kind;
        // any one of them blocks the restore.
        var databases = leftovers.Where(file => SelectiveRestorePolicy.IsDatabaseLike(file.RelativePath)).ToArray();

        if (databases.Length > 0)
        {
            // At most three examples are named, each by its last path segment and its category
            // title.
            var sample = string.Join(
                ", ",
                databases.Take(3).Select(file =>
                    file.RelativePath[(file.RelativePath.LastIndexOf('/') + 1)..] + " (" +
                    SelectiveRestorePolicy.Title(file.Category) + ")"));
            // The categories holding such files are listed once each, in sort order, joined with
            // and.
            var categories = string.Join(" and ",
                databases.Select(file => file.Category).Distinct().Order()
                    .Select(SelectiveRestorePolicy.Title));

            return new RestoreCheck(
                "selective_leftover_databases",
                RestoreCheckSeverity.Blocker,
                $"{target.Name} has {categories} database files this backup doesn't",
                $"For example {sample}. Restoring only " + categories + " would leave them beside the " +
                "restored database, and a database next to the wrong journal can be damaged. Restore " +
                "Everything instead, or choose a more recent backup.");
        }

        // With no leftovers the method returns null; otherwise the remaining non-database
        // leftovers give a notice with their count and total size.
        return leftovers.Count == 0
            ? null
            : new RestoreCheck(
                "selective_leftover_files",
                RestoreCheckSeverity.Notice,
                leftovers.Count.ToString("N0", CultureInfo.CurrentCulture) + " files stay on " + target.Name,
                $"They are in the chosen categories on the iPhone but not in this backup " +
                $"(for example newer attachments). Valdetec never deletes, so they stay where they " +
                $"are; " +
                "they take " + BytesText(leftovers.Sum(file => file.Size)) +
                " and may not appear in the app.");
    }

    /// <summary>
    /// Everything after a restore Apple actually took: waiting for the iPhone to restart and
    /// reconnect, taking the verification backup and proving it — or reporting that the iPhone
    /// did not come back, or that the verification did not run or did not pass.
    /// </summary>
    private async Task<RestoreResult> FinishAfterCommitAsync(
        Run run, Guid operationId, SnapshotId restoreSnapshot, RestoreSafetyBackup safety)
    {
        // The restore is past cancelling here, so progress is reported with canCancel false and
        // the device and journal calls below use CancellationToken.None.
        var target = run.Target!;
        var now = _options.Clock.GetLocalNow();
        var deadline = now.Add(_options.ReconnectTimeout);
        // The time shown to the user is the current local time plus the reconnect timeout, in the
        // culture's short time format.
        var untilText = deadline.ToString("t", CultureInfo.CurrentCulture);

        run.Say(RestoreStage.AwaitingRestart,
            target.Name + " is restarting to finish the restore. It shows the Apple logo and then a " +
            "progress bar, usually for 5–15 minutes (longer for a full iPhone), and may ask for its " +
            "passcode. Keep it connected — Valdetec carries on by itself when it is back, and waits " +
            "until " + untilText + ".",
            waiting: true, canCancel: false);

        // A timed-out wait is journalled as PartiallySucceeded, because the iPhone took the
        // restore but was never checked.
        if (!await WaitForReconnectAsync(run, target).ConfigureAwait(false))
        {
            await AppendJournalAsync(
                    operationId, RestoreOperationState.PartiallySucceeded, "reconnect_timeout",
                    "The restored iPhone did not reconnect within the wait window; verification was not run.")
                .ConfigureAwait(false);

            return run.Finish(
                RestoreOutcome.PartiallySucceeded,
                target.Name + " accepted the restore, but did not come back to be checked",
                "The iPhone took the whole restore and was told to restart, but it did not reconnect by " +
                untilText + ", so Valdetec could not make its verification backup. Unlock it, keep it " +
                "connected, and back it up from its page to check. If anything looks wrong, " +
                RecoverySentence(target, safety, run.SafetyEncrypted),
                safety: safety);
        }

        // The verification backup goes into the same operation folder as the safety backup, which
        // TakeSafetyBackupAsync set on the run.
        var afterRoot = Path.Combine(run.RestoreFolder!, AfterFolderName);
        run.Say(RestoreStage.VerifyingRestore,
            "Verification backup of " + target.Name +
            " — proving the restore landed. Getting the iPhone ready takes a few minutes first.",
            waiting: true, canCancel: false);

        var backupProgress = new SynchronousProgress<DeviceBackupProgress>(update =>
            run.FromBackup(RestoreStage.VerifyingRestore, update,
                "Verification backup of " + target.Name + " — copying files to prove the restore landed.",
                canCancel: false));

        PostRestoreVerificationResult verified;

        try
        {
            // Only an Everything restore passes the source device's name to the verification;
            // Selected passes null.
            verified = await _verification.VerifyAsync(
                    new PostRestoreVerificationRequest(
                        operationId, restoreSnapshot, target.Udid, target.Name, target.Serial, afterRoot,
                        run.Request.Mode == RestoreMode.Everything
                            ? run.Source?.DeviceName
                            : null),
                    backupProgress, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is
                                              IOException or InvalidOperationException or InvalidDataException or
                                              TimeoutException or UnauthorizedAccessException)
        {
            // A verification that throws one of these errors still reports the restore as partial,
            // with the exception message and the recovery sentence, rather than as failed.
            return run.Finish(
                RestoreOutcome.PartiallySucceeded,
                target.Name + " was restored, but not verified",
                $"The verification backup could not run ({exception.Message}). Back {target.Name} up from " +
                "its page to check it. If anything looks wrong, " +
                RecoverySentence(target, safety, run.SafetyEncrypted),
                safety: safety);
        }

        // The verification's journal path is stored on the run so each later Finish call includes
        // it.
        run.JournalPath = verified.JournalPath;

        // Any state other than Completed, which the verification records when it passes, is
        // reported as partial. The verification folder is still passed back with the result.
        if (verified.State != RestoreOperationState.Completed)
        {
            return run.Finish(
                RestoreOutcome.PartiallySucceeded,
                target.Name + " was restored, but not fully verified",
                (verified.Detail ?? "The verification backup did not complete.") + " Back " + target.Name +
                " up from its page to check it. If anything looks wrong, " +
                RecoverySentence(target, safety, run.SafetyEncrypted),
                safety: safety,
                verificationFolder: afterRoot);
        }

        // The headline differs by mode: Everything names the whole device, Selected names the
        // categories and says nothing else was sent.
        var headline = run.Request.Mode == RestoreMode.Everything
            ? target.Name + " was restored from " + run.Source!.DeviceName + "'s backup of " +
              DateText(run.Source.Date) + "."
            : CategoryList(run.Request.Categories) + " on " + target.Name +
              " now come from " + run.Source!.DeviceName + "'s backup of " + DateText(run.Source.Date) +
              ". Nothing else was sent to the iPhone.";

        return run.Finish(
            RestoreOutcome.Succeeded,
            target.Name + " is restored",
            headline + " A verification backup after the restart passed every check. The safety backup " +
            "from " + safety.CompletedAt.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) +
            " stays in " + safety.Folder + " in case you want to go back" +
            OpensWith(target, run.SafetyEncrypted) + ".",
            safety: safety,
            verificationFolder: afterRoot);
    }

    /// <summary>
    /// Waits for the target to be back and trusting this PC. Returns false when the wait
    /// window ends first.
    /// </summary>
    private async Task<bool> WaitForReconnectAsync(Run run, RestoreTargetSummary target)
    {
        // Waits in two stages on the configured clock. First, for up to the grace period, it
        // probes without asking for trust until the device drops away. Then, for up to the
        // reconnect timeout, it probes with trust until the device is back and trusted. Example
        // with a 2-minute grace and a 30-minute timeout: the longest wait is about 32 minutes plus
        // probe time.
        var clock = _options.Clock;
        var grace = clock.GetTimestamp();

        // Right after the restore the iPhone may still answer as it was before its restart; wait
        // until it drops away, or until the grace period ends.
        while (clock.GetElapsedTime(grace) < _options.RestartGracePeriod)
        {
            var early = await ProbeTargetAsync(target, false).ConfigureAwait(false);

            // A Ready or Untrusted answer during the grace stage only means the device has not
            // dropped yet, so polling continues.
            if (early is TargetPresence.Gone)
                break;

            await Task.Delay(_options.ReconnectPollInterval, clock).ConfigureAwait(false);
        }

        // The timeout counts from the end of the grace stage, not from the start of the wait.
        var end = clock.GetTimestamp();

        while (clock.GetElapsedTime(end) < _options.ReconnectTimeout)
        {
            if (await ProbeTargetAsync(target, trust: true, run: run).ConfigureAwait(false)
                is TargetPresence.Ready)
            {
                // Give the reconnected iPhone a moment to settle before anything reads it.
                await Task.Delay(_options.SettleAfterReconnect, clock).ConfigureAwait(false);

                return true;
            }

            await Task.Delay(_options.ReconnectPollInterval, clock).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Maps one connection attempt to a presence. A different device at the serial counts as Gone.
    /// An untrusted device is Untrusted unless trust is requested and a run is given, in which case
    /// the user is asked to tap Trust within two minutes. Connection errors, and the trust window
    /// running out, also give Gone.
    /// </summary>
    private async Task<TargetPresence> ProbeTargetAsync(
        RestoreTargetSummary target, bool trust, Run? run = null)
    {
        try
        {
            await using var connection = await _devices.ConnectAsync(target.Serial, CancellationToken.None)
                .ConfigureAwait(false);

            // The UDID check keeps the wait from treating a different device on the same serial as
            // the restored iPhone.
            if (!string.Equals(connection.Device.Udid, target.Udid, StringComparison.Ordinal))
                return TargetPresence.Gone;

            if (connection.IsTrusted)
                return TargetPresence.Ready;

            if (!trust || run is null)
                return TargetPresence.Untrusted;

            // Asking for the trust tap — with a plain explanation — rather than a silent dead end.
            run.Say(RestoreStage.AwaitingRestart,
                target.Name +
                " is back and asking whether to trust this PC again. Unlock it and tap Trust — the " +
                "restore has finished; this is only so Valdetec can check it.",
                waiting: true, canCancel: false);

            using var trustWindow = new CancellationTokenSource(TimeSpan.FromMinutes(2));

            // Trust-state updates are discarded; only the final answer matters.
            return await connection.EnsureTrustedAsync(
                        new SynchronousProgress<TrustState>(_ => { }), trustWindow.Token)
                    .ConfigureAwait(false)
                ? TargetPresence.Ready
                : TargetPresence.Untrusted;
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or
                                              TimeoutException or OperationCanceledException)
        {
            return TargetPresence.Gone;
        }
    }

    /// <summary>
    /// Appends one journal entry without cancellation, so a late outcome is still recorded; IO,
    /// data and access errors are swallowed.
    /// </summary>
    private async Task AppendJournalAsync(
        Guid operationId, RestoreOperationState state, string code, string detail)
    {
        try
        {
            var journal = await _journals.OpenAsync(operationId, CancellationToken.None).ConfigureAwait(false);

            try
            {
                await journal.AppendAsync(state, code, detail, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                await journal.DisposeAsync();
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
                                              UnauthorizedAccessException)
        {
            // A journal that cannot be written does not change the reported outcome.
        }
    }

    /// <summary>
    /// Whether the journal records that the restore was prepared. A journal that cannot be read
    /// counts as prepared, so an interruption is never hidden.
    /// </summary>
    private async Task<bool> JournalShowsCommitAsync(Guid operationId)
    {
        try
        {
            var journal = await _journals.OpenAsync(operationId, CancellationToken.None).ConfigureAwait(false);

            try
            {
                var entries = await journal.ReadAllAsync(CancellationToken.None).ConfigureAwait(false);

                // Any Prepared entry counts, whatever states follow it.
                return entries.Any(entry => entry.State == RestoreOperationState.Prepared);
            }
            finally
            {
                await journal.DisposeAsync();
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or
                                              UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>Maps a failure reported by the Apple channel onto a restore result.</summary>
    private static RestoreResult DeviceFailure(
        Run run, DeviceRestoreResult device, RestoreSafetyBackup? safety)
    {
        // Three cases: a Find My refusal is Rejected, a refusal before any file moved is Rejected,
        // and every other failure is Failed with a warning that part of the backup may already be
        // on the iPhone.
        var target = run.Target!;

        if (device.Failure == DeviceRestoreFailure.FindMyEnabled)
        {
            // The nothing-changed sentence is added only when the transfer had not started.
            return run.Finish(
                RestoreOutcome.Rejected,
                target.Name + " refused the restore: Find My is on",
                "Apple does not allow a restore while Find My is on. " +
                (device.TransferStarted ? string.Empty : "The iPhone refused before receiving any file, so nothing " +
                    "on it changed. ") +
                "Turn it off on " + target.Name + " (Settings → your name → Find My → Find My iPhone), then " +
                "restore again. " + SafetyKeptSentence(safety),
                safety: safety);
        }

        if (!device.TransferStarted && device.Failure == DeviceRestoreFailure.DeviceRejected)
        {
            return run.Finish(
                RestoreOutcome.Rejected,
                target.Name + " refused the restore",
                (device.Detail ?? "The iPhone refused without giving a reason.") +
                " It refused before receiving any file, so nothing on it changed. " + SafetyKeptSentence(safety),
                safety: safety);
        }

        // Disconnect and timeout get fixed sentences; any other failure uses the device's detail
        // or a generic sentence.
        var beginning = device.Failure switch
        {
            DeviceRestoreFailure.DeviceDisconnected => target.Name + " disconnected part-way through the restore.",
            DeviceRestoreFailure.Timeout => "The restore ran past Valdetec's six-hour safety limit and was ended.",
            _ => device.Detail ?? "The restore did not finish."
        };

        return run.Finish(
            RestoreOutcome.Failed,
            "The restore to " + target.Name + " did not finish",
            beginning + " Some of the backup may already be on the iPhone, replacing what was there. " +
            RecoverySentence(target, safety!, run.SafetyEncrypted),
            safety: safety);
    }

    /// <summary>
    /// Turns a coordinator refusal detail into a user sentence by substring tests in order.
    /// device_space_insufficient is tested before the general device_ test, which would also match
    /// it. Example: a detail containing device_space_insufficient gives the no-room sentence; one
    /// containing Staging gives the restore-set sentence, since that test ignores case; anything
    /// unmatched gives the final-check sentence.
    /// </summary>
    private static string ExplainCoordinatorRefusal(string? detail, RestoreTargetSummary target)
    {
        if (detail is null)
            return "The restore could not be prepared.";

        if (detail.Contains("device_space_insufficient", StringComparison.Ordinal))
            return target.Name + " no longer has room for this restore.";

        if (detail.Contains("safety_snapshot", StringComparison.Ordinal))
            return "The safety backup could not be confirmed as fresh and complete.";

        if (detail.Contains("device_", StringComparison.Ordinal) ||
            detail.Contains("no longer matches", StringComparison.Ordinal))
            return target.Name + " changed or disconnected just before the restore started.";

        return detail.Contains("staging", StringComparison.OrdinalIgnoreCase)
            ? "The restore set could not be prepared on this PC."
            : "A final safety check did not pass.";
    }

    /// <summary>
    /// Empty when there is no safety backup, so it can be appended unconditionally.
    /// </summary>
    private static string SafetyKeptSentence(RestoreSafetyBackup? safety) =>
        safety is null
            ? string.Empty
            : "The safety backup from " + safety.CompletedAt.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) +
              " is kept in " + safety.Folder + ".";

    /// <summary>
    /// Starts in lower case because it completes a sentence such as If anything looks wrong; the
    /// time is the safety backup's completion in local short time.
    /// </summary>
    private static string RecoverySentence(
        RestoreTargetSummary target, RestoreSafetyBackup safety, bool encrypted) =>
        "your safety backup from " + safety.CompletedAt.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) +
        " is in " + safety.Folder + " (and in the Valdetec library)" + OpensWith(target, encrypted) +
        ": restore it to " + target.Name + " with Everything to put it back the way it was.";

    /// <summary>
    /// Adds the password hint only for an encrypted safety backup.
    /// </summary>
    private static string OpensWith(RestoreTargetSummary target, bool encrypted) =>
        encrypted ? " (it opens with " + target.Name + "'s backup password)" : string.Empty;

    /// <summary>
    /// The categories as short, plain words: a single category, two of them, or a list
    /// joined with commas and "and".
    /// </summary>
    private static string CategoryList(IEnumerable<CategoryId> categories)
    {
        // Example: three categories give A, B and C; two give A and B, since joining a single word
        // adds no comma; none gives nothing.
        var words = categories.Order().Select(SelectiveRestorePolicy.Title).ToArray();

        return words.Length switch
        {
            0 => "nothing",
            1 => words[0],
            _ => string.Join(", ", words[..^1]) + " and " + words[^1]
        };
    }

    private static string BytesText(long bytes) => Bytes(bytes);

    /// <summary>
    /// Carries one restore from its target check to its outcome, reporting each stage to the
    /// caller and remembering what the result needs.
    /// </summary>
    private sealed class Run(RestoreRequest request, IProgress<RestoreProgress>? progress)
    {
        /// <summary>
        /// The progress sink may be null; each report goes through the null-conditional call, so a
        /// run without a listener still works.
        /// </summary>
        private readonly IProgress<RestoreProgress>? _out = progress;
        /// <summary>
        /// The last stage reported; StageFailure and FromCoordinator read it.
        /// </summary>
        private RestoreStage _stage;
        /// <summary>
        /// Starts true and changes only when a call sets it; the value is carried into every later
        /// report.
        /// </summary>
        private bool _canCancel = true;

        public RestoreRequest Request { get; } = request;

        public RestoreTargetSummary? Target { get; set; }

        public RestoreSourceSummary? Source { get; set; }

        public RestoreSafetyBackup? Safety { get; set; }

        public bool SafetyEncrypted { get; set; }

        public string? RestoreFolder { get; set; }

        public string? JournalPath { get; set; }

        /// <summary>
        /// Notes gathered during the run are appended after the explicit checks in every result.
        /// </summary>
        public List<RestoreCheck> Notes { get; } = [];

        public RestoreResult? Result { get; private set; }

        /// <summary>
        /// Whether the restore has passed the point where it can no longer be cancelled.
        /// </summary>
        public bool Committed { get; set; }

        /// <summary>
        /// A waiting report never carries a fraction, even if one was passed, and a null canCancel
        /// keeps the previous setting.
        /// </summary>
        public void Say(RestoreStage stage, string phase, bool waiting = false, double? fraction = null,
                        bool? canCancel = null)
        {
            _stage = stage;

            if (canCancel is { } allowed)
                _canCancel = allowed;

            _out?.Report(new RestoreProgress(stage, phase, waiting ? null : fraction, 0, 0, waiting, _canCancel));
        }

        /// <summary>Reports a byte-level stage (taking a backup, preparing the restore set).</summary>
        public void Report(RestoreStage stage, double? fraction, long files, long bytes)
        {
            // Byte reports change neither the stage nor cancellability; they reuse the last
            // setting.
            _out?.Report(new RestoreProgress(stage, string.Empty, fraction, files, bytes, false, _canCancel));
        }

        /// <summary>Reports a backup stage, separating waiting from measured progress.</summary>
        public void FromBackup(RestoreStage stage, DeviceBackupProgress update, string copying,
                               bool canCancel = true)
        {
            _stage = stage;
            _canCancel = canCancel;

            // Only the copying phase gives a fraction, from the device's percent clamped to 0..1;
            // preparing and any other phase are shown as waiting with fixed texts.
            var copyingFiles = update.Phase == BackupPhase.Copying;

            _out?.Report(new RestoreProgress(
                stage,
                copyingFiles
                    ? copying
                    : update.Phase == BackupPhase.Preparing
                        ? "The iPhone is preparing its snapshot — deciding what to send. Copying starts " +
                          "when it finishes."
                        : "Getting the iPhone ready — a few minutes, and it shows nothing on its " +
                          "screen meanwhile.",
                copyingFiles ? Math.Clamp(update.DevicePercent / 100d, 0, 1) : null,
                update.FilesReceived,
                update.BytesReceived,
                !copyingFiles,
                _canCancel));
        }

        /// <summary>
        /// Maps one event of the restore operation onto the progress the caller renders. Once the
        /// event is past the commit boundary, the restore can no longer be cancelled.
        /// </summary>
        public void FromCoordinator(RestoreExecutionProgress update, string size)
        {
            // Relies on the order of the stage enum: once the run has moved past Restoring, late
            // coordinator events are ignored so they cannot pull the progress back.
            if (_stage > RestoreStage.Restoring)
                return;

            // Crossing the commit boundary turns cancellability off and sets Committed, and this
            // method never turns them back.
            if (update.CancellationBoundary == RestoreCancellationBoundary.PastCommitBoundary)
            {
                _canCancel = false;
                Committed = true;
                var name = Target?.Name ?? "the iPhone";

                // The AboutToChangeDevice event itself produces no report; the next past-boundary
                // event reports the transfer.
                if (update.State == RestoreOperationState.AboutToChangeDevice)
                    return;

                _stage = RestoreStage.Restoring;
                // A missing or zero percent is shown as waiting, since the transfer has not yet
                // reported progress.
                _out?.Report(new RestoreProgress(
                    RestoreStage.Restoring,
                    $"Sending {size} to {name}. It can't be stopped now — keep {name} connected and " +
                    "unlocked. It restarts by itself when it has everything.",
                    update.Percent is { } percent ? Math.Clamp(percent / 100d, 0, 1) : null,
                    0, 0,
                    update.Percent is null or 0, false));

                return;
            }

            // Events before the boundary are shown as preparing the restore set and can still be
            // cancelled.
            _stage = RestoreStage.PreparingRestoreSet;

            _out?.Report(new RestoreProgress(
                RestoreStage.PreparingRestoreSet,
                update.State == RestoreOperationState.Starting
                    ? "The restore set is ready"
                    : "Preparing the restore set — this can still be stopped",
                null, 0, 0, true, true));
        }

        /// <summary>The sentence a stage gives when it fails without its own specific one.</summary>
        public string StageFailure() => _stage switch
        {
            RestoreStage.PreparingSnapshot         => "The backup could not be copied into the Valdetec " +
                                                      "library and checked.",
            RestoreStage.BuildingRestoreSet        => "The restore set for the chosen categories could not " +
                                                      "be built.",
            RestoreStage.TakingSafetyBackup        => "The safety backup could not be made.",
            RestoreStage.VerifyingSafetyBackup     => "The safety backup could not be sealed and checked.",
            RestoreStage.InspectingDestination     => "The chosen categories could not be checked against " +
                                                      "the iPhone.",
            RestoreStage.PreparingRestoreSet       => "The restore set could not be prepared.",
            _                                      => "The restore could not be prepared."
        };

        public RestoreResult Finish(
            RestoreOutcome outcome, string headline, string detail,
            IReadOnlyList<RestoreCheck>? checks = null, RestoreSafetyBackup? safety = null,
            string? verificationFolder = null)
        {
            // Explicit checks come first, then the run's notes.
            IReadOnlyList<RestoreCheck> problems = [.. checks ?? [], .. Notes];

            // When no safety backup is passed, the one stored on the run is used, so later
            // failures still point to it; trimming the detail drops the trailing space left when
            // SafetyKeptSentence is empty.
            Result = new RestoreResult(
                outcome, headline, detail.Trim(), safety ?? Safety, JournalPath, verificationFolder, problems);

            // The final report has a full fraction and cannot be cancelled.
            _out?.Report(new RestoreProgress(RestoreStage.Finished, headline, 1, 0, 0, false, false));

            return Result;
        }
    }

    /// <summary>Whether the target iPhone is connected and trusts this PC.</summary>
    private enum TargetPresence
    {
        Gone,
        Untrusted,
        Ready
    }

    /// <summary>Adapts a plain callback to <see cref="IProgress{T}"/> without a per-report scheduling hop.</summary>
    internal sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Reports run at once on the caller's thread, unlike Progress&lt;T&gt;, which posts them
        /// to a captured synchronization context.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
