/*
 * Recognises and checks one legacy Messenger SQLite schema. ResolveAsync looks up the database's
 * schema SHA-256 in a registry of fingerprints, and on a hit builds a profile that counts the
 * tables outside a fixed known set and the rows they hold. The profile's ValidateAsync re-checks
 * the fingerprint and confirms that each required table has its required columns, throwing
 * InvalidDataException otherwise. An unregistered schema makes ResolveAsync return null rather
 * than throw.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// The two counts describe tables outside the known set and the total rows across them.
/// </summary>
public sealed record FacebookMessengerLegacySchemaProfile(
    string Name,
    string SchemaFingerprint,
    long UnknownTableCount,
    long UnknownTableRecordCount)
{
    /// <summary>
    /// Extra columns are allowed; only missing ones fail validation.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> Required =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            ["messages"] = new HashSet<string>(
                ["msg_id", "fbid_from_thread_key", "timestamp", "msg_blob"], StringComparer.Ordinal),
            ["thread_summaries"] = new HashSet<string>(
                [
                    "fbid_from_thread_key", "timestamp", "folder_type", "is_archived",
                    "is_group_thread", "custom_group_name", "thread_summary_blob"
                ], StringComparer.Ordinal),
            ["blob_storage"] = new HashSet<string>(["blob_key", "blob_data"], StringComparer.Ordinal),
            ["extensible_message_properties"] = new HashSet<string>(
                ["collapsed_message_key", "fbid_from_thread_key", "property_type"], StringComparer.Ordinal)
        };

    internal async Task ValidateAsync(
        MessengerSqliteDatabase database,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (!string.Equals(database.Schema.Sha256, SchemaFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Messenger orca2 database fingerprint does not match this exact profile.");
        }
        foreach ((string table, IReadOnlySet<string> required) in Required)
        {
            await using SqliteCommand command = database.Connection.CreateCommand();
            // table_xinfo also lists hidden columns, and the table name is bound as a parameter
            // rather than spliced into the SQL.
            command.CommandText = "SELECT name FROM pragma_table_xinfo($table);";
            _ = command.Parameters.AddWithValue("$table", table);
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var actual = new HashSet<string>(StringComparer.Ordinal);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                _ = actual.Add(reader.GetString(0));
            }
            // Sorting keeps the message stable: a messages table lacking msg_blob and timestamp
            // reports "msg_blob, timestamp".
            string[] missing = required.Except(actual, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            if (missing.Length > 0)
            {
                throw new InvalidDataException(
                    $"The exact Messenger orca2 profile is missing required {table} columns: " +
                    $"{string.Join(", ", missing)}.");
            }
        }
    }
}

public static class FacebookMessengerLegacySchemaProfiles
{
    /// <summary>
    /// Compared ordinally against the database's schema hash, so letter case must match exactly.
    /// </summary>
    public const string Orca2Fingerprint =
        "64c87217ae40a544b17d8415fe6b62b7e0c187c046654b4d9c2078a03aa2fe53";

    /// <summary>
    /// Maps a schema fingerprint to its profile name.
    /// </summary>
    private static readonly Dictionary<string, string> Registered =
        new(StringComparer.Ordinal)
        {
            [Orca2Fingerprint] = "messenger-ios-orca2-2017"
        };

    /// <summary>
    /// Tables expected in this schema; any other non-internal table counts as unknown.
    /// </summary>
    private static readonly HashSet<string> KnownTables = new(
        [
            "blob_storage", "extensible_message_properties", "messages",
            "store_version", "thread_list_continuity", "thread_summaries"
        ],
        StringComparer.Ordinal);

    public static async Task<FacebookMessengerLegacySchemaProfile?> ResolveAsync(
        MessengerSqliteDatabase database,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Only registered fingerprints produce a profile, and the result is not validated here.
        return !Registered.TryGetValue(database.Schema.Sha256, out string? name)
            ? null
            : await CreateAsync(name, database, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks neither the registry nor the required columns; it only counts unknown tables and
    /// their rows.
    /// </summary>
    internal static async Task<FacebookMessengerLegacySchemaProfile> CreateAsync(
        string profileName,
        MessengerSqliteDatabase database,
        CancellationToken cancellationToken)
    {
        var unknownTables = new List<string>();
        await using (SqliteCommand tables = database.Connection.CreateCommand())
        {
            tables.CommandText =
                "SELECT name FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
            await using SqliteDataReader reader = await tables.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string name = reader.GetString(0);
                if (!KnownTables.Contains(name)) unknownTables.Add(name);
            }
        }
        long unknownRecords = 0;
        foreach (string table in unknownTables)
        {
            await using SqliteCommand count = database.Connection.CreateCommand();
            // Identifiers cannot be bound as parameters, so the name is double-quoted with
            // embedded quotes doubled.
            count.CommandText = "SELECT count(*) FROM \"" + table.Replace("\"", "\"\"", StringComparison.Ordinal) + "\";";
            unknownRecords += Convert.ToInt64(
                await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture);
        }
        return new(profileName, database.Schema.Sha256, unknownTables.Count, unknownRecords);
    }
}
