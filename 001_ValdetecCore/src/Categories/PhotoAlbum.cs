namespace Valdetec.Core.Categories;

/// <summary>One node of the album/folder tree.</summary>
/// <param name="Depth">0 for top-level rows; capped by <see cref="PhotoAlbumCodec.MaxDepth"/>.</param>
/// <param name="ItemCount">Live photos, de-duplicated per album; includes albums nested below
/// for folders (PhotoKit's own loose roll-up, the number the Photos sidebar shows).</param>
public sealed record PhotoAlbum(
    long Id,
    string Title,
    PhotoAlbumKind Kind,
    long? ParentId,
    int Depth,
    long ItemCount);
