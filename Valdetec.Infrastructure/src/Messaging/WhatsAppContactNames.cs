namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Names from WhatsApp's own contact store (ContactsV2.sqlite), keyed by bare JID. The rows are
/// read once into memory, so the database can be closed after loading.
/// </summary>
internal sealed class WhatsAppContactNames
{
    private const string ContactTable = "ZWAADDRESSBOOKCONTACT";
    private readonly IReadOnlyDictionary<string, string> _names;

    private WhatsAppContactNames(IReadOnlyDictionary<string, string> names) => _names = names;

    public static WhatsAppContactNames Empty { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>
    /// The full name wins over the given name, then the business name. A store without the
    /// contact table or its JID column gives no names.
    /// </summary>
    public static async Task<WhatsAppContactNames> LoadAsync(MessengerSqliteDatabase database, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        var tables = await MessengerReaderSupport.TableNamesAsync(database.Connection, cancellationToken).ConfigureAwait(false);
        var table = tables.FirstOrDefault(name => name.Equals(ContactTable, StringComparison.OrdinalIgnoreCase));
        if (table is null) return Empty;
        var columns = await MessengerReaderSupport.TableColumnsAsync(database.Connection, table, cancellationToken).ConfigureAwait(false);
        if (!columns.TryGetValue("ZWHATSAPPID", out var jidColumn)) return Empty;
        var nameColumns = new[] { "ZFULLNAME", "ZGIVENNAME", "ZBUSINESSNAME" }
            .Select(name => columns.GetValueOrDefault(name))
            .OfType<string>()
            .Select(name => "nullif(trim(" + MessengerReaderSupport.Quote(name) + "), '')")
            .ToArray();
        if (nameColumns.Length == 0) return Empty;
        await using var command = database.Connection.CreateCommand();
        command.CommandText =
            $"SELECT {MessengerReaderSupport.Quote(jidColumn)}, {(nameColumns.Length == 1 ? nameColumns[0] : "COALESCE(" + string.Join(", ", nameColumns) + ")")} " +
            $"FROM {MessengerReaderSupport.Quote(table)} WHERE {MessengerReaderSupport.Quote(jidColumn)} IS NOT NULL;";
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (MessengerReaderSupport.GetText(reader, 0)?.Trim() is { Length: > 0 } jid &&
                MessengerReaderSupport.GetText(reader, 1) is { Length: > 0 } name)
            {
                names.TryAdd(jid, name);
            }
        }
        return new WhatsAppContactNames(names);
    }

    /// <summary>The stored name for a JID, or null; a JID with a device part is looked up bare.</summary>
    public string? Resolve(string? jid)
    {
        if (string.IsNullOrWhiteSpace(jid)) return null;
        if (_names.TryGetValue(jid, out var name)) return name;
        var colon = jid.IndexOf(':');
        var at = jid.IndexOf('@');
        return colon > 0 && at > colon && _names.TryGetValue(jid[..colon] + jid[at..], out var bare) ? bare : null;
    }
}
