using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Safari's bookmarks and Reading List (Bookmarks.db) and its history (History.db), as one list
/// of browser records.
/// </summary>
public sealed class SafariProvider(
    SessionDatabases databases,
    IBackupCatalog catalog,
    IBackupFileSystem files) : ISafariProvider
{
    private const string ReadingListFolder = "com.apple.ReadingList";

    /// <summary>
    /// Probed in this order; the first store found available answers, otherwise the bookmarks
    /// store's answer stands.
    /// </summary>
    private static readonly KnownDatabase[] Stores =
        [KnownDatabases.SafariBookmarks, KnownDatabases.SafariHistory, KnownDatabases.SafariHistoryInAppContainer];

    private readonly SessionDatabases _databases = databases;
    private readonly IBackupCatalog _catalog = catalog;
    private readonly IBackupFileSystem _files = files;
    /// <summary>
    /// Loaded once, on the first summary or list, and shared by both. The load runs without a
    /// token, and its result, including empty lists from unreadable stores, stays the answer for
    /// this provider's lifetime.
    /// </summary>
    private readonly Lazy<Task<IReadOnlyList<SafariBookmark>>> _records = new(() => Task.Run(() => LoadAsync(databases)));

    public CategoryId Id => CategoryId.Safari;

    public async Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        CategoryPresence? first = null;
        foreach (var store in Stores)
        {
            var presence = await _databases.ProbeAsync(store, cancellationToken).ConfigureAwait(false);
            if (presence.Availability == CategoryAvailability.Available)
                return presence;
            first ??= presence;
        }

        // Stores has three entries, so the loop always sets first before it ends.
        return first!;
    }

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        var records = await _records.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new CategorySummary(records.Count, "browser item");
    }

    public Task<IReadOnlyList<SafariBookmark>> ListAsync(CancellationToken cancellationToken) =>
        _records.Value.WaitAsync(cancellationToken);

    /// <summary>Reads each store the backup holds; a store that is absent or unreadable adds nothing.</summary>
    private static async Task<IReadOnlyList<SafariBookmark>> LoadAsync(SessionDatabases databases)
    {
        var records = new List<SafariBookmark>();
        records.AddRange(await ReadStoreAsync(databases, KnownDatabases.SafariBookmarks, ReadBookmarksAsync).ConfigureAwait(false));
        var history = await ReadStoreAsync(databases, KnownDatabases.SafariHistory, ReadHistoryAsync).ConfigureAwait(false);
        // The in-app-container history is read only when the main history store yields no records,
        // so at most one history store contributes.
        if (history.Count == 0)
            history = await ReadStoreAsync(databases, KnownDatabases.SafariHistoryInAppContainer, ReadHistoryAsync).ConfigureAwait(false);
        records.AddRange(history);
        return records;
    }

    private static async Task<IReadOnlyList<SafariBookmark>> ReadStoreAsync(
        SessionDatabases databases, KnownDatabase store, Func<SqliteConnection, Task<List<SafariBookmark>>> read)
    {
        // Absent, damaged and retryable failures alike give an empty list here.
        if (await databases.GetAsync(store).ConfigureAwait(false) is not MaterializeResult.Ready ready)
            return [];
        return await SimpleCategoryDatabase.GuardAsync(store.Description, async () =>
        {
            await using var connection = await ready.Connections.OpenAsync().ConfigureAwait(false);
            return await read(connection).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>Bookmarks with the folder path they sit in; items in the Reading List folder are Reading List entries.</summary>
    private static async Task<List<SafariBookmark>> ReadBookmarksAsync(SqliteConnection connection)
    {
        var records = new List<SafariBookmark>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "bookmarks").ConfigureAwait(false))
            return records;
        var folders = new Dictionary<long, (long? Parent, string Title)>();
        var items = new List<(long Parent, string Title, string Url, double? Modified)>();
        await using (var command = connection.CreateCommand())
        {
            // Items leave the reader grouped by folder in their stored order, and the records keep
            // that order.
            command.CommandText = "SELECT id, parent, type, title, url, last_modified FROM bookmarks ORDER BY parent, order_index, id";
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var title = reader.IsDBNull(3) ? string.Empty : Convert.ToString(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                long? parent = reader.IsDBNull(1) ? null : reader.GetInt64(1);
                // Type 1 rows are folders. Any other row needs a URL and a parent to count; a row
                // lacking either is dropped.
                if (!reader.IsDBNull(2) && reader.GetInt64(2) == 1)
                    folders[reader.GetInt64(0)] = (parent, title);
                else if (!reader.IsDBNull(4) && parent is { } owner)
                    items.Add((owner, title, reader.GetValue(4) as string ?? string.Empty, SimpleCategoryDatabase.ReadNumber(reader.GetValue(5))));
            }
        }

        // Paths are built only after every row is read, so a folder listed after its own items
        // still resolves.
        foreach (var (parent, title, url, modified) in items)
        {
            var path = FolderPath(folders, parent);
            // Folders nested under the Reading List folder count as Reading List too, and their
            // path is shown as the plain label.
            var reading = path.StartsWith(ReadingListFolder, StringComparison.Ordinal);
            records.Add(new SafariBookmark(
                title, url,
                reading ? "Reading List" : path,
                reading ? SafariRecordKind.ReadingList : SafariRecordKind.Bookmark,
                modified is { } seconds ? SimpleCategoryDatabase.AppleSeconds(seconds) : null));
        }

        return records;
    }

    /// <summary>"BookmarksBar/Travel" for a bookmark two folders down; the unnamed root is left out.</summary>
    private static string FolderPath(Dictionary<long, (long? Parent, string Title)> folders, long id)
    {
        // The walk starts at the item's parent. A parent that is not a known folder gives an empty
        // path.
        var names = new List<string>();
        // The depth bound stops a loop of parents in a damaged file.
        for (var depth = 0; depth < 64 && folders.TryGetValue(id, out var folder); depth++)
        {
            if (folder.Title.Length > 0)
                names.Add(folder.Title);
            if (folder.Parent is not { } parent)
                break;
            id = parent;
        }

        // Names are gathered nearest folder first.
        names.Reverse();
        return string.Join('/', names);
    }

    /// <summary>Every visit, newest first, with the page's title at that visit and its total visit count.</summary>
    private static async Task<List<SafariBookmark>> ReadHistoryAsync(SqliteConnection connection)
    {
        var records = new List<SafariBookmark>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "history_items").ConfigureAwait(false)
            || !await SimpleCategoryDatabase.TableExistsAsync(connection, "history_visits").ConfigureAwait(false))
            return records;
        await using var command = connection.CreateCommand();
        // The inner join drops visits whose item row is gone; v.id breaks ties between visits at
        // the same time.
        command.CommandText = """
            SELECT i.url, v.title, v.visit_time, i.visit_count
            FROM history_visits v JOIN history_items i ON i.id = v.history_item
            ORDER BY v.visit_time DESC, v.id DESC
            """;
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var url = reader.GetValue(0) as string ?? string.Empty;
            records.Add(new SafariBookmark(
                reader.GetValue(1) as string ?? string.Empty,
                url,
                Uri.TryCreate(url, UriKind.Absolute, out var address) ? address.Host : string.Empty,
                SafariRecordKind.History,
                SimpleCategoryDatabase.ReadNumber(reader.GetValue(2)) is { } seconds ? SimpleCategoryDatabase.AppleSeconds(seconds) : null,
                VisitCount: reader.IsDBNull(3) ? 0 : reader.GetInt64(3)));
        }

        return records;
    }
}
