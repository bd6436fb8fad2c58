/*
 * Exports a backup session into a folder as JSON Lines datasets, copied media files, a manifest
 * and a checksum list. ExportAsync runs eight dataset steps in a fixed order. Each step goes
 * through DatasetAsync, which finds the category provider, streams one JSON object per line
 * through BundleFiles, and records a Dataset entry unless the export is cancelled. Every bundled
 * file is written by BundleFiles to a staging name, hashed by HashingStream as its bytes pass
 * through, and then renamed, and its Written list feeds SHA256SUMS. The manifest must come after
 * all the datasets and before the checksums, because it reads the Dataset list and the Copies
 * tallies and is itself one of the hashed files.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Manifest;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// Writes a backup's contents as a data bundle other programs can read: one JSON Lines file per
/// category, the copied media beside them, a <c>manifest.json</c> saying what went in, and
/// <c>SHA256SUMS</c> with a checksum of every file. A category that could not be read is named in the
/// manifest instead of leaving a file behind.
/// </summary>
internal static class DataBundleExporter
{
    /// <summary>
    /// These two values are written into manifest.json as format and formatVersion, so a reader can
    /// tell which bundle layout it has.
    /// </summary>
    public const string FormatName = "valdetec-data-bundle";
    public const int FormatVersion = 1;
    /// <summary>
    /// Both names also appear in the summary lines ExportAsync returns. The manifest goes through
    /// BundleFiles and is listed in SHA256SUMS, but SHA256SUMS is written directly and does not
    /// list itself.
    /// </summary>
    public const string ManifestFile = "manifest.json";
    public const string ChecksumFile = "SHA256SUMS";

    // Relaxed escaping keeps non-ASCII text readable in the output; one record per line for the
    // datasets, indented for the manifest.
    private static readonly JsonWriterOptions LineOptions = new() { Indented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonWriterOptions ManifestOptions = new() { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Writes the data bundle for <paramref name="session"/> into <paramref name="folder"/> (created
    /// when missing): the datasets, the copied media folders, and the two machine-readable inventories.
    /// An individual dataset failing does not cancel the others; it is named in the manifest instead,
    /// so the folder always opens. Returns the lines that summarise what was written.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ExportAsync(BackupSession session, string folder, bool photoFiles,
        IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(progress);
        // Creates the whole folder path and leaves a folder that already exists as it is.
        Directory.CreateDirectory(folder);

        // This is the state every step shares: files collects each written file's hash, datasets
        // holds one entry per dataset in the order added, and each Copies object tallies what its
        // media folder received.
        var files = new BundleFiles(folder);
        var datasets = new List<Dataset>();
        var attachments = new Copies("attachments/");
        var audio = new Copies("voicemail/");
        // When photo files are not wanted there is no tally at all. PhotosAsync then writes only
        // the details, the manifest marks photos as not included, and the summary skips the photo
        // line.
        var photos = photoFiles ? new Copies("photos/") : null;

        // Read the handle names once; conversations, calls and voicemail all show them.
        var names = await NamesAsync(session, cancellationToken).ConfigureAwait(false);

        // (label, work). The label is shown in the progress message while each one runs; the fraction
        // is how far through the list of datasets the work is, not a byte count.
        var steps = new (string Label, Func<Task> Run)[]
        {
            ("Messages", () => MessagesAsync(session, files, datasets, attachments, names, cancellationToken)),
            ("Calls", () => CallsAsync(session, files, datasets, names, cancellationToken)),
            ("Voicemail", () => VoicemailAsync(session, files, datasets, audio, names, cancellationToken)),
            ("Contacts", () => ContactsAsync(session, files, datasets, cancellationToken)),
            ("Notes", () => NotesAsync(session, files, datasets, cancellationToken)),
            ("Calendar", () => CalendarAsync(session, files, datasets, cancellationToken)),
            ("Web history", () => WebHistoryAsync(session, files, datasets, cancellationToken)),
            // Last, because it can be the biggest and its file copy is optional.
            ("Photo details", () => PhotosAsync(session, files, datasets, photos, cancellationToken)),
        };
        // Steps run one after another, never at once, since they all append to the same plain
        // lists in datasets and BundleFiles.Written.
        for (var index = 0; index < steps.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The fraction is the step's index over the step count, reported before the step runs.
            // With eight steps, Messages reports 0, Calls 0.125 and Photo details 0.875. Nothing
            // here reports 1.
            progress.Report(new OperationProgress(index / (double)steps.Length, null,
                steps[index].Label + "…", 0, 0, 0, 0, false));
            // DatasetAsync records dataset errors instead of throwing them, but it lets
            // cancellation through. Cancellation ends the export here, before any manifest or
            // checksums are written.
            await steps[index].Run().ConfigureAwait(false);
        }

        // The manifest comes after every step because it lists the final datasets and copy
        // tallies. It comes before the checksums because it is one of the hashed files.
        await WriteManifestAsync(session, files, datasets, attachments, audio, photos, cancellationToken).ConfigureAwait(false);
        await WriteChecksumsAsync(folder, files, cancellationToken).ConfigureAwait(false);

        // The sum covers every dataset, including failed ones, which always count 0 records.
        var total = datasets.Sum(dataset => dataset.Records);
        // Only datasets that produced a file count as JSON Lines files. When conversations fail,
        // two entries (conversations and messages) have no file.
        var notes = new List<string> { $"{SizeFormat.Count(total, "record")} in "
            + $"{SizeFormat.Count(datasets.Count(dataset => dataset.File != null), "JSON Lines file")} for other programs, "
            + $"with {ManifestFile} (what is inside, and how much) and {ChecksumFile} (a SHA-256 checksum of every file)." };
        // The attachment and voicemail line appears only if at least one file of either kind was
        // copied.
        if (attachments.Copied + audio.Copied > 0)
        {
            notes.Add($"{SizeFormat.Count(attachments.Copied, "message attachment")} and "
                + $"{SizeFormat.Count(audio.Copied, "voicemail recording")} copied beside them "
                + $"({SizeFormat.Bytes(attachments.Bytes + audio.Bytes)}).");
        }
        if (photos != null)
        {
            // ExportFiles.Count is given its singular and plural wording explicitly here.
            notes.Add(ExportFiles.Count(photos.Copied, "photo or video file", "photo and video files")
                + " copied (" + SizeFormat.Bytes(photos.Bytes) + ").");
        }
        // Every dataset without a file is named here, whether the category was absent or its
        // export failed; the manifest's status and reason tell the two apart.
        var missing = datasets.Where(dataset => dataset.File == null).Select(dataset => dataset.Name).ToArray();
        if (missing.Length > 0)
        {
            notes.Add("Not in this backup or not readable: " + string.Join(", ", missing)
                + ". " + ManifestFile + " says why.");
        }
        // The lines come in a fixed order: totals, then copied media when there is any, then
        // photos when requested, then the missing datasets.
        return notes;
    }

    /// <summary>The names of everyone who appears in conversations, calls and voicemail; the display
    /// names the handle resolver holds, which is what the rest of the app shows.</summary>
    private static async Task<Core.Categories.HandleResolver?> NamesAsync(BackupSession session, CancellationToken cancellationToken)
    {
        // Only BackupException becomes null. Cancellation and any other exception propagate and
        // stop the export before any dataset is written.
        try
        {
            return await session.Names.GetAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (BackupException)
        {
            // Without names the datasets keep their raw phone numbers and email addresses rather than
            // failing the bundle.
            return null;
        }
    }

    /// <summary>
    /// Builds one dataset file: opens the category when the backup has it, lets <paramref name="write"/>
    /// emit one JSON object per record (each ending with a line break, so another program gets JSON
    /// Lines), and turns any failure into a named gap instead of a thrown error.
    /// </summary>
    private static async Task DatasetAsync<TProvider>(BackupSession session, BundleFiles files, List<Dataset> datasets,
        string name, string file, Func<TProvider, Utf8JsonWriter, Stream, Task<long>> write, CancellationToken cancellationToken)
        where TProvider : class, Core.Categories.ICategoryProvider
    {
        // Every path through here adds exactly one Dataset entry, except cancellation, which is
        // rethrown. MessagesAsync relies on this when it reads datasets[^1].
        try
        {
            // A provider the backup lacks is a normal gap, so it is recorded without creating any
            // file.
            var provider = session.Categories.Find<TProvider>();
            if (provider == null)
            {
                datasets.Add(new Dataset(name, null, 0, "Not in this backup"));
                return;
            }
            // The count returned by write becomes the dataset's Records. If write throws,
            // BundleFiles deletes the staging file, so a failed dataset leaves no .jsonl of its
            // own. The same holds when a file with the final name already exists and the rename
            // fails.
            var records = await files.WriteAsync(file, async stream =>
            {
                // A new writer is made for each dataset and disposed when write returns. Disposing
                // flushes anything still buffered before BundleFiles flushes and hashes the
                // stream.
                await using var writer = new Utf8JsonWriter(stream, LineOptions);
                return await write(provider, writer, stream).ConfigureAwait(false);
            }, null, cancellationToken).ConfigureAwait(false);
            datasets.Add(new Dataset(name, file, records, "Exported"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation must not be recorded as a gap, so it is rethrown and ExportAsync stops.
            // This clause has to stay ahead of the general catch below.
            throw;
        }
        catch (BackupException ex) when (DisplayErrors.IsInformational(ex))
        {
            // Errors for which DisplayErrors.IsInformational returns true are recorded as an
            // absent category rather than as a failure.
            datasets.Add(new Dataset(name, null, 0, "Not in this backup"));
        }
        catch (Exception ex)
        {
            // Anything else, including I/O errors raised by BundleFiles, is recorded with
            // DisplayErrors.Message as the manifest's reason.
            datasets.Add(new Dataset(name, null, 0, "Could not be exported", DisplayErrors.Message(ex)));
        }
    }

    /// <summary>Ends a JSON Lines record: the closing brace, the line break, and a reset writer so the
    /// next one starts from empty.</summary>
    private static async Task EndLineAsync(Utf8JsonWriter writer, Stream stream, CancellationToken cancellationToken)
    {
        // Closes the record's root object, then flushes so the object's bytes reach the stream
        // before the line break that is written directly after them.
        writer.WriteEndObject();
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        // The line break goes through the same hashing stream, so line breaks are covered by the
        // file's checksum.
        stream.WriteByte((byte)'\n');
        // Reset clears the writer's state. Without it, Utf8JsonWriter would reject the next record
        // as a second top-level value.
        writer.Reset();
    }

    private static async Task MessagesAsync(BackupSession session, BundleFiles files, List<Dataset> datasets,
        Copies attachments, Core.Categories.HandleResolver? names, CancellationToken cancellationToken)
    {
        // This lookup is used only to decide below whether to attempt messages; DatasetAsync finds
        // its own provider each time.
        var provider = session.Categories.Find<Core.Categories.IMessagesProvider>();

        // One conversation enumeration serves both files: the conversations list, and the id-ordered
        // list the message file walks (each conversation's messages once, in one query per conversation).
        Core.Categories.Conversation[] conversations = [];
        // The conversations sorted by ChatRowId are stored in the outer array, so the messages
        // dataset can reuse them without enumerating again.
        await DatasetAsync<Core.Categories.IMessagesProvider>(session, files, datasets, "conversations", "conversations.jsonl", async (messages, writer, stream) =>
        {
            var read = await CatalogTask.Run(messages.ListConversationsAsync, cancellationToken).ConfigureAwait(false);
            conversations = read.OrderBy(conversation => conversation.ChatRowId).ToArray();
            foreach (var conversation in conversations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteNumber("id", conversation.ChatRowId);
                // The name is ConversationRowViewModel's DisplayName, built with the resolver,
                // which is null when names could not be read.
                writer.WriteString("name", new Desktop.ViewModels.ConversationRowViewModel(conversation, names, null).DisplayName);
                writer.WriteBoolean("customName", conversation.HasCustomName);
                Text(writer, "service", conversation.Service);
                writer.WriteBoolean("group", conversation.IsGroup);
                writer.WriteStartArray("participants");
                foreach (var handle in conversation.Participants)
                {
                    writer.WriteStartObject();
                    writer.WriteString("address", handle);
                    // A participant's name is null when names were not read or the resolver
                    // returns none.
                    Text(writer, "name", names?.ResolveName(handle));
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteNumber("messageCount", conversation.MessageCount);
                Date(writer, "firstMessageAt", conversation.FirstMessageTime);
                Date(writer, "lastMessageAt", conversation.LastMessageTime);
                writer.WriteBoolean("archived", conversation.IsArchived);
                await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
            }
            // LongLength gives the long record count that DatasetAsync expects.
            return conversations.LongLength;
        }, cancellationToken).ConfigureAwait(false);
        // DatasetAsync has just appended exactly one entry, so datasets[^1] is the conversations
        // entry.
        if (provider is null || datasets[^1].File == null)
        {
            // No conversation file means no message file either: the messages entry repeats why.
            datasets.Add(datasets[^1] with { Name = "messages" });
            return;
        }

        // Every message in id order, the conversation each one belongs to attached. Copied attachments
        // are named by their id (unique inside a backup), so two messages sent with the same file name
        // never overwrite each other, and a file two messages share is copied once.
        var copied = new HashSet<long>();
        await DatasetAsync<Core.Categories.IMessagesProvider>(session, files, datasets, "messages", "messages.jsonl", async (messages, writer, stream) =>
        {
            long count = 0;
            // The file's order comes from conversations in id order, and within each one from the
            // order EnumerateExportAsync yields messages. Each message is written under the
            // conversation it was listed for.
            foreach (var conversation in conversations)
            {
                await foreach (var message in messages.EnumerateExportAsync(conversation.ChatRowId, cancellationToken)
                    .ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A fresh map is made for each message. An attachment whose copy failed, or
                    // that was not in the backup, maps to null, so its file field is null.
                    var saved = new Dictionary<long, string?>();
                    foreach (var attachment in message.Attachments)
                    {
                        // Attachments are copied before the message line is written, so the line
                        // can name each copied path. Each copy is its own bundle file, hashed and
                        // listed in SHA256SUMS.
                        saved[attachment.RowId] = await CopyAttachmentAsync(session, files, attachments, copied,
                            attachment, message.Time, cancellationToken).ConfigureAwait(false);
                    }
                    WriteMessage(writer, conversation.ChatRowId, message, names, saved);
                    await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
                    count++;
                }
            }
            return count;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes one message as a JSON object; <paramref name="saved"/> maps an attachment id to
    /// the path of its copied file (null where the backup has none).</summary>
    private static void WriteMessage(Utf8JsonWriter writer, long conversation, Core.Categories.Message message,
        Core.Categories.HandleResolver? names, Dictionary<long, string?> saved)
    {
        // The root object is left open here; the caller closes it through EndLineAsync. Every key
        // is written on every line, with null or an empty array when a value is absent.
        writer.WriteStartObject();
        writer.WriteNumber("conversationId", conversation);
        writer.WriteNumber("id", message.RowId);
        Text(writer, "guid", message.MessageGuid);
        Date(writer, "time", message.Time);
        Date(writer, "deliveredAt", message.DeliveredAt);
        Date(writer, "readAt", message.ReadAt);
        writer.WriteBoolean("fromMe", message.IsFromMe);
        Text(writer, "sender", message.SenderId);
        // senderName is null for the user's own messages, and whenever names are missing or
        // unresolved.
        Text(writer, "senderName", message.IsFromMe ? null : names?.ResolveName(message.SenderId));
        Text(writer, "text", message.Text);
        // Any TextOrigin value other than the three named ones is written as none.
        writer.WriteString("textSource", message.Origin switch
        {
            Core.Categories.TextOrigin.TextColumn => "text",
            Core.Categories.TextOrigin.AttributedBody => "attributedBody",
            Core.Categories.TextOrigin.Undecodable => "undecodable",
            _ => "none",
        });
        Text(writer, "service", message.Service);
        writer.WriteBoolean("edited", message.IsEdited);
        writer.WriteBoolean("unsent", message.IsUnsent);
        writer.WriteBoolean("systemEvent", message.IsSystemEvent);
        // A system event becomes a nested object, with kind being the enum name passed through
        // Camel.
        if (message.Event is { } change)
        {
            writer.WriteStartObject("event");
            writer.WriteString("kind", Camel(change.Kind.ToString()));
            Text(writer, "actor", change.ActorId);
            writer.WriteBoolean("actorIsMe", change.ActorIsMe);
            Text(writer, "target", change.TargetId);
            Text(writer, "title", change.Title);
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteNull("event");
        }
        // App details follow the same pattern: a nested object when present, JSON null otherwise.
        if (message.App is { } app)
        {
            writer.WriteStartObject("app");
            writer.WriteString("kind", Camel(app.Kind.ToString()));
            Text(writer, "bundleId", app.BundleId);
            Text(writer, "title", app.Title);
            Text(writer, "summary", app.Summary);
            Text(writer, "url", app.Url);
            Text(writer, "siteName", app.SiteName);
            writer.WriteEndObject();
        }
        else
        {
            writer.WriteNull("app");
        }
        Text(writer, "replyToGuid", message.ReplyTo?.MessageGuid);
        Text(writer, "effect", message.Effect);
        writer.WriteStartArray("edits");
        // A null edit history is written as an empty array, not null.
        foreach (var edit in message.EditHistory ?? [])
        {
            writer.WriteStartObject();
            Date(writer, "time", edit.Time);
            Text(writer, "text", edit.Text);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray("attachments");
        foreach (var attachment in message.Attachments)
        {
            writer.WriteStartObject();
            writer.WriteNumber("id", attachment.RowId);
            writer.WriteString("name", attachment.Name);
            Text(writer, "mimeType", attachment.MimeType);
            Text(writer, "uti", attachment.Uti);
            writer.WriteNumber("bytes", attachment.TotalBytes);
            writer.WriteString("state", Camel(attachment.State.ToString()));
            writer.WriteBoolean("inICloud", attachment.IsInICloud);
            writer.WriteBoolean("sticker", attachment.IsSticker);
            writer.WriteBoolean("audioMessage", attachment.IsAudioMessage);
            // This stays null unless CopyAttachmentAsync returned a path for this id.
            Text(writer, "file", saved.GetValueOrDefault(attachment.RowId));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray("tapbacks");
        foreach (var tapback in message.Tapbacks)
        {
            writer.WriteStartObject();
            writer.WriteString("kind", Camel(tapback.Kind.ToString()));
            Text(writer, "emoji", tapback.Emoji);
            writer.WriteStartArray("from");
            // The from array holds the raw sender ids as strings, without resolved names.
            foreach (var who in tapback.From)
            {
                writer.WriteStringValue(who);
            }
            writer.WriteEndArray();
            writer.WriteBoolean("fromMe", tapback.FromMe);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Copies one attachment's own file beside the datasets, named by its id and its own file name
    /// (so a directory another program reads still tells the files apart).
    /// </summary>
    private static async Task<string?> CopyAttachmentAsync(BackupSession session, BundleFiles files, Copies copies,
        HashSet<long> copied, Core.Categories.MessageAttachment attachment, DateTimeOffset? time, CancellationToken cancellationToken)
    {
        // The path is built before any check, so a repeat gets the same name back. For example,
        // attachment 42 becomes attachments/42- followed by SafeName's result for its file name.
        var relative = copies.Folder + attachment.RowId.ToString(CultureInfo.InvariantCulture)
            + "-" + ExportFiles.SafeName(attachment.Name);
        // A later message sharing an already copied attachment gets the same path back, with no
        // second copy and no change to the tallies.
        if (copied.Contains(attachment.RowId))
        {
            return relative;
        }
        // An attachment that is not Available, or has no domain or path to look up, counts as not
        // in the backup and skips the catalog lookup.
        if (attachment.State != Core.Categories.AttachmentState.Available
            || string.IsNullOrWhiteSpace(attachment.Domain) || string.IsNullOrWhiteSpace(attachment.RelativePath))
        {
            copies.NotInBackup++;
            return null;
        }
        // The catalog is searched by domain and relative path; a null result is handled in
        // CopyEntryAsync.
        var entry = await session.Catalog.FindAsync(attachment.Domain, attachment.RelativePath,
            cancellationToken).ConfigureAwait(false);
        // The message time is passed as the copy's modified stamp.
        if (await CopyEntryAsync(session, files, copies, entry, relative, time, cancellationToken).ConfigureAwait(false))
        {
            copied.Add(attachment.RowId);
            return relative;
        }
        return null;
    }

    private static async Task<bool> CopyEntryAsync(BackupSession session, BundleFiles files, Copies copies,
        BackupEntry? entry, string relative, DateTimeOffset? modified, CancellationToken cancellationToken)
    {
        // A missing catalog entry counts as not in the backup, and nothing is copied.
        if (entry == null)
        {
            copies.NotInBackup++;
            return false;
        }
        // The copy goes through BundleFiles, so it is staged, hashed and listed just like the
        // datasets.
        var bytes = await files.WriteAsync(relative, async output =>
        {
            var source = await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
            await using (source.ConfigureAwait(false))
            {
                await source.CopyToAsync(output, 256 * 1024, cancellationToken).ConfigureAwait(false);
            }
            // Position on the hashing stream is the number of bytes passed through it, so this is
            // the copied size.
            return output.Position;
        }, modified, cancellationToken).ConfigureAwait(false);
        // The tallies change only after WriteAsync returns; a failed copy throws before reaching
        // them.
        copies.Copied++;
        copies.Bytes += bytes;
        return true;
    }

    private static Task CallsAsync(BackupSession session, BundleFiles files, List<Dataset> datasets,
        Core.Categories.HandleResolver? names, CancellationToken cancellationToken)
    {
        return DatasetAsync<Core.Categories.ICallHistoryProvider>(session, files, datasets, "calls", "calls.jsonl",
            async (provider, writer, stream) =>
        {
            long count = 0;
            var calls = await CatalogTask.Run(provider.ListAsync, cancellationToken).ConfigureAwait(false);
            // Calls are written in Id order, not in time order.
            foreach (var call in calls.OrderBy(call => call.Id))
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteNumber("id", call.Id);
                Date(writer, "time", call.When);
                writer.WriteString("kind", Camel(call.Kind.ToString()));
                writer.WriteNumber("durationSeconds", call.DurationSeconds);
                // Only a duration above zero counts as answered. For every other call, answerState
                // holds the text from RecordsPages.CallDirectionText.
                var answered = call.DurationSeconds is > 0;
                writer.WriteBoolean("answered", answered);
                Text(writer, "answerState", answered ? null : Desktop.ViewModels.RecordsPages.CallDirectionText(call));
                writer.WriteBoolean("outgoing", call.Direction == Core.Categories.CallDirection.Outgoing);
                // The call history the backup holds records neither.
                writer.WriteNull("ongoing");
                writer.WriteNull("echo");
                Text(writer, "number", call.Address);
                // A name stored with the call wins. A blank one falls back to resolving the
                // number, which gives null when names were not read.
                Text(writer, "name", string.IsNullOrWhiteSpace(call.Name) ? names?.ResolveName(call.Address) : call.Name);
                Text(writer, "service", call.ServiceIdentifier);
                Text(writer, "location", call.Location);
                Text(writer, "country", call.IsoCountryCode);
                await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
                count++;
            }
            return count;
        }, cancellationToken);
    }

    private static Task VoicemailAsync(BackupSession session, BundleFiles files, List<Dataset> datasets,
        Copies audio, Core.Categories.HandleResolver? names, CancellationToken cancellationToken)
    {
        return DatasetAsync<Core.Categories.IVoicemailProvider>(session, files, datasets, "voicemail", "voicemail.jsonl",
            async (provider, writer, stream) =>
        {
            long count = 0;
            var mailbox = await CatalogTask.Run(provider.ListAsync, cancellationToken).ConfigureAwait(false);
            // Voicemail records are written in Id order.
            foreach (var record in mailbox.OrderBy(record => record.Id))
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteNumber("id", record.Id);
                Date(writer, "time", record.When);
                Date(writer, "expiresAt", record.ExpiresAt);
                writer.WriteBoolean("unread", record.IsUnread);
                writer.WriteString("kind", Camel(record.List.ToString()));
                Text(writer, "number", record.From);
                Text(writer, "name", names?.ResolveName(record.From));
                writer.WriteNumber("durationSeconds", record.DurationSeconds);
                // The voicemail list records neither.
                writer.WriteNull("service");
                writer.WriteNull("country");
                string? file = null;
                // Only records flagged as having audio in the backup are looked up; the rest get a
                // null file without a catalog search.
                if (record.AudioInBackup)
                {
                    // The copied name joins the record id and the last segment of the audio path.
                    // For example, id 7 gives voicemail/7- followed by SafeName's result for that
                    // segment.
                    var (key, path) = (record.Id, Path.GetFileName(record.AudioPath));
                    var relative = "voicemail/" + key.ToString(CultureInfo.InvariantCulture) + "-" + ExportFiles.SafeName(path);
                    // Looked up by its path within HomeDomain.
                    var entry = await session.Catalog.FindAsync(Core.Categories.VoicemailRecord.Domain, record.AudioPath,
                        cancellationToken).ConfigureAwait(false);
                    // When the entry is not found, file stays null and the voicemail tally's
                    // NotInBackup grows by one. The record time becomes the copy's stamp.
                    if (await CopyEntryAsync(session, files, audio, entry, relative, record.When, cancellationToken)
                        .ConfigureAwait(false))
                    {
                        file = relative;
                    }
                }
                Text(writer, "file", file);
                await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
                count++;
            }
            return count;
        }, cancellationToken);
    }

    private static Task ContactsAsync(BackupSession session, BundleFiles files, List<Dataset> datasets, CancellationToken cancellationToken)
    {
        return DatasetAsync<Core.Categories.IContactsProvider>(session, files, datasets, "contacts", "contacts.jsonl",
            async (provider, writer, stream) =>
        {
            long count = 0;
            var contacts = await CatalogTask.Run(provider.ListAsync, cancellationToken).ConfigureAwait(false);
            // Contacts are written in Id order.
            foreach (var contact in contacts.OrderBy(contact => contact.Id))
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteNumber("id", contact.Id);
                Text(writer, "firstName", contact.FirstName);
                Text(writer, "lastName", contact.LastName);
                Text(writer, "middleName", contact.MiddleName);
                Text(writer, "namePrefix", contact.Prefix);
                Text(writer, "nameSuffix", contact.Suffix);
                Text(writer, "phoneticFirstName", contact.PhoneticFirstName);
                Text(writer, "phoneticLastName", contact.PhoneticLastName);
                Text(writer, "nickname", contact.Nickname);
                Text(writer, "maidenName", contact.MaidenName);
                Text(writer, "organization", contact.Organization);
                Date(writer, "birthday", contact.Birthday);
                Text(writer, "note", contact.Note);
                // The contact list names no picture file or web address.
                writer.WriteNull("image");
                // Phones and emails are arrays of label and value objects, while urls is always
                // written as an empty array.
                Points(writer, "phones", contact.Phones);
                Points(writer, "emails", contact.Emails);
                Points(writer, "urls", []);
                await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
                count++;
            }
            return count;
        }, cancellationToken);
    }

    private static Task NotesAsync(BackupSession session, BundleFiles files, List<Dataset> datasets, CancellationToken cancellationToken)
    {
        return DatasetAsync<Core.Categories.INotesProvider>(session, files, datasets, "notes", "notes.jsonl",
            async (provider, writer, stream) =>
        {
            long count = 0;
            var notes = await CatalogTask.Run(provider.ListAsync, cancellationToken).ConfigureAwait(false);
            foreach (var note in notes.OrderBy(note => note.Id))
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteNumber("id", note.Id);
                // identifier is always null in this export.
                writer.WriteNull("identifier");
                writer.WriteString("title", note.Title);
                Date(writer, "created", note.CreatedAt);
                Date(writer, "modified", note.ModifiedAt);
                writer.WriteBoolean("pinned", note.IsPinned);
                writer.WriteBoolean("locked", note.IsLocked);
                writer.WriteBoolean("recentlyDeleted", note.IsMarkedForDeletion);
                // A locked note is one with a password.
                writer.WriteBoolean("protected", note.IsLocked);
                // Folder and account ids are written through Number, so a missing id becomes JSON
                // null rather than 0.
                Number(writer, "folder", note.FolderId);
                writer.WriteString("folderName", note.Folder);
                Number(writer, "account", note.AccountId);
                Text(writer, "accountName", note.Account);
                writer.WriteBoolean("shared", note.IsShared);
                writer.WriteString("body", note.Body);
                await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
                count++;
            }
            return count;
        }, cancellationToken);
    }

    private static Task CalendarAsync(BackupSession session, BundleFiles files, List<Dataset> datasets, CancellationToken cancellationToken)
    {
        return DatasetAsync<Core.Categories.ICalendarProvider>(session, files, datasets, "calendarEvents", "calendar_events.jsonl",
            async (provider, writer, stream) =>
        {
            long count = 0;
            var events = await CatalogTask.Run(provider.ListAsync, cancellationToken).ConfigureAwait(false);
            foreach (var calendarEvent in events.OrderBy(calendarEvent => calendarEvent.Id))
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                writer.WriteNumber("id", calendarEvent.Id);
                // uniqueIdentifier here and cancelledAt below are always null.
                writer.WriteNull("uniqueIdentifier");
                Text(writer, "title", calendarEvent.Title);
                Date(writer, "start", calendarEvent.Start);
                Date(writer, "end", calendarEvent.End);
                writer.WriteBoolean("allDay", calendarEvent.AllDay);
                Text(writer, "location", calendarEvent.Location);
                Text(writer, "notes", calendarEvent.Notes);
                Text(writer, "status", calendarEvent.Status);
                writer.WriteNull("cancelledAt");
                Date(writer, "created", calendarEvent.CreatedAt);
                Date(writer, "lastModified", calendarEvent.ModifiedAt);
                // All attendees are folded into one string, one per line. A named attendee is
                // written as the name followed by the address in angle brackets, and an unnamed
                // one as the bare address. With a named attendee N at A and an unnamed B, the
                // result is "N <A>", a line break, then "B". No attendees gives an empty string,
                // not null.
                Text(writer, "attendees", string.Join("\n", (calendarEvent.Attendees ?? []).Select(attendee =>
                    attendee.Name == null ? attendee.Address : attendee.Name + " <" + attendee.Address + ">")));
                await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
                count++;
            }
            return count;
        }, cancellationToken);
    }

    private static Task WebHistoryAsync(BackupSession session, BundleFiles files, List<Dataset> datasets, CancellationToken cancellationToken)
    {
        return DatasetAsync<Core.Categories.ISafariProvider>(session, files, datasets, "webHistory", "web_history.jsonl",
            async (provider, writer, stream) =>
        {
            long count = 0;
            var bookmarks = await CatalogTask.Run(provider.ListAsync, cancellationToken).ConfigureAwait(false);
            // The list has no row ids; a record's place in it stands for one.
            foreach (var bookmark in bookmarks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteStartObject();
                // Ids run 1, 2, 3 in the order the provider lists the entries, so they hold only
                // as long as that order does.
                writer.WriteNumber("id", count + 1);
                writer.WriteString("kind", Camel(bookmark.Kind.ToString()));
                Text(writer, "title", bookmark.Title);
                writer.WriteString("url", bookmark.Url);
                writer.WriteNull("deviceName");
                Date(writer, "lastVisited", bookmark.VisitedAt);
                writer.WriteNull("lastViewed");
                writer.WriteNull("dateAdded");
                await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
                count++;
            }
            return count;
        }, cancellationToken);
    }

    /// <summary>
    /// The photo and video details, section by section and one page at a time (so memory stays flat
    /// whatever the library holds), naming the copied original beside each when the bundle carries
    /// their files.
    /// </summary>
    private static Task PhotosAsync(BackupSession session, BundleFiles files, List<Dataset> datasets,
        Copies? copies, CancellationToken cancellationToken)
    {
        return DatasetAsync<Core.Categories.IPhotosProvider>(session, files, datasets, "photos", "photos.jsonl",
            async (provider, writer, stream) =>
        {
            long count = 0;
            // Each section is read on its own, and every asset is written with the section it came from.
            var sections = new[]
            {
                (Scope: Core.Categories.PhotoScope.Library, Section: "library"),
                (Scope: Core.Categories.PhotoScope.Hidden, Section: "hidden"),
                (Scope: Core.Categories.PhotoScope.RecentlyDeleted, Section: "recentlyDeleted"),
            };
            // The three sections are read in this fixed order, and each is paged to its end before
            // the next one starts. An asset's section is the scope it was listed under.
            foreach (var (scope, section) in sections)
            {
                // A null cursor asks for the first page; the loop stops when a page returns no
                // next cursor.
                Core.Categories.PhotoAssetCursor? cursor = null;
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The cursor is copied to a local so the lambda sees this page's cursor, not
                    // the variable reassigned below.
                    var at = cursor;
                    var page = await CatalogTask.Run(token => provider.ListAssetPageWithoutCountsAsync(
                        new Core.Categories.PhotoAssetQuery(scope, null, default, false, null, null), at, 1000, token),
                        cancellationToken).ConfigureAwait(false);
                    foreach (var asset in page.Assets)
                    {
                        // With no tally (photo files not requested), nothing is copied and file
                        // stays null. Otherwise the copy is made before the line is written, so
                        // the line can name it.
                        var file = copies == null ? null : await CopyPhotoAsync(session, files, copies, asset, cancellationToken)
                            .ConfigureAwait(false);
                        WritePhoto(writer, asset, section, file);
                        await EndLineAsync(writer, stream, cancellationToken).ConfigureAwait(false);
                        count++;
                    }
                    cursor = page.NextCursor;
                }
                while (cursor != null);
            }
            return count;
        }, cancellationToken);
    }

    private static void WritePhoto(Utf8JsonWriter writer, Core.Categories.PhotoAsset asset, string section, string? file)
    {
        // As in WriteMessage, the object is left open here for EndLineAsync to close.
        writer.WriteStartObject();
        writer.WriteNumber("id", asset.Id);
        writer.WriteString("fileName", asset.FileName);
        writer.WriteString("kind", Camel(asset.Kind.ToString()));
        writer.WriteString("section", section);
        Date(writer, "takenAt", asset.Taken);
        writer.WriteBoolean("favorite", asset.IsFavorite);
        writer.WriteNumber("width", asset.Width);
        writer.WriteNumber("height", asset.Height);
        writer.WriteNumber("durationSeconds", asset.DurationSeconds);
        // Coordinates are written only as a pair; if either one is missing, both are null.
        if (asset?.Latitude is { } latitude && asset.Longitude is { } longitude)
        {
            writer.WriteNumber("latitude", latitude);
            writer.WriteNumber("longitude", longitude);
        }
        else
        {
            writer.WriteNull("latitude");
            writer.WriteNull("longitude");
        }
        // livePhoto is true only for the MovieAndImage pairing.
        writer.WriteBoolean("livePhoto", asset.LivePhotoPairing == Core.Categories.LivePhotoPairing.MovieAndImage);
        writer.WriteString("home", Camel(asset.Home.ToString()));
        // backupPath is the original's path inside the backup. It is written even when no file was
        // copied.
        writer.WriteString("backupPath", asset.OriginalRelativePath);
        Text(writer, "file", file);
    }

    /// <summary>Copies a photo's original, found by its file id when the library records one and by
    /// its camera-roll path otherwise.</summary>
    private static async Task<string?> CopyPhotoAsync(BackupSession session, BundleFiles files, Copies copies,
        Core.Categories.PhotoAsset asset, CancellationToken cancellationToken)
    {
        BackupEntry? entry = null;
        // A blank or unparsable file id skips the id lookup.
        if (!string.IsNullOrWhiteSpace(asset.OriginalFileId)
            && FileId.TryParse(asset.OriginalFileId, out var id))
        {
            entry = await session.Catalog.FindAsync(id, cancellationToken).ConfigureAwait(false);
        }
        // The camera-roll path is tried when there was no usable id, or when the id lookup found
        // nothing.
        entry ??= await session.Catalog.FindAsync("CameraRollDomain", asset.OriginalRelativePath,
            cancellationToken).ConfigureAwait(false);
        // The copy takes the asset's own file name, or the last segment of its backup path when
        // the name is blank. For example, asset 12 becomes photos/12- followed by SafeName's
        // result for that name.
        var name = string.IsNullOrWhiteSpace(asset.FileName) ? Path.GetFileName(asset.OriginalRelativePath) : asset.FileName;
        var relative = copies.Folder + asset.Id.ToString(CultureInfo.InvariantCulture) + "-" + ExportFiles.SafeName(name);
        // A miss counts as not in the backup inside CopyEntryAsync, and null is returned. The
        // taken time becomes the copy's stamp.
        return await CopyEntryAsync(session, files, copies, entry, relative, asset.Taken, cancellationToken).ConfigureAwait(false)
            ? relative : null;
    }

    /// <summary>Writes <c>manifest.json</c>: the bundle's date, device and format versions, every dataset
    /// with its record count and file (or why there is none), and how the copied folders are named.</summary>
    private static async Task WriteManifestAsync(BackupSession session, BundleFiles files, List<Dataset> datasets,
        Copies attachments, Copies audio, Copies? photos, CancellationToken cancellationToken)
    {
        // The device details come from the session descriptor.
        var descriptor = session.Descriptor;
        await files.WriteAsync(ManifestFile, async stream =>
        {
            await using var writer = new Utf8JsonWriter(stream, ManifestOptions);
            writer.WriteStartObject();
            writer.WriteString("format", FormatName);
            writer.WriteNumber("formatVersion", FormatVersion);
            // createdAt is the time the manifest is written, after all the datasets, not the time
            // the export began.
            writer.WriteString("createdAt", Iso(DateTimeOffset.UtcNow));
            // Major.minor.build of the assembly. With no version the value is "Valdetec " with
            // nothing after the space.
            writer.WriteString("createdBy", "Valdetec " + (typeof(DataBundleExporter).Assembly.GetName().Version
                ?.ToString(3) ?? string.Empty));
            writer.WriteString("dates", "Every date is UTC, ISO-8601 (yyyy-MM-ddTHH:mm:ss.fffffffZ, trailing zeros left"
                + " off); null when the backup does not record it.");
            writer.WriteStartObject("backup");
            // deviceName prefers Name and falls back to DisplayName.
            Text(writer, "deviceName", descriptor.Device.Name ?? descriptor.Device.DisplayName);
            Text(writer, "model", descriptor.Device.ModelName);
            Text(writer, "productType", descriptor.Device.ProductType);
            Text(writer, "iosVersion", descriptor.Device.ProductVersion);
            Text(writer, "iosBuild", descriptor.Device.BuildVersion);
            Date(writer, "date", descriptor.Date);
            writer.WriteBoolean("encrypted", descriptor.IsEncrypted);
            writer.WriteEndObject();
            writer.WriteStartArray("datasets");
            // Datasets appear in the order they were added, with messages directly after
            // conversations.
            foreach (var dataset in datasets)
            {
                writer.WriteStartObject();
                writer.WriteString("name", dataset.Name);
                Text(writer, "file", dataset.File);
                writer.WriteNumber("records", dataset.Records);
                writer.WriteString("status", dataset.Status);
                Text(writer, "reason", dataset.Reason);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartObject("copiedFiles");
            WriteCopies(writer, "messageAttachments", attachments);
            WriteCopies(writer, "voicemailAudio", audio);
            // With photo files off, the photos entry holds only included set to false, with no
            // folder or counts.
            if (photos is null)
            {
                writer.WriteStartObject("photos");
                writer.WriteBoolean("included", false);
                writer.WriteEndObject();
            }
            else
            {
                WriteCopies(writer, "photos", photos);
            }
            writer.WriteEndObject();
            writer.WriteString("checksums", ChecksumFile);
            writer.WriteEndObject();
            // Flushes the JSON before the lambda returns, so every byte reaches the hashing stream
            // before BundleFiles finishes the hash.
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            // The manifest has no record count, and this 0 is discarded.
            return 0;
        }, null, cancellationToken).ConfigureAwait(false);
    }

    private static void WriteCopies(Utf8JsonWriter writer, string name, Copies copies)
    {
        // Every copied-folder entry has the same shape: included set to true, the folder prefix,
        // the number of files copied, their total bytes, and the number of lookups that found
        // nothing.
        writer.WriteStartObject(name);
        writer.WriteBoolean("included", true);
        writer.WriteString("folder", copies.Folder);
        writer.WriteNumber("files", copies.Copied);
        writer.WriteNumber("bytes", copies.Bytes);
        writer.WriteNumber("notInBackup", copies.NotInBackup);
        writer.WriteEndObject();
    }

    /// <summary>Writes <c>SHA256SUMS</c>: one line per bundled file, hash then name (the separator
    /// <c>sha256sum -c</c> reads, two spaces).</summary>
    private static async Task WriteChecksumsAsync(string folder, BundleFiles files, CancellationToken cancellationToken)
    {
        var sums = new StringBuilder();
        // Ordinal ordering gives the same list on every machine and culture. Names keep the
        // forward slashes they were given to BundleFiles, so attachments/ entries sort before
        // calls.jsonl.
        foreach (var (name, hash, _) in files.Written.OrderBy(file => file.Name, StringComparer.Ordinal))
        {
            // Each line is 64 lowercase hex characters, two spaces, the relative name, and a bare
            // line feed.
            sums.Append(hash).Append("  ").Append(name).Append('\n');
        }
        // This file is written directly rather than through BundleFiles, so it is not in Written
        // and does not list itself.
        await ExportFiles.WriteTextAsync(Path.Combine(folder, ChecksumFile), sums.ToString(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One manifest row. File is null whenever the dataset produced no file, and ExportAsync counts
    /// exactly those rows as missing.
    /// </summary>
    private sealed record Dataset(string Name, string? File, long Records, string Status, string? Reason = null);

    /// <summary>One copied-folder's running tally of what it holds for the manifest.</summary>
    private sealed class Copies(string folder)
    {
        public string Folder { get; } = folder;
        /// <summary>
        /// Copied and Bytes grow only after a successful copy; NotInBackup grows each time a lookup
        /// finds nothing.
        /// </summary>
        public long Copied { get; set; }
        public long Bytes { get; set; }
        public long NotInBackup { get; set; }
    }

    /// <summary>
    /// The bundle's files, each written through a hashing stream so the <c>SHA256SUMS</c> line for it is
    /// worked out while it is written (no second pass over the bytes).
    /// </summary>
    private sealed class BundleFiles(string root)
    {
        /// <summary>
        /// Every file written through WriteAsync is recorded here in write order, with its hash and
        /// byte count; WriteChecksumsAsync sorts it.
        /// </summary>
        public List<(string Name, string Hash, long Bytes)> Written { get; } = [];

        public Task<T> WriteAsync<T>(string relative, Func<Stream, Task<T>> write, DateTimeOffset? modified,
            CancellationToken cancellationToken)
        {
            // Relative names use forward slashes. They are converted for the file system here,
            // while Written keeps the forward-slash form.
            var path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            // Creates a subfolder such as attachments/ on its first use; the root is the fallback
            // when there is no directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? root);
            return WriteCoreAsync();

            async Task<T> WriteCoreAsync()
            {
                // Bytes land in a staging file first, and only a completed write is renamed to the
                // real name.
                var stage = path + ".valdetec-partial";
                try
                {
                    // CreateNew fails if a staging file of that name already exists. The file
                    // stream is then owned by the HashingStream, which disposes it.
                    var file = new FileStream(stage, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 256 * 1024, FileOptions.Asynchronous);
                    T result;
                    string hash;
                    long bytes;
                    await using (var hashing = new HashingStream(file))
                    {
                        // The result of write goes back to the caller: the record count for
                        // datasets, or the byte count for copies.
                        result = await write(hashing).ConfigureAwait(false);
                        // Flushes the file's buffer. The hash already covers every byte handed to
                        // the hashing stream.
                        await hashing.FlushAsync(cancellationToken).ConfigureAwait(false);
                        (hash, bytes) = hashing.Finish();
                    }
                    // The rename does not overwrite. If a file with the final name exists, it
                    // throws and the catch removes the staging file.
                    File.Move(stage, path, false);
                    // The stamp is the source's time (message, voicemail or taken time) for
                    // copies, and null for datasets and the manifest.
                    ExportFiles.Stamp(path, modified);
                    // The entry is recorded only after the rename, so a failed write never appears
                    // in SHA256SUMS.
                    Written.Add((relative, hash, bytes));
                    return result;
                }
                catch
                {
                    // By this point the await using has closed the file, so the staging file can
                    // be removed before the error is rethrown.
                    ExportFiles.TryDelete(stage);
                    throw;
                }
            }
        }
    }

    /// <summary>Passes everything through to the inner stream while hashing the bytes as they go.</summary>
    private sealed class HashingStream(Stream inner) : Stream
    {
        /// <summary>
        /// SHA-256 over the bytes in the order they were written.
        /// </summary>
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _written;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Length and Position both report the bytes written so far; CopyEntryAsync reads Position
        /// as the copied size.
        /// </summary>
        public override long Length => _written;
        public override long Position { get => _written; set => throw new NotSupportedException(); }

        /// <summary>
        /// Called once, after the last write and flush, to get the lowercase hex digest and the
        /// byte count.
        /// </summary>
        public (string Hash, long Bytes) Finish()
        {
            return (Convert.ToHexStringLower(_hash.GetHashAndReset()), _written);
        }

        /// <summary>
        /// Every write overload funnels into one that hashes, counts and forwards, so no write path
        /// skips the hash.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _hash.AppendData(buffer);
            _written += buffer.Length;
            inner.Write(buffer);
        }

        /// <summary>
        /// This covers single-byte writes, such as the line break from EndLineAsync.
        /// </summary>
        public override void WriteByte(byte value) => Write(new ReadOnlySpan<byte>(in value));

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // The hash and the count are updated before the inner write is started.
            _hash.AppendData(buffer.Span);
            _written += buffer.Length;
            return inner.WriteAsync(buffer, cancellationToken);
        }

        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Disposing also disposes the inner file stream; BundleFiles relies on this to close the
        /// file.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                _hash.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The asynchronous path does the same: it closes the inner stream first, then releases the
        /// hash.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            await inner.DisposeAsync().ConfigureAwait(false);
            _hash.Dispose();
            await base.DisposeAsync().ConfigureAwait(false);
        }
    }

    #region Helpers

    /// <summary>UTC, ISO-8601 to the 100 ns the source reports, trailing zeros left off.</summary>
    private static string Iso(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// A present value goes through Iso and is converted to UTC first. For example, 12:30:05.5 UTC
    /// is written ending in T12:30:05.5Z, with the trailing zeros dropped. A null value writes JSON
    /// null.
    /// </summary>
    private static void Date(Utf8JsonWriter writer, string name, DateTimeOffset? value)
    {
        if (value is { } moment) writer.WriteString(name, Iso(moment));
        else writer.WriteNull(name);
    }

    /// <summary>
    /// A null string becomes JSON null, while an empty string stays an empty string.
    /// </summary>
    private static void Text(Utf8JsonWriter writer, string name, string? value)
    {
        if (value == null) writer.WriteNull(name);
        else writer.WriteString(name, value);
    }

    /// <summary>
    /// The counterpart of Text for long values: null becomes JSON null rather than 0.
    /// </summary>
    private static void Number(Utf8JsonWriter writer, string name, long? value)
    {
        if (value is { } number) writer.WriteNumber(name, number);
        else writer.WriteNull(name);
    }

    /// <summary>An array of <c>{label, value}</c> objects, the label null when the entry is unlabelled.</summary>
    private static void Points(Utf8JsonWriter writer, string name, IReadOnlyList<Core.Categories.ContactPoint> points)
    {
        // An empty list writes an empty array, never null.
        writer.WriteStartArray(name);
        foreach (var point in points)
        {
            writer.WriteStartObject();
            Text(writer, "label", point.Label);
            writer.WriteString("value", point.Value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>Enum member names carry through, lower-cased on their first letter so one naming style
    /// runs through the whole file (<c>outgoing</c>, not <c>Outgoing</c>).</summary>
    private static string Camel(string name)
    {
        // An empty name is returned as it is; otherwise only the first character changes, so
        // MovieAndImage becomes movieAndImage.
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    #endregion
}
