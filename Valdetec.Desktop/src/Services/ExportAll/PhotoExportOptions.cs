namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// What goes into an export of the photo library, beyond a copy of each photo as it was shot.
/// </summary>
/// <param name="KeptCopies">
/// The copy the iPhone kept of an item whose original is not in the backup, in a folder of its own.
/// On by default, unlike the rest: leaving it out would look the same as not having one.
/// </param>
/// <param name="HeifEvenWhenConvertible">Keeps the HEIC original beside the JPG copy made of it.</param>
internal sealed record PhotoExportOptions(
    bool JpgCopies = true,
    bool LiveVideos = true,
    bool Hidden = false,
    bool RecentlyDeleted = false,
    bool KeptCopies = true,
    bool HeifEvenWhenConvertible = true);

/// <summary>
/// What an export of the photo library did, in the words the screen shows.
/// </summary>
/// <param name="Failed">Items that could not be read from the backup; each is named in the failures file.</param>
/// <param name="NotInBackup">Items with no original in the backup (most often kept only in iCloud); named in the same file.</param>
/// <param name="ExtrasFailed">
/// An extra (JPG copy or Live Photo video) that could not be made, for a photo that was itself saved.
/// </param>
internal sealed record PhotoExportResult(
    long Photos,
    long Videos,
    long JpgCopies,
    long LiveVideos,
    long KeptCopies,
    long NotInBackup,
    long Failed,
    long Bytes,
    bool JpgCopiesUnavailable,
    long ExtrasFailed = 0)
{
    public IReadOnlyList<string> Lines
    {
        get
        {
            // Videos is tested first. With no videos, or with nothing at all, the subject counts
            // photos. Photos 0 and Videos 5 gives "5 videos"; 3 and 2 gives "3 photos and 2
            // videos".
            string subject = Photos switch
            {
                _ when Videos == 0 => SizeFormat.Count(Photos, "photo"),
                0 => SizeFormat.Count(Videos, "video"),
                _ => SizeFormat.Count(Photos, "photo") + " and " + SizeFormat.Count(Videos, "video"),
            };

            // This line is always present, even when nothing was saved.
            var lines = new List<string>
            {
                $"{subject}, full size, in a folder for each month ({SizeFormat.Bytes(Bytes)}).",
            };

            if (JpgCopies > 0)
            {
                // Singular and plural are spelled out here because "copy" does not take a plain
                // "s".
                lines.Add($"{ExportFiles.Count(JpgCopies, "JPG copy", "JPG copies")} of HEIC photos, " +
                    "beside their originals, for programs that cannot open HEIC.");
            }

            // This is independent of JpgCopies: when it is set, a JPG count may also be shown if
            // any copies were made.
            if (JpgCopiesUnavailable)
            {
                lines.Add("No JPG copies were made: Windows on this PC cannot read HEIC " +
                    "photos. Microsoft's free \"HEIF Image Extensions\" adds that.");
            }

            if (LiveVideos > 0)
            {
                lines.Add($"{SizeFormat.Count(LiveVideos, "Live Photo video")}, " +
                    "beside their photos.");
            }

            if (KeptCopies > 0)
            {
                lines.Add($"{ExportFiles.Count(KeptCopies, "copy", "copies")} the iPhone kept of items " +
                    "whose original was not in the backup (most likely kept only in iCloud). " +
                    "They are marked \"(iPhone copy)\"; they are not the originals.");
            }

            if (NotInBackup > 0)
            {
                lines.Add($"{SizeFormat.Count(NotInBackup, "item")} not in this backup at all, " +
                    "most likely kept only in iCloud. " +
                    "\"Not saved.csv\" names each.");
            }

            if (Failed > 0)
            {
                lines.Add($"{SizeFormat.Count(Failed, "item")} could not be read from " +
                    "the backup. \"Not saved.csv\" names each.");
            }

            // ExtrasFailed defaults to 0, so a result built without it shows no line here.
            if (ExtrasFailed > 0)
            {
                lines.Add($"For {SizeFormat.Count(ExtrasFailed, "photo")}, the JPG copy or Live " +
                    "Photo video could not be made; the photo itself was saved.");
            }

            return lines;
        }
    }
}
