namespace Valdetec.Core.Categories;

/// <summary>Deletion evidence attached to a file recovered from device-local cache.</summary>
/// <param name="Modified">The recovered file's modification time (a copy time for recovered items, not deletion time).</param>
public sealed record PhotoRecoveryInfo(
    string Domain,
    string RelativePath,
    DateTimeOffset? Modified,
    PhotoRecoveryEvidence Evidence)
{
    /// <summary>
    /// Any evidence value without its own case falls back to the unverified wording. Absence from
    /// the library index alone is not reported as a confirmed deletion. Only a link to Recently
    /// Deleted is phrased as positive evidence.
    /// </summary>
    public string Description => Evidence switch
    {
        PhotoRecoveryEvidence.NotInLibraryIndex => "Source path absent from Photos.sqlite; deletion unverified",
        PhotoRecoveryEvidence.RecentlyDeleted => "Linked to Recently Deleted",
        _ => "Library membership unverified"
    };
}

/// <summary>A single asset in the library, carrying everything an export needs to copy and name it.</summary>
public sealed record PhotoAsset(
    long Id,
    string FileName,
    AssetKind Kind,
    DateTimeOffset? Taken,
    bool IsFavorite,
    bool IsHidden,
    bool IsTrashed,
    double DurationSeconds,
    int Width,
    int Height,
    string? OriginalRelativePath,
    string? OriginalFileId,
    string? ThumbnailRelativePath,
    string? ThumbnailFileId,
    LivePhotoPairing LivePhotoPairing = LivePhotoPairing.None,
    string? PairedVideoRelativePath = null,
    string? PairedVideoFileId = null,
    PhotoRecoveryInfo? Recovery = null,
    PhotoHome Home = PhotoHome.Library,
    double? Latitude = null,
    double? Longitude = null)
{
    /// <summary>Where the backup keeps the original: the recovered copy's place, else the library's own.</summary>
    public string Domain => Recovery?.Domain ?? "CameraRollDomain";

    public string RelativePath => Recovery?.RelativePath ?? OriginalRelativePath ?? string.Empty;

    public string FileId => Recovery is null ? OriginalFileId ?? string.Empty : string.Empty;

    public DateTimeOffset? Modified => Recovery?.Modified ?? Taken;

    /// <summary>Null when the library does not record the size.</summary>
    public (int Width, int Height)? Dimensions => Width > 0 && Height > 0 ? (Width, Height) : null;

    /// <summary>The month folder an export files it under, by the local month it was taken.</summary>
    public string FolderPath => Taken?.ToLocalTime().ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) ?? "Undated";

    /// <summary>Whether the library records the original on the phone or only in iCloud.</summary>
    public FileAvailability Availability { get; init; }
}

/// <summary>Where an asset's original was when the backup was made.</summary>
public enum FileAvailability
{
    Local,
    RemoteOnly,
}
