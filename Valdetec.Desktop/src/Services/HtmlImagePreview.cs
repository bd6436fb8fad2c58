/*
 * Decides whether an image needs a converted preview for an HTML export, and builds that preview.
 * Callers check `Required` by extension or MIME type, then call `TryCreateAsync` to get PNG bytes.
 * `TryCreateAsync` buffers the source stream up to `MaximumInputBytes`, passes the bytes to
 * `ImageDecoder.CreateExportPreviewAsync`, and returns null when the input is oversized, absent or
 * fails to read. `DataUri` embeds the resulting PNG inline.
 */
using System.IO;
using Valdetec.Core.Errors;

namespace Valdetec.Desktop.Services;

/// <summary>Builds PNG preview bytes for images that an HTML export cannot show as they are.</summary>
internal static class HtmlImagePreview
{
    internal const int MaximumInputBytes = 33_554_432;
    internal const string UnavailableText = "Preview unavailable; open the original image in a compatible photo viewer.";

    internal static bool Required(string fileName, string mimeType)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        // MIME parameters after the first ';' are dropped before matching; a null mimeType gives
        // null, which matches no pattern.
        return extension is ".heic" or ".heif" or ".hif" or ".tif" or ".tiff" or ".wxgf"
            || mimeType?.Split(';', 2)[0].Trim().ToLowerInvariant() is "image/heic" or "image/heif" or "image/heic-sequence"
                or "image/heif-sequence" or "image/tiff" or "image/x-wechat-wxgf";
    }

    internal static async Task<byte[]?> TryCreateAsync(
        Func<CancellationToken, Task<Stream?>> openSource, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            await using var source = await openSource(cancellationToken).ConfigureAwait(false);
            // Seekable streams are rejected up front by the bytes remaining after Position; other
            // streams are checked while reading.
            if (source is null || source.CanSeek && source.Length - source.Position > MaximumInputBytes)
                return null;
            using var bounded = new MemoryStream();
            var buffer = new byte[64 * 1024];
            for (;;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = await source.ReadAsync(buffer.AsMemory(0,
                    Math.Min(buffer.Length, MaximumInputBytes - checked((int)bounded.Length) + 1)), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                    return await ImageDecoder.CreateExportPreviewAsync(bounded.ToArray(), cancellationToken)
                        .ConfigureAwait(false);
                if (bounded.Length + read > MaximumInputBytes)
                    return null;
                await bounded.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException)
        {
            // If cancellation caused the failure, this throws instead of reporting the image as
            // unpreviewable.
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
    }

    internal static string DataUri(byte[] png) => "data:image/png;base64," + Convert.ToBase64String(png);
}
