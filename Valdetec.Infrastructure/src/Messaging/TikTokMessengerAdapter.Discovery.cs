/*
 * Finds TikTok's per-account ChatFiles SQLite message stores in a backup catalog, opens each as
 * plain SQLite, and keeps only those whose columns match a recognized contract. Discovery returns
 * a store-not-backed-up, damaged, new-schema or ready outcome. Opened stores are disposed unless
 * they are handed to a ready adapter. Export first walks a conversation's timeline to collect page
 * cursors, then replays the pages and their items in reverse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// TikTok direct messages from its plain SQLite per-account message databases.
/// </summary>
internal sealed partial class TikTokMessengerAdapter : IMessengerAdapter, IAsyncDisposable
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
        // Only paths matching ChatPath are kept, capped at MaximumDatabases; whether the cap cut
        // the list is kept in files.Truncated and passed to the adapter below.
        var files = await MessengerReaderSupport.FindFilesAsync(catalog, containers, "ChatFiles/", entry => ChatPath().IsMatch(entry.RelativePath), MaximumDatabases, cancellationToken).ConfigureAwait(false);
        if (files.Entries.Count == 0) return MessengerStoreDiscovery.StoreNotBackedUp("TikTok's app container is present, but no ChatFiles/<account>/db.sqlite direct-message store is included in this backup. This does not mean the account has no messages; TikTok keeps them on its servers. All included files remain available in File System.");
        var opened = new List<TikTokStore>();
        var problems = new List<string>();
        string? sha = null; long tables = 0; var damaged = false; var partial = false;
        try
        {
            foreach (var entry in files.Entries)
            {
                // The second capture group of ChatPath becomes the account label stored with each
                // store.
                var account = ChatPath().Match(entry.RelativePath).Groups[2].Value;
                MessengerSqliteDatabase store;
                // Only IO, invalid-data and SQLite open failures are absorbed; they mark the
                // backup damaged and skip the entry, while any other exception propagates.
                try { store = await databases.OpenPlainAsync(entry, cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException) { damaged = true; continue; }
                TikTokColumns? columns = null; string? problem = null;
                try { (columns, problem, _) = await ResolveColumnsAsync(store.Connection, cancellationToken).ConfigureAwait(false); }
                catch (SqliteException exception) { problem = $"its tables could not be inspected ({exception.SqliteErrorCode.ToString(CultureInfo.InvariantCulture)})."; }
                if (columns is null)
                {
                    // Only the first rejected store's schema hash is kept, but table counts add up
                    // across rejected and accepted stores alike.
                    problems.Add(problem ?? "its table contract is unrecognized."); sha ??= store.Schema.Sha256; tables += store.Schema.TableCount;
                    await store.DisposeAsync().ConfigureAwait(false); continue;
                }
                tables += store.Schema.TableCount;
                opened.Add(new TikTokStore(store, columns, account, entry.RelativePath));
            }
            // Damaged is reported only when no store was rejected for its tables, so every failure
            // was an open failure; otherwise the first recorded problem explains the new-schema
            // result.
            if (opened.Count == 0) return damaged && problems.Count == 0 ? MessengerStoreDiscovery.Damaged("TikTok's ChatFiles message database is present, but its private session copy could not be opened as ordinary SQLite. Valdetec did not interpret records; all files remain available in File System.") : MessengerStoreDiscovery.NewSchema($"TikTok's ChatFiles message database is readable SQLite, but {problems[0]} Valdetec will not guess at records; all files remain available in File System.", sha, tables);
            var contacts = await ReadContactsAsync(catalog, containers, databases, cancellationToken).ConfigureAwait(false);
            var adapter = new TikTokMessengerAdapter(opened, contacts.Contacts, containers, appVersion, tables, contacts.Note);
            adapter._truncated = files.Truncated;
            try
            {
                await adapter.LoadAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SqliteException exception) when (!SqliteInterrupt.IsInterrupt(exception))
            {
                // Interrupt errors are excluded by the filter and propagate, so an interrupted
                // load is not misreported as a schema mismatch.
                return MessengerStoreDiscovery.NewSchema("TikTok's TIMMessageORM table has the expected columns, but its rows could not be read with the recognized contract. Valdetec will not guess at records; all files remain available in File System.", opened[0].Database.Schema.Sha256, tables);
            }
            // Setting this hands ownership of the opened stores to the adapter; on every other
            // exit, including exceptions and early returns, the finally block disposes them.
            partial = true;
            return MessengerStoreDiscovery.Ready(adapter);
        }
        finally
        {
            if (!partial)
            {
                foreach (var store in opened) await store.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Streams every record of one conversation with its resolved media, reading the timeline twice
    /// in pages of 250.
    /// </summary>
    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(string conversationId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The null entry stands for the first page, so the list holds one cursor per page.
        var cursors = new List<MessengerCursor?> { null };
        MessengerCursor? cursor = null;
        do
        {
            // This pass keeps only each page's Next cursor and discards its items; with three
            // pages the list becomes null, c1, c2.
            cursor = (await GetTimelineAsync(conversationId, cursor, 250, cancellationToken).ConfigureAwait(false)).Next;
            if (cursor is not null) cursors.Add(cursor);
        }
        while (cursor is not null);
        // Pages are fetched again from the last cursor back to null, so for the example the
        // requests go c2, c1, then null.
        for (var pageIndex = cursors.Count - 1; pageIndex >= 0; pageIndex--)
        {
            var page = await GetTimelineAsync(conversationId, cursors[pageIndex], 250, cancellationToken).ConfigureAwait(false);
            // Items within each page are also reversed, which makes the overall output the exact
            // reverse of the timeline order.
            for (var itemIndex = page.Items.Count - 1; itemIndex >= 0; itemIndex--)
            {
                var item = page.Items[itemIndex];
                var media = new List<MessengerMedia>();
                foreach (var attachment in item.Content?.Attachments ?? Array.Empty<MessageAttachmentContent>())
                {
                    // Attachments are resolved one at a time, so media order matches attachment
                    // order.
                    media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                }
                yield return new MessengerExportRecord(item, media, Fingerprint, MessengerCompleteness.CompleteLocalStore);
            }
        }
    }

}
