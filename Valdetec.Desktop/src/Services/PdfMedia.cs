using System.Buffers;
using System.Globalization;
using System.IO;
using System.Text;
using Valdetec.Core.Errors;
using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;
using SkiaSharp;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Every picture in the export, decoded once. Rotated for its origin and shrunk past a thousand
/// points - a page is never that wide, and a photograph is the bulk of the report's size. A GIF keeps its
/// first frame.
/// </summary>
internal sealed class PdfPictureCache(string folder, BackupSession? session) : IDisposable
{
    /// <summary>
    /// Also the bound on the longest side of every saved picture: a 4000×3000 photograph is stored
    /// at 1000×750, and one already 1000 or smaller is not enlarged.
    /// </summary>
    private const int LongestSide = 1000;
    /// <summary>
    /// 48 MiB, or 50,331,648 bytes; a longer media stream is treated as unreadable rather than
    /// partly read.
    /// </summary>
    private const int MaximumInputBytes = 48 * 1024 * 1024;

    private readonly string _folder = folder;
    private readonly BackupSession? _session = session;
    private readonly Dictionary<string, PdfPicture?> _made = new(StringComparer.Ordinal);

    public static bool IsPicture(MessageAttachmentContent attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // A declared image MIME type is enough; the extension is consulted only when there is none
        // or it is another type.
        if (attachment.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false) return true;
        return Path.GetExtension(attachment.FileName).ToLowerInvariant() is ".png" or ".jpg" or ".gif" or ".hif"
            or ".tif" or ".bmp" or ".jpeg" or ".webp" or ".heic" or ".heif" or ".tiff" or ".wxgf";
    }

    public async Task<PdfPicture?> GetAsync(
        IMessengerAdapter adapter,
        MessengerMedia media,
        MessageAttachmentContent attachment,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(media);
        // Keyed on the media id alone, so two attachments sharing one media id get one file, and a
        // stored null returns here too.
        if (_made.TryGetValue(media.MediaId, out var cached)) return cached;

        // A picture that cannot be read is remembered as such and never tried again.
        var made = await MakeAsync(adapter, media, attachment, cancellationToken).ConfigureAwait(false);
        _made[media.MediaId] = made;
        return made;
    }

    public static SKImage? Load(string path)
    {
        try
        {
            return SKImage.FromEncodedData(File.ReadAllBytes(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The folder is cleaned when the report is done; a late reload then finds nothing.
            return null;
        }
    }

    private async Task<PdfPicture?> MakeAsync(
        IMessengerAdapter adapter,
        MessengerMedia media,
        MessageAttachmentContent attachment,
        CancellationToken cancellationToken)
    {
        // Any other media state is never opened, and the null is cached like any other failure.
        if (media.State is not (MessengerMediaState.Resolved or MessengerMediaState.CachedPreview)) return null;
        var bytes = await ReadAsync(adapter, media, cancellationToken).ConfigureAwait(false);
        if (bytes is null) return null;

        var (bitmap, keepsAlpha) = Decode(bytes);
        // The export preview conversion is tried only when the bytes could not be decoded directly
        // and the file calls for a preview.
        if (bitmap is null && HtmlImagePreview.Required(attachment.FileName, media.MimeType ?? attachment.MimeType))
        {
            var converted = await ImageDecoder.CreateExportPreviewAsync(bytes, cancellationToken).ConfigureAwait(false);
            if (converted is not null)
            {
                bitmap = Decode(converted).Bitmap;
                // A converted preview is always saved as JPEG, whatever the source's transparency.
                keepsAlpha = false;
            }
        }
        if (bitmap is null) return null;
        using (bitmap)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = keepsAlpha
                ? image.Encode(SKEncodedImageFormat.Png, 100)
                : image.Encode(SKEncodedImageFormat.Jpeg, 82);
            if (encoded is null) return null;
            Directory.CreateDirectory(_folder);
            // Names come from the count of finished lookups, failures included, so the third
            // lookup writes "2.jpg" or "2.png".
            var path = Path.Combine(_folder, _made.Count.ToString(CultureInfo.InvariantCulture)
                + (keepsAlpha ? ".png" : ".jpg"));
            // CreateNew throws if the file exists instead of overwriting it.
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, bufferSize: 64 * 1024, FileOptions.Asynchronous);
            await output.WriteAsync(encoded.ToArray(), cancellationToken).ConfigureAwait(false);
            // The size reported is after shrinking and turning, so the longest side is at most
            // 1000.
            return new PdfPicture(path, bitmap.Width, bitmap.Height);
        }
    }

    private async Task<byte[]?> ReadAsync(
        IMessengerAdapter adapter,
        MessengerMedia media,
        CancellationToken cancellationToken)
    {
        try
        {
            var input = _session is null
                ? await adapter.OpenMediaAsync(media.MediaId, cancellationToken).ConfigureAwait(false)
                : await MessengerPortableExporter.OpenMediaForExportAsync(_session, adapter, media, cancellationToken)
                    .ConfigureAwait(false);
            if (input is null) return null;
            await using (input.ConfigureAwait(false))
            {
                // A seekable stream that is already too long is rejected before any byte is
                // copied.
                if (input.CanSeek && input.Length > MaximumInputBytes) return null;
                using var copy = new MemoryStream();
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // A stream with no length is checked on its running total, so reading stops at
                    // the first chunk that crosses the limit.
                    if (copy.Length + read > MaximumInputBytes) return null;
                    await copy.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
                return copy.ToArray();
            }
        }
        catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException
                                            or NotSupportedException)
        {
            // GetAsync caches this null; a failure raised while cancelling must surface as
            // cancellation, or the picture would be skipped for good.
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
    }

    private static (SKBitmap? Bitmap, bool KeepsAlpha) Decode(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        // An undecodable image, or one with no pixels, is the same as no file.
        if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0) return (null, false);
        // PNG, GIF and WebP can store transparency; other formats are saved as JPEG.
        var keepsAlpha = codec.EncodedFormat is SKEncodedImageFormat.Png or SKEncodedImageFormat.Gif
                or SKEncodedImageFormat.Webp
            && codec.Info.AlphaType != SKAlphaType.Opaque;

        // Decode at reduced size where the format allows it - a thirty kilopixel photograph should not
        // materialise at full size only to be shrunk.
        var scale = Math.Min(1f, LongestSide / (float)System.Math.Max(codec.Info.Width, codec.Info.Height));
        // The codec may return a coarser size than asked for; Shrink brings it to the exact bound.
        var size = scale < 1f ? codec.GetScaledDimensions(scale) : codec.Info.Size;
        // Always decoded as premultiplied RGBA, so Shrink and Orient see one pixel format.
        var info = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var decoded = new SKBitmap(info);
        // A truncated file still gives a picture from the rows the codec managed to decode.
        if (codec.GetPixels(info, decoded.GetPixels()) is not (SKCodecResult.Success
            or SKCodecResult.IncompleteInput))
        {
            decoded.Dispose();
            return (null, false);
        }
        return (Orient(Shrink(decoded), codec.EncodedOrigin), keepsAlpha);
    }

    private static SKBitmap Shrink(SKBitmap bitmap)
    {
        // The codec may only approximate the requested size; scale the decoded pixels down exactly.
        var longest = Math.Max(bitmap.Width, bitmap.Height);
        if (longest <= LongestSide) return bitmap;
        var scale = LongestSide / (float)longest;
        var info = new SKImageInfo(
            Math.Max(1, (int)(bitmap.Width * scale)),
            Math.Max(1, (int)(bitmap.Height * scale)),
            SKColorType.Rgba8888,
            SKAlphaType.Premul);
        // If resizing fails the larger bitmap is kept, and the input is disposed only when a new
        // one replaced it.
        var resized = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)) ?? bitmap;
        if (!ReferenceEquals(resized, bitmap)) bitmap.Dispose();
        return resized;
    }

    // Metadata orientation is not part of the pixel data, and a camera photograph is landscape on disk
    // and portrait as seen. Normalise it into the pixels.
    private static SKBitmap Orient(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        var width = (float)bitmap.Width;
        var height = (float)bitmap.Height;
        // Each matrix maps stored pixels to upright ones; RightTop sends (x, y) to (height - y,
        // x), so a stored 1000×750 becomes 750×1000.
        var matrix = origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, width, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, width, 0, -1, height, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, height, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, height, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, height, -1, 0, width, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, width, 0, 0, 1),
            _ => (SKMatrix?)null,
        };
        // TopLeft and unknown origins need no change, and the input bitmap is returned as is.
        if (matrix is null) return bitmap;

        // These four origins swap width and height.
        var transposed = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var rotated = transposed ? bitmap.Height : bitmap.Width;
        var swapped = transposed ? bitmap.Width : bitmap.Height;
        var oriented = new SKBitmap(new SKImageInfo(rotated, swapped, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(oriented))
        {
            canvas.SetMatrix(matrix.Value);
            canvas.DrawBitmap(bitmap, 0f, 0f);
        }
        // Orient takes ownership of its input: the caller keeps only the returned bitmap.
        bitmap.Dispose();
        return oriented;
    }

    public void Dispose()
    {
        // The temporary folder is removed so a retry starts empty; what cannot be removed is hidden.
        for (var attempt = 0; attempt < 3 && Directory.Exists(_folder); attempt++)
        {
            // Up to three tries, waiting 150, 300 and then 450 ms after a failure.
            try { Directory.Delete(_folder, recursive: true); break; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(150 * (attempt + 1));
            }
        }
        try
        {
            if (Directory.Exists(_folder)) File.SetAttributes(_folder, File.GetAttributes(_folder) | FileAttributes.Hidden);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// One sentence laid out across the primary face and, for a glyph it lacks, a fallback (fallback fonts
/// are opened lazily; a chat that needs none never touches one). Measuring and drawing share the
/// same split, so a wrapped line is never measured and drawn differently.
/// </summary>
internal sealed class PdfTextRuns : IDisposable
{
    private readonly float _size;
    private readonly string[] _languages;
    private readonly Dictionary<int, SKFont> _fallbackByCodePoint = [];
    private readonly Dictionary<string, SKFont> _fontsByFamily = new(StringComparer.Ordinal);
    private readonly List<IDisposable> _owned = [];

    public PdfTextRuns(SKTypeface primary, float size, IReadOnlyList<string> languages)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(languages);
        _size = size;
        // Blank hints are dropped before they reach the font matcher.
        _languages = languages.Where(language => !string.IsNullOrWhiteSpace(language)).ToArray();
        Primary = new SKFont(primary, size);
        // Everything in _owned is disposed with this object, in reverse order of acquisition.
        _owned.Add(Primary);
    }

    public SKFont Primary { get; }

    public static IReadOnlyList<string> LanguagesFor(MessengerAppId app)
    {
        // The operating system's preferred UI language is the first fallback hint; the app's own
        // language follows for apps whose chats are mostly written in it.
        var preferred = CultureInfo.CurrentUICulture.Name;
        string? family = app switch
        {
            MessengerAppId.WeChat or MessengerAppId.QQ => "zh-Hans",
            MessengerAppId.Line => "ja",
            MessengerAppId.KakaoTalk => "ko",
            _ => null,
        };
        return family is null ? [preferred] : [preferred, family];
    }

    /// <summary>Every run this sentence needs, in order.</summary>
    public IReadOnlyList<(string Text, SKFont Font)> Split(string text)
    {
        List<(string, SKFont)> runs = [];
        // No text gives no runs, so Measure returns zero and Draw draws nothing.
        if (string.IsNullOrEmpty(text)) return runs;
        var current = new StringBuilder();
        SKFont? currentFont = null;
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            // The font is chosen on the whole cluster, variation selector included.
            var font = FontFor(element);
            // Variation selectors draw nothing: they are dropped from a cluster, and a cluster left
            // empty adds nothing.
            var visible = element.Length > 1
                ? element.Replace("\uFE0F", string.Empty, StringComparison.Ordinal)
                    .Replace("\uFE0E", string.Empty, StringComparison.Ordinal)
                : element;
            if (visible.Length == 0) continue;
            // A new run starts only when the font changes, so neighbouring clusters in one face
            // share a run.
            if (currentFont is not null && font != currentFont)
            {
                runs.Add((current.ToString(), currentFont));
                current.Clear();
            }
            currentFont = font;
            current.Append(visible);
        }
        if (currentFont is not null && current.Length > 0) runs.Add((current.ToString(), currentFont));
        return runs;
    }

    // Combining marks stay with their base because a grapheme is one text element and is never split
    // between two faces.
    public float Measure(string text)
    {
        var width = 0f;
        foreach (var (run, font) in Split(text)) width += font.MeasureText(run);
        return width;
    }

    public void Draw(SKCanvas canvas, string text, float x, float y, SKPaint paint)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(paint);
        foreach (var (run, font) in Split(text))
        {
            canvas.DrawText(run, x, y, font, paint);
            // Runs are placed end to end by their measured width, matching Measure.
            x += font.MeasureText(run);
        }
    }

    private SKFont FontFor(string element)
    {
        // Only the first code point of a cluster the primary face lacks picks the fallback; an
        // undecodable cluster stays with the primary face.
        if (Primary.ContainsGlyphs(element)
            || Rune.DecodeFromUtf16(element.AsSpan(), out var rune, out _) != OperationStatus.Done)
            return Primary;
        // Misses are cached too: a code point no font covers maps to the primary face, so the font
        // manager is asked once per code point.
        if (_fallbackByCodePoint.TryGetValue(rune.Value, out var known)) return known;
        var font = Primary;
        var typeface = SKFontManager.Default.MatchCharacter(null, Primary.Typeface.FontStyle, _languages, rune.Value);
        if (typeface is not null)
        {
            if (_fontsByFamily.TryGetValue(typeface.FamilyName, out var existing))
            {
                font = existing;
                // A second typeface of a family already held is released at once.
                typeface.Dispose();
            }
            else
            {
                // One font per fallback family, shared by every code point it covers.
                font = new SKFont(typeface, _size);
                _fontsByFamily[typeface.FamilyName] = font;
                _owned.Add(font);
                _owned.Add(typeface);
            }
        }
        _fallbackByCodePoint[rune.Value] = font;
        return font;
    }

    public void Dispose()
    {
        for (var index = _owned.Count - 1; index >= 0; index--) _owned[index].Dispose();
        _owned.Clear();
    }
}
