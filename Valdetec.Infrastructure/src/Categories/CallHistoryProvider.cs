/*
 * Reads the call log from a backup's call history SQLite database and turns each ZCALLRECORD row
 * into a CallRecord, newest first. The database handle and the row list are each built once per
 * instance through lazies, so ProbeAsync, SummarizeAsync and ListAsync share one open and one
 * query. The query adapts to whichever columns the table actually has. Small static helpers coerce
 * loosely typed SQLite values into text, integers, booleans and a display label for the call kind.
 */
using System.Runtime.CompilerServices;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

public sealed class CallHistoryProvider : ICallHistoryProvider
{
    private readonly SessionDatabases _databases;
    private readonly InstalledAppCatalog? _apps;
    /// <summary>
    /// Opened on first use by either SummarizeAsync or LoadAsync; Lazy's default thread-safe mode
    /// means concurrent callers await the same task.
    /// </summary>
    private readonly Lazy<Task<SimpleCategoryDatabase.Handle>> _handle;
    /// <summary>
    /// Loaded with CancellationToken.None so one caller cannot cut short the shared load; ListAsync
    /// applies each caller's token only to that caller's own wait.
    /// </summary>
    private readonly Lazy<Task<IReadOnlyList<CallRecord>>> _rows;

    public CallHistoryProvider(SessionDatabases databases, InstalledAppCatalog? apps = null)
    {
        ArgumentNullException.ThrowIfNull(databases);
        _databases = databases;
        _apps = apps;
        _handle = new Lazy<Task<SimpleCategoryDatabase.Handle>>(() => SimpleCategoryDatabase.OpenAsync(_databases, KnownDatabases.CallHistory));
        _rows = new Lazy<Task<IReadOnlyList<CallRecord>>>(() => LoadAsync(CancellationToken.None));
    }

    public CategoryId Id => CategoryId.Calls;

    public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken) =>
        _databases.ProbeAsync(KnownDatabases.CallHistory, cancellationToken);

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<CallRecord> rows = await ListAsync(cancellationToken).ConfigureAwait(false);
        // By now this task has already completed, because the load behind ListAsync awaited the
        // same handle before querying.
        SimpleCategoryDatabase.Handle handle = await _handle.Value.ConfigureAwait(false);
        return new CategorySummary(rows.Count, "call", handle.Note);
    }

    public Task<IReadOnlyList<CallRecord>> ListAsync(CancellationToken cancellationToken) => _rows.Value.WaitAsync(cancellationToken);

    private async Task<IReadOnlyList<CallRecord>> LoadAsync(CancellationToken cancellationToken)
    {
        SimpleCategoryDatabase.Handle handle = await _handle.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return await SimpleCategoryDatabase.GuardAsync("call history", async () =>
        {
            await using SqliteConnection connection = await handle.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "ZCALLRECORD").ConfigureAwait(false))
            {
                throw new BackupException("The call history database in this backup has an unrecognized layout.");
            }

            await using SqliteCommand command = connection.CreateCommand();
            // Missing columns are selected as NULL under their own name, so every column keeps the
            // fixed ordinal 0 to 18 that the reader code below relies on, and tables that lack
            // some columns still load.
            HashSet<string> columns = await ColumnNamesAsync(connection, "ZCALLRECORD", cancellationToken).ConfigureAwait(false);
            string Column(string name) => columns.Contains(name) ? name : $"NULL AS {name}";
            command.CommandText = $"""
SELECT {Column("Z_PK")}, {Column("ZDATE")}, {Column("ZADDRESS")},
       {Column("ZORIGINATED")}, {Column("ZANSWERED")}, {Column("ZDURATION")},
       {Column("ZSERVICE_PROVIDER")}, {Column("ZISO_COUNTRY_CODE")},
       {Column("ZLOCATION")}, {Column("ZNAME")}, {Column("ZCALLTYPE")},
       {Column("ZDISCONNECTED_CAUSE")}, {Column("ZREAD")}, {Column("ZHASMESSAGE")},
       {Column("ZWASEMERGENCYCALL")}, {Column("ZVERIFICATIONSTATUS")},
       {Column("ZBLOCKEDBYEXTENSIONNAME")}, {Column("ZUNIQUE_ID")},
       {Column("ZCONVERSATIONID")}
FROM ZCALLRECORD
ORDER BY ZDATE DESC
""";
            List<CallRecord> rows = [];
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Direction is decided with originated first, then answered; a row with both flags
                // zero or NULL becomes Unanswered.
                bool originated = ReadBoolean(reader, 3);
                bool answered = ReadBoolean(reader, 4);
                string? service = ReadNullableText(reader, 6);
                int? callType = ReadNullableInt(reader, 10);
                rows.Add(new CallRecord(
                    reader.IsDBNull(1) ? null : SimpleCategoryDatabase.AppleSeconds(reader.GetDouble(1)),
                    ReadAddress(reader.IsDBNull(2) ? null : reader.GetValue(2)),
                    originated ? CallDirection.Outgoing : answered ? CallDirection.Incoming : CallDirection.Unanswered,
                    Kind(service, callType, _apps),
                    reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                    reader.IsDBNull(0) ? 0 : reader.GetInt64(0),
                    ReadNullableText(reader, 9),
                    ReadNullableText(reader, 7),
                    CleanLocation(ReadNullableText(reader, 8)),
                    service,
                    callType,
                    ReadNullableInt(reader, 11),
                    reader.IsDBNull(12) ? null : ReadBoolean(reader, 12),
                    ReadBoolean(reader, 13),
                    ReadBoolean(reader, 14),
                    ReadNullableInt(reader, 15),
                    ReadNullableText(reader, 16),
                    ReadNullableText(reader, 17),
                    ReadNullableText(reader, 18)));
            }

            return rows;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for a location wrapped in "&lt;&lt;" and "&gt;&gt;", e.g. "&lt;&lt;X&gt;&gt;",
    /// and passes every other value, including null, through unchanged.
    /// </summary>
    internal static string? CleanLocation(string? location) =>
        location is not null && location.StartsWith("<<", StringComparison.Ordinal) && location.EndsWith(">>", StringComparison.Ordinal)
            ? null
            : location;

    /// <summary>
    /// Text is kept as is, blob bytes are decoded as UTF-8, and NULL becomes "Unknown"; any other
    /// value uses its ToString.
    /// </summary>
    private static string ReadAddress(object? value) => value switch
    {
        string text => text,
        byte[] bytes => System.Text.Encoding.UTF8.GetString(bytes),
        null => "Unknown",
        var _ => value.ToString() ?? "Unknown",
    };

    private static async Task<HashSet<string>> ColumnNamesAsync(SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_xinfo($table)";
        command.Parameters.AddWithValue("$table", table);
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            result.Add(reader.GetString(0));
        }

        return result;
    }

    /// <summary>
    /// Reuses ReadAddress's coercion, but NULL and empty strings both come back as null instead of
    /// "Unknown".
    /// </summary>
    private static string? ReadNullableText(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : ReadAddress(reader.GetValue(index)) is { Length: > 0 } text ? text : null;

    /// <summary>
    /// Values outside the int range, such as 3000000000, and values ReadNumber cannot read yield
    /// null rather than an overflowed int.
    /// </summary>
    private static int? ReadNullableInt(SqliteDataReader reader, int index) => reader.IsDBNull(index)
        ? null
        : SimpleCategoryDatabase.ReadNumber(reader.GetValue(index)) is { } number && number >= int.MinValue && number <= int.MaxValue
            ? (int)number
            : null;

    /// <summary>
    /// NULL or unreadable values count as false; any nonzero number, such as 2 or -1, counts as
    /// true.
    /// </summary>
    private static bool ReadBoolean(SqliteDataReader reader, int index) =>
        !reader.IsDBNull(index) && SimpleCategoryDatabase.ReadNumber(reader.GetValue(index)) is { } number && number != 0;

    /// <summary>
    /// A blank service is treated as FaceTime for the call type codes 8 and 16: service null with
    /// type 8 gives "FaceTime video", while "com.apple.Telephony" with type 8 gives "Phone". Other
    /// non-blank services are named through CallApps, with the raw service string as fallback, and
    /// a blank service with any other type gives "Call".
    /// </summary>
    internal static string Kind(string? service, int? callType, InstalledAppCatalog? apps = null)
    {
        bool isFaceTime = string.IsNullOrWhiteSpace(service) || service.Contains("FaceTime", StringComparison.OrdinalIgnoreCase);
        return callType switch
        {
            8 when isFaceTime => "FaceTime video",
            16 when isFaceTime => "FaceTime audio",
            var _ when service?.Contains("FaceTime", StringComparison.OrdinalIgnoreCase) == true => "FaceTime",
            var _ when string.Equals(service, "com.apple.Telephony", StringComparison.OrdinalIgnoreCase) => "Phone",
            var _ when !string.IsNullOrWhiteSpace(service) => CallApps.Name(service, apps) ?? service,
            var _ => "Call",
        };
    }
}
