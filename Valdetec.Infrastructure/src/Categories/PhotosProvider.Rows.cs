using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class PhotosProvider : IPhotosProvider, ICategoryProvider, IAsyncDisposable
{
    /// <summary>One album row: the primary key, title, kind, and folder/order where the schema has them.</summary>
    private sealed record AlbumRow(
        long Id,
        string? Title,
        long Kind,
        long? Parent,
        long? Order,
        bool Trashed
    );

    /// <summary>One person row: id, name, key face, merge target and whether it is a human.</summary>
    private sealed record PersonRow(
        long Id,
        string Name,
        long? KeyFace,
        long? MergeTarget,
        bool IsHuman
    );

    /// <summary>A group of faces: the best face found so far and the assets the group appears in.</summary>
    private sealed class FaceGroup
    {
        /// <summary>
        /// Stays null until a face is recorded for the group, so readers must handle a group with
        /// no best face.
        /// </summary>
        public (long Span, long Asset, double X, double Y, double Size, bool Key)? Best { get; set; }

        /// <summary>
        /// A set, so an asset holding several faces from the same group is kept only once. It is
        /// created with the group and has no setter, so it is never null.
        /// </summary>
        public HashSet<long> Assets { get; } = new();
    }

    /// <summary>One <c>ZASSET</c> row, schema-normalised (favorite/hidden/trashed coerced to bool).</summary>
    private sealed record RawAsset(
        long Id,
        string? Directory,
        string? FileName,
        double? AppleDate,
        AssetKind Kind,
        bool IsFavorite,
        bool IsHidden,
        bool IsTrashed,
        double Duration,
        int Width,
        int Height,
        bool IsSharedWithYou = false,
        double? Latitude = null,
        double? Longitude = null,
        bool RecordedInICloud = false
    );

    /// <summary>The probed <c>ZASSET</c> schema: the table/kind/column names and the
    /// connection factory used to read it later.
    /// <see cref="KindSubtype"/> is optional — null on libraries without a subtype column.</summary>
    private sealed partial record Schema(
        ReadOnlyConnectionFactory Connections,
        string Note,
        string Table,
        string Kind,
        string Favorite,
        string Hidden,
        string Trashed,
        string Duration,
        string Width,
        string Height,
        ResourceSchema? Resources,
        string SavedType,
        bool RecordsOriginals,
        string? KindSubtype = null,
        string? Latitude = null,
        string? Longitude = null,
        AlbumSchema? Albums = null,
        FaceSchema? Faces = null,
        string? CloudGuid = null
    );
}
