/*
 * Identifies LINE iOS CoreData databases by an exact SHA-256 schema fingerprint and checks their
 * structure. ResolveAsync looks the fingerprint up among two registered hashes. On a match it
 * lists the tables and counts rows that the profile does not claim, then returns a
 * LineSchemaProfile carrying those counts. ValidateAsync on that profile checks the fingerprint
 * again and confirms that each required table exposes its required columns. It throws
 * InvalidDataException on the first mismatch.
 */
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

public static class LineSchemaProfiles
{
    public const string Historical2018Fingerprint = "303ffbce786c1e65b410d7afdea4a62ef3981bc52e83bb315779a4062d82212a";
    public const string HistoricalClassicFingerprint = "e35accd8bd181e1783435e20c43e2f8bc438942d475eefbdd82c40bdaa4a22c8";

    /// <summary>
    /// Keys are compared ordinally, so a fingerprint differing only in letter case finds no
    /// profile.
    /// </summary>
    private static readonly Dictionary<string, string> Registered = new(StringComparer.Ordinal)
    {
        [Historical2018Fingerprint] = "line-ios-coredata-2018",
        [HistoricalClassicFingerprint] = "line-ios-coredata-classic",
    };

    /// <summary>
    /// Tables named here never add to the unknown counts. Any other non-sqlite_ table is counted in
    /// full, row by row.
    /// </summary>
    private static readonly HashSet<string> KnownTables = new(StringComparer.Ordinal)
    {
        "ZCHAT", "ZCHATMETADATA", "ZGROUP", "ZMESSAGE", "ZMESSAGEMETADATA", "ZUSER", "Z_1MEMBERS", "Z_4INVITEE", "Z_4MEMBERS", "Z_METADATA", "Z_MODELCACHE", "Z_PRIMARYKEY",
    };

    public static async Task<LineSchemaProfile?> ResolveAsync(MessengerSqliteDatabase database, CancellationToken cancellationToken)
    {
        // An unregistered fingerprint returns null before any query runs against the database.
        if (!Registered.TryGetValue(database.Schema.Sha256, out var profileName))
        {
            return null;
        }

        await using var tables = database.Connection.CreateCommand();
        // The NOT LIKE filter drops SQLite's internal sqlite_ tables. ORDER BY keeps the unknown
        // list in a stable name order.
        tables.CommandText =
            "SELECT name FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
        await using var reader = await tables.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var unknown = new List<string>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var table = reader.GetString(0);
            if (!KnownTables.Contains(table))
            {
                unknown.Add(table);
            }
        }

        // Unknown-table counts show how much of the source the exact profile
        // has not claimed.
        long unknownRecords = 0;
        foreach (var table in unknown)
        {
            await using var count = database.Connection.CreateCommand();
            // Identifiers cannot be bound as parameters, so the name is quoted by hand. Each
            // embedded double quote is doubled, so a table named a"b becomes "a""b".
            count.CommandText = "SELECT count(*) FROM \"" + table.Replace("\"", "\"\"", StringComparison.Ordinal) + "\";";
            unknownRecords += Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture);
        }
        await using (var count = database.Connection.CreateCommand())
        {
            // COALESCE treats a null content type as 0, the plain-message type. Every other
            // content type, including photos, is added to the total. For example, two unknown
            // tables with 10 rows each plus 5 non-zero-type messages give 25.
            count.CommandText = "SELECT count(*) FROM ZMESSAGE WHERE COALESCE(ZCONTENTTYPE, 0) <> 0;";
            unknownRecords += Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture);
        }

        // UnknownTableCount is the number of unmatched tables, while UnknownRecordCount sums their
        // rows plus the non-zero-type messages.
        return new LineSchemaProfile(profileName, database.Schema.Sha256, unknown.Count, unknownRecords);
    }
}

// One immutable LINE CoreData profile selected by its exact schema
// fingerprint, not by a marketing version.
public sealed record LineSchemaProfile(string Name, string SchemaFingerprint, long UnknownTableCount, long UnknownRecordCount)
{
    // Required columns are checked for presence rather than for their
    // declared type.
    private static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> Required =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            ["ZCHAT"] = new HashSet<string>(new[] { "Z_PK", "ZALERT", "ZLASTUPDATED", "ZUNREAD", "ZINPUTTEXT", "ZMID" }, StringComparer.Ordinal),
            ["ZMESSAGE"] = new HashSet<string>(new[] { "Z_PK", "ZCONTENTTYPE", "ZREADCOUNT", "ZSENDSTATUS", "ZTIMESTAMP", "ZCHAT", "ZSENDER", "ZLATITUDE", "ZLONGITUDE", "ZID", "ZTEXT", "ZCONTENTMETADATA", "ZTHUMBNAIL" }, StringComparer.Ordinal),
            ["ZMESSAGEMETADATA"] = new HashSet<string>(new[] { "ZMESSAGE", "ZEXPIRATIONDATE" }, StringComparer.Ordinal),
            ["ZUSER"] = new HashSet<string>(new[] { "Z_PK", "ZALERT", "ZCUSTOMNAME", "ZMID", "ZNAME", "ZPICTURESTATUS", "ZPICTUREURL" }, StringComparer.Ordinal),
            ["ZGROUP"] = new HashSet<string>(new[] { "Z_PK", "ZALERT", "ZID", "ZNAME", "ZPICTURESTATUS" }, StringComparer.Ordinal),
            ["Z_1MEMBERS"] = new HashSet<string>(new[] { "Z_1CHATS", "Z_12MEMBERS" }, StringComparer.Ordinal),
        };

    /// <summary>
    /// The fingerprint check runs first, so a profile applied to a different database fails before
    /// any column queries run.
    /// </summary>
    internal async Task ValidateAsync(MessengerSqliteDatabase database, CancellationToken cancellationToken)
    {
        if (!string.Equals(database.Schema.Sha256, SchemaFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The LINE database fingerprint does not match this exact profile.");
        }

        foreach (var (table, required) in Required)
        {
            await using var command = database.Connection.CreateCommand();
            command.CommandText = "SELECT name FROM pragma_table_xinfo($table);";
            command.Parameters.AddWithValue("$table", table);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var actual = new HashSet<string>(StringComparer.Ordinal);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                actual.Add(reader.GetString(0));
            }

            // Missing names are sorted ordinally so the error text is the same on every run.
            var missing = required.Except(actual, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            if (missing.Length > 0)
            {
                throw new InvalidDataException(
                    $"The exact LINE schema profile is missing required {table} columns: {string.Join(", ", missing)}. " +
                    $"Available structural columns: {string.Join(", ", actual.Order(StringComparer.Ordinal))}.");
            }
        }
    }
}
