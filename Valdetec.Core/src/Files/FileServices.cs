using Valdetec.Core.Catalog;
using Valdetec.Core.Manifest;

namespace Valdetec.Core.Files;

/// <summary>Reads the stored contents of a backup's files, decrypting them where the backup is encrypted.</summary>
public interface IBackupFileSystem
{
    Task<Stream> OpenReadAsync(BackupEntry entry, CancellationToken cancellationToken);

    Task<Stream> OpenReadAsync(FileId id, CancellationToken cancellationToken);

    /// <summary>The path of a file's stored copy in the backup folder, or null when it has none.</summary>
    string? GetBlobPath(FileId id);

    Task<BlobStatus> GetBlobStatusAsync(FileId id, CancellationToken cancellationToken);

    /// <summary>A file's whole contents, read into memory.</summary>
    async Task<byte[]> ReadAllBytesAsync(BackupEntry entry, CancellationToken cancellationToken)
    {
        await using var stream = await OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer.ToArray();
    }
}

/// <summary>Copies chosen files out of a backup.</summary>
public interface IExtractionService
{
    /// <summary>Counts what a request would write, without writing.</summary>
    Task<ExtractionPlan> PlanAsync(ExtractionRequest request, CancellationToken cancellationToken);

    Task<ExtractionReport> ExtractAsync(
        ExtractionRequest request, IProgress<ExtractionProgress>? progress, CancellationToken cancellationToken);
}
