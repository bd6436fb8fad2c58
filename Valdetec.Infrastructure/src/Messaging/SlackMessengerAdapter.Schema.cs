/*
 * Inspects a Slack SQLite store's schema and looks up the workspace name for the store's team.
 * InspectSchemaAsync lists the tables and rejects the database, with a reason, when the messages
 * or conversations table or a required column is missing. Otherwise it builds a SlackSchema from
 * six column maps, using empty maps for absent optional tables. ResolveWorkspaceAsync checks that
 * schema before querying, so it only runs its SQL when the workspace columns were found.
 */
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Returns null without running any SQL when the schema's Workspace lookup yields null for
    /// ZTSID or ZNAME, so the query never names a column the store lacks.
    /// </summary>
    private async ValueTask<string?> ResolveWorkspaceAsync(
        SlackStore store,
        CancellationToken cancellationToken)
    {
        SlackSchema schema = store.Schema;
        if (schema.Workspace("ZTSID") is null || schema.Workspace("ZNAME") is null)
        {
            return null;
        }

        using SqliteCommand command = store.Database.Connection.CreateCommand();
        command.CommandText = "SELECT ZNAME FROM ZCOREDATAWORKSPACE WHERE ZTSID = $team LIMIT 1;";
        command.Parameters.AddWithValue("$team", store.TeamId);
        // The as-cast gives null both when no row matches the team and when the ZNAME value is not
        // a string, such as a database null.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
    }

    /// <summary>
    /// Yields either a schema with a null reason, or a null schema with a reason clause that begins
    /// with "it".
    /// </summary>
    private async ValueTask<(SlackSchema? schema, string? reason)> InspectSchemaAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> tableNames = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
        // The set compares ordinally, so a table name must match in exact case to be found.
        HashSet<string> tableSet = tableNames.ToHashSet(StringComparer.Ordinal);

        if (!tableSet.Contains(MessagesTable) || !tableSet.Contains(ConversationsTable))
        {
            return (null, $"it has no {MessagesTable} and {ConversationsTable} tables.");
        }

        IReadOnlyDictionary<string, string> messages = await MessengerReaderSupport.TableColumnsAsync(connection, MessagesTable, cancellationToken).ConfigureAwait(false);
        IReadOnlyDictionary<string, string> conversations = await MessengerReaderSupport.TableColumnsAsync(connection, ConversationsTable, cancellationToken).ConfigureAwait(false);

        // Every missing column is collected before returning, so one reason names all of them,
        // each written as Table.Column.
        List<string> missingRequiredColumns = RequiredMessageColumns
            .Where(name => !messages.ContainsKey(name))
            .Select(name => $"{MessagesTable}.{name}")
            .ToList();

        if (!conversations.ContainsKey("ZTSID"))
        {
            missingRequiredColumns.Add($"{ConversationsTable}.ZTSID");
        }

        if (missingRequiredColumns.Count > 0)
        {
            return (null, $"it is missing required columns: {string.Join(", ", missingRequiredColumns)}.");
        }

        SlackSchema schema = new(
            messages,
            conversations,
            await LoadTableColumnsAsync(UsersTable).ConfigureAwait(false),
            await LoadTableColumnsAsync(FilesTable).ConfigureAwait(false),
            await LoadTableColumnsAsync(LinksTable).ConfigureAwait(false),
            await LoadTableColumnsAsync(WorkspacesTable).ConfigureAwait(false),
            tableSet);

        return (schema, null);

        // An absent optional table gets an empty case-insensitive map instead of null, so lookups
        // against it just find nothing.
        async Task<IReadOnlyDictionary<string, string>> LoadTableColumnsAsync(string table)
            => tableSet.Contains(table)
                ? await MessengerReaderSupport.TableColumnsAsync(connection, table, cancellationToken).ConfigureAwait(false)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

}
