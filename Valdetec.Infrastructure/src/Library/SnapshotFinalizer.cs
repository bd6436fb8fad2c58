/*
 * Finalizes a backup snapshot from a source directory. FinalizeAsync hands the local async
 * iterator EnumerateFilesAsync to the library's registration call, which consumes it, and the
 * iterator stores or reuses each file's content in the object store and yields one reference per
 * file. When the library also implements ISnapshotReuseCatalog, LoadPreviousAsync loads the latest
 * snapshot from the same device and source root. Files whose length and fine-grained timestamp
 * match that snapshot are then reused without being read. The byte counters are shared with the
 * iterator and are only complete once registration has finished, after which the snapshot is
 * reread from the catalog.
 */
using Valdetec.Core;
using Valdetec.Core.Library;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Valdetec.Infrastructure.Library;

public sealed class SnapshotFinalizer : ISnapshotFinalizer
{
    private readonly IBackupLibrary _library;
    private readonly IObjectStore _objects;
    /// <summary>
    /// Every file reference yielded here carries this domain, and LoadPreviousAsync keeps only
    /// previous entries in it.
    /// </summary>
    private const string BackupDomain = "$backup";

    public SnapshotFinalizer(IBackupLibrary library, IObjectStore objects)
    {
        _library = library;
        _objects = objects;
    }

    public async Task<SnapshotFinalizationResult> FinalizeAsync(
        SnapshotFinalizationRequest request,
        IProgress<(long Files, long Bytes)>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Resolved once, so the same absolute root is used for relative paths, for the
        // previous-snapshot lookup and as the registration's SourceLocation.
        var sourceRoot = Path.GetFullPath(request.SourceDirectory);
        if (!Directory.Exists(sourceRoot))
            throw new DirectoryNotFoundException(sourceRoot);

        // Reuse is optional: without this interface there is no previous snapshot and no length
        // set, so every file is simply uploaded with PutAsync.
        var reuse = _library as ISnapshotReuseCatalog;
        var (previousId, previousFiles) = reuse is null
            ? (null, null)
            : await LoadPreviousAsync(reuse, request.Registration.DeviceId, sourceRoot, cancellationToken).ConfigureAwait(false);
        // Known object lengths let a file whose length has never been stored skip hashing, since
        // no existing object can match it.
        var storedLengths = reuse is null
            ? null
            : await reuse.ListObjectLengthsAsync(cancellationToken).ConfigureAwait(false);
        long files = 0, bytes = 0, readBytes = 0, newBytes = 0, reusedBytes = 0, unchangedBytes = 0;
        // A quarantined registration stays quarantined, and any other state becomes Sealed.
        var state = request.Registration.State == SnapshotState.Quarantined
            ? SnapshotState.Quarantined
            : SnapshotState.Sealed;
        var registration = request.Registration with { State = state, SourceLocation = sourceRoot };
        // A snapshot is registered as built on a base only when the previous snapshot had at least
        // one backup-domain file.
        if (reuse is not null && previousId is { } baseId)
        {
            await reuse.RegisterSnapshotBuiltOnAsync(
                registration,
                EnumerateFilesAsync(cancellationToken),
                baseId,
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _library.RegisterSnapshotAsync(
                registration,
                EnumerateFilesAsync(cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        // The counters are read only after registration has awaited, by which point it has driven
        // the iterator that updates them.
        var finalized = await _library.GetSnapshotAsync(registration.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The finalized snapshot was not published to the catalog.");
        return new SnapshotFinalizationResult(finalized, readBytes, newBytes, reusedBytes, unchangedBytes);

        // Walks the tree depth-first with an explicit stack and yields one reference per regular
        // file, updating the shared counters and progress as it goes.
        async IAsyncEnumerable<SnapshotObjectReference> EnumerateFilesAsync(
            [EnumeratorCancellation] CancellationToken token = default)
        {
            var directories = new Stack<string>();
            directories.Push(sourceRoot);
            while (directories.TryPop(out var directory))
            {
                token.ThrowIfCancellationRequested();
                var directoryInfo = new DirectoryInfo(directory);
                // The root is checked here too, so a source directory that is itself a reparse
                // point aborts the whole finalization.
                if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException(
                        $"Snapshot import cannot follow reparse point '{directoryInfo.FullName}'.");
                }
                // Children are only pushed here and are checked for reparse points when popped.
                foreach (var child in Directory.EnumerateDirectories(directory))
                    directories.Push(child);
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    token.ThrowIfCancellationRequested();
                    var info = new FileInfo(file);
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new InvalidDataException(
                            $"Snapshot import cannot follow reparse point '{info.FullName}'.");
                    }
                    // Paths are normalized to '/' so they match the keys of the previous
                    // snapshot's dictionary.
                    var relative = Path.GetRelativePath(sourceRoot, file).Replace(Path.DirectorySeparatorChar, '/');
                    ValidateRelativePath(relative);
                    var length = info.Length;
                    var modified = info.LastWriteTimeUtc;
                    // Metadata-only reuse needs an equal length, equal UTC ticks, a sub-second
                    // timestamp component, and the previous object still on disk with that length.
                    // If any check fails, the file is read.
                    if (previousFiles is not null
                        && previousFiles.TryGetValue(relative, out var previous)
                        && previous.Length == length
                        && previous.ModifiedAt?.UtcTicks == modified.Ticks
                        && HasFineLastWriteTime(modified)
                        && IsStored(previous.Sha256, previous.Length))
                    {
                        files++;
                        bytes += length;
                        reusedBytes += length;
                        unchangedBytes += length;
                        progress?.Report((files, bytes));
                        // The previous reference is yielded unchanged, including its hash and
                        // modification time.
                        yield return previous;
                        continue;
                    }
                    StoredObject stored;
                    await using (var source = new FileStream(
                        file,
                        new FileStreamOptions
                        {
                            Mode = FileMode.Open,
                            Access = FileAccess.Read,
                            Share = FileShare.Read,
                            BufferSize = 1 << 20,
                            Options = FileOptions.Asynchronous | FileOptions.SequentialScan
                        }))
                    {
                        // Hash-first path: the file is hashed, and only if no object with that
                        // hash exists is it rewound and uploaded. That file is read twice, and
                        // readBytes counts both passes.
                        if (storedLengths is null || storedLengths.Contains(length))
                        {
                            var hash = await SHA256.HashDataAsync(source, token).ConfigureAwait(false);
                            var hashHex = Convert.ToHexStringLower(hash);
                            var knownSize = source.Position;
                            readBytes += knownSize;
                            if (FindStored(hashHex, knownSize) is { } reused)
                            {
                                stored = reused;
                            }
                            else
                            {
                                source.Position = 0;
                                stored = await _objects.PutAsync(source, token).ConfigureAwait(false);
                                readBytes += stored.Length;
                                // A mismatch between the first hash pass and the upload means the
                                // content changed between the two reads.
                                if (!string.Equals(stored.Sha256, hashHex, StringComparison.OrdinalIgnoreCase)
                                    || stored.Length != knownSize)
                                {
                                    throw new IOException(
                                        $"Source file changed while it was being finalized: {relative}");
                                }
                            }
                        }
                        else
                        {
                            // With an unseen length, no stored object can match, so the file is
                            // uploaded directly in one pass.
                            stored = await _objects.PutAsync(source, token).ConfigureAwait(false);
                            readBytes += stored.Length;
                        }
                    }
                    // Rereading the metadata after the copy detects writes during the copy. For
                    // example, a file that grew from 10 to 12 bytes fails on the length check.
                    info.Refresh();
                    if (info.Length != length || info.LastWriteTimeUtc != modified
                        || stored.Length != length)
                    {
                        throw new IOException(
                            $"Source file changed while it was being finalized: {relative}");
                    }
                    files++;
                    bytes += stored.Length;
                    if (stored.AlreadyExisted)
                    {
                        reusedBytes += stored.Length;
                    }
                    else
                    {
                        newBytes += stored.Length;
                        // Recording the new length means a later file of the same length in this
                        // run takes the hash-first path and can be deduplicated against this one.
                        storedLengths?.Add(stored.Length);
                    }
                    progress?.Report((files, bytes));
                    yield return new SnapshotObjectReference(
                        BackupDomain, relative, stored.Sha256, stored.Length, info.LastWriteTimeUtc);
                }
            }

        }

        static bool HasFineLastWriteTime(DateTime lastWriteTimeUtc)
        {
            // Common NTFS/APFS-era sources expose seven decimal places. A zero ten-millionth
            // component is exactly a one-second coarse FAT timestamp; such entries are verified by
            // content and never trusted by metadata alone.
            return (lastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond) != 0;
        }

        bool IsStored(string sha256, long length)
        {
            // Checks only that the object's physical file exists with the expected length. The
            // content is not rehashed.
            return _objects.TryGetPhysicalPath(sha256, out var path)
                && path is not null
                && new FileInfo(path) is { Exists: true } info
                && info.Length == length;
        }

        StoredObject? FindStored(string sha256, long length)
        {
            // Null means the hash is not stored, so the caller uploads the file.
            if (!_objects.TryGetPhysicalPath(sha256, out var path) || path is null)
                return null;
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            // The same hash with a different length is treated as corrupt storage rather than as a
            // missing object.
            if (info.Length != length)
                throw new InvalidDataException($"Object {sha256} has a conflicting stored length.");
            return new StoredObject(sha256, length, path, true);
        }
    }

    private async Task<(SnapshotId? SnapshotId, Dictionary<string, SnapshotObjectReference>? Files)> LoadPreviousAsync(ISnapshotReuseCatalog reuse, string deviceId, string sourceRoot, CancellationToken cancellationToken)
    {
        // The latest snapshot is looked up by both device and absolute source root, so other
        // sources never serve as a base.
        var previousId = await reuse.FindLatestFromSourceAsync(deviceId, sourceRoot, cancellationToken).ConfigureAwait(false);
        if (previousId is not { } id)
            return (null, null);
        // Ordinal keys keep case-differing paths distinct. If a relative path repeats, the last
        // entry wins.
        var files = new Dictionary<string, SnapshotObjectReference>(StringComparer.Ordinal);
        await foreach (var item in _library.EnumerateFilesAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            if (string.Equals(item.Domain, BackupDomain, StringComparison.Ordinal))
                files[item.RelativePath] = item;
        }
        // An empty previous snapshot is reported as none, so FinalizeAsync registers without a
        // base.
        return files.Count == 0 ? (null, null) : (id, files);
    }

    private static void ValidateRelativePath(string relativePath)
    {
        // Rejects rooted paths, empty segments such as in "a//b", "." and ".." segments, and any
        // colon, such as a "C:" drive prefix.
        if (Path.IsPathRooted(relativePath)
            || relativePath.Split('/').Any(part => part is "" or "." or "..")
            || relativePath.Contains(':', StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Unsafe snapshot path: {relativePath}");
        }
    }
}
