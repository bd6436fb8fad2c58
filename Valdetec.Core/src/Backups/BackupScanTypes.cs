namespace Valdetec.Core.Backups;

public sealed record MissingFilesCount(long Missing, long Files, long Unlisted = 0)
{
}

/// <summary>
/// The handful of backup folder layout values the rest of the app needs without
/// the Manifest.db reader dependency.
/// </summary>
public sealed record BackupLocation(string Root)
{
    /// <summary>The backup folder's name, which for unrenamed backups is the device UDID.</summary>
    public string FolderName => Path.GetFileName(Path.TrimEndingDirectorySeparator(Root));

    /// <summary>
    /// These paths are only composed from Root. None of them checks that the file exists.
    /// </summary>
    public string ManifestDbPath => Path.Combine(Root, "Manifest.db");

    public string LegacyManifestMbdbPath => Path.Combine(Root, "Manifest.mbdb");

    public string ManifestPlistPath => Path.Combine(Root, "Manifest.plist");

    /// <summary>Status.plist, which may be missing.</summary>
    public string StatusPlistPath => Path.Combine(Root, "Status.plist");

    public string InfoPlistPath => Path.Combine(Root, "Info.plist");
}

/// <summary>
/// What the backup says about the device. May be partial: never rely on any one
/// field being present.
/// </summary>
public sealed record DeviceInfo(
    string? Name = null,
    string? DisplayName = null,
    string? ProductType = null,
    string? ProductName = null,
    string? ProductVersion = null,
    string? BuildVersion = null,
    string? SerialNumber = null,
    string? Udid = null)
{
    /// <summary>
    /// A table hit on ProductType wins over the name the backup reports.
    /// </summary>
    public string? ModelName => DeviceModels.Lookup(ProductType) ?? ProductName;

    /// <summary>
    /// The chain always ends in a non-null label, so an all-empty record still displays.
    /// </summary>
    public string DisplayLabel => Name ?? DisplayName ?? ModelName ?? ProductType ?? "Unknown device";

    /// <summary>
    /// Field-wise fallback: this instance's own value wins, the other's fills the
    /// gaps.
    /// </summary>
    public DeviceInfo FillFrom(DeviceInfo? other) => other is null ? this : new DeviceInfo(
        Name ?? other.Name, DisplayName ?? other.DisplayName, ProductType ?? other.ProductType,
        ProductName ?? other.ProductName, ProductVersion ?? other.ProductVersion,
        BuildVersion ?? other.BuildVersion, SerialNumber ?? other.SerialNumber, Udid ?? other.Udid);

    /// <summary>
    /// One shared instance is enough because the record is immutable, and FillFrom returns a new
    /// record.
    /// </summary>
    public static DeviceInfo Empty { get; } = new();
}
