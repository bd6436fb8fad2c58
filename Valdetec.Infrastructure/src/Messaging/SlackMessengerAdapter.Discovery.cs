/*
 * Finds Slack workspace message stores in a backup and returns either a ready adapter or a result
 * explaining why no records will be read. DiscoverAsync opens each candidate db.sqlite and checks
 * its table contract. It wraps usable databases in SlackStore objects, which the new adapter then
 * indexes. The adapter owns those databases only if indexing succeeds; otherwise the finally block
 * disposes them.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter : IMessengerAdapter, IAsyncDisposable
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
        // A candidate must end with the database suffix and also match StorePath. At most
        // MaximumDatabases are returned, and files.Truncated is passed on to the adapter.
        var files = await MessengerReaderSupport.FindFilesAsync(
            catalog, containers,
            "/ModelDatabase/db.sqlite",
            static entry => StorePath().IsMatch(entry.RelativePath),
            MaximumDatabases, cancellationToken).ConfigureAwait(false);
        if (files.Entries.Count == 0)
        {
            return MessengerStoreDiscovery.StoreNotBackedUp(
                "Slack's app container is present, but no workspace message store (<team>_<user>/ModelDatabase/db.sqlite in Slack's app group) is included in this backup. Slack keeps history on its servers, so this does not mean the workspace has no messages. All included files remain available in File System.");
        }
        var stores = new List<SlackStore>();
        var problems = new List<string>(); string? schemaHash = null; long tableCount = 0;
        // settled becomes true only on the Ready path, so the finally block leaves the stores to
        // the adapter.
        var settled = false; bool damaged = false;
        try
        {
            foreach (var file in files.Entries)
            {
                MessengerSqliteDatabase? database = null;
                try { database = await databases.OpenPlainAsync(file, cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (exception is IOException or InvalidDataException or
                    Microsoft.Data.Sqlite.SqliteException)
                {
                    // A file that cannot be opened is skipped rather than failing discovery, and
                    // it only shapes the result if no file yields a store.
                    damaged = true; continue;
                }
                string? schemaProblem = null; SlackSchema? schema = null;
                try { (schema, schemaProblem) = await ResolveSchemaAsync(database.Connection, cancellationToken).ConfigureAwait(false); }
                catch (Microsoft.Data.Sqlite.SqliteException sqliteException)
                {
                    // An inspection error is recorded with its SQLite error code, and the
                    // remaining files are still examined.
                    schemaProblem =
                        "its tables could not be inspected (" +
                        sqliteException.SqliteErrorCode.ToString(CultureInfo.InvariantCulture) + ").";
                }
                if (schema is null)
                {
                    problems.Add(schemaProblem ?? "its table contract is unrecognized.");
                    // Only the first rejected file's hash is kept, while table counts add up
                    // across all rejected files. The database is disposed here because no store
                    // will own it.
                    schemaHash ??= database.Schema.Sha256;
                    tableCount += database.Schema.TableCount;
                    await database.DisposeAsync().ConfigureAwait(false);
                    continue;
                }
                // This path already matched StorePath in the filter, so its team and user groups
                // label the store.
                var match = StorePath().Match(file.RelativePath);
                stores.Add(new SlackStore(
                    database, schema!, file.RelativePath,
                    match.Groups["team"].Value, match.Groups["user"].Value));
            }
            if (stores.Count == 0)
            {
                // With no stores, each file was either damaged or rejected. Damaged is chosen only
                // when no file was rejected; otherwise the first problem is quoted.
                return problems.Count == 0 && damaged
                    ? MessengerStoreDiscovery.Damaged(
                        "Slack's message store is present, but its private session copy could not be opened as ordinary SQLite. Valdetec did not interpret records; all files remain available in File System.")
                    : MessengerStoreDiscovery.NewSchema(
                        "Slack's message store is readable SQLite, but " + problems[0] +
                        " Valdetec will not guess at records; all files remain available in File System.",
                        schemaHash, tableCount, 0, false);
            }
            var conversations = new SlackMessengerAdapter(stores, containers, appVersion)
            {
                _truncated = files.Truncated
            };
            // Rows can still fail to read after the schema check passed. Non-interrupt SQLite
            // errors then give NewSchema with the first store's hash, while interrupts propagate.
            try
            {
                await conversations.BuildIndexAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Microsoft.Data.Sqlite.SqliteException exception)
                when (!Valdetec.Infrastructure.Sqlite.SqliteInterrupt.IsInterrupt(exception))
            {
                return MessengerStoreDiscovery.NewSchema(
                    "Slack's message store has the expected tables, but its rows could not be read with the recognized column contract. Valdetec will not guess at records; all files remain available in File System.", stores[0].Database.Schema.Sha256, stores[0].Database.Schema.TableCount, 0, false);
            }
            settled = true;
            return MessengerStoreDiscovery.Ready(conversations);
        }
        finally
        {
            // Runs on every exit except Ready, including exceptions and cancellation.
            if (!settled)
            {
                foreach (var store in stores) await store.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // An unknown conversation id yields an empty sequence, not an error.
        if (!_byId.TryGetValue(conversationId, out var entry)) yield break;
        var events = await EventsAsync(entry, cancellationToken).ConfigureAwait(false);
        foreach (var message in events)
        {
            var media = new List<MessengerMedia>();
            // Attachments are resolved one at a time in order, and a message without content gets
            // an empty media list.
            foreach (var attachment in message.Content?.Attachments ??
                Array.Empty<MessageAttachmentContent>())
                media.Add(await ResolveMediaAsync(attachment.MediaId, cancellationToken)
                    .ConfigureAwait(false));
            yield return new MessengerExportRecord(message, media, Fingerprint, MessengerCompleteness.CompleteLocalStore);
        }
    }
}
