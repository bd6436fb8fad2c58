/*
 * Finds Reddit chat stores in the backup catalog, opens each one as SQLite and decides whether
 * they can be read. It returns either Ready with an adapter or a reason: not backed up, damaged,
 * or an unrecognized schema. Candidates are cut to one newest store per domain and account, then
 * opened and inspected. Recognized ones become RedditStore instances for a new adapter, which must
 * build its index before it is reported ready.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class RedditChatMessengerAdapter : IMessengerAdapter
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

        var found = await MessengerReaderSupport.FindFilesAsync(
            catalog,
            containers,
            "chat.sqlite",
            entry => StorePath().IsMatch(entry.RelativePath),
            MaximumDatabases,
            cancellationToken).ConfigureAwait(false);
        // Domain and account are joined with a control character so that, for example, domain "a"
        // with account "bc" cannot collide with domain "ab" with account "c". Versions compare as
        // numbers, so v12 beats v3, and an unparseable version ranks as -1. Sorting by path keeps
        // store order, and so stores[0], stable.
        var candidates = found.Entries.Select(entry => (
            Entry: entry,
            Match: StorePath().Match(entry.RelativePath)))
            .GroupBy(item => item.Entry.Domain + "\u001F" + item.Match.Groups["account"].Value, StringComparer.Ordinal)
            // Each account's newest chat generation survives.
            .Select(group => group
                .OrderByDescending(item => int.TryParse(item.Match.Groups["version"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : -1)
                .First()
                .Entry)
            .OrderBy(entry => entry.RelativePath, StringComparer.Ordinal)
            .ToArray();
        if (candidates.Length == 0)
        {
            // Reddit keeps its chat server-side rather than in this container; this is
            // the common case, not a fault.
            return MessengerStoreDiscovery.StoreNotBackedUp(
                "Reddit's app container is present, but no chat store (accountData/<account>/chat/v<n>/chat.sqlite) is included in this backup. Reddit keeps chats on its servers, so this does not mean the account has no chats. All included files remain available in File System.");
        }

        var stores = new List<RedditStore>();
        var unknownReasons = new List<string>();
        // The NewSchema hash comes from the first unrecognized database, while totalObjects sums
        // over every store, recognized or not.
        string? firstSchemaHash = null;
        long totalObjects = 0;
        var openFailed = false;
        var ready = false;
        try
        {
            foreach (var entry in candidates)
            {
                MessengerSqliteDatabase database;
                try
                {
                    database = await databases.OpenPlainAsync(entry, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException)
                {
                    // A store that cannot be opened is skipped rather than failing discovery; the
                    // flag matters only if no store ends up usable.
                    openFailed = true;
                    continue;
                }
                RedditColumns? columns = null;
                string? reason;
                long versionTotal = 0;
                try
                {
                    (columns, reason, versionTotal) = await InspectAsync(
                        database.Connection, cancellationToken).ConfigureAwait(false);
                }
                catch (SqliteException exception)
                {
                    // An inspection error becomes an unknown-schema reason carrying the SQLite
                    // error code instead of propagating.
                    reason = $"its tables could not be inspected ({exception.SqliteErrorCode.ToString(CultureInfo.InvariantCulture)}).";
                }
                if (columns is null)
                {
                    unknownReasons.Add(reason ?? "its table contract is unrecognized.");
                    firstSchemaHash ??= database.Schema.Sha256;
                    totalObjects += database.Schema.TableCount;
                    // Unrecognized databases never join stores, so the finally block would not
                    // release them; they are disposed here.
                    await database.DisposeAsync().ConfigureAwait(false);
                    continue;
                }
                totalObjects += versionTotal;
                var account = StorePath().Match(entry.RelativePath).Groups["account"].Value;
                stores.Add(new RedditStore(database, columns, entry.RelativePath, account));
            }
            if (stores.Count == 0)
            {
                // Damaged is chosen only when every candidate failed to open. Having no unknown
                // reasons here implies openFailed, so the other branch always finds
                // unknownReasons[0]. With one open failure and one unknown schema, the result is
                // NewSchema.
                return unknownReasons.Count == 0 & openFailed
                    ? MessengerStoreDiscovery.Damaged("Reddit's chat database is present, but its private session copy could not be opened as ordinary SQLite. Valdetec did not interpret records; all files remain available in File System.")
                    : MessengerStoreDiscovery.NewSchema("Reddit's chat database is readable SQLite, but " + unknownReasons[0] + " Valdetec will not guess at records; all files remain available in File System.", firstSchemaHash, totalObjects);
            }

            var adapter = new RedditChatMessengerAdapter(stores, containers, appVersion)
            {
                _truncated = found.Truncated,
                _unknownTables = totalObjects,
            };
            try
            {
                // A SQLite error other than an interrupt while building the index is reported as
                // an unrecognized schema with the first store's hash; interrupts propagate.
                await adapter.BuildIndexAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (SqliteException exception) when (!SqliteInterrupt.IsInterrupt(exception))
            {
                return MessengerStoreDiscovery.NewSchema(
                    "Reddit's chat database has the expected tables, but its rows could not be read with the recognized column contract. Valdetec will not guess at records; all files remain available in File System.",
                    stores[0].Database.Schema.Sha256,
                    totalObjects);
            }
            ready = true;
            return MessengerStoreDiscovery.Ready(adapter);
        }
        finally
        {
            // Once Ready is returned, the adapter owns the stores and releases them in its
            // DisposeAsync; on any other return or exception they are released here.
            if (!ready)
            {
                foreach (var store in stores)
                {
                    await store.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
