using System.IO;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

public sealed record WhatsAppSchemaProfile(
    string Name,
    string SchemaFingerprint,
    IReadOnlySet<string> KnownTables)
{
    internal async Task ValidateAsync(MessengerSqliteDatabase database, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Ordinal comparison, so a fingerprint that differs only in letter case does not match.
        if (!string.Equals(database.Schema.Sha256, SchemaFingerprint, StringComparison.Ordinal))
            throw new InvalidDataException("The WhatsApp database fingerprint does not match this exact schema profile.");
        foreach (var (table, required) in RequiredColumns)
        {
            var actual = new HashSet<string>(StringComparer.Ordinal);
            using var command = database.Connection.CreateCommand();
            command.CommandText = "SELECT name FROM pragma_table_xinfo($table);";
            command.Parameters.AddWithValue("$table", table);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) actual.Add(reader.GetString(0));
            // Extra columns in the database are allowed; only absent ones fail. They are sorted so
            // the error message is the same from run to run.
            var missing = required.Except(actual, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
            if (missing.Length != 0)
                throw new InvalidDataException($"The exact WhatsApp schema profile is missing required {table} columns: {string.Join(", ", missing)}.");
        }
    }

    /// <summary>
    /// Table names map to the column names that must be present, keyed and compared ordinally, so
    /// case must match exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> RequiredColumns =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            ["ZWACHATSESSION"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Z_PK", "ZARCHIVED", "ZUNREADCOUNT", "ZSESSIONTYPE", "ZLASTMESSAGEDATE", "ZLASTMESSAGE",
                "ZCONTACTJID", "ZLASTMESSAGETEXT", "ZPARTNERNAME", "ZSAVEDINPUT"
            },
            ["ZWAMESSAGE"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Z_PK", "ZISFROMME", "ZMESSAGESTATUS", "ZMESSAGETYPE", "ZSTARRED", "ZCHATSESSION",
                "ZMEDIAITEM", "ZPARENTMESSAGE", "ZMESSAGEDATE", "ZFROMJID", "ZPUSHNAME", "ZTEXT"
            },
            ["ZWAMEDIAITEM"] = new HashSet<string>(StringComparer.Ordinal)
            {
                "Z_PK", "ZFILESIZE", "ZMESSAGE", "ZLATITUDE", "ZLONGITUDE", "ZMEDIALOCALPATH",
                "ZTHUMBNAILLOCALPATH", "ZTITLE", "ZVCARDNAME", "ZVCARDSTRING"
            },
            ["ZWAPROFILEPICTUREITEM"] = new HashSet<string>(StringComparer.Ordinal)
                { "Z_PK", "ZJID", "ZPATH", "ZPICTUREID" },
            ["ZWAPROFILEPUSHNAME"] = new HashSet<string>(StringComparer.Ordinal)
                { "Z_PK", "ZJID", "ZPUSHNAME" }
        };
}

public static class WhatsAppSchemaProfiles
{
    public const string CurrentFingerprint = "3cab436d41a6bdbd89c6bec96bae5ead0fe89f289d6048e39ec755b47d445384";
    public const string Legacy2026Fingerprint = "23ec34fab6a5fe740e2bc3a7cb2b865480ba178a55bc0b0ce0b46361e137c8df";

    /// <summary>
    /// Throws for a null or whitespace fingerprint, and returns null for a fingerprint with no
    /// profile.
    /// </summary>
    public static WhatsAppSchemaProfile? Resolve(string exactFingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exactFingerprint);
        return Profiles.GetValueOrDefault(exactFingerprint);
    }

    /// <summary>
    /// Shared as KnownTables by both profiles.
    /// </summary>
    private static readonly IReadOnlySet<string> CoreDataTables = new HashSet<string>(StringComparer.Ordinal)
    {
        "ZWABLACKLISTITEM", "ZWACHATPROPERTIES", "ZWACHATPUSHCONFIG", "ZWACHATSESSION", "ZWAGROUPINFO",
        "ZWAGROUPMEMBER", "ZWAGROUPMEMBERSCHANGE", "ZWAMEDIAITEM", "ZWAMESSAGE", "ZWAMESSAGEDATAITEM",
        "ZWAMESSAGEINFO", "ZWAPROFILEPICTUREITEM", "ZWAPROFILEPUSHNAME", "ZWAVCARDMENTION",
        "ZWAZ1PAYMENTTRANSACTION", "Z_METADATA", "Z_MODELCACHE", "Z_PRIMARYKEY"
    };

    /// <summary>
    /// Each key equals the profile's own SchemaFingerprint, so a profile resolved from a database's
    /// Sha256 passes the fingerprint check in ValidateAsync.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, WhatsAppSchemaProfile> Profiles =
        new Dictionary<string, WhatsAppSchemaProfile>(StringComparer.Ordinal)
        {
            [CurrentFingerprint] = new("whatsapp-ios-coredata-2026-08", CurrentFingerprint, CoreDataTables),
            [Legacy2026Fingerprint] = new("whatsapp-ios-coredata-2026-legacy", Legacy2026Fingerprint, CoreDataTables)
        };
}
