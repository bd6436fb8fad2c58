/*
 * Saves every conversation from a message provider into a folder of its own and builds a start
 * page that links to them all. It first lists the conversations and renames each with the name the
 * conversation list shows. It sorts them newest first, then writes each one in turn through
 * TranscriptExporter, adding a text file and a CSV when asked. Each conversation's totals are
 * added to running sums. A conversation whose read or write fails becomes a row carrying its error
 * instead of ending the run, except a full disk, which stops everything. After the loop,
 * WriteIndexAsync turns the collected rows into index.html, and the method returns summary lines
 * for the screen.
 */
namespace Valdetec.Desktop.Services.ExportAll;

using System.Globalization;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Desktop.ViewModels;

/// <summary>
/// <para>
/// Saves the whole message history, each conversation in a folder of its own with its attachments,
/// and a page of its own listing them all.
/// </para>
/// <para>
/// Each conversation is read and written in its turn, which is what lets a message history far too
/// large for memory be saved at all.
/// </para>
/// </summary>
internal static class MessagesExporter
{
    /// <summary>
    /// Saves every conversation in <paramref name="provider"/> into <paramref name="folder"/>.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ExportAsync(
        BackupSession session,
        IMessagesProvider provider,
        string folder,
        bool attachments,
        bool textAndSpreadsheet,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(provider);

        // CreateDirectory also makes any missing parent folders and does nothing if the folder
        // already exists; it must run before the conversation folders and index.html are written
        // inside it.
        Directory.CreateDirectory(folder);

        progress.Report(new OperationProgress(null, null, "Listing conversations…"));

        IReadOnlyList<Conversation> listed = await CatalogTask
            .Run(provider.ListConversationsAsync, cancellationToken)
            .ConfigureAwait(false);
        // The same resolver serves twice: here for the display names, and later for the text and
        // CSV writers.
        HandleResolver names = await session.Names
            .GetAsync(cancellationToken).ConfigureAwait(false);

        // Newest conversation first, and each given the name the list shows for it (a group's own
        // name, else those in it) rather than the one it carries about itself.
        Conversation[] conversations = [.. listed
            .Select((Conversation conversation) =>
                conversation with
                {
                    DisplayName = new ConversationRowViewModel(
                        conversation,
                        names,
                        null).DisplayName,
                })
            .OrderByDescending((Conversation conversation)
                => conversation.LastMessageTime ?? DateTimeOffset.MinValue)];
        // Made once for the whole loop, so every Claim call sees the names claimed before it.
        var folderNames = new ExportNames();

        // One row per conversation, in sorted order. A success row has a Folder result and a null
        // Failure; a failure row has the reverse. WriteIndexAsync relies on that pairing.
        var rows = new List<(
            Conversation Conversation,
            string Name,
            string Page,
            TranscriptExporter.HtmlFolderResult? Folder,
            string? Failure)>();
        // Advanced once per conversation, after success or failure alike, so it always reaches the
        // total.
        var reporter = new ThrottledProgress(progress, conversations.Length, null);

        // These are long because message and byte totals over a whole history can outgrow int;
        // failed can never exceed the array length.
        long messages = 0;
        long saved = 0;
        long missing = 0;
        long bytes = 0;
        int failed = 0;

        foreach (Conversation conversation in conversations)
        {
            // Cancellation is not in the catch filter below, so a cancel anywhere ends the whole
            // export rather than one conversation.
            cancellationToken.ThrowIfCancellationRequested();

            string name = folderNames.Claim(folder, conversation.DisplayName);
            string conversationFolder = Path.Combine(folder, name);
            // The page name comes from the display name alone, so it only needs to be unique
            // within its claimed folder; the index links to it as name/page.
            string page = ExportFiles.SafeName(conversation.DisplayName) + ".html";

            try
            {
                TranscriptExporter.HtmlFolderResult result = await TranscriptExporter
                    .WriteHtmlFolderAsync(
                        session,
                        provider,
                        conversation,
                        conversationFolder,
                        page,
                        attachments,
                        cancellationToken)
                    .ConfigureAwait(false);

                // The same messages as a text file and a spreadsheet, beside the page.
                if (textAndSpreadsheet)
                {
                    // This is the same stem the page uses, so the .txt and .csv sit beside the
                    // page under one base name.
                    string stem = ExportFiles.SafeName(conversation.DisplayName);
                    string destination = Path.Combine(conversationFolder, stem);

                    // Each of these calls reads the conversation from the provider again, one more
                    // pass over its messages per file.
                    await TranscriptExporter.WriteAsync(
                            provider,
                            conversation,
                            destination + ".txt",
                            cancellationToken,
                            null,
                            names)
                        .ConfigureAwait(false);
                    await TranscriptExporter.WriteCsvAsync(
                            provider,
                            conversation,
                            destination + ".csv",
                            cancellationToken,
                            null,
                            names)
                        .ConfigureAwait(false);
                }

                // Totals are added only after every file for this conversation is written. A
                // conversation that fails at the text or CSV step therefore counts as failed and
                // is not linked, even though its page was written.
                messages += result.MessageCount;
                saved += result.AttachmentCount;
                missing += result.MissingAttachmentCount;
                bytes += result.AttachmentBytes;
                rows.Add((conversation, name, page, result, null));
            }
            catch (Exception exception) when (exception is BackupException
                or IOException or UnauthorizedAccessException or InvalidDataException
                or Microsoft.Data.Sqlite.SqliteException)
            {
                // Out of space rules the rest out; it stops this whole operation. Every other
                // failure costs one conversation and is set out in the start page.
                if (exception is IOException io && ScratchSpace.IsDiskFull(io))
                {
                    // A bare throw keeps the original stack. Since WriteIndexAsync runs after the
                    // loop, no start page is written in this case.
                    throw;
                }

                Serilog.Log.Warning(exception, "A conversation could not be exported with everything else.");
                failed++;
                // The exception's message becomes the reason the start page shows under this
                // conversation's name.
                rows.Add((conversation, name, page, null, exception.Message));
            }

            reporter.Advance(conversation.DisplayName);
        }

        // Written after the loop so it can list every conversation, failed ones included, in the
        // same newest-first order.
        await WriteIndexAsync(folder, rows, cancellationToken).ConfigureAwait(false);

        // Successes are counted as the total minus failures; for example, 120 conversations with 3
        // failures reads "117 conversations with …".
        var lines = new List<string>
        {
            $"{SizeFormat.Count(conversations.Length - failed, "conversation")} with " +
            $"{SizeFormat.Count(messages, "message")}, each in a folder of its own as a web page" +
            (textAndSpreadsheet ? ", a text file and a spreadsheet." : "."),
        };

        if (attachments)
        {
            // Added whenever attachments were asked for, even when none were saved.
            lines.Add($"{SizeFormat.Count(saved, "attachment")} saved beside their " +
                $"conversations ({SizeFormat.Bytes(bytes)}).");
        }

        if (missing > 0)
        {
            lines.Add($"{SizeFormat.Count(missing, "attachment")} not in this backup " +
                "(most often kept only in iCloud); each is named in its conversation.");
        }

        if (failed > 0)
        {
            // The pronoun follows the count: one failure reads "names it", two or more "names
            // them".
            lines.Add($"{SizeFormat.Count(failed, "conversation")} could not be read; " +
                $"the start page names {(failed == 1 ? "it" : "them")}.");
        }

        return lines;
    }

    /// <summary>Writes the page that lists every conversation.</summary>
    private static async Task WriteIndexAsync(
        string folder,
        List<(Conversation Conversation, string Name, string Page,
            TranscriptExporter.HtmlFolderResult? Folder, string? Failure)> rows,
        CancellationToken cancellationToken)
    {
        // The subtitle counts every row, failed ones too, formatted with group separators in this
        // machine's culture. The link goes one folder up to ../index.html.
        var builder = ExportHtml.Begin(
            "Messages",
            string.Create(
                CultureInfo.CurrentCulture,
                $"{rows.Count:N0} conversations, newest first. Each folder holds the conversation and its attachments."),
            [("Everything", "../index.html")]);

        builder.Append("<div class=\"table\"><table>" +
            "<thead><tr><th>Conversation</th><th>Messages</th><th>First message</th>" +
            "<th>Last message</th><th>Attachments</th></tr></thead><tbody>\n");

        foreach ((Conversation conversation, string name, string page,
            TranscriptExporter.HtmlFolderResult? result, string? failure) in rows)
        {
            builder.Append("<tr><td>");
            // A null result marks a failure row, whose Failure was always set alongside it; that
            // is why failure! below is not null.
            if (result is not null)
            {
                // The link is relative to the export folder, for example name "Alice" and page
                // "Alice.html" give Alice/Alice.html.
                builder.Append("<a href=\"")
                    .Append(ExportHtml.Href(name + "/" + page))
                    .Append("\">")
                    .Append(ExportHtml.Encode(conversation.DisplayName))
                    .Append("</a>");
            }
            else
            {
                builder.Append(ExportHtml.Encode(conversation.DisplayName))
                    .Append("<br><small>Could not be read: ")
                    .Append(ExportHtml.Encode(failure!))
                    .Append("</small>");
            }

            // Participants are listed only for groups that have any.
            if (conversation.IsGroup && conversation.Participants.Count > 0)
            {
                builder.Append("<br><small>")
                    .Append(ExportHtml.Encode(string.Join(", ", conversation.Participants)))
                    .Append("</small>");
            }

            // A failed row has no result, so its message count falls back to the number the
            // conversation carries and its attachment cell shows a dash.
            builder.Append("</td><td>")
                .Append(ExportHtml.Encode(SizeFormat.Count(
                    result?.MessageCount ?? conversation.MessageCount)))
                .Append("</td><td>")
                .Append(ExportHtml.Encode(Day(conversation.FirstMessageTime)))
                .Append("</td><td>")
                .Append(ExportHtml.Encode(Day(conversation.LastMessageTime)))
                .Append("</td><td>")
                .Append(ExportHtml.Encode(result is null
                    ? "—"
                    : SizeFormat.Count(result.AttachmentCount)))
                .Append("</td></tr>\n");
        }

        builder.Append("</tbody></table></div>\n");

        await ExportHtml.WriteAsync(
                Path.Combine(folder, "index.html"),
                ExportHtml.End(builder),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>The day of a message, in this machine's culture, and a dash where that is not known.</summary>
    private static string Day(DateTimeOffset? when)
    {
        // The time is moved into this machine's time zone before the short date pattern "d" is
        // applied, so the day can differ from the stored UTC day.
        return when?.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) ?? "—";
    }
}
