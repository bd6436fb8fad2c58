/*
 * Finds Xiaohongshu direct-message databases in a backup, turns the usable ones into an indexed
 * adapter, and exports one conversation's messages. DiscoverAsync opens each matching
 * PrivateMessage.db, resolves its column layout, and keeps recognized databases as stores. It then
 * builds the adapter's index, mapping each failure to a not-backed-up, damaged or new-schema
 * result. Opened stores are disposed unless discovery ends Ready, after which the adapter holds
 * them. EnumerateExportAsync pages through the timeline once to collect cursors, then replays
 * those pages backwards.
 */
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Reads Xiaohongshu's PrivateMessage.db direct-message store.
/// </summary>
internal sealed partial class XiaohongshuMessengerAdapter : IMessengerAdapter
{
    internal static async Task<MessengerStoreDiscovery> DiscoverAsync(
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        MessengerProtectedDatabaseMaterializer databases,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(containers);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(databases);
        var files = await MessengerReaderSupport.FindFilesAsync(catalog, containers, "PrivateMessage.db", static entry => StorePath().IsMatch(entry.RelativePath), 8, cancellationToken).ConfigureAwait(false);
        // No matching file means the store was not backed up, which is reported apart from a
        // damaged or unrecognized store.
        if (files.Entries.Count == 0) return MessengerStoreDiscovery.StoreNotBackedUp("Xiaohongshu's app container is present, but no direct-message store (PrivateMessage.db) is included in this backup. Xiaohongshu keeps messages on its servers, so this does not mean the account has no messages. All included files remain available in File System.");
        var stores = new List<XiaohongshuStore>();
        var problems = new List<string>(); string? schema = null; long unknown = 0; var damaged = false; var ready = false;
        try
        {
            foreach (var file in files.Entries)
            {
                MessengerSqliteDatabase database;
                try { database = await databases.OpenPlainAsync(file, cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException) { damaged = true; continue; }
                XiaohongshuColumns? columns = null; string problem; long unreadable = 0;
                try { (columns, problem, unreadable) = await XiaohongshuMessengerAdapter.ResolveColumnsAsync(database.Connection, cancellationToken).ConfigureAwait(false); }
                catch (SqliteException exception) { problem = $"its tables could not be inspected ({exception.SqliteErrorCode.ToString(CultureInfo.InvariantCulture)})."; }
                // A database with an unrecognized layout never becomes a store, so it is disposed
                // here. All of its tables count as unknown, and only the first such schema hash is
                // kept.
                if (columns is null) { problems.Add(problem ?? "its table contract is unrecognized."); schema ??= database.Schema.Sha256; unknown += database.Schema.TableCount; await database.DisposeAsync().ConfigureAwait(false); continue; }
                // For a recognized store, only the tables that ResolveColumnsAsync reports as
                // unreadable are added to the unknown count.
                unknown += unreadable;
                stores.Add(new XiaohongshuStore(database, columns, file.RelativePath));
            }
            // Each file either failed to open, added a problem, or became a store. So with no
            // stores and no problems, at least one open failed; otherwise problems[0] exists and
            // is the one reported.
            if (stores.Count == 0) return problems.Count == 0 && damaged ? MessengerStoreDiscovery.Damaged("Xiaohongshu's direct-message database is present, but its private session copy could not be opened as ordinary SQLite. Valdetec did not interpret records; all files remain available in File System.") : MessengerStoreDiscovery.NewSchema($"Xiaohongshu's direct-message database is readable SQLite, but {problems[0]} Valdetec will not guess at records; all files remain available in File System.", schema, unknown, 0, false);
            var adapter = new XiaohongshuMessengerAdapter(stores, containers, catalog, appVersion)
            {
                _truncated = files.Truncated,
                _unknownTables = unknown
            };
            // Interrupt errors are not caught here and propagate, so cancellation is not reported
            // as a schema mismatch.
            try { await adapter.BuildIndexAsync(cancellationToken).ConfigureAwait(false); }
            catch (SqliteException exception) when (!SqliteInterrupt.IsInterrupt(exception)) { return MessengerStoreDiscovery.NewSchema("Xiaohongshu's direct-message database has the expected tables, but its rows could not be read with the recognized column contract. Valdetec will not guess at records; all files remain available in File System.", stores[0].Database.Schema.Sha256, unknown, 0, false); }
            // Setting ready before returning stops the finally block from disposing stores that
            // the returned adapter now uses.
            ready = true;
            return MessengerStoreDiscovery.Ready(adapter);
        }
        finally
        {
            if (!ready) foreach (var store in stores) await store.DisposeAsync().ConfigureAwait(false);
        }
    }
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(string conversationId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The null entry stands for the first page, which is requested without a cursor.
        var cursors = new List<MessengerCursor?> { null };
        // The first pass only collects the cursor of each 250-item page. For example, 600 items
        // give cursors [null, c1, c2].
        for (MessengerCursor? cursor = null; ; )
        {
            var page = await GetTimelineAsync(conversationId, cursor, 250, cancellationToken).ConfigureAwait(false);
            if (page.Next is null) break;
            cursors.Add(page.Next);
            cursor = page.Next;
        }
        // Requesting the pages from last to first and walking each page's items backwards yields
        // items in the reverse of the order GetTimelineAsync returns them.
        for (var pageIndex = cursors.Count - 1; pageIndex >= 0; pageIndex--)
        {
            var page = await GetTimelineAsync(conversationId, cursors[pageIndex], 250, cancellationToken).ConfigureAwait(false);
            for (var itemIndex = page.Items.Count - 1; itemIndex >= 0; itemIndex--)
            {
                var item = page.Items[itemIndex]; var media = new List<MessengerMedia>();
                // Attachments are resolved one at a time, in their listed order, before the record
                // is yielded.
                foreach (var attachment in item.Content?.Attachments ?? Array.Empty<MessageAttachmentContent>()) media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                yield return new MessengerExportRecord(item, media, Fingerprint, MessengerCompleteness.CompleteLocalStore);
            }
        }
    }
}
