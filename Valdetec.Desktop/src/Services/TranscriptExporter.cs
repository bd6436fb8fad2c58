using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services.ExportAll;
using Valdetec.Infrastructure.DataSets;
namespace Valdetec.Desktop.Services;
/// <summary>Saves conversations as text, HTML, CSV or JSON. Each file is written beside its destination and moved into place only once it is complete.</summary>
public static partial class TranscriptExporter
{
    /// <summary>Longest conversation name kept from a group title -- a group's chat identifier concatenates the real display names of its members, so the raw name can run to the hundreds of characters and produce a filename Windows refuses.</summary>
    private const int LongestConversationName = 80;
    /// <summary>
    /// The title and note head every Recently Deleted export: they are the first lines of the text
    /// file, the "folder" and "note" properties of the JSON, and the HTML page's title and
    /// subtitle.
    /// </summary>
    public const string RecentlyDeletedTitle = "Recently Deleted";
    public const string RecentlyDeletedNote = "Messages the iPhone was keeping for up to 30 days after they were deleted.";
    
    /// <summary>
    /// Finds a path in the folder that no file occupies yet. It tries the plain name first and then
    /// numbered variants. For example, if "Chat.txt" and "Chat (2).txt" both exist, the result is
    /// "Chat (3).txt". The check and any later creation are separate steps, so the path is only
    /// known to be free at the moment it is checked.
    /// </summary>
    public static string UniquePath(string folder, string baseName, string extension) {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentException.ThrowIfNullOrEmpty(baseName);
        var candidate = Path.Combine(folder, baseName + extension);
        // Numbering starts at 2, because the unnumbered name counts as the first copy.
        for (var number = 2; File.Exists(candidate); number++) {
            candidate = Path.Combine(folder, $"{baseName} ({number}){extension}");
        }

        return candidate;
    }
    /// <summary>
    /// Runs the write callback against a fresh staging file beside the destination and returns the
    /// callback's result. The destination appears only once the callback has finished and the
    /// stream is closed. If anything fails (a thrown exception, cancellation, or a destination that
    /// already exists), the staging file is removed and the exception propagates unchanged.
    /// </summary>
    private static async Task<T> WriteAtomicAsync<T>(string path, Func<Stream, Task<T>> write,
        CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();
        // A new GUID in "N" format (32 hex digits) makes the staging name unique per call, so two
        // concurrent exports to the same path never share a staging file.
        var stage = path + ".partial-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        try {
            T result;
            // CreateNew fails rather than truncate an existing file. The 64 KiB buffer and
            // asynchronous I/O suit the long streamed writes the callbacks make.
            await using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 65536, FileOptions.Asynchronous)) {
                // The callback must not close the stream itself, which is why every caller wraps
                // it with leaveOpen: true. Disposing the FileStream at the end of this block
                // flushes it before the move.
                result = await write(output).ConfigureAwait(false);
            }
            // A cancellation that arrives after the last byte is written still aborts the export.
            // It goes through the catch below, so no finished-looking file is left behind.
            cancellationToken.ThrowIfCancellationRequested();
            // The two-argument File.Move throws if the destination exists, so an existing file is
            // never overwritten. Callers that want a fresh name get one from UniquePath first.
            File.Move(stage, path);
            return result;
        }
        catch {
            // TryDelete swallows I/O and access errors, so the rethrown exception is always the
            // original one rather than a failure from the cleanup.
            TryDelete(stage);
            throw;
        }
    }

    /// <summary>Writes one conversation as plain text. Returns the number of messages written.</summary>
    public static async Task<long> WriteAsync(IMessagesProvider provider, Conversation conversation,
        string path, CancellationToken cancellationToken, ExportDateRange? dates = null, HandleResolver? names = null) {
        // Writes a header block (conversation name, participants, export time, optional date
        // window and time zone), then a blank line, then one Line per message. The returned count
        // covers only messages that passed the date filter.
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(conversation);
        return await WriteAtomicAsync(path, async output => {
            long count = 0;
            // A bufferSize of -1 selects the writer's default size, and leaveOpen keeps the
            // staging FileStream for WriteAtomicAsync to close. UTF8Encoding(false) writes no
            // byte-order mark.
            await using var writer = new StreamWriter(output, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true);
            await writer.WriteLineAsync("Conversation: " + conversation.DisplayName).ConfigureAwait(false);
            if (conversation.Participants.Count > 0) {
                await writer.WriteLineAsync("With: " + People(conversation.Participants, names))
                    .ConfigureAwait(false);
            }

            // DateTimeOffset.Now is the local clock, so the stamp shows local wall time.
            await writer.WriteLineAsync($"Exported by Valdetec on {DateTimeOffset.Now:yyyy-MM-dd HH:mm}. The backup was read, never changed.")
                .ConfigureAwait(false);
            if (dates != null) {
                await writer.WriteLineAsync(dates.Sentence + ".").ConfigureAwait(false);
            }

            await writer.WriteLineAsync(ExportTimeZone.Sentence(TimeZoneInfo.Local)).ConfigureAwait(false);
            await writer.WriteLineAsync().ConfigureAwait(false);
            // Messages stream one at a time, so memory does not grow with the length of the
            // conversation.
            await foreach (var message in provider.EnumerateExportAsync(conversation.ChatRowId, cancellationToken).ConfigureAwait(false)) {
                cancellationToken.ThrowIfCancellationRequested();
                // A message outside the window is skipped before it is counted. With a date range,
                // the count can therefore be zero even for a long conversation.
                if (dates != null && !dates.Includes(message.Time)) {
                    continue;
                }

                await writer.WriteLineAsync(Line(message, names)).ConfigureAwait(false);
                count++;
            }

            return count;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one conversation as a self-contained HTML page. Every recoverable
    /// image is embedded as a data URL, so the file stays readable wherever it is moved.
    /// </summary>
    public static async Task<long> WriteHtmlAsync(BackupSession session, IMessagesProvider provider,
        Conversation conversation, string path, CancellationToken cancellationToken, ExportDateRange? dates = null) {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(conversation);
        return await WriteAtomicAsync(path, async output => {
            // Contact names are loaded inside the callback here, whereas the folder export loads
            // them before the staging file is created. Either way, a failure during loading
            // removes the staging file.
            var names = await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);
            await using var writer = new StreamWriter(output, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true);
            // The HTML writer produces both image counts as well, but this entry point returns
            // only the number of messages.
            var counts = await WriteHtmlDocumentAsync(writer, session, provider, conversation, cancellationToken,
                dates: dates, names: names).ConfigureAwait(false);
            return counts.MessageCount;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The result of a ZIP export: the archive, and how many conversations, messages and images it holds.</summary>
    public sealed record HtmlArchiveResult(string Path, long ConversationCount, long MessageCount,
        long EmbeddedImageCount, long MissingImageCount);

    /// <summary>
    /// The result of a folder export: the transcript, plus the attachment files saved
    /// beside it. The counts say how whole the export is -- an attachment still on the
    /// iPhone cannot be copied from the backup.
    /// </summary>
    public sealed record HtmlFolderResult(string Path, long MessageCount, long AttachmentCount,
        long MissingAttachmentCount, long AttachmentBytes);

    /// <summary>The result of writing one self-contained HTML page.</summary>
    private sealed record HtmlDocumentResult(long MessageCount, long EmbeddedImageCount, long MissingImageCount);

    /// <summary>One conversation's Recently Deleted messages.</summary>
    public sealed record DeletedConversation(string DisplayName, IReadOnlyList<string> Participants, bool IsGroup,
        IReadOnlyList<Message> Messages);

    /// <summary>
    /// Writes one conversation as a folder: the transcript beside an <c>attachments</c>
    /// folder holding the photos, videos and files it refers to, under their original
    /// names.
    /// </summary>
    public static async Task<HtmlFolderResult> WriteHtmlFolderAsync(BackupSession session,
        IMessagesProvider provider, Conversation conversation, string folder, string fileName,
        bool saveAttachments, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        // The folder must exist before the staging file, and the attachment files, are created
        // inside it.
        Directory.CreateDirectory(folder);
        // Without an AttachmentFolder the page falls back to describing each attachment in text.
        // That also keeps file: links out of the page's Content-Security-Policy, because
        // WriteHtmlStartAsync grants them only when attachments != null.
        AttachmentFolder? attachments = saveAttachments
            ? new AttachmentFolder(session, Path.Combine(folder, "attachments"), "attachments")
            : null;
        var path = Path.Combine(folder, fileName);
        // Contact names are resolved once, before any output exists, so a failure here leaves
        // nothing to clean up.
        var names = await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);

        var counts = await WriteAtomicAsync(path, async output => {
            await using var writer = new StreamWriter(output, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true);
            // Images are not embedded here, because the attachment folder links them instead. The
            // back link points one level up, to an index.html that sits beside this conversation's
            // folder. This export writes every message and applies no date window.
            return await WriteHtmlDocumentAsync(writer, session, provider, conversation, cancellationToken,
                attachments, embedImages: false, backLink: ("../index.html", "All conversations"), dates: null, names: names).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        // The result reports the folder's own Saved, Missing and Bytes counters rather than the
        // page's image counts. When attachments were not saved, all three are zero.
        return new HtmlFolderResult(path, counts.MessageCount, attachments?.Saved ?? 0,
            attachments?.Missing ?? 0, attachments?.Bytes ?? 0);
    }

    /// <summary>
    /// Writes all conversations as a ZIP of self-contained HTML pages behind an index page,
    /// with every recoverable image embedded.</summary>
    public static async Task<HtmlArchiveResult> WriteHtmlArchiveAsync(BackupSession session,
        IMessagesProvider provider, IReadOnlyList<Conversation> conversations, string path,
        CancellationToken cancellationToken, ExportDateRange? dates = null) {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(conversations);
        ArgumentException.ThrowIfNullOrEmpty(path);
        // With a date window, conversations with nothing inside it are left out
        if (dates != null) {
            // Each conversation is checked in turn with HasMessagesInAsync. A conversation whose
            // stored first and last times fall outside the window is settled without reading any
            // of its messages.
            var kept = new List<Conversation>(conversations.Count);
            foreach (var conversation in conversations) {
                if (await HasMessagesInAsync(provider, conversation, dates, cancellationToken)
                        .ConfigureAwait(false)) {
                    kept.Add(conversation);
                }
            }

            // The check runs before any file is staged, so an empty window fails with nothing to
            // delete.
            if (kept.Count == 0) {
                throw new ExportDateRangeEmptyException("No conversation has messages from the chosen dates.");
            }

            conversations = kept;
        }

        // The staging steps are those of WriteAtomicAsync, done inline: a unique partial name,
        // CreateNew, and deletion on any failure.
        var stage = path + ".partial-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        // Entry names carry a four-digit, one-based position, so two conversations with the same
        // display name still get distinct entries and the archive sorts in list order. For
        // example, the third conversation named "Family" becomes "0003 - Family.html".
        var entries = conversations.Select(static (conversation, index) =>
            (conversation, $"{index + 1:D4} - {SafeArchiveName(conversation.DisplayName)}.html")).ToArray();
        long totalMessages = 0, totalImages = 0, totalMissing = 0;
        // One set of contact names serves every page in the archive.
        var names = await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);
        try {
            await using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 65536, FileOptions.Asynchronous)) {
                // With leaveOpen false, disposing the archive writes the ZIP's central directory
                // and closes the FileStream. Both blocks must end before the move, or the file on
                // disk would be incomplete.
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: false, Encoding.UTF8)) {
                    // The index is written first and lists every entry. Its message counts come
                    // from Conversation.MessageCount, not from the date-filtered counts of the
                    // pages written after it.
                    var index = archive.CreateEntry("index.html", CompressionLevel.Fastest);
                    await using (var entryOutput = index.Open()) {
                        await using var writer = new StreamWriter(entryOutput, new UTF8Encoding(false), bufferSize: -1, leaveOpen: false);
                        await WriteArchiveIndexAsync(writer, entries, cancellationToken).ConfigureAwait(false);
                    }

                    // Only one entry stream is open at a time. ZipArchive in Create mode requires
                    // each entry to be closed before the next is created, which the using
                    // declarations do at the end of each iteration.
                    foreach (var item in entries) {
                        cancellationToken.ThrowIfCancellationRequested();
                        var entry = archive.CreateEntry(item.Item2, CompressionLevel.Fastest);
                        await using var entryOutput = entry.Open();
                        await using var writer = new StreamWriter(entryOutput, new UTF8Encoding(false), bufferSize: -1, leaveOpen: false);
                        var counts = await WriteHtmlDocumentAsync(writer, session, provider, item.conversation, cancellationToken,
                            dates: dates, names: names).ConfigureAwait(false);
                        totalMessages += counts.MessageCount;
                        totalImages += counts.EmbeddedImageCount;
                        totalMissing += counts.MissingImageCount;
                    }
                }
            }
            // As in WriteAtomicAsync, a late cancellation discards the finished archive instead of
            // moving it into place.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(stage, path);
            // ConversationCount is the number of entries written. After date filtering, that
            // counts only the conversations that had messages in the window.
            return new HtmlArchiveResult(path, entries.Length, totalMessages, totalImages, totalMissing);
        }
        catch { TryDelete(stage); throw; }
    }
    /// <summary>
    /// The attachments saved beside a transcript, by the phone's own names when possible.
    /// Two messages can each hold an <c>photo.jpg</c>, so a name already taken gets a
    /// numbered suffix. The transcript links each attachment here with a path relative
    /// to itself, so the folder can be moved without breaking a link.
    /// </summary>
    private sealed partial class AttachmentFolder(BackupSession session, string folder, string href) {
        /// <summary>
        /// Filenames claimed so far in this folder, compared case-insensitively, so "Photo.JPG" and
        /// "photo.jpg" count as the same name.
        /// </summary>
        readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Attachments saved into the folder.</summary>
        public long Saved { get; private set; }
        /// <summary>Attachments whose content is not in this backup or could not be retrieved.</summary>
        public long Missing { get; private set; }
        /// <summary>Total bytes saved.</summary>
        public long Bytes { get; private set; }
        /// <summary>Picks a filename for the next attachment. A name the phone used more than once -- two messages can each hold an <c>photo.jpg</c> -- or one another attachment already has, gets a numbered suffix; the same name is no safe substitute for the other file.</summary>
        private string Claim(string wanted) {
            // GetFileName drops any directory part of the phone's name before
            // DataSetExporter.SafeName cleans it. The stem and extension are split so that a
            // number can go between them.
            var name = DataSetExporter.SafeName(Path.GetFileName(wanted));
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            var candidate = name;
            var number = 2;
            // A candidate must be both unclaimed in this export and absent from disk, which
            // catches files left in the folder by an earlier run. For example, a second
            // "photo.jpg" becomes "photo (2).jpg", then "photo (3).jpg", and so on. A name added
            // to the set and then rejected because the file exists stays reserved, which is
            // harmless.
            while (!_names.Add(candidate) || File.Exists(Path.Combine(folder, candidate))) {
                candidate = string.Create(CultureInfo.InvariantCulture, $"{stem} ({number}){extension}");
                number++;
            }

            return candidate;
        }
    }
    /// <summary>Whether a conversation has any message inside <paramref name="dates"/>. The stored first and last message times settle many conversations without reading a message.</summary>
    internal static async Task<bool> HasMessagesInAsync(IMessagesProvider provider, Conversation conversation,
        ExportDateRange dates, CancellationToken cancellationToken) {
        // A conversation whose newest message is older than the window, or whose
        // oldest is at or past its end, has nothing in it
        if (conversation.LastMessageTime is { } last && last < dates.Start) {
            return false;
        }
        // When only the last time is known, it stands in for the first. A single known time at or
        // after the window's end rules the conversation out.
        if ((conversation.FirstMessageTime ?? conversation.LastMessageTime) is { } first && first >= dates.End) {
            return false;
        }

        // If the stored times are missing or straddle the window, the messages are read until the
        // first one inside it. In the worst case the whole conversation is read and the result is
        // false.
        await foreach (var message in provider.EnumerateExportAsync(conversation.ChatRowId, cancellationToken).ConfigureAwait(false)) {
            if (dates.Includes(message.Time)) {
                return true;
            }
        }

        return false;
    }
    private static async Task WriteArchiveIndexAsync(TextWriter writer, IReadOnlyList<(Conversation Conversation, string Href)> entries,
        CancellationToken cancellationToken) {
        // The index page's policy allows only inline styles, so no script or outside resource
        // loads when the archive is opened.
        await writer.WriteLineAsync("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">").ConfigureAwait(false);
        await writer.WriteLineAsync("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\"><title>Valdetec message archive</title>").ConfigureAwait(false);
        await writer.WriteLineAsync("<style>body{font-family:system-ui,'Segoe UI',sans-serif;margin:2rem auto;max-width:48rem;padding:0 1rem;background:#f5f5f7;color:#111}h1{font-size:1.4rem}ul{padding:0;list-style:none}li{margin:.4rem 0}a{display:block;padding:.7rem .9rem;border-radius:.7rem;background:#fff;color:#056b67;text-decoration:none}small{display:block;color:#666;margin-top:.15rem}</style></head><body><h1>All conversations</h1><p>Each conversation is a self-contained HTML file with every recoverable image embedded.</p><ul>").ConfigureAwait(false);
        foreach (var (conversation, href) in entries) {
            cancellationToken.ThrowIfCancellationRequested();
            // The href is percent-encoded for the URL and the display name is HTML-encoded,
            // because both come from conversation names that may contain spaces, quotes or angle
            // brackets.
            await writer.WriteLineAsync("<li><a href=\"" + EncodeUrl(href) + "\">" + Encode(conversation.DisplayName)
                + "<small>" + Encode(SizeFormat.Count(conversation.MessageCount, "message")) + "</small></a></li>").ConfigureAwait(false);
        }
        await writer.WriteLineAsync("</ul></body></html>").ConfigureAwait(false);
    }
    /// <summary>A conversation name made safe as an entry name in the archive: invalid characters become underscores, it is cut at 100 characters, and trailing spaces and periods are trimmed.</summary>
    private static string SafeArchiveName(string name) {
        // Which characters count as invalid comes from Path.GetInvalidFileNameChars, so the set
        // depends on the platform. '/' is invalid everywhere, so "A/B" becomes "A_B".
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new StringBuilder(Math.Min(name.Length, 100));
        foreach (var value in name) {
            if (sanitized.Length >= 100) {
                break;
            }

            sanitized.Append(Array.IndexOf(invalid, value) >= 0 ? '_' : value);
        }

        // Whitespace is trimmed from both ends, then trailing periods are removed. A name of only
        // dots or spaces, such as "...", ends up empty and is replaced with "Conversation".
        var safe = sanitized.ToString().Trim().TrimEnd('.');
        return safe.Length == 0 ? "Conversation" : safe;
    }
    /// <summary>
    /// Uri.EscapeDataString also escapes '/', so turning %2F back into '/' keeps any path separator
    /// in the href. For example, "0001 - A B.html" becomes "0001%20-%20A%20B.html".
    /// </summary>
    private static string EncodeUrl(string value) => Uri.EscapeDataString(value)
        .Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
    private static void TryDelete(string path) {
        // Deletion is best effort. I/O and access errors are ignored so that cleanup never hides
        // the error that triggered it, but any other exception type still propagates.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Every piece of text that comes from the backup or the user passes through here before it
    /// goes into HTML.
    /// </summary>
    private static string Encode(string value) => WebUtility.HtmlEncode(value);
    /// <summary>A handle's resolved name (or, unresolved, the handle itself), or "Unknown" when there is no handle.</summary>
    private static string Person(string? handle, HandleResolver? names) =>
        handle is null ? "Unknown" : names?.ResolveName(handle) ?? handle;

    /// <summary>Who sent one message -- the shared rule, so the page, the CSV and the JSON name people the same way. The device's own account has no handle, so an outgoing message is credited to "Me".</summary>
    private static string Sender(Message message, HandleResolver? names) =>
        message.IsFromMe ? "Me" : Person(message.SenderId, names);

    /// <summary>Everyone in a conversation, with the name the contacts know each one by ahead of the handle when there is one.</summary>
    private static string People(IReadOnlyList<string> participants, HandleResolver? names) => string.Join(", ", participants.Select(handle => {
        // Unlike Person, an empty resolved name counts as no name. For example, a handle with a
        // known contact name is shown as "Name (handle)", and an unknown handle is shown on its
        // own.
        var name = names?.ResolveName(handle);
        return (name is not { Length: > 0 }) ? handle : $"{name} ({handle})";
    }));

    /// <summary>The handle-naming rule as the function <c>MessageDescriptions</c> takes, or none at all when the caller names no contacts.</summary>
    private static Func<string, string>? Display(HandleResolver? names) =>
        names == null ? null : handle => Person(handle, names);
    /// <summary>
    /// Builds one line of the plain-text transcript: a bracketed local time, then either an event
    /// sentence or the sender and body, followed by bracketed annotations in a fixed order. Every
    /// multi-line part is flattened with ReplaceLineEndings(" "), so each message stays on exactly
    /// one line.
    /// </summary>
    private static string Line(Message message, HandleResolver? names) {
        var line = new StringBuilder(160);
        line.Append('[');
        // The pattern is fixed, but the current culture still supplies the digits and separators.
        // A message with no time shows "[unknown time]".
        line.Append(message.Time == null ? "unknown time" : message.Time.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture));
        line.Append("] ");
        // A classified event replaces the sender and body entirely and keeps only the deleted
        // note. An unsent event falls through to the normal path and is shown as unsent instead.
        if (message.Event is { } sentence && !message.IsUnsent) {
            line.Append(MessageDescriptions.EventSentence(sentence, Display(names)));
            AppendDeletedNote(line, message);
            return line.ToString();
        }
        line.Append(Sender(message, names));
        line.Append(": ");
        // For an unsent message the link preview, reply, and effect are all suppressed, so nothing
        // of the withdrawn content is printed.
        var app = message.IsUnsent ? null : message.App;
        if (!message.IsUnsent && message.ReplyTo is { } replyTo) {
            line.Append('(').Append(DescribeReply(replyTo, names).ReplaceLineEndings(" ")).Append(") ");
        }

        // Only the first matching body is written. A message with only attachments or a preview
        // gets no body text, and "(no text)" appears only when there is nothing else at all.
        if (message.IsUnsent) {
            line.Append("(this message was unsent)");
        }
        else if (message.IsSystemEvent) {
            line.Append("(conversation event)");
        }
        else if (message.Text is { Length: > 0 } text) {
            line.Append(text.ReplaceLineEndings(" "));
        }
        else if (message.Origin == TextOrigin.Undecodable) {
            line.Append("(this message could not be decoded)");
        }
        else if (message.Attachments.Count == 0 && app is null) {
            line.Append("(no text)");
        }

        if (app is not null) {
            // If nothing followed the "Sender: " prefix, the line already ends in a space, so the
            // bracket is added without a second one. For example, a preview-only message reads
            // "Me: [label]".
            line.Append(line[^1] == ' ' ? "[" : " [").Append(DescribeApp(app).ReplaceLineEndings(" ")).Append(']');
        }

        // "(edited)" always appears on an edited message, and the earlier versions are listed only
        // when the history holds any.
        if (message.IsEdited) {
            line.Append(" (edited)");
            if (message.EditHistory is { Count: > 0 } edits) {
                line.Append(" [earlier versions: ");
                line.AppendJoin("; ", edits.Select(edit => DescribeEdit(edit).ReplaceLineEndings(" ")));
                line.Append(']');
            }
        }

        // The effect is shown only for a message that was not unsent, matching how the preview and
        // reply are handled.
        if (!message.IsUnsent && message.Effect is { Length: > 0 } effect) {
            line.Append(" [sent with ").Append(effect).Append(']');
        }

        if (message.Attachments.Count > 0) {
            line.Append(" [attachments: ");
            line.AppendJoin(", ", message.Attachments.Select(Describe));
            line.Append(']');
        }

        if (message.Tapbacks.Count > 0) {
            line.Append(" [reactions: ");
            line.AppendJoin("; ", message.Tapbacks.Select(tapback => DescribeTapback(tapback, names)));
            line.Append(']');
        }

        // Receipts are joined with " | " here, rather than " · " as in the HTML view, and the
        // bracket is left out entirely when neither time is known.
        var receipt = ReceiptText(message.DeliveredAt, message.ReadAt, " | ");
        if (receipt.Length > 0) {
            line.Append(" [").Append(receipt).Append(']');
        }
        AppendDeletedNote(line, message);
        return line.ToString();
        // This local function is shared by both exits of Line, so an event and a normal message
        // carry the same deleted note.
        void AppendDeletedNote(StringBuilder line, Message message) {
            if (message.DeletedAt is { } deleted) {
                line.Append(" [deleted ").Append(deleted.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture)).Append(']');
            }
        }
    }

    /// <summary>"Delivered …" / "Read …", in local time, joined by <paramref name="separator"/>.</summary>
    private static string ReceiptText(DateTimeOffset? deliveredAt, DateTimeOffset? readAt, string separator) {
        // Each part is included only when its time is known. With neither time the result is an
        // empty string, which callers treat as "no receipt".
        var parts = new List<string>(2);
        if (deliveredAt != null) {
            parts.Add("Delivered " + deliveredAt.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        }
        if (readAt != null) {
            parts.Add("Read " + readAt.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        }
        return string.Join(separator, parts);
    }
    /// <summary>One attachment, with whatever its state explains.</summary>
    private static string Describe(MessageAttachment attachment) => attachment.State switch {
        AttachmentState.Available => attachment.Name,
        AttachmentState.MissingFromBackup => attachment.IsInICloud
            ? attachment.Name + " — kept in iCloud, not on the iPhone"
            : attachment.Name + " — not in this backup",
        AttachmentState.Locked => attachment.Name + " — locked to its device",
        _ => attachment.Name + " — damaged"
    };
    /// <summary>A message's status, by the first rule that applies.</summary>
    private static string MessageStatus(Message message) {
        // The arms are tried in order, so each message gets exactly one status. For example, a
        // message that was both edited and later unsent reports "unsent", and a sent message that
        // was edited reports "edited" rather than "sent".
        return message switch {
            { IsUnsent: true } => "unsent",
            { IsSystemEvent: true } => "conversation event",
            { IsEdited: true } => "edited",
            { Origin: TextOrigin.Undecodable } => "undecodable",
            { IsFromMe: true } => "sent",
            _ => "received"
        };
    }
    /// <summary>A reaction: what it was ("loved", a custom emoji) and who from.</summary>
    private static string DescribeTapback(TapbackSummary tapback, HandleResolver? names) {
        // A sticker reaction with a known sticker attachment replaces the verb with the sticker's
        // description. Any other kind keeps the verb from MessageDescriptions.TapbackVerb.
        var verb = MessageDescriptions.TapbackVerb(tapback);
        if (tapback.Kind == TapbackKind.Sticker && tapback.Sticker is { } sticker) {
            verb = $"sticker ({Describe(sticker)})";
        }

        return verb + " by " + string.Join(", ", tapback.From.Select(from => Person(from, names)));
    }
    /// <summary>A shared link or stored preview, kept in full here -- the HTML view truncates for its cards and this record does not.</summary>
    private static string DescribeApp(MessageAppContent app) {
        // The URL is appended only when the label does not already contain it, which avoids
        // printing the same address twice when the label is itself the URL.
        var label = MessageDescriptions.AppLabel(app);
        return app.Url is { Length: > 0 } url && !label.Contains(url, StringComparison.Ordinal) ? $"{label} — {url}" : label;
    }
    private static string DescribeReply(MessageReplyReference reply, HandleResolver? names) {
        // A reply whose RowId is null returns the fixed "not in this backup" text, whoever sent
        // the original. A reply to a message from an unknown sender reads "Replying to someone".
        var who = reply.IsFromMe ? "Me" : reply.SenderId is null ? "someone" : Person(reply.SenderId, names);
        if (reply.RowId is null) {
            return "Reply to a message that is not in this backup";
        }

        var about = reply.Snippet;
        return string.IsNullOrEmpty(about) ? "Replying to " + who : $"Replying to {who}: “{about}”";
    }
    /// <summary>An edited message's earlier version, or that its wording could not be recovered.</summary>
    private static string DescribeEdit(MessageEdit edit) {
        // Each earlier version is quoted with curly quotes. The time is added in the short general
        // format when it is known, for example “old wording” followed by the time in parentheses.
        var wording = edit.Text is { Length: > 0 } text ? "“" + text + "”" : "(wording not recoverable)";
        return edit.Time == null ? wording : wording + " (" + edit.Time.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + ")";
    }
    /// <summary>A conversation's file name: its name, made safe and short enough, with the days its messages span when they are known.</summary>
    public static string ConversationFileName(string? name, DateTimeOffset? first, DateTimeOffset? last) {
        // A null name is treated as empty, and the name is shortened before it is cleaned, so the
        // 80-character limit applies to the phone's text rather than to the cleaned result.
        var label = (name ?? string.Empty).Trim();
        var safe = ExportFiles.SafeName(Shorten(label));
        // If only one end is known, it serves as both, so the span collapses to a single day. With
        // neither end known, the name is returned without any days.
        if ((first ?? last) is { } start && (last ?? first) is { } finish) {
            return safe + ", " + SaveNames.Days(DateOnly.FromDateTime(start.ToLocalTime().Date), DateOnly.FromDateTime(finish.ToLocalTime().Date));
        }
        return safe;
    }
    /// <summary>A conversation name short enough to be a filename component, cut between whole characters so an emoji is never split.</summary>
    private static string Shorten(string name) {
        // The name is walked one text element (grapheme) at a time, and the cut is made at the
        // last whole element that ends within 80 characters.
        if (name.Length <= LongestConversationName) {
            return name;
        }

        var end = 0;
        while (end < name.Length) {
            // An emoji made of a surrogate pair or a joined sequence counts as one element of
            // length 2 or more. If such an element starts at position 79 and is 2 long, next is
            // 81, so the cut stays at 79.
            var next = end + StringInfo.GetNextTextElementLength(name, end);
            if (next > LongestConversationName) {
                break;
            }

            end = next;
        }

        // Trailing spaces left by the cut are removed, so the filename does not end in whitespace.
        return name[..end].TrimEnd();
    }
    /// <summary>Writes Recently Deleted messages as plain text, one labelled section per chat.</summary>
    public static async Task<long> WriteRecentlyDeletedAsync(IReadOnlyList<DeletedConversation> conversations,
        string path, CancellationToken cancellationToken, HandleResolver? names = null) {
        // Unlike the live exports, this uses no provider and no date filter. It writes each
        // conversation's in-memory Messages list in the order given.
        ArgumentNullException.ThrowIfNull(conversations);
        return await WriteAtomicAsync(path, async output => {
            long count = 0;
            await using var writer = new StreamWriter(output, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true);
            await writer.WriteLineAsync(RecentlyDeletedTitle).ConfigureAwait(false);
            await writer.WriteLineAsync(RecentlyDeletedNote).ConfigureAwait(false);
            await writer.WriteLineAsync($"Exported by Valdetec on {DateTimeOffset.Now:yyyy-MM-dd HH:mm}. The backup was read, never changed.")
                .ConfigureAwait(false);
            foreach (var conversation in conversations) {
                cancellationToken.ThrowIfCancellationRequested();
                // A blank line separates each conversation's section from the previous one,
                // including the header block.
                await writer.WriteLineAsync().ConfigureAwait(false);
                await writer.WriteLineAsync("Conversation: " + conversation.DisplayName).ConfigureAwait(false);
                if (conversation.Participants.Count > 0) {
                    await writer.WriteLineAsync("With: " + People(conversation.Participants, names))
                        .ConfigureAwait(false);
                }

                // Messages go through the same Line rendering as the live transcript, so each one
                // already carries its own "[deleted …]" note.
                foreach (var message in conversation.Messages) {
                    await writer.WriteLineAsync(Line(message, names)).ConfigureAwait(false);
                    count++;
                }
            }

            return count;
        }, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>Writes Recently Deleted messages as CSV, rows ordered by conversation then time.</summary>
    public static async Task<long> WriteRecentlyDeletedCsvAsync(IReadOnlyList<DeletedConversation> conversations,
        string path, CancellationToken cancellationToken, HandleResolver? names = null) {
        ArgumentNullException.ThrowIfNull(conversations);
        return await WriteAtomicAsync(path, async output => {
            long count = 0;
            // The byte-order mark lets spreadsheet programs detect UTF-8, and the CRLF line
            // endings follow the CSV convention of RFC 4180.
            await using var writer = new StreamWriter(output, new UTF8Encoding(true), bufferSize: -1, leaveOpen: true) {
                NewLine = "\r\n"
            };
            // The two extra columns go after the standard ones. The all-conversations CSV instead
            // puts its Conversation column first.
            string[] header = [.. CsvHeader, "Conversation", "DeletedAt"];
            await writer.WriteLineAsync(CsvWriter.Line(header)).ConfigureAwait(false);
            foreach (var conversation in conversations) {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var message in conversation.Messages) {
                    // Everything CsvFields writes for an intact message, plus the conversation and when it was deleted
                    var fields = CsvFields(message, names);
                    // The conversation's name and the deletion time are added to the shared
                    // fields. A missing deletion time leaves an empty cell, so every row keeps the
                    // same width.
                    fields.Add(conversation.DisplayName);
                    fields.Add(message.DeletedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty);
                    await writer.WriteLineAsync(CsvWriter.Line(fields)).ConfigureAwait(false);
                    count++;
                }
            }

            return count;
        }, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>Writes Recently Deleted messages as JSON.</summary>
    public static async Task<long> WriteRecentlyDeletedJsonAsync(IReadOnlyList<DeletedConversation> conversations,
        string path, CancellationToken cancellationToken, HandleResolver? names = null) {
        ArgumentNullException.ThrowIfNull(conversations);
        return await WriteAtomicAsync(path, async output => {
            long count = 0;
            // The Utf8JsonWriter writes straight to the staging stream and is disposed before
            // WriteAtomicAsync closes that stream, so the final flush below must happen before it
            // returns.
            await using var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();
            writer.WriteString("folder", RecentlyDeletedTitle);
            writer.WriteString("note", RecentlyDeletedNote);
            writer.WriteStartArray("conversations");
            foreach (var conversation in conversations) {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteString("DisplayName", conversation.DisplayName);
                writer.WritePropertyName("Participants");
                // The participants are written as a raw array of handles. Unlike WriteJsonAsync,
                // no resolved names are added.
                JsonSerializer.Serialize(writer, conversation.Participants, IndentedJson);
                writer.WriteBoolean("IsGroup", conversation.IsGroup);
                writer.WriteStartArray("messages");
                foreach (var message in conversation.Messages) {
                    // The message is serialised to a node first so that a "deletedAt" property can
                    // be added to it. A message is written and counted only when it serialises to
                    // an object. A missing deletion time becomes JSON null.
                    if (JsonSerializer.SerializeToNode(JsonMessage(message, names), IndentedJson) is System.Text.Json.Nodes.JsonObject node) {
                        node["deletedAt"] = message.DeletedAt is { } deleted ? System.Text.Json.Nodes.JsonValue.Create(deleted) : null;
                        node.WriteTo(writer);
                        count++;
                    }

                    // The writer buffers internally, so it is flushed whenever 64 KiB are pending.
                    // That keeps memory bounded however many messages a conversation holds.
                    if (writer.BytesPending >= 65536) {
                        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            // The closing brackets may still be buffered, so one last flush is needed before the
            // stream is closed and moved.
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            return count;
        }, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>Writes Recently Deleted messages as one HTML page, with chat bubbles.</summary>
    public static async Task<long> WriteRecentlyDeletedHtmlAsync(BackupSession session,
        IReadOnlyList<DeletedConversation> conversations, string path, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(conversations);
        // Contact names are loaded once, before staging, and used for both the participant lines
        // and the bubbles.
        var names = await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);
        return await WriteAtomicAsync(path, async output => {
            long count = 0;
            await using var writer = new StreamWriter(output, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true);
            // Images are embedded, since there is no folder of files, so the policy allows only
            // data: images. The extra CSS styles the per-conversation h2.chat headings and "With:"
            // lines, which the standard stylesheet lacks.
            await WriteHtmlStartAsync(writer, RecentlyDeletedTitle,
                [RecentlyDeletedNote],
                allowFiles: false,
                backLink: null,
                extraCss: "h2.chat{font-size:1rem;color:#111;text-align:left;margin:2rem 0 .1rem}p.with{font-size:.78rem;color:#666;margin:0 0 .4rem}")
                .ConfigureAwait(false);
            foreach (var conversation in conversations) {
                cancellationToken.ThrowIfCancellationRequested();
                await writer.WriteLineAsync($"<section><h2 class=\"chat\">{Encode(conversation.DisplayName)}</h2>")
                    .ConfigureAwait(false);
                if (conversation.Participants.Count > 0) {
                    await writer.WriteLineAsync($"<p class=\"with\">With: {Encode(People(conversation.Participants, names))}</p>")
                        .ConfigureAwait(false);
                }
                // The day is reset for each conversation, so every section starts with its own
                // date heading.
                DateTime? day = null;
                foreach (var message in conversation.Messages) {
                    if (message.Time?.ToLocalTime().Date is { } date && date != day) {
                        day = date;
                        await writer.WriteLineAsync($"<h2>{Encode(date.ToString("D", CultureInfo.CurrentCulture))}</h2>")
                            .ConfigureAwait(false);
                    }
                    // No AttachmentFolder is passed, so images are embedded as data URLs. The
                    // embedded and missing counts that WriteBubbleAsync returns are not used here.
                    await WriteBubbleAsync(writer, session, message, conversation.IsGroup, cancellationToken, names: names).ConfigureAwait(false);
                    count++;
                }
                await writer.WriteLineAsync("</section>").ConfigureAwait(false);
            }
            // This closes the <main> element that WriteHtmlStartAsync left open.
            await writer.WriteLineAsync("</main></body></html>").ConfigureAwait(false);
            return count;
        }, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// The serializer keeps .NET property names as they are, so anonymous-type members appear in
    /// PascalCase.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new() { WriteIndented = true };
    /// <summary>
    /// The column order must match the list built by CsvFields, entry for entry. Both
    /// per-conversation and combined CSVs extend this header rather than redefining it.
    /// </summary>
    private static readonly string[] CsvHeader = ["Timestamp", "DeliveredAt", "ReadAt", "Direction", "Sender", "Text",
        "Status", "Attachments", "Reactions", "Service", "GUID", "Event", "Link", "ReplyTo", "EditHistory", "Effect",
        "SenderName"];
    /// <summary>Writes one conversation's messages as CSV.</summary>
    public static async Task<long> WriteCsvAsync(IMessagesProvider provider, Conversation conversation, string path,
        CancellationToken cancellationToken, ExportDateRange? dates = null, HandleResolver? names = null) {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(conversation);
        return await WriteAtomicAsync(path, async output => {
            long count = 0;
            // As in the other CSV writers, the file gets a byte-order mark and CRLF line endings.
            await using var writer = new StreamWriter(output, new UTF8Encoding(true), bufferSize: -1, leaveOpen: true) {
                NewLine = "\r\n"
            };
            // The header is written even when no message passes the filter, so an empty window
            // still yields a valid, header-only CSV.
            await writer.WriteLineAsync(CsvWriter.Line(CsvHeader)).ConfigureAwait(false);
            await foreach (var message in provider.EnumerateExportAsync(conversation.ChatRowId, cancellationToken).ConfigureAwait(false)) {
                cancellationToken.ThrowIfCancellationRequested();
                if (dates != null && !dates.Includes(message.Time)) {
                    continue;
                }

                await writer.WriteLineAsync(CsvWriter.Line(CsvFields(message, names))).ConfigureAwait(false);
                count++;
            }

            return count;
        }, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>Writes the whole backup's messages as one CSV file, in the same column shape as the per-conversation CSV, plus a leading Conversation column. Only conversations with a message written are counted.</summary>
    public static async Task<(long Conversations, long Messages)> WriteAllCsvAsync(
        IMessagesProvider provider, IReadOnlyList<Conversation> conversations, string path,
        CancellationToken cancellationToken, ExportDateRange? dates = null, HandleResolver? names = null) {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(conversations);
        (long Conversations, long Messages) counts = await WriteAtomicAsync(path, async output => {
            long conversationCount = 0, messageCount = 0;
            await using var writer = new StreamWriter(output, new UTF8Encoding(true), bufferSize: -1, leaveOpen: true) {
                NewLine = "\r\n"
            };
            // The Conversation column is put first, and each row below is prefixed to match.
            string[] header = ["Conversation", .. CsvHeader];
            await writer.WriteLineAsync(CsvWriter.Line(header)).ConfigureAwait(false);
            foreach (var conversation in conversations) {
                // A conversation counts only if at least one of its messages passed the filter.
                // Conversations with no messages in the window add nothing to the total.
                var wrote = false;
                await foreach (var message in provider.EnumerateExportAsync(conversation.ChatRowId, cancellationToken).ConfigureAwait(false)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (dates != null && !dates.Includes(message.Time)) {
                        continue;
                    }

                    // The same fields as the per-conversation CSV, prefixed with the conversation's name
                    var fields = CsvFields(message, names);
                    await writer.WriteLineAsync(CsvWriter.Line([conversation.DisplayName, .. fields])).ConfigureAwait(false);
                    messageCount++;
                    wrote = true;
                }

                if (wrote) {
                    conversationCount++;
                }
            }

            return (conversationCount, messageCount);
        }, cancellationToken).ConfigureAwait(false);
        // This check runs after the file has already been moved into place. An export with a date
        // window and no rows is then deleted again and reported as an empty range.
        if (dates != null && counts.Messages == 0) {
            TryDelete(path);
            throw new ExportDateRangeEmptyException("No conversation has messages from the chosen dates.");
        }
        return counts;
    }
    /// <summary>One message as a CSV record, in <c>CsvHeader</c> column order. Every CSV export calls this, so the files cannot drift out of shape.</summary>
    private static List<string> CsvFields(Message message, HandleResolver? names) {
        var app = message.IsUnsent ? null : message.App;
        // The Text column falls back from the message text to the event sentence and then to the
        // preview's label, so event and preview-only rows are not blank. The Event and Link
        // columns still carry those details separately.
        return [
            message.Time?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            message.DeliveredAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            message.ReadAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            message.IsFromMe
                ? "outgoing"
                : "incoming",
            message.IsFromMe ? "Me" : message.SenderId ?? string.Empty,
            message.Text
                ?? (message.Event is { } textEvent ? MessageDescriptions.EventSentence(textEvent, Display(names)) : null)
                ?? (app is null ? null : MessageDescriptions.AppLabel(app))
                ?? string.Empty,
            MessageStatus(message),
            // Semicolon-joined, like the reactions
            string.Join("; ", message.Attachments.Select(Describe)),
            string.Join("; ", message.Tapbacks.Select(tapback => DescribeTapback(tapback, names))),
            message.Service ?? string.Empty,
            message.MessageGuid ?? string.Empty,
            message.Event is { } sentence ? MessageDescriptions.EventSentence(sentence, Display(names)) : string.Empty,
            app is null ? string.Empty : DescribeApp(app),
            message.ReplyTo is { } replyTo ? DescribeReply(replyTo, names) : string.Empty,
            // Semicolon-joined, like the reactions -- one column, not a new file format
            string.Join("; ", (message.EditHistory ?? []).Select(DescribeEdit)),
            message.Effect ?? string.Empty,
            Sender(message, names)
        ];
    }

    /// <summary>Writes one conversation as JSON: the conversation, then its messages.</summary>
    public static async Task<long> WriteJsonAsync(IMessagesProvider provider, Conversation conversation, string path,
        CancellationToken cancellationToken, ExportDateRange? dates = null, HandleResolver? names = null) {
        // The output is one object holding "conversation", an optional "dates" and a "messages"
        // array, written incrementally so that large conversations are streamed.
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(conversation);
        return await WriteAtomicAsync(path, async output => {
            long count = 0;
            await using var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();
            writer.WritePropertyName("conversation");
            // Names runs parallel to Participants, one resolved name per handle, or the handle
            // itself when no name resolves.
            JsonSerializer.Serialize(writer, new {
                conversation.DisplayName,
                conversation.Participants,
                Names = conversation.Participants.Select(handle => Person(handle, names)),
                conversation.IsGroup
            }, IndentedJson);
            if (dates != null) {
                writer.WritePropertyName("dates");
                // Serialising as object makes the serializer use the manifest's runtime type, so
                // all of its properties are written rather than only those of its declared type.
                JsonSerializer.Serialize<object>(writer, dates.Manifest, IndentedJson);
            }
            writer.WriteStartArray("messages");
            await foreach (var message in provider.EnumerateExportAsync(conversation.ChatRowId, cancellationToken).ConfigureAwait(false)) {
                cancellationToken.ThrowIfCancellationRequested();
                if (dates != null && !dates.Includes(message.Time)) {
                    continue;
                }

                // Each message is serialised straight into the open array. The count goes up only
                // for messages that passed the filter.
                JsonSerializer.Serialize(writer, JsonMessage(message, names), IndentedJson);
                count++;
                // The writer is flushed once 64 KiB are buffered, as in the Recently Deleted JSON,
                // so memory stays bounded.
                if (writer.BytesPending >= 65536) {
                    await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            return count;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>One message as a JSON object.</summary>
    private static object JsonMessage(Message message, HandleResolver? names) {
        // Unsent messages drop their preview here too, so Link is null for them.
        var app = message.IsUnsent ? null : message.App;
        // Sender keeps the raw handle (or "Me"), while Name holds the resolved name from Sender. A
        // null SenderId on an incoming message gives a null Sender but the Name "Unknown".
        return new {
            message.Time,
            DeliveredAt = message.DeliveredAt,
            ReadAt = message.ReadAt,
            Direction = message.IsFromMe ? "outgoing" : "incoming",
            Sender = message.IsFromMe ? "Me" : message.SenderId,
            Name = Sender(message, names),
            message.Text,
            Status = MessageStatus(message),
            message.Service,
            message.MessageGuid,
            Attachments = message.Attachments.Select(attachment => new { attachment.Name, attachment.MimeType, Bytes = attachment.TotalBytes, State = attachment.State.ToString() }),
            Reactions = message.Tapbacks.Select(tapback => new { Kind = tapback.Kind.ToString(), tapback.Emoji, tapback.From, Sticker = tapback.Sticker?.Name }),
            Event = message.Event is { } sentence ? new { Kind = sentence.Kind.ToString(),
                Sentence = MessageDescriptions.EventSentence(sentence, Display(names)),
                Actor = sentence.ActorIsMe ? "Me" : sentence.ActorId,
                SubjectID = sentence.TargetId, sentence.Title } : null,
            // The preview's kind, source, saved title and summary, and its URL
            Link = app is null ? null : new { Kind = app.Kind.ToString(), app.BundleId, app.Title, app.Summary, app.Url, app.SiteName },
            ReplyTo = message.ReplyTo is { } replyTo ? new { Guid = replyTo.MessageGuid, Who = replyTo.IsFromMe ? "Me" : replyTo.SenderId, Name = replyTo.IsFromMe ? "Me" : Person(replyTo.SenderId, names), Snippet = replyTo.Snippet } : null,
            EditHistory = message.EditHistory?.Select(edit => new { When = edit.Time, Text = edit.Text }),
            Effect = message.Effect
        };
    }

    /// <returns>The number of messages written, and of images embedded or missing.</returns>
    private static async Task<TranscriptExporter.HtmlDocumentResult> WriteHtmlDocumentAsync(TextWriter writer,
        BackupSession session, IMessagesProvider provider, Conversation conversation,
        CancellationToken cancellationToken, AttachmentFolder? attachments = null, bool embedImages = true,
        (string Href, string Text)? backLink = null, ExportDateRange? dates = null, HandleResolver? names = null) {
        // Writes a complete page to a writer the caller owns. It writes the head, then a date
        // heading whenever the local day changes, then one bubble per message in the window. It
        // returns the message count and the image counts reported by each bubble.
        long count = 0, embeddedImages = 0, missingImages = 0;
        // These subtitle lines appear under the title: participants, the date window and the time
        // zone, each only when it applies.
        var dayOnePage = new List<string>();
        if (conversation.Participants.Count > 0) {
            dayOnePage.Add("With: " + People(conversation.Participants, names));
        }

        if (dates != null) {
            dayOnePage.Add(dates.Sentence + ".");
        }

        dayOnePage.Add(ExportTimeZone.Sentence(TimeZoneInfo.Local));
        // File links are allowed in the page's policy only when an attachment folder exists.
        await WriteHtmlStartAsync(writer, conversation.DisplayName, dayOnePage, attachments != null,
            backLink).ConfigureAwait(false);
        DateTime? day = null;
        await foreach (var message in provider.EnumerateExportAsync(conversation.ChatRowId, cancellationToken).ConfigureAwait(false)) {
            cancellationToken.ThrowIfCancellationRequested();
            if (dates != null && !dates.Includes(message.Time)) {
                continue;
            }

            // A message with no time writes no heading and leaves the current day unchanged, so it
            // appears under the previous date.
            if (message.Time?.ToLocalTime().Date is { } date && date != day) {
                day = date;
                await writer.WriteLineAsync($"<h2>{Encode(date.ToString("D", CultureInfo.CurrentCulture))}</h2>").ConfigureAwait(false);
            }

            // This call returns the count of embedded or saved attachments and the count of
            // missing ones, which are added to the page totals.
            var imageResult = await WriteBubbleAsync(writer, session, message, conversation.IsGroup, cancellationToken, attachments, embedImages, names).ConfigureAwait(false);
            embeddedImages += imageResult.Embedded; missingImages += imageResult.Missing;
            count++;
        }

        // This closes the <main> element opened by WriteHtmlStartAsync. A caller writing a page
        // must end it this way.
        await writer.WriteLineAsync("</main></body></html>").ConfigureAwait(false);
        return new HtmlDocumentResult(count, embeddedImages, missingImages);
    }

    /// <summary>Writes the page's head and header: the title, the subtitle lines and when it was exported.</summary>
    private static async Task WriteHtmlStartAsync(TextWriter writer, string title, IReadOnlyList<string> subtitleLines, bool allowFiles, (string Href, string Text)? backLink, string extraCss = "") {
        // Writes everything up to and including the opening <main> tag. The caller must later
        // close main, body and html.
        await writer.WriteLineAsync("<!doctype html>").ConfigureAwait(false);
        await writer.WriteLineAsync("<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">").ConfigureAwait(false);
        // Local files may be linked only where attachments were saved beside the page
        await writer.WriteLineAsync(allowFiles
            ? "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src 'self' data: file:; media-src 'self' file:; style-src 'unsafe-inline'\">"
            : "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'\">").ConfigureAwait(false);
        // The title is HTML-encoded here and again in the h1 below, because conversation names
        // come from the backup.
        await writer.WriteLineAsync($"<title>{Encode(title)}</title>").ConfigureAwait(false);
        await writer.WriteLineAsync("<style>body{font-family:system-ui,'Segoe UI',sans-serif;margin:2rem auto;max-width:46rem;padding:0 1rem;background:#f5f5f7;color:#111}header{margin-bottom:1.4rem;padding-bottom:.9rem;border-bottom:1px solid #dcdde1}header h1{font-size:1.5rem;margin:0 0 .35rem}header p{margin:.1rem 0;font-size:.8rem;color:#666}header a{color:#0a64d6}h2{font-size:.78rem;color:#666;text-align:center;margin:1.3rem 0 .4rem;font-weight:600}.row{display:flex;margin:.18rem 0}.row.me{justify-content:flex-end}.bubble{max-width:34rem;padding:.5rem .8rem;border-radius:1rem;background:#e9e9eb;overflow:hidden}.me .bubble{background:#0a84ff;color:#fff}.me .bubble time,.me .bubble .att,.me .bubble .tap,.me .bubble .reply,.me .bubble figcaption{color:#dbeaff}.me .bubble a{color:#fff}.me .bubble .note{color:#fff3c4}.me .bubble .card{color:#111}.me .bubble .card a{color:#056b67}.sender{font-size:.72rem;color:#666;margin-bottom:.15rem}p{margin:0;white-space:pre-wrap;overflow-wrap:anywhere}.note{color:#8a6d1f;font-style:italic}.att,.tap{font-size:.78rem;color:#555;margin-top:.2rem}.row.event{justify-content:center}.bubble.system{background:transparent;text-align:center}.reply{margin:0 0 .3rem;padding:.15rem .5rem;border-left:3px solid #aaa;font-size:.78rem;color:#555;white-space:pre-wrap;overflow-wrap:anywhere}.card{display:flex;flex-direction:column;gap:.1rem;margin-top:.3rem;padding:.45rem .6rem;border-radius:.6rem;background:#fff;font-size:.8rem;overflow-wrap:anywhere}.card span{color:#555}.card a{color:#056b67}.attachment-image-wrap{margin:.45rem 0 0}.attachment-image{display:block;max-width:100%;max-height:26rem;width:auto;height:auto;border-radius:.7rem}.attachment-image-wrap figcaption{font-size:.72rem;color:#555;margin-top:.18rem;overflow-wrap:anywhere}video.attachment-image{background:#000}audio{display:block;max-width:100%;margin-top:.35rem}.att a{color:#056b67}time{display:block;font-size:.68rem;color:#888;margin-top:.2rem}"
            + extraCss + "</style></head><body>").ConfigureAwait(false);
        // The header holds the optional back link, the title, each subtitle line and the export
        // stamp, in that order.
        await writer.WriteLineAsync("<header>").ConfigureAwait(false);
        // The back link is present only in folder exports, where it leads to the index one level
        // up.
        if (backLink is { } link) {
            await writer.WriteLineAsync($"<p><a href=\"{Encode(link.Href)}\">‹ {Encode(link.Text)}</a></p>").ConfigureAwait(false);
        }
        await writer.WriteLineAsync($"<h1>{Encode(title)}</h1>").ConfigureAwait(false);
        foreach (var line in subtitleLines) {
            await writer.WriteLineAsync($"<p>{Encode(line)}</p>").ConfigureAwait(false);
        }
        // The export time is stamped in local wall time, in a fixed pattern.
        await writer.WriteLineAsync($"<p>Exported by Valdetec on {DateTimeOffset.Now:yyyy-MM-dd HH:mm}. The backup was read, never changed.</p>").ConfigureAwait(false);
        // The <main> element is left open for the bubbles that follow.
        await writer.WriteLineAsync("</header><main>").ConfigureAwait(false);
    }

    /// <summary>One chat bubble. An attachment is either linked into the attachment folder or, when images are embedded, written as a data URL whose bytes are encoded as they are read, so memory use does not grow with the image.</summary>
    private static async Task<(long Embedded, long Missing)> WriteBubbleAsync(TextWriter writer, BackupSession session, Message message,
        bool isGroup, CancellationToken cancellationToken, AttachmentFolder? attachments = null, bool embedImages = true,
        HandleResolver? names = null) {
        // The bubble's markup is gathered and written in a few writes rather than one per element
        var html = new StringBuilder(240);
        // A classified event is shown as a centred note with no sender and no attachments, and it
        // counts no images.
        if (message.Event is { } sentence && !message.IsUnsent) {
            html.Append("<div class=\"row event\"><div class=\"bubble system\"><p class=\"note\">")
                .Append(Encode(MessageDescriptions.EventSentence(sentence, Display(names)))).Append("</p>");
            AppendDeleted(html, message);
            AppendTime(html, message);
            html.Append("</div></div>");
            await writer.WriteLineAsync(html.ToString()).ConfigureAwait(false);
            return (0, 0);
        }

        // The row's class decides alignment and colour: "me" goes right in blue, and everything
        // else goes left in grey.
        html.Append("<div class=\"row ").Append(message.IsFromMe ? "me" : "them").Append("\"><div class=\"bubble\">");
        // A sender name is shown only on incoming messages in group chats, and only when a handle
        // is present. In a one-to-one chat the sender is already clear.
        if (!message.IsFromMe && isGroup && message.SenderId is { Length: > 0 } sender) {
            html.Append("<div class=\"sender\">").Append(Encode(Person(sender, names))).Append("</div>");
        }

        // The quoted reply is suppressed for unsent messages, as in the text view.
        if (!message.IsUnsent && message.ReplyTo is { } replyTo) {
            html.Append("<blockquote class=\"reply\">").Append(Encode(DescribeReply(replyTo, names))).Append("</blockquote>");
        }

        var app = message.IsUnsent ? null : message.App;
        // Only the first matching body is written. A message with only attachments or a preview
        // writes no paragraph here.
        if (message.IsUnsent) {
            html.Append("<p class=\"note\">This message was unsent.</p>");
        }
        else if (message.IsSystemEvent) {
            // Unclassified rows only -- a classified group rename/icon/membership
            // becomes its MessageEvent above and writes the exact sentence instead
            html.Append("<p class=\"note\">Conversation event.</p>");
        }
        else if (message.Text is { Length: > 0 } text) {
            html.Append("<p>").Append(Encode(text)).Append("</p>");
        }
        else if (message.Origin == TextOrigin.Undecodable) {
            html.Append("<p class=\"note\">This message could not be decoded.</p>");
        }

        // The card comes after the body text, so a message with both shows the text first.
        if (app is not null) {
            AppendAppCard(html, app);
        }

        // The earlier versions are joined with " · ". Each one is encoded separately because
        // DescribeEdit returns plain text.
        if (message.IsEdited) {
            html.Append("<p class=\"note\">Edited.");
            if (message.EditHistory is { Count: > 0 } edits) {
                html.Append(" Earlier: ")
                    .AppendJoin(" · ", edits.Select(edit => Encode(DescribeEdit(edit))));
            }
            html.Append("</p>");
        }

        if (!message.IsUnsent && message.Effect is { Length: > 0 } effect) {
            html.Append("<p class=\"note\">Sent with ")
                .Append(Encode(effect)).Append("</p>");
        }

        // The markup gathered so far must be written before the attachments, because they go
        // straight to the writer. The builder is then cleared and reused for the bubble's tail.
        await writer.WriteAsync(html.ToString()).ConfigureAwait(false);
        html.Clear();
        long embeddedImages = 0, missingImages = 0;
        // Each attachment takes one of four paths: the attachment folder, a text description, an
        // "unavailable" note, or an embedded data URL. The first path applies whenever a folder is
        // given.
        foreach (var attachment in message.Attachments) {
            // In folder mode, every attachment, not only images, is counted as embedded or missing
            // according to the result of the folder's WriteAsync.
            if (attachments != null) {
                if (await attachments.WriteAsync(writer, attachment, message.Time, cancellationToken).ConfigureAwait(false)) {
                    embeddedImages++;
                }
                else {
                    missingImages++;
                }
            }
            else if (!embedImages || !IsImage(attachment)) {
                // This path covers pages that do not embed, and non-image attachments, which are
                // never embedded. They get a line of text only and count toward neither total.
                await writer.WriteAsync("<div class=\"att\">" + Encode(Describe(attachment)) + "</div>").ConfigureAwait(false);
            }
            else if (await TryOpenAttachmentAsync(session, attachment, cancellationToken).ConfigureAwait(false) is not { } input) {
                // An image that the backup cannot supply counts as missing, and its description
                // explains why.
                missingImages++;
                await writer.WriteAsync("<div class=\"att\">Image unavailable: " + Encode(Describe(attachment)) + "</div>").ConfigureAwait(false);
            }
            else {
                // The image counts as embedded once its stream opens, even if the preview step
                // below fails, because the original bytes are still written as a download.
                embeddedImages++;
                await using (input.ConfigureAwait(false)) {
                    var mime = ImageMimeType(attachment);
                    // For formats that browsers cannot display, a converted preview is shown and
                    // the original bytes become a download link.
                    var previewRequired = HtmlImagePreview.Required(attachment.Name, mime);
                    await writer.WriteAsync("<figure class=\"attachment-image-wrap\">").ConfigureAwait(false);
                    if (previewRequired) {
                        // A format browsers cannot show gets a preview, with the original kept as a download
                        var preview = await HtmlImagePreview.TryCreateAsync(
                            ct => TryOpenAttachmentAsync(session, attachment, ct), cancellationToken).ConfigureAwait(false);
                        // The preview opens its own stream through the lambda, so the input stream
                        // already open here stays at position 0 for the original bytes written
                        // below.
                        await writer.WriteAsync(preview == null
                            ? "<p class=\"att\">Preview unavailable; open the original image in a compatible photo viewer.</p>"
                            : "<img class=\"attachment-image\" alt=\"" + Encode(attachment.Name) + "\" src=\"" + HtmlImagePreview.DataUri(preview) + "\">").ConfigureAwait(false);
                        // The href is left open, and WriteBase64Async streams the original's
                        // base64 straight into it.
                        await writer.WriteAsync("<a class=\"att\" download=\"" + Encode(attachment.Name) + "\" href=\"data:" + Encode(mime) + ";base64,").ConfigureAwait(false);
                    }
                    else {
                        // For a format browsers can show, the original bytes become the img's src
                        // directly.
                        await writer.WriteAsync("<img class=\"attachment-image\" alt=\"" + Encode(attachment.Name) + "\" src=\"data:" + Encode(mime) + ";base64,").ConfigureAwait(false);
                    }

                    // The bytes are encoded while they are read, so the whole image never sits in
                    // memory.
                    await WriteBase64Async(writer, input, cancellationToken).ConfigureAwait(false);
                    // This closes whichever attribute was left open: the download link's href or
                    // the img's src.
                    await writer.WriteAsync(previewRequired ? "\">Original image</a>" : "\">").ConfigureAwait(false);
                }

                // The caption always shows the attachment's name, including when the preview could
                // not be made.
                await writer.WriteAsync("<figcaption>" + Encode(attachment.Name) + "</figcaption></figure>").ConfigureAwait(false);
            }
        }

        // Reactions are joined with "; ". Each one is encoded separately before it is added.
        if (message.Tapbacks.Count > 0) {
            html.Append("<div class=\"tap\">");
            html.AppendJoin("; ", message.Tapbacks.Select(t => Encode(DescribeTapback(t, names))));
            html.Append("</div>");
        }

        // The deletion note comes before the time line, so the time remains the last line in every
        // bubble.
        AppendDeleted(html, message);
        AppendTime(html, message);
        html.Append("</div></div>");
        await writer.WriteLineAsync(html.ToString()).ConfigureAwait(false);
        return (embeddedImages, missingImages);
    }

    /// <summary>When a recovered message was deleted, as a note in its bubble.</summary>
    private static void AppendDeleted(StringBuilder html, Message message) {
        // Only messages recovered from deletion have a DeletedAt value. Messages without one add
        // nothing.
        if (message.DeletedAt is { } deleted) {
            html.Append("<p class=\"note\">").Append(Encode(DeletedText(deleted))).Append("</p>");
        }
    }

    /// <summary>When a message was deleted, in the local format.</summary>
    private static string DeletedText(DateTimeOffset deleted) =>
        "Deleted " + deleted.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>Sent/delivered/read times, in local time; a receipt on another day than the message shows its date too.</summary>
    private static void AppendTime(StringBuilder html, Message message) {
        // A message without a time gets no time line at all, and its receipt times are dropped as
        // well.
        if (message.Time is not { } start) {
            return;
        }

        var sent = start.ToLocalTime();
        // A receipt on the same local day as the message shows only the time. Otherwise it shows
        // the date too. For example, a message sent at 23:50 and read at 00:10 shows the read time
        // with the next day's date.
        string When(DateTimeOffset value) => value.ToLocalTime().ToString(value.ToLocalTime().Date == sent.Date ? "t" : "g", CultureInfo.CurrentCulture);
        html.Append("<time>").Append(Encode(sent.ToString("t", CultureInfo.CurrentCulture)));
        if (message.DeliveredAt is { } delivered) {
            html.Append(" · Delivered ").Append(Encode(When(delivered)));
        }

        if (message.ReadAt is { } read) {
            html.Append(" · Read ").Append(Encode(When(read)));
        }

        html.Append("</time>");
    }
    /// <summary>A shared link or message preview, drawn as a card: its kind or title, whatever description the phone stored, where it came from, and its address.</summary>
    private static void AppendAppCard(StringBuilder html, MessageAppContent app) {
        // The card's parts are, in order: a bold label, the summary, the site name, then the
        // address.
        html.Append("<div class=\"card\">");
        // A link is labelled by its saved title, falling back to the site name, then the URL, then
        // "Shared link". Other kinds take their label from MessageDescriptions.
        var label = app.Kind == MessageAppKind.Link
            ? app.Title ?? app.SiteName ?? app.Url ?? "Shared link"
            : MessageDescriptions.AppLabel(app);
        html.Append("<strong>").Append(Encode(label)).Append("</strong>");
        if (app.Kind == MessageAppKind.Link && app.Summary is { Length: > 0 } summary) {
            html.Append("<span>").Append(Encode(summary)).Append("</span>");
        }
        else if (app.Kind != MessageAppKind.Link && app.Summary is { Length: > 0 } appSummary) {
            html.Append("<span>").Append(Encode(appSummary)).Append("</span>");
        }

        // The site name is not shown again when it is the label itself, which happens for a link
        // without a title.
        if (app.SiteName is { Length: > 0 } site && !string.Equals(site, label, StringComparison.Ordinal)) {
            html.Append("<span>").Append(Encode(site)).Append("</span>");
        }

        if (app.Url is { Length: > 0 } url) {
            // Only absolute http and https addresses become anchors. The href uses the normalised
            // AbsoluteUri, while the visible text keeps the address as stored.
            var absolute = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            // Live links only for web addresses; everything else is text
            html.Append(absolute ? "<a rel=\"noopener noreferrer nofollow\" href=\"" + Encode(uri!.AbsoluteUri) + "\">" + Encode(url) + "</a>" : "<span>" + Encode(url) + "</span>");
        }
        html.Append("</div>");
    }

    /// <summary>Opens an attachment's content from the backup, or returns null when it is not there or cannot be read.</summary>
    private static async Task<Stream?> TryOpenAttachmentAsync(BackupSession session, MessageAttachment attachment,
        CancellationToken cancellationToken) {
        // Only available attachments with both a domain and a relative path are looked up.
        // Anything else is reported as missing without touching the backup.
        if (attachment.State != AttachmentState.Available || string.IsNullOrWhiteSpace(attachment.Domain)
            || string.IsNullOrWhiteSpace(attachment.RelativePath)) {
            return null;
        }

        try {
            var entry = await session.Catalog.FindAsync(attachment.Domain, attachment.RelativePath,
                cancellationToken).ConfigureAwait(false);
            return entry == null ? null : await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is BackupException or IOException or UnauthorizedAccessException) {
            // Backup, I/O and access failures all count as "not there". Any other exception,
            // including cancellation, still propagates to the caller.
            return null;
        }
    }

    /// <summary>Whether an attachment is an image, by its MIME type or, failing that, its extension.</summary>
    private static bool IsImage(MessageAttachment attachment) {
        // A MIME type starting with "image/", in any letter case, is enough on its own. The
        // extension is checked only when the MIME type says otherwise or is absent.
        if (attachment.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false) {
            return true;
        }

        // The extension comparison ignores case, so ".JPG" and ".jpg" match alike.
        return Path.GetExtension(attachment.Name).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif"
            or ".webp" or ".heic" or ".hif" or ".heif" or ".tif" or ".tiff" or ".bmp";
    }

    /// <summary>The MIME type an embedded image is labelled with: the backup's own when it is a well-formed image type, otherwise one from the file extension.</summary>
    private static string ImageMimeType(MessageAttachment attachment) {
        var mime = attachment.MimeType;
        // The backup's type is used only when it is an image type made entirely of letters, digits
        // and "+-./". Anything else falls back to the extension, so no stray character reaches the
        // data URL.
        if (mime is { Length: > 0 } && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            && mime.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.' or '/')) {
            return mime;
        }
        // An image with an unknown extension (for example a MIME-typed image without one) is
        // labelled "image/octet-stream".
        return Path.GetExtension(attachment.Name).ToLowerInvariant() switch {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".heic" => "image/heic",
            ".hif" or ".heif" => "image/heif",
            ".tif" or ".tiff" => "image/tiff",
            ".bmp" => "image/bmp",
            _ => "image/octet-stream"
        };
    }

    /// <summary>Writes a stream as base64 while reading it, carrying any bytes short of a whole three-byte group over to the next read.</summary>
    private static async Task WriteBase64Async(TextWriter writer, Stream input, CancellationToken cancellationToken) {
        // The buffer size is 3 × 16384, a multiple of three. Every full chunk therefore encodes
        // without padding, and the chunks concatenate into the same text as encoding the whole
        // stream at once.
        var buffer = new byte[49152];
        var carry = 0;
        while (true) {
            // New data is read in after the carried bytes, so they stay in order at the front of
            // the buffer.
            var read = await input.ReadAsync(buffer.AsMemory(carry, buffer.Length - carry), cancellationToken).ConfigureAwait(false);
            if (read == 0) {
                break;
            }

            var total = carry + read;
            // Only whole three-byte groups are encoded. For example, with 1 byte carried and 10
            // bytes read, total is 11, 9 bytes are encoded, and 2 bytes carry over to the next
            // read.
            var encode = total - total % 3;
            if (encode > 0) {
                await writer.WriteAsync(Convert.ToBase64String(buffer, 0, encode)).ConfigureAwait(false);
            }

            carry = total - encode;
            if (carry > 0) {
                // The leftover bytes, at most two, move to the front of the buffer for the next
                // read.
                Buffer.BlockCopy(buffer, encode, buffer, 0, carry);
            }
        }

        if (carry > 0) {
            // At the end of the stream, the one or two leftover bytes are encoded last, and only
            // this final piece gets "=" padding.
            await writer.WriteAsync(Convert.ToBase64String(buffer, 0, carry)).ConfigureAwait(false);
        }
    }
}
