namespace Valdetec.Core.Categories;

/// <summary>One node of the album/folder tree.</summary>
/// <param name="Depth">0 for top-level rows; capped by <see cref="PhotoAlbumCodec.MaxDepth"/>.</param>
/// <param name="ItemCount">Live photos, de-duplicated per album; includes albums nested below
/// for folders (PhotoKit's own loose roll-up, the number the Photos sidebar shows).</param>
/// <param name="IsSmart">An album the library fills by a rule rather than one the user fills.</param>
public sealed record PhotoAlbum(
    long Id,
    string Title,
    PhotoAlbumKind Kind,
    long? ParentId,
    int Depth,
    long ItemCount,
    bool IsSmart = false);
