using System.CodeDom.Compiler;
using System.Globalization;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Threema's Core Data database: its chats live in ZMESSAGE, ZCONVERSATION and ZCONTACT, and Z_PRIMARYKEY maps every
/// Z_ENT number to a model name.
///
/// Some columns come in numbered families (ZTYPE, ZTHUMBNAIL, ZDURATION) whose numbers differ between builds; each
/// model's column is picked by which member of the family its rows actually fill.
/// </summary>
internal sealed partial class ThreemaSchema
{
    /// <summary>Every message body Threema stores is an instance of one of these models.</summary>
    public static readonly string[] MessageEntities = ["TextMessage", "ImageMessage", "VideoMessage", "AudioMessage", "FileMessage", "LocationMessage", "BallotMessage", "SystemMessage"];

    private static readonly string[] RequiredMessageColumns = ["Z_PK", "Z_ENT", "ZCONVERSATION", "ZDATE", "ZISOWN"];
    private static readonly string[] RequiredContactColumns = ["Z_PK", "ZIDENTITY"];

    private readonly IReadOnlyDictionary<string, string> _message;
    private readonly IReadOnlyDictionary<string, string> _conversation;
    private readonly IReadOnlyDictionary<string, string> _contact;

    /// <summary>Which Z_ENT number stands for each model name listed in Z_PRIMARYKEY.</summary>
    public IReadOnlyDictionary<string, long> Entities { get; }

    /// <summary>The Z_ENT value of a named model, absent when this build of Threema never writes that model.</summary>
    public long? Entity(string name) => Entities.TryGetValue(name, out var number) ? number : null;

    /// <summary>The column's name inside ZMESSAGE, when this build of Threema stores it at all.</summary>
    public string? Message(string column) => _message.GetValueOrDefault(column);

    /// <summary>The column's name inside ZCONVERSATION, when this build of Threema stores it at all.</summary>
    public string? Conversation(string column) => _conversation.GetValueOrDefault(column);

    /// <summary>The column's name inside ZCONTACT, when this build of Threema stores it at all.</summary>
    public string? Contact(string column) => _contact.GetValueOrDefault(column);

    /// <summary>True when ZMESSAGE or ZCONTACT has a column ending in ENCRYPTED.</summary>
    public bool IsRemoteSecretModel => _message.Keys.Any(name => name.EndsWith("ENCRYPTED", StringComparison.OrdinalIgnoreCase))
        || _contact.Keys.Any(name => name.EndsWith("ENCRYPTED", StringComparison.OrdinalIgnoreCase));

    /// <summary>The numbered ZTYPE column that FileMessage rows fill.</summary>
    public string? FileType { get; private set; }

    /// <summary>The numbered ZTYPE column that SystemMessage rows fill.</summary>
    public string? SystemType { get; private set; }

    /// <summary>The numbered ZTHUMBNAIL column that FileMessage rows fill.</summary>
    public string? FileThumbnail { get; private set; }

    /// <summary>The numbered ZTHUMBNAIL column that ImageMessage rows fill.</summary>
    public string? ImageThumbnail { get; private set; }

    /// <summary>The numbered ZTHUMBNAIL column that VideoMessage rows fill.</summary>
    public string? VideoThumbnail { get; private set; }

    /// <summary>The numbered ZDURATION column that AudioMessage rows fill.</summary>
    public string? AudioDuration { get; private set; }

    /// <summary>The numbered ZDURATION column that VideoMessage rows fill.</summary>
    public string? VideoDuration { get; private set; }

    /// <summary>The ZIMAGEDATA table, when this database has one with Z_PK and ZDATA.</summary>
    public string? ImageDataTable { get; private set; }

    /// <summary>The ZFILEDATA table, when this database has one with Z_PK and ZDATA.</summary>
    public string? FileDataTable { get; private set; }

    /// <summary>The ZVIDEODATA table, when this database has one with Z_PK and ZDATA.</summary>
    public string? VideoDataTable { get; private set; }

    /// <summary>The ZAUDIODATA table, when this database has one with Z_PK and ZDATA.</summary>
    public string? AudioDataTable { get; private set; }

    /// <summary>The ZBALLOT table naming polls, when this build of Threema has one.</summary>
    public string? BallotTable { get; private set; }

    /// <summary>The ZDISTRIBUTIONLIST table naming broadcast lists, when this build of Threema has one.</summary>
    public string? DistributionListTable { get; private set; }

    /// <summary>The group membership join table with its group and member columns, when this database has one.</summary>
    public (string Table, string Group, string Contact)? Members { get; private set; }

    /// <summary>Every table this schema maps; the other tables are counted as unmapped.</summary>
    public IReadOnlyList<string> Interpreted { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Only ResolveAsync builds an instance, after the required tables, columns and at least one
    /// message model have been confirmed.
    /// </summary>
    private ThreemaSchema(IReadOnlyDictionary<string, long> entities,
        IReadOnlyDictionary<string, string> message,
        IReadOnlyDictionary<string, string> conversation,
        IReadOnlyDictionary<string, string> contact)
    {
        Entities = entities;
        _message = message;
        _conversation = conversation;
        _contact = contact;
    }

    /// <summary>
    /// Exactly one of Schema and Problem is non-null.
    /// </summary>
    public static async Task<(ThreemaSchema? Schema, string? Problem, long UnmappedTableCount)> ResolveAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
        // Lookups ignore case but return the database's own spelling, and that spelling is what
        // later queries quote.
        string? FindTable(string name) => tables.FirstOrDefault(value => value.Equals(name, StringComparison.OrdinalIgnoreCase));

        async Task<string?> FindDataTable(string name)
        {
            if (FindTable(name) is not { } table)
                return null;
            var columns = await MessengerReaderSupport.TableColumnsAsync(connection, table, cancellationToken).ConfigureAwait(false);
            // A data table without both Z_PK and ZDATA is treated as absent, so it is neither read
            // nor counted as interpreted.
            return columns.ContainsKey("Z_PK") && columns.ContainsKey("ZDATA") ? table : null;
        }

        var messages = FindTable("ZMESSAGE");
        var conversations = FindTable("ZCONVERSATION");
        var contacts = FindTable("ZCONTACT");
        var primaryKeys = FindTable("Z_PRIMARYKEY");
        // All four tables are needed. A failure returns a Problem phrased to follow a subject,
        // with an unmapped count of 0.
        if (messages is null || conversations is null || contacts is null || primaryKeys is null)
            return (null, "it does not have Threema's ZMESSAGE, ZCONVERSATION, ZCONTACT and Z_PRIMARYKEY tables.", 0);

        var MessageColumns = await MessengerReaderSupport.TableColumnsAsync(connection, messages, cancellationToken).ConfigureAwait(false);
        var c = await MessengerReaderSupport.TableColumnsAsync(connection, conversations, cancellationToken).ConfigureAwait(false);
        var ContactColumns = await MessengerReaderSupport.TableColumnsAsync(connection, contacts, cancellationToken).ConfigureAwait(false);
        string[] missing =
        [
            .. RequiredMessageColumns.Where(name => !MessageColumns.ContainsKey(name)).Select(name => "ZMESSAGE." + name),
            .. c.ContainsKey("Z_PK") ? [] : new[] { "ZCONVERSATION.Z_PK" },
            .. RequiredContactColumns.Where(name => !ContactColumns.ContainsKey(name)).Select(name => "ZCONTACT." + name)
        ];
        if (missing.Length > 0)
            return (null, "it is missing columns every Threema model has: " + string.Join(", ", missing) + ".", 0);

        var entities = new Dictionary<string, long>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT Z_ENT, Z_NAME FROM " + MessengerReaderSupport.Quote(primaryKeys) + ";";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows with a NULL Z_ENT or an empty name are skipped. If a name repeats, the
                // later row overwrites the earlier one.
                if (reader.IsDBNull(0))
                    continue;
                var name = MessengerReaderSupport.GetText(reader, 1);
                if (name is { Length: > 0 })
                    entities[name] = MessengerReaderSupport.GetInt64(reader, 0);
            }
        }
        // One known message model is enough to accept the database. The others just resolve to a
        // null Entity.
        if (!MessageEntities.Any(entities.ContainsKey))
            return (null, "its Z_PRIMARYKEY names none of Threema's message entities.", 0);

        var schema = new ThreemaSchema(entities, MessageColumns, c, ContactColumns);
        // This runs after construction because picking columns reads _message and Entity().
        await schema.ResolveFamiliesAsync(connection, messages, cancellationToken).ConfigureAwait(false);

        schema.ImageDataTable = await FindDataTable("ZIMAGEDATA").ConfigureAwait(false);
        schema.FileDataTable = await FindDataTable("ZFILEDATA").ConfigureAwait(false);
        schema.VideoDataTable = await FindDataTable("ZVIDEODATA").ConfigureAwait(false);
        schema.AudioDataTable = await FindDataTable("ZAUDIODATA").ConfigureAwait(false);

        var ballot = FindTable("ZBALLOT");
        if (ballot is not null)
        {
            var ballotColumns = await MessengerReaderSupport.TableColumnsAsync(connection, ballot, cancellationToken).ConfigureAwait(false);
            // A ZBALLOT without Z_PK or ZTITLE is treated as absent.
            if (!ballotColumns.ContainsKey("Z_PK") || !ballotColumns.ContainsKey("ZTITLE"))
                ballot = null;
        }
        schema.BallotTable = ballot;

        var list = FindTable("ZDISTRIBUTIONLIST");
        if (list is not null)
        {
            var listColumns = await MessengerReaderSupport.TableColumnsAsync(connection, list, cancellationToken).ConfigureAwait(false);
            // A ZDISTRIBUTIONLIST without Z_PK or ZNAME is treated as absent.
            if (!listColumns.ContainsKey("Z_PK") || !listColumns.ContainsKey("ZNAME"))
                list = null;
        }
        schema.DistributionListTable = list;

        foreach (var candidate in tables.Where(name => JoinTable().IsMatch(name)))
        {
            var columns = await MessengerReaderSupport.TableColumnsAsync(connection, candidate, cancellationToken).ConfigureAwait(false);
            var group = columns.Keys.FirstOrDefault(name => Regex.IsMatch(name, "^Z_\\d+GROUPCONVERSATIONS$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            var contact = columns.Keys.FirstOrDefault(name => Regex.IsMatch(name, "^Z_\\d+MEMBERS$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            // A table counts only when it has both a group and a member column. The first such
            // table wins and any later match is ignored.
            if (group is not null && contact is not null)
            {
                // Members holds the column dictionary's values for the matched keys, not the keys
                // themselves.
                schema.Members = (candidate, columns[group], columns[contact]);
                break;
            }
        }

        var mapped = new[] { messages, conversations, contacts, schema.ImageDataTable, schema.FileDataTable, schema.VideoDataTable, schema.AudioDataTable, schema.BallotTable, schema.DistributionListTable, schema.Members?.Table };
        // Tables that were not found or were rejected are null here and are dropped, so
        // Interpreted lists only tables that exist.
        schema.Interpreted = mapped.Where(name => name is not null).Select(name => name!).ToArray();
        // Tables starting with Z_ or ACH are left out of the unmapped count. That covers
        // Z_PRIMARYKEY and the join tables, which are never in Interpreted.
        var unmappedCount = tables.Count(name => !schema.Interpreted.Contains(name, StringComparer.OrdinalIgnoreCase) && !name.StartsWith("Z_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("ACH", StringComparison.OrdinalIgnoreCase));
        return (schema, null, unmappedCount);
    }

    /// <summary>Picks, for each model, the numbered ZTYPE, ZTHUMBNAIL and ZDURATION column its rows fill.</summary>
    private async Task ResolveFamiliesAsync(SqliteConnection connection, string messages, CancellationToken cancellationToken)
    {
        async Task<Dictionary<string, string?>> PickColumnsAsync(string stem, string[] owners)
        {
            // Every owner is seeded with null, so the lookups by model name after each pick never
            // miss a key.
            var resolved = owners.ToDictionary(owner => owner, _ => (string?)null, StringComparer.Ordinal);
            // The stem followed by nothing but digits, such as ZTYPE1 and ZTYPE2.
            string[] candidates = [.. _message.Values.Where(name =>
                name.StartsWith(stem, StringComparison.OrdinalIgnoreCase) && name.Substring(stem.Length).All(char.IsAsciiDigit)).Order(StringComparer.OrdinalIgnoreCase)];
            // Without any numbered column the query is skipped and every owner stays null.
            if (candidates.Length == 0)
                return resolved;
            using var command = connection.CreateCommand();
            // count(column) counts only non-NULL values, so one GROUP BY pass gives, for each
            // Z_ENT, how many rows fill each candidate.
            command.CommandText = "SELECT Z_ENT, "
                + string.Join(", ", candidates.Select(column => "count(" + MessengerReaderSupport.Quote(column) + ")"))
                + " FROM " + MessengerReaderSupport.Quote(messages) + " GROUP BY Z_ENT;";
            var counts = new Dictionary<long, long[]>();
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ordinal 0 is Z_ENT, so the candidate counts start at ordinal 1 and line up with
                // the candidates array.
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    counts[MessengerReaderSupport.GetInt64(reader, 0)] = Enumerable.Range(1, candidates.Length).Select(ordinal => MessengerReaderSupport.GetInt64(reader, ordinal)).ToArray();
            }
            foreach (var owner in owners)
            {
                var entity = Entity(owner);
                // A model that is absent from Z_PRIMARYKEY or has no rows in ZMESSAGE stays null.
                if (entity is null || !counts.TryGetValue((long)entity, out var sums))
                    continue;
                // The first largest count wins, so on a tie the candidate that sorts earlier is
                // kept. Ordinal order puts ZTYPE10 before ZTYPE2. For example, counts [0, 120, 3]
                // over ZTYPE1, ZTYPE2 and ZTYPE3 pick ZTYPE2. Each model picks on its own, so two
                // models can end up with the same column.
                var available = Array.IndexOf(sums, sums.Max());
                // A model whose rows leave every candidate NULL keeps a null column instead of
                // taking the first candidate by default.
                if (sums[available] > 0)
                    resolved[owner] = candidates[available];
            }

            return resolved;
        }

        var types = await PickColumnsAsync("ZTYPE", ["FileMessage", "SystemMessage"]).ConfigureAwait(false);
        FileType = types["FileMessage"];
        SystemType = types["SystemMessage"];
        var thumbnails = await PickColumnsAsync("ZTHUMBNAIL", ["FileMessage", "ImageMessage", "VideoMessage"]).ConfigureAwait(false);
        FileThumbnail = thumbnails["FileMessage"];
        ImageThumbnail = thumbnails["ImageMessage"];
        VideoThumbnail = thumbnails["VideoMessage"];
        var durations = await PickColumnsAsync("ZDURATION", ["AudioMessage", "VideoMessage"]).ConfigureAwait(false);
        AudioDuration = durations["AudioMessage"];
        VideoDuration = durations["VideoMessage"];
    }

    /// <summary>A projected field, or the literal NULL when this Threema build has no such column.</summary>
    public static string Optional(string alias, string? column) => column is null ? "NULL" : alias + "." + MessengerReaderSupport.Quote(column);

    /// <summary>A field only one of the ambiguous models carries, or NULL for every other Z_ENT.</summary>
    public string ForEntity(string alias, string entity, string? column) => column is null || Entity(entity) is not { } number
        ? "NULL"
        : string.Create(CultureInfo.InvariantCulture, $"CASE WHEN {alias}.Z_ENT = {number} THEN {alias}.{MessengerReaderSupport.Quote(column)} END");

    /// <summary>
    /// Matches join tables such as Z_3MEMBERS or Z_12GROUPCONVERSATIONS, whatever the number and
    /// the case.
    /// </summary>
    [GeneratedRegex("^Z_\\d+(MEMBERS|GROUPCONVERSATIONS)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex JoinTable();
}
