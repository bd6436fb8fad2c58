/*
 * Classifies the tables of WeChat message databases and summarises them as a WeChatSchemaProfile.
 * InspectAsync walks the databases in list order. It keeps each Chat_ table whose suffix is 32 hex
 * digits and that has every timeline column, and counts that table's blob payloads that the
 * payload decoder cannot turn into text. Every other non-internal table is tallied as unknown,
 * along with all its rows. The fingerprint is built only from the databases' own schema hashes, so
 * row contents never change it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// DatabaseIndex is the position of the database in the list passed to InspectAsync, and
/// ConversationHash is the table name's 32-digit suffix in lower case.
/// </summary>
public sealed record WeChatMessageTable(int DatabaseIndex, string Name, string ConversationHash);

/// <summary>
/// What a WeChat account's message databases hold: every Chat_&lt;md5&gt; table that carries the
/// message columns the timeline reads, plus counts of what is not interpreted — other tables and
/// their rows, and message payloads that cannot be decoded (those needing WeChat's compression
/// dictionary counted apart). The fingerprint covers the schemas of all message databases.
/// </summary>
public sealed record WeChatSchemaProfile(
    string SchemaFingerprint,
    IReadOnlyList<WeChatMessageTable> MessageTables,
    long UnknownTableCount,
    long UnknownRecordCount,
    long DictionaryRequiredRecordCount)
{
    /// <summary>
    /// A Chat_ table lacking even one of these columns is treated as an unknown table rather than a
    /// message table.
    /// </summary>
    private static readonly string[] MessageColumns = ["MesLocalID", "MesSvrID", "CreateTime", "Des", "Type", "Status", "Message"];
    private const string MessageTablePrefix = "Chat_";

    /// <summary>Doubles embedded quotes so a name fits inside a double-quoted identifier.</summary>
    public static string EscapeIdentifier(string identifier) => identifier.Replace("\"", "\"\"", StringComparison.Ordinal);

    public static async Task<WeChatSchemaProfile> InspectAsync(
        IReadOnlyList<MessengerSqliteDatabase> messageDatabases,
        IReadOnlyList<MessengerSqliteDatabase> contactDatabases,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(messageDatabases);
        ArgumentNullException.ThrowIfNull(contactDatabases);
        var tables = new List<WeChatMessageTable>();
        long unknownTables = 0, unknownRecords = 0, dictionaryRequired = 0;
        for (var index = 0; index < messageDatabases.Count; index++)
        {
            var connection = messageDatabases[index].Connection;
            foreach (var name in await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false))
            {
                // SQLite's own internal tables are counted neither as message tables nor as
                // unknown ones.
                if (name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) continue;
                // The prefix matches in any case, so chat_ names are candidates too; names without
                // it get a null hash and fall through to the unknown count.
                var hash = name.StartsWith(MessageTablePrefix, StringComparison.OrdinalIgnoreCase) ? name[MessageTablePrefix.Length..] : null;
                if (hash is { Length: 32 } && hash.All(Uri.IsHexDigit))
                {
                    var columns = await MessengerReaderSupport.TableColumnsAsync(connection, name, cancellationToken).ConfigureAwait(false);
                    // Columns are looked up as keys of the returned map, so all seven names must
                    // be present.
                    if (MessageColumns.All(columns.ContainsKey))
                    {
                        // Lower-casing gives one form for a suffix written in upper- or lower-case
                        // hex, so Chat_ABC… and Chat_abc… yield the same hash.
                        tables.Add(new WeChatMessageTable(index, name, hash.ToLowerInvariant()));
                        var (undecodable, dictionary) = await CountUndecodableAsync(connection, name, cancellationToken).ConfigureAwait(false);
                        unknownRecords += undecodable;
                        dictionaryRequired += dictionary;
                        continue;
                    }
                }
                unknownTables++;
                unknownRecords += await CountRowsAsync(connection, name, cancellationToken).ConfigureAwait(false);
            }
        }
        // The per-database schema hashes are sorted ordinally before joining, so passing the same
        // databases in another order gives the same fingerprint, while adding, removing or
        // altering one changes it.
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            "wechat-message-databases:" + string.Join(",", messageDatabases.Select(static database => database.Schema.Sha256).Order(StringComparer.Ordinal)))));
        return new WeChatSchemaProfile(fingerprint, tables, unknownTables, unknownRecords, dictionaryRequired);
    }

    private static async Task<long> CountRowsAsync(SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Table names come from the database itself, so embedded quotes are doubled before the
        // name goes inside the quoted identifier.
        command.CommandText = $"SELECT count(*) FROM \"{EscapeIdentifier(table)}\";";
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Binary payloads the decoder cannot turn into text, and how many of them need a dictionary.</summary>
    private static async Task<(long Undecodable, long DictionaryRequired)> CountUndecodableAsync(
        SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Only blob values are examined; text or null Message values are never counted as
        // undecodable.
        command.CommandText = $"SELECT Message FROM \"{EscapeIdentifier(table)}\" WHERE typeof(Message) = 'blob';";
        long undecodable = 0, dictionary = 0;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var state = WeChatMessagePayloadDecoder.DecodeWithState(reader.GetValue(0)).State;
            // Any state other than plain text or decoded Zstandard counts as undecodable, and
            // dictionary-required payloads are counted in both totals, so the dictionary count
            // never exceeds the undecodable one.
            if (state is WeChatPayloadState.PlainText or WeChatPayloadState.DecodedZstandard) continue;
            undecodable++;
            if (state == WeChatPayloadState.DictionaryRequired) dictionary++;
        }
        return (undecodable, dictionary);
    }
}
