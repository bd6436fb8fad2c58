using Avalonia.Media.Imaging;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Reads small pictures out of the open backup: Photos thumbnails, the phone's own previews and
/// the Lock Screen picture. A file that is missing, too large or not a picture gives null.
/// </summary>
public sealed class ThumbnailLoader
{
    /// <summary>A thumbnail larger than this is not a thumbnail, and is not read.</summary>
    private const long MaximumThumbnailBytes = 8L * 1024 * 1024;

    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    private readonly IImageDecoder _decoder;

    public ThumbnailLoader(IBackupCatalog catalog, IBackupFileSystem files, IImageDecoder? platformDecoder)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        _catalog = catalog;
        _files = files;
        _decoder = platformDecoder ?? ImageDecoder.Default;
    }

    /// <summary>The picture at a path in a domain, decoded to the width asked for.</summary>
    public Task<Bitmap?> LoadAsync(string domain, string? relativePath, CancellationToken cancellationToken, int? decodeWidth = null) =>
        LoadBoundedAsync(domain, relativePath, MaximumThumbnailBytes, cancellationToken, decodeWidth);

    /// <summary>As <see cref="LoadAsync"/>, for a file no larger than <paramref name="maximumBytes"/>.</summary>
    public async Task<Bitmap?> LoadBoundedAsync(string domain, string? relativePath, long maximumBytes,
        CancellationToken cancellationToken, int? decodeWidth = null)
    {
        if (string.IsNullOrEmpty(relativePath))
        {
            return null;
        }

        BackupEntry? entry = await _catalog.FindAsync(domain, relativePath, cancellationToken).ConfigureAwait(false);
        return await DecodeAsync(entry, maximumBytes, decodeWidth, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The preview the phone made of a photo, found by the photo's file name.</summary>
    public async Task<Bitmap?> LoadPhonePreviewAsync(string fileName, CancellationToken cancellationToken, int? decodeWidth = null)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        BackupEntry? entry = await PhoneThumbnailLocator.FindAsync(_catalog, fileName, cancellationToken).ConfigureAwait(false);
        return await DecodeAsync(entry, MaximumThumbnailBytes, decodeWidth, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Bitmap?> DecodeAsync(BackupEntry? entry, long maximumBytes, int? decodeWidth, CancellationToken cancellationToken)
    {
        if (entry is null || entry.Size > maximumBytes)
        {
            return null;
        }

        byte[] bytes;
        await using (Stream source = await _files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false))
        {
            using MemoryStream buffer = new();
            await source.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            bytes = buffer.ToArray();
        }

        // The Lock Screen picture is kept in the phone's own raw format, which no image library reads.
        return entry.Name.EndsWith(".cpbitmap", StringComparison.OrdinalIgnoreCase)
            ? CpBitmapDecoder.TryDecode(bytes, decodeWidth, cancellationToken)
            : await _decoder.DecodeAsync(entry.Name, bytes, decodeWidth, cancellationToken).ConfigureAwait(false);
    }
}
