/*
 * Reads photo-library rows from a backup's SQLite database in two ways. The flag probe opens its
 * own connection, scans every row that has a file name, and maps each row's Media-relative path to
 * a trashed flag, with keys compared case-insensitively. Asset reading uses a connection the
 * caller supplies, fetches rows by primary key in batches, and passes every raw row to one shared
 * build step. It then indexes the built assets by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Reads a backup's photo library. Each platform supplies column names through <see cref="Schema"/>.
/// iCloud-only assets -- no local file (ZFILENAME null) -- are skipped.
/// </summary>
public sealed partial class PhotosProvider : IPhotosProvider, ICategoryProvider, IAsyncDisposable
{
    private sealed partial class FlagQuery
    {
        public async Task<(Dictionary<string, bool>, string?)> ProbeAsync()
        {
            await using SqliteConnection connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            using IDisposable interruptRegistration = SqliteInterrupt.Attach(connection, cancellationToken);

            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT ZDIRECTORY, ZFILENAME, " + schema.Trashed +
                " FROM " + schema.Table + " WHERE ZFILENAME IS NOT NULL";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var paths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                string directory = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                // A directory of "DCIM/100APPLE" with file "IMG_0001.HEIC" gives
                // "Media/DCIM/100APPLE/IMG_0001.HEIC". A null or empty directory gives
                // "Media/IMG_0001.HEIC".
                string relative = "Media/" + (directory.Length == 0 ? string.Empty : directory + "/") + reader.GetString(1);
                bool trashed = !reader.IsDBNull(2) && reader.GetInt64(2) != 0;
                // When several rows share a path, the path stays trashed only if every one of
                // those rows is trashed. A single untrashed row makes the value false for good.
                paths[relative] = trashed && (!paths.TryGetValue(relative, out bool wasTrashed) | wasTrashed);
            }

            // The second element of the returned pair is null on this path.
            return (paths, null);
        }
    }

    private async Task<Dictionary<long, PhotoAsset>> ReadAssetsAsync(
        long[] ids, SqliteConnection connection, Schema schema, CancellationToken cancellationToken)
    {
        var rawAssets = new List<RawAsset>(ids.Length);

        // Batching caps the bound parameters per statement at IdChunk, so n ids run ceil(n /
        // IdChunk) queries. With no ids, no query runs.
        foreach (long[] idBatch in ids.Chunk(IdChunk))
        {
            await using SqliteCommand command = connection.CreateCommand();
            string[] placeholders = new string[idBatch.Length];
            for (int index = 0; index < idBatch.Length; index++)
            {
                // Each batch gets a fresh command, so the names restart at $id0.
                placeholders[index] = "$id" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                command.Parameters.AddWithValue(placeholders[index], idBatch[index]);
            }
            // Ids with no matching row, or with a null ZFILENAME, produce no asset, so the result
            // can hold fewer entries than ids.
            command.CommandText = "SELECT " + AssetColumns(schema) + " FROM " + schema.Table +
                                  " WHERE ZFILENAME IS NOT NULL AND Z_PK IN (" + string.Join(',', placeholders) + ")";

            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rawAssets.Add(ReadRawAsset(reader));
            }
        }

        IReadOnlyList<PhotoAsset> assets = await BuildAssetsAsync(connection, schema, rawAssets, cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two built assets share an Id.
        return assets.ToDictionary(asset => asset.Id);
    }
}
