using System.Linq;
using System.Text;

namespace Valdetec.Core.Backups;

/// <summary>A short paragraph that says what a <see cref="BackupVerification"/> found, for the window a
/// person reads.</summary>
public static class BackupVerificationSummary
{
    /// <summary>The paragraph, or an empty string when there is nothing worth saying.</summary>
    public static string Sentence(BackupVerification verification)
    {
        ArgumentNullException.ThrowIfNull(verification);
        // The counts in this paragraph follow the reader's culture, unlike the invariant-formatted
        // lines in Details.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var v = verification;
        var text = new StringBuilder();

        // Losses take precedence: when any file did not arrive, neither the structural problem nor
        // the success sentences are shown.
        if (v.NotArrived > 0)
        {
            // The named counts first, then the one action that fixes them all at once.
            var lost = Breakdown(v, culture).ToList();
            // With a single kind of loss, its own phrase already carries the number, as in "3
            // files are missing from this drive. Back up again...". The total leads only when
            // there are two or more kinds.
            if (lost.Count > 1)
            {
                text.Append(culture, $"{v.NotArrived:N0} files did not arrive: ");
            }
            text.Append(string.Join(", ", lost));
            text.Append(". Back up again so the iPhone can send them again, then look at this summary once more; the files are listed under Technical details.");
        }
        else
        {
            var structural = v.StructuralProblem;
            if (structural is not null)
            {
                text.Append("Checked, and something needs attention. ").Append(structural);
            }
            else if (v.IsFull)
            {
                // A full check takes the place of the sent-this-time sentence, and the sent count
                // is folded into this one instead.
                text.Append(culture, $"Checked: all {v.FilesInBackup:N0} {(v.FilesInBackup == 1 ? "file" : "files")} in this backup are on this drive");
                if (v.Itemised && v.FilesSent > 0)
                {
                    text.Append(culture, $", and the {v.FilesSent:N0} the iPhone sent this time each arrived at the size it sent");
                }
                text.Append('.');
            }
            else if (v.Itemised && v.FilesSent > 0)
            {
                text.Append(culture, $"Checked: all {v.FilesSent:N0} {(v.FilesSent == 1 ? "file" : "files")} the iPhone sent this time are on this drive, each at the size it sent.");
            }
            else if (v.Itemised)
            {
                text.Append("The iPhone had nothing new to send this time, so there were no new files to check.");
            }
            else if (v.FullCheck == BackupFullCheckState.NoPassword)
            {
                // Reached only when nothing was itemised, so nothing at all was checked. The
                // password notice below follows it.
                text.Append("Valdetec could not check the files this time.");
            }
        }

        // Only a full check can vouch for the rest of the backup.
        if (v.NotArrived > 0 && v.IsFull)
        {
            // The good news comes after the problems, not before, so the sentence ends somewhere safe.
            text.Append(culture, $" Everything else among the {v.FilesInBackup:N0} files in this backup is on this drive.");
        }

        if (v.Unconfirmed > 0)
        {
            // Said on its own and after everything else, because it is the one thing here that is not a
            // problem to fix.
            text.Append(culture, $" {v.Unconfirmed:N0} {(v.Unconfirmed == 1 ? "file" : "files")} sent before the iPhone reconnected {(v.Unconfirmed == 1 ? "is" : "are")} not in the folder now; the iPhone decides what to keep when a backup carries on, so this is not counted as a loss.");
        }

        // Any state not named here, Ran included, gets no notice. The clause about files sent this
        // time appears only when they were itemised.
        var fullNotice = v.FullCheck switch
        {
            BackupFullCheckState.NoPassword => "This backup is encrypted and its password is not remembered on this PC"
                                               + (v.Itemised ? ", so only the files sent this time were checked" : string.Empty)
                                               + ". Every file in it is checked when you open it with its password.",
            BackupFullCheckState.Stopped =>
                                               "The check of every file in the backup was stopped before it finished"
                                               + (v.Itemised ? ", so only the files sent this time were checked" : string.Empty)
                                               + ". Open the backup and choose Check this backup to run it.",
            BackupFullCheckState.Unavailable =>
                                               "The check of every file in the backup could not run"
                                               + (v.Itemised ? ", so only the files sent this time were checked" : string.Empty)
                                               + ". Open the backup and choose Check this backup to run it.",
            _ => null,
        };
        if (fullNotice is not null)
        {
            // The space goes in only after earlier text, so a summary made of this notice alone
            // does not start with one.
            text.Append(text.Length > 0 ? " " : string.Empty).Append(fullNotice);
        }

        // This can be empty when no branch above applies, nothing was unconfirmed and the
        // full-check state has no notice.
        return text.ToString();
    }

    // Each one only when it is non-zero, and each one as the number with the case the sentence needs, because
    // a sentence that says "1 files were missing" is the same bug as one that says "1 items in this backup
    // failed that were checked".
    private static IEnumerable<string> Breakdown(BackupVerification v, System.Globalization.CultureInfo culture)
    {
        // "could not be read" fits one file or many, so it needs no is/are.
        if (v.CouldNotBeRead > 0) yield return Files(v.CouldNotBeRead, culture) + " could not be read from the iPhone";
        if (v.NeverFinished > 0) yield return Files(v.NeverFinished, culture) + " " + (v.NeverFinished == 1 ? "was" : "were") + " started by the iPhone and never finished";
        if (v.Missing > 0) yield return Files(v.Missing, culture) + " " + (v.Missing == 1 ? "is" : "are") + " missing from this drive";
        if (v.WrongSize > 0) yield return Files(v.WrongSize, culture) + " " + (v.WrongSize == 1 ? "is" : "are") + " not the size the iPhone sent";
        if (v.Damaged > 0) yield return Files(v.Damaged, culture) + " " + (v.Damaged == 1 ? "is" : "are") + " damaged or cannot be read";
    }

    /// <summary>
    /// One is written out as "1 file". Any other count uses N0 in the given culture, so 1234
    /// becomes "1,234 files" under en-US.
    /// </summary>
    internal static string Files(long count, System.Globalization.CultureInfo culture) =>
        count == 1 ? "1 file" : string.Create(culture, $"{count:N0} files");
}
