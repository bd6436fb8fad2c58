using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Activity;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using SkiaSharp;
using Valdetec.Core.Messaging;
using Valdetec.Core.Search;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The whole of one analysed backup, and what the window shows of it: a left
/// rail of pages; one page at a time on the right.
/// </summary>
public sealed partial class BackupSessionViewModel : ViewModelBase, IAsyncDisposable
{
    private static async Task WriteChartsPageAsync(string folder, CancellationToken cancellationToken)
    {
        // Only PNG files count as charts. They are sorted case-insensitively in the current
        // culture, so the page lists them in reading order.
        string[] charts = Directory.EnumerateFiles(folder, "*.png").Select(Path.GetFileName)
            .OfType<string>().OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // The breadcrumb paths assume this folder sits one level below Health and two below the
        // export's top.
        StringBuilder body = ExportHtml.Begin("Health charts", SizeFormat.Count(charts.Length, "chart")
            + ", each with a spreadsheet of the numbers it draws.", [("Everything", "../../index.html"), ("Health", "../index.html")]);
        foreach (string chart in charts)
        {
            string name = Path.GetFileNameWithoutExtension(chart);
            // The name is HTML-encoded for the heading and alt text, while the file name goes
            // through Href because it is used as a URL.
            body.Append("<div class=\"card\"><h3>").Append(ExportHtml.Encode(name)).Append("</h3>")
                .Append("<img loading=\"lazy\" style=\"max-width:100%;height:auto\" alt=\"").Append(ExportHtml.Encode(name))
                .Append("\" src=\"").Append(ExportHtml.Href(chart)).Append("\">");
            // The numbers link appears only when a CSV with the chart's name sits beside it.
            if (File.Exists(Path.Combine(folder, name + ".csv")))
            {
                body.Append("<p class=\"meta\"><a href=\"").Append(ExportHtml.Href(name + ".csv")).Append("\">The numbers (")
                    .Append(ExportHtml.Encode(name)).Append(".csv)</a></p>");
            }
            body.Append("</div>\n");
        }
        await ExportHtml.WriteAsync(Path.Combine(folder, "index.html"), ExportHtml.End(body), cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<ExportOutcome> ExportFilesAsync(
        string folder, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        // Starts at the catalog root, so the whole backup is saved, hidden files included. A name
        // clash renames the new file and leaves the existing one.
        ExtractionRequest request = new(
            [Session.Catalog.Root.Id], folder, CollisionPolicy.RenameNew, SymlinkPolicy.RecreateInsideBackup,
            Layout: ExtractionLayout.Nested);
        // With no byte total the fraction is null rather than a division by zero. For example, 250
        // of 1000 bytes reports 0.25.
        DirectProgress<ExtractionProgress> step = new(detail => progress.Report(new OperationProgress(
            detail.TotalBytes > 0 ? (double)detail.BytesDone / detail.TotalBytes : null,
            null, detail.CurrentName, detail.FilesDone, detail.TotalFiles, 0, 0, false)));
        // The extraction runs on the thread pool. Awaiting with ConfigureAwait(true) brings the
        // CSV writing and the outcome back to the captured context.
        ExtractionReport report = await Task.Run(
            () => Session.Extraction.ExtractAsync(request, step, cancellationToken), cancellationToken).ConfigureAwait(true);
        // A full drive fails the whole export rather than returning a partial outcome.
        if (report.DestinationFull)
        {
            throw new IOException("The drive ran out of room while saving all files.");
        }
        List<string> lines = [SizeFormat.Count(report.Written, "file") + " (" + SizeFormat.Bytes(report.BytesWritten)
            + "), each read back and checked, in a folder for each app and area of the iPhone."];
        // "Not saved.csv" is written only when something failed, so a clean export has no such
        // file.
        if (report.Problems.Count > 0)
        {
            await CsvWriter.WriteAsync(Path.Combine(folder, "Not saved.csv"), ["Area", "Path", "Why"],
                report.Problems.Select(problem => (IReadOnlyList<string>)new[] { problem.Domain, problem.RelativePath, problem.Message }),
                cancellationToken).ConfigureAwait(true);
            lines.Add(SizeFormat.Count(report.Problems.Count, "file") + " could not be saved; \"Not saved.csv\" names each.");
        }
        return new ExportOutcome(ExportSectionId.Files, SectionTitle(ExportSectionId.Files), SectionColor(ExportSectionId.Files),
            SectionFolder(ExportSectionId.Files) + "/", lines, false);
    }

    /// <summary>The start page of a folder, relative to another: the folder's
    /// own, or — for a folder whose start page sits one level down — the
    /// first of those.</summary>
    private static string? StartPageIn(string relativeTo, string folder)
    {
        // The folder's own index.html wins. Otherwise the first subfolder holding one is used, and
        // "first" follows the file system's enumeration order, which is not sorted. A missing
        // folder gives null.
        string? page = File.Exists(Path.Combine(folder, "index.html"))
            ? Path.Combine(folder, "index.html")
            : !Directory.Exists(folder) ? null
            : Directory.EnumerateDirectories(folder).Select(sub => Path.Combine(sub, "index.html")).FirstOrDefault(File.Exists);
        // Forward slashes keep the result usable as an href on Windows too.
        return page is null ? null : Path.GetRelativePath(relativeTo, page).Replace('\\', '/');
    }

    /// <summary>
    /// Takes a '/'-separated relative path, as used in hrefs, and converts it for the platform
    /// before checking. Null always gives false.
    /// </summary>
    private static bool Exists(string root, string? relative) =>
        relative is not null && (File.Exists(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)))
            || Directory.Exists(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))));

    /// <summary>Removes a folder when it exists and holds nothing.</summary>
    private static void TryDeleteEmptyFolder(string folder)
    {
        try
        {
            // Only an empty folder is removed. A file appearing in between makes Delete throw, and
            // that is caught below.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // leaving an empty folder is not worth failing an export.
        }
    }

    /// <summary>
    /// A page that is both async and plain disposable is disposed once, through DisposeAsync.
    /// </summary>
    private static async Task DisposePageAsync(SessionPageViewModel page)
    {
        if (page is IAsyncDisposable asyncPage)
        {
            await asyncPage.DisposeAsync().ConfigureAwait(true);
        }
        else if (page is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// A command that cannot run now is skipped, and a completed task is returned so callers can
    /// await either way.
    /// </summary>
    private static Task RunAsync(IAsyncRelayCommand command, object? parameter = null) =>
        command.CanExecute(parameter) ? command.ExecuteAsync(parameter) : Task.CompletedTask;

    /// <summary>The person page, shown with no rail row of its own.</summary>
    internal PersonHistoryPageViewModel? PeoplePage =>
        _pages.GetValueOrDefault(_peopleItem) as PersonHistoryPageViewModel;

    /// <summary>Shows the people page: the list with nothing given, or one
    /// person when a key is given.</summary>
    public async Task ShowPeopleAsync(string? personKey = null, string? name = null)
    {
        await ShowWithoutRailRowAsync(_peopleItem).ConfigureAwait(true);
        PersonHistoryPageViewModel? page = PeoplePage;
        // The page can be missing after the switch, for example if activation did not create it.
        if (page is null)
        {
            return;
        }
        if (personKey is null)
        {
            page.ShowList();
        }
        else
        {
            page.ShowPerson(personKey, name);
        }
    }

    [RelayCommand]
    private Task OpenPeople() => ShowPeopleAsync();

    /// <summary>A contact's whole story on the people page.</summary>
    internal Task ShowContactHistoryAsync(Contact contact)
    {
        ArgumentNullException.ThrowIfNull(contact);
        return ShowPeopleAsync(PersonHistory.ContactKey(contact.Id), contact.DisplayName);
    }

    /// <summary>From the people page back to the contact's card, with that
    /// row already shown.</summary>
    internal async Task ShowContactCardAsync(long contactId)
    {
        // Nothing is revealed when this backup has no contacts page.
        if (await ShowCategoryAsync(CategoryId.Contacts).ConfigureAwait(true) is ContactsPageViewModel contacts)
        {
            await contacts.RevealAsync(contactId).ConfigureAwait(true);
        }
    }

    /// <summary>Links back to contact cards only when this backup has a
    /// contacts page.</summary>
    private PersonHistoryPageViewModel CreatePeoplePage() =>
        new(Activity, OpenActivityAsync,
            CategoryNav.Any(item => item.Category == CategoryId.Contacts) ? ShowContactCardAsync : null,
            Session, _services, Title);

    /// <summary>The search page, once it exists.</summary>
    internal BackupSearchPageViewModel? SearchPage => _pages.GetValueOrDefault(_searchItem) as BackupSearchPageViewModel;

    /// <summary>Shows this backup's search page, with <paramref name="term"/>
    /// entered when one is given — unlike clicking the rail's button, which
    /// leaves the boxes exactly as the viewer left them. Awaits the activation
    /// it starts.</summary>
    public async Task ShowSearchAsync(string? term = null)
    {
        // Cleared first: the rail's row may already be up, and setting the
        // same item again changes nothing, so the activation has to be
        // started regardless.
        SelectedNav = null;
        Activation = ActivateAsync(_searchItem);
        await Activation.ConfigureAwait(true);
        // The term is set only after activation, so the page exists by then. A null term leaves
        // the page's boxes as they were.
        if (term is not null && SearchPage is { } page)
        {
            page.Query = term;
        }
    }

    /// <summary>The rail's search button: the page with its boxes as the viewer left them.</summary>
    [RelayCommand]
    private Task OpenSearch() => ShowSearchAsync();

    /// <summary>Built on first use: it needs the session's queries and the
    /// rail's categories, which only this backup has. Messenger names are
    /// given as a lookup, so they cost only when they are shown.</summary>
    private BackupSearchPageViewModel CreateSearchPage() =>
        new(new BackupSearchEngine(Session.Categories, Session.Catalog, Session.Apps, Session.MessengerSearch,
                Session.Names, MessengerName),
            CategoryNav, OpenSearchHitAsync, OpenSectionSearchAsync, _services?.Settings);

    /// <summary>
    /// Each app's name is looked up once and then cached. An app with no profile falls back to its
    /// enum name.
    /// </summary>
    private static string MessengerName(MessengerAppId app) => MessengerNames.GetOrAdd(app, id =>
        new AppExperienceProfileRegistry(null).Profiles
            .FirstOrDefault(profile => profile.App == id)?.DisplayName ?? id.ToString());

    /// <summary>Selects a category's rail row and returns its page once it is
    /// activated, or null when this backup has no such category.</summary>
    private async Task<SessionPageViewModel?> ShowCategoryAsync(CategoryId category)
    {
        SessionNavItemViewModel? item = CategoryNav.FirstOrDefault(a => a.Category == category);
        if (item is null)
        {
            return null;
        }
        // Setting SelectedNav starts the activation through OnSelectedNavChanged, so Activation is
        // awaited only after the assignment. If the row was already selected, no change fires and
        // the earlier activation is awaited instead.
        SelectedNav = item;
        await Activation.ConfigureAwait(true);
        // Null when activation left no page for the row.
        return _pages.GetValueOrDefault(item);
    }

    /// <summary>A destination page of its own — apps, messengers — selected
    /// as itself.</summary>
    private async Task<SessionPageViewModel?> ShowFixedAsync(SessionNavItemViewModel item)
    {
        SelectedNav = item;
        await Activation.ConfigureAwait(true);
        return _pages.GetValueOrDefault(item);
    }

    /// <summary>Carries out whatever a result is a result of: switches the
    /// rail to the right page and shows the thing found there.</summary>
    internal async Task OpenSearchHitAsync(BackupSearchHit hit)
    {
        ArgumentNullException.ThrowIfNull(hit);
        // Cancellation is swallowed only when the session's own work is cancelled. Any other
        // cancellation propagates.
        try
        {
            switch (hit)
            {
                case BackupSearchHit<MessageHit> message:
                    if (await ShowCategoryAsync(CategoryId.Messages).ConfigureAwait(true) is MessagesPageViewModel messages)
                    {
                        // Passes the words the search page holds now, not the ones the hit was
                        // found with.
                        await messages.RevealMessageAsync(message.Item, SearchedText()).ConfigureAwait(true);
                    }
                    break;
                case BackupSearchHit<Conversation> conversation:
                    if (await ShowCategoryAsync(CategoryId.Messages).ConfigureAwait(true) is MessagesPageViewModel chats)
                    {
                        await chats.RevealConversationAsync(conversation.Item.ChatRowId).ConfigureAwait(true);
                    }
                    break;
                case BackupSearchHit<MessengerSearchHit> messenger:
                    if (await ShowFixedAsync(_messengersItem).ConfigureAwait(true) is MessengerHubPageViewModel hub)
                    {
                        await hub.OpenSearchHitCommand.ExecuteAsync(new MessengerSearchHitViewModel(
                            messenger.Item, new MessengerSearchQuery(SearchedText()))).ConfigureAwait(true);
                    }
                    break;
                case BackupSearchHit<Contact> contact:
                    if (await ShowCategoryAsync(CategoryId.Contacts).ConfigureAwait(true) is ContactsPageViewModel contacts)
                    {
                        await contacts.RevealAsync(contact.Item.Id).ConfigureAwait(true);
                    }
                    break;
                case BackupSearchHit<CallRecord> call:
                    // Hits from plain record lists carry a row index and are found by matching
                    // Index on that page.
                    await RevealRowAsync(CategoryId.Calls, call.Index).ConfigureAwait(true);
                    break;
                case BackupSearchHit<VoicemailRecord> voicemail:
                    await RevealRowAsync(CategoryId.Voicemail, voicemail.Index).ConfigureAwait(true);
                    break;
                case BackupSearchHit<NoteRecord> note:
                    await RevealRowAsync(CategoryId.Notes, note.Index).ConfigureAwait(true);
                    break;
                case BackupSearchHit<VoiceMemoRecord> memo:
                    await RevealRowAsync(CategoryId.VoiceMemos, memo.Index).ConfigureAwait(true);
                    break;
                case BackupSearchHit<SafariBookmark> bookmark:
                    await RevealRowAsync(CategoryId.Safari, bookmark.Index).ConfigureAwait(true);
                    break;
                case BackupSearchHit<RecoveredItem> recovered:
                    await RevealRowAsync(CategoryId.Recovered, recovered.Index).ConfigureAwait(true);
                    break;
                case BackupSearchHit<CalendarEvent> calendarEvent:
                    if (await ShowCategoryAsync(CategoryId.Calendar).ConfigureAwait(true) is CalendarPageViewModel calendar)
                    {
                        await calendar.RevealAsync(calendarEvent.Item).ConfigureAwait(true);
                    }
                    break;
                case BackupSearchHit<HealthRecord> record:
                    await ShowHealthRecordAsync(record.Item).ConfigureAwait(true);
                    break;
                case BackupSearchHit<DataSetMatch> data:
                    if (await ShowCategoryAsync(CategoryId.MoreData).ConfigureAwait(true) is MoreDataPageViewModel dataPage)
                    {
                        await dataPage.RevealAsync(data.Item.DataSet, data.Item.Row).ConfigureAwait(true);
                    }
                    break;
                case BackupSearchHit<PhotoAsset> photo:
                    if (await ShowCategoryAsync(CategoryId.Photos).ConfigureAwait(true) is PhotosPageViewModel photos)
                    {
                        await photos.RevealAsync(photo.Item).ConfigureAwait(true);
                    }
                    break;
                case BackupSearchHit<InstalledApp> app:
                    if (await ShowFixedAsync(_appsItem).ConfigureAwait(true) is AppsPageViewModel appsPage)
                    {
                        // Apps have no row to reveal, so the apps page's own filter is set to the
                        // label.
                        appsPage.SearchTerm = app.Item.Label;
                    }
                    break;
                case BackupSearchHit<BackupEntry> entry:
                    await ShowInFilesAsync(entry.Item).ConfigureAwait(true);
                    break;
            }
        }
        catch (OperationCanceledException) when (_work.CancellationToken.IsCancellationRequested)
        {
            // the tab is closing; nothing to show.
        }
    }

    /// <summary>
    /// Null when no search page has been built yet.
    /// </summary>
    private string? SearchedText() => new SearchWords(SearchPage?.Query).Text;


    /// <summary>The page of one category's list, with the row found: a page
    /// that has not opened yet opens itself first, and its own search is
    /// never touched, which is why the row is asked for rather than the
    /// page's search being set.</summary>
    private async Task RevealRowAsync(CategoryId category, int index)
    {
        if (await ShowCategoryAsync(category).ConfigureAwait(true) is RecordsPageViewModel page)
        {
            await page.RevealAsync(row => row.Index == index).ConfigureAwait(true);
        }
    }

    internal async Task OpenSectionSearchAsync(BackupSearchSection section, string term)
    {
        switch (section)
        {
            case BackupSearchSection.Messengers:
                if (await ShowFixedAsync(_messengersItem).ConfigureAwait(true) is MessengerHubPageViewModel messengerHub)
                {
                    messengerHub.UnifiedSearchTerm = term;
                }
                break;
            case BackupSearchSection.Apps:
                if (await ShowFixedAsync(_appsItem).ConfigureAwait(true) is AppsPageViewModel appsPage)
                {
                    appsPage.SearchTerm = term;
                }
                break;
            case BackupSearchSection.Files:
                await ShowFilesAsync().ConfigureAwait(true);
                // Set after the files view is shown so the term lands on the live view.
                Files.SearchTerm = term;
                break;
            default:
                // A section with no category mapping does nothing.
                if (BackupSearchSections.Category(section) is not { } target)
                {
                    break;
                }
                switch (await ShowCategoryAsync(target).ConfigureAwait(true))
                {
                    case MessagesPageViewModel page:
                        page.SearchTerm = term;
                        break;
                    case ContactsPageViewModel contacts:
                        contacts.SearchTerm = term;
                        break;
                    case CalendarPageViewModel calendar:
                        calendar.SearchText = term;
                        break;
                    case HealthPageViewModel health:
                        // Switches to the records view first so the filtered list is the one on
                        // screen.
                        health.ShowRecords();
                        health.Records.SearchTerm = term;
                        break;
                    // The general records page is tested last, after the pages with search
                    // properties of their own.
                    case RecordsPageViewModel records:
                        records.SearchTerm = term;
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// A null selection, as ShowSearchAsync sets, starts nothing, and Activation keeps the last
    /// task. Every Show method awaits whatever is stored here.
    /// </summary>
    partial void OnSelectedNavChanged(SessionNavItemViewModel? value)
    {
        if (value is not null)
        {
            Activation = ActivateAsync(value);
        }
    }
}
