/*
 * Turns a recorded media reference into a MessengerMedia whose state is Missing, CachedPreview or
 * Resolved, depending on what FindBackupAsync locates in the backup.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class WhatsAppMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    private async Task<MessengerMedia> CompleteMediaAsync(
        MediaReference reference, string mediaId, CancellationToken cancellationToken)
    {
        var (source, preview) = await FindBackupAsync(reference, cancellationToken).ConfigureAwait(false);
        if (source is null)
        {
            return new MessengerMedia(mediaId, MessengerMediaState.Missing, reference.FileName,
                reference.MimeType, reference.ByteLength, null, null,
                "WhatsApp recorded this media, but neither its original nor cached preview is present in the backup.");
        }

        // When only the preview exists, a non-image original (or one with unknown type) is
        // reported with a preview name and image/jpeg. For example, a video is reported that way,
        // while an image keeps its own name and type. A non-positive source size falls back to the
        // referenced length.
        var previewOnly = preview && (reference.MimeType is null ||
            !reference.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
        return new MessengerMedia(mediaId, preview ? MessengerMediaState.CachedPreview : MessengerMediaState.Resolved,
            previewOnly ? PreviewName(reference) : reference.FileName, previewOnly ? "image/jpeg" : reference.MimeType,
            source.Size > 0 ? source.Size : reference.ByteLength, source.Domain, source.RelativePath,
            preview ? "Only WhatsApp's cached preview is present in the backup." : null);
    }
}
