/*
 * Reads the Photos.sqlite library database from a backup and serves summaries, counts and
 * keyset-paginated asset pages, with the RecentlyReadable scope handed to _recovery instead. A
 * page request checks its size, waits for the lazily resolved schema, builds a WHERE filter from
 * the query, binds its parameters and a cursor clause, and reads one row past the page to learn
 * whether more follow. The rows then become assets, using paired resources, a detected thumbnail
 * file name, shared thumbnails and a catalog check for iCloud-only originals. The library count,
 * the shared-thumbnail map and the thumbnail name are memoized tasks kept under locks. The library
 * count and the shared-thumbnail map run on _lifetime's token, so one caller's cancellation stops
 * only that caller's wait.
 */
using System.Globalization;
using System.Threading;
using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Library;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class PhotosProvider : IPhotosProvider
{
	/// <summary>
	/// Presence is decided entirely by the database registry for the Photos entry; no schema or
	/// connection is needed here.
	/// </summary>
	public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken) =>
		_databases.ProbeAsync(KnownDatabases.Photos, cancellationToken);


	public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
	{
		// WaitAsync lets this caller stop waiting without cancelling the shared schema task
		// itself.
		var schema = await _schema.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
		return await GuardAsync(async () =>
		{
			var assets = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
			await using var _ = assets.ConfigureAwait(false);
			// The three counts overlap in no row by construction: active and hidden both require
			// Trashed = 0, and trashed counts every trashed row whether hidden or not.
			long active = await ScalarAsync(assets, $"SELECT COUNT(*) FROM ZASSET WHERE {schema.Trashed} = 0 AND {schema.Hidden} = 0", cancellationToken).ConfigureAwait(false);
			long hidden = await ScalarAsync(assets, $"SELECT COUNT(*) FROM ZASSET WHERE {schema.Trashed} = 0 AND {schema.Hidden} = 1", cancellationToken).ConfigureAwait(false);
			long trashed = await ScalarAsync(assets, $"SELECT COUNT(*) FROM ZASSET WHERE {schema.Trashed} = 1", cancellationToken).ConfigureAwait(false);
			// Without album tables the summary falls back to the schema note, which may be null,
			// and the hidden count computed above goes unused.
			if (schema.Albums is not { } album)
				return new CategorySummary(active, "item", schema.Note);
			// Only album rows whose kind column equals 2 are counted.
			long albums = await ScalarAsync(assets, $"SELECT COUNT(*) FROM {album.Table} WHERE {album.Kind} = 2", cancellationToken).ConfigureAwait(false);
			return new CategorySummary(active, "item", $"{albums:N0} albums · {hidden:N0} hidden");
		}, cancellationToken).ConfigureAwait(false);
	}


	/// <summary>Reads every asset of the scope, page by page, without counts.</summary>
	public async Task<IReadOnlyList<PhotoAsset>> ListAssetsAsync(PhotoScope scope, CancellationToken cancellationToken)
	{
		// Every page is accumulated in memory until the cursor runs out, each at 2048, the largest
		// size ListAssetPageCoreAsync accepts.
		var assets = new List<PhotoAsset>();
		PhotoAssetCursor? cursor = null;
		do
		{
			var page = await ListAssetPageWithoutCountsAsync(
				new PhotoAssetQuery(scope),
				cursor,
				2048,
				cancellationToken).ConfigureAwait(false);
			assets.AddRange(page.Assets);
			cursor = page.NextCursor;
		}
		while (cursor is not null);

		return assets;
	}

	public Task<PhotoAssetPage> ListAssetPageAsync(
		PhotoAssetQuery query,
		PhotoAssetCursor? cursor,
		int pageSize,
		CancellationToken cancellationToken) =>
		ListAssetPageCoreAsync(query, cursor, pageSize, includeCounts: true, cancellationToken);

	public Task<PhotoAssetPage> ListAssetPageWithoutCountsAsync(
		PhotoAssetQuery query,
		PhotoAssetCursor? cursor,
		int pageSize,
		CancellationToken cancellationToken) =>
		ListAssetPageCoreAsync(query, cursor, pageSize, includeCounts: false, cancellationToken);

	public async Task<PhotoAssetCounts> CountAssetsAsync(PhotoAssetQuery query, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(query);
		// The RecentlyReadable scope is counted by _recovery, never against Photos.sqlite.
		if (query.Scope is PhotoScope.RecentlyReadable)
			return await _recovery.CountAsync(query, cancellationToken).ConfigureAwait(false);
		// Only the query that equals LibraryQuery shares one memoized count; any other query is
		// counted afresh on each call.
		if (query == LibraryQuery)
		{
			Task<PhotoAssetCounts> countTask;
			using (_renditionsGate.EnterScope())
			{
				// The disposal check takes _completenessGate inside _renditionsGate, the same
				// nesting SharedThumbnailsOrNoneAsync uses.
				using (_completenessGate.EnterScope()) ObjectDisposedException.ThrowIf(_disposed, this);
				// The library count owns its lifetime; the caller's token cancels only its wait.
				if (_libraryCount is not { IsFaulted: false, IsCanceled: false })
				{
					var lifetime = _lifetime.Token;
					// Passing CancellationToken.None keeps Task.Run from skipping the start; a
					// count still running or already finished is reused, and only a faulted or
					// cancelled one is replaced.
					_libraryCount = Task.Run(() => CountCoreAsync(LibraryQuery, lifetime), CancellationToken.None);
				}
				countTask = _libraryCount;
			}
			// If the caller's token fires, this wait throws while the shared count keeps running
			// for later callers.
			return await countTask.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		return await CountCoreAsync(query, cancellationToken).ConfigureAwait(false);
	}

	private async Task<PhotoAssetCounts> CountCoreAsync(
		PhotoAssetQuery query,
		CancellationToken cancellationToken)
	{
		var schema = await _schema.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
		return await GuardAsync(async () =>
		{
			var assets = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
			await using var _ = assets.ConfigureAwait(false);
			// Declared after the connection, the interrupt is disposed before the connection when
			// the scope ends.
			using var interrupt = SqliteInterrupt.Attach(assets, cancellationToken);
			var (total, unnamed) = await ReadCountsAsync(assets, schema, query, BuildFilter(schema, query), cancellationToken).ConfigureAwait(false);
			return new PhotoAssetCounts(total, unnamed);
		}, cancellationToken).ConfigureAwait(false);
	}

	private async Task<PhotoAssetPage> ListAssetPageCoreAsync(
		PhotoAssetQuery query,
		PhotoAssetCursor? cursor,
		int pageSize,
		bool includeCounts,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(query);
		// Page sizes from 1 to 2048 are accepted; anything else throws before any database work.
		ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(pageSize, 2048);
		if (query.Scope is PhotoScope.RecentlyReadable)
			return await _recovery.ListAsync(query, cursor, pageSize, includeCounts, cancellationToken)
				.ConfigureAwait(false);
		var schema = await _schema.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
		return await GuardAsync(async () =>
		{
			var connection = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
			await using var _ = connection.ConfigureAwait(false);
			using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
			// One extra row is requested to detect a further page: with pageSize 100 and 101 rows
			// returned, hasMore is true and 100 assets are kept.
			var rows = await QueryAssetsAsync(connection, schema, query, cursor, pageSize + 1, cancellationToken).ConfigureAwait(false);
			PhotoAssetCounts? counts = null;
			if (includeCounts)
			{
				var (total, unnamed) = await ReadCountsAsync(connection, schema, query, BuildFilter(schema, query), cancellationToken)
					.ConfigureAwait(false);
				counts = new PhotoAssetCounts(total, unnamed);
			}
			var assets = await BuildAssetsAsync(connection, schema, rows, cancellationToken).ConfigureAwait(false);
			// BuildAssetsAsync yields one asset per row, so this count equals rows.Count.
			var hasMore = assets.Count > pageSize;
			if (hasMore)
				assets = assets.Take(pageSize).ToArray();
			// The cursor is the key of the last kept row, rows[pageSize - 1]; the next request
			// resumes after it through the comparison in AddCursorParameters.
			var next = hasMore && rows.Count > 0
				? new PhotoAssetCursor(rows[pageSize - 1].AppleDate, rows[pageSize - 1].Id)
				: null;
			// Counts stay null when the caller asked for the page without counts.
			return new PhotoAssetPage(assets, next, counts?.TotalCount, counts?.VideoCount, schema.Note);
		}, cancellationToken).ConfigureAwait(false);
	}

	/// Maps each library asset identifier to its membership flag, or explains why
	/// Photos.sqlite could not be relied on for that.
	private async Task<(Dictionary<string, bool>? PinnedByIdentifier, string? Warning)> ReadRecoveryLibraryAsync(
		CancellationToken cancellationToken)
	{
		// The result carries either a map or a warning, never both.
		try
		{
			var schema = await _schema.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
			// A schema note marks Photos.sqlite as incomplete, so no membership map is attempted.
			if (schema.Note is not null)
				return (null, "Photos.sqlite is incomplete; library membership could not be verified.");
			return await GuardAsync<(Dictionary<string, bool>?, string?)>(async () =>
			{
				var assets = await schema.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
				await using var _ = assets.ConfigureAwait(false);
				// The first column of wal_checkpoint is SQLite's busy flag; a nonzero value means
				// the passive checkpoint was blocked.
				long checkpointed = await ScalarAsync(assets, "PRAGMA wal_checkpoint(PASSIVE)", cancellationToken).ConfigureAwait(false);
				if (checkpointed != 0)
					return (null, "Photos.sqlite could not be fully checkpointed; library membership could not be verified.");
				// data_version changes when another connection commits, so it is read before and
				// after the scan to detect concurrent writes.
				long writeTransactions = await ScalarAsync(assets, "PRAGMA data_version", cancellationToken).ConfigureAwait(false);
				var map = new Dictionary<string, bool>(StringComparer.Ordinal);
				int mapped = 0;
				await using (var command = assets.CreateCommand())
				{
					command.CommandText =
						"SELECT asset.ZUUID, " +
						"EXISTS(SELECT 1 FROM ZGENERICALBUM album WHERE album.Z_PK = asset.ZALBUM) " +
						"FROM ZASSET asset WHERE asset.ZUUID IS NOT NULL AND asset.ZTRASHEDSTATE = 0";
					using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
					while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
					{
						// The counter is checked before each insert, so the row after MaxRecords
						// abandons the whole map.
						if (++mapped > PhotoCacheRecovery.Limits.MaxRecords)
							return (null, "Photos.sqlite exceeds the recovery record limit; library membership could not be verified.");
						// A row counts as a member when its ZALBUM points to an existing
						// ZGENERICALBUM row; a repeated ZUUID keeps the flag of the last row read.
						map[reader.GetString(0)] = reader.GetInt64(1) != 0;
					}
				}

				long afterWriteTransactions = await ScalarAsync(assets, "PRAGMA data_version", cancellationToken).ConfigureAwait(false);
				return writeTransactions == afterWriteTransactions
					? (map, null)
					: (null, "Photos.sqlite changed while library membership was read; please try again.");
			}, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException)
		{
			// Only these three exception kinds become a warning; cancellation and other failures
			// still propagate.
			return (null, "Photos.sqlite could not be read; library membership could not be verified.");
		}
	}

	/// <summary>
	/// Missing optional columns are selected as NULL so that ordinals 11 to 14 stay fixed.
	/// ReadRawAsset reads by these positions, so both must change together.
	/// </summary>
	private static string AssetColumns(Schema schema) =>
		$"""
		Z_PK, ZDIRECTORY, ZFILENAME, ZDATECREATED, {schema.Kind}, {schema.Favorite},
		       {schema.Hidden}, {schema.Trashed}, {schema.Duration}, {schema.Width}, {schema.Height},
		       {schema.SavedType ?? "NULL"}, {schema.Latitude ?? "NULL"}, {schema.Longitude ?? "NULL"}, {schema.CloudGuid ?? "NULL"}
		""";

	/// <summary>
	/// Ordinals follow AssetColumns; a kind of 1 means video, while any other value or NULL means
	/// photo, and RecordedInICloud is true whenever the cloud column is non-NULL, which cannot
	/// happen when the schema lacks it.
	/// </summary>
	private static RawAsset ReadRawAsset(SqliteDataReader reader)
	{
		// A missing coordinate reads as NULL; a pair out of range leaves the asset without a location.
		var (latitude, longitude) = Location(
			reader.IsDBNull(12) ? null : reader.GetDouble(12),
			reader.IsDBNull(13) ? null : reader.GetDouble(13));
		return new RawAsset(
			Id: reader.GetInt64(0),
			Directory: reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
			FileName: reader.GetString(2),
			AppleDate: reader.IsDBNull(3) ? null : reader.GetDouble(3),
			Kind: !reader.IsDBNull(4) && reader.GetInt64(4) == 1 ? AssetKind.Video : AssetKind.Photo,
			IsFavorite: !reader.IsDBNull(5) && reader.GetInt64(5) != 0,
			IsHidden: !reader.IsDBNull(6) && reader.GetInt64(6) != 0,
			IsTrashed: !reader.IsDBNull(7) && reader.GetInt64(7) != 0,
			Duration: reader.IsDBNull(8) ? 0 : reader.GetDouble(8),
			Width: reader.IsDBNull(9) ? 0 : (int)reader.GetInt64(9),
			Height: reader.IsDBNull(10) ? 0 : (int)reader.GetInt64(10),
			IsSharedWithYou: !reader.IsDBNull(11) && reader.GetInt64(11) == SharedWithYouAsset,
			Latitude: latitude,
			Longitude: longitude,
			RecordedInICloud: !reader.IsDBNull(14));
	}

	/// <summary>Keeps a pair of decimal degrees only when both values are finite and
	/// within their bounds; otherwise the location is absent.</summary>
	internal static (double? Latitude, double? Longitude) Location(double? latitude, double? longitude) =>
		latitude is { } latitudeValue
			&& longitude is { } longitudeValue
			&& double.IsFinite(latitudeValue)
			&& double.IsFinite(longitudeValue)
			&& Math.Abs(latitudeValue) <= 90
			&& Math.Abs(longitudeValue) <= 180
				? (latitudeValue, longitudeValue)
				: (null, null);

	private async Task<IReadOnlyList<PhotoAsset>> BuildAssetsAsync(
		SqliteConnection assets, Schema schema, List<RawAsset> rows, CancellationToken cancellationToken)
	{
		// Paired resources are read only when the schema has a resources table and the page has
		// rows.
		var pairedResources = schema.Resources is { } resources && rows.Count > 0
			? await ReadPairedResourcesAsync(assets, resources, rows.Select(row => row.Id), cancellationToken).ConfigureAwait(false)
			: new Dictionary<long, PairedResource>();
		// Shared-with-you rows are excluded from thumbnail-name detection; they take their
		// thumbnails from the shared map, loaded only when the page contains such a row.
		var ordinaryRows = new List<RawAsset>(rows.Where(row => !row.IsSharedWithYou));
		var thumbnailName = await ThumbnailNameAsync(new ReadOnlyListView<RawAsset>(ordinaryRows), cancellationToken).ConfigureAwait(false);
		var sharedThumbnails = rows.Any(row => row.IsSharedWithYou)
			? await SharedThumbnailsOrNoneAsync(cancellationToken).ConfigureAwait(false)
			: EmptyThumbnails;

		var built = new List<PhotoAsset>();
		foreach (var row in rows)
		{
			// Each asset is built from its own row plus the page-wide lookups gathered above.
			var asset = BuildAsset(row, schema.Resources, pairedResources, thumbnailName, sharedThumbnails);
			// An original the backup lacks and the library records in iCloud was only there, as the completeness measure counts it.
			if (row.RecordedInICloud && await _databases.Catalog.FindAsync(Domain, asset.OriginalRelativePath!, cancellationToken).ConfigureAwait(false) is not { Kind: NodeKind.File, Size: > 0 })
				asset = asset with { Availability = FileAvailability.RemoteOnly };
			built.Add(asset);
		}
		// Callers receive a read-only view over the built list.
		return new ReadOnlyListView<PhotoAsset>(built);
	}

	/// <summary>
	/// Every placeholder named here must be bound by AddQueryParameters; optional schema parts that
	/// are missing become "0 = 1", so such a filter matches nothing instead of failing.
	/// </summary>
	private static string BuildFilter(Schema schema, PhotoAssetQuery query)
	{
		var clauses = new List<string>
		{
			query.Scope switch
			{
				PhotoScope.Favorites => $"{schema.Trashed} = 0 AND {schema.Hidden} = 0 AND {schema.Favorite} = 1",
				PhotoScope.Hidden => $"{schema.Trashed} = 0 AND {schema.Hidden} = 1",
				PhotoScope.RecentlyDeleted => $"{schema.Trashed} = 1",
				_ => $"{schema.Trashed} = 0 AND {schema.Hidden} = 0"
			}
		};
		// The kind column is compared with the 0 or 1 that AddQueryParameters binds for photo or
		// video.
		if (query.Kind is not null)
			clauses.Add($"{schema.Kind} = $kind");
		if (query.Range.StartInclusive is not null)
			clauses.Add("ZDATECREATED >= $from");
		if (query.Range.EndExclusive is not null)
			clauses.Add("ZDATECREATED < $to");
		if (query.LivePhotos)
			clauses.Add(schema.KindSubtype is { } subtype
				? $"{schema.Kind} = 0 AND {subtype} = 2"
				: "0 = 1");
		if (query.AlbumId is not null)
			clauses.Add(schema.Albums is { } albums
				? $"Z_PK IN (SELECT {albums.AssetColumn} FROM {albums.Membership} WHERE {albums.AlbumColumn} = $album)"
				: "0 = 1");
		if (query.People is { PersonIds.Count: > 0 } people)
		{
			if (schema.Faces is not { } faces)
			{
				clauses.Add("0 = 1");
			}
			else if (people.Together)
			{
				// Together adds one clause per person, all joined with AND: with two people this
				// gives ShowsAnyOf($person0) AND ShowsAnyOf($person1), requiring both.
				clauses.AddRange(Enumerable.Range(0, people.PersonIds.Count)
					.Select(index => ShowsAnyOf(faces, new SingleItemList<string>(PersonParameter(index)))));
			}
			else
			{
				// Otherwise a single clause lists every person parameter, so showing any one of
				// them suffices.
				var parameters = new List<string>();
				parameters.AddRange(Enumerable.Range(0, people.PersonIds.Count).Select(PersonParameter));
				clauses.Add(ShowsAnyOf(faces, new ReadOnlyListView<string>(parameters)));
			}
		}
		return string.Join(" AND ", clauses);
	}

	private static string PersonParameter(int index) =>
		"$person" + index.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Parameters are bound by the same conditions that made BuildFilter emit their placeholders,
	/// and dates pass through ToAppleSeconds to match ZDATECREATED.
	/// </summary>
	private static void AddQueryParameters(SqliteCommand command, PhotoAssetQuery query)
	{
		if (query.Kind is { } kind)
			command.Parameters.AddWithValue("$kind", kind == AssetKind.Video ? 1 : 0);
		if (query.AlbumId is { } album)
			command.Parameters.AddWithValue("$album", album);
		if (query.People is { PersonIds.Count: > 0 } people)
		{
			for (int index = 0; index < people.PersonIds.Count; index++)
				command.Parameters.AddWithValue(PersonParameter(index), people.PersonIds[index]);
		}
		if (query.Range.StartInclusive is { } start)
			command.Parameters.AddWithValue("$from", ToAppleSeconds(start));
		if (query.Range.EndExclusive is { } end)
			command.Parameters.AddWithValue("$to", ToAppleSeconds(end));
	}

	/// <summary>
	/// The returned fragment is appended to the filter; with no cursor it adds nothing and the
	/// first page is read.
	/// </summary>
	private static string AddCursorParameters(SqliteCommand command, PhotoAssetCursor? cursor)
	{
		if (cursor is null)
			return string.Empty;
		command.Parameters.AddWithValue("$cursorId", cursor.AssetId);
		if (cursor.AppleDate is { } date)
		{
			command.Parameters.AddWithValue("$cursorDate", date);
			// The row-value comparison breaks ties between equal dates by Z_PK, so no row is
			// skipped or repeated across pages.
			return " AND (ZDATECREATED, Z_PK) < ($cursorDate, $cursorId)";
		}
		// A cursor with no date continues only among undated assets, ordered by Z_PK.
		return " AND ZDATECREATED IS NULL AND Z_PK < $cursorId";
	}

	private Task<string> ThumbnailNameAsync(IReadOnlyList<RawAsset> rows, CancellationToken cancellationToken)
	{
		using (_thumbnailGate.EnterScope())
		{
			var cached = _thumbnailName;
			// Only a successfully completed detection is reused outright.
			if (cached is { IsCompletedSuccessfully: true }) return cached;
			// An empty page is too weak to memoize: there is no asset whose suffix could
			// identify the thumbnail generation. The next non-empty page can resolve it.
			if (rows.Count == 0) return Task.FromResult(ThumbnailNames[0]);
			// ??= makes concurrent callers share one in-flight probe over at most six sample rows.
			_thumbnailName ??= DetectThumbnailNameAsync([.. rows.Take(6)]);
			return _thumbnailName.WaitAsync(cancellationToken);
		}
	}

	/// <summary>
	/// Candidate names are tried in ThumbnailNames order for each sample row, and the first one the
	/// catalog finds wins.
	/// </summary>
	private async Task<string> DetectThumbnailNameAsync(IReadOnlyList<RawAsset> sample)
	{
		try
		{
			foreach (var row in sample)
				foreach (var name in ThumbnailNames)
					if (await _databases.Catalog.FindAsync(Domain, ThumbnailPath(row, name), CancellationToken.None)
						.ConfigureAwait(false) is not null)
						return name;
		}
		catch (Exception exception) when (exception is IOException or InvalidOperationException or BackupException)
		{
			// A failed probe is not memoized; a later page probes again.
			using (_thumbnailGate.EnterScope()) _thumbnailName = null;
			// Clearing the memo under the gate lets the next non-empty page start a new probe.
			return ThumbnailNames[0];
		}

		// No thumbnail was found either: not memoized, so a later page probes again.
		using (_thumbnailGate.EnterScope()) _thumbnailName = null;
		return ThumbnailNames[0];
	}

	/// <summary>
	/// An empty directory drops its segment: directory X, file Y.JPG and name N give
	/// Media/PhotoData/Thumbnails/V2/X/Y.JPG/N, otherwise Media/PhotoData/Thumbnails/V2/Y.JPG/N.
	/// </summary>
	private static string ThumbnailPath(RawAsset row, string name) =>
		row.Directory.Length > 0
			? $"Media/PhotoData/Thumbnails/V2/{row.Directory}/{row.FileName}/{name}"
			: $"Media/PhotoData/Thumbnails/V2/{row.FileName}/{name}";

	/// <summary>
	/// Keys are upper-cased invariantly, so every lookup must build its key through this method to
	/// match.
	/// </summary>
	private static string SharedThumbnailKey(string directory, string id) =>
		$"{directory}/{id}".ToUpperInvariant();

	private async Task<IReadOnlyDictionary<string, string>> SharedThumbnailsOrNoneAsync(
		CancellationToken cancellationToken)
	{
		Task<Dictionary<string, string>> cache;
		using (_renditionsGate.EnterScope())
		{
			using (_completenessGate.EnterScope()) ObjectDisposedException.ThrowIf(_disposed, this);
			// As with the library count, a running or finished map is reused and a faulted or
			// cancelled one is started again.
			if (_sharedThumbnails is not { IsFaulted: false, IsCanceled: false })
			{
				// The shared task owns its own lifetime; the caller's token cancels only its wait.
				var lifetime = _lifetime.Token;
				_sharedThumbnails = Task.Run(() => ListSharedThumbnailsAsync(lifetime), CancellationToken.None);
			}
			cache = _sharedThumbnails;
		}
		try
		{
			// A BackupException from the shared task yields an empty map here, and the faulted
			// task is replaced on the next call.
			return await cache.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (BackupException)
		{
			// Shared renditions are cosmetic: without them the grid still lists every asset.
			return EmptyThumbnails;
		}
	}
}
