/*
 * Turns an ActivityView, whose Indices pick entries out of its Log in display order, into a CSV,
 * HTML or plain-text export for one person, with each entry's attached files taken from
 * PersonHistoryMedia. The HTML and text writers walk the view in day runs from Days and write a
 * heading with a per-kind breakdown for each day, then one row or line per entry. The CSV writer
 * streams every entry as one row with no day grouping. The HTML and text writers create or
 * overwrite the target file as UTF-8 with no byte order mark, and put MissingText before the
 * entries when media reports missing files.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Valdetec.Core.Activity;
using Valdetec.Desktop.Services.ExportAll;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Services;

/// <summary>Exports one person's activity timeline as CSV, HTML or text.</summary>
internal static class PersonHistoryExporter
{
    /// <summary>The timeline columns followed by the files column.</summary>
    public static IReadOnlyList<string> CsvHeader { get; } = [.. TimelineExporter.CsvHeader, "Files"];

    /// <summary>Writes one row per activity.</summary>
    public static Task WriteCsvAsync(string path, ActivityView view, PersonHistoryMedia media, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(media);
        // CsvRows is lazy, so nothing is read from the view until CsvWriter enumerates it, while
        // the null checks above still run at call time.
        return CsvWriter.WriteAsync(path, CsvHeader, CsvRows(view, media, cancellationToken), cancellationToken);
    }

    /// <summary>Writes one day at a time. Embedded previews show the person's own images, audio and video clips in place.</summary>
    public static async Task WriteHtmlAsync(string path, string title, string subtitle,
        ActivityView view, PersonHistoryMedia media, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(media);
        // Decided once so every day's table has the same columns; when false the Files column is
        // left out of both the colgroup and each row.
        var files = media.HasFiles;
        // Passing false overwrites an existing file, and UTF8Encoding(false) writes no byte order
        // mark.
        await using StreamWriter writer = new(path, false, new UTF8Encoding(false));
        var page = ExportHtml.Begin(title, subtitle);
        if (media.Missing > 0)
            page.Append("<div class=\"note\">").Append(ExportHtml.Encode(MissingText(media))).Append("</div>\n");
        // An empty view still gets the page start and end, with this line in place of any table.
        if (view.Count == 0) page.Append("<p class=\"sub\">Nothing to list.</p>\n");
        // The page start is written before any day is built, so only one day's markup is held in
        // memory at a time.
        await writer.WriteAsync(page.ToString()).ConfigureAwait(false);

        foreach (var (start, count) in Days(view))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Initial capacity is a guess of 200 characters per row, so 15 entries reserve 3,000.
            var html = new StringBuilder(count * 200);
            html.Append("<h3>").Append(ExportHtml.Encode(DayTitle(view, start))).Append(" <span class=\"meta\">")
                .Append(ExportHtml.Encode(DayCount(view, start, count))).Append("</span></h3>\n")
                .Append(files
                    ? "<div class=\"table\"><table class=\"fixed\"><colgroup><col style=\"width:88px\"><col style=\"width:120px\"><col><col style=\"width:24%\"><col style=\"width:18%\"></colgroup>"
                    : "<div class=\"table\"><table class=\"fixed\"><colgroup><col style=\"width:88px\"><col style=\"width:120px\"><col><col style=\"width:28%\"></colgroup>")
                .Append("<thead><tr><th>Time</th><th>Kind</th><th>Text</th><th>Details</th>")
                .Append(files ? "<th>Files</th>" : string.Empty).Append("</tr></thead><tbody>\n");
            for (var position = start; position < start + count; position++)
            {
                // Indices maps a display position to the log's own index, which is what Describe
                // takes.
                var entry = view.Log.Describe(view.Indices[position]);
                html.Append("<tr><td>").Append(ExportHtml.Encode(Time(entry.When))).Append("</td><td>")
                    .Append(ExportHtml.Encode(TimelineExporter.Kind(entry.Event))).Append("</td><td>")
                    .Append(ExportHtml.Encode(entry.Text.Length > 0 ? entry.Title + " - " + entry.Text : entry.Title)).Append("</td><td>")
                    .Append(ExportHtml.Encode(entry.Detail)).Append("</td>");
                if (files)
                {
                    html.Append("<td>");
                    AppendFiles(html, media.FilesOf(entry.Index));
                    html.Append("</td>");
                }
                html.Append("</tr>\n");
            }
            html.Append("</tbody></table></div>\n");
            await writer.WriteAsync(html.ToString()).ConfigureAwait(false);
        }
        // Closes the page after the last day.
        await writer.WriteAsync(ExportHtml.End(new StringBuilder())).ConfigureAwait(false);
    }

    /// <summary>Writes day headings and indented entries.</summary>
    public static async Task WriteTextAsync(string path, string title, string subtitle,
        ActivityView view, PersonHistoryMedia media, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(media);
        // Lines end with CRLF, matching the explicit \r\n written before the Files line below.
        await using StreamWriter writer = new(path, false, new UTF8Encoding(false)) { NewLine = "\r\n" };
        await writer.WriteLineAsync(title).ConfigureAwait(false);
        await writer.WriteLineAsync(subtitle).ConfigureAwait(false);
        if (media.Missing > 0)
            await writer.WriteLineAsync(MissingText(media)).ConfigureAwait(false);
        foreach (var (start, count) in Days(view))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A blank line separates each day from the one before it.
            await writer.WriteLineAsync().ConfigureAwait(false);
            await writer.WriteLineAsync(DayTitle(view, start) + " (" + DayCount(view, start, count) + ")").ConfigureAwait(false);
            for (var position = start; position < start + count; position++)
            {
                var entry = view.Log.Describe(view.Indices[position]);
                var line = new StringBuilder(160);
                line.Append("  ").Append(Time(entry.When)).Append("  ").Append(TimelineExporter.Kind(entry.Event))
                    .Append(": ").Append(entry.Title);
                if (entry.Text.Length > 0) line.Append(" - ").Append(entry.Text);
                if (entry.Detail.Length > 0) line.Append(" (").Append(entry.Detail).Append(')');
                var files = media.FilesOf(entry.Index);
                // The pattern skips the Files line for a null or empty list; the files go on a
                // second, deeper-indented line inside the same write.
                if (files is { Count: > 0 }) line.Append("\r\n      Files: ").AppendJoin("; ", files.Select(file => file.Describe()));
                await writer.WriteLineAsync(line.ToString()).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The statement shown when named files could not be included.</summary>
    public static string MissingText(PersonHistoryMedia media)
    {
        ArgumentNullException.ThrowIfNull(media);
        // Exactly one gets singular wording; otherwise N0 formats the count in the current
        // culture, so 2500 becomes 2,500 under en-US.
        return media.Missing == 1
            ? "1 file could not be saved: it is named where it belongs, with the reason."
            : $"{media.Missing:N0} files could not be saved: each is named where it belongs, with the reason.";
    }

    private static void AppendFiles(StringBuilder html, IReadOnlyList<PersonHistoryFile> files)
    {
        foreach (var file in files)
        {
            // A file without a relative path has no link target, so only its description is shown.
            if (file.RelativePath is not { } href)
            {
                html.Append("<div>").Append(ExportHtml.Encode(file.Describe())).Append("</div>");
                continue;
            }
            // The link target goes through ExportHtml.Href and the visible name through Encode,
            // and both are reused in every branch below.
            var safeHref = ExportHtml.Href(href);
            var name = ExportHtml.Encode(Path.GetFileName(href));
            // Lowercased so IMG_1.JPG and img_1.jpg both count as images; an unlisted extension
            // falls to a plain link.
            var extension = Path.GetExtension(href).ToLowerInvariant();
            if (extension is ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".webp")
                html.Append("<div><a href=\"").Append(safeHref).Append("\"><img loading=\"lazy\" alt=\"").Append(name)
                    .Append("\" src=\"").Append(safeHref)
                    .Append("\" style=\"display:block;max-width:180px;max-height:180px;border-radius:8px\"></a><a href=\"")
                    .Append(safeHref).Append("\">").Append(name).Append("</a></div>");
            else if (extension is ".m4a" or ".mp3" or ".wav" or ".aac")
                html.Append("<div><audio controls preload=\"none\" src=\"").Append(safeHref)
                    .Append("\"></audio><br><a href=\"").Append(safeHref).Append("\">").Append(name).Append("</a></div>");
            else if (extension is ".m4v" or ".mov" or ".mp4")
                html.Append("<div><video controls preload=\"metadata\" style=\"display:block;max-width:240px\" src=\"")
                    .Append(safeHref).Append("\"></video><a href=\"").Append(safeHref).Append("\">").Append(name).Append("</a></div>");
            else
                html.Append("<div><a href=\"").Append(safeHref).Append("\">").Append(name).Append("</a></div>");
        }
    }

    /// <summary>
    /// Short time here and long date below both follow the current culture.
    /// </summary>
    private static string Time(DateTimeOffset when) => when.ToString("t", CultureInfo.CurrentCulture);
    /// <summary>
    /// The heading uses the date of the run's first entry.
    /// </summary>
    private static string DayTitle(ActivityView view, int position) =>
        view.Log.When(view.Log.Events[view.Indices[position]]).ToString("D", CultureInfo.CurrentCulture);
    private static string DayCount(ActivityView view, int start, int count)
    {
        // One counter per activity kind, indexed by the enum's integer value, so each Kind must
        // convert to 0 through 6.
        var kinds = new long[7];
        for (var position = start; position < start + count; position++)
            kinds[(int)view.Log.Events[view.Indices[position]].Kind]++;
        return ActivityLooks.Breakdown(kinds);
    }

    /// <summary>
    /// Yields consecutive (start, count) runs that cover every position from 0 to view.Count - 1
    /// with no gap; DayRun must return at least 1 or position would not advance. Runs of 3 and 2
    /// over five entries yield (0, 3) then (3, 2).
    /// </summary>
    private static IEnumerable<(int start, int count)> Days(ActivityView view)
    {
        var position = 0;
        while (position < view.Count)
        {
            var run = view.DayRun(position);
            yield return (position, run);
            position += run;
        }
    }

    private static IEnumerable<IReadOnlyList<string>> CsvRows(ActivityView view,
        PersonHistoryMedia media, CancellationToken cancellationToken)
    {
        for (var position = 0; position < view.Count; position++)
        {
            // Checks cancellation every 4,096 rows, at positions 0, 4096, 8192 and so on, rather
            // than on every row.
            if ((position & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            var entry = view.Log.Describe(view.Indices[position]);
            // Values must stay in CsvHeader order; a null Who, Conversation or App becomes an
            // empty cell, and the last value joins the file descriptions with semicolons.
            yield return [TimelineExporter.CsvTime(entry.When), TimelineExporter.Kind(entry.Event), entry.Title,
                entry.Text, entry.Detail, entry.Who ?? string.Empty, entry.Conversation ?? string.Empty,
                entry.App ?? string.Empty, string.Join("; ", media.FilesOf(entry.Index).Select(file => file.Describe()))];
        }
    }
}
