/*
 * Checks that an opened Slack SQLite store has the tables and columns the reader depends on, and
 * gathers their column maps into a SlackSchema. ResolveSchemaAsync returns either a schema with a
 * null problem or a null schema with a reason. The reason is worded to finish a sentence, so a
 * caller can append it after naming the file. NodeId builds the account node identifiers that
 * listing and filtering compare against.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter
{
    /// <summary>
    /// Invariant formatting keeps the identifier the same under any culture; for example, store
    /// index 2 gives "workspace:2", which ListConversationsAsync matches ordinally.
    /// </summary>
    private static string NodeId(int storeIndex) => $"workspace:{storeIndex.ToString(CultureInfo.InvariantCulture)}";

    private static async Task<(SlackSchema? Schema, string? Problem)> ResolveSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        var tableSet = tables.ToHashSet(StringComparer.Ordinal);
        // A store lacking either table is rejected before any column is queried.
        if (!tableSet.Contains(MessagesTable) || !tableSet.Contains(ConversationsTable))
        {
            return (null, $"it has no {MessagesTable} and {ConversationsTable} tables.");
        }
        var messages = await MessengerReaderSupport.TableColumnsAsync(
            connection, MessagesTable, cancellationToken).ConfigureAwait(false);
        var conversations = await MessengerReaderSupport.TableColumnsAsync(
            connection, ConversationsTable, cancellationToken).ConfigureAwait(false);
        // Every absent required column from both tables is collected, so one message names all of
        // them, each qualified with its table name.
        var missing = RequiredMessageColumns
            .Where(name => !messages.ContainsKey(name))
            .Select(static name => $"{MessagesTable}.{name}")
            .ToList();
        if (!conversations.ContainsKey("ZTSID"))
        {
            missing.Add($"{ConversationsTable}.ZTSID");
        }
        if (missing.Count > 0)
        {
            return (null, $"it is missing required columns: {string.Join(", ", missing)}.");
        }
        return (new(
            messages,
            conversations,
            await ColumnsOrEmptyAsync(UsersTable).ConfigureAwait(false),
            await ColumnsOrEmptyAsync(FilesTable).ConfigureAwait(false),
            await ColumnsOrEmptyAsync(LinksTable).ConfigureAwait(false),
            await ColumnsOrEmptyAsync(WorkspacesTable).ConfigureAwait(false),
            tableSet), null);

        // An optional table that is absent yields an empty ordinal map instead of a query, so a
        // store without users, files, links or workspaces still resolves.
        async Task<IReadOnlyDictionary<string, string>> ColumnsOrEmptyAsync(string table) =>
            tableSet.Contains(table)
                ? await MessengerReaderSupport.TableColumnsAsync(connection, table, cancellationToken)
                    .ConfigureAwait(false)
                : new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
