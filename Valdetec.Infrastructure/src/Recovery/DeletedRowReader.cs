using System.Security.Cryptography;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Infrastructure.Categories;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Valdetec.Infrastructure.Recovery;

/// <summary>
/// Recovers one kind of item from a classic unencrypted database, straight off the bytes: the
/// live schema is read, records in space SQLite no longer mentions are matched against it, and
/// anything that still resolves comes back.
/// </summary>
internal abstract class DeletedRowReader
{
    /// <summary>Which classic database this reader looks into.</summary>
    public abstract KnownDatabase Database { get; }

    /// <summary>Reads the whole database and returns what can be recovered from it.</summary>
    public abstract Task<IReadOnlyList<RecoveredItem>> ReadAsync(
        SqliteConnection connection,
        string databasePath,
        CancellationToken cancellationToken);

    /// <summary>Names where a record was found, in the words the summary shows.</summary>
    protected static RecoveredFrom From(ResidueOrigin origin) => origin switch
    {
        ResidueOrigin.FreePage => RecoveredFrom.FreePage,
        ResidueOrigin.FreedRow => RecoveredFrom.FreedRow,
        _ => RecoveredFrom.Unallocated,
    };

    /// <summary>A column's value, when the record holds text there.</summary>
    protected static string? Text(ResidueRecord record, int column) =>
        column < 0 || column >= record.DecodedColumns ? null : record.Values[column] as string;

    /// <summary>A column's value, when the record holds a blob there.</summary>
    protected static byte[]? Bytes(ResidueRecord record, int column) =>
        column < 0 || column >= record.DecodedColumns ? null : record.Values[column] as byte[];

    /// <summary>A column's value, when the record holds an integer there.</summary>
    protected static long? Integer(ResidueRecord record, int column) =>
        column < 0 || column >= record.DecodedColumns
            ? null
            : record.Values[column] is long value ? value : null;

    /// <summary>A column's value as a <see cref="double"/>, when the record holds an integer or a finite real there.</summary>
    protected static double? Number(ResidueRecord record, int column) =>
        column < 0 || column >= record.DecodedColumns
            ? null
            : record.Values[column] switch
            {
                long value => value,

                // A non-finite real is no usable number: fail closed.
                double value when double.IsFinite(value) => value,

                _ => null,
            };

    /// <summary>True when the record decoded the column.</summary>
    protected static bool Has(ResidueRecord record, int column) =>
        column >= 0 && column < record.DecodedColumns;

    /// <summary>The first value a parameterised one-column lookup returns, or null when it finds nothing.</summary>
    protected static async Task<object?> LookupAsync(
        SqliteConnection connection, string sql, object key, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The query must name its single parameter $key.
        command.CommandText = sql;
        command.Parameters.AddWithValue("$key", key);
        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A NULL column and no row at all both come back as null, so callers cannot tell them
        // apart.
        return value is DBNull ? null : value;
    }
}

/// <summary>Everything Valdetec can find in space the phone no longer uses.</summary>
/// <remarks>
/// <para>
/// Every source the other categories read can hold a record whose content outlived its row.
/// SQLite only promises the rows it can still point to, so a deleted message leaves nothing in
/// the messaging table yet is still in a freed page, and the storage categories cannot see it.
/// </para>
/// <para>
/// A record identical to a row the database still holds is not reported, so the search never
/// repeats what Valdetec is already showing.
/// </para>
/// </remarks>
public sealed partial class RecoveredItemsProvider : IRecoveredItemsProvider
{
    /// <summary>Every reader Valdetec runs, in the order they are searched.</summary>
    private static readonly DeletedRowReader[] Readers =
    [
        new DeletedMessagesReader(),
        new DeletedCallsReader(),
        new DeletedContactsReader(),
        new DeletedNotesReader(),
        new DeletedClassicNotesReader(),
        new DeletedBrowsingReader(KnownDatabases.SafariHistory),
        new DeletedBrowsingReader(KnownDatabases.SafariHistoryInAppContainer),
    ];

    /// <summary>The backup's shared databases.</summary>
    private readonly SessionDatabases _databases;

    /// <summary>Where a database could not be searched.</summary>
    private readonly ILogger? _logger;

    /// <summary>The one in-flight or completed search shared by every caller.</summary>
    private readonly Lazy<Task<IReadOnlyList<RecoveredItem>>> _items;

    /// <summary>Creates the provider.</summary>
    public RecoveredItemsProvider(SessionDatabases databases, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(databases);
        _databases = databases;
        _logger = logger;
        // The search runs once and without a token, so a caller that cancels stops only its own
        // wait through WaitAsync. Every later call gets the same task and result, a failure
        // included.
        _items = new Lazy<Task<IReadOnlyList<RecoveredItem>>>(
            () => LoadAsync(CancellationToken.None));
    }

    /// <summary>The caveat the summary carries when anything was found.</summary>
    public const string Caveat =
        "These were deleted on the iPhone before this backup was made. Valdetec found them in "
        + "space the phone had not reused yet, so some are incomplete, and most deleted items "
        + "leave nothing to find.";

    /// <inheritdoc />
    public CategoryId Id => CategoryId.RecoveredItems;

    /// <inheritdoc />
    public async Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        // Readers are tried in array order and the first available database answers. The category
        // shows as present if any one source can be searched.
        foreach (DeletedRowReader reader in Readers)
        {
            CategoryPresence probed = await _databases.ProbeAsync(reader.Database, cancellationToken).ConfigureAwait(false);

            if (probed.Availability is CategoryAvailability.Available)
            {
                return probed;
            }
        }

        return new CategoryPresence(
            CategoryAvailability.Absent,
            "This backup has none of the databases Valdetec can search for deleted items.");
    }

    /// <inheritdoc />
    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        // Counting forces the full search, shared with ListAsync through the same cached task.
        IReadOnlyList<RecoveredItem> items = await ListAsync(cancellationToken).ConfigureAwait(false);
        return new CategorySummary(
            items.Count,
            "deleted item",
            items.Count == 0 ? null : Caveat);
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<RecoveredItem>> ListAsync(CancellationToken cancellationToken)
        => _items.Value.WaitAsync(cancellationToken);

    /// <summary>Reads and decodes every database once.</summary>
    private async Task<IReadOnlyList<RecoveredItem>> LoadAsync(CancellationToken cancellationToken)
    {
        var items = new List<RecoveredItem>();

        // Each database is searched in turn. A reader that throws adds nothing, since its items
        // are added only after it returns.
        foreach (DeletedRowReader reader in Readers)
        {
            // Only the caught exception types skip one source and let the rest run. Any other
            // exception ends the whole search and faults the shared task.
            try
            {
                MaterializeResult result = await _databases.GetAsync(reader.Database, cancellationToken).ConfigureAwait(false);

                // A database that is not ready is skipped without a log entry.
                if (result is not MaterializeResult.Ready ready)
                {
                    continue;
                }

                using IDisposable activity = _databases.Activity.Begin(
                    "Searching the " + reader.Database.Description + " for deleted items", 0, false, CategoryId.RecoveredItems);
                // The connection is disposed once this reader is done, before the next database
                // opens.
                SqliteConnection connection = await ready.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
                await using (connection.ConfigureAwait(false))
                {
                    items.AddRange(await reader.ReadAsync(connection, ready.Connections.DatabasePath, cancellationToken).ConfigureAwait(false));
                }
            }
            catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException or BackupException)
            {
                // The logger is optional. Without one, a skipped source leaves no trace.
                if (_logger is not null)
                {
                    LogSourceSkipped(_logger, exception, reader.Database.Description);
                }
            }
        }

        // Dated items come first, newest first. Undated items follow in reader order, since LINQ
        // ordering is stable, so a dated item of any age precedes every undated one.
        return [.. items.OrderByDescending(static item => item.When.HasValue).ThenByDescending(static item => item.When)];
    }

    /// <summary>
    /// The logging source generator supplies this partial method's body.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The {Source} could not be searched for deleted items.")]
    private static partial void LogSourceSkipped(ILogger logger, Exception exception, string source);
}
