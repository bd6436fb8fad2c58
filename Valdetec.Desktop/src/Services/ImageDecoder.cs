using Avalonia.Media.Imaging;
using SkiaSharp;
using Valdetec.Core.Files;
using Valdetec.Core.Catalog;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Decodes pictures with the formats the drawing library reads (JPEG, PNG, GIF, BMP, WebP…).
/// HEIF has no decoder in this build: the library reads none, and Windows' own HEIF codec is
/// reached only through Windows Runtime APIs this build does not call, so HEIC photos show through
/// the phone's own previews and are saved with their original bytes.
/// </summary>
public sealed class ImageDecoder : IImageDecoder
{
    public static ImageDecoder Default { get; } = new();

    /// <summary>Whether HEIC photos can be decoded here.</summary>
    public static bool IsHeifCodecAvailable => false;

    /// <summary>Whether HEIC photos can be written here.</summary>
    public static bool IsHeifEncoderAvailable => false;

    private ImageDecoder()
    {
    }

    public Task<Bitmap?> DecodeAsync(string fileName, ReadOnlyMemory<byte> bytes, int? decodeWidth,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Decode(bytes, decodeWidth, cancellationToken), cancellationToken);

    /// <summary>
    /// PNG bytes of a picture an export cannot show as it is; null when it is not one this
    /// build can read.
    /// </summary>
    public static Task<byte[]?> CreateExportPreviewAsync(byte[] bytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var bitmap = SKBitmap.Decode(bytes);
            if (bitmap is null)
                return null;
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
            return encoded?.ToArray();
        }, cancellationToken);
    }

    /// <summary>Whether a picture of this name is one this build can read.</summary>
    public static bool CanDecode(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp"
        || (IsHeifCodecAvailable && Path.GetExtension(fileName).ToLowerInvariant() is ".heic" or ".heif" or ".hif");

    /// <summary>A JPEG of the picture no larger than <paramref name="maxEdge"/> on its longer side; null when it cannot be read.</summary>
    public static byte[]? TryRenderThumbnail(byte[] bytes, string fileName, int maxEdge) =>
        CanDecode(fileName) ? Jpeg(bytes, maxEdge) : null;

    /// <summary>
    /// Writes a JPEG copy of a backup picture to <paramref name="path"/> (full size when
    /// <paramref name="maxEdge"/> is 0), at most as many at once as <paramref name="gate"/> lets in;
    /// returns its length, or null when the picture cannot be read.
    /// </summary>
    public static async Task<long?> TryConvertToJpegAsync(IBackupFileSystem files, BackupEntry entry, string path, int maxEdge,
        SemaphoreSlim gate, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var jpeg = Jpeg(await files.ReadAllBytesAsync(entry, cancellationToken).ConfigureAwait(false), maxEdge);
            if (jpeg is null)
                return null;
            await ExportAll.ExportFiles.WriteBytesAsync(path, jpeg, entry.Modified, cancellationToken).ConfigureAwait(false);
            return jpeg.Length;
        }
        finally
        {
            gate.Release();
        }
    }

    private static byte[]? Jpeg(byte[] bytes, int maxEdge)
    {
        using var bitmap = SKBitmap.Decode(bytes);
        if (bitmap is null)
            return null;
        var scale = maxEdge > 0 ? Math.Min(1d, (double)maxEdge / Math.Max(bitmap.Width, bitmap.Height)) : 1d;
        using var sized = scale < 1
            ? bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))), SKSamplingOptions.Default)
            : bitmap.Copy();
        using var image = SKImage.FromBitmap(sized);
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        return encoded?.ToArray();
    }

    private static Bitmap? Decode(ReadOnlyMemory<byte> bytes, int? decodeWidth, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (var probe = SKCodec.Create(new SKMemoryStream(bytes.ToArray())))
        {
            // Without a codec the bytes are no picture this build reads.
            if (probe is null)
                return null;
        }

        using var stream = new MemoryStream(bytes.ToArray(), writable: false);
        try
        {
            return decodeWidth is { } width and > 0
                ? Bitmap.DecodeToWidth(stream, width, BitmapInterpolationMode.HighQuality)
                : new Bitmap(stream);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
}
