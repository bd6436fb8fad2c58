using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Lays a snapshot out as the backup folder it was taken from, file by file from the object
/// store, so tools that read a backup folder can read it.
/// </summary>
public sealed class SealedSnapshotViewService(IBackupLibrary library, IObjectStore objects) : ISealedSnapshotViewService
{
    /// <summary>The domain a snapshot's backup-folder files are kept under.</summary>
    internal const string BackupDomain = "$backup";

    public async Task<SealedSnapshotViewResult> MaterializeAsync(
        SnapshotId id, string destination, IProgress<(long Files, long Bytes)>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(destination);
        _ = await library.GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The snapshot is no longer in the library.");
        // The trailing separator is trimmed so that the containment check below adds exactly one
        // separator, whether or not the destination ended with one.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        Directory.CreateDirectory(root);
        long files = 0, bytes = 0;
        await foreach (var file in library.EnumerateFilesAsync(id, BackupDomain, null, cancellationToken).ConfigureAwait(false))
        {
            var target = Path.GetFullPath(Path.Combine(root, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
            // A relative path containing ".." can resolve outside the root and is rejected.
            // Comparing against root plus a separator also rejects a sibling folder such as
            // "root2" that only shares the prefix.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidDataException("A file of the snapshot names a place outside its folder.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var source = await objects.OpenReadAsync(file.Sha256, cancellationToken).ConfigureAwait(false))
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
            {
                await source.CopyToAsync(output, 1 << 20, cancellationToken).ConfigureAwait(false);
            }

            if (file.ModifiedAt is { } modified)
            {
                File.SetLastWriteTimeUtc(target, modified.UtcDateTime);
            }

            files++;
            // The total adds each record's stated length, not the number of bytes actually copied.
            bytes += file.Length;
            progress?.Report((files, bytes));
        }

        return new SealedSnapshotViewResult(root, id, files, 0, files, bytes);
    }
}
