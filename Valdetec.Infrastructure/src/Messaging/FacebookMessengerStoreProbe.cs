/*
 * Reports which Messenger message store a backup holds and how much it contains, while reading
 * only SQLite headers, schema names and row counts. ProbeAsync looks for the legacy orca2.db first
 * and returns as soon as one is found. Otherwise it walks the Lightspeed databases, returning at
 * the first one with message rows and otherwise keeping the first description it built. Files are
 * opened through the materializer's file system for the header check, and through OpenPlainAsync
 * for SQL. Every result is a FacebookMessengerStoreFacts record whose State names the case that
 * was reached.
 */
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Aggregates feature-specific SQLite probes without reading message rows.</summary>
internal sealed class FacebookMessengerStoreProbe
{
    /// <summary>
    /// Catalog used both to search the containers and to look up the legacy contact store by exact
    /// path.
    /// </summary>
    private IBackupCatalog _catalog;
    /// <summary>
    /// Supplies the raw file stream for header checks and the opened SQLite connection and schema
    /// fingerprint for counting.
    /// </summary>
    private MessengerProtectedDatabaseMaterializer _materializer;
    internal const string LegacyMessageStoreName = "orca2.db";
    internal const string LegacyContactStoreName = "fbomnistore.db";
    /// <summary>
    /// Schema fingerprints are matched ordinally, so a value differing only in letter case counts
    /// as unknown and takes the ReadableUnknownSchema branch.
    /// </summary>
    private static readonly HashSet<string> KnownShareExtensionSchemas = new(StringComparer.Ordinal)
    {
        "161f4bc7b9464d9e39871f6e17fdad3254a4b5745b93e8160cf38cbd175425c0",
        "f2b120ac6e27bbf0a9f3cbc2094dda753aa8cb2dc8142f4c97e63d89da1825b8"
    };
    // Metadata-only audit: no timestamps, message bodies, or thread names are selected.
    public FacebookMessengerStoreProbe(IBackupCatalog catalog, MessengerProtectedDatabaseMaterializer materializer)
    {
        _catalog = catalog;
        _materializer = materializer;
    }
    /// <summary>
    /// The 16-byte magic string every SQLite 3 file starts with; the u8 literal yields the bytes
    /// without allocating.
    /// </summary>
    private static ReadOnlySpan<byte> SqliteHeader => "SQLite format 3\0"u8;

    /// <summary>
    /// Finds Messenger's message store in its containers: the legacy orca2.db cache (with its
    /// fbomnistore.db contacts) first, then the Lightspeed user databases, counting message rows.
    /// A store that is no SQLite file, or has no messages, is described rather than read.
    /// </summary>
    public async Task<FacebookMessengerStoreFacts> ProbeAsync(
        IReadOnlyList<MessengerContainer> containers, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(containers);
        var legacy = await MessengerReaderSupport.FindFilesAsync(_catalog, containers, LegacyMessageStoreName,
            static entry => entry.Name.Equals(LegacyMessageStoreName, StringComparison.OrdinalIgnoreCase), 8, cancellationToken)
            .ConfigureAwait(false);
        // Only the first legacy match is inspected, but PrimaryStoreCount reports how many were
        // found.
        if (legacy.Entries.Count > 0)
        {
            var orca = legacy.Entries[0];
            return await HasSqliteHeaderAsync(orca, cancellationToken).ConfigureAwait(false)
                ? new FacebookMessengerStoreFacts(FacebookMessengerStoreState.LegacyMessageStorePresent, legacy.Entries.Count, null,
                    MessageStore: orca, ContactStore: await FindLegacyContactStoreAsync(orca, cancellationToken).ConfigureAwait(false))
                : new FacebookMessengerStoreFacts(FacebookMessengerStoreState.UnreadableOpaqueEnvelope, legacy.Entries.Count, null);
        }

        var lightspeed = await MessengerReaderSupport.FindFilesAsync(_catalog, containers, "lightspeed-userDatabases",
            IsLightspeedUserDatabase, 8, cancellationToken).ConfigureAwait(false);
        // Holds the first non-message outcome seen; the ??= assignments below never overwrite it.
        // For example, an opaque first file followed by an empty readable one still reports
        // UnreadableOpaqueEnvelope.
        FacebookMessengerStoreFacts? described = null;
        foreach (var entry in lightspeed.Entries)
        {
            // A file without the SQLite header is never handed to the SQLite opener.
            if (!await HasSqliteHeaderAsync(entry, cancellationToken).ConfigureAwait(false))
            {
                described ??= new FacebookMessengerStoreFacts(FacebookMessengerStoreState.UnreadableOpaqueEnvelope, lightspeed.Entries.Count, null);
                continue;
            }
            try
            {
                await using var database = await _materializer.OpenPlainAsync(entry, cancellationToken).ConfigureAwait(false);
                var rows = await CountLightspeedMessageRowsAsync(database.Connection, cancellationToken).ConfigureAwait(false);
                // The first database with any counted message row ends the search; later entries
                // are not opened.
                if (rows > 0)
                {
                    return new FacebookMessengerStoreFacts(FacebookMessengerStoreState.ReadableLightspeedMessages, lightspeed.Entries.Count,
                        database.Schema.Sha256, CandidateRecordCount: rows, CountsAreExact: true, MessageStore: entry);
                }
                // ClassifyAsync runs only while nothing has been described yet, which avoids extra
                // schema counting on later files.
                described ??= await ClassifyAsync(database, lightspeed.Entries.Count, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException)
            {
                described ??= new FacebookMessengerStoreFacts(FacebookMessengerStoreState.UnreadableSqliteEnvelope, lightspeed.Entries.Count, null);
            }
        }
        // With no Lightspeed entries at all, the candidate count is reported as 0 rather than
        // lightspeed.Entries.Count.
        return described ?? new FacebookMessengerStoreFacts(FacebookMessengerStoreState.NoPrimaryStore, 0, null);
    }

    /// <summary>
    /// Known share-extension schemas get exact counts of conversation-like tables. Any other schema
    /// reports only its table count, with CountsAreExact false.
    /// </summary>
    private static async Task<FacebookMessengerStoreFacts> ClassifyAsync(
        MessengerSqliteDatabase database, long candidateCount,
        CancellationToken cancellationToken)
    {
        if (IsKnownShareExtensionSchema(database.Schema.Sha256))
        {
            (var tables, var records) = await CountConversationStateAsync(database.Connection, cancellationToken)
                .ConfigureAwait(false);
            // A known schema with zero rows across all matching tables is classed as having no
            // conversation store.
            return new FacebookMessengerStoreFacts(
                records == 0 ? FacebookMessengerStoreState.ReadableNoConversationStore : FacebookMessengerStoreState.ReadableLocalConversationState,
                candidateCount, database.Schema.Sha256, tables, records, true);
        }
        return new FacebookMessengerStoreFacts(
            FacebookMessengerStoreState.ReadableUnknownSchema, candidateCount,
            database.Schema.Sha256, database.Schema.TableCount, 0, false);
    }

    internal static async Task<long> CountLightspeedMessageRowsAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Only table or view names that exist are collected, so the counting step never queries a
        // missing table.
        var present = new List<string>(2);
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
"""
SELECT name FROM sqlite_schema
WHERE type IN ('table', 'view') AND name IN ('client_messages', 'thread_messages')
ORDER BY name;
""";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                present.Add(reader.GetString(0));
            }
        }
        var rows = 0L;
        foreach (var table in present)
        {
            // A mid-write checkpoint can transiently fail one table while the other still
            // parses; skip the failed table rather than abandoning the whole probe.
            try
            {
                rows += await FacebookMessengerLightspeedSchema.CountAsync(
                    connection, table, cancellationToken).ConfigureAwait(false);
            }
            catch (SqliteException)
            {
            }
        }
        // Returns 0 when neither table exists or every count failed.
        return rows;
    }

    private async Task<BackupEntry?> FindLegacyContactStoreAsync(
        BackupEntry orca, CancellationToken cancellationToken)
    {
        // The contacts store is expected in a sibling folder of the messages folder. For example,
        // "A/messenger_messages.v1/orca2.db" becomes "A/messenger_contacts.v1/fbomnistore.db".
        var marker = "messenger_messages.v1/";
        // LastIndexOf with a case-insensitive match finds the deepest occurrence, and the prefix
        // before it is kept exactly as written.
        var index = orca.RelativePath.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }
        var relativePath = orca.RelativePath[..index] + "messenger_contacts.v1/" + LegacyContactStoreName;
        var contact = await _catalog.FindAsync(orca.Domain, relativePath, cancellationToken).ConfigureAwait(false);
        // A missing entry, or a directory at that path, both yield null.
        return contact?.Kind == NodeKind.File ? contact : null;
    }

    private static async Task<(long Tables, long Records)> CountConversationStateAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            // Internal sqlite_ tables are excluded, and binary collation fixes the order of the
            // names.
            command.CommandText = "SELECT name FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name COLLATE BINARY;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var name = reader.GetString(0);
                if (IsConversationStateTable(name))
                {
                    tables.Add(name);
                }
            }
        }
        long count = 0;
        foreach (var table in tables)
        {
            using var command = connection.CreateCommand();
            // The name is wrapped in double quotes with embedded quotes doubled, so table names
            // containing quotes or spaces still form a valid identifier.
            command.CommandText = $"SELECT count(*) FROM \"{table.Replace("\"", "\"\"", StringComparison.Ordinal)}\";";
            // The checked addition throws OverflowException if the total exceeds long.MaxValue
            // rather than wrapping.
            count = checked(count + Convert.ToInt64(
                await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                System.Globalization.CultureInfo.InvariantCulture));
        }
        return (tables.Count, count);
    }

    /// <summary>
    /// Plain substring tests, case-insensitive; for example "Thread_Participants" matches twice but
    /// is counted once. Null or whitespace names throw.
    /// </summary>
    internal static bool IsConversationStateTable(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Conservative application-owned taxonomy; no unexpected table cells are sampled.
        return name.Contains("message", StringComparison.OrdinalIgnoreCase)
            || name.Contains("thread", StringComparison.OrdinalIgnoreCase)
            || name.Contains("participant", StringComparison.OrdinalIgnoreCase)
            || name.Contains("contact", StringComparison.OrdinalIgnoreCase)
            || name.Contains("attachment", StringComparison.OrdinalIgnoreCase)
            || name.Contains("reaction", StringComparison.OrdinalIgnoreCase)
            || name.Contains("call", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or whitespace fingerprints throw instead of returning false.
    /// </summary>
    internal static bool IsKnownShareExtensionSchema(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        return KnownShareExtensionSchemas.Contains(fingerprint);
    }

    /// <summary>
    /// The folder name must be an exact, case-sensitive path segment, not just a substring of the
    /// path.
    /// </summary>
    internal static bool IsLightspeedUserDatabase(BackupEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return entry.Kind == NodeKind.File
            && entry.RelativePath.Split('/').Contains(
                "lightspeed-userDatabases", StringComparer.Ordinal)
            // The folder also holds companion files (`.db.pending`); only `.db` files count.
            && entry.Name.Length > 3 && entry.Name.EndsWith(".db", StringComparison.Ordinal);
    }

    private async Task<bool> HasSqliteHeaderAsync(
        BackupEntry entry, CancellationToken cancellationToken)
    {
        // Header match proves file identity only, not content.
        await using var stream = await _materializer.FileSystem.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        // The buffer is as long as the magic string, 16 bytes.
        var header = new byte[SqliteHeader.Length];
        var offset = 0;
        // ReadAsync may return fewer bytes than requested, so the loop keeps reading until the
        // buffer is full.
        while (offset < header.Length)
        {
            var read = await stream.ReadAsync(header.AsMemory(offset), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                // A file shorter than the header ends the stream early and is treated as not
                // SQLite.
                return false;
            }
            offset += read;
        }
        return header.AsSpan().SequenceEqual(SqliteHeader);
    }
}

/// <summary>
/// PrimaryStoreCount is the number of candidate files found, not the number opened.
/// SchemaFingerprint is null when no schema was read. MessageStore and ContactStore are set only
/// when a readable message store was identified.
/// </summary>
internal sealed record FacebookMessengerStoreFacts(
    FacebookMessengerStoreState State,
    long PrimaryStoreCount,
    string? SchemaFingerprint,
    long CandidateTableCount = 0,
    long CandidateRecordCount = 0,
    bool CountsAreExact = false,
    BackupEntry? MessageStore = null,
    BackupEntry? ContactStore = null);
