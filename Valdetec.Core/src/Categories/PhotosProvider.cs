namespace Valdetec.Core.Categories;

using Valdetec.Core.Catalog;

/// <summary>
/// A page of photo assets together with the cursor of the page that follows,
/// which is null after the last page. When the provider knows them, the page
/// also carries the counts for the whole query and for its videos.
/// </summary>
public sealed record PhotoAssetPage(
    IReadOnlyList<PhotoAsset> Assets,
    PhotoAssetCursor? NextCursor,
    long? TotalCount = null,
    long? VideoCount = null,
    string? Note = null,
    PhotoCacheReport? CacheReport = null);

/// <summary>
/// What a provider found in its own image cache: the directories it looked
/// in, how many images it counted, how many files it could not read, how
/// many containers it does not look inside, and an optional note about the
/// library.
/// </summary>
public sealed record PhotoCacheReport(
    IReadOnlyList<PhotoCacheDirectory> Directories,
    int ImageCount,
    int UnreadableCount,
    int UnsupportedContainerCount,
    string? LibraryNote);

public sealed record PhotoCacheDirectory(
    string Domain,
    string RelativePath,
    int FileCount,
    DateTimeOffset? EarliestModified,
    DateTimeOffset? LatestModified);

/// <summary>
/// The counts for the whole library and for its videos read without
/// presenting any of the assets, so that a screen may show the size of a
/// large library before it lists them.
/// </summary>
public sealed record PhotoAssetCounts(long TotalCount, long VideoCount);

public interface IPhotosProvider : ICategoryProvider
{
    /// <summary>
    /// The largest page a client may ask for, so that no listing holds the
    /// whole library in memory at once.
    /// </summary>
    public const int MaxPageSize = 2048;

    /// <summary>
    /// Lists one ordered page of the library: assets in the order of the
    /// query, beginning after the given cursor, and reports back the cursor
    /// of the page that follows. A client must pass back the cursor it was
    /// given together with the same query, ordering and page size, and this
    /// must find the boundary again even though a photo may be deleted, added
    /// or changed between the pages, so that no asset is listed twice and
    /// none is skipped while the library does not change between them.
    /// Implementations must not load the whole library to answer this.
    /// </summary>
    Task<PhotoAssetPage> ListAssetPageAsync(
        PhotoAssetQuery query, PhotoAssetCursor? cursor, int pageSize, CancellationToken cancellationToken);

    /// <summary>
    /// Lists every asset in a scope by walking its pages, for listings that
    /// genuinely need the whole set at once, such as reviewing a selection.
    /// </summary>
    Task<IReadOnlyList<PhotoAsset>> ListAssetsAsync(PhotoScope scope, CancellationToken cancellationToken);

    /// <summary>
    /// Whether this provider can recover a photo from its cache. False unless
    /// a provider says otherwise.
    /// </summary>
    bool SupportsCacheRecovery => false;

    /// <summary>
    /// Lists an ordered page of the library for callers that do not need the
    /// counts. By default this is the same as <see cref="ListAssetPageAsync"/>.
    /// </summary>
    Task<PhotoAssetPage> ListAssetPageWithoutCountsAsync(
        PhotoAssetQuery query, PhotoAssetCursor? cursor, int pageSize, CancellationToken cancellationToken)
        => ListAssetPageAsync(query, cursor, pageSize, cancellationToken);

    /// <summary>
    /// Counts the assets in a query and how many of them are videos, without
    /// presenting any of them. When the first page carries both counts they
    /// are used as given; otherwise pages of the largest size are walked so
    /// that a very large library is not allocated all at once.
    /// </summary>
    async Task<PhotoAssetCounts> CountAssetsAsync(PhotoAssetQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        long total = 0;
        long videos = 0;
        PhotoAssetCursor? cursor = null;
        do
        {
            // Checked before every page, so a long walk stops between requests.
            cancellationToken.ThrowIfCancellationRequested();
            var page = await ListAssetPageAsync(query, cursor, MaxPageSize, cancellationToken).ConfigureAwait(false);
            // Counts are trusted only from the first page and only when it carries both. Otherwise
            // that page's assets are tallied like any other and the walk goes on.
            if (cursor is null && page.TotalCount is { } pageTotal && page.VideoCount is { } pageVideos)
            {
                return new PhotoAssetCounts(pageTotal, pageVideos);
            }

            total += page.Assets.Count;
            videos += page.Assets.Count(asset => asset.Kind == AssetKind.Video);
            cursor = page.NextCursor;
        }
        while (cursor is not null);

        return new PhotoAssetCounts(total, videos);
    }

    /// <summary>
    /// By default nothing is measured and null is returned.
    /// </summary>
    Task<PhotoLibraryCompleteness?> MeasureCompletenessAsync(CancellationToken cancellationToken)
        => Task.FromResult<PhotoLibraryCompleteness?>(null);

    /// <summary>
    /// By default no kept copy is found and null is returned.
    /// </summary>
    Task<BackupEntry?> FindKeptCopyAsync(PhotoAsset asset, CancellationToken cancellationToken)
        => Task.FromResult<BackupEntry?>(null);

    /// <summary>
    /// Lists the albums of the library, so that the browsing view can offer
    /// them. Null when the provider does not list albums.
    /// </summary>
    Task<IReadOnlyList<PhotoAlbum>?> ListAlbumsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<PhotoAlbum>?>(null);

    /// <summary>
    /// Lists the people recognised in the library's photos. Null when the
    /// provider does not list people.
    /// </summary>
    Task<IReadOnlyList<PhotoPerson>?> ListPeopleAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<PhotoPerson>?>(null);
}

/// <summary>Where a recognised face sits in an asset.</summary>
public static class PhotoFaces
{
    /// <summary>
    /// The smallest side, as a fraction of the image, below which a recognised
    /// face is not usable.
    /// </summary>
    public const double MinimumSize = 0.01;
    /// <summary>
    /// The crop side is this many times the face's size.
    /// </summary>
    private const double Margin = 2;
    /// <summary>
    /// The smallest crop side, as a fraction of the shorter image side.
    /// </summary>
    private const double MinimumCut = 0.25;

    /// <summary>A face is usable when it lies in the image and a crop can be cut for it.</summary>
    public static bool IsUsable(double centerX, double centerY, double size) =>
        size >= MinimumSize && size <= 1.5 && centerX is >= 0 and <= 1 && centerY is >= 0 and <= 1;

    /// <summary>
    /// Where a square crop of a face lies in an image of the given width and height, in
    /// pixels from its top left: twice the face's size, at least a quarter of
    /// the shorter side, and kept inside the image. The vertical centre is
    /// measured from the bottom of the image.
    /// </summary>
    public static (int Left, int Top, int Side) CropSquare(int width, int height, double centerX, double centerY, double size)
    {
        // Both sides must be at least one pixel, since the crop side is never less than one.
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        var pixels = Math.Min(width, height);
        // The side is twice the face size but never under a quarter of the shorter side, then
        // capped at that side so the square fits both ways. For 4000 by 3000 with size 0.1 this is
        // max(0.2, 0.25) times 3000, a side of 750; size 0.3 gives 1800.
        var side = Math.Clamp((int)Math.Round(Math.Max(size * Margin, MinimumCut) * pixels), 1, pixels);
        // Capping the side keeps width minus side at zero or more, which Math.Clamp needs as its
        // upper bound. A face near an edge slides the crop inward rather than shrinking it. Centre
        // x 0.5 in the example gives 2000 minus 375, a left of 1625.
        var left = Math.Clamp((int)Math.Round(centerX * width - side / 2d), 0, width - side);
        // The vertical centre counts up from the bottom, so it is turned into a distance from the
        // top. Centre y 0.5 in the example gives 1500 minus 375, a top of 1125.
        var top = Math.Clamp((int)Math.Round((1 - centerY) * height - side / 2d), 0, height - side);
        return (left, top, side);
    }
}
