using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Valdetec.Core.Backups;
using Valdetec.Core.Errors;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Backups;

/// <summary>
/// Finds backups on disk and decides what a folder is.
/// </summary>
/// <remarks>
/// <para>
/// A backup is a directory, and a folder is judged by the files inside it: Manifest.db,
/// Manifest.plist and Status.plist, or Manifest.mbdb for an older backup.
/// </para>
/// <para>
/// The two questions, "is this a backup" and "could a backup be inside it", are answered by
/// different methods, and no caller passes a flag that changes policy.
/// </para>
/// <para>
/// Folders are judged by what is inside them rather than by their name. iMazing's version store,
/// however, is skipped by name before anything else, because it holds clones of a complete backup:
/// judged by its contents, it would be listed, and opening it is the user's worst option.
/// </para>
/// </remarks>
public sealed partial class BackupLocator : IBackupLocator
{
    private readonly IBackupMetadataReader _metadata;
    private readonly ILogger<BackupLocator> _logger;

    /// <summary>Folders that never hold a backup, so the search does not go into them.</summary>
    private static readonly string[] NeverSearched = ["$Recycle.Bin", @"System Volume Information", "Windows", "Program Files", "Program Files (x86)", "$WinREAgent", "Recovery", "node_modules"];

    /// <summary>Words in a folder's name that make it worth looking into first.</summary>
    private static readonly string[] BackupFolderWords = [@"backup", @"mobilesync", "apple", "itunes"];

    /// <summary>Extensions of photos and videos, so a folder of them can be told from one that holds an iPhone backup.</summary>
    private static readonly string[] PhotoExtensions = [@".jpg", @".jpeg", @".heic", @".heif", @".png", @".gif", @".dng", @".webp", @".mov", @".mp4", @".m4v", @".avi", @".3gp"];

    /// <summary>Reason for a folder that is missing the files written at the end of a backup.</summary>
    internal const string IncompleteReason = @"This backup is missing files that are written at the end of a backup, so it was probably interrupted or only partly copied. Back up the iPhone again, or copy the whole backup folder again.";
    /// <summary>Reason for a folder that is not a backup in any direct sense.</summary>
    internal const string NotABackupReason = @"This folder is not an iPhone backup.";

    /// <summary>The deepest a search goes below the folder the user chose, whatever it holds.</summary>
    public const int SearchDepth = 4;

    /// <summary>The most folders one search lists, so no choice of folder is slow.</summary>
    internal int SearchFolderLimit { get; init; } = 2000;

    /// <summary>The longest one search may take before it stops, so no choice of folder keeps the user waiting.</summary>
    internal TimeSpan SearchTimeLimit { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Uses a metadata reader of its own and no logging when none are given.</summary>
    public BackupLocator(IBackupMetadataReader? metadata = null, ILogger<BackupLocator>? logger = null)
    {
        // Callers that pass nothing still get a working reader and a logger that discards
        // everything.
        _metadata = metadata ?? new BackupMetadataReader();
        _logger = logger ?? NullLogger<BackupLocator>.Instance;
    }

    /// <summary>
    /// The folders a backup can be in on this platform, whether or not they exist, so a diagnostics
    /// report can show which were looked at and which were missing.
    /// </summary>
    public static IReadOnlyList<string> CandidateSearchRoots
    {
        get
        {
            var roots = new List<string>();

            // On any platform other than Windows and macOS the list is empty, so discovery finds
            // nothing by default.
            if (OperatingSystem.IsWindows())
            {
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                // Roots are added in this order, and Add keeps only the first of two paths that
                // differ only by case.
                Add(roots, Path.Combine(roaming, @"Apple Computer", @"MobileSync", @"Backup"));
                Add(roots, Path.Combine(roaming, @"Apple", @"MobileSync", @"Backup"));
                Add(roots, Path.Combine(profile, @"Apple", @"MobileSync", @"Backup"));
            }
            else if (OperatingSystem.IsMacOS())
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                Add(roots, Path.Combine(home, @"Library", @"Application Support", @"MobileSync", @"Backup"));
            }

            return roots;
        }
    }

    /// <summary>The folders a search looks in: the ones that exist.</summary>
    public IReadOnlyList<string> DefaultSearchRoots
    {
        get
        {
            var roots = new List<string>();
            // Existence is checked on every read of the property, so a folder created later is
            // picked up.
            roots.AddRange(CandidateSearchRoots.Where(Directory.Exists));
            return new ReadOnlyCollection<string>(roots);
        }
    }

    /// <summary>Decides what a folder is: a backup, an incomplete one, or a folder that holds backups one level down.</summary>
    public async Task<ProbeResult> ProbeAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        return await ProbeAsync(path, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Finds the backups in the given folders, each once and newest first.</summary>
    public async Task<IReadOnlyList<BackupDescriptor>> DiscoverAsync(
        IEnumerable<string> roots,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(roots);

        var found = new List<BackupDescriptor>();
        // Paths are compared ignoring case on Windows and macOS and exactly elsewhere, matching
        // how those file systems usually treat names.
        var seen = new HashSet<string>(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

        foreach (var root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            ProbeResult result;
            try
            {
                result = await ProbeAsync(root, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException)
            {
                // One unreadable root does not cost the user their other backups. It is logged, and the
                // next root is still searched.
                LogSearchRootProbeFailed(exception);
                continue;
            }

            foreach (var descriptor in Descriptors(result))
            {
                // A backup reached from two roots is listed once, and the copy from the earlier
                // root is the one kept.
                if (seen.Add(Path.GetFullPath(descriptor.Location.Root)))
                {
                    found.Add(descriptor);
                }
            }
        }

        // Arguments are reversed for newest first. A null date compares lower than any date, so
        // backups without one come last.
        found.Sort((a, b) => Comparer<DateTimeOffset?>.Default.Compare(b.Date, a.Date));
        return found;
    }

    /// <summary>
    /// An Incomplete answer adds to the list only when it carries a Partial descriptor.
    /// </summary>
    private static IEnumerable<BackupDescriptor> Descriptors(ProbeResult result) => result switch
    {
        ProbeResult.Backup backup => new[] { backup.Descriptor },
        ProbeResult.Container container => container.Backups,
        ProbeResult.Incomplete { Partial: { } partial } => new[] { partial },
        _ => Array.Empty<BackupDescriptor>(),
    };

    private async Task<ProbeResult> ProbeAsync(string path, bool allowContainer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        string full;
        try
        {
            // A path the platform cannot parse becomes a NotABackup answer instead of an
            // exception.
            full = Path.GetFullPath(path);
        }
        catch (ArgumentException)
        {
            return new ProbeResult.NotABackup(path, "The path is not valid.");
        }

        if (!Directory.Exists(full))
        {
            return new ProbeResult.NotABackup(
                full,
                File.Exists(full) ? @"That is a file, not a backup folder." : @"The folder does not exist.");
        }

        var location = new BackupLocation(full);

        // A folder of iMazing's version store is not a backup with a missing metadata file, and its
        // name is enough to say so. This is checked before the markers, because its clones make it
        // look complete, and opening one is the user's worst option.
        if (string.Equals(location.FolderName, @"iMazing.Versions", StringComparison.OrdinalIgnoreCase))
        {
            return new ProbeResult.NotABackup(
                full,
                @"This is iMazing's version store, not a backup.");
        }

        var hasManifestDb = File.Exists(location.ManifestDbPath);
        var hasManifestPlist = File.Exists(location.ManifestPlistPath);
        var hasStatusPlist = File.Exists(location.StatusPlistPath);

        // An older backup keeps its list of files in Manifest.mbdb instead of Manifest.db.
        if (File.Exists(location.LegacyManifestMbdbPath) && !hasManifestDb)
        {
            // Both branches that read the descriptor need Manifest.plist, so the descriptor is
            // read whenever Manifest.plist is present, with or without Status.plist.
            var descriptor = hasManifestPlist && hasStatusPlist
                ? await _metadata.ReadDescriptorAsync(location, cancellationToken).ConfigureAwait(false)
                : hasManifestPlist
                    ? await _metadata.ReadDescriptorAsync(location, cancellationToken).ConfigureAwait(false)
                    : null;

            if (hasManifestPlist && hasStatusPlist)
            {
                return new ProbeResult.Backup(descriptor!);
            }

            // Null names are dropped by MissingDetail. With only Status.plist absent this reads
            // "Missing: Status.plist."
            var note = MissingDetail(hasManifestPlist ? null : @"Manifest.plist", hasStatusPlist ? null : @"Status.plist");
            return new ProbeResult.Incomplete(full, IncompleteReason, descriptor, note);
        }

        if (hasManifestDb && hasManifestPlist && hasStatusPlist)
        {
            return new ProbeResult.Backup(await _metadata.ReadDescriptorAsync(location, cancellationToken).ConfigureAwait(false));
        }

        if (hasManifestDb || hasManifestPlist || hasStatusPlist)
        {
            // The copy that was cut off while it was being made. Refusing to list it is not the mistake;
            // saying nothing useful about it is.
            BackupDescriptor? descriptor = hasManifestDb && hasManifestPlist
                ? await _metadata.ReadDescriptorAsync(location, cancellationToken).ConfigureAwait(false)
                : null;

            // Names are given in this fixed order. A folder holding only Status.plist reads
            // "Missing: Manifest.plist and Manifest.db."
            var missing = MissingDetail(
                hasManifestPlist ? null : @"Manifest.plist",
                hasStatusPlist ? null : @"Status.plist",
                hasManifestDb ? null : @"Manifest.db");

            return new ProbeResult.Incomplete(full, IncompleteReason, descriptor, missing);
        }

        // The search passes allowContainer as false and never reaches a container here.
        return allowContainer
            ? await ProbeContainerAsync(full, cancellationToken).ConfigureAwait(false)
            : new ProbeResult.NotABackup(
                full,
                NotABackupReason,
                @"None of Manifest.plist, Status.plist or Manifest.db is in the folder.");
    }

    /// <summary>
    /// What is missing from an incomplete folder, said as its own file names.
    /// </summary>
    internal static string MissingDetail(params string[] names)
    {
        // OfType drops the nulls that callers pass for files that are present. Three names read
        // "A, B and C", one reads "A", and none reads "Missing: nothing."
        var missing = names.OfType<string>().ToArray();
        var list = missing.Length switch
        {
            0 => @"nothing",
            1 => missing[0],
            _ => string.Join(@", ", missing[..^1]) + @" and " + missing[^1],
        };

        return @"Missing: " + list + @".";
    }

    /// <summary>
    /// A folder that is not a backup might still be the folder that holds one or more. One level
    /// down only.
    /// </summary>
    private async Task<ProbeResult> ProbeContainerAsync(string root, CancellationToken cancellationToken)
    {
        var backups = new List<BackupDescriptor>();
        var skipped = new List<SkippedFolder>();

        IEnumerable<string> children;
        try
        {
            // The listing is lazy, so errors can also surface later at MoveNext. That is why the
            // loop below guards each step separately.
            children = Directory.EnumerateDirectories(root);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new BackupIoException(BackupErrorCode.IoError, @"The folder could not be listed.", null, exception);
        }
        catch (IOException exception)
        {
            throw new BackupIoException(BackupErrorCode.IoError, @"The folder could not be listed.", null, exception);
        }

        using var enumerator = children.GetEnumerator();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string child;
            try
            {
                if (!enumerator.MoveNext())
                {
                    break;
                }

                child = enumerator.Current;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A listing that fails part way still yields the backups found so far, the same rule
                // DiscoverAsync applies to a root. With none found, the failure is the answer.
                if (backups.Count == 0)
                {
                    throw new BackupIoException(BackupErrorCode.IoError, @"The folder could not be listed.", null, exception);
                }

                LogSearchRootProbeFailed(exception);
                break;
            }

            ProbeResult child_;
            try
            {
                // allowContainer is false: no descending two levels.
                child_ = await ProbeAsync(child, false, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException)
            {
                LogSearchRootProbeFailed(exception);
                skipped.Add(new SkippedFolder(child, @"The folder could not be read."));
                continue;
            }

            switch (child_)
            {
                case ProbeResult.Backup backup:
                    backups.Add(backup.Descriptor);
                    break;
                // An incomplete child with a readable descriptor is listed among the backups. One
                // without a descriptor is only skipped.
                case ProbeResult.Incomplete { Partial: { } partial }:
                    backups.Add(partial);
                    break;
                case ProbeResult.Incomplete incomplete:
                    skipped.Add(new SkippedFolder(child, incomplete.Reason));
                    break;
                case ProbeResult.Unsupported unsupported:
                    skipped.Add(new SkippedFolder(child, unsupported.Reason));
                    break;
                case ProbeResult.NotABackup notABackup:
                    skipped.Add(new SkippedFolder(child, notABackup.Reason));
                    break;
            }
        }

        // When no backups are found, the skipped folders are dropped and only the plain answer is
        // returned.
        if (backups.Count == 0)
        {
            return new ProbeResult.NotABackup(
                root,
                @"This folder is not an iPhone backup and has no backups inside it.");
        }

        backups.Sort((a, b) => Comparer<DateTimeOffset?>.Default.Compare(b.Date, a.Date));
        LogContainerProbed(backups.Count, skipped.Count);
        // The last argument is where SearchBelowAsync passes whether it stopped early. This
        // one-level listing has no time or folder limit, so it passes false.
        return new ProbeResult.Container(backups, skipped, false);
    }

    private static void Add(List<string> roots, string path)
    {
        if (!roots.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            roots.Add(path);
        }
    }

    [LoggerMessage(EventId = 1001, Level = LogLevel.Warning, Message = @"A backup search root could not be probed.")]
    private partial void LogSearchRootProbeFailed(Exception exception);

    [LoggerMessage(EventId = 1002, Level = LogLevel.Debug, Message = @"Probed a container with {BackupCount} backups and {SkippedCount} skipped folders.")]
    private partial void LogContainerProbed(int backupCount, int skippedCount);

    [LoggerMessage(EventId = 1003, Level = LogLevel.Information, Message = @"Searched {Folders} folders below a chosen folder: {Backups} backups found, stopped early: {Stopped}.")]
    private partial void LogChosenFolderSearched(int folders, int backups, bool stopped);

    public override string ToString() => nameof(BackupLocator);

    /// <summary>
    /// What the frontend says when a search starts at a folder the user chose.
    /// </summary>
    /// <remarks>
    /// The folder is probed itself first, and its answer stands unless it is not a backup in any
    /// direct sense. Only then is it searched: first for a backup that holds it, then below it,
    /// within <see cref="SearchDepth"/> levels.
    /// </remarks>
    public async Task<ProbeResult> SearchAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // Whether this folder is a backup, a version store or unreadable is a fact about the folder
        // itself, and a NotABackup summary carries its reason to the user and to diagnostics. The
        // search is asked only when that reason is "not a backup in any direct sense".
        var probed = await ProbeAsync(path, false, cancellationToken).ConfigureAwait(false);
        // Only a plain "not a backup" answer for a folder that exists goes on to the search. A
        // backup, an incomplete one, a version store, a file or a missing folder is returned as it
        // was probed. Because the probe passed allowContainer as false, a folder that holds
        // backups one level down also arrives here and is found by the search below.
        if (probed is not ProbeResult.NotABackup { Path: { } folder } ||
            !Directory.Exists(folder) ||
            string.Equals(new BackupLocation(folder).FolderName, @"iMazing.Versions", StringComparison.OrdinalIgnoreCase))
        {
            return probed;
        }

        // A folder inside a backup is answered by the backup around it; otherwise the folders below
        // it are searched.
        var holder = await EnclosingBackupAsync(folder, cancellationToken).ConfigureAwait(false)
                     ?? await SearchBelowAsync(folder, cancellationToken).ConfigureAwait(false);

        return holder;
    }

    /// <summary>
    /// Searches every folder below a root that is already known not to be a backup, so the tree is
    /// walked once and a path is never probed twice.
    /// </summary>
    /// <summary>
    /// The backup a folder lies inside, such as one of its two-letter content folders: the nearest
    /// of the folder's parents, up to <see cref="SearchDepth"/> levels, that is a backup or an
    /// incomplete one. Null when none is.
    /// </summary>
    private async Task<ProbeResult?> EnclosingBackupAsync(string folder, CancellationToken cancellationToken)
    {
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
        for (var level = 0; parent is not null && level < SearchDepth; level++)
        {
            var probed = await ProbeAsync(parent, false, cancellationToken).ConfigureAwait(false);
            if (probed is ProbeResult.Backup or ProbeResult.Incomplete)
            {
                return probed;
            }

            parent = Path.GetDirectoryName(parent);
        }

        return null;
    }

    private async Task<ProbeResult> SearchBelowAsync(string root, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var backups = new List<BackupDescriptor>();
        var skipped = new List<SkippedFolder>();

        // A folder is listed once, whatever path leads to it, and paths are compared case-insensitively.
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Folders whose own name, or a parent's name, reads like a backup folder are looked at first;
        // then everything else. Within each, nearest first, in the order they were found.
        var pending = new PriorityQueue<PendingFolder, (int source, int depth, int order)>();
        var order = 0;
        // The counter gives ties a first-in, first-out order, so folders of equal source and depth
        // are listed in the order they were found.
        pending.Enqueue(new PendingFolder(root, RootRealPath(root), 0, LooksLikeBackupFolder(root)), (0, 0, order++));

        var stopped = false;
        FolderListing? top = null;
        string? filesWithoutList = null;
        SkippedFolder? unfinished = null;

        while (pending.TryDequeue(out var folder, out _))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The limits are checked before a folder is listed, so at most SearchFolderLimit
            // folders are read. If the queue runs dry at the same moment the limit is reached,
            // stopped stays false.
            if (listed.Count >= SearchFolderLimit || clock.Elapsed >= SearchTimeLimit)
            {
                stopped = true;
                break;
            }

            // The same real path can be queued twice before either copy is listed, for example
            // through a link and through its target. This second check keeps it to one listing.
            if (!listed.Add(folder.RealPath))
            {
                continue;
            }

            FolderListing listing;
            try
            {
                listing = FolderListing.Read(folder.Path, clock, SearchTimeLimit, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The folder the user chose could not be read, which is a reason to say so. Deeper
                // folders that cannot be read are skipped.
                if (folder.Depth == 0)
                {
                    throw new BackupIoException(BackupErrorCode.IoError, @"The folder could not be listed.", null, exception);
                }

                continue;
            }

            // The root is always dequeued first with priority (0, 0, 0), and a failure to read it
            // throws. So top is either the root's own listing or null when the time limit ran out
            // before the root was listed.
            top ??= listing;

            // Markers are checked before the coded-file test. A complete backup, whose folder is
            // also full of coded subfolders, is therefore taken as a backup and not reported as
            // files without their list.
            if (listing.HasBackupMarkers)
            {
                // It cannot contain another backup, so the rest of its subtree is pruned.
                var taken = await TakeBackupAsync(folder.Path, backups, skipped, cancellationToken).ConfigureAwait(false);
                // Only the first incomplete folder with no readable descriptor is kept, and
                // Explain names that one.
                unfinished ??= taken;
                continue;
            }

            // A folder of a backup's coded files without its list is remembered for the explanation,
            // and not walked.
            if (listing.LooksLikeBackupFiles)
            {
                filesWithoutList ??= folder.Path;
                continue;
            }

            // Folders at SearchDepth are still listed and can be taken as backups. Only their
            // children are not queued, so nothing deeper than 4 levels below the root is ever
            // looked at.
            if (folder.Depth >= SearchDepth)
            {
                continue;
            }

            foreach (var child in listing.Folders)
            {
                if (string.Equals(child.Name, @"iMazing.Versions", StringComparison.OrdinalIgnoreCase))
                {
                    // The version store holds clones of a complete backup, so it is named as what it is
                    // and never walked.
                    skipped.Add(new SkippedFolder(child.FullName, @"This is iMazing's version store, not a backup."));
                    continue;
                }

                // Names from NeverSearched and any name starting with a dot are dropped before
                // they are queued, so they never count towards the folder limit.
                if (NeverSearched.Contains(child.Name, StringComparer.OrdinalIgnoreCase) || child.Name.StartsWith('.'))
                {
                    continue;
                }

                var real = RealPath(child, folder.RealPath);
                if (!listed.Contains(real))
                {
                    // A folder reached through a link is not listed again from another path.
                    var preferred = folder.Preferred || LooksLikeBackupFolder(child.Name);
                    // The priority is (source, depth, order), compared in that order. A preferred
                    // folder at depth 3 is therefore listed before an ordinary one at depth 1.
                    // Preference passes down from a parent, so everything under a "Backup" folder
                    // stays in the first group.
                    pending.Enqueue(new PendingFolder(child.FullName, real, folder.Depth + 1, preferred), (source: preferred ? 0 : 1, folder.Depth + 1, order++));
                }
            }
        }

        LogChosenFolderSearched(listed.Count, backups.Count, stopped);

        if (backups.Count > 0)
        {
            // Newest first, the way the list is shown.
            backups.Sort((a, b) => Comparer<DateTimeOffset?>.Default.Compare(b.Date, a.Date));
            return new ProbeResult.Container(backups, skipped, stopped);
        }

        return Explain(root, top, filesWithoutList, unfinished, stopped, listed.Count);
    }

    /// <summary>Probes one folder and moves what it is into the search's two answers.</summary>
    private async Task<SkippedFolder?> TakeBackupAsync(
        string folder,
        List<BackupDescriptor> backups,
        List<SkippedFolder> skipped,
        CancellationToken cancellationToken)
    {
        ProbeResult probed;
        try
        {
            probed = await ProbeAsync(folder, false, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException)
        {
            LogSearchRootProbeFailed(exception);
            skipped.Add(new SkippedFolder(folder, @"The folder could not be read."));
            return null;
        }

        switch (probed)
        {
            case ProbeResult.Backup backup:
                backups.Add(backup.Descriptor);
                return null;
            case ProbeResult.Incomplete { Partial: { } partial }:
                backups.Add(partial);
                return null;
            case ProbeResult.Incomplete incomplete:
                var partialSkip = new SkippedFolder(folder, incomplete.Reason);
                skipped.Add(partialSkip);
                return partialSkip;
            case ProbeResult.Unsupported unsupported:
                skipped.Add(new SkippedFolder(folder, unsupported.Reason));
                return null;
            case ProbeResult.NotABackup notABackup:
                skipped.Add(new SkippedFolder(folder, notABackup.Reason));
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Names what the folder the user chose actually holds, specifically, rather than repeating
    /// that it is not a backup.
    /// </summary>
    /// <remarks>
    /// In order: backup files without their list, a backup that was not finished, .zip files, a
    /// search that stopped early, photos and videos, an empty folder, and otherwise what the
    /// folder holds.
    /// </remarks>
    private static ProbeResult.NotABackup Explain(
        string root,
        FolderListing? top,
        string? filesWithoutList,
        SkippedFolder? unfinished,
        bool stopped,
        int looked)
    {
        // For a nested folder the name is shown relative to the chosen folder, for example
        // "Old\Backup" instead of a full path.
        string Inside(string folder) => SamePath(folder, root)
            ? @"This folder"
            : @"The folder “" + Path.GetRelativePath(root, folder) + @"” inside it";

        if (filesWithoutList is not null)
        {
            return new ProbeResult.NotABackup(
                root,
                Inside(filesWithoutList) + @" holds an iPhone backup's files, but not the list that says what each file is, so the backup can't be opened.",
                MissingDetail(@"Manifest.db"),
                @"The backup was probably copied only partly. Copy the whole backup folder again, or back up the iPhone again.");
        }

        if (unfinished is not null)
        {
            return new ProbeResult.NotABackup(
                root,
                @"No backup here can be opened. " + Inside(unfinished.Path) + @" is a backup that is missing files written at the end of a backup, so it was probably interrupted or only partly copied.",
                null,
                @"Back up the iPhone again, or copy the whole backup folder again.");
        }

        // Only .zip files directly inside the chosen folder are mentioned. These are checked
        // before the early-stop message, so they are named even when the search stopped.
        if (top?.Zips is { Count: > 0 } zips)
        {
            var what = zips.Count == 1 ? @"a .zip file, “" + zips[0] + @"”" : $@"{zips.Count:N0} .zip files, such as “{zips[0]}”";
            return new ProbeResult.NotABackup(
                root,
                @"This folder holds " + what + @", but no iPhone backup.",
                null,
                @"If a backup is inside the .zip, extract it first (in File Explorer, right-click it and choose Extract All), then open the extracted folder.");
        }

        // A null top means the root was never listed, which only the time limit causes. It is
        // reported the same way as a stopped search.
        if (stopped || top is null)
        {
            // The search may have stopped before it reached a backup that was there.
            return new ProbeResult.NotABackup(
                root,
                $@"Valdetec looked in {looked:N0} folders here without finding an iPhone backup, then stopped so you're not kept waiting.",
                null,
                @"Choose a folder closer to the backup, such as one named Backup or MobileSync.");
        }

        // Photos is tested only after zips and early stopping. HoldsPhotos needs a DCIM folder, or
        // photos making up at least half the files: 5 of 10 counts, 4 of 10 does not.
        if (top.HoldsPhotos)
        {
            return new ProbeResult.NotABackup(
                root,
                @"This folder holds photos or videos (" + Count(top.Photos, "file") + @"), not an iPhone backup.",
                null,
                @"An iPhone backup is a folder that iTunes or the Apple Devices app made, full of files with coded names. Choose that folder, or the folder that holds it.");
        }

        // Entries both hidden and system are not counted, so a folder holding only those is
        // reported as empty.
        if (top.Folders.Count == 0 && top.FileCount == 0)
        {
            return new ProbeResult.NotABackup(root, @"This folder is empty.");
        }

        // With 3 folders and 1 file this reads "3 folders and 1 file". Each part is left out when
        // its count is zero.
        var contents = top.Folders.Count == 0
            ? Count(top.FileCount, "file")
            : top.FileCount == 0
                ? Count(top.Folders.Count, "folder")
                : Count(top.Folders.Count, "folder") + @" and " + Count(top.FileCount, "file");

        return new ProbeResult.NotABackup(root, @"There is no iPhone backup in this folder or the folders inside it. It holds " + contents + @".");
    }

    /// <summary>
    /// N0 uses the current culture's grouping, so 1200 reads "1,200 files" in English. Zero reads
    /// "0 files".
    /// </summary>
    internal static string Count(int count, string noun) => count == 1 ? @"1 " + noun : $@"{count:N0} {noun}s";

    /// <summary>
    /// Case and a trailing separator are ignored, so "C:\Data\" and "c:\data" are the same path.
    /// </summary>
    private static bool SamePath(string left, string right) =>
        string.Equals(Path.TrimEndingDirectorySeparator(left), Path.TrimEndingDirectorySeparator(right), StringComparison.OrdinalIgnoreCase);

    private static bool LooksLikeBackupFolder(string path)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        return BackupFolderWords.Any(word => name.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The root folder's real path, with every link on the way to it resolved: a folder under the
    /// system temporary directory on macOS reaches through a link, and a folder added by hand can
    /// be a link as well.
    /// </summary>
    private static string RootRealPath(string root)
    {
        // Each segment is resolved under the already resolved parent, so a link anywhere on the
        // way to the root is followed, not only a link at the root itself.
        var full = Path.GetFullPath(root);
        // The drive or slash root is kept as it is and is never resolved.
        var path = Path.GetPathRoot(full) ?? full;
        foreach (var part in full.Substring(path.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            path = RealPath(new DirectoryInfo(Path.Combine(path, part)), path);
        }

        return Path.TrimEndingDirectorySeparator(path);
    }

    /// <summary>
    /// The real path of a folder the search is about to look inside: its path under its parent's
    /// real path, or where it leads when it is a link.
    /// </summary>
    private static string RealPath(DirectoryInfo folder, string parentReal)
    {
        var direct = Path.Combine(parentReal, folder.Name);
        // A folder that is not a reparse point is placed under its parent's real path without
        // touching the disk again.
        if (!folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return direct;
        }

        try
        {
            // Passing true follows a chain of links to its final target.
            var target = folder.ResolveLinkTarget(true);
            return target is null ? direct : Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.FullName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A link that cannot be resolved is keyed by its own path, so the search carries on
            // instead of failing.
            return direct;
        }
    }

    /// <param name="Path">What the folder is named when listed, which is what a report shows.</param>
    /// <param name="RealPath">Where it really is, so it is listed once, whatever its parent calls it.</param>
    private sealed record PendingFolder(string Path, string RealPath, int Depth, bool Preferred);

    /// <summary>
    /// What is in one folder: its folders, its backup-looking file names, its photos and its zip
    /// files, all read without a second pass, because a search lists thousands of folders and a
    /// second pass over each would double its disk reads.
    /// </summary>
    private sealed class FolderListing
    {
        /// <summary>
        /// IgnoreInaccessible is false, so a folder that cannot be read throws to SearchBelowAsync,
        /// which skips it or, at the root, reports it. Hidden entries are enumerated and filtered
        /// later.
        /// </summary>
        private static readonly EnumerationOptions Options = new()
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.None,
        };

        /// <summary>Files the reader saw.</summary>
        public int FileCount { get; private set; }

        /// <summary>Photos and video files among them.</summary>
        public int Photos { get; private set; }

        /// <summary>Whether a backup's own metadata file is among them.</summary>
        public bool HasBackupMarkers { get; private set; }

        /// <summary>Folders named as pairs of hexadecimal digits, which is how a backup divides its files.</summary>
        private int CodedFolders { get; set; }

        /// <summary>Files named as forty hexadecimal digits, which is how a backup names its files.</summary>
        private int CodedFiles { get; set; }

        /// <summary>Files ending in .zip, by name, so a backup inside one can be told about.</summary>
        public List<string> Zips { get; } = new();

        /// <summary>Whether a DCIM folder is among them.</summary>
        private bool HasCameraFolder { get; set; }

        /// <summary>Folders in the listing, for the walk.</summary>
        public List<DirectoryInfo> Folders { get; } = new();

        /// <summary>Whether the folder holds files that are part of an iPhone backup, whatever it is named.</summary>
        public bool LooksLikeBackupFiles => CodedFolders >= 16 || CodedFiles >= 16;

        /// <summary>Whether the folder holds a DCIM folder or is mostly photos and videos.</summary>
        public bool HoldsPhotos => HasCameraFolder || (Photos > 0 && Photos * 2 >= FileCount);

        /// <summary>Reads the folder once.</summary>
        /// <param name="path">The folder.</param>
        /// <param name="clock">The search's clock.</param>
        /// <param name="limit">The time the search may take.</param>
        /// <param name="cancellationToken">Cancels the search.</param>
        /// <remarks>
        /// Cancellation and the time limit are checked every 1024 entries, so one folder of a great
        /// many entries does not hold the search up. A listing cut short by the time limit is kept.
        /// </remarks>
        public static FolderListing Read(string path, Stopwatch clock, TimeSpan limit, CancellationToken cancellationToken)
        {
            var layout = new FolderListing();
            var seen = 0;

            foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos(@"*", Options))
            {
                // The first check comes at the 1024th entry, so a folder with fewer entries is
                // always read in full.
                if (++seen % 1024 == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (clock.Elapsed >= limit)
                    {
                        // The loop breaks instead of throwing, so the entries seen so far still
                        // count.
                        break;
                    }
                }

                // Entries that are both hidden and system belong to the operating system and are skipped.
                if (entry.Attributes.HasFlag(FileAttributes.Hidden) && entry.Attributes.HasFlag(FileAttributes.System))
                {
                    continue;
                }

                if (entry is DirectoryInfo directory)
                {
                    layout.Folders.Add(directory);
                    // A name of exactly two hex digits, such as "0a" or "FF", counts as a coded
                    // folder.
                    layout.CodedFolders += IsHex(directory.Name, 2) ? 1 : 0;
                    layout.HasCameraFolder |= string.Equals(directory.Name, @"DCIM", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                layout.FileCount++;

                var name = entry.Name;
                layout.HasBackupMarkers |=
                    name.Equals(@"Manifest.db", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(@"Manifest.plist", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(@"Status.plist", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(@"Manifest.mbdb", StringComparison.OrdinalIgnoreCase);
                // Only a name of exactly forty hex digits with no extension counts. Such files are
                // also counted in FileCount.
                layout.CodedFiles += IsHex(name, 40) ? 1 : 0;

                var extension = Path.GetExtension(name);
                if (extension.Equals(@".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // A folder is not a .zip.
                    layout.Zips.Add(name);
                }
                else if (PhotoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                {
                    layout.Photos++;
                }
            }

            // The names are sorted so that the first one, which Explain quotes, does not depend on
            // enumeration order.
            layout.Zips.Sort(StringComparer.CurrentCultureIgnoreCase);
            return layout;
        }

        /// <summary>
        /// Uri.IsHexDigit accepts both upper and lower case letters.
        /// </summary>
        private static bool IsHex(string name, int length) => name.Length == length && name.All(Uri.IsHexDigit);
    }
}
