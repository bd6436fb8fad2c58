using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>
/// Recovers deleted contacts from ABPerson residue and attaches numbers or addresses from
/// ABMultiValue residue by record_id. It returns an empty list when ABPerson is absent, too narrow,
/// or lacks a rowid alias in column 0.
/// </summary>
internal sealed class DeletedContactsReader : DeletedRowReader
{
    private const int MinimumPersonColumns = 10;
    private const int MinimumValueColumns = 6;
    private const long PhoneProperty = 3;
    private const long EmailProperty = 4;

    public override KnownDatabase Database => KnownDatabases.Contacts;

    public override async Task<IReadOnlyList<RecoveredItem>> ReadAsync(
        SqliteConnection connection,
        string databasePath,
        CancellationToken cancellationToken)
    {
        var people = await ResidueTable
            .ReadAsync(connection, "ABPerson", cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var values = await ResidueTable
            .ReadAsync(connection, "ABMultiValue", cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        if (people is null
            || people.Columns.Count < MinimumPersonColumns
            || !people.Columns[0].IsRowIdAlias)
        {
            return Array.Empty<RecoveredItem>();
        }

        var first = people.IndexOf("First");
        var last = people.IndexOf("Last");
        var organization = people.IndexOf("Organization");
        var created = people.IndexOf("CreationDate");
        var modified = people.IndexOf("ModificationDate");
        if (first < 0 || last < 0)
        {
            return Array.Empty<RecoveredItem>();
        }

        // ABPerson is not WITHOUT ROWID, so only a genuine rowid alias speaks for its name.
        var personTable = new ResidueTable(
            people.Name,
            people.Columns,
            Math.Max(new[] { first, last, organization }.Max() + 1, MinimumPersonColumns));

        // ABMultiValue's primary key is among its columns, so unlike ABPerson there is nothing
        // more specific to find: without a genuine rowid alias there is no key to hold it to.
        var tables = new List<ResidueTable> { personTable };
        var owner = -1;
        var property = -1;
        var value = -1;
        ResidueTable? valueTable = null;
        if (values is not null
            && values.Columns.Count >= MinimumValueColumns
            && values.Columns[0].IsRowIdAlias)
        {
            owner = values.IndexOf("record_id");
            property = values.IndexOf("property");
            value = values.IndexOf("value");
            if (owner >= 0 && property >= 0 && value >= 0)
            {
                valueTable = new ResidueTable(
                    values.Name,
                    values.Columns,
                    new[] { owner, property, value }.Max() + 1);
                tables.Add(valueTable);
            }
        }

        var records = await Task.Run(() => SqliteResidueScanner.Scan(
            databasePath, tables, cancellationToken: cancellationToken), cancellationToken)
            .ConfigureAwait(false);

        // A phone number or address kept for a contact who no longer exists is still a number
        // someone had, so it is reported even when the name alongside it has been lost.
        var details = new Dictionary<long, List<string>>();
        foreach (var record in records.Where(record => ReferenceEquals(record.Table, valueTable)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A detail counts as deleted only when no live row matches its owner, property and
            // value together.
            if (Integer(record, owner) is not { } person
                || Text(record, value) is not { } detail
                || await LiveRows.ExistsAsync(connection, record, [owner, property, value], cancellationToken)
                    .ConfigureAwait(false))
            {
                continue;
            }

            if (!details.TryGetValue(person, out var existing))
            {
                details[person] = existing = new List<string>();
            }

            // Duplicates are dropped by ordinal comparison and first-seen order is kept, so the
            // first surviving detail becomes the item's contact field.
            if (!existing.Contains(detail, StringComparer.Ordinal))
            {
                existing.Add(detail);
            }
        }

        // One contact often survives in several stale rows left by repeated compactions; keep
        // the most complete record (a rowid first, then the most recoverable content) and
        // collapse other copies by the displayed name so the list reads as one entry per contact.
        var items = new List<RecoveredItem>();
        var named = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var matched = new HashSet<long>();
        // Records with a rowid come first, then those with more decoded columns, so the first
        // record to claim a name is the best copy.
        foreach (var record in records
            .Where(record => ReferenceEquals(record.Table, personTable))
            .OrderByDescending(record => record.RowId.HasValue)
            .ThenByDescending(record => record.DecodedColumns))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The live match uses the rowid when there is one. Otherwise it uses the names, plus
            // CreationDate when that column was decoded.
            IReadOnlyList<int> columns = record.RowId is not null
                ? [0]
                : created >= 0 && Has(record, created)
                    ? [first, last, created]
                    : [first, last];
            var name = Name(record, first, last, organization);
            // The live check runs before the name is claimed, so a still-present copy does not
            // hide a deleted contact of the same name. An empty name is claimed like any other, so
            // only one record with neither names nor organization is reported.
            if (await LiveRows.ExistsAsync(connection, record, columns, cancellationToken).ConfigureAwait(false)
                || !named.Add(name))
            {
                continue;
            }

            // Details join a person only through its rowid, so a record without one gets none.
            var id = record.RowId is { } key && details.TryGetValue(key, out var found)
                ? found
                : new List<string>();
            if (record.RowId is { } rowId)
            {
                // Recording the rowid stops the loop below from reporting these details a second
                // time as a nameless contact.
                matched.Add(rowId);
            }

            items.Add(new RecoveredItem(
                RecoveredKind.Contact,
                When(record, modified) ?? When(record, created),
                id.Count > 0 ? id[0] : string.Empty,
                name,
                id.Count > 0 ? string.Join(", ", id) : "No number or address recovered",
                record.IsComplete,
                From(record.Origin)));
        }

        // Leftover details are reported on their own unless their owner was already listed or
        // still exists in ABPerson.
        foreach (var (contact, numbers) in details)
        {
            if (matched.Contains(contact)
                || await LookupAsync(connection, "SELECT 1 FROM ABPerson WHERE ROWID = $key", contact, cancellationToken)
                    .ConfigureAwait(false) is not null)
            {
                continue;
            }

            items.Add(new RecoveredItem(
                RecoveredKind.Contact,
                null,
                numbers[0],
                "Contact whose name was not recovered",
                string.Join(", ", numbers),
                false,
                RecoveredFrom.FreeSpace));
        }

        return items;
    }

    /// <summary>
    /// Gives "Ann Lee (Acme)", or just "Acme" when both name parts are blank, or an empty string
    /// when nothing was recovered.
    /// </summary>
    private static string Name(ResidueRecord record, int first, int last, int organization)
    {
        var person = string.Join(' ',
            new[] { Text(record, first), Text(record, last) }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part!.Trim()));
        var company = Text(record, organization)?.Trim();
        return person.Length > 0
            ? string.IsNullOrEmpty(company) ? person : person + " (" + company + ")"
            : company ?? string.Empty;
    }

    // ABPerson stores CreationDate and ModificationDate as Cocoa timestamps, counted in
    // seconds from 2001-01-01.
    private static DateTimeOffset? When(ResidueRecord record, int column)
    {
        var stored = Number(record, column);
        if (stored is not { } seconds || SimpleCategoryDatabase.AppleSeconds(seconds) is not { } date)
        {
            return null;
        }

        // A date before 2001 or past 2100 is not a real modification time, it is residue.
        var year = date.Year;
        return year is >= 2001 and < 2100 ? date : null;
    }
}
