using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// What one extraction left behind: the files it could not bring back, and why each one did not
/// come back. This is the answer to "you got 382 of 423".
/// </summary>
public sealed class ExtractionResultViewModel
{
    /// <summary>
    /// At most this many failed files are spelled out. A backup of a busy phone can come back with
    /// thousands, which is not a dialog anyone reads.
    /// </summary>
    private const int MaxDetailLines = 50;

    /// <summary>
    /// unavailable may be omitted; the other counts then come from the report alone.
    /// </summary>
    public ExtractionResultViewModel(ExtractionReport report, string destination,
        IReadOnlyList<ExtractionProblem>? unavailable = null)
    {
        Report = report;
        Destination = destination;
        // Null becomes an empty list, so Unavailable.Count and the spread in NotSavedItems need no
        // null check.
        Unavailable = unavailable ?? [];
    }

    public ExtractionReport Report { get; }
    public string Destination { get; }

    /// <summary>
    /// Selected files the backup did not have at all.
    /// </summary>
    public IReadOnlyList<ExtractionProblem> Unavailable { get; }

    /// <summary>Number of files that were not there before and are now.</summary>
    public long Saved => Report.Written + Report.Renamed + Report.Overwritten;

    /// <summary>
    /// Files a file manager would not show twice: they were already at the destination, same name
    /// and same size, and were not read again. This is a count of the folder's contents, not a list
    /// the app keeps; see <see cref="ExtractionReport.AlreadyThere"/> for why.
    /// </summary>
    public long AlreadyThere => Report.AlreadyThere;

    /// <summary>
    /// Files from the selection that are <b>not</b> at the destination and could not be put there:
    /// genuine failures, a write this process had no right to, and a drive that filled up before
    /// they were reached.
    /// </summary>
    public long NotSaved => Report.Failed + Report.SkippedDifferent + Report.NotAttempted
                            + Unavailable.Count;

    /// <summary>
    /// Every file <see cref="NotSaved"/> counts, each with its path and its own reason:
    /// the selection the backup did not have and the transfers that failed.
    /// <see cref="ErrorDetailText"/> shows them.
    /// </summary>
    public IReadOnlyList<ExtractionProblem> NotSavedItems =>
        [.. Unavailable, .. Report.Problems];

    /// <summary>
    /// "382 files saved (392 MB), 29 already there, 12 not saved." Contents of the
    /// destination, not transfers, so running the same extraction again reads "0 files saved,
    /// 423 already there, 0 not saved" rather than insisting 423 files came down this time.
    /// </summary>
    public string Headline
    {
        get
        {
            // A full drive replaces the whole headline. Summary appends the three counts after it,
            // since this text names only the saved files.
            if (Report.DestinationFull)
                return DriveFullText;
            // Three numbers: the destination afterwards contains Saved + AlreadyThere files, Saved
            // arrived this time, and NotSaved are in neither.
            var line = $"{SizeFormat.Count(Saved, "file")} saved ({SizeFormat.Bytes(Report.BytesWritten)}), "
                       + $"{SizeFormat.Count(AlreadyThere)} already there, {SizeFormat.Count(NotSaved)} not saved";
            // The colon and the reasons appear only when something was not saved.
            return NotSaved == 0
                ? line
                : line + ": " + string.Join(", ", Reasons());
        }
    }

    /// <summary>
    /// How much of <see cref="Saved"/> was checked: files read back from the folder against the
    /// bytes the backup holds.
    /// </summary>
    public string? VerificationText
    {
        get
        {
            var verified = Report.Verified + Report.VerifiedFromCache;
            // Nothing is said about checking when nothing was saved.
            if (Saved == 0)
                return null;
            if (verified == 0)
                return "The saved files were not read back to check them.";
            // Only some saved files were read back; the sentence gives the share, such as "300 of
            // the 382 saved files".
            if (verified < Saved)
                return $"{SizeFormat.Count(verified)} of the {SizeFormat.Count(Saved, "saved file")} were "
                       + "read back from the folder and match the backup.";
            // Every file was checked, but not all of them against the drive itself: some of the
            // comparisons may have been answered from memory.
            if (Report.VerifiedFromCache > 0)
                return "Every saved file matched when read back, but this drive does not allow a read "
                       + "that bypasses Windows' memory, so "
                       + $"{SizeFormat.Count(Report.VerifiedFromCache)} of the comparisons may not have "
                       + "come from the drive itself.";
            // Reached only when every saved file was checked against the drive itself.
            return Saved == 1
                ? "The saved file was read back from the folder and matches the backup."
                : "Every saved file was read back from the folder and matches the backup.";
        }
    }

    public string? AlreadyThereText => AlreadyThere == 0
        ? null
        : "Already there means a file with the same name and size; those were not read again.";

    /// <summary>"3 kept as “name (2)” because of a shared name, 12 skipped, 1 renamed."</summary>
    public string Detail
    {
        get
        {
            var parts = new List<string>();
            if (Report.Disambiguated > 0)
                parts.Add($"{SizeFormat.Count(Report.Disambiguated)} kept as “name (2)” because of a shared name");
            // Skipped also counts the files already there and those held back by a different file
            // with the same name. Both are reported elsewhere, so they are taken out here to avoid
            // counting them twice. Skipped 40, AlreadyThere 29 and SkippedDifferent 3 gives "8
            // skipped".
            var skipped = Report.Skipped - Report.AlreadyThere - Report.SkippedDifferent;
            if (skipped > 0)
                parts.Add($"{SizeFormat.Count(skipped)} skipped");
            if (Report.Renamed > 0)
                parts.Add($"{SizeFormat.Count(Report.Renamed)} renamed");
            if (Report.Overwritten > 0)
                parts.Add($"{SizeFormat.Count(Report.Overwritten)} replaced");
            return parts.Count == 0 ? string.Empty : string.Join(", ", parts);
        }
    }

    /// <summary>The whole result: "382 files saved (392 MB), 29 already there,
    /// 12 not saved: ..." with the reasons when something did fail, and the detail
    /// sentences after it.</summary>
    public string Summary
    {
        get
        {
            var summary = new System.Text.StringBuilder(Headline);
            if (Detail.Length > 0)
                summary.Append(" (").Append(Detail).Append(')');
            // DriveFullText names only what was saved, so the full counts follow it here.
            // Otherwise the headline already holds them and only the full stop is added.
            if (Report.DestinationFull)
                summary.Append(' ').Append(SizeFormat.Count(Saved, "file")).Append(" saved, ")
                    .Append(SizeFormat.Count(AlreadyThere)).Append(" already there, ")
                    .Append(SizeFormat.Count(NotSaved)).Append(" not saved.");
            else
                summary.Append('.');
            // The verification sentence always comes before the already-there note.
            foreach (var sentence in new[] { VerificationText, AlreadyThereText })
                if (sentence is not null)
                    summary.Append(' ').Append(sentence);
            return summary.ToString();
        }
    }

    /// <summary>
    /// What the results card leads with when files were not saved, in words the user can act on;
    /// the technical detail is <see cref="ErrorDetailText"/>. <c>null</c> when every file was saved.
    /// </summary>
    public string? ErrorText
    {
        get
        {
            if (Report.DestinationFull)
                return DriveFullText;
            // Drive full is checked first, so its text shows even when NotSaved is 0.
            if (NotSaved == 0)
                return null;
            // Every selected file falls into one of these three. 382 + 29 + 12 gives "12 of 423
            // files".
            var total = Saved + AlreadyThere + NotSaved;
            var number = $"{NotSaved:N0} of {SizeFormat.Count(total, "file")}";

            // Every selected file was in the backup, so when all the failures are on one side the
            // transfer's side is the plain account. Decided means no hedge: no "could not be read
            // or saved".
            if (Unavailable.Count == 0 && Report.Problems.Count > 0)
            {
                var side = FailureSide;
                // DestinationOccupied and VerifyMismatch are on the writing side, but "could not
                // be saved to" would misdescribe them, so they fall through to the reasons list.
                // EncryptedItem does the same on the reading side.
                if (side == Side.Writing
                    && Report.Problems.All(p => p.Code is not (BackupErrorCode.DestinationOccupied
                        or BackupErrorCode.VerifyMismatch)))
                    return number + " could not be saved to " + Destination + ".";
                if (side == Side.Reading
                    && Report.Problems.All(p => p.Code != BackupErrorCode.EncryptedItem))
                    return number + " could not be read from the backup.";
            }

            // Otherwise the list of reasons says what the failures comprise, without opening the
            // detail.
            return $"{number} {(NotSaved == 1 ? "was" : "were")} not saved: "
                   + string.Join(", ", Reasons()) + ".";
        }
    }

    /// <summary>
    /// The technical detail behind Details: what the operating system or the backup reported for
    /// each file left out, at most <see cref="MaxDetailLines"/> of them. <c>null</c> when every
    /// file was saved.
    /// </summary>
    public string? ErrorDetailText
    {
        get
        {
            // Only the drive-full message is shown, not the file list. Null when no problem
            // carries that code.
            if (Report.DestinationFull)
                return Report.Problems.FirstOrDefault(
                    p => p.Code == BackupErrorCode.DestinationFull)?.Message;
            var shown = NotSavedItems;
            if (shown.Count == 0)
                return null;
            var lines = shown.Take(MaxDetailLines)
                .Select(p => $"{p.Domain}/{p.RelativePath}: {p.Message}");
            // Exactly MaxDetailLines items get no trailing "…and 0 more" line.
            return shown.Count <= MaxDetailLines
                ? string.Join(Environment.NewLine, lines)
                : string.Join(Environment.NewLine, lines) + Environment.NewLine
                  + "…and " + SizeFormat.Count(shown.Count - MaxDetailLines)
                  + " more. Save the list to see every one.";
        }
    }

    /// <summary>Whether there is anything worth showing in Details at all.</summary>
    public bool HasProblems => NotSavedItems.Count > 0;

    public IReadOnlyList<ExtractionProblem> Problems => Report.Problems;

    /// <summary>
    /// Why each file from the selection is not saved, as a plain sentence instead of the
    /// database's own language, grouped by reason in a fixed order.
    /// </summary>
    private List<string> Reasons()
    {
        var counts = new Dictionary<Reason, long>();
        void Count(Reason reason, long by = 1) =>
            counts[reason] = counts.GetValueOrDefault(reason) + by;

        // A zero count here still leaves a zero entry; the filter below drops it.
        Count(Reason.NotInBackup, Unavailable.Count);
        foreach (var problem in Report.Problems)
            Count(problem.Code switch
            {
                BackupErrorCode.EncryptedItem => Reason.DeviceBound,
                BackupErrorCode.DestinationOccupied => Reason.DifferentFileInTheWay,
                BackupErrorCode.VerifyMismatch => Reason.DidNotMatch,
                _ => SideOf(problem.Code) switch
                {
                    Side.Reading => Reason.ReadFailed,
                    Side.Writing => Reason.WriteFailed,
                    _ => Reason.Failed,
                },
            });
        // Files not reached have no problem of their own, so they come in as a single count.
        Count(Reason.NotReached, Report.NotAttempted);
        // Any part of NotSaved that the problems and counts above did not cover is reported as a
        // plain failure, so the reasons add up to NotSaved. NotSaved 12 with 10 accounted for adds
        // "2 could not be saved". If the reasons already exceed NotSaved, nothing is removed.
        var accounted = counts.Values.Sum();
        if (NotSaved > accounted)
            Count(Reason.Failed, NotSaved - accounted);

        // Zero entries are dropped and the rest are ordered by the Reason enum, not by size.
        return counts.Where(pair => pair.Value > 0).OrderBy(pair => pair.Key)
            .Select(pair => $"{SizeFormat.Count(pair.Value)} {Describe(pair.Key, pair.Value == 1)}")
            .ToList();
    }

    private static string Describe(Reason reason, bool one) => reason switch
    {
        Reason.NotInBackup => "not in this backup",
        Reason.DeviceBound => "locked to the original iPhone",
        Reason.ReadFailed => "could not be read from the backup",
        Reason.DifferentFileInTheWay => one
            ? "has a different file with its name in the folder already"
            : "have a different file with their name in the folder already",
        Reason.DidNotMatch => "did not match when read back",
        Reason.WriteFailed => "could not be saved to that folder",
        Reason.NotReached => "not reached",
        _ => "could not be saved",
    };

    /// <summary>
    /// Declaration order is display order, through the OrderBy in Reasons. Reordering the members
    /// reorders the sentence.
    /// </summary>
    private enum Reason { NotInBackup, DeviceBound, ReadFailed, DifferentFileInTheWay, DidNotMatch, WriteFailed, Failed, NotReached }

    /// <summary>
    /// Which side the problems name. The split decides whether the results card may blame the
    /// backup or must blame the destination, rather than a message that hedges both.
    /// </summary>
    private Side FailureSide =>
        Report.Problems.Count > 0 && Report.Problems.All(p => SideOf(p.Code) == Side.Writing)
            ? Side.Writing
            : Report.Problems.Count > 0 && Report.Problems.All(p => SideOf(p.Code) == Side.Reading)
                ? Side.Reading
                : Side.Both;

    /// <summary>
    /// What the results say when the destination drive filled up during the extraction.
    /// </summary>
    private string DriveFullText =>
        $"The drive you're extracting to filled up after {SizeFormat.Count(Saved, "file")} "
        + $"({SizeFormat.Bytes(Report.BytesWritten)}). "
        + "Free up some space or choose another folder. "
        + "The files already saved were kept; extracting into the same folder again skips them and carries on.";

    private enum Side { Both, Reading, Writing, }

    /// <summary>
    /// Any code not listed here counts as Reading, so a new write-side code blames the backup until
    /// it is added. Unknown, IoError and Cancelled could come from either side.
    /// </summary>
    private static Side SideOf(BackupErrorCode code) => code switch
    {
        BackupErrorCode.WriteDenied
            or BackupErrorCode.DestinationOccupied
            or BackupErrorCode.VerifyMismatch
            or BackupErrorCode.DiskFull
            or BackupErrorCode.DestinationFull => Side.Writing,
        BackupErrorCode.Unknown
            or BackupErrorCode.IoError
            or BackupErrorCode.Cancelled => Side.Both,
        _ => Side.Reading,
    };
}
