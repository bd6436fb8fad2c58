/*
 * Looks up one thumbnail image in a backup catalog for a bare file name, returning null whenever
 * the match cannot be pinned to a single thumbnail folder. FindAsync searches by the name and
 * keeps camera-roll thumbnail entries whose path contains a folder named after the file and whose
 * own name is a JPEG or PNG. It then requires all of them to share one parent folder before
 * choosing among them.
 */
using System.IO;
using Valdetec.Core.Catalog;

namespace Valdetec.Desktop.Services;

/// <summary>Finds a Photos thumbnail as evidence, while refusing a catalog-wide ambiguous basename match.</summary>
internal static class PhoneThumbnailLocator
{
    private const int SearchLimit = 100;
    // The portable preview is preferred as 5005.JPG, otherwise the largest matching image.
    public static async Task<BackupEntry?> FindAsync(
        IBackupCatalog catalog, string fileName, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        var leafName = Path.GetFileName(fileName);
        // A name with any directory part differs from its leaf and is refused.
        if (!string.Equals(leafName, fileName, StringComparison.Ordinal)) return null;

        var matches = await catalog.SearchAsync(leafName,
            new SearchOptions(Kind: NodeKind.File, Limit: SearchLimit), cancellationToken).ConfigureAwait(false);
        // A result count at the limit may be cut short, so uniqueness cannot be judged.
        if (matches.Count >= SearchLimit) return null;
        // IMG_0001.HEIC becomes /IMG_0001.HEIC/, so it only matches a whole folder name, ignoring
        // case.
        var pathSegment = '/' + leafName + '/';
        var images = matches
            .Where(entry => entry.Domain.Equals("CameraRollDomain", StringComparison.Ordinal)
                && entry.RelativePath.StartsWith("Media/PhotoData/Thumbnails/", StringComparison.Ordinal)
                && entry.RelativePath.Contains(pathSegment, StringComparison.OrdinalIgnoreCase)
                && IsPortablePreview(entry.Name))
            .ToArray();
        // Take(2) stops after a second distinct folder; zero folders or more than one give null.
        if (images.Select(entry => ParentPath(entry.RelativePath)).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() != 1)
            return null;
        // Sorting the true flag descending puts 5005.JPG first, and ties fall to the larger Size.
        return images.OrderByDescending(entry => entry.Name.Equals("5005.JPG", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(entry => entry.Size).FirstOrDefault();
    }

    private static string ParentPath(string relativePath)
    {
        var slash = relativePath.LastIndexOf('/');
        return slash < 0 ? string.Empty : relativePath[..slash];
    }

    private static bool IsPortablePreview(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".png", StringComparison.OrdinalIgnoreCase);
    }
}
