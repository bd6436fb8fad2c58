using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Exports messenger conversations in forms that open without Valdetec: a portable folder (the
/// conversation as a web page, its organized JSON and its media), the same folder as a ZIP, one
/// self-contained web page, or a spreadsheet. Events come from the adapter's export stream, so
/// an edition's limits on that stream hold for every form. Each folder or file is written under
/// a staging name in the destination and moved into place once complete.
/// </summary>
public static class MessengerPortableExporter
{
    /// <summary>The organized JSON of one conversation, inside its portable folder.</summary>
    public const string JsonFileName = "conversation.json";

    /// <summary>The page of one conversation, inside its portable folder.</summary>
    public const string PageFileName = "index.html";

    /// <summary>Where the media of a portable folder go.</summary>
    public const string MediaFolderName = "media";

    /// <summary>Pictures larger than this stay out of a single web page and are only named.</summary>
    private const long MaximumEmbeddedBytes = 16L * 1024 * 1024;

    /// <summary>
    /// A name for a file or folder: cut to 100 characters, invalid and control characters
    /// replaced, trailing dots and spaces removed; "conversation" when nothing is left.
    /// </summary>
    public static string SafeName(string? value)
    {
        // Cut to 100 characters before trimming, so the result can be shorter. For example "a/b"
        // becomes "a_b" and "..." leaves nothing.
        var safe = new string((value ?? string.Empty).Take(100)
            .Select(character => Path.GetInvalidFileNameChars().Contains(character) || char.IsControl(character) ? '_' : character)
            .ToArray()).Trim().TrimEnd('.');
        // A null, blank or all-dot name falls back to this, as does an untitled conversation,
        // because callers pass the raw title, not Title().
        return safe.Length == 0 ? "conversation" : safe;
    }

    public static Task<MessengerPortableExportResult> ExportConversationAsync(
        BackupSession session, IMessengerAdapter adapter, ConversationSummary conversation, AppExperienceProfile profile,
        string destinationFolder, CancellationToken cancellationToken, ExportDateRange? dates = null) =>
        ExportFolderAsync(session, adapter, conversation, profile, destinationFolder, null, null, dates, cancellationToken);

    public static Task<MessengerPortableExportResult> ExportSelectionAsync(
        BackupSession session, IMessengerAdapter adapter, ConversationSummary conversation, AppExperienceProfile profile,
        string destinationFolder, MessengerSelectionSnapshot selection, CancellationToken cancellationToken, ExportDateRange? dates = null)
    {
        ArgumentNullException.ThrowIfNull(selection);
        return ExportFolderAsync(session, adapter, conversation, profile, destinationFolder,
            Selected(selection, adapter.App, conversation.Id), null, dates, cancellationToken);
    }

    /// <summary>The events <paramref name="includesEvent"/> accepts, with the number of matches the search counted.</summary>
    public static Task<MessengerPortableExportResult> ExportQuerySelectionAsync(
        BackupSession session, IMessengerAdapter adapter, ConversationSummary conversation, AppExperienceProfile profile,
        string destinationFolder, Func<string, bool> includesEvent, long matchingResults, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(includesEvent);
        return ExportFolderAsync(session, adapter, conversation, profile, destinationFolder,
            item => includesEvent(item.Id), matchingResults, null, cancellationToken);
    }

    public static async Task<MessengerZipExportResult> ExportConversationZipAsync(
        BackupSession session, IMessengerAdapter adapter, ConversationSummary conversation, AppExperienceProfile profile,
        string destinationFolder, CancellationToken cancellationToken, ExportDateRange? dates = null)
    {
        var folder = await ExportFolderAsync(session, adapter, conversation, profile, destinationFolder, null, null, dates, cancellationToken).ConfigureAwait(false);
        return new MessengerZipExportResult(Zip(folder.Path), folder.EventCount, folder.AttachmentCount, folder.MissingMediaCount);
    }

    public static async Task<MessengerZipExportResult> ExportSelectionZipAsync(
        BackupSession session, IMessengerAdapter adapter, ConversationSummary conversation, AppExperienceProfile profile,
        string destinationFolder, MessengerSelectionSnapshot selection, CancellationToken cancellationToken, ExportDateRange? dates = null)
    {
        var folder = await ExportSelectionAsync(session, adapter, conversation, profile, destinationFolder, selection, cancellationToken, dates).ConfigureAwait(false);
        return new MessengerZipExportResult(Zip(folder.Path), folder.EventCount, folder.AttachmentCount, folder.MissingMediaCount);
    }

    /// <summary>
    /// Several conversations, each in its own portable folder inside one folder, with a page that
    /// lists them. A conversation the selection or the dates leave empty is left out.
    /// </summary>
    public static async Task<MessengerBatchExportResult> ExportConversationsAsync(
        BackupSession session, IMessengerAdapter adapter, IReadOnlyList<ConversationSummary> conversations, AppExperienceProfile profile,
        string destinationFolder, MessengerSelectionSnapshot? selection = null, CancellationToken cancellationToken = default,
        ExportDateRange? dates = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(conversations);
        ArgumentNullException.ThrowIfNull(profile);
        return await StagedAsync(session, destinationFolder, async (root, stage, names) =>
        {
            var written = new List<(ConversationSummary Conversation, string Folder, long Events)>();
            long events = 0;
            int attachments = 0, missing = 0;
            foreach (var conversation in conversations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Unique within the staging folder, so two conversations titled "Chat" land in
                // "Chat" and "Chat (2)".
                var folder = UniqueDirectory(stage, SafeName(conversation.Title));
                Directory.CreateDirectory(folder);
                var counts = await WriteConversationAsync(session, adapter, conversation, profile, folder,
                    selection is null ? null : Selected(selection, adapter.App, conversation.Id), null, dates, names,
                    cancellationToken).ConfigureAwait(false);
                // A conversation that kept no events loses its folder and stays out of the list
                // and the totals.
                if (counts.Events == 0)
                {
                    Directory.Delete(folder, recursive: true);
                    continue;
                }
                // Only the leaf name is kept, because the list page links relative to itself and
                // must still work after the staging folder is moved.
                written.Add((conversation, Path.GetFileName(folder), counts.Events));
                events += counts.Events;
                attachments += counts.Attachments;
                missing += counts.Missing;
            }
            // With dates chosen, the date-range exception is raised. Otherwise the message speaks
            // of stored messages even when a selection emptied every conversation.
            if (written.Count == 0)
            {
                if (dates is not null) throw new ExportDateRangeEmptyException("No conversation has messages from the chosen dates.");
                throw new InvalidOperationException("None of the chosen conversations has messages stored on this iPhone.");
            }

            var html = ExportHtml.Begin(profile.DisplayName, SizeFormat.Count(written.Count, "conversation") + " · "
                + SizeFormat.Count(events, "message") + ExportDateRange.SavedNote(dates));
            html.Append("<ul class=\"plain\">\n");
            foreach (var (conversation, folder, count) in written)
                html.Append("<li><a href=\"").Append(ExportHtml.Href(folder + "/" + PageFileName)).Append("\">")
                    .Append(ExportHtml.Encode(Title(conversation))).Append("</a> <span class=\"sub\">")
                    .Append(ExportHtml.Encode(SizeFormat.Count(count, "message"))).Append("</span></li>\n");
            html.Append("</ul>\n");
            await ExportHtml.WriteAsync(Path.Combine(stage, PageFileName), ExportHtml.End(html), cancellationToken).ConfigureAwait(false);

            // Checked again just before the move so a cancelled export never appears under its
            // final name. The exception sends StagedAsync into removing the staging folder.
            cancellationToken.ThrowIfCancellationRequested();
            // The final name is picked only after everything is written, against what the
            // destination holds at that moment.
            var final = UniqueDirectory(root, SafeName(profile.DisplayName + " conversations"));
            Directory.Move(stage, final);
            return new MessengerBatchExportResult(final, written.Count, events, attachments, missing);
        }, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<MessengerBatchExportResult> ExportConversationsZipAsync(
        BackupSession session, IMessengerAdapter adapter, IReadOnlyList<ConversationSummary> conversations, AppExperienceProfile profile,
        string destinationFolder, MessengerSelectionSnapshot? selection, CancellationToken cancellationToken, ExportDateRange? dates = null)
    {
        var batch = await ExportConversationsAsync(session, adapter, conversations, profile, destinationFolder, selection, cancellationToken, dates).ConfigureAwait(false);
        // Only the path changes: Zip removes the folder, and every count stays as the folder
        // export reported it.
        return batch with { Path = Zip(batch.Path) };
    }

    /// <summary>Every conversation the app lists, as <see cref="ExportConversationsAsync"/> writes them.</summary>
    public static async Task<MessengerBatchExportResult> ExportAllConversationsAsync(
        BackupSession session, IMessengerAdapter adapter, AppExperienceProfile profile, string destinationFolder,
        CancellationToken cancellationToken, ExportDateRange? dates = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        var conversations = new List<ConversationSummary>();
        MessengerCursor? cursor = null;
        do
        {
            // Pages of up to 200 conversations are requested until the adapter returns no next
            // cursor.
            var page = await adapter.ListConversationsAsync(null!, cursor!, 200, cancellationToken).ConfigureAwait(false);
            conversations.AddRange(page.Items);
            cursor = page.Next;
        }
        while (cursor is not null);
        // An app that lists no conversations is refused here, before any staging folder is made.
        if (conversations.Count == 0)
            throw new MessengerContentUnavailableException(MessengerSchemaState.DatabaseAbsent,
                "No locally stored structured conversations were reported.");
        return await ExportConversationsAsync(session, adapter, conversations, profile, destinationFolder, null, cancellationToken, dates).ConfigureAwait(false);
    }

    /// <summary>One web page holding the conversation, its pictures inside it; other media are named.</summary>
    public static async Task<MessengerSingleFileHtmlExportResult> ExportSingleFileHtmlAsync(
        BackupSession session, IMessengerAdapter adapter, ConversationSummary conversation, AppExperienceProfile profile,
        string destinationFolder, MessengerSelectionSnapshot? selection, CancellationToken cancellationToken, ExportDateRange? dates = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(conversation);
        var root = Directory.CreateDirectory(Path.GetFullPath(destinationFolder)).FullName;
        var include = selection is null ? null : Selected(selection, adapter.App, conversation.Id);
        var names = await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);
        var resolve = MessengerEventPresentation.Resolver(names);
        var html = Page(conversation, profile, dates);
        long events = 0;
        int attachments = 0, missing = 0;
        await foreach (var record in adapter.EnumerateExportAsync(conversation.Id, cancellationToken).ConfigureAwait(false))
        {
            if (!Keeps(record.Event, include, dates)) continue;
            var item = MessengerExportRedaction.ForExport(record.Event);
            AppendEventStart(html, item, conversation, resolve);
            foreach (var media in record.Media)
            {
                // A declared size over 16 MiB (16,777,216 bytes) skips the read entirely. A
                // missing ByteLength still reads the file, and the check after reading catches a
                // size that was absent or understated.
                var bytes = media.ByteLength is > MaximumEmbeddedBytes ? null : await ReadAsync(session, adapter, media, cancellationToken).ConfigureAwait(false);
                if (bytes is null)
                {
                    missing++;
                    AppendMissing(html, media);
                    continue;
                }
                attachments++;
                var name = MediaName(media);
                var mime = media.MimeType ?? "application/octet-stream";
                // Base64 grows the bytes by a third: a picture at the 16 MiB limit becomes
                // 22,369,624 characters of page text.
                var data = "data:" + ExportHtml.Encode(mime) + ";base64," + Convert.ToBase64String(bytes);
                // Pictures are embedded as images unless HtmlImagePreview.Required holds for them.
                // Those, and every other type, become download links carrying the same data.
                html.Append(mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && !HtmlImagePreview.Required(name, mime)
                    ? "<div><img alt=\"" + ExportHtml.Encode(name) + "\" src=\"" + data + "\" style=\"max-width:320px;border-radius:8px\"></div>"
                    : "<div><a download=\"" + ExportHtml.Encode(name) + "\" href=\"" + data + "\">" + ExportHtml.Encode(name) + "</a></div>");
            }
            html.Append("</div>\n");
            events++;
        }
        EnsureKept(events, include is not null, dates);
        html.Append("</div>\n");

        // Named like the folder export, with ".html", and numbered when the name is taken.
        var final = UniqueFile(root, SafeName(conversation.Title + (selection is null ? string.Empty : " selection")), ".html");
        await ExportHtml.WriteAsync(final, ExportHtml.End(html), cancellationToken).ConfigureAwait(false);
        return new MessengerSingleFileHtmlExportResult(final, events, attachments, missing);
    }

    /// <summary>One spreadsheet row per message of every conversation given.</summary>
    public static async Task<MessengerSpreadsheetExportResult> ExportSpreadsheetAsync(
        BackupSession session, IMessengerAdapter adapter, IReadOnlyList<ConversationSummary> conversations,
        string destinationFolder, string suggestedName, MessengerSelectionSnapshot? selection, CancellationToken cancellationToken,
        ExportDateRange? dates = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(conversations);
        var root = Directory.CreateDirectory(Path.GetFullPath(destinationFolder)).FullName;
        var names = await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);
        var resolve = MessengerEventPresentation.Resolver(names);
        var rows = new List<IReadOnlyList<string>>();
        int conversationCount = 0, attachments = 0;
        foreach (var conversation in conversations)
        {
            var include = selection is null ? null : Selected(selection, adapter.App, conversation.Id);
            var before = rows.Count;
            await foreach (var record in adapter.EnumerateExportAsync(conversation.Id, cancellationToken).ConfigureAwait(false))
            {
                if (!Keeps(record.Event, include, dates)) continue;
                var item = MessengerExportRedaction.ForExport(record.Event);
                // Counts the media each kept event lists. The spreadsheet never opens them, so
                // unreadable files are counted too.
                attachments += record.Media.Count;
                rows.Add([
                    Title(conversation),
                    item.Timestamp?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty,
                    MessengerEventPresentation.Sender(item, conversation, resolve),
                    item.IsFromOwner ? "Yes" : "No",
                    MessengerEventPresentation.KindWord(item.Kind),
                    MessengerEventPresentation.ExportBody(item),
                    string.Join("; ", record.Media.Select(MediaName)),
                ]);
            }
            // A conversation counts only if it added at least one row.
            if (rows.Count > before) conversationCount++;
        }
        // For the spreadsheet, the selection check is raised whenever a selection was given at
        // all.
        EnsureKept(rows.Count, selection is not null, dates);

        var final = UniqueFile(root, SafeName(suggestedName), ".csv");
        await CsvWriter.WriteAsync(final, ["Conversation", "Time", "Sender", "From me", "Kind", "Text", "Attachments"], rows, cancellationToken).ConfigureAwait(false);
        return new MessengerSpreadsheetExportResult(final, conversationCount, rows.Count, attachments);
    }

    /// <summary>
    /// A media file's bytes as the adapter serves them, or else from the backup file its
    /// location names; null when neither has it.
    /// </summary>
    public static async Task<Stream?> OpenMediaForExportAsync(BackupSession session, IMessengerAdapter adapter, MessengerMedia media, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(media);
        var opened = await adapter.OpenMediaAsync(media.MediaId, cancellationToken).ConfigureAwait(false);
        // The backup is searched only when the adapter has no stream and the media names both a
        // domain and a relative path. Otherwise the adapter's answer, null or not, is final.
        if (opened is not null || media.Domain is null || media.RelativePath is null)
            return opened;
        var entry = await session.Catalog.FindAsync(media.Domain, media.RelativePath, cancellationToken).ConfigureAwait(false);
        return entry is null ? null : await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<MessengerPortableExportResult> ExportFolderAsync(
        BackupSession session, IMessengerAdapter adapter, ConversationSummary conversation, AppExperienceProfile profile,
        string destinationFolder, Func<TimelineEvent, bool>? include, long? matchingResults, ExportDateRange? dates,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(adapter);
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(profile);
        return await StagedAsync(session, destinationFolder, async (root, stage, names) =>
        {
            var counts = await WriteConversationAsync(session, adapter, conversation, profile, stage, include, matchingResults,
                dates, names, cancellationToken).ConfigureAwait(false);
            EnsureKept(counts.Events, include is not null, dates);
            cancellationToken.ThrowIfCancellationRequested();
            // A selection gets " selection" appended, so it doesn't take the plain conversation's
            // name.
            var final = UniqueDirectory(root, SafeName(conversation.Title + (include is null ? string.Empty : " selection")));
            Directory.Move(stage, final);
            return new MessengerPortableExportResult(final, counts.Events, counts.Attachments, counts.Missing);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes the page, the organized JSON and the media of one conversation into <paramref name="folder"/>.</summary>
    private static async Task<(long Events, int Attachments, int Missing)> WriteConversationAsync(
        BackupSession session, IMessengerAdapter adapter, ConversationSummary conversation, AppExperienceProfile profile,
        string folder, Func<TimelineEvent, bool>? include, long? matchingResults, ExportDateRange? dates,
        Core.Categories.HandleResolver? names, CancellationToken cancellationToken)
    {
        var resolve = MessengerEventPresentation.Resolver(names);
        var media = Path.Combine(folder, MediaFolderName);
        var mediaNames = new ExportNames();
        var html = Page(conversation, profile, dates);
        long events = 0;
        int attachments = 0, missing = 0;

        // CreateNew throws if the file exists. The folder is always new (a staging folder or a
        // unique directory made for it), so nothing should be there.
        await using var json = new FileStream(Path.Combine(folder, JsonFileName), FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        await using var writer = new Utf8JsonWriter(json, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WriteString("app", adapter.App.ToString());
        // Local time with its offset in round-trip form, so the moment is unambiguous when read
        // back.
        writer.WriteString("exportedAt", DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture));
        writer.WriteStartObject("conversation");
        writer.WriteString("id", conversation.Id);
        writer.WriteString("title", Title(conversation));
        writer.WriteString("kind", conversation.Kind.ToString());
        writer.WriteString("completeness", MessengerEventPresentation.CompletenessSentence(conversation.Completeness));
        writer.WriteStartArray("participants");
        foreach (var participant in conversation.Participants)
            writer.WriteStringValue(participant);
        writer.WriteEndArray();
        writer.WriteEndObject();
        if (dates is not null)
            writer.WriteString("dates", dates.Sentence);
        if (matchingResults is { } matches)
            writer.WriteNumber("matchingResults", matches);
        writer.WriteStartArray("events");

        await foreach (var record in adapter.EnumerateExportAsync(conversation.Id, cancellationToken).ConfigureAwait(false))
        {
            if (!Keeps(record.Event, include, dates)) continue;
            // Redaction comes after filtering, so selection, query and date checks see the stored
            // event and its id. Everything written out uses the redacted copy.
            var item = MessengerExportRedaction.ForExport(record.Event);
            AppendEventStart(html, item, conversation, resolve);
            writer.WriteStartObject();
            writer.WriteString("id", item.Id);
            writer.WriteString("kind", item.Kind.ToString());
            if (item.Timestamp is { } time)
                writer.WriteString("time", time.ToString("O", CultureInfo.InvariantCulture));
            else
                writer.WriteNull("time");
            writer.WriteString("sender", MessengerEventPresentation.Sender(item, conversation, resolve));
            writer.WriteBoolean("fromOwner", item.IsFromOwner);
            writer.WriteString("text", MessengerEventPresentation.ExportBody(item));
            // A quoted event id takes precedence over a related event id. With neither, the key is
            // left out.
            if ((item.Content?.QuotedEventId ?? item.RelatedEventId) is { } related)
                writer.WriteString("relatedEventId", related);
            writer.WriteBoolean("edited", item.IsEdited);
            writer.WriteBoolean("deleted", item.IsDeleted);
            writer.WriteStartArray("attachments");
            foreach (var file in record.Media)
            {
                writer.WriteStartObject();
                writer.WriteString("name", MediaName(file));
                writer.WriteString("mimeType", file.MimeType);
                var saved = await SaveMediaAsync(session, adapter, file, media, mediaNames, cancellationToken).ConfigureAwait(false);
                if (saved is null)
                {
                    missing++;
                    writer.WriteNull("file");
                    // The media's own explanation is written when it has one, else a fixed
                    // default.
                    writer.WriteString("missing", file.Explanation ?? "Not in this backup.");
                    AppendMissing(html, file);
                }
                else
                {
                    attachments++;
                    var relative = MediaFolderName + "/" + saved;
                    writer.WriteString("file", relative);
                    var href = ExportHtml.Href(relative);
                    // The same rule as the single page, but the image links to the saved file
                    // instead of embedding it, and loads lazily.
                    html.Append((file.MimeType ?? string.Empty).StartsWith("image/", StringComparison.OrdinalIgnoreCase) && !HtmlImagePreview.Required(saved, file.MimeType ?? string.Empty)
                        ? "<div><a href=\"" + href + "\"><img loading=\"lazy\" alt=\"" + ExportHtml.Encode(saved) + "\" src=\"" + href + "\" style=\"max-width:320px;border-radius:8px\"></a></div>"
                        : "<div><a href=\"" + href + "\">" + ExportHtml.Encode(saved) + "</a></div>");
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            html.Append("</div>\n");
            events++;
            // Flushes the JSON writer every 256 events (after 256, 512, 768 and so on) so its
            // buffer never holds the whole conversation. The final flush after the array closes
            // writes whatever is left.
            if ((events & 255) == 0)
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        html.Append("</div>\n");
        await ExportHtml.WriteAsync(Path.Combine(folder, PageFileName), ExportHtml.End(html), cancellationToken).ConfigureAwait(false);
        return (events, attachments, missing);
    }

    /// <summary>
    /// An event is kept only when both the selection and the date range accept it. A null filter or
    /// a null range accepts everything.
    /// </summary>
    private static bool Keeps(TimelineEvent item, Func<TimelineEvent, bool>? include, ExportDateRange? dates) =>
        (include is null || include(item)) && (dates is null || dates.Includes(item.Timestamp));

    /// <summary>
    /// A selected event is keyed as conversation id, slash, event id; conversation "c1" with event
    /// "e5" gives "c1/e5". The second argument is app, "events" and conversation id joined by '|'.
    /// </summary>
    private static Func<TimelineEvent, bool> Selected(MessengerSelectionSnapshot selection, MessengerAppId app, string conversationId) =>
        item => selection.Contains(new MessengerSelectionKey(app, MessengerSelectionKind.Event, string.Concat(conversationId, "/", item.Id)),
            string.Join('|', app, "events", conversationId));

    /// <summary>An export that kept nothing is refused rather than written empty.</summary>
    private static void EnsureKept(long events, bool selected, ExportDateRange? dates)
    {
        // With no selection and no dates nothing is thrown, so an empty conversation is still
        // written as an empty page and an empty events array.
        if (events > 0) return;
        if (dates is not null) throw new ExportDateRangeEmptyException();
        if (selected) throw new InvalidOperationException("None of the selected events still exist in this locally stored conversation.");
    }

    private static StringBuilder Page(ConversationSummary conversation, AppExperienceProfile profile, ExportDateRange? dates)
    {
        var html = ExportHtml.Begin(Title(conversation), profile.DisplayName + " · "
            + MessengerEventPresentation.CompletenessSentence(conversation.Completeness) + ExportDateRange.SavedNote(dates));
        // The app's own colours, as its profile names them for exports.
        return html.Append("<style>").Append(profile.ExportCss).Append("</style>\n<div class=\"")
            .Append(ExportHtml.Encode(profile.ExportCssClass)).Append("\">\n");
    }

    private static void AppendEventStart(StringBuilder html, TimelineEvent item, ConversationSummary conversation, Func<string, string>? resolve)
    {
        html.Append("<div class=\"card\"><div class=\"meta\">")
            .Append(ExportHtml.Encode(MessengerEventPresentation.Sender(item, conversation, resolve)));
        if (item.Timestamp is { } time)
            html.Append(" · ").Append(ExportHtml.Encode(time.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)));
        html.Append("</div><div class=\"body\">").Append(ExportHtml.Encode(MessengerEventPresentation.ExportBody(item))).Append("</div>");
    }

    private static void AppendMissing(StringBuilder html, MessengerMedia media) =>
        html.Append("<div class=\"sub\">").Append(ExportHtml.Encode(MediaName(media) + ": " + (media.Explanation ?? "not in this backup")))
            .Append("</div>");

    /// <summary>
    /// An untitled conversation is shown as its participants joined by ", ", and as an empty string
    /// when it has none.
    /// </summary>
    private static string Title(ConversationSummary conversation) =>
        string.IsNullOrWhiteSpace(conversation.Title) ? string.Join(", ", conversation.Participants) : conversation.Title;

    /// <summary>
    /// Only the last path segment is used, so a name carrying folders never points outside the
    /// media folder. The media id is the last resort.
    /// </summary>
    private static string MediaName(MessengerMedia media) =>
        !string.IsNullOrWhiteSpace(media.FileName) ? Path.GetFileName(media.FileName)
        : !string.IsNullOrWhiteSpace(media.RelativePath) ? Path.GetFileName(media.RelativePath)
        : media.MediaId;

    /// <summary>Copies one media file into the media folder; its name there, or null when it can't be read.</summary>
    private static Task<string?> SaveMediaAsync(BackupSession session, IMessengerAdapter adapter, MessengerMedia media,
        string folder, ExportNames names, CancellationToken cancellationToken) =>
        UseMediaAsync(session, adapter, media, async input =>
        {
            // Made only when a file is actually saved, so a conversation without readable media
            // has no media folder.
            Directory.CreateDirectory(folder);
            var name = names.Claim(folder, MediaName(media));
            await ExportFiles.CopyAsync(input, Path.Combine(folder, name), null, cancellationToken).ConfigureAwait(false);
            return name;
        }, "A messenger media file could not be exported.", cancellationToken);

    private static Task<byte[]?> ReadAsync(BackupSession session, IMessengerAdapter adapter, MessengerMedia media, CancellationToken cancellationToken) =>
        UseMediaAsync(session, adapter, media, async input =>
        {
            using var copy = new MemoryStream();
            await input.CopyToAsync(copy, cancellationToken).ConfigureAwait(false);
            // The whole stream is copied before the size is checked, so memory briefly holds the
            // full file even when it is then refused. A refused file is reported as missing, the
            // same as an unreadable one.
            return copy.Length > MaximumEmbeddedBytes ? null : copy.ToArray();
        }, "A messenger media file could not be read for the web page.", cancellationToken);

    /// <summary>
    /// Hands a media file that is held in the backup to <paramref name="use"/>; null when it is not
    /// held or can't be read, which is logged as <paramref name="failure"/>.
    /// </summary>
    private static async Task<T?> UseMediaAsync<T>(BackupSession session, IMessengerAdapter adapter, MessengerMedia media,
        Func<Stream, Task<T?>> use, string failure, CancellationToken cancellationToken) where T : class
    {
        // Only media in these three states are opened. Any other state counts as missing without
        // touching the adapter or the backup.
        if (media.State is not (MessengerMediaState.Resolved or MessengerMediaState.Original or MessengerMediaState.CachedPreview))
            return null;
        try
        {
            var input = await OpenMediaForExportAsync(session, adapter, media, cancellationToken).ConfigureAwait(false);
            if (input is null) return null;
            await using (input.ConfigureAwait(false))
            {
                return await use(input).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Core.Errors.BackupException)
        {
            Serilog.Log.Warning(exception, failure);
            return null;
        }
    }

    /// <summary>Zips a finished folder beside it under the same name, and removes the folder.</summary>
    private static string Zip(string folder)
    {
        var parent = Path.GetDirectoryName(folder)!;
        var zip = UniqueFile(parent, Path.GetFileName(folder), ".zip");
        var stage = Path.Combine(parent, ".valdetec-export-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture) + ".zip");
        try
        {
            // The archive holds the folder itself as its top entry, not just its contents.
            ZipFile.CreateFromDirectory(folder, stage, CompressionLevel.Optimal, includeBaseDirectory: true);
            File.Move(stage, zip);
        }
        catch
        {
            // On failure only the partial ZIP is deleted. The exported folder stays where it was.
            if (File.Exists(stage)) File.Delete(stage);
            throw;
        }
        // The folder is removed only after the ZIP is in place. A failed removal is just logged
        // and leaves the folder beside the ZIP.
        TryDeleteDirectory(folder);
        return zip;
    }

    /// <summary>
    /// Runs <paramref name="write"/> with the destination folder (made when missing), a staging folder
    /// inside it and the backup's names; the staging folder is removed when the writing fails.
    /// </summary>
    private static async Task<TResult> StagedAsync<TResult>(BackupSession session, string destinationFolder,
        Func<string, string, Core.Categories.HandleResolver?, Task<TResult>> write, CancellationToken cancellationToken)
    {
        // Relative destinations are resolved against the current directory, and an existing folder
        // is simply reused.
        var root = Directory.CreateDirectory(Path.GetFullPath(destinationFolder)).FullName;
        // The GUID in "N" form is 32 hex digits, so each export stages under its own leading-dot
        // name inside the destination.
        var stage = Path.Combine(root, ".valdetec-export-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(stage);
        try
        {
            // Fetched inside the try so that a failure here also removes the freshly made staging
            // folder.
            var names = await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);
            return await write(root, stage, names).ConfigureAwait(false);
        }
        catch
        {
            TryDeleteDirectory(stage);
            throw;
        }
    }

    private static string UniqueDirectory(string parent, string baseName)
    {
        var candidate = Path.Combine(parent, baseName);
        // Names go "Chat", "Chat (2)", "Chat (3)". A file of the same name also blocks, since the
        // folder would not move onto it.
        for (var suffix = 2; Directory.Exists(candidate) || File.Exists(candidate); suffix++)
            candidate = Path.Combine(parent, $"{baseName} ({suffix})");
        return candidate;
    }

    private static string UniqueFile(string parent, string baseName, string extension)
    {
        var candidate = Path.Combine(parent, baseName + extension);
        // Names go "Chat.zip", "Chat (2).zip". A folder of the same name also blocks the file.
        for (var suffix = 2; File.Exists(candidate) || Directory.Exists(candidate); suffix++)
            candidate = Path.Combine(parent, baseName + " (" + suffix + ")" + extension);
        return candidate;
    }

    private static void TryDeleteDirectory(string folder)
    {
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(exception, "An unfinished messenger export folder could not be removed.");
        }
    }
}
