/*
 * Runs read-only SQLite queries for a photo library: a count of non-trashed rows for a category
 * summary, and one keyset-paginated page of assets ordered newest first. Each query opens its own
 * connection, ties the cancellation token to it through SqliteInterrupt, and disposes the command
 * and connection when it finishes. Page queries fetch one extra row to learn whether more exist,
 * then pass the kept rows to BuildAssetsAsync.
 */
using System.Globalization;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class PhotosProvider : IPhotosProvider, ICategoryProvider, IAsyncDisposable
{
    private sealed partial class SummarizeContext
    {
        internal async Task<CategorySummary> SummarizeAsync()
        {
            var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var connectionScope = connection.ConfigureAwait(false);
            using var queryRegistration = SqliteInterrupt.Attach(connection, cancellationToken);
            var command = connection.CreateCommand();
            await using var commandScope = command.ConfigureAwait(false);
            command.CommandText = string.Create(CultureInfo.InvariantCulture,
                $"SELECT count(*) FROM {schema.Table} WHERE {schema.Trashed} = 0");
            // Microsoft.Data.Sqlite returns count(*) as a boxed Int64, so the direct cast to long
            // matches it.
            var count = (long)(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!;
            return new CategorySummary(count, "item", schema.Note);
        }
    }

    /// <summary>
    /// Holds the inputs for a single page request; the caller fills these fields before calling
    /// QueryPageAsync.
    /// </summary>
    private sealed class ListAssetPageContext
    {
        public Schema schema = null!;
        public CancellationToken cancellationToken;
        public PhotoAssetQuery? query;
        public bool includeCounts;
        public PhotoAssetCursor? cursor;
        public int pageSize;
        public PhotosProvider Provider = null!;

        internal async Task<PhotoAssetPage> QueryPageAsync()
        {
            var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var connectionScope = connection.ConfigureAwait(false);

            using var queryRegistration = SqliteInterrupt.Attach(connection, cancellationToken);
            var filter = BuildFilter(schema, query);
            long? totalItems = null;
            long? totalBytes = null;
            // Totals are read only for the first page (no cursor) and only when asked for; later
            // pages leave both totals null.
            if (includeCounts && cursor is null)
            {
                (totalItems, totalBytes) = await ReadCountsAsync(
                    connection, schema, query, filter, cancellationToken).ConfigureAwait(false);
            }
            var command = connection.CreateCommand();
            await using var commandScope = command.ConfigureAwait(false);
            var cursorClause = AddCursorParameters(command, cursor);
            AddQueryParameters(command, query);
            // Requests one row beyond the page size: with pageSize 50 the limit is 51, and if 51
            // rows return, hasMore is true and the 51st is dropped.
            command.Parameters.AddWithValue("$limit", pageSize + 1);
            var lead = $"SELECT {AssetColumns(schema)}\r\nFROM {schema.Table}\r\nWHERE ZFILENAME IS NOT NULL AND {filter}";
            // When the cursor carries a date, a second branch adds rows with a NULL ZDATECREATED;
            // SQLite sorts NULLs last under DESC, and the ORDER BY and LIMIT apply to the whole
            // union.
            var dateNull = cursor?.AppleDate is not null ? $"UNION ALL {lead} AND ZDATECREATED IS NULL" : string.Empty;
            command.CommandText = string.Create(CultureInfo.InvariantCulture,
                $"{lead}{cursorClause}\r\n{dateNull}\r\nORDER BY ZDATECREATED DESC, Z_PK DESC\r\nLIMIT $limit");
            var raw = new List<RawAsset>(pageSize + 1);
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    raw.Add(ReadRawAsset(reader));
            }
            var hasMore = raw.Count > pageSize;
            if (hasMore) raw.RemoveAt(raw.Count - 1);
            var assets = await Provider.BuildAssetsAsync(connection, schema, raw, cancellationToken).ConfigureAwait(false);
            // The next cursor takes the date and id of the last kept row, the same keys the ORDER
            // BY uses.
            var next = hasMore && raw.Count > 0
                ? new PhotoAssetCursor(raw[^1].AppleDate, raw[^1].Id) : null;
            return new PhotoAssetPage(assets, next, totalItems, totalBytes, schema.Note, null);
        }
    }

    private sealed partial class FlagQuery
    {
        public CancellationToken cancellationToken;
        public Schema schema = null!;
    }
}
