namespace Valdetec.Core.Categories;

/// <summary>Selects a photo-category slice. One shape shared by cursor paging, counting and
/// album export, so a view and "save what I'm seeing" cannot disagree about the collection.
/// The kind + date + live-photo filters mirror
/// <see cref="Valdetec.Core.Library.LibraryAssetSource"/> (the same predicates, kept as
/// literal constants in the reader); <paramref name="AlbumId"/> adds the user-album
/// membership filter, <paramref name="People"/> the person sets, and both compose with the
/// scope. Person sets select assets only.</summary>
public sealed record PhotoAssetQuery(
    PhotoScope Scope,
    AssetKind? Kind = null,
    Valdetec.Core.Library.TemporalRange Range = default,
    bool LivePhotos = false,
    long? AlbumId = null,
    PhotoPeopleFilter? People = null);

/// <summary>Keyset-paging position: the last row's date and id.</summary>
public sealed record PhotoAssetCursor(double? AppleDate, long AssetId);
