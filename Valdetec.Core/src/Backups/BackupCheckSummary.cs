using System.Globalization;
using Valdetec.Core.Catalog;

namespace Valdetec.Core.Backups;

/// <summary>
/// Display wording for backup checks. Every user-visible string resolves here,
/// never carried through the check.
/// </summary>
public static class BackupCheckSummary
{
    // Path segments that mark cache or temporary directories.
    private static readonly string[] CacheSegments =
    [
        "Caches", "Cache", "tmp", "Temp", "temp", "SplashBoard", "Snapshots",
    ];

    /// <summary>
    /// A missing file that is a cache rather than lost data: the phone lists it,
    /// but nothing backup-wise is wrong if its blob is gone.
    /// </summary>
    public static bool IsCacheLike(string relativePath)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        // -wal sidecars are not treated as caches: they hold committed rows of a
        // live database, so a missing one counts.
        if (relativePath.EndsWith("-shm", StringComparison.OrdinalIgnoreCase)
            || relativePath.EndsWith("-journal", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Matching is by whole segment, so "Library/Caches/x" counts but "MyCachesFolder" does
        // not. Only '/' separates segments, and empty entries from leading, trailing or doubled
        // slashes are dropped.
        foreach (string segment in relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (string cache in CacheSegments)
            {
                if (segment.Equals(cache, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Where a file sits, in the words the app backup screen uses. Reuses the
    /// catalog's domain classifier; <paramref name="appName"/> supplies real app
    /// names for app and extension domains.
    /// Shared app group domains the caller could not name keep their group id.
    /// </summary>
    public static string AreaLabel(string domain, Func<string, string?>? appName = null)
    {
        ArgumentNullException.ThrowIfNull(domain);
        (DomainCategory category, string? id) = DomainClassifier.Classify(domain);
        // An app or extension with no callback, or whose callback gives null or empty, falls
        // through to the catalog display name below.
        if (id is not null && category is DomainCategory.App or DomainCategory.AppPlugin)
        {
            string? name = appName?.Invoke(id);
            if (!string.IsNullOrEmpty(name))
            {
                return category == DomainCategory.AppPlugin ? name + " (extension)" : name;
            }
        }

        // Every app group with an id ends here, whether or not the callback could name it. The id
        // stays in the label so the group remains recognizable.
        if (category == DomainCategory.AppGroup && id is not null)
        {
            // A group the backup could not name stays recognizably an app group.
            return "Shared app data (" + id + ")";
        }

        string label = DomainClassifier.DisplayName(domain, category, id);

        // Grouped categories without an id get their family label in front.
        return DomainClassifier.IsGrouped(category) && id is null
            ? DomainClassifier.GroupLabel(category) + ": " + label
            : label;
    }

    /// <summary>
    /// The plain-language meaning of a check result. Cache cases read differently from
    /// device content cases.
    /// </summary>
    public static string Meaning(BackupCheckIssueKind kind, bool cacheLike, bool encrypted)
    {
        // cacheLike only changes the Missing wording and encrypted only the Damaged wording. A
        // kind not listed yields an empty string rather than an exception.
        return kind switch
        {
            BackupCheckIssueKind.Missing => cacheLike
                ? "Caches and temporary files. iOS deletes these freely, often while a backup is running, so the phone listed them but did not send them. Nothing you would want back is lost."
                : "The phone listed these files, but their contents are not in the backup folder, so they cannot be extracted or restored from it. In a backup that finished normally the phone usually deleted them mid-backup; in a folder copied from elsewhere, the copy may be incomplete.",
            BackupCheckIssueKind.Damaged => encrypted
                ? "These files are in the backup folder, but their encryption doesn't check out, so they can't be opened as they are."
                : "These files are in the backup folder, but the backup's record of them is damaged, so Valdetec can't say what they are or read them reliably.",
            BackupCheckIssueKind.Unreadable =>
                "Windows reported an error reading these files. The drive or the folder's permissions may be at fault; copying the backup to another drive and checking again tells the two apart.",
            BackupCheckIssueKind.DeviceBound =>
                "Protected with a key that only the original iPhone has. They go back to that same iPhone when you restore it, but not to a different one, and no computer can open them.",
            BackupCheckIssueKind.SizeDrift =>
                "The phone recorded one size and then sent a different one, because the file changed during the backup (usually a database in use). What is in the backup is what the phone sent; it reads normally.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Apple's protection class names without the NSFileProtection prefix.
    /// </summary>
    public static string ProtectionClassName(uint classId)
    {
        // Ids without a name here, such as 5 or 12, render as "Class 5" or "Class 12" with
        // invariant digits.
        return classId switch
        {
            1 => "Complete",
            2 => "Complete unless open",
            3 => "Complete until first unlock",
            4 => "No protection",
            6 => "When unlocked",
            7 => "After first unlock",
            8 => "Always",
            9 => "When unlocked, this device only",
            10 => "After first unlock, this device only",
            11 => "Always, this device only",
            _ => "Class " + classId.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// The three-way verdict for a finished check: a failed step or any missing
    /// non-cache, damaged or unreadable file is Problems; otherwise a cache-like
    /// missing, device-bound or oddly-sized file (or an unreferenced blob) is
    /// HealthyWithNotes.
    /// </summary>
    public static BackupCheckVerdict Verdict(BackupCheckReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        BackupCheckCounts counts = report.Counts;
        // A step that could not run counts the same as one that failed.
        bool failed = report.Steps.Any(step => step.Outcome is BackupCheckOutcome.Failed or BackupCheckOutcome.CouldNotRun);
        // Only non-cache missing files make Problems. For example, 12 missing of which 12 are
        // cache-like adds nothing here.
        if (failed || counts.Damaged > 0 || counts.Unreadable > 0 || counts.Missing - counts.MissingCacheLike > 0)
        {
            return BackupCheckVerdict.Problems;
        }

        // Size drift and unreferenced blobs can only ever produce notes, never Problems.
        bool notes = counts.MissingCacheLike > 0 || counts.DeviceBound > 0
            || counts.SizeDrift > 0 || counts.OrphanBlobs > 0;
        return notes ? BackupCheckVerdict.HealthyWithNotes : BackupCheckVerdict.Healthy;
    }

    /// <summary>The post-check headline: "38,112 files checked in 11 s — 30,149 fine, ...".</summary>
    public static string Headline(BackupCheckReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        BackupCheckCounts counts = report.Counts;
        CultureInfo culture = CultureInfo.CurrentCulture;

        // The "fine" count always leads the list, even when it is zero.
        List<string> parts =
        [
            (counts.Readable.ToString("N0", culture) + " fine"),
        ];

        if (counts.Missing > 0)
        {
            string part = counts.Missing.ToString("N0", culture) + " missing";
            // More than half is needed for "mostly". 4 cache-like of 7 missing gives 8 > 7, but 3
            // of 6 gives no suffix at all.
            if (counts.MissingCacheLike == counts.Missing)
            {
                part += ": all caches the phone did not send";
            }
            else if (counts.MissingCacheLike * 2 > counts.Missing)
            {
                part += ": mostly caches the phone did not send";
            }

            parts.Add(part);
        }

        if (counts.Damaged > 0)
        {
            parts.Add(counts.Damaged.ToString("N0", culture) + " damaged");
        }

        if (counts.Unreadable > 0)
        {
            parts.Add(counts.Unreadable.ToString("N0", culture) + " could not be read");
        }

        // Size drift and unreferenced blobs are left out of the headline.
        if (counts.DeviceBound > 0)
        {
            parts.Add(counts.DeviceBound.ToString("N0", culture) + " locked to the original iPhone");
        }

        // One file reads singular, while zero reads "0 files".
        return $"{counts.Checked.ToString("N0", culture)} {(counts.Checked == 1 ? "file" : "files")} checked in {Duration(report.Duration)} — {string.Join(", ", parts)}";
    }

    /// <summary>The large sentence on a finished check, derived from the verdict.</summary>
    public static string VerdictText(BackupCheckReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        BackupCheckCounts counts = report.Counts;

        return Verdict(report) switch
        {
            BackupCheckVerdict.Healthy => report.IsEncrypted
                ? "Every file is present and every encrypted file passed its encryption check."
                : "Every file the phone listed is present in the backup folder.",
            BackupCheckVerdict.HealthyWithNotes =>
                "Nothing you would restore is missing or damaged. The notes below explain what was found.",
            _ => counts.Problems > 0
                ? counts.Problems.ToString("N0", CultureInfo.CurrentCulture) + $" {(counts.Problems == 1 ? "file needs" : "files need")} attention. Everything else in this backup is intact."
                : "A structural check below needs attention. The files themselves checked out.",
        };
    }

    /// <summary>
    /// The pre-check estimate, linear in file count: 1 s plus 1 s per 10,000 files,
    /// plus 1.72 ms per file for encrypted backups whose last block is read and
    /// decrypted.
    /// </summary>
    public static string Estimate(long files, bool encrypted)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Zero or negative means the count is not known yet, so no number is shown.
        if (files <= 0)
        {
            return encrypted
                ? "Encrypted backups take longer: the end of every encrypted file is read and decrypted."
                : "Most backups take under a minute.";
        }

        // For example, 38,112 files give 1 + 3.81 = 4.8 s. A plain check only passes a minute at
        // 590,000 files.
        double plainSeconds = 1 + (files / 10000.0);
        if (!encrypted)
        {
            // The minute count is rounded up, so 61 s reads as "2 minutes".
            return plainSeconds >= 60
                ? $"Takes about {Math.Ceiling(plainSeconds / 60):0} minutes for {files.ToString("N0", culture)} files."
                : $"Takes under a minute for {files.ToString("N0", culture)} files.";
        }

        // 38,112 encrypted files give 4.8 + 65.6 = 70.4 s, which reads "about 2 minutes".
        // Encrypted estimates pass a minute at about 32,400 files.
        double seconds = plainSeconds + (files * 0.00172);
        return seconds >= 60
            ? $"Reads the end of each of {files.ToString("N0", culture)} encrypted files: about {Math.Ceiling(seconds / 60):0} minutes on a hard disk, much less on an SSD."
            : $"Takes under a minute for {files.ToString("N0", culture)} files, including reading the end of each encrypted file.";
    }

    /// <summary>
    /// How long a check took, in words that read right.
    /// </summary>
    public static string Duration(TimeSpan duration)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;

        // Sub-100 ms to the point, never "0.0 s" (which reads like a stopwatch bug).
        if (duration.TotalSeconds < 0.1)
        {
            return "under 0.1 s";
        }

        if (duration.TotalSeconds < 1)
        {
            // For example, 0.46 s reads "0.5 s".
            return Math.Max(0, duration.TotalSeconds).ToString("0.0", culture) + " s";
        }

        if (duration.TotalMinutes < 1)
        {
            // For example, 11.4 s reads "11 s".
            return ((int)Math.Round(duration.TotalSeconds)).ToString(culture) + " s";
        }

        if (duration.TotalHours < 1)
        {
            // Minutes are truncated and only the whole-second component is shown, so 125.7 s reads
            // "2 min 5 s".
            return ((int)duration.TotalMinutes).ToString(culture) + " min " + duration.Seconds.ToString(culture) + " s";
        }

        // Seconds are dropped. Hours are not wrapped at a day, so 26 h 7 min reads "26 h 7 min".
        return ((int)duration.TotalHours).ToString(culture) + " h " + duration.Minutes.ToString(culture) + " min";
    }
}
