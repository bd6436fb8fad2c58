using System.Linq;
using Valdetec.Core.Devices;
using Valdetec.Core.Manifest;

namespace Valdetec.Core.Backups;

/// <summary>How much of a backup was checked against its files on the drive, and what that found, in one
/// answer: what was sent to the drive this time and never confirmed, what the device could not send,
/// everything in the backup's own list, and (when that list was read) whether the files hash to the names
/// the list gives them. <see cref="IsClean"/> is true only when nothing was found to be wrong and either the
/// check covered the whole backup or the files sent this time could be checked one by one.</summary>
/// <remarks>Built from its own readings; it reads nothing itself. The two readings it folds together are
/// the one from when the backup arrived (<see cref="BackupArrivalReport"/>) and the one from a check of
/// every file in the backup (<see cref="BackupCheckReport"/>), which is not made when the backup's list of
/// files is encrypted without its password. Wherever the two cover the same file it is counted once, in the
/// way the device or the stream says it was lost, and not again as a damaged file -- so a file the device
/// could not send is never said to be both.</remarks>
public sealed record BackupVerification(
    // How much of the backup's own list of files was read and checked. When it is not <see cref="BackupFullCheckState.Ran"/>
    // the files that were sent this time were still checked one by one against the size the device sent.
    BackupFullCheckState FullCheck,

    // The number of files in the backup's own list -- zero when it could not be read.
    long FilesInBackup,

    // True when the backup arrived itemised and the files sent this time could be checked.
    bool Itemised,

    // Files the device sent this time and the check says arrived at the size it says it sent.
    long FilesSent,

    // These three went to the device but never came out of it, so they are not on the drive and could not be.
    long CouldNotBeRead,
    long NeverFinished,
    long Missing,

    // Found on the drive and not the size the device sent it at.
    long WrongSize,

    // Everything else that is wrong with the files on the drive: one that cannot be read, or a manifest row
    // whose metadata does not match its contents. Files the device could not send are not in here -- they
    // have their own places above.
    long Damaged,

    // Files the stream said it sent when an earlier backup was carried on, which are not in this backup
    // now. The device decides what to keep when backups are chained, so this is information rather than a
    // loss.
    long Unconfirmed,

    // The first thing about the backup as a whole that is wrong with it, in a sentence -- a manifest that
    // does not match the files in the folder around it. Null when nothing structural is wrong.
    string? StructuralProblem,

    // The specific lines to show under "Technical details", at most a few hundred.
    IReadOnlyList<string> Details)
{
    // Enough to show what is wrong without making the window as long as the backup is.
    private const int MaxDetailLines = 200;

    /// <summary>Files that could not be kept: the device could not send them, or they are on the drive and
    /// the check could not read them, failed its checksum, or do not match their row. Zero is what a clean
    /// backup must have.</summary>
    public long NotArrived => CouldNotBeRead + NeverFinished + Missing + WrongSize + Damaged;

    /// <summary>True when nothing was found to be wrong and either the whole backup was looked at or the
    /// files sent this time were checked one by one.</summary>
    public bool IsClean => NotArrived == 0 && StructuralProblem is null
                           && (FullCheck == BackupFullCheckState.Ran || Itemised);

    /// <summary>True when every file in the backup was checked, not just the ones sent this time.</summary>
    public bool IsFull => FullCheck == BackupFullCheckState.Ran;

    /// <summary>The two readings folded into one, each file counted once. The device's reports are a
    /// <i>general</i> reading: they name a file when the device could not send it, which is only sometimes,
    /// so the backup's own report is the reading where both know about the same file -- and what the device
    /// lost is then never also counted as a damaged file.</summary>
    public static BackupVerification Combine(BackupArrivalReport? arrival,
        BackupCheckReport? fullCheck,
        BackupFullCheckState fullCheckState,
        IReadOnlyList<BackupProblem> deviceProblems)
    {
        // Either reading may be null, but the device's list must be given. An empty list adds
        // nothing.
        ArgumentNullException.ThrowIfNull(deviceProblems);
        // One key per file across all three readings, compared without case. The loops below run
        // in order of precedence: a file is counted under the first reading that names it, and is
        // then skipped by the later ones.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var details = new List<string>();
        // Only the text is capped. The counts keep going past MaxDetailLines, so the totals can be
        // larger than the lines shown.
        void Detail(string line)
        {
            if (details.Count < MaxDetailLines) details.Add(line);
        }

        // How many of each kind of arrival issue are already being listed, so a count that the issue list
        // broke off does not leave a kind of loss unexplained anywhere.
        long listed(BackupArrivalIssueKind kind) => arrival?.Issues.LongCount(issue => issue.Kind == kind) ?? 0;

        long couldNotBeRead = 0, neverFinished = 0, missing = 0, wrongSize = 0, damaged = 0;

        // What the device lost is never also counted as damage.
        foreach (var problem in deviceProblems)
        {
            // A path that is not a blob's still gets a key, prefixed to keep it apart from file
            // ids. The same path reported twice counts once.
            var hex = BlobName(problem.Path) ?? "problem:" + problem.Path;
            if (!reported.Add(hex)) continue;
            couldNotBeRead++;
            Detail(problem.Path + ": the iPhone could not send it (" + problem.Reason + ")");
        }

        foreach (var issue in arrival?.Issues ?? [])
        {
            // Unconfirmed files are not losses. They reach the result only through
            // arrival.Unconfirmed.
            if (issue.Kind == BackupArrivalIssueKind.Unconfirmed) continue;
            // Already counted as a file the device could not send.
            if (!reported.Add(issue.FileId)) continue;
            switch (issue.Kind)
            {
                case BackupArrivalIssueKind.NeverFinished:
                    neverFinished++;
                    Detail(issue.FileId + ": the iPhone started sending it and never finished");
                    break;
                case BackupArrivalIssueKind.Missing:
                    missing++;
                    Detail(issue.FileId + ": the iPhone sent " + issue.SentBytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes, and the file is not in the backup folder");
                    break;
                // Every other kind lands here, WrongSize included.
                default:
                    wrongSize++;
                    Detail(issue.FileId + ": the iPhone sent " + issue.SentBytes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes, and the file in the backup folder is " + issue.BytesOnDrive?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " bytes");
                    break;
            }
        }

        if (arrival is not null)
        {
            // The arrival totals can be larger than its issue list, and the difference is added so
            // no loss goes uncounted. For example, NeverFinished 10 with 4 listed adds 6. Max
            // keeps a list longer than its total from subtracting.
            neverFinished += Math.Max(0, arrival.NeverFinished - listed(BackupArrivalIssueKind.NeverFinished));
            missing += Math.Max(0, arrival.Missing - listed(BackupArrivalIssueKind.Missing));
            wrongSize += Math.Max(0, arrival.WrongSize - listed(BackupArrivalIssueKind.WrongSize));
        }

        // Only the full check can name a structural problem, so this stays null when that check
        // was not made. When several steps failed or did not match, the one whose outcome sorts
        // highest is kept. Among equals the first in step order wins, because OrderByDescending is
        // stable.
        string? structural = null;
        if (fullCheck is not null)
        {
            foreach (var issue in fullCheck.Issues)
            {
                // Only damage, a hash mismatch, or a missing file that is not cache-like counts
                // here. Cache-like files missing from the backup, and every other kind, are passed
                // over.
                if (issue.Kind is not (BackupCheckIssueKind.Damaged or BackupCheckIssueKind.DoesNotMatchItsHash)
                    && !(issue.Kind is BackupCheckIssueKind.MissingFromBackup && !issue.IsCacheLike))
                    continue;
                // Keyed by the same kind of file id as above, so a file already counted from the
                // device or on arrival is not counted again as damaged or missing.
                var id = FileId.FromPath(issue.Domain, issue.RelativePath).Hex;
                if (!reported.Add(id)) continue;
                if (issue.Kind is BackupCheckIssueKind.Damaged or BackupCheckIssueKind.DoesNotMatchItsHash) damaged++;
                else missing++;
                Detail(issue.Domain + "/" + issue.RelativePath + ": " + issue.Reason);
            }
            // Problems the check counted but did not list are counted as damage.
            if (fullCheck.IssuesNotListed > 0)
            {
                var counts = fullCheck.Counts;
                // The listed ones, as counted above; cache-like files missing from the backup are not among them.
                long countedInList = fullCheck.Issues.LongCount(issue =>
                    issue.Kind is BackupCheckIssueKind.Damaged or BackupCheckIssueKind.DoesNotMatchItsHash
                    || (issue.Kind is BackupCheckIssueKind.MissingFromBackup && !issue.IsCacheLike));
                // For example, 250 problems counted with 200 listed of the kinds above adds 50 as
                // damage. Listed ones are subtracted even when they were skipped above as already
                // reported, so they are not brought back this way. Max keeps a list longer than
                // its total from subtracting.
                damaged += Math.Max(0, counts.Problems - countedInList);
            }
            // The worst step of the check that failed or did not match, as a sentence.
            structural = fullCheck.Steps
                .Where(step => step.Outcome is BackupCheckOutcome.Failed or BackupCheckOutcome.Mismatch)
                .OrderByDescending(static step => step.Outcome)
                .Select(static step => step.Title + ": " + step.Detail)
                .FirstOrDefault();
        }

        return new BackupVerification(
            fullCheckState,
            FilesInBackup: fullCheck?.Counts.Checked ?? 0,
            Itemised: arrival is not null && arrival.IsItemised,
            FilesSent: arrival?.Sent ?? 0,
            CouldNotBeRead: couldNotBeRead,
            NeverFinished: neverFinished,
            Missing: missing,
            WrongSize: wrongSize,
            Damaged: damaged,
            Unconfirmed: arrival?.Unconfirmed ?? 0,
            StructuralProblem: structural,
            Details: details);
    }

    // The file id a blob's path names, or null when the path is not a blob's.
    private static string? BlobName(string path) =>
        BackupTransferReceipt.TryParseBlobName(path.AsSpan(), out var id) ? new ReceivedBlob(id.Item1, id.Item2, id.Item3, 0, 0).ToHex() : null;
}
