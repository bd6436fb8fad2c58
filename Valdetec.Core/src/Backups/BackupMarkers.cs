/*
 * File and folder names that mark a backup folder and its parts, kept as constants so lookups
 * share one spelling.
 */
namespace Valdetec.Core.Backups;

public static class BackupMarkers
{
    public const string ManifestDb = "Manifest.db";

    public const string ManifestPlist = "Manifest.plist";

    public const string StatusPlist = "Status.plist";

    public const string InfoPlist = "Info.plist";

    public const string LegacyManifestMbdb = "Manifest.mbdb";

    public const string IMazingVersionsFolder = "iMazing.Versions";
}
