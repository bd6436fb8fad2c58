/*
 * Compares two snapshots by walking both file listings in step, matching entries on domain and
 * then relative path in ordinal order, and yielding added, removed, changed or unchanged results.
 * The merge requires each listing from the library to arrive sorted by that same key; otherwise
 * matching files can be reported as separate removals and additions. SummarizeAsync tallies the
 * streamed differences and the net byte change, checking an optional cache before the walk and
 * storing the result after it.
 */
using System.Runtime.CompilerServices;
using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>Compares two snapshots by walking their file listings side by side.</summary>
public sealed class BackupComparisonService : IBackupComparisonService
{
    private readonly IBackupLibrary _library;
    /// <summary>
    /// Optional; when null, every summary call walks both listings in full.
    /// </summary>
    private readonly IBackupComparisonSummaryCache? _cache;

    public BackupComparisonService(IBackupLibrary library, IBackupComparisonSummaryCache? cache = null)
    {
        _library = library;
        _cache = cache;
    }

    public async Task<BackupComparisonSummary> SummarizeAsync(SnapshotId left, SnapshotId right, CancellationToken cancellationToken)
    {
        if (_cache is not null)
        {
            BackupComparisonSummary? cached = await _cache.GetAsync(left, right, cancellationToken)
                .ConfigureAwait(false);
            if (cached is not null)
            {
                return cached;
            }
        }
        // sizeDelta is right-side bytes minus left-side bytes, so it is negative when the right
        // snapshot is smaller.
        long added = 0, removed = 0, changed = 0, unchanged = 0, sizeDelta = 0;
        // Unchanged entries are requested so they can be counted too.
        await foreach (BackupDifference difference in EnumerateAsync(left, right, includeUnchanged: true, cancellationToken).ConfigureAwait(false))
        {
            switch (difference.Kind)
            {
                case BackupDifferenceKind.Added: added++; break;
                case BackupDifferenceKind.Removed: removed++; break;
                case BackupDifferenceKind.Changed: changed++; break;
                case BackupDifferenceKind.Unchanged: unchanged++; break;
                default: throw new InvalidOperationException("Unknown comparison result.");
            }
            // A missing length counts as 0. A file changed from 100 to 150 bytes adds 50, and a
            // removed 20-byte file subtracts 20. The checked context throws OverflowException
            // instead of wrapping.
            sizeDelta = checked(sizeDelta + (difference.RightLength ?? 0) - (difference.LeftLength ?? 0));
        }
        BackupComparisonSummary summary = new(left, right, added, removed, changed, unchanged, sizeDelta);
        // Only complete summaries are cached; a cancelled enumeration above
        // never reaches this point.
        if (_cache is not null)
        {
            await _cache.StoreAsync(summary, cancellationToken).ConfigureAwait(false);
        }
        return summary;
    }

    /// <summary>
    /// The attribute lets a token supplied through WithCancellation reach this method as well.
    /// </summary>
    public async IAsyncEnumerable<BackupDifference> EnumerateAsync(SnapshotId left, SnapshotId right, bool includeUnchanged, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using IAsyncEnumerator<SnapshotObjectReference> leftEnumerator = _library.EnumerateFilesAsync(left, cancellationToken: cancellationToken).GetAsyncEnumerator(cancellationToken);
        await using IAsyncEnumerator<SnapshotObjectReference> rightEnumerator = _library.EnumerateFilesAsync(right, cancellationToken: cancellationToken).GetAsyncEnumerator(cancellationToken);
        // Primes both enumerators. If one snapshot is empty, every entry of the other is reported
        // as added or removed.
        bool hasLeft = await leftEnumerator.MoveNextAsync().ConfigureAwait(false);
        bool hasRight = await rightEnumerator.MoveNextAsync().ConfigureAwait(false);
        while (hasLeft || hasRight)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!hasLeft)
            {
                yield return Added(rightEnumerator.Current);
                hasRight = await rightEnumerator.MoveNextAsync().ConfigureAwait(false);
                continue;
            }

            if (!hasRight)
            {
                yield return Removed(leftEnumerator.Current);
                hasLeft = await leftEnumerator.MoveNextAsync().ConfigureAwait(false);
                continue;
            }

            // A negative result means the left key sorts first and cannot appear later on the
            // right, so it is removed. For example, left "a" against right "b" yields removal of
            // "a" and advances only the left side.
            int comparison = CompareKey(leftEnumerator.Current, rightEnumerator.Current);
            if (comparison < 0)
            {
                yield return Removed(leftEnumerator.Current);
                hasLeft = await leftEnumerator.MoveNextAsync().ConfigureAwait(false);
            }
            else if (comparison > 0)
            {
                yield return Added(rightEnumerator.Current);
                hasRight = await rightEnumerator.MoveNextAsync().ConfigureAwait(false);
            }
            else
            {
                // Only the hashes decide identity, and letter case in the hash text is ignored.
                // Lengths are reported but not compared.
                bool identical = string.Equals(leftEnumerator.Current.Sha256, rightEnumerator.Current.Sha256, StringComparison.OrdinalIgnoreCase);
                // Skipping still advances both sides, keeping the pair aligned.
                if (identical && !includeUnchanged)
                {
                    hasLeft = await leftEnumerator.MoveNextAsync().ConfigureAwait(false);
                    hasRight = await rightEnumerator.MoveNextAsync().ConfigureAwait(false);
                    continue;
                }

                SnapshotObjectReference leftFile = leftEnumerator.Current, rightFile = rightEnumerator.Current;
                // Domain and path come from the left entry; they equal the right's because the
                // keys compared equal.
                yield return new BackupDifference(leftFile.Domain, leftFile.RelativePath, identical ? BackupDifferenceKind.Unchanged : BackupDifferenceKind.Changed, leftFile.Sha256, rightFile.Sha256, leftFile.Length, rightFile.Length);
                hasLeft = await leftEnumerator.MoveNextAsync().ConfigureAwait(false);
                hasRight = await rightEnumerator.MoveNextAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Orders by domain first, then path, both ordinal. This must match the order in which the
    /// library lists files.
    /// </summary>
    private static int CompareKey(SnapshotObjectReference left, SnapshotObjectReference right)
    {
        int comparison = string.CompareOrdinal(left.Domain, right.Domain);
        return comparison == 0 ? string.CompareOrdinal(left.RelativePath, right.RelativePath) : comparison;
    }

    /// <summary>
    /// Added entries carry no left hash or length, and removed entries carry no right ones; the
    /// summary treats those null lengths as 0.
    /// </summary>
    private static BackupDifference Added(SnapshotObjectReference file) => new(file.Domain, file.RelativePath, BackupDifferenceKind.Added, null, file.Sha256, null, file.Length);
    private static BackupDifference Removed(SnapshotObjectReference file) => new(file.Domain, file.RelativePath, BackupDifferenceKind.Removed, file.Sha256, null, file.Length, null);
}
