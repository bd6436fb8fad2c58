using System.Buffers;

namespace Valdetec.Infrastructure.Storage;

/// <summary>
/// Copies and reads files in large blocks.
/// </summary>
internal static class BulkCopy
{
    public const int BlockBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Reads a file from start to end and discards what it reads, so that later reads of it
    /// are served from the page cache. Failures are ignored: this is only an optimisation.
    /// </summary>
    public static async Task ReadAheadAsync(string path, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        try
        {
            // bufferSize 0 skips FileStream's own buffer, since reads are already 4 MiB. The share
            // flags keep writers and deleters of the file from being blocked.
            await using var reader = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 0,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            var block = ArrayPool<byte>.Shared.Rent(BlockBytes);
            try
            {
                while (true)
                {
                    // The pool may hand back a larger array, so reads are capped at BlockBytes.
                    var read = await reader.ReadAsync(block.AsMemory(0, BlockBytes), cancellationToken)
                        .ConfigureAwait(false);
                    if (read <= 0)
                        break;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(block);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            // A missing or replaced file is not an error here - this is only an optimisation.
        }
    }

    public static async Task<long> CopyAsync(
        Stream source,
        Stream destination,
        IProgress<long>? copied = null,
        CancellationToken ct = default,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask>? alsoWrite = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        var block = ArrayPool<byte>.Shared.Rent(BlockBytes);
        try
        {
            long total = 0;
            while (true)
            {
                // ReadAtLeastAsync fills the whole block unless the stream ends, so every block
                // but the last is a full 4 MiB. Zero means end of stream.
                var read = await source.ReadAtLeastAsync(block.AsMemory(0, BlockBytes), BlockBytes, throwOnEndOfStream: false, ct)
                    .ConfigureAwait(false);
                if (read == 0)
                    break;

                await destination.WriteAsync(block.AsMemory(0, read), ct).ConfigureAwait(false);
                // The same bytes into a second stream, while they are still in the buffer - so
                // something can be computed across a copy that is going to be written anyway,
                // instead of reading the result straight back off the disk afterwards.
                if (alsoWrite is not null)
                    await alsoWrite(block.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
                // Reports the running total, not the block size. A 10 MiB copy reports 4 MiB, 8
                // MiB, then 10 MiB, in bytes.
                copied?.Report(total);
            }

            return total;
        }
        finally
        {
            // Copied bytes go back to the shared pool zeroed, so a later renter never sees them.
            ArrayPool<byte>.Shared.Return(block, clearArray: true);
        }
    }
}
