using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using System.Globalization;
using System.Text;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// The pages of the records the other exporters did not take already — the built-in apps'
/// items: the notes, the contacts, the bookmarks, the calendars and the apps.
/// </summary>
/// <remarks>
/// <para>A record is a sentence, which is all a backup stores of it. So the page does not invent
/// anything it was not given: a note is its title, when it was kept and the words in it, a
/// contact is the name, the numbers and the photograph, and every field either appears or
/// simply is not there.</para>
/// <para>A contact's photograph is embedded in the page, as a data address: a folder of
/// contacts is a folder of people, and each page has to show its own.</para>
/// </remarks>
internal static class RecordPagesExporter
{
    /// <summary>The notes, one page each, grouped by folder with the latest first, and an index page.</summary>
    public static async Task<IReadOnlyList<string>> NotesAsync(
        INotesProvider provider, string folder, CancellationToken cancellationToken)
    {
        var notes = await CatalogTask.Run(
            token => provider.ListAsync(token), cancellationToken).ConfigureAwait(false);
        var names = new ExportNames();
        StringBuilder html = ExportHtml.Begin("Notes",
            SizeFormat.Count(notes.Count, "note") + ".",
            [("Everything", "../index.html")]);
        int written = 0;
        int folders = 0;

        // Notes with a blank folder join any real folder named "Notes". Grouping is case-sensitive
        // while sorting is not, so "Work" and "work" are two groups that sort side by side.
        foreach (var group in notes
            .GroupBy(note => string.IsNullOrWhiteSpace(note.Folder) ? "Notes" : note.Folder)
            .OrderBy(item => item.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            folders++;
            string folderName = group.Key;
            html.Append("<h2>").Append(ExportHtml.Encode(folderName)).Append(" <span class=\"sub\">")
                .Append(group.Count()).Append("</span></h2>\n")
                .Append(RecordsTableWriter.Begin("Title", "Modified"));
            // A note with neither date counts as MinValue and so comes last.
            foreach (var note in group.OrderByDescending(item => item.ModifiedAt ?? item.CreatedAt ?? DateTimeOffset.MinValue))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string title = string.IsNullOrWhiteSpace(note.Title) ? "Untitled note" : note.Title;
                // A single ExportNames serves every folder because all note pages land in the same
                // directory. Two notes with the same title in different folders still get separate
                // files.
                string page = names.Claim(folder, title + ".html");
                // Modified falls back to the creation time. With neither, the cell is empty and
                // the subtitle is the folder name alone.
                string modified = (note.ModifiedAt ?? note.CreatedAt) is { } changed
                    ? changed.ToLocalTime().ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture)
                    : string.Empty;
                var body = ExportHtml.Begin(title,
                    modified.Length > 0 ? folderName + " · " + modified : folderName,
                    [("Notes", "index.html")]);
                body.Append("<div class=\"note-body\"><pre>").Append(ExportHtml.Encode(string.IsNullOrEmpty(note.Body) ? note.Snippet : note.Body)).Append("</pre></div>\n");
                body.Append(RecordsTableWriter.FooterLine()).Append('\n');
                // Each page is written before its index row, and the index is written only after
                // all pages. A cancelled run therefore leaves pages with no index.
                await ExportHtml.WriteAsync(Path.Combine(folder, page), ExportHtml.End(body), cancellationToken).ConfigureAwait(false);
                html.Append(RecordsTableWriter.Row(new[]
                {
                    ExportHtml.Link(title, page),
                    modified
                }));
                written++;
            }
            html.Append(RecordsTableWriter.End());
        }
        await ExportHtml.WriteAsync(Path.Combine(folder, "index.html"), ExportHtml.End(html), cancellationToken).ConfigureAwait(false);
        return [SizeFormat.Count(written, "note") + ", with the notes as pages in " + SizeFormat.Count(folders, "folder") + "."];
    }

    /// <summary>
    /// The address book as one page, sorted by name, each person with the photograph the backup
    /// kept for them.
    /// </summary>
    /// <remarks>
    /// <para>With <paramref name="savePhotos"/> the photographs go out as their own files under
    /// <c>Pictures</c>; otherwise they are embedded in the page.</para>
    /// </remarks>
    /// <returns>The people written (none when there were none), as the sentences the run reports.</returns>
    public static async Task<IReadOnlyList<string>> ContactsAsync(
        IContactsProvider provider, string folder, bool savePhotos, string introHtml,
        CancellationToken cancellationToken)
    {
        var contacts = await CatalogTask.Run(
            token => provider.ListAsync(token), cancellationToken).ConfigureAwait(false);
        // With no contacts there is no page and no sentence. The notes export, by contrast, writes
        // an index even when it is empty.
        if (contacts.Count == 0)
            return [];

        string pictures = Path.Combine(folder, "Pictures");
        var names = new ExportNames();
        var html = ExportHtml.Begin("Address book",
            SizeFormat.Count(contacts.Count, "contact") + ("\n" + introHtml).TrimEnd() + ". " + RecordsTableWriter.SavedLine(), null);
        html.Append("<div class=\"people\">\n");

        foreach (var contact in contacts.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? source = null;
            try
            {
                var bytes = await CatalogTask.Run(
                    token => provider.GetPhotoAsync(contact.PhotoRecordId, token), cancellationToken).ConfigureAwait(false);
                // Only JPEG, PNG and GIF go out. PictureExtension also recognizes HEIC, but such a
                // photograph is neither saved nor embedded here, so that person gets initials, as
                // does a photo with no bytes or no known signature.
                if (bytes is { Length: > 0 } && PictureExtension(bytes) is ".jpg" or ".png" or ".gif")
                {
                    // PictureExtension is read again here. The check above has already proved it
                    // is one of the three formats.
                    var extension = PictureExtension(bytes)!;
                    if (savePhotos)
                    {
                        // The Pictures folder is made only once a photo is actually saved, so an
                        // address book without photos leaves no empty folder.
                        Directory.CreateDirectory(pictures);
                        var file = names.Claim(pictures, contact.DisplayName + extension);
                        source = ExportHtml.Href("Pictures/" + file);
                        // Only BackupException is caught below, so a failed write to disk ends the
                        // whole export instead of dropping one photo.
                        await File.WriteAllBytesAsync(Path.Combine(pictures, file), bytes, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        var mediaType = extension switch
                        {
                            ".png" => "image/png",
                            ".gif" => "image/gif",
                            _ => "image/jpeg"
                        };
                        // Base64 turns every 3 bytes into 4 characters, so a 30,000-byte photo
                        // adds 40,000 characters to the page, and the whole address book is this
                        // one file.
                        source = "data:" + mediaType + ";base64," + Convert.ToBase64String(bytes);
                    }
                }
            }
            catch (BackupException)
            {
                source = null;   // a lost image is the same as none, not a failed export
            }

            AppendPerson(html, contact, source);
        }
        html.Append("</div>\n");
        html.Append(RecordsTableWriter.FooterLine()).Append('\n');
        await ExportHtml.WriteAsync(Path.Combine(folder, "index.html"), ExportHtml.End(html), cancellationToken).ConfigureAwait(false);

        var extra = savePhotos ? " and its photographs in Pictures." : ".";
        return [SizeFormat.Count(contacts.Count, "contact") + " as a page" + extra];
    }

    /// <summary>One address book page for the given contacts, with each photograph embedded in it.</summary>
    public static async Task AddressBookPageAsync(
        IContactsProvider provider, IReadOnlyList<Valdetec.Core.Categories.Contact> contacts, string title, string path,
        CancellationToken cancellationToken)
    {
        // Unlike ContactsAsync, this keeps the caller's order, always embeds, adds no footer, and
        // writes a page even for an empty list.
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(contacts);
        var html = ExportHtml.Begin(title, SizeFormat.Count(contacts.Count, "contact") + ". " + RecordsTableWriter.SavedLine(), null);
        html.Append("<div class=\"people\">\n");

        foreach (var contact in contacts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? source = null;
            try
            {
                var bytes = await CatalogTask.Run(
                    token => provider.GetPhotoAsync(contact.PhotoRecordId, token), cancellationToken).ConfigureAwait(false);
                if (bytes is { Length: > 0 } && PictureExtension(bytes) is ".jpg" or ".png" or ".gif")
                {
                    var mediaType = PictureExtension(bytes) switch
                    {
                        ".png" => "image/png",
                        ".gif" => "image/gif",
                        _ => "image/jpeg"
                    };
                    source = "data:" + mediaType + ";base64," + Convert.ToBase64String(bytes);
                }
            }
            catch (BackupException)
            {
                source = null;
            }
            AppendPerson(html, contact, source);
        }
        html.Append("</div>\n");
        await ExportHtml.WriteAsync(path, ExportHtml.End(html), cancellationToken).ConfigureAwait(false);
    }

    private static void AppendPerson(StringBuilder html, Valdetec.Core.Categories.Contact contact, string? pictureSource)
    {
        html.Append("<div class=\"person\">");
        if (pictureSource is not null)
        {
            // The source is appended without encoding. It is either a base64 data address or the
            // output of ExportHtml.Href.
            html.Append("<img loading=\"lazy\" alt=\"\" src=\"").Append(pictureSource).Append("\">");
        }
        else
        {
            html.Append("<div class=\"initials\">").Append(ExportHtml.Encode(AvatarInitials.From(contact.DisplayName))).Append("</div>");
        }
        html.Append("<div><b>").Append(ExportHtml.Encode(contact.DisplayName)).Append("</b>");

        // The comparison with the display name is ordinal, so a nickname that differs only in case
        // is still shown.
        if (contact.Nickname is { Length: > 0 } nickname && !nickname.Equals(contact.DisplayName, StringComparison.Ordinal))
        {
            html.Append("<span>").Append(ExportHtml.Encode("Nickname: " + nickname)).Append("</span>");
        }
        // Blank parts are dropped. A job title "Engineer", a department "Sales" and no
        // organization give "Engineer, Sales".
        var role = string.Join(", ", new[] { contact.JobTitle, contact.Department, contact.Organization }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
        // When the role equals the display name, for example when only Organization is set and it
        // is also the name, the line is skipped so the name is not repeated.
        if (role.Length > 0 && !role.Equals(contact.DisplayName, StringComparison.Ordinal))
        {
            html.Append("<span>").Append(ExportHtml.Encode(role)).Append("</span>");
        }
        foreach (var phone in contact.Phones)
        {
            html.Append("<span>").Append(ExportHtml.Encode(Label(phone.Label, Valdetec.Core.Categories.PhoneNumberDisplay.Format(phone.Value)))).Append("</span>");
        }
        foreach (var email in contact.Emails)
        {
            html.Append("<span>").Append(ExportHtml.Encode(Label(email.Label, email.Value))).Append("</span>");
        }
        if (contact.Birthday is { } birthday)
        {
            html.Append("<span>").Append(ExportHtml.Encode("Birthday: " + birthday.ToString("D", CultureInfo.CurrentCulture))).Append("</span>");
        }
        if (contact.Note is { Length: > 0 } text)
        {
            html.Append("<span>").Append(ExportHtml.Encode(text)).Append("</span>");
        }
        html.Append("</div></div>\n");
    }

    /// <summary>
    /// A blank label gives the bare value, with no leading ": ".
    /// </summary>
    private static string Label(string? label, string value) =>
        string.IsNullOrWhiteSpace(label) ? value : label + ": " + value;

    /// <summary>The image's extension from its signature, or null for anything else.</summary>
    internal static string? PictureExtension(byte[] bytes)
    {
        // A JPEG signature needs 3 bytes, PNG and GIF need 4, and HEIC needs 11. Shorter input
        // cannot match and yields null.
        if (bytes is null || bytes.Length < 3)
            return null;
        if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            return ".jpg";
        if (bytes.Length >= 4 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            return ".png";
        if (bytes.Length >= 4 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38)
            return ".gif";
        // HEIC/HEIF: "ftyp" at 4, then a brand starting "hei".
        if (bytes.Length >= 11 && bytes[4] == 0x66 && bytes[5] == 0x74 && bytes[6] == 0x79 && bytes[7] == 0x70
            && bytes[8] == 0x68 && bytes[9] == 0x65 && bytes[10] == 0x69)
            return ".heic";
        // Any other format, and any mismatch at one of the signature bytes, gives null.
        return null;
    }

    /// <summary>
    /// The Safari bookmarks and Reading List that open a web page, on one page grouped by their
    /// folder, and one spreadsheet.
    /// </summary>
    /// <returns>The bookmarks written.</returns>
    public static async Task<int> BookmarksAsync(
        ISafariProvider provider, string folder, CancellationToken cancellationToken)
    {
        var records = await CatalogTask.Run(
            token => provider.ListAsync(token), cancellationToken).ConfigureAwait(false);

        // A record with nowhere to send you (the folders a browser keeps among its bookmarks)
        // is left out: only web addresses are written.
        SafariBookmark[] links = [.. records.Where(record =>
            record.Kind is SafariRecordKind.Bookmark or SafariRecordKind.ReadingList
            && Uri.TryCreate(record.Url, UriKind.Absolute, out var address)
            && (address.Scheme == "http" || address.Scheme == "https"))];

        StringBuilder html = ExportHtml.Begin("Safari",
            SizeFormat.Count(links.Length, "bookmark") + " from Safari and its Reading List. " + RecordsTableWriter.MisplacedLine(), null);
        // Groups keep the order in which they first appear in the backup. Reading List items form
        // one group whatever their folder.
        foreach (var group in links.GroupBy(record => record.Kind == SafariRecordKind.ReadingList
                     ? "Reading List"
                     : string.IsNullOrWhiteSpace(record.Folder) ? "Bookmarks" : record.Folder))
        {
            html.Append("<h2>").Append(ExportHtml.Encode(group.Key)).Append(" <span class=\"sub\">")
                .Append(group.Count()).Append("</span></h2>\n")
                .Append(RecordsTableWriter.Begin("Title", "Browser"));
            foreach (var record in group)
            {
                html.Append(RecordsTableWriter.Row(new[]
                {
                    ExportHtml.Link(string.IsNullOrWhiteSpace(record.Title) ? record.Url : record.Title, record.Url),
                    ExportHtml.Encode(record.Browser)
                }));
            }
            html.Append(RecordsTableWriter.End());
        }
        html.Append(RecordsTableWriter.FooterLine()).Append('\n');
        await ExportHtml.WriteAsync(Path.Combine(folder, "Bookmarks.html"), ExportHtml.End(html), cancellationToken).ConfigureAwait(false);

        // The spreadsheet lists every link in backup order, ungrouped, with the visits and the
        // last visit the page leaves out.
        var rows = new List<IReadOnlyList<string>>(links.Length);
        foreach (var record in links)
        {
            cancellationToken.ThrowIfCancellationRequested();
            rows.Add(new[]
            {
                record.Kind == SafariRecordKind.ReadingList ? "Reading List" : "Bookmark",
                record.Title, record.Url, record.Folder,
                record.VisitCount is { } visits ? visits.ToString(CultureInfo.CurrentCulture) : string.Empty,
                record.VisitedAt is { } last ? last.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : string.Empty,
                record.Browser,
            });
        }
        await CsvWriter.WriteAsync(Path.Combine(folder, "Safari.csv"),
            new[] { "Kind", "Title", "Address", "Folder", "Visits", "Last visited", "Browser" },
            rows, cancellationToken).ConfigureAwait(false);
        return links.Length;
    }

    /// <summary>
    /// One event per row, in time order, with the calendar it is in as its own column — the
    /// order it is read in is the order a calendar is.
    /// </summary>
    /// <returns>The events written.</returns>
    public static async Task<int> CalendarAgendaAsync(
        ICalendarProvider provider, string folder, string introHtml, CancellationToken cancellationToken)
    {
        var records = await CatalogTask.Run(
            token => provider.ListAsync(token), cancellationToken).ConfigureAwait(false);
        // OrderBy is stable, so events with the same start keep their backup order. Events with no
        // start sort first and show "—".
        var ordered = records.OrderBy(item => item.Start ?? DateTimeOffset.MinValue).ToArray();
        var headers = new[] { "Starts", "Ends", "Title", "Calendar", "Location", "Repeats", "Notes" };

        // An all-day start is not moved to local time, because it stands for a date and
        // ToLocalTime could turn its midnight into the evening before. Timed events show local
        // date and time, and their end shows only the time. Notes are cut at 300 characters plus
        // an ellipsis, so a 450-character note becomes 301. The same rows feed both the page and
        // the spreadsheet.
        var rows = ordered.Select(item => (IReadOnlyList<string>)new[]
        {
            item.Start is { } start
                ? item.AllDay ? start.ToString("D", CultureInfo.CurrentCulture) : start.ToLocalTime().ToString("f", CultureInfo.CurrentCulture)
                : "—",
            item.End is { } end && !item.AllDay
                ? end.ToLocalTime().ToString("t", CultureInfo.CurrentCulture)
                : item.AllDay ? "All day" : string.Empty,
            item.Title, item.CalendarName, item.Location ?? string.Empty, item.Recurrence ?? string.Empty,
            item.Notes is { Length: > 300 } notes ? notes[..300] + "…" : item.Notes ?? string.Empty
        }).ToArray();

        StringBuilder html = ExportHtml.Begin("Calendar",
            SizeFormat.Count(ordered.Length, "event") + ("\n" + introHtml).TrimEnd() + ". " + RecordsTableWriter.MisplacedLine(), null);
        html.Append(RecordsTableWriter.Begin(headers));
        foreach (var row in rows)
        {
            // The rows are plain text shared with the spreadsheet, so they are encoded only here,
            // for the page.
            html.Append(RecordsTableWriter.Row([.. row.Select(cell => ExportHtml.Encode(cell))]));
        }
        html.Append(RecordsTableWriter.End());
        html.Append(RecordsTableWriter.FooterLine()).Append('\n');
        await ExportHtml.WriteAsync(Path.Combine(folder, "index.html"), ExportHtml.End(html), cancellationToken).ConfigureAwait(false);

        await CsvWriter.WriteAsync(Path.Combine(folder, "Calendar.csv"),
            headers, rows, cancellationToken).ConfigureAwait(false);
        return ordered.Length;
    }

    /// <summary>The apps list as a page and a spreadsheet: the name, the version, the identifier and the icon.</summary>
    /// <remarks>
    /// <para>It is the backup's table of contents — which applications were using it.</para>
    /// </remarks>
    public static async Task<IReadOnlyList<string>> AppsAsync(
        InstalledAppCatalog apps, string folder, CancellationToken cancellationToken)
    {
        string icons = Path.Combine(folder, "Icons");

        // Several apps can ship a PNG with the same name ("icon.png"), and two files in one
        // folder cannot share a name; the rest are renamed the way every other export renames
        // a colliding title, so a row's icon is always its own file.
        var names = new ExportNames();
        // Names sort by the current culture, and the dates elsewhere are formatted with it too, so
        // the output depends on the machine running the export.
        var ordered = apps.Apps.OrderBy(app => app.Label, StringComparer.CurrentCultureIgnoreCase).ToArray();

        var html = ExportHtml.Begin("Apps",
            SizeFormat.Count(ordered.Length, "app") + " the backup lists. Each app's own data is under the other folders, and in full under \"All files\" when that was exported.",
            [("Everything", "../index.html")]);
        html.Append("<div class=\"people\">\n");

        var rows = new List<IReadOnlyList<string>>(ordered.Length);
        foreach (var app in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? icon = null;
            // Any recognized signature, HEIC included, is saved as the icon. An app without one
            // shows initials instead.
            if (app.HasIcon && PictureExtension(app.IconBytes.ToArray()) is { } extension)
            {
                Directory.CreateDirectory(icons);
                icon = names.Claim(icons, app.Label + extension);
                await ExportFiles.WriteBytesAsync(Path.Combine(icons, icon), app.IconBytes, default(DateTimeOffset?), cancellationToken).ConfigureAwait(false);
            }

            // The short version wins. When neither version is recorded, the spreadsheet cell is
            // empty and the page says so.
            var version = app.ShortVersion ?? app.Version ?? string.Empty;
            html.Append("<div class=\"person\">");
            html.Append(icon is null
                ? "<div class=\"initials\">" + ExportHtml.Encode(AvatarInitials.From(app.Label)) + "</div>"
                : "<img loading=\"lazy\" alt=\"\" style=\"border-radius:22%\" src=\"" + ExportHtml.Href("Icons/" + icon) + "\">");
            html.Append("<div><b>").Append(ExportHtml.Encode(app.Label)).Append("</b>")
                .Append("<span>").Append(ExportHtml.Encode(version.Length > 0 ? "Version " + version : "Version not recorded")).Append("</span>")
                .Append("<span>").Append(ExportHtml.Encode(app.BundleId)).Append("</span></div></div>\n");

            rows.Add(new[] { app.Label, version, app.BundleId });
        }
        html.Append("</div>\n");
        await ExportHtml.WriteAsync(Path.Combine(folder, "index.html"), ExportHtml.End(html), cancellationToken).ConfigureAwait(false);
        await CsvWriter.WriteAsync(Path.Combine(folder, "Apps.csv"),
            new[] { "App", "Version", "Identifier" }, rows, cancellationToken).ConfigureAwait(false);
        return [SizeFormat.Count(ordered.Length, "app") + " with " + (ordered.Length == 1 ? "its icon" : "their icons") + ", as a page and a spreadsheet (Apps.csv)."];
    }
}
