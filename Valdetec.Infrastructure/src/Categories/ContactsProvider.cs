using System.Globalization;
using System.Text;
using Valdetec.Core.Errors;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Presents the iOS address book: every contact card, its phones and emails grouped by the
/// label the backup recorded, the company beneath a person when one is recorded, and the
/// thumbnail the backup stored for each of them.
/// </summary>
public sealed class ContactsProvider : IContactsProvider
{
    const int PhoneProperty = 3, EmailProperty = 4;

    readonly SessionDatabases _databases;
    /// <summary>
    /// The summary and the list share one load. Lazy keeps the task once it is created, so a failed
    /// load is not retried and every later caller sees the same exception.
    /// </summary>
    readonly Lazy<Task<(IReadOnlyList<Contact> Contacts, string? Note)>> _loaded;
    readonly Lazy<Task<MaterializeResult>> _images;
    // Picture card to the cards of the same person, or null until the first picture request
    // after the list has loaded.
    Dictionary<long, long[]>? _pictureCards;

    public ContactsProvider(SessionDatabases databases)
    {
        _databases = databases ?? throw new ArgumentNullException(nameof(databases));
        _loaded = new Lazy<Task<(IReadOnlyList<Contact> Contacts, string? Note)>>(LoadAsync);
        // A session that records no picture store has pictures on no card, and resolving that
        // once spares every avatar request the same answer.
        _images = new Lazy<Task<MaterializeResult>>(() => _databases.GetAsync(KnownDatabases.ContactImages, CancellationToken.None));
    }

    public CategoryId Id => CategoryId.Contacts;

    public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
        => _databases.ProbeAsync(KnownDatabases.Contacts, cancellationToken);

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        // WaitAsync only ends this caller's wait. The shared load keeps running for other callers
        // and is never cancelled.
        var (contacts, note) = await _loaded.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new CategorySummary(contacts.Count, "contact", note);
    }

    public async Task<IReadOnlyList<Contact>> ListAsync(CancellationToken cancellationToken)
    {
        var (contacts, _) = await _loaded.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return contacts;
    }

    /// <summary>The thumbnail stored for a contact, or the full-size picture when there is no thumbnail.</summary>
    public Task<byte[]?> GetAvatarAsync(long contactId, CancellationToken cancellationToken)
        => GetImageAsync(contactId, fullSizeFirst: false, cancellationToken);

    /// <summary>The full-size picture stored for a contact, or the thumbnail when there is no other.</summary>
    public Task<byte[]?> GetPhotoAsync(long contactId, CancellationToken cancellationToken)
        => GetImageAsync(contactId, fullSizeFirst: true, cancellationToken);

    async Task<byte[]?> GetImageAsync(long contactId, bool fullSizeFirst, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is not caught below and reaches the caller.
            var resolved = await _images.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
            // No picture store resolved is a session that recorded none; there is no face to
            // show and nothing the reader needs to say.
            if (resolved is not MaterializeResult.Ready ready)
                return null;
            // The picture may sit on any card of the same person. Try the cards rather than
            // the one opened, and come back empty only when no card has a picture.
            var cards = await PictureCardsAsync(contactId).ConfigureAwait(false);
            // One connection serves every attempt for this request.
            await using var connection = await ready.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            // Avatars ask for the thumbnail first, photos for the full-size picture; each falls
            // back to the other table.
            var firstTable = fullSizeFirst ? "ABFullSizeImage" : "ABThumbnailImage";
            var secondTable = fullSizeFirst ? "ABThumbnailImage" : "ABFullSizeImage";
            // Both tables are tried for a card before moving to the next. A thumbnail on the photo
            // card therefore beats a full-size picture on another card.
            foreach (var card in cards)
            {
                var picture = await ReadStoredImageAsync(connection, firstTable, card).ConfigureAwait(false);
                if (picture is not null)
                    return picture;
                picture = await ReadStoredImageAsync(connection, secondTable, card).ConfigureAwait(false);
                if (picture is not null)
                    return picture;
            }
            return null;
        }
        // A damaged picture database costs only the pictures, never the whole list.
        catch (SqliteException) { return null; }
        catch (BackupException) { return null; }
    }

    /// <summary>The card the backup holds the picture for, mapped to the remaining cards of the same person.</summary>
    async Task<IReadOnlyList<long>> PictureCardsAsync(long recordId)
    {
        var cards = Volatile.Read(ref _pictureCards);
        if (cards is null)
        {
            // Before the list has loaded, the opened card alone is tried rather than starting
            // or waiting on the load.
            if (!_loaded.IsValueCreated || !_loaded.Value.IsCompletedSuccessfully)
                return [recordId];
            var (contacts, _) = await _loaded.Value.ConfigureAwait(false);
            cards = new Dictionary<long, long[]>();
            // A single card has no other copy to look at.
            foreach (var contact in contacts.Where(static contact => contact.SourceRecordIds.Count > 1))
                cards.TryAdd(contact.PhotoRecordId, [contact.PhotoRecordId, ..contact.SourceRecordIds.Where(id => id != contact.PhotoRecordId)]);
            // Two callers may build the map at once. Both build it from the same completed list,
            // so whichever write wins holds the same entries.
            Volatile.Write(ref _pictureCards, cards);
        }
        return cards.TryGetValue(recordId, out var matched) ? matched : [recordId];
    }

    /// <summary>
    /// The table name is spliced into the SQL rather than bound, so only the two fixed table names
    /// may reach it.
    /// </summary>
    static async Task<byte[]?> ReadStoredImageAsync(SqliteConnection connection, string table, long contactId)
    {
        // The two iOS layouts keep different tables; a missing one costs only its size.
        if (!await TableExistsAsync(connection, table).ConfigureAwait(false))
            return null;
        // SQLite promises nothing about which row a scalar takes when a person has several;
        // thumbnails take the lowest format.
        var formatOrder = table == "ABThumbnailImage" ? " ORDER BY format" : string.Empty;
        return await ReadImageAsync(connection, $"SELECT data FROM {table} WHERE record_id = $id AND data IS NOT NULL{formatOrder} LIMIT 1", contactId).ConfigureAwait(false);
    }

    static async Task<bool> TableExistsAsync(SqliteConnection connection, string table)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name";
        command.Parameters.AddWithValue("$name", table);
        // ExecuteScalar gives null when no row matches.
        return await command.ExecuteScalarAsync().ConfigureAwait(false) is not null;
    }

    static async Task<byte[]?> ReadImageAsync(SqliteConnection connection, string sql, long contactId)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", contactId);
        // A stored value that is not a blob reads as no picture.
        return await command.ExecuteScalarAsync().ConfigureAwait(false) as byte[];
    }

    async Task<(IReadOnlyList<Contact> Contacts, string? Note)> LoadAsync()
    {
        // No caller's token reaches the shared load, since one cancelled caller would otherwise
        // fail the load for everyone.
        var materialized = await _databases.GetAsync(KnownDatabases.Contacts, CancellationToken.None).ConfigureAwait(false);
        if (materialized is not MaterializeResult.Ready ready)
            throw new BackupException(((MaterializeResult.Unavailable)materialized).Reason);
        try { return await QueryAsync(ready).ConfigureAwait(false); }
        catch (SqliteException exception) { throw SqliteFailure.ToBackupException(exception, "address book"); }

        static async Task<(IReadOnlyList<Contact> Contacts, string? Note)> QueryAsync(MaterializeResult.Ready ready)
        {
            Dictionary<long, PersonLinkRow> links;
            Dictionary<long, (List<ContactPoint> Phones, List<ContactPoint> Emails)> points;
            List<PersonRow> rows;
            // The connection and reader close before merging, so the grouping below works on
            // memory alone.
            await using (var connection = await ready.Connections.OpenAsync(CancellationToken.None).ConfigureAwait(false))
            {
                // The shape check runs first, so a foreign file is reported as an unrecognized
                // layout rather than failing on a missing table.
                await RequireAddressBookShapeAsync(connection).ConfigureAwait(false);
                var labels = await ReadLabelsAsync(connection).ConfigureAwait(false);
                points = await ReadPointsAsync(connection, labels).ConfigureAwait(false);
                links = await ReadPersonLinksAsync(connection).ConfigureAwait(false);

                rows = [];
                await using var command = connection.CreateCommand();
                // Rows arrive in ROWID order, so the groups below appear in order of their lowest
                // row.
                command.CommandText = "SELECT * FROM ABPerson ORDER BY ROWID";
                await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
                // Columns are found by name, ignoring case, and a column missing from this layout
                // reads as null. ROWID must be a declared column, because SELECT * returns no
                // hidden rowid and its absence throws below.
                var columns = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, StringComparer.OrdinalIgnoreCase);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    rows.Add(new PersonRow(
                        ReadInt64(reader, columns, "ROWID")!.Value,
                        ReadString(reader, columns, "First"),
                        ReadString(reader, columns, "Last"),
                        ReadString(reader, columns, "Middle"),
                        ReadString(reader, columns, "Organization"),
                        ReadString(reader, columns, "Department"),
                        ReadString(reader, columns, "Note"),
                        ReadAppleDate(reader, columns, "Birthday"),
                        ReadString(reader, columns, "JobTitle"),
                        ReadString(reader, columns, "Nickname"),
                        ReadString(reader, columns, "Prefix"),
                        ReadString(reader, columns, "Suffix"),
                        ReadAppleDate(reader, columns, "CreationDate"),
                        ReadAppleDate(reader, columns, "ModificationDate"),
                        ReadString(reader, columns, "DisplayName"),
                        ReadString(reader, columns, "guid"),
                        ReadInt64(reader, columns, "StoreID"),
                        ReadInt64(reader, columns, "PersonLink"),
                        ReadInt64(reader, columns, "IsPreferredName") == 1,
                        ReadString(reader, columns, "FirstPhonetic"),
                        ReadString(reader, columns, "LastPhonetic"),
                        ReadString(reader, columns, "PreviousFamilyName")
                    ));
                }
            }

            var cards = rows
                .GroupBy(person =>
                {
                    // Cards without a link are separate people, not one person sharing the
                    // pseudo-link 0, so a negative row id keeps each one its own group.
                    return person.PersonLink is > 0 ? person.PersonLink.Value : -person.Id;
                })
                .Select(group => LinkedCards.Create(group.Key, group.OrderBy(static person => person.Id).ToArray(), links, points))
                .ToList();
            // Cards judged to be one person become one contact: phones, emails and details are
            // taken from every card, while the names come from the preferred card.
            var contacts = new List<Contact>();
            foreach (var group in SamePersonGroups(cards))
            {
                // Cards are indexed in order of their lowest ROWID, and each set is rooted at its
                // lowest index. The first card here is therefore the one holding the person's
                // oldest row, and its chosen row supplies the names.
                var preferredCard = group[0];
                var sourceRows = group.SelectMany(static cards => cards.Rows).OrderBy(static person => person.Id).ToArray();
                var link = preferredCard.Link;
                var preferred = preferredCard.Preferred;
                // Names come only from the preferred card's own rows, so a merged card's different
                // name never mixes in. Company, notes and the other details fall back across every
                // merged row.
                var first = FirstValue(preferred, preferredCard.Rows, static person => person.First);
                var last = FirstValue(preferred, preferredCard.Rows, static person => person.Last);
                var middle = FirstValue(preferred, preferredCard.Rows, static person => person.Middle);
                var company = FirstValue(preferred, sourceRows, static person => person.Organization);
                var nickname = FirstValue(preferred, sourceRows, static person => person.Nickname);
                var phones = MergePoints(sourceRows, points, selectPhones: true);
                var emails = MergePoints(sourceRows, points, selectPhones: false);
                var storedName = preferredCard.Name;

                contacts.Add(new Contact(preferred.Id, storedName ?? NamelessTitle(phones, emails), first, last, company, phones, emails)
                {
                    HasName = storedName is not null,
                    LinkId = preferred.PersonLink is > 0 ? preferred.PersonLink : null,
                    SourceRecordIds = [.. sourceRows.Select(static person => person.Id)],
                    SeparateContacts = group.Count,
                    StoreIds = [.. sourceRows.Where(static person => person.StoreId is > 0).Select(static person => person.StoreId!.Value).Distinct().Order()],
                    // A source of the same unified person may be the only card that the backup
                    // carries a picture for.
                    PhotoRecordId = link?.PreferredImagePersonId ?? sourceRows.FirstOrDefault(person => person.Id == preferred.Id)?.Id ?? preferred.Id,
                    ContactIdentifier = link?.Identifier ?? FirstValue(preferred, sourceRows, static person => person.Identifier),
                    MiddleName = middle,
                    Prefix = FirstValue(preferred, preferredCard.Rows, static person => person.Prefix),
                    Suffix = FirstValue(preferred, preferredCard.Rows, static person => person.Suffix),
                    PhoneticFirstName = FirstValue(preferred, preferredCard.Rows, static person => person.PhoneticFirst),
                    PhoneticLastName = FirstValue(preferred, preferredCard.Rows, static person => person.PhoneticLast),
                    MaidenName = FirstValue(preferred, preferredCard.Rows, static person => person.PreviousFamilyName),
                    Nickname = nickname,
                    Department = FirstValue(preferred, sourceRows, static person => person.Department),
                    JobTitle = FirstValue(preferred, sourceRows, static person => person.JobTitle),
                    Note = FirstValue(preferred, sourceRows, static person => person.Note),
                    Birthday = sourceRows.Select(static person => person.Birthday).FirstOrDefault(static value => value.HasValue),
                    CreatedAt = sourceRows.Where(static person => person.CreatedAt.HasValue).Min(static person => person.CreatedAt),
                    ModifiedAt = sourceRows.Where(static person => person.ModifiedAt.HasValue).Max(static person => person.ModifiedAt)
                });
            }
            // Named contacts first, then by their name.
            contacts.Sort((a, b) => a.HasName != b.HasName ? (a.HasName ? -1 : 1) : StringComparer.CurrentCultureIgnoreCase.Compare(a.DisplayName, b.DisplayName));
            return (contacts, ready.Note);
        }
    }

    /// <summary>
    /// Merges the points of linked source cards in their order. A point whose key an earlier card
    /// already supplied is dropped, so a phone is merged on its last ten digits and an email on its
    /// normalised form; within one card only an exact repeat of label and value is dropped.
    /// </summary>
    static List<ContactPoint> MergePoints(
        IReadOnlyList<PersonRow> sourceRows,
        Dictionary<long, (List<ContactPoint> Phones, List<ContactPoint> Emails)> points,
        bool selectPhones)
    {
        var merged = new List<ContactPoint>();
        var seen = new HashSet<(string? Label, string Value)>();
        var mergedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var person in sourceRows)
        {
            if (!points.TryGetValue(person.Id, out var cardPoints)) continue;
            // A card's keys are held back until the card is done. One card can keep two of its own
            // numbers that share a key, while a later card's twin is dropped. For example, "(555)
            // 010-2030" and "+1 555 010 2030" both key to tel:5550102030: on one card both stay,
            // but across two cards only the first card's number stays.
            var cardKeys = new List<string>();
            foreach (var point in selectPhones ? cardPoints.Phones : cardPoints.Emails)
            {
                var key = selectPhones ? PhoneKey(point.Value) : EmailKey(point.Value);
                // Keys from earlier cards drop their twins; a point without a key keeps only the
                // exact, case-normalised duplicate guard.
                if (key is not null && mergedKeys.Contains(key)) continue;
                // This guard spans every card and compares the trimmed, upper-cased label and
                // value. It alone removes repeats whose value has no key.
                if (!seen.Add((point.Label?.Trim().ToUpperInvariant(), point.Value.Trim().ToUpperInvariant()))) continue;
                merged.Add(point);
                if (key is not null) cardKeys.Add(key);
            }
            mergedKeys.UnionWith(cardKeys);
        }
        return merged;
    }

    /// <summary>
    /// Equivalence over a card list, decided among cards of the same normalised name: cards that
    /// share a phone or email key are one person, and cards without any key join the single keyed
    /// person of that name, or one another, when their organisations do not conflict.
    /// </summary>
    static List<List<LinkedCards>> SamePersonGroups(List<LinkedCards> cards)
    {
        var parent = cards.Select(static (_, index) => index).ToArray();
        int Find(int index)
        {
            // Path halving points each visited node at its grandparent, which keeps later finds
            // short without recursion.
            while (parent[index] != index) { parent[index] = parent[parent[index]]; index = parent[index]; }
            return index;
        }
        void Join(int a, int b)
        {
            a = Find(a); b = Find(b);
            // The smaller index always becomes the root, so every set is rooted at its lowest card
            // index. The final grouping relies on this to order contacts by their earliest card
            // and to put that card first in each group.
            if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
        }
        foreach (var group in Enumerable.Range(0, cards.Count).GroupBy(index => cards[index].NameKey ?? string.Empty, StringComparer.Ordinal))
        {
            var members = group.ToArray();
            // Cards of different names never merge, even when they share a number.
            if (members.Length < 2) continue;
            var emailIdentities = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var member in members)
                foreach (var key in cards[member].PointKeys)
                    if (emailIdentities.TryGetValue(key, out var previous))
                        Join(member, previous);
                    else
                        emailIdentities[key] = member;
            // Cards without a name merge only through a shared key, because attaching blank cards
            // needs a name to match.
            if (group.Key.Length == 0) continue;
            // Roots are taken after every key join of this name. A card whose points all lack a
            // key, such as a number without digits, counts as blank.
            var roots = members.Where(index => cards[index].PointKeys.Count > 0).Select(Find).Distinct().ToArray();
            // Cards without any key attach to the keyed person only when there is exactly one;
            // otherwise they gather among themselves, never across conflicting organisations.
            var blanks = new List<int>();
            foreach (var placeholder in members.Where(index => cards[index].PointKeys.Count == 0))
            {
                var candidates = roots.Length == 1 ? blanks.Prepend(roots[0]) : blanks;
                // The candidates are the single keyed person, when there is one, then the blank
                // groups formed so far. The first candidate whose members of this name all have no
                // organisation, or the same one, takes the card. For example, if "Ann Lee" is
                // keyed and has no organisation, a blank card at Acme joins her. A second blank
                // card at Zeta then conflicts with that Acme card and starts its own group.
                var existingRoot = candidates.Select(Find).Distinct().Select(static root => (int?)root).FirstOrDefault(root =>
                    members.Where(index => Find(index) == root).All(member => cards[member].OrganizationKey is null || cards[placeholder].OrganizationKey is null || cards[member].OrganizationKey == cards[placeholder].OrganizationKey));
                if (existingRoot.HasValue) Join(existingRoot.Value, placeholder);
                else blanks.Add(placeholder);
            }
        }
        return Enumerable.Range(0, cards.Count).GroupBy(Find).OrderBy(static group => group.Key).Select(group => group.Select(index => cards[index]).ToList()).ToList();
    }

    /// <summary>
    /// The digits of a number; more than ten reduce to the last ten, so a locally-formatted
    /// number and its international twin share one key. A value without digits has no key.
    /// </summary>
    static string? PhoneKey(string value)
    {
        var digits = new StringBuilder(value.Length);
        foreach (var character in value)
            if (char.IsAsciiDigit(character)) digits.Append(character);
        // For example, "+1 (555) 010-2030" has eleven digits and keys as tel:5550102030, the same
        // as "555-010-2030". Ten or fewer digits stay whole, so short numbers match only exactly.
        // Only ASCII digits count.
        return digits.Length switch
        {
            <= 10 and > 0 => "tel:" + digits,
            > 10 => "tel:" + digits.ToString(digits.Length - 10, 10),
            _ => null
        };
    }

    /// <summary>The comparable form of an address under its own prefix, so it never meets a phone key.</summary>
    static string? EmailKey(string value)
    {
        // Form C makes composed and decomposed accents compare equal.
        var key = Comparable(value);
        return key is null ? null : "mail:" + key;
    }

    /// <summary>Whitespace runs collapsed and letter case erased; blank values have no identity.</summary>
    static string? Comparable(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : string.Join(' ', value.Normalize(NormalizationForm.FormC).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    static string? FirstValue(PersonRow preferred, IReadOnlyList<PersonRow> rows, Func<PersonRow, string?> select)
    {
        // The preferred row's value wins unless it is blank. Otherwise the first non-blank value
        // in row order is used, or null if there is none. Values are returned untrimmed.
        var value = select(preferred);
        return string.IsNullOrWhiteSpace(value) ? rows.Select(select).FirstOrDefault(static candidate => !string.IsNullOrWhiteSpace(candidate)) : value;
    }

    /// <summary>
    /// Per-person link identifiers and preferences. The table and columns are absent from older
    /// backups; their absence is the ordinary no-links state, not a damaged contacts database.
    /// </summary>
    static async Task<Dictionary<long, PersonLinkRow>> ReadPersonLinksAsync(SqliteConnection connection)
    {
        var links = new Dictionary<long, PersonLinkRow>();
        if (!await TableExistsAsync(connection, "ABPersonLink").ConfigureAwait(false))
            return links;
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM ABPersonLink ORDER BY ROWID";
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        var columns = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, StringComparer.OrdinalIgnoreCase);
        // Rows are keyed by ROWID, the value that ABPerson.PersonLink refers to.
        while (await reader.ReadAsync().ConfigureAwait(false))
            links[ReadInt64(reader, columns, "ROWID")!.Value] = new PersonLinkRow(
                ReadInt64(reader, columns, "PreferredImagePersonID"),
                ReadInt64(reader, columns, "PreferredNamePersonID"),
                ReadString(reader, columns, "guid"));
        return links;
    }

    /// <summary>
    /// Non-text values read as their invariant-culture text.
    /// </summary>
    static string? ReadString(SqliteDataReader reader, Dictionary<string, int> ordinals, string column)
        => ordinals.TryGetValue(column, out var ordinal) && !reader.IsDBNull(ordinal) ? Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) : null;

    static long? ReadInt64(SqliteDataReader reader, Dictionary<string, int> ordinals, string column)
        => ordinals.TryGetValue(column, out var ordinal) && !reader.IsDBNull(ordinal) ? Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Apple stores contact dates as seconds since 2001-01-01 UTC; a missing, non-finite or
    /// out-of-range value reads as no date.
    /// </summary>
    static DateTimeOffset? ReadAppleDate(SqliteDataReader reader, Dictionary<string, int> ordinals, string column)
    {
        if (!ordinals.TryGetValue(column, out var ordinal) || reader.IsDBNull(ordinal)) return null;
        // For example, 86400 reads as one day after the epoch. A value too large for AddSeconds is
        // caught below.
        var seconds = Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        if (!double.IsFinite(seconds)) return null;
        try { return new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(seconds); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    static async Task RequireAddressBookShapeAsync(SqliteConnection connection)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name IN ('ABPerson', 'ABMultiValue')";
        // Both required tables must exist; a file without them is reported as an unrecognized
        // layout, while missing columns are left to the column reader.
        if ((long)(await command.ExecuteScalarAsync().ConfigureAwait(false))! < 2)
            throw new BackupException("The address book database in this backup has an unrecognized layout.");
    }

    /// <summary>
    /// Not every backup has the table of labels. When present it resolves the label references
    /// in the multi-value rows; otherwise the points carry no label.
    /// </summary>
    static async Task<Dictionary<long, string>> ReadLabelsAsync(SqliteConnection connection)
    {
        var labels = new Dictionary<long, string>();
        await using (var existsCommand = connection.CreateCommand())
        {
            existsCommand.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'ABMultiValueLabel'";
            if (await existsCommand.ExecuteScalarAsync().ConfigureAwait(false) is null) return labels;
        }
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT ROWID, value FROM ABMultiValueLabel";
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
            if (!reader.IsDBNull(1)) labels[reader.GetInt64(0)] = PrettifyLabel(reader.GetString(1));
        return labels;
    }

    static async Task<Dictionary<long, (List<ContactPoint> Phones, List<ContactPoint> Emails)>> ReadPointsAsync(SqliteConnection connection, Dictionary<long, string> labels)
    {
        var points = new Dictionary<long, (List<ContactPoint> Phones, List<ContactPoint> Emails)>();
        await using var command = connection.CreateCommand();
        // Each card's points keep their stored order, which decides whose duplicate survives in
        // MergePoints.
        command.CommandText = """
            SELECT record_id, property, label, value
            FROM ABMultiValue
            WHERE value IS NOT NULL AND property IN ($phone, $email)
            ORDER BY record_id, ROWID
            """;
        command.Parameters.AddWithValue("$phone", PhoneProperty);
        command.Parameters.AddWithValue("$email", EmailProperty);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var recordId = reader.GetInt64(0);
            // The query admits only the two properties, so every row that is not a phone goes to
            // the emails.
            var property = reader.GetInt32(1);
            var point = new ContactPoint(
                !reader.IsDBNull(2) && labels.TryGetValue(reader.GetInt64(2), out var label) ? label : null,
                reader.GetString(3));
            if (!points.TryGetValue(recordId, out var bucket))
                points[recordId] = bucket = ([], []);
            (property == PhoneProperty ? bucket.Phones : bucket.Emails).Add(point);
        }
        return points;
    }

    /// <summary>
    /// Built-in labels are stored as "_$!&lt;Name&gt;!$_"; the wrapper is stripped, and every
    /// other label reads as the user wrote it.
    /// </summary>
    internal static string PrettifyLabel(string raw)
        => raw.StartsWith("_$!<", StringComparison.Ordinal) && raw.EndsWith(">!$_", StringComparison.Ordinal)
            ? raw[4..^4]
            : raw;

    /// <summary>The name a person is listed under: their name when one is recorded, their company otherwise, then their nickname.</summary>
    static string? PersonName(string? first, string? middle, string? last, string? organization, string? nickname)
    {
        var name = string.Join(' ', new[] { first, middle, last }.Where(static part => !string.IsNullOrWhiteSpace(part)));
        // For example, "Ann", a blank middle name and "Lee" give "Ann Lee". With no name parts,
        // the organisation is used, then the nickname, and otherwise null.
        return name.Length > 0 ? name : string.IsNullOrWhiteSpace(organization) ? (string.IsNullOrWhiteSpace(nickname) ? null : nickname) : organization;
    }

    /// <summary>
    /// A card with nothing but contact points still needs a name of its own: its first number,
    /// then its first address, then "(no name)"; otherwise every loose number on a phone
    /// reads as the same unnamed entry.
    /// </summary>
    static string? NamelessTitle(List<ContactPoint> phones, List<ContactPoint> emails)
        => phones.Select(static phone => PhoneNumberDisplay.Format(phone.Value))
            .Concat(emails.Select(static email => email.Value.Trim()))
            .FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value)) ?? "(no name)";

    sealed record LinkedCards(PersonRow[] Rows, PersonLinkRow? Link, PersonRow Preferred, string? Name, string? NameKey, string? OrganizationKey, HashSet<string> PointKeys)
    {
        public static LinkedCards Create(long linkKey, PersonRow[] rows, Dictionary<long, PersonLinkRow> links, Dictionary<long, (List<ContactPoint> Phones, List<ContactPoint> Emails)> points)
        {
            links.TryGetValue(linkKey, out var link);
            // Preference runs from the link's named card, to the card flagged as preferred, to the
            // lowest id. Without a link the first test matches nothing.
            var preferred = rows.FirstOrDefault(person => person.Id == link?.PreferredNamePersonId) ?? rows.FirstOrDefault(static person => person.IsPreferredName) ?? rows[0];
            // Each name part is chosen on its own, so a first name and a last name may come from
            // different cards of the group.
            var name = FirstValue(preferred, rows, static person => person.StoredDisplayName) ?? PersonName(FirstValue(preferred, rows, static person => person.First), FirstValue(preferred, rows, static person => person.Middle), FirstValue(preferred, rows, static person => person.Last), FirstValue(preferred, rows, static person => person.Organization), FirstValue(preferred, rows, static person => person.Nickname));
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var person in rows)
                if (points.TryGetValue(person.Id, out var cardPoints))
                {
                    // Phone and email keys share one set, and their prefixes keep a number from
                    // ever equalling an address. Values without a key are left out.
                    keys.UnionWith(cardPoints.Phones.Select(phone => PhoneKey(phone.Value)).OfType<string>());
                    keys.UnionWith(cardPoints.Emails.Select(email => EmailKey(email.Value)).OfType<string>());
                }
            return new LinkedCards(rows, link, preferred, name, Comparable(name), Comparable(FirstValue(preferred, rows, static person => person.Organization)), keys);
        }
    }

    sealed record PersonRow(long Id, string? First, string? Last, string? Middle, string? Organization, string? Department, string? Note, DateTimeOffset? Birthday, string? JobTitle, string? Nickname, string? Prefix, string? Suffix, DateTimeOffset? CreatedAt, DateTimeOffset? ModifiedAt, string? StoredDisplayName, string? Identifier, long? StoreId, long? PersonLink, bool IsPreferredName, string? PhoneticFirst, string? PhoneticLast, string? PreviousFamilyName);
    sealed record PersonLinkRow(long? PreferredImagePersonId, long? PreferredNamePersonId, string? Identifier);
}
