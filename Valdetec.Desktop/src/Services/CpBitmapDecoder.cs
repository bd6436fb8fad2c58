/*
 * Validates and decodes a raw raster with a trailer into an Avalonia bitmap, returning null
 * whenever the bytes do not match the expected layout. The input is rows of 4-byte pixels, each
 * row padded to a multiple of 64 bytes, then two optional blocks, then a fixed 28-byte footer. The
 * footer holds the two block lengths, the width, the height and a closing magic number. After
 * checking all sizes and the block signatures, TryDecode copies rows as they are at full width, or
 * hands off to ScaleBilinear when a smaller decode width is requested.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Valdetec.Desktop.Services;

internal static class CpBitmapDecoder
{
    private const uint TrailerMagic = 0xDCB5_43A2;
    private const int FooterLength = 28;
    private const int BytesPerPixel = 4;
    private const int RowAlignment = 64;
    private const int MaximumDimension = 8192;
    private const long MaximumPixels = 40_000_000;

    public static Bitmap? TryDecode(
        ReadOnlyMemory<byte> source,
        int? decodeWidth,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ReadOnlySpan<byte> input = source.Span;
        if (input.Length < FooterLength)
            return null;
        ReadOnlySpan<byte> footer = input[^FooterLength..];
        // Offsets 0, 4, 8 and 12 of the footer are the first block length, the second block
        // length, width and height.
        int epaLength = ReadPositiveInt32(footer, 0);
        int paddingLength = ReadPositiveInt32(footer, 4);
        int width = ReadPositiveInt32(footer, 8);
        int height = ReadPositiveInt32(footer, 12);
        // Rejects before any arithmetic; for example 8192×8192 passes the per-side limit but fails
        // the 40,000,000-pixel cap.
        if (BinaryPrimitives.ReadUInt32LittleEndian(footer[24..28]) != TrailerMagic
            || epaLength < 0
            || paddingLength < 0
            || epaLength + paddingLength == 0
            || width <= 0
            || height <= 0
            || width > MaximumDimension
            || height > MaximumDimension
            || (long)width * height > MaximumPixels)
        {
            return null;
        }

        int trailerLength;
        int rowBytes;
        long rasterBytes;
        try
        {
            // Checked arithmetic turns oversized lengths into a null result instead of wrapped
            // values. For width 100, the 400 bytes of pixels round up to 448 bytes per row.
            trailerLength = checked(epaLength + paddingLength + FooterLength);
            rowBytes = Align(checked(width * BytesPerPixel), RowAlignment);
            rasterBytes = checked((long)rowBytes * height);
        }
        catch (OverflowException)
        {
            return null;
        }

        // The sizes must account for every byte: raster, both blocks and footer exactly.
        if (rasterBytes + trailerLength != input.Length)
            return null;
        // The slice excludes the footer, so it spans only the two blocks back to back.
        ReadOnlySpan<byte> trailer = input.Slice(
            checked((int)rasterBytes),
            trailerLength - FooterLength);
        // Each non-empty block must begin with the binary property list signature; the second
        // block starts right after the first.
        if ((epaLength > 0 && !StartsWithBinaryPropertyList(trailer))
            || (paddingLength > 0 && !StartsWithBinaryPropertyList(trailer[epaLength..])))
        {
            return null;
        }

        // A decode width only ever shrinks the image; null, zero, negative, or widths at or above
        // the source width keep full size. For example, 1000×750 with decode width 300 gives
        // 300×225.
        int outputWidth = decodeWidth is > 0 && decodeWidth.Value < width
            ? decodeWidth.Value : width;
        int outputHeight = outputWidth == width
            ? height
            : Math.Max(1, (int)Math.Round(
                height * (outputWidth / (double)width), MidpointRounding.AwayFromZero));
        // Source bytes are written without conversion, so they are read as premultiplied BGRA.
        WriteableBitmap bitmap = new(
            new PixelSize(outputWidth, outputHeight),
            new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using ILockedFramebuffer target = bitmap.Lock();
        if (outputWidth == width)
            CopyRows(input, height, width * BytesPerPixel, rowBytes, target, cancellationToken);
        else
        {
            ScaleBilinear(input, width, height, rowBytes, target,
                outputWidth, outputHeight, cancellationToken);
        }
        return bitmap;
    }

    /// <summary>
    /// Reads a signed little-endian value; TryDecode's range checks reject negatives.
    /// </summary>
    private static int ReadPositiveInt32(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));

    /// <summary>
    /// Rounds up to a power-of-two alignment, for example (400 + 63) &amp; ~63 = 448.
    /// </summary>
    private static int Align(int value, int alignment) =>
        checked((value + alignment - 1) & ~(alignment - 1));

    private static bool StartsWithBinaryPropertyList(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 8 && bytes[..8].SequenceEqual("bplist00"u8);

    private static void CopyRows(
        ReadOnlySpan<byte> source,
        int height,
        int copyBytes,
        int sourceRowBytes,
        ILockedFramebuffer target,
        CancellationToken cancellationToken)
    {
        // Marshal.Copy needs an array, so each span row is staged in this reused buffer.
        // Destination rows are addressed by the framebuffer's own stride, which may differ from
        // the source's.
        var row = new byte[copyBytes];
        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            source.Slice(y * sourceRowBytes, copyBytes).CopyTo(row);
            Marshal.Copy(row, 0, target.Address + y * target.RowBytes, copyBytes);
        }
    }

    private static void ScaleBilinear(
        ReadOnlySpan<byte> source,
        int sourceWidth,
        int sourceHeight,
        int sourceRowBytes,
        ILockedFramebuffer target,
        int outputWidth,
        int outputHeight,
        CancellationToken cancellationToken)
    {
        // One output row buffer is reused for every row and flushed to the framebuffer after each
        // row.
        var output = new byte[checked(outputWidth * BytesPerPixel)];
        // Pixel-centre mapping.
        for (int outputY = 0; outputY < outputHeight; outputY++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // For source height 750 and output height 225, row 0 maps to 1.1667, which gives top
            // 1, bottom 2 and weight 0.1667. The clamps keep the last row and any edge coordinate
            // inside the image.
            double sourceYCoordinate =
                (outputY + 0.5) * sourceHeight / outputHeight - 0.5;
            int top = Math.Clamp((int)Math.Floor(sourceYCoordinate), 0, sourceHeight - 1);
            int bottom = Math.Min(top + 1, sourceHeight - 1);
            double verticalWeight = Math.Clamp(sourceYCoordinate - top, 0, 1);
            for (int outputX = 0; outputX < outputWidth; outputX++)
            {
                double sourceXCoordinate =
                    (outputX + 0.5) * sourceWidth / outputWidth - 0.5;
                int left = Math.Clamp(
                    (int)Math.Floor(sourceXCoordinate), 0, sourceWidth - 1);
                int right = Math.Min(left + 1, sourceWidth - 1);
                double horizontalWeight = Math.Clamp(sourceXCoordinate - left, 0, 1);
                int outputOffset = outputX * BytesPerPixel;
                for (int channel = 0; channel < BytesPerPixel; channel++)
                {
                    // Samples the same channel from the two neighbouring columns in the top and
                    // bottom rows, blends horizontally, then blends vertically.
                    byte ulPixel = source[top * sourceRowBytes + left * BytesPerPixel + channel];
                    byte urPixel = source[top * sourceRowBytes + right * BytesPerPixel + channel];
                    byte lrPixel = source[bottom * sourceRowBytes + left * BytesPerPixel + channel];
                    byte llPixel = source[bottom * sourceRowBytes + right * BytesPerPixel + channel];
                    double topValue = ulPixel
                        + (urPixel - ulPixel) * horizontalWeight;
                    double bottomValue = lrPixel
                        + (llPixel - lrPixel) * horizontalWeight;
                    double value = topValue
                        + (bottomValue - topValue) * verticalWeight;
                    // Rounds halves away from zero and clamps into the byte range.
                    output[outputOffset + channel] = (byte)Math.Clamp(
                        Math.Round(value, MidpointRounding.AwayFromZero), 0, 255);
                }
            }
            Marshal.Copy(
                output, 0, target.Address + outputY * target.RowBytes, output.Length);
        }
    }
}
