namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// <para>The outcome of decoding Google Chrome's synced store, the bookmarks recovered from it together with the
/// counts a report attests to its coverage.</para>
/// </summary>
/// <param name="Records">The bookmarks recorded in the store.</param>
/// <param name="StoreRecords">The entities the store recorded, whether or not they could be decoded.</param>
/// <param name="DecodedEntities">Bookmarks recovered from a small record held in the store itself.</param>
/// <param name="UnsupportedEntities">Entities the store recorded but this decoder does not read.</param>
/// <param name="MissingFiles">Bookmarks a large record names whose file the backup does not contain.</param>
/// <param name="DamagedFiles">Large-record files whose contents did not decode the way the store recorded they would.</param>
internal sealed record ChromeSyncDecodeResult(
    System.Collections.Generic.IReadOnlyList<Core.Categories.SafariBookmark> Records,
    int StoreRecords, int DecodedEntities, int UnsupportedEntities, int MissingFiles, int DamagedFiles);
