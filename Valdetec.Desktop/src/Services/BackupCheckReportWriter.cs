/*
 * Saves a finished backup check as two files in one folder: a CSV of the individual findings and a
 * standalone HTML page. The HTML covers the verdict, the steps run, the file counts, the
 * protection classes, the findings grouped by area and each listed finding. WriteAsync picks a
 * safe base name and an unused path for each file. It writes the CSV from CsvRows, then the HTML
 * from Html, which names the CSV so a reader can find it. Every text value taken from the report
 * or the device goes through E before it enters the markup. An existing file is never replaced:
 * UniquePath skips taken names and the HTML stream is opened with CreateNew.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Valdetec.Core.Backups;

namespace Valdetec.Desktop.Services;

/// Writes a saved backup check as an HTML report and a CSV findings list.
public static class BackupCheckReportWriter
{
    /// The findings CSV's column headers, in order.
    public static readonly IReadOnlyList<string> CsvHeader =
    [
        "Finding",
        "Severity",
        "Area",
        "Domain",
        "Relative Path",
        "Reason",
        "Recorded Size",
        "Size In Backup",
        "Protection Class",
        "Cache Or Temporary",
    ];

    /// Writes both files into <paramref name="folder"/> and returns where they are.
    public static async Task<BackupCheckReportFiles> WriteAsync(
        string folder,
        BackupCheckReport report,
        BackupDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        // All arguments are checked before anything touches the disk, so bad input leaves the
        // folder untouched.
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(descriptor);

        // The name uses local time to the minute, so two checks started in the same minute share a
        // base name and depend on UniquePath to stay apart. SafeName replaces characters from the
        // device label that a file name cannot hold.
        var baseName = SafeName($"Backup check - {descriptor.Device.DisplayLabel} - {report.StartedAt.ToLocalTime():yyyy-MM-dd HHmm}");
        var htmlPath = UniquePath(folder, baseName, ".html");
        // The two names are numbered separately. If only the HTML name is taken, the HTML becomes
        // "... (2).html" while the CSV keeps the plain name.
        var csvPath = UniquePath(folder, baseName + " - findings", ".csv");

        // The CSV is written first, so a failure here throws before any HTML file is created.
        await CsvWriter.WriteAsync(csvPath, CsvHeader, CsvRows(report), cancellationToken)
            .ConfigureAwait(false);

        // CreateNew throws if a file appeared at this path after UniquePath checked it, rather
        // than overwriting it. The CSV written above stays on disk in that case.
        var stream = new FileStream(htmlPath, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, bufferSize: 80 * 1024, useAsync: true);
        await using (stream.ConfigureAwait(false))
        {
            // No byte order mark is written. The page declares utf-8 in its own meta tag.
            var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await using (writer.ConfigureAwait(false))
            {
                // The whole page is built in memory and written in a single call.
                await writer.WriteAsync(Html(report, descriptor, Path.GetFileName(csvPath)).AsMemory(), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        return new BackupCheckReportFiles(htmlPath, csvPath);
    }

    /// One CSV row per finding, in the order the check recorded them.
    internal static IEnumerable<IReadOnlyList<string>> CsvRows(BackupCheckReport report)
    {
        foreach (var issue in report.Issues)
        {
            // The cells must stay in CsvHeader's order. Numbers use the invariant culture, so a
            // size like 12345 appears without separators. Absent sizes or protection classes
            // become empty cells.
            yield return
            [
                KindLabel(issue.Kind),
                IsProblem(issue.Kind, issue.IsCacheLike) ? "Problem" : "Expected",
                issue.Area,
                issue.Domain,
                issue.RelativePath,
                issue.Reason,
                issue.ManifestSize.ToString(CultureInfo.InvariantCulture),
                issue.BlobLength?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                issue.ProtectionClass?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                issue.IsCacheLike ? "Yes" : "No",
            ];
        }
    }

    /// A self-contained HTML report.
    internal static string Html(BackupCheckReport report, BackupDescriptor descriptor, string csvName)
    {
        // The HTML formats dates and counts in the user's culture, unlike the CSV.
        var culture = CultureInfo.CurrentCulture;
        var counts = report.Counts;
        // 16 KB is only the starting capacity; the builder grows for long finding lists.
        var html = new StringBuilder(16 * 1024);

        html.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">")
            .Append("<title>Backup check — ").Append(E(descriptor.Device.DisplayLabel)).Append("</title><style>")
            .Append("body{font-family:Segoe UI,system-ui,sans-serif;margin:32px;max-width:1000px;color:#1b1f24;line-height:1.45}")
            .Append("h1{font-size:22px;margin:0 0 4px}h2{font-size:16px;margin:28px 0 8px}")
            .Append(".muted{color:#5b6570}.verdict{padding:12px 14px;border-left:4px solid #2f7d4f;background:#eef7f1;margin:16px 0}")
            .Append(".verdict.notes{border-color:#2f6fb0;background:#eef4fb}.verdict.problems{border-color:#b26a00;background:#fdf4e6}")
            .Append("table{border-collapse:collapse;width:100%;font-size:13px}th,td{text-align:left;padding:6px 8px;border-bottom:1px solid #e3e6ea;vertical-align:top}")
            .Append("th{background:#f5f6f8}td.n{text-align:right;white-space:nowrap}code{font-family:Cascadia Mono,Consolas,monospace;font-size:12px;word-break:break-all}")
            .Append("</style></head><body>");

        html.Append("<h1>Backup check: ").Append(E(descriptor.Device.DisplayLabel)).Append("</h1>");
        // The model falls back from ModelName to ProductType to "Unknown model". A backup without
        // a date reads "at an unrecorded time".
        html.Append("<p class=\"muted\">").Append(E(descriptor.Device.ModelName ?? descriptor.Device.ProductType ?? "Unknown model"))
            .Append(descriptor.Device.ProductVersion is { } ios ? " · iOS " + E(ios) : string.Empty)
            .Append(" · backup taken ").Append(E(descriptor.Date is { } date ? date.ToLocalTime().ToString("f", culture) : "at an unrecorded time"))
            .Append(descriptor.IsEncrypted ? " · encrypted" : " · not encrypted")
            .Append("<br>Checked ").Append(E(report.StartedAt.ToLocalTime().ToString("f", culture)))
            .Append(" in ").Append(E(BackupCheckSummary.Duration(report.Duration)))
            .Append(" by Valdetec. Read-only: nothing in the backup was changed.</p>");

        // Every verdict other than Healthy and HealthyWithNotes gets the problems styling.
        var verdictClass = report.Verdict switch
        {
            BackupCheckVerdict.Healthy => "verdict",
            BackupCheckVerdict.HealthyWithNotes => "verdict notes",
            _ => "verdict problems",
        };
        html.Append("<div class=\"").Append(verdictClass).Append("\"><strong>").Append(E(report.Headline)).Append("</strong><br>")
            .Append(E(BackupCheckSummary.VerdictText(report))).Append("</div>");

        html.Append("<h2>What was checked</h2><table><tr><th>Check</th><th>Result</th><th>Detail</th><th>Technical detail</th></tr>");
        foreach (var step in report.Steps)
        {
            html.Append("<tr><td>").Append(E(step.Title)).Append("</td><td>").Append(E(step.Outcome.ToString())).Append("</td><td>")
                .Append(E(step.Detail)).Append("</td><td>").Append(E(step.Technical ?? string.Empty)).Append("</td></tr>");
        }
        html.Append("</table>");

        html.Append("<h2>Files</h2><table>");
        Row(html, "Files and links listed in the manifest", counts.Checked);
        Row(html, "Present and readable (including empty files, links, and files that changed size)", counts.Readable);
        Row(html, "Missing from the backup folder", counts.Missing);
        Row(html, "…of which caches or temporary files", counts.MissingCacheLike);
        Row(html, "Damaged", counts.Damaged);
        Row(html, "Could not be read", counts.Unreadable);
        Row(html, "Locked to the original iPhone", counts.DeviceBound);
        Row(html, "Changed size during the backup (expected)", counts.SizeDrift);
        // The decryption count is only meaningful for encrypted backups, so its row is shown only
        // then.
        if (report.IsEncrypted)
        {
            Row(html, "Encrypted files whose key and padding were verified", counts.DecryptionVerified);
        }
        Row(html, "Symbolic links (no content to check)", counts.Symlinks);
        Row(html, "Folders in the manifest", counts.Directories);
        Row(html, "Files in the folder that the manifest does not list", counts.OrphanBlobs);
        html.Append("</table>");

        // This section and the two finding sections below are left out entirely when they have
        // nothing to show.
        if (report.ProtectionClasses.Count > 0)
        {
            html.Append("<h2>Protection classes</h2><table><tr><th>Class</th><th>Name</th><th>Files</th><th>Restores to</th></tr>");
            foreach (var protectionClass in report.ProtectionClasses)
            {
                html.Append("<tr><td class=\"n\">").Append(protectionClass.ClassId.ToString(culture)).Append("</td><td>")
                    .Append(E(protectionClass.Name)).Append("</td><td class=\"n\">")
                    .Append(protectionClass.FileCount.ToString("N0", culture)).Append("</td><td>")
                    .Append(protectionClass.IsDeviceBound ? "The original iPhone only" : "Any iPhone (with the backup password)")
                    .Append("</td></tr>");
            }
            html.Append("</table>");
        }

        if (report.Groups.Count > 0)
        {
            html.Append("<h2>Findings by area</h2><table><tr><th>Finding</th><th>Area</th><th>Files</th><th>What this means</th></tr>");
            foreach (var group in report.Groups)
            {
                html.Append("<tr><td>").Append(E(KindLabel(group.Kind))).Append("</td><td>").Append(E(group.Area))
                    .Append(group.IsCacheLike ? " (caches and temporary files)" : string.Empty)
                    .Append("</td><td class=\"n\">").Append(group.Count.ToString("N0", culture)).Append("</td><td>")
                    .Append(E(group.Meaning)).Append("</td></tr>");
            }
            html.Append("</table>");
        }

        if (report.Issues.Count > 0)
        {
            html.Append("<h2>Every finding</h2><p class=\"muted\">The same list is in <code>")
                .Append(E(csvName)).Append("</code> for a spreadsheet.");
            // The listed issues can be fewer than those counted. The remainder is stated here so
            // the tables above and below do not seem to disagree.
            if (report.IssuesNotListed > 0)
            {
                html.Append(' ').Append(E($"{report.IssuesNotListed.ToString("N0", culture)} further findings were counted above but not listed individually."));
            }
            html.Append("</p><table><tr><th>Finding</th><th>Domain</th><th>Path</th><th>Reason</th></tr>");
            foreach (var issue in report.Issues)
            {
                html.Append("<tr><td>").Append(E(KindLabel(issue.Kind))).Append("</td><td><code>").Append(E(issue.Domain))
                    .Append("</code></td><td><code>").Append(E(issue.RelativePath)).Append("</code></td><td>")
                    .Append(E(issue.Reason)).Append("</td></tr>");
            }
            html.Append("</table>");
        }

        // This fixed closing section states the limits of the check and holds no report data.
        html.Append("<h2>What this check does not prove</h2><p>")
            .Append("It cannot tell whether the phone left something out on purpose, whether a file's contents are what the app wrote ")
            .Append("(the backup format carries no per-file checksum Valdetec can verify), or whether a restore will succeed on a ")
            .Append("particular iPhone. Encrypted files are proven to have a working key and valid padding, which is everything AES-CBC ")
            .Append("can prove without the original data.</p></body></html>");

        return html.ToString();
    }

    /// <summary>
    /// Counts use N0 in the current culture, so 12345 renders as "12,345" under en-US.
    /// </summary>
    private static void Row(StringBuilder html, string label, long value) =>
        html.Append("<tr><td>").Append(E(label)).Append("</td><td class=\"n\">")
            .Append(value.ToString("N0", CultureInfo.CurrentCulture)).Append("</td></tr>");

    /// <summary>
    /// The pattern's "or" binds first, so this reads as (Missing, Damaged or Unreadable) and not
    /// cache-like. A missing cache file, a device-bound file and a size change are all "Expected".
    /// </summary>
    private static bool IsProblem(BackupCheckIssueKind kind, bool cacheLike) =>
        kind is BackupCheckIssueKind.Missing or BackupCheckIssueKind.Damaged or BackupCheckIssueKind.Unreadable
        && !cacheLike;

    /// <summary>
    /// The fallback arm labels every other kind, size drift included, as a size change.
    /// </summary>
    private static string KindLabel(BackupCheckIssueKind kind) => kind switch
    {
        BackupCheckIssueKind.Missing => "Missing",
        BackupCheckIssueKind.Damaged => "Damaged",
        BackupCheckIssueKind.Unreadable => "Could not be read",
        BackupCheckIssueKind.DeviceBound => "Locked to the original iPhone",
        _ => "Changed size during the backup",
    };

    /// <summary>
    /// Encoding turns characters such as &lt;, &gt; and &amp; in paths, domains and reasons into
    /// entities, so backup contents show as text and never as markup.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid file-name character and each control character becomes '_'. For example, a
        // label "A/B" yields "A_B".
        var safe = new string(name.Select(character =>
            invalid.Contains(character) || char.IsControl(character) ? '_' : character).ToArray());
        // Surrounding spaces and trailing dots are removed, since Windows does not keep them at
        // the end of a file name.
        return safe.Trim().TrimEnd('.');
    }

    /// <summary>
    /// Picks a path that does not exist yet, numbering the name when it is already taken.
    /// </summary>
    private static string UniquePath(string folder, string baseName, string extension)
    {
        // The plain name is tried first, then "name (2)", "name (3)" and so on. Only files are
        // checked, not folders of the same name.
        var path = Path.Combine(folder, baseName + extension);
        var number = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{baseName} ({number}){extension}");
            number++;
        }
        return path;
    }
}
