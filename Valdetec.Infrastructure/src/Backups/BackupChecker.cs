/*
 * Checks a backup folder against the backup's own records and returns a report of steps, grouped
 * issues and counts. RunAsync runs in a fixed order: envelope files, the manifest's SQLite
 * integrity, a folder inventory, a parallel scan that matches each manifest row against that
 * inventory, and, for encrypted backups only, a decryption of each encrypted file's final blocks.
 * All scan and decryption results go into one shared Tally, which many workers update at once.
 * Encrypted files are parked in the Tally during the scan and are taken out only after every scan
 * worker has finished. CountMissingAsync is a separate, lighter pass that builds its own inventory
 * and counts absent files.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Valdetec.Core;
using Valdetec.Core.Backups;
using Valdetec.Core.Crypto;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Keybag;
using Valdetec.Core.Manifest;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Crypto;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace Valdetec.Infrastructure.Backups;

/// <summary>Checks a backup folder against its own record of it: every file size on disk against the size the
/// manifest recorded, where the file should be but is not, everything the folder holds that nothing refers to,
/// every encrypted file's wrapped key against the backup's keybag, and whether SQLite can still read the file
/// list. Nothing is decrypted except the final blocks of each encrypted file.</summary>
/// <remarks>The integrity check runs with trusted_schema=OFF: the user's backup is untrusted input, and a planted
/// trigger must not run during these read-only queries.</remarks>
public sealed class BackupChecker : IBackupCheck
{
    /// <summary>
    /// Progress is reported once per 256 items, at counts 256, 512, 768 and so on, so a
    /// million-file scan sends about 3,900 reports instead of a million.
    /// </summary>
    private const int ProgressInterval = 256;

    /// <summary>
    /// A null keys argument is what marks the backup as unencrypted for every later step. appName
    /// is handed on to Tally to label issue areas. infoPlistUnreadable adds to the descriptor's own
    /// Info.plist warning; either one is enough to mark Info.plist unreadable.
    /// </summary>
    public BackupChecker(BackupDescriptor descriptor, IManifestDatabase manifest, UnlockedKeybag? keys,
                         Func<string, string>? appName = null, bool infoPlistUnreadable = false)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(manifest);
        _descriptor = descriptor;
        _manifest = manifest;
        _keys = keys;
        _appName = appName;
        // Legacy decides three things: the blob path layout (flat or sharded), whether the SQLite
        // check is skipped, and which files BlobHealthRules treats as stored in plain.
        _legacy = descriptor.Format == BackupFormat.Legacy;
        _infoPlistUnreadable = infoPlistUnreadable;
    }

    private readonly BackupDescriptor _descriptor;
    private readonly IManifestDatabase _manifest;
    private readonly UnlockedKeybag? _keys;
    private readonly Func<string, string>? _appName;
    private readonly bool _legacy;
    private readonly bool _infoPlistUnreadable;

    /// <summary>
    /// Every encryption branch keys off whether an unlocked keybag was supplied, not off a flag in
    /// the descriptor.
    /// </summary>
    private bool Encrypted => _keys is not null;

    public async Task<BackupCheckReport> RunAsync(BackupCheckOptions? options, IProgress<BackupCheckProgress>? progress, CancellationToken cancellationToken)
    {
        // A null options is replaced with a default instance, so later reads of MaxListedIssues,
        // MaxParallelism and DecryptOnly need no null checks.
        options ??= new BackupCheckOptions(null, 200000, null);
        var started = DateTimeOffset.Now;
        var clock = Stopwatch.StartNew();
        var steps = new List<BackupCheckStep>();

        progress?.Report(new BackupCheckProgress(BackupCheckPhase.Folder, 0, 0));
        steps.AddRange(CheckMarkers());

        progress?.Report(new BackupCheckProgress(BackupCheckPhase.Manifest, 0, 0));
        steps.Add(await CheckManifestAsync(cancellationToken).ConfigureAwait(false));
        // The per-domain counts are summed into the progress denominator. For an encrypted backup,
        // the same total also sets the initial capacity of the pending list.
        var domainCounts = await _manifest.DomainFileCountsAsync(cancellationToken).ConfigureAwait(false);
        var total = domainCounts.Values.Sum();

        progress?.Report(new BackupCheckProgress(BackupCheckPhase.Files, 0, total));
        // Build is synchronous folder enumeration, so it runs on the thread pool and does not
        // block the caller.
        var inventory = await Task.Run(() => BackupBlobInventory.Build(_descriptor.Location.Root, _legacy, cancellationToken), cancellationToken).ConfigureAwait(false);

        progress?.Report(new BackupCheckProgress(BackupCheckPhase.Inventory, 0, total));
        // Pending capacity is reserved only for encrypted backups; unencrypted backups never park
        // files for decryption.
        var tally = new Tally(options.MaxListedIssues, Encrypted, _appName, Encrypted ? total : 0);
        await ScanAsync(inventory, tally, options, progress, total, cancellationToken).ConfigureAwait(false);
        // Tick reports only at multiples of 256, so this final report brings the bar to the total.
        progress?.Report(new BackupCheckProgress(BackupCheckPhase.Inventory, total, total));

        // This has to come after ScanAsync completes, because TakePending sorts and hands over the
        // list that the scan workers were appending to.
        if (Encrypted)
            await VerifyDecryptionAsync(tally, options, progress, cancellationToken).ConfigureAwait(false);

        // The count is taken only after the scan has passed every file row's ID through
        // inventory.Take.
        var orphans = inventory.CountUnreferenced();
        steps.AddRange(FolderSteps(inventory, orphans));
        steps.Add(Encrypted ? ProtectionStep(tally) : UnencryptedStep());
        clock.Stop();
        // Unencrypted backups pass null available classes, and ToReport reads that null as meaning
        // the backup is not encrypted.
        return tally.ToReport(started, clock.Elapsed, _keys?.AvailableClasses, steps, orphans);
    }

    /// <summary>Counts the manifest's files that have no file in the backup folder. An empty file is not missing,
    /// an entry that cannot be decoded is, and entries whose folder could not be listed are counted apart.</summary>
    public async Task<MissingFilesCount> CountMissingAsync(CancellationToken cancellationToken)
    {
        // This waits for the background manifest open to finish before any rows are read.
        await DeferredManifestDatabase.WhenReadyAsync(_manifest, cancellationToken).ConfigureAwait(false);
        // This inventory is built fresh, so the Take calls below do not consume entries from any
        // inventory that RunAsync uses.
        BackupBlobInventory inventory = await Task.Run(
            () => BackupBlobInventory.Build(_descriptor.Location.Root, _legacy, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        long total = 0, missing = 0, unlisted = 0;
        await foreach (ManifestRow row in _manifest.ScanAsync(cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Only file rows are counted. Directories, symlinks and other kinds add to neither
            // total nor missing.
            if (row.Kind != ManifestNodeKind.File) continue;
            total++;
            // A non-null result means the folder holds a file for this ID, so the row is present
            // whatever its size.
            if (inventory.Take(row.Id, out bool listed, out _) is not null) continue;
            // If the folder that should hold this file could not be listed, the row is counted
            // apart and not probed on disk. Its absence is unknown, not confirmed.
            if (!listed)
            {
                unlisted++;
                continue;
            }
            long size;
            try
            {
                // A row with no parsed record and empty record bytes yields null. That gives size
                // 1 and is counted missing, the same as an undecodable record.
                MbFileRecord? record = row.ParsedRecord ?? (row.Record.Length == 0 ? null : MbFileRecordReader.Read(row.Record, limits: null));
                size = record?.Size ?? 1;
            }
            catch (BackupException) { size = 1; }
            // A recorded size of 0 or less needs no file on disk, so an empty file is never
            // counted missing.
            if (size > 0) missing++;
        }
        return new MissingFilesCount(missing, total, unlisted);
    }

    /// <summary>Everything about the backup's own envelope: whether Info.plist, Manifest.plist and Status.plist are
    /// present and readable, and whether the backup was recorded as finished.</summary>
    private IEnumerable<BackupCheckStep> CheckMarkers()
    {
        BackupLocation location = _descriptor.Location;
        // The descriptor's warning codes are collected into a set so the three unreadable checks
        // below are simple lookups. This iterator runs only when RunAsync enumerates it.
        HashSet<BackupWarningCode> warnings = _descriptor.Warnings.Select(warning => warning.Code).ToHashSet();

        yield return MarkerStep(BackupCheckStepKind.InfoPlist, "Backup details", "Info.plist", location.InfoPlistPath,
            unreadableWarning: warnings.Contains(BackupWarningCode.InfoPlistUnreadable) || _infoPlistUnreadable,
            // Info.plist does not decide whether a restore can use the backup, so its absence is only a warning.
            missing: new BackupCheckStep("Backup details", BackupCheckOutcome.Warning,
                "Missing. Finder and iTunes may not list this backup; Valdetec read the iPhone's details from the backup's settings instead.",
                Technical: "Info.plist is missing; the device details came from Manifest.plist.", Kind: BackupCheckStepKind.InfoPlist),
            unreadable: "Present but can't be read. Finder and iTunes may not list this backup.");

        yield return MarkerStep(BackupCheckStepKind.ManifestPlist, "Backup settings", "Manifest.plist", location.ManifestPlistPath,
            unreadableWarning: warnings.Contains(BackupWarningCode.ManifestPlistUnreadable),
            missing: new BackupCheckStep("Backup settings", BackupCheckOutcome.Critical,
                "Missing. It holds the backup's encryption settings, so a restore can't use this backup.", Technical: "Manifest.plist (encryption flag and keybag) is missing.", Kind: BackupCheckStepKind.ManifestPlist),
            unreadable: "Present but can't be read. A restore may not be able to use this backup.");

        // The four Status.plist cases are tried in order: absent, unreadable, finished,
        // unfinished. Only the last two quote the SnapshotState reading, with "unknown"
        // substituted when it is null.
        string? snapshot = _descriptor.SnapshotState;
        string reading = $"Status.plist SnapshotState: \"{(snapshot ?? "unknown")}\".";
        if (!File.Exists(location.StatusPlistPath))
            yield return new BackupCheckStep("Backup finished", BackupCheckOutcome.Warning,
                "Nothing records whether this backup finished, so some files may be missing.", Technical: "Status.plist is missing.", Kind: BackupCheckStepKind.Status);
        else if (warnings.Contains(BackupWarningCode.StatusPlistUnreadable))
            yield return new BackupCheckStep("Backup finished", BackupCheckOutcome.Warning,
                "The record of whether this backup finished can't be read.", Technical: "Status.plist is not a readable property list.", Kind: BackupCheckStepKind.Status);
        else if (_descriptor.IsComplete)
            yield return new BackupCheckStep("Backup finished", BackupCheckOutcome.Trusted,
                "The iPhone recorded this backup as finished.", reading, BackupCheckStepKind.Status);
        else
            yield return new BackupCheckStep("Backup finished", BackupCheckOutcome.Warning,
                "The iPhone didn't record this backup as finished, so some files may be missing.", reading, BackupCheckStepKind.Status);
    }

    /// <summary>
    /// An absent file returns the caller's prepared step unchanged, because the two files need
    /// different outcomes (Warning for Info.plist, Critical for Manifest.plist). A present file is
    /// either a Warning when flagged unreadable, or Trusted with its size on disk.
    /// </summary>
    private static BackupCheckStep MarkerStep(BackupCheckStepKind kind, string title, string fileName, string path, bool unreadableWarning,
                                              BackupCheckStep missing, string unreadable)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return missing;
        return unreadableWarning
            ? new BackupCheckStep(title, BackupCheckOutcome.Warning, unreadable, Technical: $"{fileName} is not a readable property list.", Kind: kind)
            : new BackupCheckStep(title, BackupCheckOutcome.Trusted, "Present and readable.", Technical: $"{fileName}, {Bytes(info.Length)}.", Kind: kind);
    }

    /// <summary>SQLite's own integrity check, read-only, like everything else the app does with the
    /// manifest. A legacy backup has no database; its records were parsed and bounds checked at open.</summary>
    private async Task<BackupCheckStep> CheckManifestAsync(CancellationToken cancellationToken)
    {
        // Legacy backups return Unavailable without opening any connection.
        if (_legacy)
            return new BackupCheckStep("File list", BackupCheckOutcome.Unavailable,
                "This older backup (iOS 9 or earlier) keeps its file list in an older format. Every entry was read and checked when the backup opened.",
                Technical: "Manifest.mbdb, which is not SQLite: every record was parsed, with bounds checks, at open.", Kind: BackupCheckStepKind.Preflight);

        // Wait for the background open to finish before reading the manifest.
        await DeferredManifestDatabase.WhenReadyAsync(_manifest, cancellationToken).ConfigureAwait(false);
        // This phrase only describes, in the technical text, where the database being checked
        // lives.
        string app = !Encrypted ? "read in place, read-only"
            : ManifestDatabase.ReadsInPlace(_manifest) ? "on the encrypted copy kept on this PC, read in place"
            : "on the decrypted private copy in this session's scratch folder";
        // Pooling is off so that disposing the connection really closes it, instead of leaving a
        // pooled connection open on the manifest file.
        var builder = new SqliteConnectionStringBuilder(ManifestDatabase.PrivateConnectionString(_manifest)) { Pooling = false };
        var findings = new List<string>();
        long size = 0;

        SqliteConnection connection = new(builder.ToString());
        await using (connection.ConfigureAwait(false))
        {
            try
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using IDisposable interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
                using SqliteCommand command = connection.CreateCommand();
                // query_only blocks writes on this connection. integrity_check(20) stops after 20
                // error rows, which is why the report below says "or more" at 20.
                command.CommandText = "PRAGMA query_only=ON; PRAGMA trusted_schema=OFF; PRAGMA integrity_check(20);";
                await using (SqliteCommand sizeCommand = connection.CreateCommand())
                {
                    // The database size is page count times page size, for example 1,200 pages of
                    // 4,096 bytes gives 4,915,200 bytes. It is used only in the Trusted message.
                    sizeCommand.CommandText = "SELECT page_count * page_size FROM pragma_page_count(), pragma_page_size();";
                    size = Convert.ToInt64(await sizeCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                                           CultureInfo.InvariantCulture);
                }
                // Each row of the integrity check is one finding. A NULL row is kept as an empty
                // string so the count stays accurate.
                SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                await using (reader.ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        findings.Add(reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
                }
            }
            catch (SqliteException exception) when (SqliteInterrupt.IsInterrupt(exception))
            {
                // A user-cancelled check must not surface as "Critical: SQLite could not check".
                throw new OperationCanceledException("The manifest check was cancelled.", exception, cancellationToken);
            }
            catch (SqliteException exception)
            {
                // Any other SQLite failure, such as a file that is not a database or fails to
                // open, is reported as a damaged file list with SQLite's error code.
                return new BackupCheckStep("File list", BackupCheckOutcome.Critical,
                    "The backup's list of files is damaged, so some files may not be found or restored.",
                    Technical: string.Create(CultureInfo.InvariantCulture, $"SQLite could not check Manifest.db (error {exception.SqliteErrorCode})."), Kind: BackupCheckStepKind.Preflight);
            }
        }

        // SQLite reports a clean database as a single row reading "ok". Anything else, including
        // no rows at all, falls through to Critical.
        if (findings.Count == 1 && findings[0].Equals("ok", StringComparison.OrdinalIgnoreCase))
            return new BackupCheckStep("File list", BackupCheckOutcome.Trusted,
                "The backup's list of files is undamaged.",
                Technical: $"SQLite's integrity_check found no errors in Manifest.db ({Bytes(size)}, {app}).", Kind: BackupCheckStepKind.Preflight);
        // Only the first three findings are quoted. At the 20-row cap the count is shown as "20 or
        // more".
        return new BackupCheckStep("File list", BackupCheckOutcome.Critical,
            "The backup's list of files is damaged, so some files may not be found or restored.",
            Technical: string.Create(CultureInfo.InvariantCulture, $"SQLite's integrity_check reported {findings.Count}{(findings.Count >= 20 ? " or more" : string.Empty)} ") +
                    $"problems in Manifest.db, beginning: {string.Join("; ", findings.Take(3))}.", Kind: BackupCheckStepKind.Preflight);
    }

    /// <summary>Streams the manifest through a bounded channel to workers that match each file against the folder
    /// inventory. A backup can run to a million files, so nothing holds the list itself.</summary>
    private async Task ScanAsync(BackupBlobInventory inventory, Tally tally, BackupCheckOptions options,
                                 IProgress<BackupCheckProgress>? progress, long total, CancellationToken cancellationToken)
    {
        // Few parallel readers by default, more for encrypted backups; capped so a slow source isn't flooded.
        int parallelism = Math.Clamp(options.MaxParallelism ?? (Encrypted ? 8 : 2), 1, 32);
        // The bounded capacity of 4,096 items, with Wait mode, makes the single producer pause
        // whenever the workers fall behind. At most 4,096 rows are held in memory, however large
        // the manifest is.
        Channel<WorkItem> channel = Channel.CreateBounded<WorkItem>(new BoundedChannelOptions(4096)
        {
            SingleWriter = true,
            SingleReader = parallelism == 1,
            FullMode = BoundedChannelFullMode.Wait,
        });
        // The linked source lets a failing worker cancel the producer and the other workers
        // without touching the caller's token. That is how the catch below tells a user cancel
        // apart from a pipeline failure.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        long done = 0;
        // Tick is called for file items after they are evaluated and for symlink rows at once.
        // Directory and other rows are not counted toward the progress figure.
        void Tick()
        {
            long now = Interlocked.Increment(ref done);
            if (now % ProgressInterval == 0) progress?.Report(new BackupCheckProgress(BackupCheckPhase.Inventory, now, total));
        }
        // All Take calls happen on this one producer thread, before the item is queued, so the
        // inventory is never queried concurrently by the scan.
        Task producer = Task.Run(async () =>
        {
            try
            {
                await foreach (ManifestRow row in _manifest.ScanAsync(cancellationToken: stop.Token).ConfigureAwait(false))
                {
                    switch (row.Kind)
                    {
                        case ManifestNodeKind.File:
                            // Take reports the blob's length (null if absent), whether its folder
                            // was listed, and its creation time, which is carried through to later
                            // sort the decryption list.
                            long? blobLength = inventory.Take(row.Id, out bool listed, out long created);
                            await channel.Writer.WriteAsync(new WorkItem(row, blobLength, listed, created), stop.Token).ConfigureAwait(false);
                            break;
                        case ManifestNodeKind.Symlink:
                            tally.Symlink();
                            Tick();
                            break;
                        case ManifestNodeKind.Directory:
                            tally.Directory();
                            break;
                        default:
                            tally.OtherRow();
                            break;
                    }
                }
                // Completing the writer ends every worker's ReadAllAsync loop once the queued
                // items are drained.
                channel.Writer.Complete();
            }
            catch (Exception error)
            {
                // Failing the channel with the same error makes the workers' reads throw it,
                // instead of leaving them waiting for items that will never come.
                channel.Writer.TryComplete(error);
                throw;
            }
        }, CancellationToken.None);

        Task[] consumers = Enumerable.Range(0, parallelism).Select(_ => Task.Run(async () =>
        {
            try
            {
                await foreach (WorkItem item in channel.Reader.ReadAllAsync(stop.Token).ConfigureAwait(false))
                {
                    // Evaluate runs concurrently on up to parallelism threads and writes only
                    // through Tally, which does its own synchronisation.
                    Evaluate(item, tally);
                    Tick();
                }
            }
            catch
            {
                // One failed worker stops the producer and the other workers.
                await stop.CancelAsync().ConfigureAwait(false);
                throw;
            }
        }, CancellationToken.None)).ToArray();
        // The producer and all workers are awaited together, so the first failure is not hidden by
        // tasks still running.
        Task pipeline = Task.WhenAll([producer, .. consumers]);
        try { await pipeline.ConfigureAwait(false); }
        catch
        {
            // The caller's cancellation propagates as cancellation, not the pipeline's secondary failure.
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("The backup check was cancelled.", cancellationToken);
            // When one worker fails, the others end with OperationCanceledException from the stop
            // token. The first exception that is not a cancellation is the real cause, for example
            // an IOException from one worker.
            Exception? root = pipeline.Exception?.InnerExceptions.FirstOrDefault(exception => exception is not OperationCanceledException);
            // The root exception is rethrown with its original stack trace.
            if (root is not null) ExceptionDispatchInfo.Capture(root).Throw();
            // If every inner exception was a cancellation, the aggregate is rethrown as it is.
            throw;
        }
    }

    /// <summary>
    /// This sorts one manifest file row into exactly one outcome in the Tally: an issue, empty,
    /// fine, or parked for tail decryption.
    /// </summary>
    private void Evaluate(WorkItem item, Tally tally)
    {
        ManifestRow row = item.Row;
        MbFileRecord? record;
        // A decoding failure is treated the same as having no record, and is reported as
        // Unverifiable below.
        try { record = row.ParsedRecord ?? (row.Record.Length == 0 ? null : MbFileRecordReader.Read(row.Record, limits: null)); }
        catch (BackupException) { record = null; }
        // An undecodable entry is counted with size 0, because no recorded size is known.
        if (record is null)
        {
            tally.Issue(row, BackupCheckIssueKind.Unverifiable, "Its manifest entry could not be decoded.", 0, item.BlobLength, null);
            return;
        }
        // A negative recorded size is clamped to 0, so it is classified as an empty file.
        long recorded = Math.Max(0, record.Size);
        var blobLength = item.BlobLength;
        long created = item.Created;
        // For a file in an unlisted folder, the length and creation time are read directly from
        // its expected path. Empty entries skip this probe because they need no file.
        if (!item.Listed && recorded > 0)
        {
            // An entry whose folder was not listed is measured where its file should sit.
            try
            {
                var file = new FileInfo(BlobPath(row.Id));
                blobLength = file.Exists ? file.Length : null;
                created = file.Exists ? file.CreationTimeUtc.Ticks : 0;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Classification is skipped: the file's state cannot be known, so it is reported
                // Unreadable with no blob length.
                tally.Issue(row, BackupCheckIssueKind.Unreadable, $"Windows could not read its folder ({error.GetType().Name}).", recorded, null, null);
                return;
            }
        }
        // A file counts as encrypted only when the backup is encrypted and BlobHealthRules, given
        // the format and wrapped-key length, does not say it is stored in plain.
        bool encrypted = Encrypted && !BlobHealthRules.IsStoredPlain(_legacy, record.WrappedKey.Length);
        // An entry with a key carries its class as the leading little-endian word of the wrapped key; one without
        // keeps its declared class.
        uint? itemClass = encrypted
            ? (record.HasKey ? BinaryPrimitives.ReadUInt32LittleEndian(record.WrappedKey.Span[..4]) : record.ProtectionClass)
            : null;
        // For an encrypted file, the key counts as available only if the entry has a wrapped key
        // and its class is among the classes the keybag unlocked.
        bool keyAvailable = !encrypted || (record.HasKey && _keys!.AvailableClasses.Contains(itemClass!.Value));
        BlobHealth health = BlobHealthRules.Classify(recorded, blobLength, encrypted, keyAvailable);
        // Empty files are left out of the per-class counts, so the device-bound totals count only
        // files with content.
        tally.Protection(itemClass, empty: health == BlobHealth.Empty);

        switch (health)
        {
            case BlobHealth.Empty:
                tally.Empty();
                return;
            case BlobHealth.Missing:
                tally.Issue(row, BackupCheckIssueKind.Missing, "Listed in Manifest.db, but no file exists for it in the backup folder.", recorded, null, itemClass);
                return;
            case BlobHealth.CredentialsUnavailable:
                // An encrypted entry with no key can never be decrypted, so it is Unverifiable
                // rather than device-bound.
                if (!record.HasKey)
                    tally.Issue(row, BackupCheckIssueKind.Unverifiable, "Its manifest entry carries no encryption key, so its contents cannot be decrypted.", recorded, blobLength, itemClass);
                else
                    tally.Issue(row, BackupCheckIssueKind.DeviceBound, $"Protection class {itemClass} ({BackupCheckSummary.ProtectionClassName(itemClass!.Value)}) needs the original iPhone's key.",
                        recorded, blobLength, itemClass);
                return;
            case BlobHealth.BlockBoundary:
                // A length that is not a whole number of 16-byte cipher blocks cannot be AES-CBC ciphertext.
                tally.Issue(row, BackupCheckIssueKind.Unverifiable,
                    string.Create(CultureInfo.InvariantCulture, $"Its encrypted contents are {blobLength:N0} bytes, which is not whole 16-byte cipher blocks."),
                    recorded, blobLength, itemClass);
                return;
            default:
                // This branch covers healthy files and size mismatches. For encrypted files a
                // mismatch is only flagged here, and it is reported after the tail decrypts, so a
                // file whose tail fails shows that failure instead of the drift.
                if (encrypted)
                    tally.Pending(row.Id, record.WrappedKey.Span, recorded, blobLength!.Value, itemClass!.Value, health == BlobHealth.DecoderMismatch, created);
                else if (health == BlobHealth.DecoderMismatch)
                    tally.Issue(row, BackupCheckIssueKind.ProtectionDrift,
                        string.Create(CultureInfo.InvariantCulture, $"The phone recorded {recorded:N0} bytes; the backup holds {blobLength:N0} bytes."),
                        recorded, blobLength, itemClass);
                else
                    tally.Fine(recorded);
                return;
        }
    }

    /// <summary>Decrypts the final cipher blocks of every encrypted file, concurrently, and checks their padding.
    /// It does not catch damage to an earlier block: checking all of them would read every byte.</summary>
    private async Task VerifyDecryptionAsync(Tally tally, BackupCheckOptions options, IProgress<BackupCheckProgress>? progress, CancellationToken cancellationToken)
    {
        // Every scan worker has finished by this point, so the list is complete. It comes back
        // sorted by creation time, then by ID.
        List<PendingTail> pending = tally.TakePending();
        // Findings carry their list index so they can be reported in list order, whichever worker
        // finishes first.
        var findings = new ConcurrentQueue<(int Index, BackupCheckIssueKind Kind, string Reason)>();
        long done, total;
        // Each item ends in exactly one place: a finding, a drift finding, or Fine. Only items
        // whose tail decrypted are added to the decrypted count.
        async ValueTask Verify(int index, CancellationToken token)
        {
            PendingTail item = pending[index];
            (BackupCheckIssueKind Kind, string Reason)? problem = await VerifyOneAsync(item, token).ConfigureAwait(false);
            if (problem is not null) findings.Enqueue((index, problem.Value.Kind, problem.Value.Reason));
            else
            {
                tally.DecryptionVerified();
                if (item.Drift)
                    findings.Enqueue((index, BackupCheckIssueKind.ProtectionDrift,
                        string.Create(CultureInfo.InvariantCulture, $"The phone recorded {item.Size:N0} bytes; the backup holds {item.BlobLength:N0} encrypted bytes.")));
                else tally.Fine(item.Size);
            }
            long now = Interlocked.Increment(ref done);
            if (now % ProgressInterval == 0) progress?.Report(new BackupCheckProgress(BackupCheckPhase.Decrypting, now, total));
        }
        IEnumerable<int> indices = Enumerable.Range(0, pending.Count);
        // With a DecryptOnly filter, only the IDs it accepts are decrypted. The others still get
        // their drift finding or are counted Fine, and the report is marked as scoped.
        if (options.DecryptOnly is { } wanted)
        {
            tally.DecryptionWasScoped();
            var picked = new List<int>();
            for (int i = 0; i < pending.Count; i++)
            {
                PendingTail p = pending[i];
                if (wanted(p.FileId().Hex)) picked.Add(i);
                // Drift is an encrypted-size vs plaintext-size check, not a decrypt.
                else if (p.Drift) findings.Enqueue((i, BackupCheckIssueKind.ProtectionDrift,
                    string.Create(CultureInfo.InvariantCulture, $"The phone recorded {p.Size:N0} bytes; the backup holds {p.BlobLength:N0} encrypted bytes.")));
                else tally.Fine(p.Size);
            }
            indices = picked;
        }
        // The progress total is the number of items that will actually be decrypted: all pending
        // items, or only the picked ones. Both variables are set before any Verify can read them.
        total = options.DecryptOnly is null ? pending.Count : indices.Count();
        done = 0;
        progress?.Report(new BackupCheckProgress(BackupCheckPhase.Decrypting, 0, total));
        // Up to 16 files are decrypted at once by default, clamped to 1–64. Cancelling stops the
        // loop and throws, so no issues are resolved to paths.
        await Parallel.ForEachAsync(indices,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(options.MaxParallelism ?? 16, 1, 64), CancellationToken = cancellationToken }, Verify)
            .ConfigureAwait(false);

        // Problems are resolved to paths here, off the hot path, in the order of the pending list.
        foreach ((int index, BackupCheckIssueKind kind, string reason) problem in findings.OrderBy(finding => finding.Index))
        {
            PendingTail item = pending[problem.index];
            FileId id = item.FileId();
            // Only items with a problem are looked up in the manifest again. A row that cannot be
            // found is reported with an empty domain and its hex ID as the path.
            ManifestRow? row = await _manifest.FindAsync(id, cancellationToken).ConfigureAwait(false);
            tally.Issue(row?.Domain ?? string.Empty, row?.RelativePath ?? id.Hex, problem.kind, problem.reason, item.Size,
                problem.kind != BackupCheckIssueKind.Missing ? item.BlobLength : null, item.ProtectionClass);
        }
        progress?.Report(new BackupCheckProgress(BackupCheckPhase.Decrypting, total, total));
    }

    /// <exception cref="OperationCanceledException"/>
    private async Task<(BackupCheckIssueKind Kind, string Reason)?> VerifyOneAsync(PendingTail item, CancellationToken cancellationToken)
    {
        // At most the last 32 bytes are read: the final AES block and the one before it, which CBC
        // uses to decrypt the final block. A 16-byte file gives only one block.
        byte[] tail = new byte[32];
        int length;
        try
        {
            using SafeFileHandle handle = File.OpenHandle(BlobPath(item.FileId()), FileMode.Open, FileAccess.Read,
                                                          FileShare.ReadWrite | FileShare.Delete, FileOptions.Asynchronous);
            long fileLength = RandomAccess.GetLength(handle);
            // The length is checked again because the file may have changed since the inventory
            // was taken. An empty file or a partial block cannot be checked.
            if (fileLength == 0 || fileLength % 16 != 0)
                return (BackupCheckIssueKind.Unverifiable, "Its encrypted contents changed length while the check ran and are not whole cipher blocks.");
            length = (int)Math.Min(tail.Length, fileLength);
            int read = 0;
            while (read < length)
            {
                // Reads start at fileLength minus length. For example, a 4,096-byte file is read
                // from offset 4,064, and a short read resumes where it stopped.
                int n = await RandomAccess.ReadAsync(handle, tail.AsMemory(read, length - read), fileLength - length + read, cancellationToken).ConfigureAwait(false);
                // A zero-byte read before the expected count means the file shrank while it was
                // being read.
                if (n == 0) return (BackupCheckIssueKind.Unreadable, "Windows returned fewer bytes than the file's length.");
                read += n;
            }
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return (BackupCheckIssueKind.Missing, "Listed in Manifest.db, but its file disappeared while the check ran.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return (BackupCheckIssueKind.Unreadable, $"Windows reported an error reading it ({error.GetType().Name}).");
        }

        // Cancellation is not caught above, so it propagates. Only a completed read reaches the
        // tail check.
        return CheckTail(item, tail.AsSpan(0, length));
    }

    private (BackupCheckIssueKind Kind, string Reason)? CheckTail(PendingTail item, ReadOnlySpan<byte> tail)
    {
        // The unwrapped file key lives only on the stack and is zeroed in the finally block on
        // every return path.
        Span<byte> fileKey = stackalloc byte[32];
        ItemKeyFailure failure = ItemKeyFailure.None;
        try
        {
            // A class the keybag cannot open means the file is device-bound. Any other unwrap
            // failure means the wrapped key itself does not verify.
            if (!_keys!.TryUnwrapItemKey(item.Key, fileKey, out _, out failure))
                return failure == ItemKeyFailure.ClassUnavailable
                    ? (BackupCheckIssueKind.DeviceBound, "Its protection class needs the original iPhone's key.")
                    : (BackupCheckIssueKind.Unverifiable, "Its encryption key does not unwrap with this backup's keys (the key-wrap integrity check failed).");

            // The tail is copied into a read-only stream because MeasurePlaintextLength takes a
            // Stream.
            using var cipher = new MemoryStream(tail.ToArray(), writable: false);
            // A negative result means the final block does not end in valid PKCS#7 padding. A null
            // return means the file passed.
            if (AesCbcDecryptStream.MeasurePlaintextLength(cipher, fileKey) < 0)
                return (BackupCheckIssueKind.Unverifiable, "Its final cipher block does not decrypt to valid PKCS#7 padding.");
            return null;
        }
        finally { CryptographicOperations.ZeroMemory(fileKey); }
    }

    /// <summary>
    /// Legacy backups keep every file in the root folder. Newer ones nest each file in a shard
    /// subfolder named by FileId.Shard.
    /// </summary>
    private string BlobPath(FileId id) => _legacy
        ? Path.Join(_descriptor.Location.Root, id.Hex)
        : Path.Join(_descriptor.Location.Root, id.Shard, id.Hex);

    /// <summary>
    /// Each of the three steps is emitted only when its count is non-zero.
    /// </summary>
    private static IEnumerable<BackupCheckStep> FolderSteps(BackupBlobInventory inventory, long orphans)
    {
        if (inventory.UnlistedShards.Count > 0)
            yield return new BackupCheckStep("Backup folder", BackupCheckOutcome.Warning,
                $"{inventory.UnlistedShards.Count} of the backup's folders couldn't be listed, so their files were checked one at a time.", Kind: BackupCheckStepKind.Inventory);
        if (orphans > 0)
            yield return new BackupCheckStep("Unlisted files", BackupCheckOutcome.Accounted,
                $"{orphans:N0} {(orphans == 1 ? "file" : "files")} in the backup folder {(orphans == 1 ? "isn't" : "aren't")} in the backup's list of files. " +
                "Nothing refers to them, so neither a restore nor Valdetec uses them; they are leftovers, not damage.",
                Technical: "Not listed in Manifest.db.", Kind: BackupCheckStepKind.Orphan);
        if (inventory.OtherFiles > 0)
            yield return new BackupCheckStep("Other files", BackupCheckOutcome.Accounted,
                $"{inventory.OtherFiles:N0} files in the backup folder aren't named like backup content. " +
                "Something other than the iPhone left them there, and they are ignored.", Kind: BackupCheckStepKind.OtherFile);
    }

    private static BackupCheckStep UnencryptedStep() =>
        new("Encryption", BackupCheckOutcome.Accounted,
            "This backup is not encrypted. iOS leaves saved passwords, Wi-Fi settings, website history, call history and " +
            "Health data out of unencrypted backups, and protects the keychain it does include with a key only this iPhone " +
            "has, so those items can go back only to the same iPhone.",
            Kind: BackupCheckStepKind.Encryption);

    /// <summary>
    /// A class is device-bound when the keybag did not unlock it. Its file count excludes empty
    /// files. For example, class 4 with 3 files not in the available set gives bound = 3 and an
    /// Accounted step listing class 4.
    /// </summary>
    private BackupCheckStep ProtectionStep(Tally tally)
    {
        var classes = tally.ProtectionClasses(_keys!.AvailableClasses);
        long bound = classes.Where(item => item.IsDeviceBound).Sum(item => item.FileCount);
        if (bound == 0)
            return new BackupCheckStep("Files tied to this iPhone", BackupCheckOutcome.Trusted,
                "The backup password opens every file, so nothing here depends on the original iPhone. " +
                "Saved passwords marked \"this device only\" never leave the original iPhone, even in an encrypted backup.",
                "Every protection class was unlocked by the backup keybag.", BackupCheckStepKind.Protection);
        string list = string.Join("; ", classes.Where(item => item.IsDeviceBound)
            .Select(item => $"class {item.ClassId}, “{item.Name}”, {item.FileCount:N0} {(item.FileCount == 1 ? "file" : "files")}"));
        return new BackupCheckStep("Files tied to this iPhone", BackupCheckOutcome.Accounted,
            $"{bound:N0} {(bound == 1 ? "file can" : "files can")} go back only to the original iPhone; no other phone or computer can open {(bound == 1 ? "it" : "them")}. " +
            "Saved passwords marked \"this device only\" never leave the original iPhone, even in an encrypted backup.",
            $"Protection classes whose key never leaves the iPhone: {list}.", BackupCheckStepKind.Protection);
    }

    /// <summary>Base-1024 sizes.</summary>
    private static string Bytes(long value) =>
        value < 1024 ? value.ToString("N0", CultureInfo.CurrentCulture) + " bytes" :
        value < 1024 * 1024 ? (value / 1024.0).ToString("0.#", CultureInfo.CurrentCulture) + " KB" :
        value < 1024L * 1024 * 1024 ? (value / (1024.0 * 1024)).ToString("0.#", CultureInfo.CurrentCulture) + " MB" :
        (value / (1024.0 * 1024 * 1024)).ToString("0.##", CultureInfo.CurrentCulture) + " GB";

    /// <summary>
    /// A fixed 20-byte inline buffer for a file ID, decoded from its hex form in Tally.Pending, so
    /// that each PendingTail is a flat value with no array allocated per file.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(20)]
    private struct IdBytes { private byte _first; }

    /// <summary>
    /// A fixed 44-byte inline buffer for a wrapped key. Tally.Pending copies the key into it, and
    /// that CopyTo throws if the key is longer than 44 bytes.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(44)]
    private struct WrappedKeyBytes { private byte _first; }

    /// <summary>
    /// This carries a manifest row from the producer to a worker, together with the result of the
    /// producer's inventory lookup for it.
    /// </summary>
    private readonly record struct WorkItem(ManifestRow Row, long? BlobLength, bool Listed, long Created);

    /// <summary>An encrypted file waiting for its tail to be decrypted, kept with its disk length and drift
    /// reading; a path is resolved only for the few that turn out to be wrong.</summary>
    private struct PendingTail
    {
        public IdBytes Id;
        public WrappedKeyBytes Key;
        // The manifest's recorded size, kept beside the file's own length.
        public long Size;
        public long BlobLength;
        /// <summary>
        /// File creation ticks from the inventory or a disk probe, used only as the primary key for
        /// sorting the pending list.
        /// </summary>
        public long Created;
        public uint ProtectionClass;
        /// <summary>
        /// Set when the recorded size and the on-disk length disagree. It becomes an issue only
        /// after the tail decrypts, or when the file was left out of a scoped decryption.
        /// </summary>
        public bool Drift;

        /// <summary>
        /// The ID is rebuilt as lowercase hex from the stored bytes, both for building the path and
        /// for the DecryptOnly filter.
        /// </summary>
        public readonly FileId FileId() => Valdetec.Core.Manifest.FileId.Parse(Convert.ToHexStringLower(Id));
    }

    /// <remarks>Tallies from many workers at once. Counters are bumped with Interlocked; the collections are guarded
    /// by one lock.</remarks>
    private sealed class Tally
    {
        /// <summary>
        /// The pending list's capacity is capped at 4,000,000, so the cast to int cannot overflow.
        /// </summary>
        public Tally(int maxListed, bool encrypted, Func<string, string>? appName, long expectedPending)
        {
            _maxListed = maxListed;
            _encrypted = encrypted;
            _appName = appName;
            // Preallocated to the backup's file count, so a large backup does not pay for the list's repeated growth.
            _pending = new List<PendingTail>(unchecked((int)Math.Min(expectedPending, 4_000_000)));
        }

        private int _maxListed;
        private bool _encrypted;
        private Func<string, string>? _appName;
        private readonly object _gate = new();
        private readonly List<PendingTail> _pending;
        private readonly List<BackupCheckIssue> _issues = [];
        private readonly Dictionary<(BackupCheckIssueKind Kind, string Area, bool CacheLike), (long Count, long Bytes)> _groups = new();
        private readonly Dictionary<string, string> _areas = new(StringComparer.Ordinal);
        private readonly Dictionary<uint, long> _classes = [];
        /// <summary>
        /// These counters are changed only with Interlocked, so workers can update them without
        /// taking the lock.
        /// </summary>
        private long _files, _symlinks, _directories, _otherRows, _fine, _empty, _missing, _missingCache, _damaged, _unreadable, _deviceBound, _drift, _decrypted;
        private bool _decryptionScoped;
        /// <summary>
        /// _notListed is changed only under _gate, inside Issue. _bytes is changed with
        /// Interlocked.
        /// </summary>
        private long _bytes, _notListed;

        public void Symlink() => Interlocked.Increment(ref _symlinks);
        public void Directory() => Interlocked.Increment(ref _directories);
        public void OtherRow() => Interlocked.Increment(ref _otherRows);
        public void DecryptionVerified() => Interlocked.Increment(ref _decrypted);
        public void DecryptionWasScoped() => Volatile.Write(ref _decryptionScoped, true);

        /// <summary>
        /// Empty and fine files count toward the file total, the same as files with issues. Only
        /// Fine adds its recorded size to the byte total.
        /// </summary>
        public void Empty() { Interlocked.Increment(ref _files); Interlocked.Increment(ref _empty); }
        public void Fine(long bytes) { Interlocked.Increment(ref _files); Interlocked.Increment(ref _fine); Interlocked.Add(ref _bytes, bytes); }

        public void Protection(uint? classId, bool empty)
        {
            // No class (a plain file) and empty files are skipped. The class dictionary is updated
            // under the lock.
            if (classId is not { } value || empty) return;
            lock (_gate) _classes[value] = _classes.GetValueOrDefault(value) + 1;
        }

        public void Pending(FileId id, ReadOnlySpan<byte> wrappedKey, long size, long blobLength, uint protectionClass, bool drift, long created)
        {
            var item = new PendingTail { Size = size, BlobLength = blobLength, Created = created, ProtectionClass = protectionClass, Drift = drift };
            // The hex ID is packed into the 20-byte buffer, which halves its size compared with
            // the string and keeps the struct free of references.
            Convert.FromHexString(id.Hex, item.Id, out _, out _);
            wrappedKey.CopyTo(item.Key);
            lock (_gate) _pending.Add(item);
        }

        /// <summary>
        /// The list is sorted in place and the same list is returned, not a copy. Files with equal
        /// creation ticks are ordered by their ID bytes, compared lexicographically.
        /// </summary>
        public List<PendingTail> TakePending()
        {
            lock (_gate)
            {
                // Sorted by creation time, then by ID, so the verifying workers read the files in a stable order.
                CollectionsMarshal.AsSpan(_pending).Sort((left, right) => left.Created != right.Created
                    ? left.Created.CompareTo(right.Created)
                    : ((ReadOnlySpan<byte>)left.Id).SequenceCompareTo(right.Id));
                return _pending; // consumed only once producers and consumers have both finished
            }
        }

        public void Issue(ManifestRow row, BackupCheckIssueKind kind, string reason, long size, long? blobLength, uint? protectionClass) => Issue(row.Domain, row.RelativePath, kind, reason, size, blobLength, protectionClass);

        /// <summary>
        /// Every issue counts as a file and adds its recorded size to the byte total. Kinds not
        /// named in the switch update only the file total and the groups.
        /// </summary>
        public void Issue(string domain, string relativePath, BackupCheckIssueKind kind, string reason, long size, long? blobLength, uint? protectionClass)
        {
            bool cacheLike = BackupCheckSummary.IsCacheLike(relativePath);
            Interlocked.Increment(ref _files);
            Interlocked.Add(ref _bytes, size);
            switch (kind)
            {
                case BackupCheckIssueKind.Missing:
                    Interlocked.Increment(ref _missing);
                    if (cacheLike) Interlocked.Increment(ref _missingCache);
                    break;
                case BackupCheckIssueKind.Unverifiable: Interlocked.Increment(ref _damaged); break;
                case BackupCheckIssueKind.Unreadable: Interlocked.Increment(ref _unreadable); break;
                case BackupCheckIssueKind.DeviceBound: Interlocked.Increment(ref _deviceBound); break;
                case BackupCheckIssueKind.ProtectionDrift: Interlocked.Increment(ref _drift); break;
            }
            lock (_gate)
            {
                // Area labels are computed once per domain and cached, so the label function runs
                // only on the first issue from each domain.
                if (!_areas.TryGetValue(domain, out string? area)) { area = BackupCheckSummary.AreaLabel(domain, _appName); _areas[domain] = area; }
                // The cache-like flag in the group key is set only for missing cache-like files,
                // so issues of other kinds group by kind and area alone.
                bool missed = cacheLike && kind == BackupCheckIssueKind.Missing;
                (long Count, long Bytes) bucket = _groups.GetValueOrDefault((kind, area, missed));
                _groups[(kind, area, missed)] = (bucket.Count + 1, bucket.Bytes + size);
                // Only the first issues up to the cap are listed; the rest are counted.
                if (_issues.Count < _maxListed)
                    _issues.Add(new BackupCheckIssue(domain, relativePath, kind, reason, size, blobLength, protectionClass, cacheLike, area));
                else _notListed++;
            }
        }

        public BackupCheckProtectionClass[] ProtectionClasses(IReadOnlySet<uint> available)
        {
            lock (_gate) return ClassesCore(available);
        }

        /// <summary>
        /// The report counts as encrypted exactly when available classes were passed in.
        /// </summary>
        public BackupCheckReport ToReport(DateTimeOffset started, TimeSpan duration, IReadOnlySet<uint>? available,
                                          IReadOnlyList<BackupCheckStep> steps, long orphans)
        {
            bool encrypted = available is not null;
            lock (_gate)
            {
                // The first count is the row total: files plus symlinks plus directories plus
                // other rows.
                var counts = new BackupCheckCounts(_files + _symlinks + _directories + _otherRows, _files, _symlinks, _directories, _otherRows,
                    _fine, _empty, _missing, _missingCache, _damaged, _unreadable, _deviceBound, _drift, _decrypted, orphans, _bytes);
                var groups = _groups.Select(pair => new BackupCheckGroup(pair.Key.Kind, pair.Key.Area, pair.Key.CacheLike, pair.Value.Count, pair.Value.Bytes, BackupCheckSummary.Meaning(pair.Key.Kind, pair.Key.CacheLike, _encrypted)))
                    .OrderBy(group => group.Kind).ThenBy(group => group.IsCacheLike).ThenByDescending(group => group.Count).ThenBy(group => group.Area, StringComparer.CurrentCulture)
                    .ToArray();
                // Issues are sorted by kind, then domain, then path, compared ordinally, so the
                // report order does not depend on arrival order.
                var issues = _issues.OrderBy(issue => issue.Kind).ThenBy(issue => issue.Domain, StringComparer.Ordinal).ThenBy(issue => issue.RelativePath, StringComparer.Ordinal).ToArray();
                return new BackupCheckReport(started, duration, encrypted, !encrypted ? BackupCheckDecryption.NotApplicable : _decryptionScoped ? BackupCheckDecryption.Scoped : BackupCheckDecryption.Complete,
                    counts, steps, groups, available is null ? [] : ClassesCore(available), issues, _notListed);
            }
        }

        /// <summary>
        /// Classes are listed in ascending ID order, each marked device-bound when the keybag did
        /// not unlock it. Callers hold _gate before calling this.
        /// </summary>
        private BackupCheckProtectionClass[] ClassesCore(IReadOnlySet<uint> available) =>
            _classes.OrderBy(pair => pair.Key).Select(pair => new BackupCheckProtectionClass(pair.Key, BackupCheckSummary.ProtectionClassName(pair.Key), pair.Value, !available.Contains(pair.Key))).ToArray();
    }
}
