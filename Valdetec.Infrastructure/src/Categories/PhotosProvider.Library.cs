using System.Globalization;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Manifest;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The library half of the provider: the schema probe of Photos.sqlite, its albums and people,
/// and how a row becomes an asset with its original, thumbnail and paired video.
/// </summary>
public sealed partial class PhotosProvider
{
    private const string Domain = "CameraRollDomain";
    /// <summary>
    /// Caps the bound parameters in each IN list. For example, 1,200 ids run as batches of 500, 500
    /// and 200.
    /// </summary>
    private const int IdChunk = 500;

    /// <summary>ZSAVEDASSETTYPE of a picture someone shared in Messages that Photos shows under Shared with You.</summary>
    private const long SharedWithYouAsset = 9;

    /// <summary>The thumbnail file names the library generations use, most recent first.</summary>
    private static readonly string[] ThumbnailNames = ["5005.JPG", "5003.JPG", "5001.JPG"];

    private static readonly IReadOnlyDictionary<string, string> EmptyThumbnails = new Dictionary<string, string>();

    /// <summary>
    /// AppleDate values count seconds from this moment, so 86,400 is one day after it.
    /// </summary>
    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>The library as the pages show it by default: neither trashed nor hidden, everything kind.</summary>
    private static readonly PhotoAssetQuery LibraryQuery = new(PhotoScope.Library);

    private readonly SessionDatabases _databases;
    /// <summary>
    /// Built once, on first use. Task.Run with CancellationToken.None keeps one caller's
    /// cancellation from faulting the task that every caller shares. Each caller cancels only its
    /// own wait, through WaitAsync. A failed load stays failed for the life of this provider.
    /// </summary>
    private readonly Lazy<Task<Schema>> _schema;
    private readonly CacheRecovery _recovery;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Lock _renditionsGate = new();
    private readonly Lock _completenessGate = new();
    private readonly Lock _thumbnailGate = new();
    private Task<PhotoAssetCounts>? _libraryCount;
    private Task<Dictionary<string, string>>? _sharedThumbnails;
    private Task<string>? _thumbnailName;
    private bool _disposed;

    public PhotosProvider(SessionDatabases databases)
    {
        ArgumentNullException.ThrowIfNull(databases);
        _databases = databases;
        _schema = new Lazy<Task<Schema>>(() => Task.Run(LoadSchemaAsync, CancellationToken.None));
        _recovery = new CacheRecovery();
    }

    public CategoryId Id => CategoryId.Photos;

    /// <summary>Where an album's pictures sit, and its title, kind and folder columns.</summary>
    private sealed record AlbumSchema(string Table, string Kind, string Title, string? Parent, string? Trashed, string Membership, string AlbumColumn, string AssetColumn);

    /// <summary>The face and person columns this library has.</summary>
    private sealed record FaceSchema(string PersonColumn, string AssetColumn, string? FullName, string? DisplayName,
        bool KeyFace, bool MergeTarget, bool PersonDetectionType, bool HasBox, bool HasHidden);

    private sealed partial class SummarizeContext
    {
        public Schema schema = null!;
        public CancellationToken cancellationToken;
    }

    /// <summary>
    /// The Recently Readable scope: pictures read back from the library's caches. This edition
    /// does not read them, so the provider does not offer the scope and the scope holds nothing.
    /// </summary>
    private sealed class CacheRecovery
    {
        /// <summary>
        /// The query is ignored, and the scope is always empty.
        /// </summary>
        public Task<PhotoAssetCounts> CountAsync(PhotoAssetQuery query, CancellationToken cancellationToken) =>
            Task.FromResult(new PhotoAssetCounts(0, 0));

        /// <summary>
        /// There is no next cursor, so paging stops after this one empty page. Counts are 0 when
        /// asked for and null otherwise.
        /// </summary>
        public Task<PhotoAssetPage> ListAsync(PhotoAssetQuery query, PhotoAssetCursor? cursor, int pageSize, bool includeCounts, CancellationToken cancellationToken) =>
            Task.FromResult(new PhotoAssetPage([], null, includeCounts ? 0 : null, includeCounts ? 0 : null,
                "Pictures kept only in the photo library's caches are not read by this edition."));
    }

    /// <summary>The bound on what a recovery of the caches may hold.</summary>
    private static class PhotoCacheRecovery
    {
        public static class Limits
        {
            public const int MaxRecords = 1_000_000;
        }
    }

    public Task<IReadOnlyList<PhotoAlbum>?> ListAlbumsAsync(CancellationToken cancellationToken) => ListAlbumsCoreAsync(cancellationToken);

    public async Task<IReadOnlyList<PhotoPerson>?> ListPeopleAsync(CancellationToken cancellationToken)
    {
        // Returns null, not an empty list, when the library has no face tables.
        var schema = await _schema.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (schema.Faces is not { } faces)
        {
            return null;
        }

        return await GuardAsync(() => LoadPeopleAsync(schema, faces, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// How many of the library's photos and videos have their original in the backup, and where
    /// the library records the originals of the others.
    /// </summary>
    public async Task<PhotoLibraryCompleteness?> MeasureCompletenessAsync(CancellationToken cancellationToken)
    {
        var schema = await _schema.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        var rows = await GuardAsync(async () =>
        {
            await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            // Checked on each call. The literal NULL makes every row read as not recorded in
            // iCloud.
            var cloud = (await ColumnsAsync(connection, schema.Table).ConfigureAwait(false)).Contains("ZCLOUDASSETGUID") ? "ZCLOUDASSETGUID" : "NULL";
            await using var command = connection.CreateCommand();
            // Trashed may be the literal 0, which keeps every row.
            command.CommandText = string.Create(CultureInfo.InvariantCulture,
                $"SELECT ZDIRECTORY, ZFILENAME, {schema.Kind}, {schema.SavedType}, {cloud} FROM {schema.Table} WHERE ZFILENAME IS NOT NULL AND {schema.Trashed} = 0");
            var found = new List<(string Path, bool Video, bool Shared, bool InCloud)>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var directory = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                found.Add(("Media/" + (directory.Length == 0 ? string.Empty : directory + "/") + reader.GetString(1),
                    !reader.IsDBNull(2) && reader.GetInt64(2) == 1,
                    !reader.IsDBNull(3) && reader.GetInt64(3) == SharedWithYouAsset,
                    !reader.IsDBNull(4)));
            }

            return found;
        }, cancellationToken).ConfigureAwait(false);

        long total = 0, saved = 0, videos = 0, videosSaved = 0, shared = 0, inCloud = 0, onPhone = 0;
        foreach (var (path, video, isShared, recordedInCloud) in rows)
        {
            // Shared with You pictures are counted apart and kept out of every other total.
            if (isShared)
            {
                shared++;
                continue;
            }

            total++;
            // Kind 1 counts as a video, as in ReadCountsAsync.
            videos += video ? 1 : 0;
            // Saved means the catalog holds a file of positive size at the path, so a zero-byte
            // entry counts as missing. There is one lookup per row, each awaited in turn.
            if (await _databases.Catalog.FindAsync(Domain, path, cancellationToken).ConfigureAwait(false) is { Kind: Valdetec.Core.Catalog.NodeKind.File, Size: > 0 })
            {
                saved++;
                videosSaved += video ? 1 : 0;
            }
            else if (recordedInCloud)
            {
                inCloud++;
            }
            else
            {
                onPhone++;
            }
        }

        // total - saved always equals inCloud + onPhone. With 10 rows, 2 of them shared and 5
        // found, this gives total 8, saved 5 and missing 3.
        return new PhotoLibraryCompleteness(total, saved, total - saved, 0, videos, videosSaved,
            FromSharedWithYou: shared, RecordedInICloud: inCloud, RecordedOnPhone: onPhone);
    }

    /// <summary>
    /// Safe to call twice. The flag is checked and set under both gates, so the token source is
    /// cancelled and disposed only once. Cancelling happens outside the gates.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        using (_renditionsGate.EnterScope())
        using (_completenessGate.EnterScope())
        {
            if (_disposed)
            {
                return ValueTask.CompletedTask;
            }

            _disposed = true;
        }

        _lifetime.Cancel();
        _lifetime.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Finds which of the names each Photos generation gave its tables and columns this library
    /// uses. A column it lacks reads as 0, or NULL where nothing can stand in for it.
    /// </summary>
    private async Task<Schema> LoadSchemaAsync()
    {
        var handle = await SimpleCategoryDatabase.OpenAsync(_databases, KnownDatabases.Photos).ConfigureAwait(false);
        return await SimpleCategoryDatabase.GuardAsync("photo library", async () =>
        {
            await using var connection = await handle.Connections.OpenAsync().ConfigureAwait(false);
            // iOS 14 and later call the asset table ZASSET; iOS 12 and 13 called it ZGENERICASSET.
            var table = (await ColumnsAsync(connection, "ZASSET")).Count > 0 ? "ZASSET" : "ZGENERICASSET";
            var asset = await ColumnsAsync(connection, table).ConfigureAwait(false);
            // Every listing filters on ZFILENAME and orders by ZDATECREATED, so without them the
            // library is reported as unreadable.
            if (!asset.Contains("ZFILENAME") || !asset.Contains("ZDATECREATED"))
            {
                throw new BackupException(BackupErrorCode.DatabaseCorrupt, "The photo library in this backup has no list of photos that Valdetec can read.");
            }

            // The fallback is an SQL literal spliced into queries in place of the column. With
            // "0", a filter such as "ZTRASHEDSTATE = 0" becomes "0 = 0" and passes every row. With
            // "NULL", the value reads as null.
            string Or(string column, string fallback) => asset.Contains(column) ? column : fallback;
            var attributes = await ColumnsAsync(connection, "ZADDITIONALASSETATTRIBUTES").ConfigureAwait(false);
            var resources = await ColumnsAsync(connection, "ZINTERNALRESOURCE").ConfigureAwait(false);
            return new Schema(
                handle.Connections,
                handle.Note,
                table,
                Or("ZKIND", "0"),
                Or("ZFAVORITE", "0"),
                Or("ZHIDDEN", "0"),
                Or("ZTRASHEDSTATE", "0"),
                Or("ZDURATION", "0"),
                Or("ZWIDTH", "0"),
                Or("ZHEIGHT", "0"),
                resources.Contains("ZASSET") && resources.Contains("ZRESOURCETYPE") && resources.Contains("ZUNIFORMTYPEIDENTIFIER")
                    ? new ResourceSchema("ZINTERNALRESOURCE", "ZASSET", "ZRESOURCETYPE", "ZUNIFORMTYPEIDENTIFIER")
                    : null,
                Or("ZSAVEDASSETTYPE", "NULL"),
                attributes.Contains("ZORIGINALFILESIZE"),
                asset.Contains("ZKINDSUBTYPE") ? "ZKINDSUBTYPE" : null,
                asset.Contains("ZLATITUDE") ? "ZLATITUDE" : null,
                asset.Contains("ZLONGITUDE") ? "ZLONGITUDE" : null,
                await AlbumsAsync(connection).ConfigureAwait(false),
                await FacesAsync(connection).ConfigureAwait(false),
                asset.Contains("ZCLOUDASSETGUID") ? "ZCLOUDASSETGUID" : null);
        }).ConfigureAwait(false);
    }

    /// <summary>Albums and the table joining them to their pictures, Z_&lt;n&gt;ASSETS, whose number differs between versions.</summary>
    private static async Task<AlbumSchema?> AlbumsAsync(SqliteConnection connection)
    {
        var album = await ColumnsAsync(connection, "ZGENERICALBUM").ConfigureAwait(false);
        // Without ZKIND, no album schema is returned and album listing yields null.
        if (!album.Contains("ZKIND"))
        {
            return null;
        }

        await using var command = connection.CreateCommand();
        // ESCAPE '!' makes the underscore literal; unescaped, LIKE's _ matches any one character.
        // Names sort as text, so Z_26ASSETS comes before Z_3ASSETS. The first table with both an
        // albums column and an assets column wins.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'Z!_%ASSETS' ESCAPE '!' ORDER BY name";
        var tables = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                tables.Add(reader.GetString(0));
            }
        }

        foreach (var membership in tables)
        {
            var columns = await ColumnsAsync(connection, membership).ConfigureAwait(false);
            var albumColumn = columns.FirstOrDefault(column => column.EndsWith("ALBUMS", StringComparison.Ordinal));
            // A column starting with Z_FOK also ends in ASSETS and is passed over.
            var assetColumn = columns.FirstOrDefault(column => column.EndsWith("ASSETS", StringComparison.Ordinal) && !column.StartsWith("Z_FOK", StringComparison.Ordinal));
            if (albumColumn is not null && assetColumn is not null)
            {
                return new AlbumSchema("ZGENERICALBUM", "ZKIND", album.Contains("ZTITLE") ? "ZTITLE" : "NULL",
                    album.Contains("ZPARENTFOLDER") ? "ZPARENTFOLDER" : null, album.Contains("ZTRASHEDSTATE") ? "ZTRASHEDSTATE" : null,
                    membership, albumColumn, assetColumn);
            }
        }

        return null;
    }

    /// <summary>Detected faces and the people they belong to; the face columns were renamed over the years.</summary>
    private static async Task<FaceSchema?> FacesAsync(SqliteConnection connection)
    {
        var face = await ColumnsAsync(connection, "ZDETECTEDFACE").ConfigureAwait(false);
        var person = await ColumnsAsync(connection, "ZPERSON").ConfigureAwait(false);
        // The first name in each list that the face table has wins.
        var personColumn = new[] { "ZPERSONFORFACE", "ZPERSON" }.FirstOrDefault(face.Contains);
        var assetColumn = new[] { "ZASSETFORFACE", "ZASSET" }.FirstOrDefault(face.Contains);
        // If any of these is missing, people listing yields null.
        if (personColumn is null || assetColumn is null || !person.Contains("Z_PK"))
        {
            return null;
        }

        return new FaceSchema(personColumn, assetColumn,
            person.Contains("ZFULLNAME") ? "ZFULLNAME" : null,
            person.Contains("ZDISPLAYNAME") ? "ZDISPLAYNAME" : null,
            person.Contains("ZKEYFACE"), person.Contains("ZMERGETARGETPERSON"), person.Contains("ZDETECTIONTYPE"),
            face.Contains("ZCENTERX") && face.Contains("ZCENTERY") && face.Contains("ZSIZE"),
            face.Contains("ZHIDDEN"));
    }

    private static async Task<HashSet<string>> ColumnsAsync(SqliteConnection connection, string table)
    {
        await using var command = connection.CreateCommand();
        // The table name is bound as a parameter. A table that does not exist yields no rows, so
        // callers read an empty set as the table being absent.
        command.CommandText = "SELECT name FROM pragma_table_xinfo($table)";
        command.Parameters.AddWithValue("$table", table);
        // Column names must match case exactly.
        var columns = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            columns.Add(reader.GetString(0));
        }

        return columns;
    }

    /// <summary>The user's albums and folders under the root folder, each with the pictures it holds that are not trashed or hidden.</summary>
    private async Task<IReadOnlyList<PhotoAlbum>?> ListAlbumsCoreAsync(CancellationToken cancellationToken)
    {
        var schema = await _schema.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (schema.Albums is not { } albums)
        {
            return null;
        }

        return await GuardAsync<IReadOnlyList<PhotoAlbum>?>(async () =>
        {
            await using var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            var rows = new Dictionary<long, AlbumRow>();
            await using (var command = connection.CreateCommand())
            {
                // The NULL column keeps the ordinals in line and is never read.
                command.CommandText = string.Create(CultureInfo.InvariantCulture,
                    $"SELECT Z_PK, {albums.Title}, {albums.Kind}, {albums.Parent ?? "NULL"}, NULL, {albums.Trashed ?? "0"} FROM {albums.Table}");
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // A title that is not text reads as null and shows as Untitled album.
                    rows[reader.GetInt64(0)] = new AlbumRow(reader.GetInt64(0), reader.IsDBNull(1) ? null : reader.GetValue(1) as string,
                        reader.IsDBNull(2) ? 0 : reader.GetInt64(2), reader.IsDBNull(3) ? null : reader.GetInt64(3), null,
                        !reader.IsDBNull(5) && reader.GetInt64(5) != 0);
                }
            }

            var counts = new Dictionary<long, long>();
            await using (var command = connection.CreateCommand())
            {
                // Per album, counts only pictures that have a file and are neither trashed nor
                // hidden.
                command.CommandText = string.Create(CultureInfo.InvariantCulture, $"""
                    SELECT m.{albums.AlbumColumn}, COUNT(*) FROM {albums.Membership} m JOIN {schema.Table} a ON a.Z_PK = m.{albums.AssetColumn}
                    WHERE a.ZFILENAME IS NOT NULL AND a.{schema.Trashed} = 0 AND a.{schema.Hidden} = 0
                    GROUP BY m.{albums.AlbumColumn}
                    """);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    counts[reader.GetInt64(0)] = reader.GetInt64(1);
                }
            }

            // Kind 2 is an album the user made, 4000 a folder of them and 3999 the root folder.
            int Depth(AlbumRow row)
            {
                var depth = 0;
                // Counts ancestors up to, but not including, the root folder (kind 3999). A parent
                // missing from the table ends the walk, and the cap of 32 ends a loop in the
                // parent links. An album in a folder whose parent is the root has depth 1.
                for (var parent = row.Parent; parent is { } id && rows.TryGetValue(id, out var up) && up.Kind != 3999 && depth < 32; parent = up.Parent)
                {
                    depth++;
                }

                return depth;
            }

            var result = new List<PhotoAlbum>();
            // Trashed rows, and kinds other than 2 and 4000, are left out. The comparer puts null
            // titles before all others, so untitled albums come first.
            foreach (var row in rows.Values.Where(row => !row.Trashed && row.Kind is 2 or 4000).OrderBy(row => row.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                // Items directly under the root, or whose parent row is absent, report no parent.
                // Albums with no counted picture get 0.
                result.Add(new PhotoAlbum(row.Id, row.Title ?? "Untitled album", row.Kind == 4000 ? PhotoAlbumKind.Folder : PhotoAlbumKind.Album,
                    row.Parent is { } parent && rows.TryGetValue(parent, out var up) && up.Kind != 3999 ? parent : null,
                    Depth(row), counts.GetValueOrDefault(row.Id)));
            }

            return result;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// SQLite errors become backup errors, except once the token is cancelled. In that case the
    /// exception passes through unchanged, so a cancelled query is not turned into a backup error.
    /// </summary>
    private static async Task<T> GuardAsync<T>(Func<Task<T>> query, CancellationToken cancellationToken)
    {
        try
        {
            return await query().ConfigureAwait(false);
        }
        catch (SqliteException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw SqliteFailure.ToBackupException(exception, "photo library");
        }
    }

    private static async Task<long> ScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // A query that returns no row gives 0.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) ?? 0L, CultureInfo.InvariantCulture);
    }

    /// <summary>How many pictures match the filter, and how many of them are videos.</summary>
    private static async Task<(long Total, long Videos)> ReadCountsAsync(SqliteConnection connection, Schema schema, PhotoAssetQuery query, string filter, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        AddQueryParameters(command, query);
        // IFNULL turns the SUM of an empty set, which is NULL, into 0. The filter is spliced in as
        // SQL, so its parameter names must be the ones AddQueryParameters binds.
        command.CommandText = string.Create(CultureInfo.InvariantCulture,
            $"SELECT COUNT(*), IFNULL(SUM(CASE WHEN {schema.Kind} = 1 THEN 1 ELSE 0 END), 0) FROM {schema.Table} WHERE ZFILENAME IS NOT NULL AND {filter}");
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // COUNT always returns one row, so the (0, 0) branch is only a fallback.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false) ? (reader.GetInt64(0), reader.GetInt64(1)) : (0, 0);
    }

    /// <summary>One page of rows after the cursor, newest first, with undated rows last.</summary>
    private static async Task<List<RawAsset>> QueryAssetsAsync(SqliteConnection connection, Schema schema, PhotoAssetQuery query,
        PhotoAssetCursor? cursor, int limit, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        var cursorClause = AddCursorParameters(command, cursor);
        AddQueryParameters(command, query);
        command.Parameters.AddWithValue("$limit", limit);
        var lead = $"SELECT {AssetColumns(schema)}\r\nFROM {schema.Table}\r\nWHERE ZFILENAME IS NOT NULL AND {BuildFilter(schema, query)}";
        // When the cursor carries a date, undated rows come back through a second branch that
        // reuses the same named parameters.
        var dateNull = cursor?.AppleDate is not null ? $"UNION ALL {lead} AND ZDATECREATED IS NULL" : string.Empty;
        // ORDER BY and LIMIT apply to the whole compound query, so they must name columns that
        // AssetColumns selects. SQLite sorts NULL lowest, so DESC puts undated rows after every
        // dated one. Z_PK breaks ties between equal dates, so pages neither repeat nor skip rows.
        command.CommandText = string.Create(CultureInfo.InvariantCulture,
            $"{lead}{cursorClause}\r\n{dateNull}\r\nORDER BY ZDATECREATED DESC, Z_PK DESC\r\nLIMIT $limit");
        var rows = new List<RawAsset>(limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(ReadRawAsset(reader));
        }

        return rows;
    }

    /// <summary>The video half of each Live Photo on the page: the movie resource beside the picture, named like it.</summary>
    private static async Task<Dictionary<long, PairedResource>> ReadPairedResourcesAsync(SqliteConnection connection, ResourceSchema resources,
        IEnumerable<long> ids, CancellationToken cancellationToken)
    {
        var paired = new Dictionary<long, PairedResource>();
        foreach (var chunk in ids.Chunk(IdChunk))
        {
            await using var command = connection.CreateCommand();
            // Select adds parameters as a side effect, and ToArray runs it at once, so every
            // placeholder is bound before the command runs. Names restart at $id0 in each chunk,
            // and each chunk has its own command.
            var names = chunk.Select((id, index) =>
            {
                var name = "$id" + index.ToString(CultureInfo.InvariantCulture);
                command.Parameters.AddWithValue(name, id);
                return name;
            }).ToArray();
            command.CommandText = string.Create(CultureInfo.InvariantCulture, $"""
                SELECT r.{resources.AssetColumn}, a.ZDIRECTORY, a.ZFILENAME
                FROM {resources.Table} r JOIN ZASSET a ON a.Z_PK = r.{resources.AssetColumn}
                WHERE r.{resources.AssetColumn} IN ({string.Join(", ", names)}) AND r.{resources.UtiColumn} = 'com.apple.quicktime-movie'
                """);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                if (reader.IsDBNull(2))
                {
                    continue;
                }

                var directory = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                // The video is named after the picture with a .MOV extension. Directory
                // DCIM/100APPLE and file IMG_0001.HEIC give Media/DCIM/100APPLE/IMG_0001.MOV.
                // Several rows for one asset all give the same path.
                var movie = Path.ChangeExtension(reader.GetString(2), ".MOV");
                paired[reader.GetInt64(0)] = new PairedResource("Media/" + (directory.Length == 0 ? string.Empty : directory + "/") + movie);
            }
        }

        return paired;
    }

    /// <summary>A row as the grid shows it: the original, its thumbnail and, for a Live Photo, its video.</summary>
    private static PhotoAsset BuildAsset(RawAsset row, ResourceSchema? resources, Dictionary<long, PairedResource> paired,
        string thumbnailName, IReadOnlyDictionary<string, string> sharedThumbnails)
    {
        var original = "Media/" + (string.IsNullOrEmpty(row.Directory) ? string.Empty : row.Directory + "/") + row.FileName;
        // Shared with You pictures look up their rendition by folder and base name. With no match,
        // the asset has neither a thumbnail nor a thumbnail id.
        var thumbnail = row.IsSharedWithYou
            ? sharedThumbnails.GetValueOrDefault(SharedThumbnailKey(row.Directory ?? string.Empty, Path.GetFileNameWithoutExtension(row.FileName ?? string.Empty)))
            : ThumbnailPath(row, thumbnailName);
        var video = paired.GetValueOrDefault(row.Id);
        // A date converts only when it is finite and less than 1e11 seconds (about 3,170 years)
        // from the epoch in either direction. Any other date is null.
        return new PhotoAsset(
            row.Id,
            row.FileName ?? string.Empty,
            row.Kind,
            row.AppleDate is { } seconds && double.IsFinite(seconds) && Math.Abs(seconds) < 1e11 ? AppleEpoch.AddSeconds(seconds) : null,
            row.IsFavorite,
            row.IsHidden,
            row.IsTrashed,
            row.Duration,
            row.Width,
            row.Height,
            original,
            FileId.FromPath(Domain, original).Hex,
            thumbnail,
            thumbnail is null ? null : FileId.FromPath(Domain, thumbnail).Hex,
            video is null ? LivePhotoPairing.None : LivePhotoPairing.PairedVideo,
            video?.RelativePath,
            video is null ? null : FileId.FromPath(Domain, video.RelativePath).Hex,
            null,
            row.IsSharedWithYou ? PhotoHome.SharedWithYou : PhotoHome.Library,
            row.Latitude,
            row.Longitude);
    }

    /// <summary>The renditions iOS keeps of pictures shared with you, by the folder and name of the picture they stand for.</summary>
    private async Task<Dictionary<string, string>> ListSharedThumbnailsAsync(CancellationToken cancellationToken)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        // At most MaxLimit entries come back, and only those in the camera roll domain are kept.
        var entries = await _databases.Catalog.SearchAsync("Media/PhotoData/Syndication",
            new Valdetec.Core.Catalog.SearchOptions(MatchPath: true, Kind: Valdetec.Core.Catalog.NodeKind.File, Limit: Valdetec.Core.Catalog.SearchOptions.MaxLimit),
            cancellationToken).ConfigureAwait(false);
        foreach (var entry in entries.Where(entry => entry.Domain == Domain))
        {
            var parts = entry.RelativePath.Split('/');
            // Shorter paths cannot supply both segments and are skipped.
            if (parts.Length >= 3)
            {
                // The key comes from the third-last and second-last segments; the file name itself
                // is ignored. For a path ending .../F/P.HEIC/t.JPG, the key is built from F and P.
                // The first path found for a key wins.
                found.TryAdd(SharedThumbnailKey(parts[^3], Path.GetFileNameWithoutExtension(parts[^2])), entry.RelativePath);
            }
        }

        return found;
    }

    /// <summary>Pictures showing any of the given people.</summary>
    private static string ShowsAnyOf(FaceSchema faces, IReadOnlyList<string> people) =>
        $"Z_PK IN (SELECT f.{faces.AssetColumn} FROM ZDETECTEDFACE f WHERE f.{faces.PersonColumn} IN ({string.Join(", ", people)}){FaceConditions(faces)})";

    /// <summary>Faces the user hid are not counted.</summary>
    private static string FaceConditions(FaceSchema faces) => faces.HasHidden ? " AND IFNULL(f.ZHIDDEN, 0) = 0" : string.Empty;

    /// <summary>The person a merged person was merged into, followed to the end of the chain.</summary>
    private static long MergedInto(Dictionary<long, PersonRow> people, long id)
    {
        // Follows at most 16 links, so a cycle ends. A self-link, or an id not in the map, stops
        // the walk. With 3 merged into 7 and 7 into 9, id 3 gives 9.
        for (var step = 0; step < 16 && people.TryGetValue(id, out var person) && person.MergeTarget is { } target && target != id; step++)
        {
            id = target;
        }

        return id;
    }

    /// <summary>
    /// A person gets a face only when the best face's picture is among the photos passed in. A null
    /// name becomes empty.
    /// </summary>
    private static PhotoPerson Person(long id, string? name, (long Span, long Asset, double X, double Y, double Size, bool Key)? best,
        int count, Dictionary<long, PhotoAsset> photos) =>
        new(id, name ?? string.Empty, count,
            best is { } face && photos.TryGetValue(face.Asset, out var photo) ? new PhotoFace(photo, face.X, face.Y, face.Size) : null);

    /// <summary>
    /// Non-text values and empty strings read as null; other text is trimmed.
    /// </summary>
    private static string? Text(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal) as string is { Length: > 0 } text ? text.Trim() : null;

    /// <summary>
    /// This is the inverse of the epoch conversion: one day after the epoch gives 86,400.
    /// </summary>
    private static double ToAppleSeconds(DateTimeOffset moment) => (moment - AppleEpoch).TotalSeconds;
}
