using System.Globalization;
using System.Text;
using Valdetec.Desktop.Services.ExportAll;
using Valdetec.Desktop.ViewModels;
using Valdetec.Core.Categories;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Writes a note out of the backup: a page in the same envelope as every other set, a text
/// sheet, or a PDF. A note that was in Recently Deleted when the backup was made reads as
/// exactly that, and a locked note says so rather than presenting the stored list line as its text.
/// </summary>
public static class NoteDocuments
{
    /// <summary>
    /// The folder name iOS gives a note that was in Recently Deleted when the backup was made.
    /// </summary>
    const string RecentlyDeleted = "Recently Deleted";

    /// <summary>
    /// A single date, for the saved line and the facts of a note: the date and the time of day,
    /// in local time; a dash where there is none.
    /// </summary>
    public static string When(DateTimeOffset? value)
    {
        // With no date this returns the dash, so a missing date is never formatted as some default
        // date.
        if (value is not { } date)
        {
            return "—";
        }

        // The stored offset is converted to this machine's local time before formatting, so the
        // same instant reads the same whatever offset the backup recorded.
        var local = date.ToLocalTime();
        return local.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)
             + ", "
             + local.ToString("t", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The note's title, trimmed, or "Untitled note" where it has none.
    /// </summary>
    public static string Title(NoteRecord note)
    {
        ArgumentNullException.ThrowIfNull(note);

        // A title of only spaces counts as none; the trim applies only to the title that is
        // returned.
        return string.IsNullOrWhiteSpace(note.Title) ? "Untitled note" : note.Title.Trim();
    }

    /// <summary>
    /// What the backup knows about a note, said once: its folder (or that it is in Recently
    /// Deleted), when it was created and modified, and whether it was pinned.
    /// </summary>
    public static string Facts(NoteRecord note)
    {
        ArgumentNullException.ThrowIfNull(note);

        // A note in Recently Deleted gets that phrase instead of a folder line, and a blank folder
        // reads as "Notes".
        var parts = new List<string>(5)
        {
            IsInRecentlyDeleted(note) ? "In Recently Deleted"
                                      : "Folder: " + (string.IsNullOrWhiteSpace(note.Folder) ? "Notes" : note.Folder),
            "Created " + When(note.CreatedAt),
            "Modified " + When(note.ModifiedAt),
        };

        if (note.IsPinned)
        {
            parts.Add("Pinned");
        }

        // For a pinned note this gives "Folder: Notes · Created … · Modified … · Pinned".
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// What the reader should know about a note beyond its words: that it sits in Recently
    /// Deleted or was deleted and the backup still held it, and how much of its text could be
    /// read. A page prints these under the title; a sheet and a PDF say the same words.
    /// </summary>
    public static IReadOnlyList<string> Notices(NoteRecord note)
    {
        ArgumentNullException.ThrowIfNull(note);

        var notices = new List<string>(3);

        // The else keeps this to one deletion notice: a note in Recently Deleted never also gets
        // the "was deleted" line.
        if (IsInRecentlyDeleted(note))
        {
            notices.Add("This note was in Recently Deleted on the iPhone when the backup was made.");
        }
        else if (note.IsMarkedForDeletion)
        {
            notices.Add("This note was deleted on the iPhone; the backup still held it.");
        }

        // A known recovery state decides the notice first; IsLocked alone adds the locked line
        // only when none of those three states matched. The list therefore never holds more than
        // two notices.
        var lock_notice = note.BodyRecovery switch
        {
            NoteBodyRecovery.Locked => "This note is locked with a password on the iPhone; only its title is readable.",
            NoteBodyRecovery.Unreadable => "The text of this note could not be read; the line Notes shows in its list is below.",
            NoteBodyRecovery.SnippetOnly => "Only the line Notes shows in its list was in the backup.",
            _ => note.IsLocked
                ? "This note is locked with a password on the iPhone; only its title is readable."
                : null,
        };

        if (lock_notice is not null)
        {
            notices.Add(lock_notice);
        }

        return notices;
    }

    /// <summary>A note's title and words: its body where it has one, else the line Notes shows
    /// in its list.</summary>
    public static (string Title, string Body) Parts(NoteRecord note)
    {
        ArgumentNullException.ThrowIfNull(note);

        // Only a null or empty body falls back to the snippet; a body of only whitespace is kept.
        var resolved = string.IsNullOrEmpty(note.Body) ? note.Snippet : note.Body;

        // The title and the words apart, so the title reaches its own line.
        var (take, rest) = RecordsPageViewModel.SplitBody(note.Title, resolved);

        // Where nothing split off a title, the first line is the title and the rest the body.
        if (take.Length == 0)
        {
            var words = resolved.TrimStart();
            var at = words.IndexOfAny(['\r', '\n']);

            (take, rest) = at < 0
                ? (words.TrimEnd(), string.Empty)
                : (words[..at].TrimEnd(), words[at..]);
        }

        // Only the leading line breaks are stripped from the body, so indentation on its first
        // line stays. An empty first line falls back to the note's own title.
        return (take.Length > 0 ? take : Title(note), rest.TrimStart('\r', '\n').TrimEnd());
    }

    /// <summary>The same envelope every export set opens with: one title, the facts that say
    /// where a note came from and when it was written, its notices, and the note's own words.</summary>
    internal static string Page(NoteRecord note, IReadOnlyList<(string Text, string? Target)>? crumbs = null)
    {
        var (title, body) = Parts(note);
        // On a single-note page the facts are the line under the title. Crumbs are only passed
        // through here.
        var html = ExportHtml.Begin(title, Facts(note), crumbs);

        AppendNotices(html, note);

        if (body.Length > 0)
        {
            html.Append("<div class=\"card body\">").Append(ExportHtml.Encode(body)).Append("</div>\n");
        }

        return ExportHtml.End(html);
    }

    /// <summary>A note as words: its title, its facts, what was said of it, and its body as it
    /// stands.</summary>
    internal static string Text(NoteRecord note)
    {
        var (title, body) = Parts(note);
        var text = new StringBuilder();
        // Text output always uses CRLF line endings.
        text.Append(title).Append("\r\n").Append(Facts(note)).Append("\r\n");

        foreach (var notice in Notices(note))
        {
            text.Append(notice).Append("\r\n");
        }

        if (body.Length > 0)
        {
            // The body is normalised as well, so line endings mixed in the backup come out the
            // same.
            text.Append("\r\n").Append(body.ReplaceLineEndings("\r\n")).Append("\r\n");
        }

        return text.ToString();
    }

    /// <summary>
    /// The one note or all of them, as a document at the one path it is given: a PDF, a web
    /// page, or plain text. <see cref="WriteEachAsync"/> is what spreads a set across files.
    /// </summary>
    public static Task WriteAsync(
        string path,
        RecordsDocumentFormat format,
        IReadOnlyList<NoteRecord> notes,
        string title,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(notes);

        // Any format other than Pdf or WebPage is written as plain text.
        return format switch
        {
            RecordsDocumentFormat.Pdf => Task.Run(
                () => WritePdf(path, notes, title, cancellationToken), cancellationToken),

            RecordsDocumentFormat.WebPage => WriteNewTextAsync(
                path,
                notes.Count == 1 ? Page(notes[0]) : ListPage(notes, title, cancellationToken),
                cancellationToken),

            _ => WriteNewTextAsync(
                path,
                notes.Count == 1 ? Text(notes[0]) : ListText(notes, title, cancellationToken),
                cancellationToken),
        };
    }

    /// <summary>
    /// The notes, each in its own file named by its title, stamped with when it was last
    /// modified (or, failing that, created). Returns how many were written.
    /// </summary>
    public static async Task<int> WriteEachAsync(
        string folder,
        RecordsDocumentFormat format,
        IReadOnlyList<NoteRecord> notes,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(notes);

        Directory.CreateDirectory(folder);

        var (extension, _) = RecordsTableWriter.FileType(format);
        var names = new ExportNames();
        var written = 0;

        // Each one is the same write the single page makes, staged beside its final name and
        // moved into place once complete.
        foreach (var note in notes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The name is claimed before writing, so two notes with the same title never aim at
            // the same destination within one run.
            var destination = Path.Combine(folder, names.Claim(folder, Title(note) + extension));
            // The staging file sits in the same folder as its final name, so the move stays within
            // one folder.
            var stage = destination + ".valdetec-partial";

            try
            {
                await WriteAsync(
                        stage, format, [note], Title(note), cancellationToken)
                    .ConfigureAwait(false);

                // With overwrite off, a file already at the destination makes this throw, and that
                // stops the whole loop. Files already moved stay where they are.
                File.Move(stage, destination, overwrite: false);
            }
            catch
            {
                ExportFiles.TryDelete(stage);
                throw;
            }

            // The file is stamped only after the move. A note with neither date passes null.
            ExportFiles.Stamp(destination, note.ModifiedAt ?? note.CreatedAt);
            // Only notes that were moved into place are counted; a throw means no count is
            // returned.
            written++;
        }

        return written;
    }

    static bool IsInRecentlyDeleted(NoteRecord note)
        => string.Equals(note.Folder, RecentlyDeleted, StringComparison.OrdinalIgnoreCase);

    static void AppendNotices(StringBuilder html, NoteRecord note)
    {
        foreach (var notice in Notices(note))
        {
            html.Append("<div class=\"note\">").Append(ExportHtml.Encode(notice)).Append("</div>\n");
        }
    }

    static string ListPage(
        IReadOnlyList<NoteRecord> notes,
        string title,
        CancellationToken cancellationToken)
    {
        // On a list page the count of notes stands where a single note's facts would be.
        var html = ExportHtml.Begin(title, SizeFormat.Count(notes.Count, "note"));

        foreach (var note in notes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (note_title, body) = Parts(note);

            html.Append("<div class=\"card\"><h3>")
                .Append(ExportHtml.Encode(note_title))
                .Append("</h3>")
                .Append("<p class=\"meta\">")
                .Append(ExportHtml.Encode(Facts(note)))
                .Append("</p>\n");

            AppendNotices(html, note);

            if (body.Length > 0)
            {
                html.Append("<div class=\"body\">")
                    .Append(ExportHtml.Encode(body))
                    .Append("</div>");
            }

            html.Append("</div>\n");
        }

        return ExportHtml.End(html);
    }

    static string ListText(
        IReadOnlyList<NoteRecord> notes,
        string title,
        CancellationToken cancellationToken)
    {
        var text = new StringBuilder();
        text.Append(title).Append("\r\n")
            .Append(SizeFormat.Count(notes.Count, "note")).Append("\r\n")
            .Append(RecordsTableWriter.SavedLine()).Append("\r\n");

        foreach (var note in notes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A rule of 24 em dashes and a blank line separate each note from the one before.
            text.Append("\r\n").Append(new string('—', 24)).Append("\r\n\r\n").Append(Text(note));
        }

        return text.ToString();
    }

    static async Task WriteNewTextAsync(string path, string text, CancellationToken cancellationToken)
    {
        // CreateNew throws if the path already exists rather than overwriting it.
        await using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);

        // The text is written as UTF-8 without a byte order mark, encoded in memory as a whole
        // before the write.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    static void WritePdf(
        string path,
        IReadOnlyList<NoteRecord> notes,
        string title,
        CancellationToken cancellationToken)
    {
        using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024);

        using var pages = new PdfPages(
            stream,
            title: notes.Count == 1 ? Parts(notes[0]).Title : title,
            languages: PdfPages.LanguagesFor(notes.SelectMany(note => new[] { note.Title, note.Body ?? note.Snippet })));

        pages.NewPage();

        // Only a list gets a heading; a single note's title is already the document title.
        if (notes.Count != 1)
        {
            pages.Paragraph(title, 18, 24, pages.Text, bold: true);
            pages.Paragraph($"{SizeFormat.Count(notes.Count, "note")} · {RecordsTableWriter.SavedLine()}",
                8.5f, 12, pages.Muted);
            pages.Y += 10;
        }

        for (var at = 0; at < notes.Count; at++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var note = notes[at];
            var (note_title, body) = Parts(note);

            // Every note after the first takes a rule above it — unless it is the very top of a
            // page (a note begun just as one ended), where a rule there only reads as a border.
            if (at > 0)
            {
                // Ensure runs before the test so that, where it leaves Y at a fresh page's top,
                // the rule is skipped.
                pages.Ensure(90);

                if (pages.Y > pages.PageTop)
                {
                    // Together with the 14 below, this puts 22 units between the previous note and
                    // the next title, with the rule inside that gap.
                    pages.Y += 8;
                    pages.Canvas.DrawLine(pages.Left, pages.Y, pages.Left + pages.ContentWidth, pages.Y, pages.Rule);
                    pages.Y += 14;
                }
            }

            pages.Paragraph(note_title, 15, 20, pages.Text, bold: true);
            pages.Y += 2;
            pages.Paragraph(Facts(note), 8.5f, 12, pages.Muted);

            foreach (var notice in Notices(note))
            {
                pages.Paragraph(notice, 8.5f, 12, pages.Muted);
            }

            if (body.Length > 0)
            {
                pages.Y += 8;
                pages.Paragraph(body, 10.5f, 15, pages.Text);
            }
        }

        // Close is called explicitly, before the using disposals run.
        pages.Close();
    }
}
