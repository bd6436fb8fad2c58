/*
 * Streams every conversation's timeline as search documents, and turns a media id back into a file
 * name and MIME type read from its store. Enumeration asks GetTimelineAsync for up to 250 events
 * at a time per conversation and follows each page's Next cursor until it is null. LoadMediaAsync
 * parses the id, reads one content value under the store's gate, and caches the result in _media
 * when the parsed content has a URL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class TikTokMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (ConversationEntry conversation in _conversations)
        {
            MessengerCursor? cursor = null;
            do
            {
                MessengerPage<TimelineEvent> page = await GetTimelineAsync(conversation.Id, cursor, 250, cancellationToken).ConfigureAwait(false);
                foreach (TimelineEvent item in page.Items)
                {
                    yield return MessengerReaderSupport.ToSearchDocument(item);
                }

                cursor = page.Next;
            }
            while (cursor is not null);
        }
    }

    private async Task LoadMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        // Expected form is "tiktok:index:rowid:x"; the fourth part is never checked.
        // NumberStyles.None rejects a sign, so the index is never negative, and any malformed id
        // returns without touching _media.
        string[] parts = mediaId.Split(':', StringSplitOptions.None);
        if (parts.Length != 4
            || !string.Equals(parts[0], "tiktok", StringComparison.Ordinal)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int storeIndex)
            || storeIndex >= _stores.Count
            || !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long rowId))
        {
            return;
        }

        var store = _stores[storeIndex];
        string? content;
        // The gate is held only while the store's connection is in use, and the finally releases
        // it even on cancellation or a query error.
        await store.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using (SqliteCommand command = store.Database.Connection.CreateCommand())
            {
                // Table and column names are quoted identifiers, while the row id is bound as a
                // parameter.
                command.CommandText = $"SELECT {MessengerReaderSupport.Quote(store.Columns.Content)} FROM {MessengerReaderSupport.Quote(store.Columns.Table)} WHERE rowid = $row;";
                command.Parameters.AddWithValue("$row", rowId);
                // A missing row or a non-string value gives null content.
                content = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
            }
        }
        finally
        {
            store.Gate.Release();
        }

        ParsedContent parsed = ParseContent(content);
        if (parsed.Url != null)
        {
            string fileName = UrlFileName(parsed.Url, parsed.DisplayName);
            // Loading the same id again overwrites its cached entry.
            _media[mediaId] = new TikTokMedia(fileName, MessengerReaderSupport.MimeFromName(fileName));
        }
    }
}
