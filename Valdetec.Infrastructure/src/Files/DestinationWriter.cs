using System.Security.Cryptography;
using Valdetec.Core.Files;

namespace Valdetec.Infrastructure.Files;

/// <summary>What writing one file did at its destination.</summary>
public enum WriteOutcome
{
    Written,
    Skipped,
    Renamed,
    Overwritten,
}

/// <summary>How the written bytes were checked.</summary>
public enum WriteVerification
{
    None,
    ReadBack,
    ReadBackFromCache,
}

/// <summary>
/// Writes one file to its destination: into a temporary name beside it first, so a failed write
/// never leaves a partial file under the final name, then moved into place.
/// </summary>
internal static class DestinationWriter
{
    private const int BufferSize = 1 << 20;

    /// <summary>"photo.jpg" with suffix 2 reads "photo (2).jpg".</summary>
    public static string NumberedName(string destination, int suffix)
    {
        var folder = Path.GetDirectoryName(destination) ?? string.Empty;
        return Path.Combine(folder, Path.GetFileNameWithoutExtension(destination) + " (" + suffix + ")" + Path.GetExtension(destination));
    }

    public static async Task<WriteResult> WriteAsync(
        Stream source,
        string destination,
        CollisionPolicy collision,
        DateTimeOffset? modified,
        bool verify,
        Action<string>? beforeReadBack,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrEmpty(destination);

        var outcome = WriteOutcome.Written;
        if (File.Exists(destination))
        {
            if (collision == CollisionPolicy.Skip)
            {
                return new WriteResult(WriteOutcome.Skipped, destination, 0, WriteVerification.None, new FileInfo(destination).Length);
            }

            var suffix = 2;
            var candidate = NumberedName(destination, suffix);
            while (File.Exists(candidate))
            {
                candidate = NumberedName(destination, ++suffix);
            }

            destination = candidate;
            outcome = WriteOutcome.Renamed;
        }

        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N")[..8] + ".partial");
        byte[] written;
        long length = 0;
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, FileOptions.Asynchronous))
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    length += read;
                }

                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            written = hash.GetHashAndReset();
            if (modified is { } time)
            {
                File.SetLastWriteTimeUtc(temporary, time.UtcDateTime);
            }

            // Another writer may have taken the name meanwhile; the move then fails rather than replace it.
            File.Move(temporary, destination, overwrite: false);
        }
        catch
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The partial file has a hidden name and is left for the user's own cleanup.
            }

            throw;
        }

        if (!verify)
        {
            return new WriteResult(outcome, destination, length, WriteVerification.None);
        }

        beforeReadBack?.Invoke(destination);
        await using (var check = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            var readBack = await SHA256.HashDataAsync(check, cancellationToken).ConfigureAwait(false);
            if (!readBack.AsSpan().SequenceEqual(written))
            {
                throw new IOException("The file written to '" + destination + "' does not read back as it was written.");
            }
        }

        // The read follows the write at once, so it may have been answered from the system's cache.
        return new WriteResult(outcome, destination, length, WriteVerification.ReadBackFromCache);
    }
}
