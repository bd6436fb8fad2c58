/*
 * Identifies a KakaoTalk talk/message database pair by exact schema-hash pairs and builds a
 * KakaoTalkSchemaProfile carrying the matched id, profile fingerprint and layout. It also reports
 * how many tables fall outside the expected set, and how many rows they hold. ResolveAsync picks
 * the registration first and only then calls CountUnknownTablesAsync on each database, so an
 * unmatched pair never runs any table queries.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Selects a known schema profile by fingerprint. Unknown variants are rejected.</summary>
public static class KakaoTalkSchemaProfiles
{
    /// <summary>
    /// Each pair of constants below is compared ordinally against the Sha256 of the talk and
    /// message schemas; the third constant in each group is the fingerprint reported for that
    /// profile.
    /// </summary>
    public const string TalkFingerprint = "297daefd1a85bc4a05e8ac84dc8c44e57f9360ac6dca3d73a4b25ad82ab6417b";
    public const string MessageFingerprint = "b3358d9e91b8ede6162d2d1f66a8cc2057886dd9c86142b23ab10bd85f700d1a";
    public const string CurrentFingerprint = "c8d1a6d6fe3d5b32155725e55f04e4aa63f8b51dd316d542b240a0fc421891ff";
    public const string LegacyTalkFingerprint = "a30f4acc5c218a8f13cbda31a4eefca7983e02e66fb47d93c3a30d41d0297468";
    public const string LegacyMessageFingerprint = "a4fe7efa0bf188270e390fc4387c8261a71596c9a6812926f1ba8618f39d3d4a";
    public const string LegacyProfileFingerprint = "e685e7c72262a83b00fafc3db79b2157f1d8f336a96b9ac34c6ddfcfd2f5c212";
    public const string ClassicTalkFingerprint = "b75d959a925da51849c0775f1472eaa73fb4b01fa797939e0c633356a6d13953";
    public const string ClassicMessageFingerprint = "fe7c32187cfc2addc7eba53e05fabec5a96e18c1d8f288ad4f1bfa86f04e3ea0";
    public const string ClassicProfileFingerprint = "1cf0655ac933eb685939ec89dd658e203fb11947d102637cde2a66f1a955266a";

    public static async Task<KakaoTalkSchemaProfile?> ResolveAsync(
        MessengerSqliteDatabase talk,
        MessengerSqliteDatabase messages,
        CancellationToken cancellationToken)
    {
        // Both hashes must belong to the same row: a current talk schema paired with a legacy
        // message schema matches nothing and falls through to null. Only the classic pair selects
        // the Classic layout.
        var registration = string.Equals(talk.Schema.Sha256, TalkFingerprint, StringComparison.Ordinal) &&
                           string.Equals(messages.Schema.Sha256, MessageFingerprint, StringComparison.Ordinal)
            ? ("kakaotalk-ios-talk-grdb-2026-08", CurrentFingerprint, KakaoTalkSchemaLayout.Modern)
            : string.Equals(talk.Schema.Sha256, LegacyTalkFingerprint, StringComparison.Ordinal) &&
              string.Equals(messages.Schema.Sha256, LegacyMessageFingerprint, StringComparison.Ordinal)
                ? ("kakaotalk-ios-talk-grdb-2026-legacy", LegacyProfileFingerprint, KakaoTalkSchemaLayout.Modern)
                : string.Equals(talk.Schema.Sha256, ClassicTalkFingerprint, StringComparison.Ordinal) &&
                  string.Equals(messages.Schema.Sha256, ClassicMessageFingerprint, StringComparison.Ordinal)
                    ? ("kakaotalk-ios-talk-grdb-classic", ClassicProfileFingerprint, KakaoTalkSchemaLayout.Classic)
                    : ((string Id, string Fingerprint, KakaoTalkSchemaLayout Layout)?)null;
        // On null no table is inspected, so an unmatched pair costs only the hash comparisons.
        if (registration is null) return null;

        long unknownTables = 0;
        long unknownRecords = 0;
        // Each database is checked against its own expected tables; the bookkeeping tables skipped
        // in CountUnknownTablesAsync apply to both.
        foreach (var database in new[]
        {
            (db:talk, known:new HashSet<string>(new[] { "ZCHAT", "ZUSER", "Z_1MEMBERS" }, StringComparer.Ordinal)),
            (db:messages, known:new HashSet<string>(new[] { "Message" }, StringComparer.Ordinal))
        })
        {
            var counts = await CountUnknownTablesAsync(
                database.db,
                database.known,
                cancellationToken).ConfigureAwait(false);
            // Totals span both files, e.g. two extra talk tables with 10 and 5 rows plus one extra
            // message table with 3 rows give 3 tables and 18 records.
            unknownTables += counts.Tables;
            unknownRecords += counts.Records;
        }

        return new KakaoTalkSchemaProfile(
            registration.Value.Id,
            registration.Value.Fingerprint,
            talk.Schema.Sha256,
            messages.Schema.Sha256,
            unknownTables,
            unknownRecords,
            registration.Value.Layout);
    }

    /// <summary>
    /// Returns the count of unexpected tables and their combined row count; rows in expected tables
    /// are not counted.
    /// </summary>
    private static async Task<(long Tables, long Records)> CountUnknownTablesAsync(
        MessengerSqliteDatabase database,
        HashSet<string> known,
        CancellationToken cancellationToken)
    {
        using var command = database.Connection.CreateCommand();
        // Names come back sorted, so the buffered list has a stable order.
        command.CommandText =
            "SELECT name FROM sqlite_schema WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Names are collected first and counted only after the reader has been fully read.
        var unknown = new List<string>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = reader.GetString(0);
            if (!known.Contains(name) && !string.Equals(name, "Z_METADATA", StringComparison.Ordinal) &&
                !string.Equals(name, "Z_MODELCACHE", StringComparison.Ordinal) &&
                !string.Equals(name, "Z_PRIMARYKEY", StringComparison.Ordinal) &&
                !string.Equals(name, "grdb_migrations", StringComparison.Ordinal))
            {
                unknown.Add(name);
            }
        }

        long records = 0;
        foreach (var table in unknown)
        {
            using var count = database.Connection.CreateCommand();
            // The table name is quoted as an identifier with embedded quotes doubled, so a name
            // such as a"b becomes "a""b".
            count.CommandText = "SELECT count(*) FROM \"" + table.Replace("\"", "\"\"", StringComparison.Ordinal) + "\";";
            // count(*) yields an integer, converted with invariant culture and added to the
            // running total.
            records += Convert.ToInt64(
                await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture);
        }

        // An empty list gives (0, 0).
        return (unknown.Count, records);
    }
}
