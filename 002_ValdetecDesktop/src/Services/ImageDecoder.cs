using Avalonia.Media.Imaging;
using SkiaSharp;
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
