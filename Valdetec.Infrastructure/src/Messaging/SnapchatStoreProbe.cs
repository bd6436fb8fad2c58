/*
 * Classifies the database files found in the given containers without reading rows. Generic
 * platform stores are counted by name alone. Every other store is materialized, opened, and its
 * table layout compared with the sticker search schema. Any store that cannot be materialized,
 * opened or matched marks the result as unknown schema, and the fingerprint hashes only counts and
 * the state.
 */
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Classifies Snapchat databases by file name and table schema. No value, timestamp, identifier, or path is retained.
/// </summary>
internal sealed class SnapchatStoreProbe
{
    private readonly IBackupCatalog _catalog;
    private readonly MessengerProtectedDatabaseMaterializer _materializer;

    /// <summary>Creates a bounded probe over the caller-owned manifest and protected-store materializer.</summary>
    public SnapchatStoreProbe(IBackupCatalog catalog, MessengerProtectedDatabaseMaterializer materializer)
    {
        _catalog = catalog;
        _materializer = materializer;
    }

    /// <summary>Opens known domains and file names read-only, looking only for schema text and writing nothing.</summary>
    public async Task<SnapchatStoreFacts> ProbeAsync(
        IReadOnlyList<MessengerContainer> containers,
        CancellationToken cancellationToken)
    {
        // Holds the domains of the given containers, and entries returned from any other domain
        // are dropped below.
        var domains = new HashSet<string>(containers.Select(static container => container.Domain), StringComparer.Ordinal);
        // Name and domain are checked again after the search, and the ordinal sort on domain,
        // name, path and id fixes the processing order.
        var stores = (await MessengerReaderSupport.FindFilesAsync(_catalog, containers, ".", static entry => IsDatabaseName(entry.Name), 5000, cancellationToken).ConfigureAwait(false)).Entries
            .Where(entry => domains.Contains(entry.Domain) && IsDatabaseName(entry.Name))
            .OrderBy(static entry => entry.Domain, StringComparer.Ordinal)
            .ThenBy(static entry => entry.Name, StringComparer.Ordinal)
            .ThenBy(static entry => entry.RelativePath, StringComparer.Ordinal)
            .ThenBy(static entry => entry.Id)
            .ToArray();
        int known = 0;
        bool unknown = false;
        foreach (var entry in stores)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsGenericPlatformStore(entry.Name)) { known++; continue; }
            // Any failure in materializing, opening or querying is caught and marks the result
            // unknown instead of ending the probe.
            try
            {
                var verified = await _materializer.MaterializeAsync(entry.Id, cancellationToken).ConfigureAwait(false);
                // Without a materialized copy the store cannot be checked, so it counts as unknown
                // rather than known.
                if (verified is null) { unknown = true; continue; }
                // This is declared before the database, so the connection is disposed first and
                // the materialized copy is released after it.
                await using var _ = verified.ConfigureAwait(false);
                await using var database = await MessengerSqliteDatabase.OpenAsync(verified.DatabasePath, cancellationToken).ConfigureAwait(false);
                // A store is counted as known once it opens, even when the schema check below then
                // fails and sets unknown.
                known++;
                if (!await IsStickerSearchContractAsync(database.Connection, cancellationToken).ConfigureAwait(false)) unknown = true;
            }
            catch { unknown = true; }
        }
        // One unknown store is enough for UnknownSchema, and with no stores at all the state is
        // NoConversationStore.
        var state = unknown ? SnapchatStoreState.UnknownSchema : SnapchatStoreState.NoConversationStore;
        // Only counts and the state feed the hash, so probes with the same numbers yield the same
        // fingerprint.
        string fingerprint = MessengerArtifactContract.Sha256(["snapchat-store-probe", containers.Count.ToString(), stores.Length.ToString(), state.ToString()]);
        return new(state, known, fingerprint);
    }

    private static async Task<bool> IsStickerSearchContractAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT m.name, group_concat(x.name, ',')
            FROM sqlite_schema AS m
            JOIN pragma_table_xinfo(m.name) AS x
            WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite_%'
            GROUP BY m.name
            ORDER BY m.name COLLATE BINARY;
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // The sticker search schema is exactly a synonyms table and a tags table.
        bool first = await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            && reader.GetString(0).Equals("synonyms_table", StringComparison.Ordinal)
            && reader.GetString(1).Equals("id,word,synonym", StringComparison.Ordinal);
        // The second row is read only when the first one matched.
        bool second = first && await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            && reader.GetString(0).Equals("tags_table", StringComparison.Ordinal)
            && reader.GetString(1).Equals("id,sticker_id,tag", StringComparison.Ordinal);
        // Requires that there is no third row, so an extra table sorting after tags_table fails
        // the contract, while one sorting earlier already fails the first check.
        return second && !await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Extensions are matched without regard to case, so Main.SQLITE qualifies.
    /// </summary>
    private static bool IsDatabaseName(string name) =>
        name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".sqlite3", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Names are matched exactly but without regard to case, and any other database file goes on to
    /// be opened and checked.
    /// </summary>
    private static bool IsGenericPlatformStore(string name) =>
        // Name-list membership only; no file contents, rows, or paths are read.
        name.Equals("observations.db", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("pcm.db", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("EnhancedSecuritySites.db", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("IndexedDB.sqlite3", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("shake2report.sqlite3", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Presence-only Snapchat store facts.</summary>
internal sealed record SnapchatStoreFacts(
    SnapchatStoreState State,
    int KnownNonConversationStoreCount,
    string UnknownSchemaFingerprint);
