using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// JPEG re-encoding through Windows' imaging codecs, with an optional downscale.
/// </summary>
internal static class JpegCopy
{
    /// <summary>
    /// A decompression-bomb bound: a corrupt header must not become a huge allocation.
    /// </summary>
    private const ulong MaxPixels = 120_000_000;

    /// <summary>
    /// A JPEG read from disk. Null where the codec is unavailable or the file cannot be decoded.
    /// </summary>
    /// <param name="maxEdge">The longer edge limit, or null for the source size.</param>
    public static async Task<byte[]?> FromFileAsync(string path, int? maxEdge, CancellationToken cancellationToken) =>
        await FromBytesAsync(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), maxEdge, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Decode and re-encode an image as JPEG entirely in memory, no temporary file. Null where the codec
    /// is unavailable (before Windows 10 2004) or the bytes cannot be decoded — the caller then writes them as-is.
    /// </summary>
    public static async Task<byte[]?> FromBytesAsync(byte[] bytes, int? maxEdge, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
            return null;
        try
        {
            using var source = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(source))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync().AsTask(cancellationToken).ConfigureAwait(false);
                // Detaching keeps the memory stream open when the writer is disposed.
                writer.DetachStream();
            }
            // Rewind so the decoder reads from the first byte written.
            source.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(source).AsTask(cancellationToken).ConfigureAwait(false);
            // The product is taken in 64 bits so two large dimensions cannot overflow. 12000 by
            // 10000 is exactly the limit and still passes.
            if (decoder.OrientedPixelWidth == 0 || decoder.OrientedPixelHeight == 0 ||
                (ulong)decoder.OrientedPixelWidth * decoder.OrientedPixelHeight > MaxPixels)
            {
                return null;   // a potential decompression bomb: keep it as-is
            }
            var transform = new BitmapTransform();
            // Only ever shrinks, and only by the longer oriented edge. A longer edge of 4000 with
            // a limit of 2000 scales both edges by 0.5, and each edge keeps at least one pixel.
            if (maxEdge is { } limit && (long)Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight) > limit)
            {
                var scale = (double)limit / Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight);
                transform.ScaledWidth = Math.Max(1u, (uint)Math.Round(decoder.PixelWidth * scale));
                transform.ScaledHeight = Math.Max(1u, (uint)Math.Round(decoder.PixelHeight * scale));
            }
            using var bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb)
                .AsTask(cancellationToken).ConfigureAwait(false);
            using var output = new InMemoryRandomAccessStream();
            var options = new BitmapPropertySet
            {
                // Slightly above the encoder default, to avoid visible blockiness.
                { "ImageQuality", new BitmapTypedValue(0.92, Windows.Foundation.PropertyType.Single) },
            };
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output, options)
                .AsTask(cancellationToken).ConfigureAwait(false);
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync().AsTask(cancellationToken).ConfigureAwait(false);
            using (var reader = new DataReader(output.GetInputStreamAt(0)))
            {
                // Output beyond the 32-bit range throws and is caught below as a decode failure.
                var length = checked((uint)output.Size);
                if (await reader.LoadAsync(length).AsTask(cancellationToken).ConfigureAwait(false) != length)
                {
                    return null;
                }
                // The caller's array is replaced only on success. Every failure path returns null.
                bytes = new byte[(int)length];
                reader.ReadBytes(bytes);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // A failure caused by cancellation surfaces as cancellation rather than as an
            // undecodable image.
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
        return bytes;
    }
}
