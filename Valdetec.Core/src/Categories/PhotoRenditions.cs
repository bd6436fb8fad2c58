/*
 * Builds one uppercase key from backup-relative paths so that a rendition file under the metadata
 * root and its original under Media/ can be matched. Parse takes "stem.size.ext" names with a
 * known photo or video extension. KeyOfOriginal cuts an original's name at its first dot. Both
 * join the directory after their own prefix to the stem, so
 * "Media/PhotoData/Metadata/DCIM/100APPLE/IMG_1.THUMB.JPG" and "Media/DCIM/100APPLE/IMG_1.HEIC"
 * both give "DCIM/100APPLE/IMG_1".
 */
namespace Valdetec.Core.Categories;

public static class PhotoRenditions
{
    public const string Root = "Media/PhotoData/Metadata/";

    private static readonly string[] PhotoExtensions = ["jpg", "jpeg", "heic", "heif", "png"];
    private static readonly string[] VideoExtensions = ["mov", "mp4", "m4v"];

    public static (string Key, bool IsVideo)? Parse(string relativePath)
    {
        ArgumentNullException.ThrowIfNull(relativePath);

        if (!relativePath.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
            return null;
        string rest = relativePath[Root.Length..];
        int slash = rest.LastIndexOf('/');
        string file = rest[(slash + 1)..];
        string[] parts = file.Split('.');
        // Exactly three dot parts are required, so "IMG_1.JPG" and "IMG_1.a.b.JPG" are both
        // rejected.
        if (parts.Length != 3 || parts[0].Length == 0 || !IsSizeWord(parts[1]))
            return null;

        bool isVideo;
        if (PhotoExtensions.Contains(parts[2], StringComparer.OrdinalIgnoreCase))
            isVideo = false;
        else if (VideoExtensions.Contains(parts[2], StringComparer.OrdinalIgnoreCase))
            isVideo = true;
        else
            return null;
        string directory = slash < 0 ? string.Empty : rest[..slash];
        return (Key(directory, parts[0]), isVideo);
    }

    public static string? KeyOfOriginal(string originalRelativePath)
    {
        ArgumentNullException.ThrowIfNull(originalRelativePath);

        if (!originalRelativePath.StartsWith("Media/", StringComparison.OrdinalIgnoreCase))
            return null;
        string rest = originalRelativePath["Media/".Length..];
        int slash = rest.LastIndexOf('/');
        string file = rest[(slash + 1)..];
        // The first dot is used, so "IMG_1.HEIC.xmp" still yields stem "IMG_1".
        int dot = file.IndexOf('.', StringComparison.Ordinal);
        string stem = dot < 0 ? file : file[..dot];
        return stem.Length == 0 ? null : Key(slash < 0 ? string.Empty : rest[..slash], stem);
    }

    // Library directories, asset uids, and fileIDs are uppercase hex; legacy captures mix cases.
    private static string Key(string directory, string stem)
        => (directory.Length == 0 ? stem : $"{directory}/{stem}").ToUpperInvariant();

    /// <summary>
    /// The size word must contain a letter, so a numeric middle part such as "IMG.2.JPG" is
    /// rejected.
    /// </summary>
    private static bool IsSizeWord(string word)
        => word.Length > 0 && word.Any(char.IsAsciiLetter) && word.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');
}
