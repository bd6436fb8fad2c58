/*
 * Builds a map from account identifiers to display names out of two SQLite databases. LoadAsync
 * first decodes a serialized user-store blob from the main database. When a second database is
 * given, it then locates the one contacts collection there and derives the FlatBuffers slot layout
 * from the schema text stored beside it using FacebookContactSlots. Each row is then read through
 * ReadContact. Both passes add into one shared dictionary with TryAdd, so a user-store name is
 * kept over a later one for the same identifier. Per-source counts, a viewer taken from the
 * collection topic and a contact-store state are recorded alongside.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial record FacebookContactSlots(
    int StructuredName,
    int RepresentedProfile,
    int NameText,
    int ActorId,
    int? ActorUsername)
{
    /// <summary>
    /// Line comments are stripped first so that braces, colons or semicolons inside them cannot
    /// disturb the declaration parsing.
    /// </summary>
    [GeneratedRegex(@"//[^\n]*", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex Comment();

    [GeneratedRegex(@"\bunion\s+(\w+)", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex UnionDeclaration();

    /// <summary>
    /// Captures a table or struct name and its body up to the first closing brace, skipping any
    /// parenthesised attribute list before the brace.
    /// </summary>
    [GeneratedRegex(@"\b(?:table|struct)\s+(\w+)\s*(?:\([^)]*\))?\s*\{([^}]*)\}", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex TableDeclaration();

    [GeneratedRegex(@"\bid\s*:\s*(\d+)", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 250)]
    private static partial Regex ExplicitId();

    /// <summary>
    /// Returns null for blank text, text over 256K characters, a regex timeout, or a schema missing
    /// any required table, field or string type.
    /// </summary>
    public static FacebookContactSlots? FromIdl(string? idl)
    {
        if (string.IsNullOrWhiteSpace(idl) || idl.Length > 256 * 1024) return null;
        try
        {
            var source = Comment().Replace(idl, string.Empty);
            var unions = UnionDeclaration().Matches(source)
                .Select(match => match.Groups[1].Value)
                .ToHashSet(StringComparer.Ordinal);
            // Maps table name to field name to (slot, normalized type). A repeated table name
            // keeps its last declaration.
            var tables = new Dictionary<string, Dictionary<string, (int Field, string Type)>>(StringComparer.Ordinal);
            foreach (Match block in TableDeclaration().Matches(source))
            {
                tables[block.Groups[1].Value] = Fields(block.Groups[2].Value, unions);
            }

            // Follows Contact.structured_name to that table's text string, and
            // Contact.represented_profile to that table's id string. Field types are looked up as
            // table names, so a vector-typed field, stored as "[T]", fails the lookup.
            if (!tables.TryGetValue("Contact", out var contact) ||
                !contact.TryGetValue("structured_name", out var structuredName) ||
                !contact.TryGetValue("represented_profile", out var representedProfile) ||
                !tables.TryGetValue(structuredName.Type, out var structuredNameTable) ||
                !structuredNameTable.TryGetValue("text", out var nameText) ||
                !nameText.Type.Equals("string", StringComparison.Ordinal) ||
                !tables.TryGetValue(representedProfile.Type, out var actorTable) ||
                !actorTable.TryGetValue("id", out var actorId) ||
                !actorId.Type.Equals("string", StringComparison.Ordinal))
            {
                return null;
            }

            // The username slot is optional. It is only recorded when its type is a plain string,
            // and it is later used only as a fallback name.
            int? username = actorTable.TryGetValue("username", out var actorUsername) &&
                actorUsername.Type.Equals("string", StringComparison.Ordinal)
                    ? actorUsername.Field
                    : null;
            return new FacebookContactSlots(
                structuredName.Field,
                representedProfile.Field,
                nameText.Field,
                actorId.Field,
                username);
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// Numbers fields in declaration order, each one continuing from the previous field's slot,
    /// with explicit id attributes taking precedence.
    /// </summary>
    private static Dictionary<string, (int Field, string Type)> Fields(string body, HashSet<string> unions)
    {
        var result = new Dictionary<string, (int Field, string Type)>(StringComparer.Ordinal);
        var implicitField = 0;
        foreach (var declaration in body.Split(';'))
        {
            var separator = declaration.IndexOf(':', StringComparison.Ordinal);
            // Fragments with no colon, or with one at the start, are not declarations. An example
            // is the whitespace after the final semicolon.
            if (separator <= 0) continue;
            var name = declaration[..separator].Trim();
            var rest = declaration[(separator + 1)..].Trim();
            var attributes = rest.IndexOf('(', StringComparison.Ordinal);
            // The type is cut before any attribute list and any default value, so "int = 5
            // (deprecated)" yields "int".
            var type = (attributes >= 0 ? rest[..attributes] : rest).Trim();
            var equals = type.IndexOf('=', StringComparison.Ordinal);
            if (equals >= 0) type = type[..equals].Trim();
            // Brackets and a namespace prefix are removed, so "[ns.Item]" normalizes to "Item".
            var normalized = type.Trim('[', ']', ' ');
            var dot = normalized.LastIndexOf('.');
            if (dot >= 0) normalized = normalized[(dot + 1)..];
            var explicitUnion = unions.Contains(normalized);
            // A union takes two slots, its type tag and then its value, and the value's slot is
            // recorded. Example: "a:string; u:Choice; b:int;" with Choice a union gives a=0, u=2,
            // b=3.
            var field = implicitField + (explicitUnion ? 1 : 0);
            if (attributes >= 0)
            {
                var idMatch = ExplicitId().Match(rest[attributes..]);
                if (idMatch.Success && int.TryParse(
                    idMatch.Groups[1].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var explicitId))
                {
                    // An explicit id replaces the computed slot, and the implicit fields after it
                    // count on from it.
                    field = explicitId;
                }
            }

            // Vector types keep their brackets, so they never match a table name or "string" in
            // FromIdl.
            result[name] = (field, type.StartsWith('[') ? "[" + normalized + "]" : normalized);
            implicitField = field + 1;
        }

        return result;
    }
}

/// <summary>
/// Holds the identifier-to-name map plus load statistics. The viewer can be filled in later, but
/// only while it is still unknown.
/// </summary>
internal sealed class FacebookMessengerLegacyDirectory
{
    private const string UserStoreKey = "customBlob_USER_STORE_v2";
    private const string ContactsDomain = "messenger_contacts_ios";

    private readonly Dictionary<string, string> _names;

    internal FacebookMessengerLegacyDirectory(
        IReadOnlyDictionary<string, string> names,
        string? viewerId,
        FacebookViewerSource viewerSource,
        long userStoreNames,
        long omnistoreNames,
        FacebookContactStoreState contactStoreState)
    {
        // Copied into a new ordinal dictionary, so later changes to the caller's dictionary do not
        // reach the directory.
        _names = new Dictionary<string, string>(names, StringComparer.Ordinal);
        ViewerId = viewerId;
        ViewerSource = viewerSource;
        UserStoreNameCount = userStoreNames;
        OmnistoreNameCount = omnistoreNames;
        ContactStoreState = contactStoreState;
    }

    public string? ViewerId { get; private set; }
    public FacebookViewerSource ViewerSource { get; private set; }
    public long UserStoreNameCount { get; }
    public long OmnistoreNameCount { get; }
    public FacebookContactStoreState ContactStoreState { get; }
    public int NameCount => _names.Count;

    public string? NameFor(string? fbid) =>
        fbid is not null && _names.TryGetValue(fbid, out var name) ? name : null;

    /// <summary>
    /// An existing viewer and its source are left unchanged.
    /// </summary>
    internal void AdoptParticipationViewer(string viewerId)
    {
        if (ViewerId is null)
        {
            ViewerId = viewerId;
            ViewerSource = FacebookViewerSource.ThreadParticipation;
        }
    }

    public static async Task<FacebookMessengerLegacyDirectory> LoadAsync(
        MessengerSqliteDatabase orca,
        MessengerSqliteDatabase? omnistore,
        FacebookContactStoreState omnistoreState,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(orca);

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // Runs first, so its names win over omnistore names for the same identifier. Database
        // errors here are not caught and end the whole load.
        var userStoreNames = await LoadUserStoreAsync(orca, names, cancellationToken).ConfigureAwait(false);

        long omnistoreNames = 0;
        string? viewer = null;
        // This is the reported state when no omnistore database is given.
        var storeState = omnistoreState;
        if (omnistore is not null)
        {
            // If reading fails partway, names already added stay in the shared dictionary, but the
            // omnistore count and viewer remain 0 and null.
            try
            {
                (omnistoreNames, viewer, storeState) = await LoadOmnistoreAsync(omnistore, names, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (SqliteException)
            {
                // A bad profile layer must not erase every thread we already assembled.
                storeState = FacebookContactStoreState.Unreadable;
            }
        }

        // A viewer found in the collection topic is reported with the ThreadParticipation source.
        // Without one, the source is Unknown.
        return new FacebookMessengerLegacyDirectory(names, viewer, viewer is null
            ? FacebookViewerSource.Unknown
            : FacebookViewerSource.ThreadParticipation,
            userStoreNames,
            omnistoreNames,
            storeState);
    }

    private static async Task<long> LoadUserStoreAsync(
        MessengerSqliteDatabase orca,
        Dictionary<string, string> names,
        CancellationToken cancellationToken)
    {
        await using var command = orca.Connection.CreateCommand();
        command.CommandText = "SELECT blob_data FROM blob_storage WHERE blob_key = $key LIMIT 1;";
        command.Parameters.AddWithValue("$key", UserStoreKey);
        // A missing row, a non-blob value or an empty blob all mean there are no user-store names.
        if (await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not byte[] blob ||
            blob.Length == 0)
        {
            return 0;
        }

        FacebookObjectValue decoded;
        try
        {
            decoded = FacebookMessengerObjectDecoder.DecodeRoot(blob);
        }
        catch (InvalidDataException)
        {
            // Private profile structure must not discard threads or unrelated cached exports.
            return 0;
        }
        long added = 0;
        // Each top-level entry may hold a map of profiles under USER_TO_USER_ID_CODING_KEY.
        // Entries without that map are skipped.
        foreach (var user in decoded.DictionaryPairs())
        {
            var userToUserId = user.Value.MapField("USER_TO_USER_ID_CODING_KEY");
            if (userToUserId is null) continue;
            foreach (var profile in userToUserId.DictionaryPairs())
            {
                var value = profile.Value;
                // The profile's own userId is preferred over the map key. The name falls back from
                // displayName, to first and last name joined, to username.
                var fbid = value.Field("userId")?.Identifier ?? profile.Key.Identifier;
                var nameValue = value.MapField("name");
                var name = nameValue?.TextField("displayName") ??
                    JoinName(nameValue?.TextField("firstName"), nameValue?.TextField("lastName")) ??
                    value.TextField("username");
                // TryAdd keeps the first name seen for an identifier, and only newly added entries
                // are counted.
                if (fbid is not null && name is not null && names.TryAdd(fbid, name.Trim())) added++;
            }
        }

        return added;
    }

    private static async Task<(long Added, string? Viewer, FacebookContactStoreState State)> LoadOmnistoreAsync(
        MessengerSqliteDatabase omnistore,
        Dictionary<string, string> names,
        CancellationToken cancellationToken)
    {
        string? topic = null;
        string? idl = null;

        await using (var collection = omnistore.Connection.CreateCommand())
        {
            // LIMIT 2 is enough to tell zero, one and several matching collections apart. Only
            // exactly one is read further.
            collection.CommandText = """
                SELECT collection_topic, idl FROM collections
                WHERE collection_domain = $domain
                ORDER BY collection_topic LIMIT 2;
                """;
            collection.Parameters.AddWithValue("$domain", ContactsDomain);
            await using var reader = await collection.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var rows = 0;
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rows++;
                topic = reader.IsDBNull(0) ? null : reader.GetString(0);
                idl = reader.IsDBNull(1) ? null : reader.GetString(1);
            }

            if (rows != 1)
            {
                return (0, null, rows == 0
                    ? FacebookContactStoreState.NoContactCollection
                    : FacebookContactStoreState.AmbiguousCollections);
            }
        }

        var viewer = ViewerFromTopic(topic);
        var slots = FacebookContactSlots.FromIdl(idl);
        // The topic also names the per-collection table that holds the contact rows.
        var tableName = "collection#" + ContactsDomain + ":" + topic;

        bool tableExists;
        await using (var exists = omnistore.Connection.CreateCommand())
        {
            exists.CommandText =
                "SELECT count(*) FROM sqlite_schema WHERE type='table' AND name=$name;";
            exists.Parameters.AddWithValue("$name", tableName);
            tableExists = Convert.ToInt64(
                await exists.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture) == 1;
        }

        // An unusable schema is reported ahead of a missing table, and the viewer is returned in
        // both cases.
        if (slots is null || !tableExists)
        {
            return (0, viewer, slots is null
                ? FacebookContactStoreState.UnsupportedContactLayout
                : FacebookContactStoreState.NoContactCollection);
        }

        long added = 0;
        await using var rowsCommand = omnistore.Connection.CreateCommand();
        // Table names cannot be bound as parameters, so the name is quoted as an identifier with
        // any embedded double quotes doubled.
        rowsCommand.CommandText = $"SELECT primary_key, blob FROM \"{tableName.Replace("\"", "\"\"", StringComparison.Ordinal)}\";";
        await using var contactReader = await rowsCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await contactReader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The primary key is turned into text whatever its storage type. It serves as the
            // identifier when the blob yields none.
            var key = contactReader.IsDBNull(0)
                ? null
                : Convert.ToString(contactReader.GetValue(0), CultureInfo.InvariantCulture);
            if (contactReader.IsDBNull(1) || contactReader.GetValue(1) is not byte[] blob) continue;
            var (read, name) = ReadContact(blob, slots);
            var fbid = read ?? key;
            if (fbid is not null && name is not null && names.TryAdd(fbid, name)) added++;
        }

        return (added, viewer, FacebookContactStoreState.Read);
    }

    /// <summary>
    /// Resolves the root table, then reads the identifier from the represented-profile table and
    /// the name from the structured-name table. A blank name falls back to the profile's username
    /// when that slot is known. Blank results become null, and only the name is trimmed.
    /// </summary>
    internal static (string? Fbid, string? Name) ReadContact(byte[] blob, FacebookContactSlots slots)
    {
        var buffer = blob.AsSpan();
        var root = FacebookMessengerFlatBuffer.RootTable(buffer);
        if (root < 0) return (null, null);
        var represented = FacebookMessengerFlatBuffer.Table(buffer, root, slots.RepresentedProfile);
        var fbidText = represented < 0 ? null : FacebookMessengerFlatBuffer.String(buffer, represented, slots.ActorId);
        var structuredName = FacebookMessengerFlatBuffer.Table(buffer, root, slots.StructuredName);
        var name = structuredName < 0 ? null : FacebookMessengerFlatBuffer.String(buffer, structuredName, slots.NameText);
        if (string.IsNullOrWhiteSpace(name) && represented >= 0 && slots.ActorUsername is { } username)
            name = FacebookMessengerFlatBuffer.String(buffer, represented, username);
        return (string.IsNullOrWhiteSpace(fbidText) ? null : fbidText,
            string.IsNullOrWhiteSpace(name) ? null : name.Trim());
    }

    internal static string? ViewerFromTopic(string? topic)
    {
        // Example: "12345_contacts" gives "12345". A topic without an underscore is checked whole,
        // and one starting with an underscore keeps it and so fails the digit check.
        if (string.IsNullOrWhiteSpace(topic)) return null;
        var separator = topic.IndexOf('_', StringComparison.Ordinal);
        var prefix = separator > 0 ? topic[..separator] : topic;
        // Only 1 to 20 ASCII digits count as an identifier. Anything else yields null.
        return prefix.Length is > 0 and <= 20 && prefix.All(char.IsAsciiDigit)
            ? prefix
            : null;
    }

    private static string? JoinName(string? first, string? last)
    {
        // Blank parts are dropped before joining with a space, so ("Ann", null) gives "Ann" and
        // two blanks give null.
        var value = string.Join(' ', new[] { first, last }.Where(part => !string.IsNullOrWhiteSpace(part)));
        return value.Length == 0 ? null : value;
    }
}
