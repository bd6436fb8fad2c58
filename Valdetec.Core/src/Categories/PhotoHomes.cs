using System;
using static Valdetec.Core.Categories.PhotoHome;

namespace Valdetec.Core.Categories;

/// <summary>
/// Which home a media file in an iPhone backup lives in, and why its original may be missing.
/// </summary>
public static class PhotoHomes
{
    /// <summary>Which home a media file lives in, from its folder.</summary>
    public static PhotoHome OfDirectory(string directory)
    {
        // Null also lands here, and OfPath relies on that for a null path.
        if (string.IsNullOrEmpty(directory))
        {
            return PhotoHome.Library;
        }

        // Folder matching ignores case and needs a whole folder name, so "PhotoStreamsDataX" falls
        // through to Library.
        if (StartsWithFolder(directory, "PhotoStreamsData"))
        {
            return PhotoStream;
        }

        // Shared-album data counts whether it sits at the root or under PhotoData.
        if (StartsWithFolder(directory, "PhotoCloudSharingData") ||
            StartsWithFolder(directory, "PhotoData/PhotoCloudSharingData"))
        {
            return SharedAlbum;
        }

        return StartsWithFolder(directory, "PhotoData/Sync") ? ComputerSync : PhotoHome.Library;
    }

    /// <summary>
    /// Which home a file's own folder puts it in, from its path within the backup.
    /// </summary>
    public static PhotoHome OfPath(string? relativePath)
    {
        // The "Media/" prefix must match exactly, including case. A path without it is matched as
        // it stands. For example, "Media/PhotoData/Sync/a" gives ComputerSync.
        return relativePath is not null && relativePath.StartsWith("Media/", StringComparison.Ordinal)
            ? OfDirectory(relativePath["Media/".Length..])
            : OfDirectory(relativePath!);
    }

    /// <summary>
    /// The reason a photo held in a home has its thumbnail but not its original, given to whoever is
    /// told the original is not there. Only wording.
    /// </summary>
    public static string WhyNotInBackup(PhotoHome home)
    {
        // Library, and any home not listed here, gets the iCloud wording.
        return home switch
        {
            PhotoStream =>
                "Not in this backup: it is a My Photo Stream item, and iPhone backups never include those.",
            SharedAlbum =>
                "Not in this backup: it belongs to a shared album, and iPhone backups never include those.",
            ComputerSync =>
                "Not in this backup: it was synced onto the iPhone from a computer, and iPhone backups never include those.",
            SharedWithYou =>
                "Not saved: it was shared with you by someone else and is not part of the iPhone's own photo library, and its original is not where this backup keeps the library's photos.",
            _ => "Not in this backup. The original was most likely in iCloud, not on the iPhone.",
        };
    }

    /// <summary>A folder and its subfolders, and not a longer name that merely begins the same way.</summary>
    private static bool StartsWithFolder(string directory, string folder)
        => directory.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
           && (directory.Length == folder.Length || directory[folder.Length] == '/');
}
