/*
 * Exports one section of a backup into its own folder under an export root and returns an
 * ExportOutcome holding a title, colour, start page link and summary lines. ExportSectionAsync
 * picks the route per section. Some sections call a provider's exporter on the thread pool. Others
 * go through RunPageAsync, which builds that category's page with its services pointed at the
 * folder, runs its export commands and turns each operation added to the shared OperationTracker
 * during the run into a line. RunRecordsAsync wraps RunPageAsync for list categories, and
 * FileListIntro links only files already on disk, so each caller computes it after writing those
 * files.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.ExportAll;
using System.Globalization;
using System.Text;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class BackupSessionViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>One section, written into its own folder: its page, or the kind it offers
    /// when it is a kind with no page of its own.</summary>
    private async Task<ExportOutcome> ExportSectionAsync(ExportSectionId id, ExportAllRequest request, string root,
        IProgress<OperationProgress> progress, OperationTracker steps, CancellationToken cancellationToken)
    {
        string title = SectionTitle(id);
        string folder = Path.Combine(root, SectionFolder(id));
        // The default start page is relative to the export root and uses a forward slash so it
        // works as a link in the generated HTML.
        string start = SectionFolder(id) + "/index.html";
        List<string> lines = new();
        // The folder is created before any provider check, so a section with nothing to save still
        // leaves a folder behind unless a case removes it.
        Directory.CreateDirectory(folder);

        // Saved hands over the same lines list, so each outcome holds whatever was added before
        // the call; cases that need another start page change it with a with expression.
        ExportOutcome Saved() => new(id, title, SectionColor(id), start, lines);
        // The recordings' own page, when one was written, is where the section starts.
        ExportOutcome RecordingsPage(IReadOnlyList<string> pages)
        {
            // When the recordings exporter wrote no page, the section keeps its default index.html
            // start.
            if (pages.Count == 0)
            {
                return Saved();
            }

            lines.Add("A page that plays each recording, with the recordings beside it.");
            // Only the first returned page becomes the start, joined to the section folder by its
            // file name, so a returned path ending in player.html gives SectionFolder(id) +
            // "/player.html".
            return Saved() with { StartPage = SectionFolder(id) + "/" + Path.GetFileName(pages[0]) };
        }

        // A case whose provider is missing breaks out of the switch and reaches the closing "holds
        // none" outcome with no start page; every other path returns from inside its case.
        switch (id)
        {
            case ExportSectionId.Photos:
                if (Provider<IPhotosProvider>() is { } photos)
                {
                    // Each flag is read from the request under this section's id, in the order
                    // PhotoExportOptions takes them.
                    PhotoExportOptions options = new(
                        request.Has(id, "jpg-copies"), request.Has(id, "live-videos"), request.Has(id, "hidden"),
                        request.Has(id, "recently-deleted"), request.Has(id, "kept-copies"));
                    // The token is given both to Task.Run and to the exporter, so cancelling can
                    // stop the work before it starts or while it runs.
                    PhotoExportResult result = await Task.Run(
                        () => PhotoLibraryExporter.ExportAsync(Session, photos, folder, options, progress, cancellationToken),
                        cancellationToken);
                    lines.AddRange(result.Lines);
                    return Saved();
                }

                break;
            case ExportSectionId.Messages:
                if (Provider<IMessagesProvider>() is { } messages)
                {
                    lines.AddRange(await Task.Run(
                        () => MessagesExporter.ExportAsync(Session, messages, folder, request.Has(id, ExportOptionKeys.Attachments),
                            request.Has(id, ExportOptionKeys.TextAndSpreadsheet), progress, cancellationToken),
                        cancellationToken));
                    return Saved();
                }

                break;
            case ExportSectionId.Messengers:
                // Messengers builds its own outcome, so the lines gathered here are not used on
                // this path.
                return await ExportMessengersAsync(request, folder, progress, cancellationToken);
            case ExportSectionId.Contacts:
            {
                // The contacts page runs its four exports in turn: vCard, CSV, Google CSV, then
                // Outlook CSV. If the created page is not a ContactsPageViewModel, none of them
                // run.
                List<string> rows = await RunPageAsync(
                    CategoryId.Contacts, folder, steps, async page =>
                    {
                        if (page is ContactsPageViewModel contacts)
                        {
                            await contacts.EnsureLoadedAsync();
                            await RunAsync(contacts.ExportVCardCommand);
                            await RunAsync(contacts.ExportCsvCommand);
                            await RunAsync(contacts.ExportGoogleCsvCommand);
                            await RunAsync(contacts.ExportOutlookCsvCommand);
                        }
                    }, cancellationToken);
                lines.AddRange(rows);
                // The intro is built only after the page exports ran, so the contact pages link
                // the .vcf and .csv files just written; with help null, no hint paragraph is
                // added.
                if (Provider<IContactsProvider>() is { } people)
                {
                    lines.AddRange(await Task.Run(
                        () => RecordPagesExporter.ContactsAsync(people, folder, request.Has(id, ExportOptionKeys.ContactPhotos),
                            FileListIntro(folder, ".vcf", null), cancellationToken), cancellationToken));
                }

                return Saved();
            }
            case ExportSectionId.Calls:
            case ExportSectionId.Recovered:
            {
                // Calls and Recovered share this path and differ only in the category; both ask
                // for a browsable table page.
                lines.AddRange(await RunRecordsAsync(
                    id == ExportSectionId.Calls ? CategoryId.CallHistory : CategoryId.Recovered,
                    folder, title, steps, tablePage: true, cancellationToken));
                // With no index.html after the run (no rows, or the page was unavailable), the
                // folder is tidied up and the start page cleared so nothing links to a missing
                // page.
                if (!File.Exists(Path.Combine(folder, "index.html")))
                {
                    TryDeleteEmptyFolder(folder);
                    return Saved() with { StartPage = null };
                }

                return Saved();
            }
            case ExportSectionId.Voicemail:
            {
                // Recordings are exported only when the "recordings" option is set; otherwise the
                // table page stands in as the section's page, which is why tablePage is voicemail
                // is null.
                IVoicemailProvider? voicemail = request.Has(id, "recordings") ? Provider<IVoicemailProvider>() : null;
                lines.AddRange(await RunRecordsAsync(CategoryId.Voicemail, folder, title, steps, voicemail is null, cancellationToken));
                if (voicemail is not null)
                {
                    return RecordingsPage(await Task.Run(() => RecordingsExporter.ExportVoicemailAsync(
                        Session, voicemail, folder, progress, cancellationToken), cancellationToken));
                }

                return Saved();
            }
            case ExportSectionId.VoiceMemos:
            {
                // Same rule as voicemail: a recordings page replaces the table page only when the
                // option is set and a provider exists.
                IVoiceMemosProvider? memos = request.Has(id, "recordings") ? Provider<IVoiceMemosProvider>() : null;
                lines.AddRange(await RunRecordsAsync(CategoryId.VoiceMemos, folder, title, steps, memos is null, cancellationToken));
                if (memos is not null)
                {
                    return RecordingsPage(await Task.Run(() => RecordingsExporter.ExportVoiceMemosAsync(
                        Session, memos, folder, progress, cancellationToken), cancellationToken));
                }

                return Saved();
            }
            case ExportSectionId.Notes:
                // Notes ask for no table page; when a notes provider exists, RecordPagesExporter
                // writes the pages instead.
                lines.AddRange(await RunRecordsAsync(CategoryId.Notes, folder, title, steps, tablePage: false, cancellationToken));
                if (Provider<INotesProvider>() is { } notes)
                {
                    lines.AddRange(await Task.Run(() => RecordPagesExporter.NotesAsync(notes, folder, cancellationToken), cancellationToken));
                }

                return Saved();
            case ExportSectionId.Calendar:
            {
                // The calendar page's single ExportCommand runs twice, with "all:ics" and then
                // "all:csv" as its parameter.
                List<string> rows = await RunPageAsync(
                    CategoryId.Calendar, folder, steps, async page =>
                    {
                        if (page is CalendarPageViewModel calendar)
                        {
                            await calendar.EnsureLoadedAsync();
                            await RunAsync(calendar.ExportCommand, "all:ics");
                            await RunAsync(calendar.ExportCommand, "all:csv");
                        }
                    }, cancellationToken);
                // These names are taken after the page's own ics and csv exports but before
                // the agenda page is written into the same folder, so they name only the page's
                // files. When several match, which one FirstOrDefault picks depends on enumeration
                // order.
                string? ics = Directory.EnumerateFiles(folder, "*.ics").Select(Path.GetFileName).FirstOrDefault();
                string? csv = Directory.EnumerateFiles(folder, "*.csv").Select(Path.GetFileName).FirstOrDefault();
                // Only failure lines are kept here, matched without regard to case against the
                // "could not be saved" and "did not finish" wording RunPageAsync produces, because
                // the lines below replace the success lines.
                lines.AddRange(rows.Where(line =>
                    line.Contains("could not", StringComparison.OrdinalIgnoreCase) || line.Contains("did not", StringComparison.OrdinalIgnoreCase)));
                if (Provider<ICalendarProvider>() is { } events)
                {
                    // The intro is built before the agenda page is written, and its hint appears
                    // only when an .ics file is in the folder.
                    string intro = FileListIntro(folder, ".ics",
                        "Open the .ics file to add every event to Outlook, Google Calendar or Apple Calendar.");
                    int count = await Task.Run(
                        () => RecordPagesExporter.CalendarAgendaAsync(events, folder, intro, cancellationToken), cancellationToken);
                    // The event count comes from the agenda exporter but is reported only when the
                    // page's own .ics export left a file to name.
                    if (ics is not null)
                    {
                        lines.Add(SizeFormat.Count(count, "event") + " in " + ics + ", which Outlook, Google Calendar and Apple Calendar import.");
                    }

                    if (csv is not null)
                    {
                        lines.Add("The same events as a spreadsheet, " + csv + ".");
                    }

                    lines.Add("An agenda page listing every event.");
                }
                else
                {
                    // With no calendar provider, no agenda is written, so every line from the page
                    // export is kept.
                    lines.AddRange(rows);
                }

                return Saved();
            }
            case ExportSectionId.Browsers:
            {
                ISafariProvider? browsers = Provider<ISafariProvider>();
                // Bookmarks are written before RunRecordsAsync so the file already exists when
                // that call builds its intro, and the table page links it; with no provider the
                // count is 0.
                int bookmarks = browsers is null ? 0 : await Task.Run(
                    () => RecordPagesExporter.BookmarksAsync(browsers, folder, cancellationToken), cancellationToken);
                lines.AddRange(await RunRecordsAsync(CategoryId.Safari, folder, title, steps, tablePage: true, cancellationToken));
                // The bookmark line is added only when at least one bookmark was written.
                if (bookmarks > 0)
                {
                    lines.Add(SizeFormat.Count(bookmarks, "bookmark") + " in Bookmarks.html, which Chrome, Edge and Firefox import (\"Import bookmarks from an HTML file\").");
                }

                return Saved();
            }
            case ExportSectionId.Health:
                return await ExportHealthAsync(request, folder, steps, progress, cancellationToken);
            case ExportSectionId.MoreData:
            {
                lines.AddRange(await RunPageAsync(
                    CategoryId.MoreData, folder, steps, async page =>
                    {
                        if (page is MoreDataPageViewModel more)
                        {
                            await more.EnsureLoadedAsync();
                            await RunAsync(more.SaveAllCommand);
                        }
                    }, cancellationToken));
                // The start page here comes from StartPageIn over the root and this folder instead
                // of the default index.html.
                return Saved() with { StartPage = StartPageIn(root, folder) };
            }
            case ExportSectionId.Apps:
                lines.AddRange(await Task.Run(() => RecordPagesExporter.AppsAsync(Session.Apps, folder, cancellationToken), cancellationToken));
                return Saved();
            case ExportSectionId.Files:
                return await ExportFilesAsync(folder, progress, cancellationToken);
            case ExportSectionId.DataBundle:
                lines.AddRange(await Task.Run(() => DataBundleExporter.ExportAsync(Session, folder, request.Has(id, ExportOptionKeys.BundlePhotos),
                    progress, cancellationToken), cancellationToken));
                // The data bundle's start link is the folder itself, ending in a slash, not a page
                // inside it.
                return Saved() with { StartPage = SectionFolder(id) + "/" };
        }

        // Reached only when a case broke out for lack of a provider: no start page and a single
        // line.
        return new(id, title, SectionColor(id), null, new[] { "The backup holds none." });
    }

    /// <summary>Opens one category's own page with its folder picks pointed at the export
    /// folder, runs its export commands and hands back a line for each operation they
    /// started.</summary>
    private async Task<List<string>> RunPageAsync(CategoryId category, string folder, OperationTracker steps,
        Func<SessionPageViewModel, Task> run, CancellationToken cancellationToken)
    {
        List<string> lines = new();
        // The first navigation item for the category is used; without services there is nothing to
        // build a page from.
        SessionNavItemViewModel? item = _services is null ? null : CategoryNav.FirstOrDefault(available => available.Category == category);
        // An unknown or unavailable category yields an empty list, and the run callback is never
        // called, so callers add no lines of their own either.
        if (_services is null || item is null || item.Availability != CategoryAvailability.Available)
        {
            return lines;
        }

        Directory.CreateDirectory(folder);
        // The copy sends operations to the shared tracker, answers every folder pick with the
        // export folder without prompting, leaves no save-file picker, and makes toasts and
        // reveal-in-explorer do nothing during the batch.
        SessionServices services = _services with
        {
            Operations = steps,
            PickFolder = () => Task.FromResult<string?>(folder),
            PickSaveFile = null,
            ShowToast = (_, _) => { },
            RevealInExplorer = _ => Task.CompletedTask
        };
        // Only operations added after this count are reported: with 5 already tracked and 2
        // started by the page, Skip(5) yields those 2.
        int before = steps.Operations.Count;
        SessionPageViewModel page = CreatePage(item, services);
        // The page is disposed even when the callback throws; the exception still reaches the
        // caller.
        try
        {
            await run(page);
        }
        finally
        {
            await DisposePageAsync(page);
        }

        // Cancellation is checked after disposal, so a cancelled run throws here instead of
        // reporting lines.
        cancellationToken.ThrowIfCancellationRequested();
        foreach (OperationHandle operation in steps.Operations.Skip(before))
        {
            // A completed operation gives its Summary, or "Title: saved." when it has none; a
            // failed one gives "Title could not be saved: " and its Summary; anything else "Title
            // did not finish.".
            lines.Add(operation is { IsCompleted: true } ? operation.Summary ?? operation.Title + ": saved."
                : operation is { IsFailed: true } ? operation.Title + " could not be saved: " + operation.Summary
                : operation.Title + " did not finish.");
        }

        return lines;
    }

    /// <summary>A category that a user reads as a list - calls, voice recordings,
    /// notes, history. Saves its spreadsheet and its extra files; where asked it
    /// also lays the rows out as web pages beside the spreadsheet, so the folder
    /// opens in a browser.</summary>
    private async Task<List<string>> RunRecordsAsync(CategoryId category, string folder, string title,
        OperationTracker steps, bool tablePage, CancellationToken cancellationToken)
    {
        // none is set inside the callback but added after RunPageAsync returns, so these lines
        // always follow the operation lines.
        List<string>? none = null;
        List<string> lines = await RunPageAsync(
            category, folder, steps, async page =>
            {
                if (page is RecordsPageViewModel records)
                {
                    await records.EnsureLoadedAsync();
                    // The CSV and extra-file exports run before the table page, so FileListIntro
                    // links their files.
                    await RunAsync(records.ExportCsvCommand);
                    await RunAsync(records.ExportExtraCommand);
                    // With zero rows no table page is written even if asked for; with rows and
                    // tablePage false, none stays null and only operation lines are returned.
                    if (records.Rows.Count == 0)
                    {
                        none = new List<string> { "The backup holds none." };
                    }
                    else if (tablePage)
                    {
                        // The single breadcrumb links back to the export root's index one level
                        // up.
                        await WriteTablePageAsync(records, folder, title, new (string, string)[] { ("Everything", "../index.html") },
                            FileListIntro(folder, ".csv", null), cancellationToken);
                        none = new List<string> { "A page listing every row, to read in a browser." };
                    }
                }
            }, cancellationToken);
        if (none is not null)
        {
            lines.AddRange(none);
        }

        return lines;
    }

    /// <summary>Lays one list's rows out as web pages, in the background.</summary>
    private static Task WriteTablePageAsync(RecordsPageViewModel records, string folder, string title,
        IReadOnlyList<(string Label, string Href)> crumbs, string introHtml, CancellationToken cancellationToken)
    {
        // Headers and cell texts are copied into plain lists here, so the background task reads
        // only these copies.
        string[] headers = records.Columns.Select(column => column.Header).ToArray();
        List<IReadOnlyList<string>> rows = records.Rows
            .Select(row => (IReadOnlyList<string>)new List<string>(row.Cells.Select(cell => cell.Text))).ToList();
        return Task.Run(
            () => ExportHtml.WriteTablePagesAsync(folder, title, SizeFormat.Count(rows.Count, "row")
                + ". The spreadsheet beside this page holds the same rows.",
                crumbs, headers, rows, introHtml, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: a name is an own page if it is index.html, or starts with
    /// "page-" and ends with ".html", ignoring case, so "Page-2.HTML" counts and "page.html" does
    /// not.
    /// </summary>
    private static bool IsOwnPage(string name) => name.Equals("index.html", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("page-", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".html", StringComparison.OrdinalIgnoreCase);

    /// <summary>"Files: a.csv · b.csv" - links to the files in the folder other than its own
    /// pages, with a hint when one of them has the given extension. Empty when there are none.</summary>
    private static string FileListIntro(string folder, string extension, string? help)
    {
        // A missing folder gives no files. Own pages and .valdetec-partial files are left out, and
        // the rest are sorted by name, ignoring case, in the current culture.
        string[] files = Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>()
                .Where(name => !IsOwnPage(name) && !name.EndsWith(".valdetec-partial", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.CurrentCultureIgnoreCase).ToArray()
            : [];
        // Callers insert the result as-is, so an empty string leaves out the paragraph entirely.
        if (files.Length == 0)
        {
            return string.Empty;
        }

        StringBuilder intro = new("<p>Files: ");
        // Each name is encoded once for the href and once for the link text, and the links are
        // joined with " · ".
        intro.AppendJoin(" · ", files.Select(name => "<a href=\"" + ExportHtml.Href(name) + "\">" + ExportHtml.Encode(name) + "</a>"));
        intro.Append("</p>\n");
        // The hint needs both a help text and a matching file; for ".ics", a folder holding
        // Calendar.ics shows it.
        if (help is not null && files.Any(name => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
        {
            intro.Append("<p class=\"sub\">").Append(ExportHtml.Encode(help)).Append("</p>\n");
        }

        return intro.ToString();
    }

    /// <summary>Health, through its own page, and an index page with a tile for each part
    /// that was saved.</summary>
    private async Task<ExportOutcome> ExportHealthAsync(ExportAllRequest request, string folder,
        OperationTracker steps, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        // parts and lines are filled by the inner ExportHealthAsync overload, which receives them
        // along with the three subfolder paths.
        List<string> lines = new();
        List<(string Title, string Href, string Stat)> parts = new();
        string days = Path.Combine(folder, "Daily totals"), records = Path.Combine(folder, "Health records"), data = Path.Combine(folder, "Health data");

        lines.AddRange(await RunPageAsync(
            CategoryId.Health, folder, steps, page => ExportHealthAsync(page, request, Provider<IHealthProvider>, progress,
                folder, data, days, records, parts, lines, cancellationToken), cancellationToken));

        // The index is built only after the page run, so it shows one tile per part that run
        // added.
        StringBuilder page = ExportHtml.Begin("Health", "Everything exported from the Health app.", new (string, string)[] { ("Everything", "../index.html") });
        page.Append("<div class=\"tiles\">\n");
        foreach ((string title, string href, string stat) in parts)
        {
            ExportHtml.Tile(page, ExportHtml.Href(href), SectionColor(ExportSectionId.Health), title, stat);
        }

        page.Append("</div>\n");
        // The index is written even with no parts, so the fixed start page below always has a file
        // behind it.
        if (parts.Count == 0)
        {
            page.Append("<p class=\"sub\">Nothing was chosen or found to save.</p>\n");
        }

        await ExportHtml.WriteAsync(Path.Combine(folder, "index.html"), ExportHtml.End(page), cancellationToken);
        // The start page is fixed to Health/index.html and not built from SectionFolder.
        return new(ExportSectionId.Health, SectionTitle(ExportSectionId.Health),
            SectionColor(ExportSectionId.Health), "Health/index.html", lines);
    }

    /// <summary>Saves one records page's rows into the given folder: a spreadsheet named
    /// after the folder and the web pages laying the same rows out.</summary>
    private static Task SaveRecordsHereAsync(RecordsPageViewModel records, string folder, CancellationToken cancellationToken)
    {
        // As in WriteTablePageAsync, rows and the title are copied before Task.Run, so the
        // background work does not touch the page.
        string[] headers = records.Columns.Select(column => column.Header).ToArray();
        List<IReadOnlyList<string>> rows = records.Rows
            .Select(row => (IReadOnlyList<string>)new List<string>(row.Cells.Select(cell => cell.Text))).ToList();
        string title = records.Title;
        return Task.Run(
            async () =>
            {
                // The spreadsheet takes the folder's own name through SafeName and is written
                // first, so the FileListIntro call in the next statement finds and links it.
                await CsvWriter.WriteAsync(Path.Combine(folder, ExportFiles.SafeName(Path.GetFileName(folder)) + ".csv"),
                    headers, rows, cancellationToken).ConfigureAwait(false);
                await ExportHtml.WriteTablePagesAsync(folder, Path.GetFileName(folder),
                    SizeFormat.Count(rows.Count, "row") + " from " + title + ". The spreadsheet beside this page holds the same rows.",
                    new (string, string)[] { ("Everything", "../../index.html"), (title, "../index.html") }, headers, rows,
                    FileListIntro(folder, ".csv", null), cancellationToken).ConfigureAwait(false);
            }, cancellationToken);
    }
}
