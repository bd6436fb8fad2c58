/*
 * Finds HelloTalk chat databases in the backup, opens a plain copy of each one, and checks its
 * table layout. It then builds an adapter that owns the usable stores and indexes them, or it
 * returns a not-backed-up, damaged or new-schema result. Each store opened along the way is
 * disposed unless the adapter has taken it over. Once built, the adapter can stream a whole
 * conversation as export records and release its stores once.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class HelloTalkMessengerAdapter : IMessengerAdapter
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

        MessengerContainerFileSet stores = await MessengerReaderSupport.FindFilesAsync(
            catalog,
            containers,
            "HelloTalk.sqlite",
            entry => StorePath().IsMatch(entry.RelativePath),
            MaximumDatabases,
            cancellationToken).ConfigureAwait(false);
        // An empty search result means the app container exists but no file matched the store path
        // pattern, so there is nothing to open.
        if (stores.Entries.Count == 0) return MessengerStoreDiscovery.StoreNotBackedUp("HelloTalk's app container is present, but no chat store (Documents/<account>/HelloTalk.sqlite) is included in this backup. All included files remain available in File System.");

        List<HelloTalkStore> accounts = [];
        List<string> unsupportedTables = [];
        string? firstSchemaHash = null;
        long unknownTables = 0;
        // Set only when opening a copy fails, so that a backup whose every store failed to open
        // can be told apart from one with unrecognized tables.
        bool sawOperationalDamage = false;

        // The adapter owns the copied database connections once it is constructed and indexed;
        // until then every store taken so far is disposed on the way out.
        bool adapterOwnsStores = false;
        try
        {
            foreach (BackupEntry account in stores.Entries)
            {
                MessengerSqliteDatabase databaseSnapshot;
                try
                {
                    databaseSnapshot = await databases.OpenPlainAsync(account, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
                {
                    // An open failure marks damage and moves on to the next account without adding
                    // anything for it.
                    sawOperationalDamage = true;
                    continue;
                }

                HelloTalkColumns? columns = null;
                string? problem;
                long tableCount = 0;
                try
                {
                    (columns, problem, tableCount) = await ResolveColumnsAsync(databaseSnapshot.Connection, cancellationToken).ConfigureAwait(false);
                }
                catch (Microsoft.Data.Sqlite.SqliteException exception)
                {
                    // A SQLite failure while inspecting leaves the columns null, so this store
                    // falls into the unsupported branch below, with the error code in its message.
                    problem = "its tables could not be inspected (" + exception.SqliteErrorCode.ToString(CultureInfo.InvariantCulture) + ").";
                }

                if (columns is null)
                {
                    // An unrecognized store is never added to the accounts list, so it is disposed
                    // right here rather than in the finally block.
                    unsupportedTables.Add(problem ?? "its table contract is unrecognized.");
                    firstSchemaHash ??= databaseSnapshot.Schema.Sha256;
                    unknownTables += databaseSnapshot.Schema.TableCount;
                    await databaseSnapshot.DisposeAsync().ConfigureAwait(false);
                    continue;
                }

                // For a recognized store, the table count comes from column resolution rather than
                // from the schema summary.
                unknownTables += tableCount;
                string accountId = StorePath().Match(account.RelativePath).Groups["account"].Value;
                accounts.Add(new HelloTalkStore(databaseSnapshot, columns, account.RelativePath, accountId));
            }

            if (accounts.Count == 0)
            {
                // Every entry either failed to open, was unsupported, or was added. So with no
                // accounts and no unsupported entries, damage must have been seen, and
                // unsupportedTables[0] is read only when at least one entry exists.
                return unsupportedTables.Count == 0 && sawOperationalDamage
                    ? MessengerStoreDiscovery.Damaged("HelloTalk's chat database is present, but its private session copy could not be opened as ordinary SQLite. Valdetec did not interpret records; all files remain available in File System.")
                    : MessengerStoreDiscovery.NewSchema("HelloTalk's chat database is readable SQLite, but " + unsupportedTables[0] + " Valdetec will not guess at records; all files remain available in File System.", firstSchemaHash, unknownTables, 0);
            }

            // Truncated records whether the file search stopped at MaximumDatabases.
            HelloTalkMessengerAdapter adapter = new(accounts, containers, catalog, appVersion) { _truncated = stores.Truncated, _unknownTables = unknownTables };
            try
            {
                await adapter.BuildIndexAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Microsoft.Data.Sqlite.SqliteException exception) when (!SqliteInterrupt.IsInterrupt(exception))
            {
                // A non-interrupt read failure is reported as a new schema, using the first
                // account's hash. Interrupts propagate, and in both cases the finally block
                // disposes the stores because ownership was never handed over.
                return MessengerStoreDiscovery.NewSchema("HelloTalk's chat database has the expected tables, but its rows could not be read with the recognized column contract. Valdetec will not guess at records; all files remain available in File System.", accounts[0].Database.Schema.Sha256, unknownTables, 0);
            }

            // Set only after indexing succeeds, so the finally block leaves the stores to the
            // adapter from here on.
            adapterOwnsStores = true;
            return MessengerStoreDiscovery.Ready(adapter);
        }
        finally
        {
            if (!adapterOwnsStores)
            {
                foreach (HelloTalkStore store in accounts)
                {
                    await store.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The flag makes a second call a no-op, so stores are never disposed twice.
        if (_disposed) return;
        _disposed = true;
        foreach (HelloTalkStore store in _stores) await store.DisposeAsync().ConfigureAwait(false);
    }

    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(string conversationId, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // HelloTalk's visible stream is expanded one message at a time so each page becomes a
        // complete record. Every page uses the same bounded store read as interactive timeline reads.
        List<MessengerCursor?> starts = [null];
        MessengerCursor? next = null;
        do
        {
            // The first pass only collects the cursor that starts each page. For example, three
            // pages give starts of null, c1 and c2.
            MessengerPage<TimelineEvent> first = await GetTimelineAsync(conversationId, next, 250, cancellationToken).ConfigureAwait(false);
            next = first.Next;
            if (next is not null) starts.Add(next);
        } while (next is not null);

        // Pages are re-read last to first and their items are walked backwards, so records come
        // out in the reverse of GetTimelineAsync's order.
        for (int pageIndex = starts.Count - 1; pageIndex >= 0; pageIndex--)
        {
            MessengerPage<TimelineEvent> page = await GetTimelineAsync(conversationId, starts[pageIndex], 250, cancellationToken).ConfigureAwait(false);
            for (int itemIndex = page.Items.Count - 1; itemIndex >= 0; itemIndex--)
            {
                TimelineEvent timelineEvent = page.Items[itemIndex];
                List<MessengerMedia> media = [];
                // An event with no content or no attachments yields an empty media list. Otherwise
                // media are resolved one at a time, in attachment order.
                foreach (MessageAttachmentContent attachment in timelineEvent.Content?.Attachments ?? [])
                {
                    media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken).ConfigureAwait(false));
                }

                yield return new MessengerExportRecord(timelineEvent, media, Fingerprint, MessengerCompleteness.CompleteLocalStore);
            }
        }
    }
}
