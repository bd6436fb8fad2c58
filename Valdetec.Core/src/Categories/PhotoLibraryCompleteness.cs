using System.Globalization;

namespace Valdetec.Core.Categories;

/// <summary>
/// How completely a backup holds the photos and videos in the iPhone's own
/// photo library, counted by kind. This answers the question users actually
/// have: "I trust this backup, so does it have my photos?"
/// <list type="bullet">
/// <item><see cref="Total"/> and <see cref="SavedInFull"/> count the library's
/// items and those whose original is in the backup.</item>
/// <item><see cref="NotInBackup"/> counts items whose original is missing.
/// <see cref="RecordedInICloud"/> and <see cref="RecordedOnPhone"/> say where
/// the library records those originals. <see cref="WithKeptCopy"/> counts the
/// missing items for which the backup still holds a copy the iPhone kept.</item>
/// <item><see cref="Unreadable"/> counts items listed in the backup whose file
/// cannot be read.</item>
/// <item><see cref="FromPhotoStream"/>, <see cref="FromSharedAlbums"/> and
/// <see cref="SyncedFromComputer"/> count items Photos shows that iPhone
/// backups never include. <see cref="FromSharedWithYou"/> counts items other
/// people shared, which are not part of the iPhone's own library.</item>
/// </list>
/// Each kind is counted so the sentences can name the reason about the
/// user's own library rather than guess.
/// </summary>
public sealed record PhotoLibraryCompleteness(
    long Total,
    long SavedInFull,
    long NotInBackup,
    long Unreadable,
    long Videos = 0,
    long VideosSavedInFull = 0,
    long FromPhotoStream = 0,
    long FromSharedAlbums = 0,
    long SyncedFromComputer = 0,
    long FromSharedWithYou = 0,
    long RecordedInICloud = 0,
    long RecordedOnPhone = 0,
    long WithKeptCopy = 0)
{
    /// <summary>Items Photos shows that the backup does not hold because they are kept elsewhere: items iPhone backups never include, and items other people shared.</summary>
    public long KeptElsewhere => NeverInBackups + FromSharedWithYou;

    /// <summary>Items the backup can never save in full, whatever was done on the computer.</summary>
    public long NeverInBackups => FromPhotoStream + FromSharedAlbums + SyncedFromComputer;

    /// <summary>Items missing from the backup for which the photo library records neither iCloud nor the iPhone as the place of the original.</summary>
    public long NotRecorded => Math.Max(0, NotInBackup - RecordedInICloud - RecordedOnPhone);

    /// <summary>True when every missing item's original is recorded as stored in iCloud and nothing is unreadable, so the backup holds every original that was on the iPhone.</summary>
    public bool HoldsAllThePhoneHeld => NotInBackup > 0 && RecordedInICloud == NotInBackup && Unreadable == 0;

    /// <summary>True when every photo and video in the camera roll is saved in full in the backup.</summary>
    public bool LibraryIsComplete => Total > 0 && SavedInFull == Total;

    /// <summary>True when the camera roll is saved in full and nothing Photos shows is kept elsewhere.</summary>
    public bool IsComplete => LibraryIsComplete && KeptElsewhere == 0;

    /// <summary>True when the backup holds none of the iPhone's items at all, whatever their kind.</summary>
    public bool IsEmpty => Total == 0 && KeptElsewhere == 0;

    /// <summary>Items the backup does not save in full, whatever the reason.</summary>
    public long NotSaved => Total - SavedInFull;
}

/// <summary>
/// The sentences about whether a backup holds the photos and videos it says
/// it does, from the iPhone's own photo library (<c>Photos.sqlite</c>).
/// </summary>
public static class PhotoCompletenessText
{
    /// <summary>How to put back the photos and videos the backup does not have.</summary>
    /// <param name="one"><see langword="true"/> when it is one photo or video, so the sentence says it rather than them.</param>
    public static string HowToSaveTheRest(bool one = false) => "To save " + (one ? "it" : "them") + ", " + SaveSteps(one);

    /// <summary>
    /// This takes no "To save ..." lead-in, so the NotRecorded sentence can put its own "In that
    /// case, to save ..." in front. HowToSaveTheRest adds the usual lead-in.
    /// </summary>
    private static string SaveSteps(bool one) => "on the iPhone open Settings > Photos (Settings > Apps > Photos on iOS 18 and later), choose Download and Keep Originals, wait for the download to finish (the iPhone needs enough free space for " + (one ? "it" : "them") + "), then back up again.";

    /// <summary>
    /// The one-line verdict the user acts on: whether the backup carries
    /// everything the iPhone's own photo library holds, and if not how many
    /// of what it saves.
    /// </summary>
    public static string Headline(PhotoLibraryCompleteness completeness)
    {
        ArgumentNullException.ThrowIfNull(completeness);

        // The culture is read once so every number in one text uses the same separators.
        var culture = CultureInfo.CurrentCulture;
        var c = completeness;

        // This check must come before the Total == 0 check. With Total 0 but items kept elsewhere,
        // the next line applies instead, because Photos does show something.
        if (c.IsEmpty) return "The iPhone's photo library has no photos or videos in this backup.";
        if (c.Total == 0) return "This backup holds none of the photos and videos that Photos shows.";

        // IsComplete implies LibraryIsComplete, so it is tested first. In the other order the
        // "every original is here" wording could never be returned.
        if (c.IsComplete)
        {
            // The count of 1 gets its own sentence so it never reads "All 1 photos and videos".
            return c.Total == 1
                ? "The 1 photo or video in the iPhone's library is saved in full in this backup."
                : string.Create(culture, $"All {c.Total:N0} photos and videos in the iPhone's library are saved in full in this backup: every original is here.");
        }

        // This is reached only when the camera roll is complete but some items are kept elsewhere.
        // It therefore claims the camera roll only, and the other sentences count the rest.
        if (c.LibraryIsComplete)
        {
            return c.Total == 1
                ? "The 1 photo or video in the iPhone's camera roll is saved in full in this backup."
                : string.Create(culture, $"All {c.Total:N0} photos and videos in the iPhone's camera roll are saved in full in this backup.");
        }

        // For example, 950 saved of 1,000 gives "950 of 1,000 photos and videos are saved in
        // full." in en-US. The group separator follows the current culture.
        return string.Create(culture, $"{c.SavedInFull:N0} of {c.Total:N0} photos and videos are saved in full.");
    }

    /// <summary>
    /// The part beyond the headline, naming the reason about this user's
    /// own library: iCloud Photos keeping originals off the iPhone, another
    /// kind of item the phone never stored, or a file the backup cannot
    /// read. Null when there is nothing to explain.
    /// </summary>
    public static string? Explanation(PhotoLibraryCompleteness completeness)
    {
        ArgumentNullException.ThrowIfNull(completeness);

        var culture = CultureInfo.CurrentCulture;
        var c = completeness;
        var reasons = new List<string>();

        // The order of these blocks is the order of the sentences, and they are joined with single
        // spaces. The kept-copy sentence speaks of items "not in this backup", so it must follow
        // the sentences that count them.
        if (c.RecordedInICloud > 0)
        {
            var one = c.RecordedInICloud == 1;
            reasons.Add(string.Create(culture,
                $"{c.RecordedInICloud:N0} {(one ? "is" : "are")} not in this backup because {(one ? "its original was" : "their originals were")} not on the iPhone when it was backed up: the iPhone's own photo library records {(one ? "it" : "each")} as stored in iCloud. iCloud Photos does this to save space on the iPhone. Deleting {(one ? "it" : "those")} from the iPhone deletes {(one ? "it" : "them")} from iCloud too. {HowToSaveTheRest(one)}"));
        }

        if (c.RecordedOnPhone > 0)
        {
            var one = c.RecordedOnPhone == 1;
            reasons.Add(string.Create(culture,
                $"{c.RecordedOnPhone:N0} {(one ? "is" : "are")} missing from this backup: the iPhone's own photo library records {(one ? "its original" : "their originals")} as on the iPhone, but the backup has no file for {(one ? "it" : "them")}. Back up the iPhone again, and keep {(one ? "it" : "them")} on the iPhone until a backup has {(one ? "it" : "them")}."));
        }

        // NotRecorded is floored at 0, so recorded counts above NotInBackup add no sentence. For
        // example, 10 missing with 6 in iCloud and 2 on the phone gives 2 here.
        if (c.NotRecorded > 0)
        {
            var one = c.NotRecorded == 1;
            reasons.Add(string.Create(culture,
                $"{c.NotRecorded:N0} {(one ? "is" : "are")} not in this backup, and the photo library in this backup does not record where {(one ? "its original is" : "their originals are")}. The usual reason is iCloud Photos set to save space on the iPhone: the originals are then in iCloud, and deleting a photo from the iPhone deletes it from iCloud too. In that case, to save {(one ? "it" : "them")}, {SaveSteps(one)}"));
        }

        if (c.WithKeptCopy > 0)
        {
            var one = c.WithKeptCopy == 1;
            var copies = one ? "that copy" : "those copies";
            // With one missing item, "it" points back to the item named in the sentence before.
            // Otherwise the count is given, or "each" when every missing item has a copy. For
            // example, 5 missing and 3 copies gives "Of the 5 not in this backup, it does hold a
            // copy the iPhone kept of 3: Photos shows those copies ...".
            reasons.Add(c.NotInBackup == 1
                ? "This backup does hold a copy the iPhone kept of it: Photos shows that copy and can save it, but it is not the original."
                : string.Create(culture, $"Of the {c.NotInBackup:N0} not in this backup, it does hold a copy the iPhone kept of {(c.WithKeptCopy == c.NotInBackup ? "each" : c.WithKeptCopy.ToString("N0", culture))}: ") + $"Photos shows {copies} and can save {(one ? "it" : "them")}, but {(one ? "it is not the original" : "they are not the originals")}.");
        }

        if (c.Unreadable > 0)
        {
            var one = c.Unreadable == 1;
            // Only the part with a number goes through string.Create. The fixed tail is plain
            // concatenation.
            reasons.Add(string.Create(culture,
                $"{c.Unreadable:N0} {(one ? "is" : "are")} listed in this backup but cannot be read from it: ") + "the file is missing from the backup folder, damaged, or locked to the original iPhone. Check this backup, on the Overview, says which.");
        }

        if (c.NeverInBackups > 0)
        {
            var one = c.NeverInBackups == 1;
            // Sources lists only the kinds with a count above 0. With no negative counts, the
            // parentheses therefore always hold at least one entry.
            reasons.Add(string.Create(culture,
                $"{c.NeverInBackups:N0} other {(one ? "item" : "items")} that Photos shows {(one ? "is" : "are")} not in this backup ") + $"({string.Join(", ", Sources(c, culture))}). iPhone backups never include these, so do not count on this backup for {(one ? "it" : "them")}.");
        }

        if (c.FromSharedWithYou > 0)
        {
            var one = c.FromSharedWithYou == 1;
            reasons.Add(string.Create(culture,
                $"{c.FromSharedWithYou:N0} more {(one ? "item" : "items")} that Photos shows {(one ? "was" : "were")} shared with you by other people. ") + $"{(one ? "It is" : "They are")} not part of the iPhone's own photo library, so {(one ? "it is" : "they are")} not counted above.");
        }

        // This needs NotInBackup above 0, so it is never added for a library saved in full. It is
        // added last so it closes the list of reasons.
        if (c.HoldsAllThePhoneHeld)
        {
            reasons.Add("By the iPhone's own records, every original that was on the iPhone is in this backup.");
        }

        // Null, not an empty string, lets Statement return the headline alone with no trailing
        // space.
        return reasons.Count == 0 ? null : string.Join(" ", reasons);
    }

    /// <summary>Headline and explanation as one report-page sentence.</summary>
    public static string Statement(PhotoLibraryCompleteness completeness)
    {
        // A null argument throws from Explanation, so this method has no check of its own.
        var reason = Explanation(completeness);
        var headline = Headline(completeness);
        return reason is null ? headline : headline + " " + reason;
    }

    /// <summary>
    /// The same judgment in one short summary line: the headline, followed by
    /// how many items are not saved, how many are never part of an iPhone
    /// backup, and how many were shared by other people.
    /// </summary>
    public static string ForBackupSummary(PhotoLibraryCompleteness completeness)
    {
        ArgumentNullException.ThrowIfNull(completeness);

        var culture = CultureInfo.CurrentCulture;
        var c = completeness;
        var line = "Photos: " + Headline(c);

        // NotSaved is Total minus SavedInFull. The text continues the headline, for example "950
        // of 1,000 ... saved in full. 50 are not, so do not delete them ...".
        if (c.NotSaved > 0)
        {
            var one = c.NotSaved == 1;
            line += string.Create(culture, $" {c.NotSaved:N0} {(one ? "is" : "are")} not, so do not delete {(one ? "it" : "them")} from the iPhone: the backup's Overview says why and how to save {(one ? "it" : "them")}.");
        }

        if (c.NeverInBackups > 0)
        {
            var one = c.NeverInBackups == 1;
            line += string.Create(culture, $" {c.NeverInBackups:N0} other {(one ? "item" : "items")} that Photos shows {(one ? "is" : "are")} never part of an iPhone backup ({string.Join(", ", Sources(c, culture))}).");
        }

        if (c.FromSharedWithYou > 0)
        {
            var one = c.FromSharedWithYou == 1;
            line += string.Create(culture, $" {c.FromSharedWithYou:N0} more {(one ? "was" : "were")} shared with you by other people and {(one ? "is" : "are")} not part of the iPhone's own photo library.");
        }

        return line;
    }

    /// <summary>
    /// Parts come in a fixed order: photo stream, shared albums, then computer sync.
    /// </summary>
    private static IEnumerable<string> Sources(PhotoLibraryCompleteness c, CultureInfo culture)
    {
        if (c.FromPhotoStream > 0) yield return string.Create(culture, $"{c.FromPhotoStream:N0} from My Photo Stream");
        if (c.FromSharedAlbums > 0) yield return string.Create(culture, $"{c.FromSharedAlbums:N0} from shared albums");
        if (c.SyncedFromComputer > 0) yield return string.Create(culture, $"{c.SyncedFromComputer:N0} synced from a computer");
    }
}
