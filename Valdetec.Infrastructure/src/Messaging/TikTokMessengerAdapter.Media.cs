/*
 * Turns a TikTok media id into a MessengerMedia descriptor, checking the in-memory _media cache
 * first and loading from the store on a miss. Both outcomes are marked Unsupported and differ only
 * in file name, MIME type and explanation.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

using System.Linq;

using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Reads TikTok messages and their media references from the local message store.
/// </summary>
internal sealed partial class TikTokMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public async Task<MessengerMedia> GetMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        if (!_media.TryGetValue(mediaId, out var item))
        {
            await LoadMediaAsync(mediaId, cancellationToken).ConfigureAwait(false);
            // The cache is read again after loading; if the id is still absent, item stays null
            // and the not-present descriptor is returned.
            _media.TryGetValue(mediaId, out item);
        }
        // Found items keep their stored name and MIME type but carry no content.
        return item is null
            ? new MessengerMedia(mediaId, MessengerMediaState.Unsupported, "attachment", null,
                null, null, null, "This TikTok media reference is not present in the local message store.")
            : new MessengerMedia(mediaId, MessengerMediaState.Unsupported, item.FileName, item.MimeType,
                null, null, null, "TikTok displays this item from a remote URL recorded in the message. Its bytes are not part of this backup, and Valdetec does not fetch remote content.");
    }


}
