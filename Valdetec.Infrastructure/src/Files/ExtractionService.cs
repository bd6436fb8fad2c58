using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Manifest;
using Valdetec.Core.Paths;
using SortKey = Valdetec.Core.Catalog.SortKey;

// Copies what a backup contains into a folder the user chose. The backup is
// only ever read. The backup's own location, and any other protected folder,
// is resolved through its directory links, and nothing is written inside it.
namespace Valdetec.Infrastructure.Files;

public sealed class ExtractionService : IExtractionService
{
    private const int DefaultParallelism = 4;
    /// <summary>
    /// Children are listed this many at a time.
    /// </summary>
    private const int PageSize = 10000;
    /// <summary>
    /// Progress goes out at most this often unless forced.
    /// </summary>
    private const long ProgressIntervalMs = 50;

    // The least a drive has to keep before it is called out of space.
    private const long FullDriveMargin = 64L * 1024 * 1024;

    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    private readonly IManifestDatabase _manifest;

    // The folders this process must never write into, each resolved to what it
    // really points at: a folder is often reached through a directory link to
    // somewhere else, and a check against only the link would miss it. They
    // are supplied, and the backup's own location is their fallback.
    private readonly IReadOnlyList<string> _protectedRoots;

    // How much a drive has left. Queried, never stored: free space can move
    // while an extraction is running.
    internal Func<string, long?> FreeSpaceProbe { get; init; } = MeasureFreeSpace;

    public ExtractionService(
        IBackupCatalog catalog, IBackupFileSystem files, IManifestDatabase manifest,
        IReadOnlyList<string>? protectedRoots = null)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(manifest);
        _catalog = catalog;
        _files = files;
        _manifest = manifest;

        // When no roots are given, only a BackupFileSystem can supply its own location. Any other
        // file system leaves the list empty, and nothing is refused.
        var fromPublic = protectedRoots
            ?? (files is BackupFileSystem opened ? new[] { opened.BackupRoot } : Array.Empty<string>());
        // Resolved once, here. A link created or changed after construction is not seen in these
        // roots.
        _protectedRoots = [.. fromPublic.Select(root => ResolveDirectoryLinks(root))];
    }

    // Lets a test observe the destination before it is read back.
    internal Action<string>? BeforeReadBack { get; init; }

    /// <summary>
    /// Only reads the index and works out names. Nothing is created and no protected location is
    /// checked.
    /// </summary>
    public async Task<ExtractionPlan> PlanAsync(ExtractionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var collection = await CollectAsync(request, cancellationToken).ConfigureAwait(false);
        var root = SafePath.NormalizeRoot(request.DestinationRoot);
        var ordered = InBackupOrder(collection.Leaves);

        var renamed = new Dictionary<ExtractionLayout, long>();
        foreach (var layout in Enum.GetValues<ExtractionLayout>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every layout is tried so the plan can show how many names each would number. No
            // FileName or onUnsafe is passed, so an unresolvable entry is dropped here without
            // being recorded.
            renamed[layout] = Assign(root, ordered, layout, request.TakenDates, ClaimsName(request)).LongCount(a => a.Disambiguated);
        }

        return new ExtractionPlan(
            collection.Leaves.Count(e => e.Kind == NodeKind.File),
            collection.Leaves.Count(e => e.Kind == NodeKind.Symlink),
            KeepsSourceFolders(request.Layout) ? collection.Directories.Count : 0,
            collection.Leaves.Where(e => e.Kind == NodeKind.File).Sum(e => e.Size),
            renamed);
    }

    public async Task<ExtractionReport> ExtractAsync(
        ExtractionRequest request, IProgress<ExtractionProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var root = SafePath.NormalizeRoot(request.DestinationRoot);
        // A destination reached through a folder link is judged by where it
        // really leads, so a link into a protected place is refused here.
        root = SafePath.NormalizeRoot(ResolveDirectoryLinks(root));
        EnsureOutsideProtectedRoots(root);

        var collection = await CollectAsync(request, cancellationToken).ConfigureAwait(false);

        // A name for the one file given to save it under: a name alone, with
        // no folder in it.
        if (request.FileName is not null && (string.IsNullOrWhiteSpace(request.FileName)
            || !string.Equals(Path.GetFileName(request.FileName), request.FileName, StringComparison.Ordinal)))
            throw new ArgumentException(
                "A file name to save under is a name alone, with no folder in it.", nameof(request));

        // A name only means anything when there is exactly one file to call it.
        if (request.FileName is not null && (collection.Leaves.Count != 1 || collection.Leaves[0].Kind != NodeKind.File))
            throw new ArgumentException(
                "A file name can only be given when saving exactly one file.", nameof(request));

        // Created only once every refusal above has said no, so a refused
        // request leaves no folder behind.
        Directory.CreateDirectory(root);

        var counters = new Counters();
        var problems = new ConcurrentBag<ExtractionProblem>();

        // The total to report against: the declared size of every file selected.
        var totalBytes = collection.Leaves.Where(e => e.Kind == NodeKind.File).Sum(e => e.Size);

        // Where names collide, which copy keeps the plain name is decided here,
        // once, in the backup's own order, so the same backup gives the same
        // names on every run.
        var ordered = InBackupOrder(collection.Leaves);

        var assignments = Assign(root, ordered, request.Layout, request.TakenDates, ClaimsName(request),
            request.FileName, (entry, ex) =>
            {
                // A name that could not be resolved becomes a problem, like any
                // copy that failed, and the others carry on.
                Record(problems, counters, entry, ex);
                // Counted as done so it is not among the files reported as left over when the
                // drive runs out.
                Interlocked.Increment(ref counters.FilesDone);
            });

        // The source folders are created before any file is written under
        // them, each checked against the protected locations.
        if (KeepsSourceFolders(request.Layout))
        {
            foreach (var directory in collection.Directories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var destination = Resolve(root, directory, request.Layout, request.TakenDates);
                    EnsureOutsideProtectedRoots(destination);
                    Directory.CreateDirectory(destination);
                }
                catch (Exception ex) when (Recoverable(ex))
                {
                    Record(problems, counters, directory, ex);
                }
            }
        }

        var progressGate = new object();
        var lastReportTicks = 0L;
        var reportedDone = 0L;

        void Report(string currentItem, bool force)
        {
            if (progress is null)
                return;
            var now = Environment.TickCount64;
            lock (progressGate)
            {
                // lastReportTicks starts at zero and TickCount64 counts from startup, so the first
                // report always goes out. Later ones come at least 50 ms apart unless forced.
                if (!force && now - lastReportTicks < ProgressIntervalMs)
                    return;
                lastReportTicks = now;
                progress.Report(new ExtractionProgress(
                    reportedDone,
                    collection.Leaves.Count,
                    Interlocked.Read(ref counters.Bytes),
                    totalBytes,
                    currentItem));
            }
        }

        // Each file is counted as it finishes, whether it was written or
        // failed, and the last one forces a report.
        void Done(string item)
        {
            Interlocked.Increment(ref counters.FilesDone);
            // A local count of finished copies, kept apart from FilesDone, which also counts names
            // that failed to resolve.
            var done = Interlocked.Increment(ref reportedDone);
            Report(item, done == collection.Leaves.Count);
        }

        // Linked so the loop can be stopped from inside while the caller's token still stops it
        // too.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(request.MaxParallelism ?? DefaultParallelism, 1, 16),
            CancellationToken = stop.Token,
        };

        try
        {
            await Parallel.ForEachAsync(assignments, options, async (assignment, token) =>
            {
                try
                {
                    await ExtractOneAsync(assignment, root, request, counters, problems, token).ConfigureAwait(false);
                }
                catch (Exception ex) when (Recoverable(ex))
                {
                    Record(problems, counters, assignment.Entry, ex);
                }
                finally
                {
                    Done(assignment.Entry.Name);
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (Interlocked.Read(ref counters.DestinationFull) == 1
            && !cancellationToken.IsCancellationRequested)
        {
            // Stopped once the drive was out of room, not by the user. The
            // condition is reported once, in the report below.
        }

        var endedForStorage = Interlocked.Read(ref counters.DestinationFull) == 1;

        return new ExtractionReport(
            Interlocked.Read(ref counters.Written),
            Interlocked.Read(ref counters.Skipped),
            Interlocked.Read(ref counters.Renamed),
            Interlocked.Read(ref counters.Overwritten),
            Interlocked.Read(ref counters.Failed),
            Interlocked.Read(ref counters.Bytes),
            [.. problems],
            Interlocked.Read(ref counters.Disambiguated),
            endedForStorage,
            // The files that had not yet been worked through when the drive
            // ran out.
            endedForStorage ? Math.Max(0, collection.Leaves.Count - Interlocked.Read(ref counters.FilesDone)) : 0,
            Interlocked.Read(ref counters.AlreadyThere),
            Interlocked.Read(ref counters.SkippedDifferent),
            Interlocked.Read(ref counters.Verified),
            Interlocked.Read(ref counters.VerifiedFromCache));
    }

    // Refuses any destination that is, or lies inside, a protected location.
    private void EnsureOutsideProtectedRoots(string destination)
    {
        foreach (var backup in _protectedRoots)
            if (SafePath.IsSameOrInside(backup, destination))
                throw new UnsafePathException(BackupErrorCode.ProtectedBackup,
                    "The export would write inside the backup you're reading. Valdetec never writes into a backup, so choose another folder.");
    }

    // The path with every directory link along it replaced by what it points
    // at, walked from the root down. A chain of links that does not end is
    // refused rather than followed.
    private static string ResolveDirectoryLinks(string path, int remainingLinks = 64)
    {
        // Each link followed spends one of the 64, so a loop of links fails here instead of
        // recursing forever.
        if (remainingLinks == 0)
            throw new UnsafePathException(BackupErrorCode.ProtectedBackup,
                "The folder path contains too many symbolic links.");

        // A relative path is taken against the process's current folder.
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)
            ?? throw new UnsafePathException(BackupErrorCode.ProtectedBackup, "The folder path has no drive or root.");

        var current = root;
        foreach (var segment in full[root.Length..].Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            // A segment that does not exist yet cannot be a link. It is kept as written, and so is
            // everything after it.
            if (!Directory.Exists(current))
                continue;

            // returnFinalTarget follows a chain of links to its end, but that end may itself sit
            // under a linked folder, so it is resolved again, and the resolved target replaces the
            // whole path walked so far.
            var target = new DirectoryInfo(current).ResolveLinkTarget(returnFinalTarget: true);
            if (target is not null)
                current = ResolveDirectoryLinks(target.FullName, remainingLinks - 1);
        }

        return current;
    }

    // Whether the drive holding the root lacks room for a file of this size.
    // A drive whose free space cannot be read is treated as full.
    private bool DestinationIsFull(string root, long entrySize)
    {
        var free = FreeSpaceProbe(root);
        // The margin is a floor. A 10 MB file on a drive with 50 MB free is called full, because
        // 50 MB is under 64 MB. A 200 MB file needs 200 MB.
        return !free.HasValue || free.Value < Math.Max(entrySize, FullDriveMargin);
    }

    // How much room the drive holding the folder has left, or null when it
    // cannot be measured.
    private static long? MeasureFreeSpace(string folder)
    {
        try
        {
            // A path without a root gives null, which the caller treats as a full drive.
            var driveRoot = Path.GetPathRoot(Path.GetFullPath(folder));
            return string.IsNullOrEmpty(driveRoot) ? null : new DriveInfo(driveRoot).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Anything else, cancellation included, ends the whole run instead of becoming a problem.
    /// </summary>
    private static bool Recoverable(Exception ex) =>
        ex is BackupException or IOException or UnauthorizedAccessException;

    // Counts a failure and adds it to the problem list with its error code.
    private static void Record(ConcurrentBag<ExtractionProblem> problems, Counters counters, BackupEntry entry, Exception ex)
    {
        // Folders that cannot be created are counted as failures, just like files.
        Interlocked.Increment(ref counters.Failed);
        var code = BackupError.From(ex).Code;
        problems.Add(new ExtractionProblem(entry.Domain, entry.RelativePath, code, ex.Message));
    }

    // Each entry's output name and whether it had to be numbered to keep it
    // apart from an earlier one. Names differing only by case also count as
    // colliding.
    private static List<Assignment> Assign(
        string root, List<BackupEntry> ordered, ExtractionLayout layout,
        IReadOnlyDictionary<long, DateTimeOffset> takenDates, Func<BackupEntry, bool> claimsName,
        string? fileName = null, Action<BackupEntry, Exception>? onUnsafe = null)
    {
        // Numbered names go into the same set, so a later entry whose plain name matches an
        // earlier numbered one is numbered in turn.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var assignments = new List<Assignment>(ordered.Count);
        foreach (var entry in ordered)
        {
            string destination;
            try
            {
                // One name saved under when given one; otherwise the layout
                // decides the name.
                destination = fileName is null
                    ? ResolveName(root, entry, layout, takenDates)
                    : SafePath.ResolveDestination(root, null, fileName, out _);
            }
            catch (Exception ex) when (Recoverable(ex))
            {
                onUnsafe?.Invoke(entry, ex);
                continue;
            }

            var disambiguated = false;
            // An entry that will not be placed on the disk is no reason to
            // move another entry off its own name.
            if (claimsName(entry) && !taken.Add(destination))
            {
                // The first holder keeps the plain name. The second becomes number 2, the third
                // number 3, and so on, skipping any number already taken.
                for (var suffix = 2; ; suffix++)
                {
                    var candidate = DestinationWriter.NumberedName(destination, suffix);
                    if (taken.Add(candidate))
                    {
                        destination = candidate;
                        disambiguated = true;
                        break;
                    }
                }
            }

            assignments.Add(new Assignment(entry, destination, disambiguated));
        }

        return assignments;
    }

    // A symlink the user chose to exclude claims no name.
    private static Func<BackupEntry, bool> ClaimsName(ExtractionRequest request) =>
        entry => entry.Kind != NodeKind.Symlink || request.Symlinks != SymlinkPolicy.ExcludeAll;

    private static List<BackupEntry> InBackupOrder(List<BackupEntry> leaves) =>
        // Ordinal, never a culture's collation: the names are assigned in this
        // order, and it must be the same on every machine.
        leaves.OrderBy(e => e.Domain, StringComparer.Ordinal)
            .ThenBy(e => e.RelativePath, StringComparer.Ordinal).ToList();

    private static string Resolve(string root, BackupEntry entry, ExtractionLayout layout,
        IReadOnlyDictionary<long, DateTimeOffset> takenDates)
    {
        var resolved = ResolveName(root, entry, layout, takenDates);
        // Checked per folder before it is created: a folder swapped for a
        // link would otherwise be walked into.
        SafePath.EnsureNoReparsePoints(root, resolved);
        return resolved;
    }

    private static string ResolveName(string root, BackupEntry entry, ExtractionLayout layout,
        IReadOnlyDictionary<long, DateTimeOffset> takenDates)
    {
        // PreserveStructure keeps domain and path, and FlatSegregated keeps the path without the
        // domain. ByDate files the name under a month folder, and any other layout keeps the bare
        // name.
        var (domain, relativePath) = layout switch
        {
            ExtractionLayout.PreserveStructure => (entry.Domain, entry.RelativePath),
            ExtractionLayout.FlatSegregated => (null, entry.RelativePath),
            ExtractionLayout.ByDate => (null, MonthFolder(DateOf(entry, takenDates)) + "/" + entry.Name),
            _ => (null, entry.Name),
        };
        return SafePath.ResolveDestination(root, domain, relativePath, out _);
    }

    // The taken date when one was read, otherwise the date the backup itself
    // recorded for the file.
    private static DateTimeOffset? DateOf(BackupEntry entry, IReadOnlyDictionary<long, DateTimeOffset> takenDates) =>
        takenDates is not null && takenDates.TryGetValue(entry.Id, out var taken) ? taken : entry.Modified;

    private static bool KeepsSourceFolders(ExtractionLayout layout) =>
        layout is ExtractionLayout.PreserveStructure or ExtractionLayout.FlatSegregated;

    // A year folder holding a year-month folder, in the machine's local time.
    private static string MonthFolder(DateTimeOffset? modified) =>
        modified?.ToLocalTime().ToString("yyyy'/'yyyy-MM", CultureInfo.InvariantCulture) ?? "Undated";

    private async Task ExtractOneAsync(Assignment assignment, string root, ExtractionRequest request,
        Counters counters, ConcurrentBag<ExtractionProblem> problems, CancellationToken cancellationToken)
    {
        var entry = assignment.Entry;
        // An excluded link counts as skipped, not failed.
        if (entry.Kind == NodeKind.Symlink && request.Symlinks == SymlinkPolicy.ExcludeAll)
        {
            Interlocked.Increment(ref counters.Skipped);
            return;
        }

        var destination = assignment.Destination;
        // Checked on the destination this call will write.
        EnsureOutsideProtectedRoots(destination);
        SafePath.EnsureNoReparsePoints(root, destination);
        // The destination always lies under the root, so it has a parent folder.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        Stream source;
        if (entry.Kind == NodeKind.Symlink)
        {
            // A link is saved as a file holding its recorded target.
            var target = await ReadLinkTargetAsync(entry, cancellationToken).ConfigureAwait(false)
                ?? throw new BackupFormatException(BackupErrorCode.NotAFileRecord,
                    "The symlink has no recorded target.", entry.FileId?.Hex);
            // The link's target is written as UTF-8 text.
            source = new MemoryStream(Encoding.UTF8.GetBytes(target));
        }
        else
        {
            source = await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        }

        WriteResult result;
        long expected;
        // The source is closed before the outcome is counted, whether the write succeeded or
        // threw.
        await using (source.ConfigureAwait(false))
        {
            // -1 where the source cannot be measured.
            expected = source.CanSeek ? source.Length : -1L;
            result = await DestinationWriter.WriteAsync(
                source, destination, request.Collision,
                request.PreserveTimestamps ? DateOf(entry, request.TakenDates) : null, request.VerifyWrites,
                BeforeReadBack, cancellationToken).ConfigureAwait(false);
        }

        var outcome = result.Outcome;
        var bytesWritten = result.BytesWritten;

        switch (result.Verification)
        {
            case WriteVerification.ReadBack:
                Interlocked.Increment(ref counters.Verified);
                break;
            case WriteVerification.ReadBackFromCache:
                Interlocked.Increment(ref counters.VerifiedFromCache);
                break;
        }
        switch (outcome)
        {
            case WriteOutcome.Skipped:
                Interlocked.Increment(ref counters.Skipped);
                // A file of the same length counts as already there; anything
                // else is a different file, left as it was found and reported.
                if (expected >= 0 && result.ExistingLength == expected)
                {
                    Interlocked.Increment(ref counters.AlreadyThere);
                }
                else
                {
                    Interlocked.Increment(ref counters.SkippedDifferent);
                    problems.Add(new ExtractionProblem(entry.Domain, entry.RelativePath,
                        BackupErrorCode.DestinationAlreadyExists,
                        DifferentExistingText(Path.GetFileName(destination), result.ExistingLength, expected)));
                }
                break;
            case WriteOutcome.Renamed:
                Interlocked.Increment(ref counters.Renamed);
                break;
            case WriteOutcome.Overwritten:
                Interlocked.Increment(ref counters.Overwritten);
                break;
            default:
                Interlocked.Increment(ref counters.Written);
                break;
        }
        // A numbered name counts only when something was actually written under it.
        if (assignment.Disambiguated && outcome != WriteOutcome.Skipped)
            Interlocked.Increment(ref counters.Disambiguated);
        // Added whatever the outcome, as the writer reports it.
        Interlocked.Add(ref counters.Bytes, bytesWritten);
    }

    // Why the backup's copy was not saved. A negative existing length means
    // what holds the name is a folder.
    private static string DifferentExistingText(string name, long existing, long expected)
    {
        if (existing >= 0)
            return $"A different file named {name} is already in the folder ({existing:N0} bytes; the backup's file is {expected:N0} bytes). It was left alone, and the backup's file was not saved.";

        return $"A folder named {name} is already there, so the file was not saved.";
    }

    private async Task<string?> ReadLinkTargetAsync(BackupEntry entry, CancellationToken cancellationToken)
    {
        // An entry with no file id has no target, and the caller turns null into a NotAFileRecord
        // failure.
        if (entry.FileId is not { } id)
            return null;
        var row = await _manifest.FindAsync(id, cancellationToken).ConfigureAwait(false);
        return row?.ParsedRecord?.LinkTarget
            // Without a parsed target, the raw record is read directly.
            ?? (row?.Record is { Length: > 0 } record ? MbFileRecordReader.Read(record).LinkTarget : null);
    }

    // Selected nodes first, then their subtrees, walked depth first. Leaves
    // and directories are kept in two lists: preserving structure needs the
    // directories to exist before any copy lands inside them.
    private async Task<Collection> CollectAsync(ExtractionRequest request, CancellationToken cancellationToken)
    {
        var leaves = new List<BackupEntry>();
        var directories = new List<BackupEntry>();
        var seen = new HashSet<long>();
        var pending = new Stack<BackupEntry>();

        foreach (var id in request.NodeIds)
        {
            var entry = await _catalog.GetAsync(id, cancellationToken).ConfigureAwait(false)
                ?? throw new BackupFormatException(BackupErrorCode.OutOfRange,
                    "A selected entry no longer exists in the index.");
            // A node selected twice, or selected along with a folder that contains it, is
            // collected once.
            if (!seen.Add(entry.Id))
                continue;
            if (entry.IsLeaf)
                leaves.Add(entry);
            else
            {
                // Other containers are walked for their contents but are never created as folders.
                if (entry.Kind is NodeKind.Directory or NodeKind.BundleDirectory)
                    directories.Add(entry);
                // A stack makes the walk depth first. Names do not depend on it, since
                // InBackupOrder sorts afterwards. A folder is always listed before the folders
                // inside it.
                pending.Push(entry);
            }
        }

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var container = pending.Pop();
            var offset = 0L;
            ChildrenPage page;
            do
            {
                page = await _catalog.ListChildrenAsync(container.Id,
                        new ListOptions(SortKey.Name, false, true, offset, PageSize), cancellationToken)
                    .ConfigureAwait(false);
                foreach (var entry in page.Entries)
                {
                    if (!seen.Add(entry.Id))
                        continue;
                    if (entry.IsLeaf)
                        leaves.Add(entry);
                    else
                    {
                        if (entry.Kind is NodeKind.Directory or NodeKind.BundleDirectory)
                            directories.Add(entry);
                        pending.Push(entry);
                    }
                }
                // Paging moves by what each page returned. 25000 children arrive as 10000, 10000
                // and 5000. An empty page ends the walk even if TotalCount claims more.
                offset += page.Entries.Count;
            }
            while (page.Entries.Count > 0 && offset < page.TotalCount);
        }

        return new Collection(leaves, directories);
    }

    private sealed record Collection(List<BackupEntry> Leaves, List<BackupEntry> Directories);

    // An entry and the destination it will be written to, and whether that
    // destination was numbered to keep it apart from another entry's.
    private sealed record Assignment(BackupEntry Entry, string Destination, bool Disambiguated);

    /// <summary>
    /// Public fields, because Interlocked needs a ref to each while copies run in parallel.
    /// DestinationFull is a 0 or 1 flag.
    /// </summary>
    private sealed class Counters
    {
        public long Written, Skipped, Renamed, Overwritten, Failed, Bytes;
        public long FilesDone;
        public long Disambiguated;
        public long DestinationFull;
        public long AlreadyThere, SkippedDifferent, Verified, VerifiedFromCache;
    }
}
