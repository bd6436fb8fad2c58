/*
 * Builds an archive folder of conversation PDFs with a manifest and a checksum list. It has two
 * entry points: one takes every conversation of several messenger sources, the other a chosen set
 * of conversations under one adapter. Both write into a hidden staging directory next to the
 * destination and pass each conversation to MessengerPdfExporter. They then write manifest.json,
 * and after it SHA256SUMS.txt, so the manifest is hashed too. Only at the end is the staging
 * directory renamed to a unique name built from the title. Any exception deletes the staging
 * directory and is rethrown, so a failed export leaves only the created destination folder behind.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Services;

public static class MessengerPdfArchiveExporter
{
    /// <summary>
    /// Each source gets its own subfolder. A source whose conversations all fall outside the dates,
    /// that reports none, or that fails with anything but cancellation is recorded in the skipped
    /// map instead of aborting the archive. The method throws only when no source exported
    /// anything, or on cancellation.
    /// </summary>
    public static async Task<MessengerPdfArchiveResult> ExportAsync(
        IReadOnlyList<MessengerLibraryExportSource> sources,
        string destinationFolder,
        string title,
        CancellationToken cancellationToken,
        MessengerPdfOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // One options object serves every conversation export and is also recorded in the
        // manifest.
        var pdf = options ?? MessengerPdfOptions.Default;
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        string requestedFolder = Path.GetFullPath(destinationFolder);
        Directory.CreateDirectory(requestedFolder);
        // The GUID in "N" format is 32 hex digits without dashes, so two exports into the same
        // folder never share a staging directory; the leading dot keeps it out of ordinary
        // listings.
        string stage = Path.Combine(
            requestedFolder, ".valdetec-export-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        // The final name is only chosen here; nothing is created at that path until the staging
        // directory is moved onto it.
        string final = UniqueDirectory(
            requestedFolder, SafeName(title));
        Directory.CreateDirectory(stage);

        int appCount = 0, conversationCount = 0, attachmentCount = 0;
        long eventCount = 0;
        // Keyed by app, so a later source with the same app replaces an earlier source's skip
        // reason.
        Dictionary<MessengerAppId, string> skipped = [];
        // Only the most recent unexpected failure is kept, and it is rethrown only when no app
        // succeeded.
        Exception? lastFailure = null;
        var appSummaries = new List<object>(sources.Count);
        try
        {
            foreach (var source in sources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // UniqueDirectory adds " (2)", " (3)" and so on when two sources share a display
                // name.
                string appFolder = UniqueDirectory(stage, SafeName(source.Profile.DisplayName));
                Directory.CreateDirectory(appFolder);
                int appConversationCount = 0, appAttachmentCount = 0, appOutsideDates = 0;
                long appEventCount = 0;
                try
                {
                    // A null cursor asks for the first page; the loop ends when the adapter
                    // returns no Next cursor, reading 200 conversations per page.
                    MessengerCursor? cursor = null;
                    do
                    {
                        var page = await source.Adapter.ListConversationsAsync(
                            null, cursor, 200, cancellationToken).ConfigureAwait(false);
                        foreach (var conversation in page.Items)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            MessengerPdfExportResult result;
                            try
                            {
                                // A null selection exports the whole conversation, writing its PDF
                                // straight into this app's subfolder.
                                result = await MessengerPdfExporter.ExportAsync(
                                    source.Adapter, conversation, source.Profile, appFolder, null,
                                    cancellationToken, options: pdf).ConfigureAwait(false);
                            }
                            catch (ExportDateRangeEmptyException)
                            {
                                // A conversation with nothing inside the date range is counted,
                                // not treated as a failure.
                                appOutsideDates++;
                                continue;
                            }
                            appConversationCount++;
                            appEventCount += result.EventCount;
                            appAttachmentCount += result.AttachmentCount;
                        }
                        cursor = page.Next;
                    } while (cursor is not null);
                    // If every conversation fell outside the dates, the app is skipped with a date
                    // explanation and its empty folder removed; continue skips the probe and the
                    // totals.
                    if (appConversationCount == 0 && appOutsideDates > 0)
                    {
                        skipped[source.Adapter.App] = "Nothing in this app is from the chosen dates.";
                        Directory.Delete(appFolder, recursive: true);
                        continue;
                    }
                    // Having no conversations at all becomes a content-unavailable exception,
                    // which the catch below turns into a skipped entry.
                    if (appConversationCount == 0)
                        throw new MessengerContentUnavailableException(
                            MessengerSchemaState.DatabaseAbsent,
                            "No locally stored structured conversations were reported.");
                    // The probe runs only after the PDFs are written. If it throws, the generic
                    // catch skips the app and deletes its folder, PDFs included.
                    var probe = await source.Adapter.ProbeAsync(cancellationToken).ConfigureAwait(false);
                    // Totals are added only once the probe has succeeded, so a skipped app never
                    // contributes to the counts.
                    appCount++;
                    conversationCount += appConversationCount;
                    eventCount += appEventCount;
                    attachmentCount += appAttachmentCount;
                    appSummaries.Add(new {
                        app = source.Adapter.App.ToString(),
                        folder = Path.GetFileName(appFolder),
                        bundle = probe.BundleIdentifier,
                        version = probe.AppVersion,
                        schema = probe.SchemaFingerprint,
                        completeness = probe.Completeness.ToString(),
                        conversations = appConversationCount,
                        events = appEventCount,
                        attachments = appAttachmentCount
                    });
                }
                catch (MessengerContentUnavailableException ex)
                {
                    skipped[source.Adapter.App] = ex.Message;
                    Directory.Delete(appFolder, recursive: true);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The exception is logged in full, but the user sees only a generic reason in
                    // the skipped map.
                    Serilog.Log.Warning(ex, "Exporting {App} PDFs failed.", source.Adapter.App);
                    skipped[source.Adapter.App] = "Valdetec couldn't read this app's messages from the backup.";
                    lastFailure = ex;
                    if (Directory.Exists(appFolder)) Directory.Delete(appFolder, recursive: true);
                }
            }
            // When nothing was exported, an unexpected failure takes precedence, then the
            // date-range explanation if a range was set, and otherwise the generic no-content
            // error.
            if (appCount == 0)
            {
                if (lastFailure is not null) throw lastFailure;
                if (pdf.Dates is not null) throw new ExportDateRangeEmptyException(
                    "Nothing in these messages is from the chosen dates.");
                throw new InvalidOperationException(
                    "No selected messenger has locally stored structured conversations to export.");
            }
            // The staging directory is new and GUID-named, so FileMode.CreateNew does not find an
            // existing manifest there.
            string manifestPath = Path.Combine(stage, "manifest.json");
            await using (var file = new FileStream(
                manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 65536, FileOptions.Asynchronous))
            {
                // With one source the scope reads "whole app". Skipped apps are written under
                // their app names as string keys.
                await JsonSerializer.SerializeAsync(file, new {
                    format = "Valdetec messenger PDF archive v1",
                    createdUtc = DateTimeOffset.UtcNow,
                    scope = sources.Count == 1 ? "whole app" : "all structured messengers",
                    pdf = pdf.Manifest,
                    appCount, conversationCount, eventCount, attachmentCount,
                    appSummaries, skippedApps = skipped.ToDictionary(pair => pair.Key.ToString(), pair => pair.Value, StringComparer.Ordinal),
                    caveat = "Local backup data only; source backup was read, never changed."
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            // Runs after the manifest is closed, so manifest.json appears in the checksum list.
            await WriteChecksumsAsync(stage, cancellationToken).ConfigureAwait(false);
            // This is the last cancellation point before the archive becomes visible under its
            // final name.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(stage, final);
            return new MessengerPdfArchiveResult(final, appCount, conversationCount,
                eventCount, attachmentCount, skipped);
        }
        catch
        {
            // Removes the whole staging tree, including any PDFs already written, before
            // rethrowing.
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Exports a selected set of conversations under one adapter.
    /// </summary>
    public static async Task<MessengerPdfArchiveResult> ExportConversationsAsync(
        IMessengerAdapter adapter,
        IReadOnlyList<ConversationSummary> conversations,
        AppExperienceProfile profile,
        string destinationFolder,
        string title,
        MessengerSelectionSnapshot selection,
        CancellationToken cancellationToken,
        MessengerPdfOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        var pdf = options ?? MessengerPdfOptions.Default;
        ArgumentNullException.ThrowIfNull(conversations);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // An empty list is rejected before any folder is created.
        if (conversations.Count == 0)
            throw new InvalidOperationException("No selected conversation remains to export.");
        string requestedFolder = Path.GetFullPath(destinationFolder);
        Directory.CreateDirectory(requestedFolder);
        string stage = Path.Combine(requestedFolder, ".valdetec-export-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        string final = UniqueDirectory(requestedFolder, SafeName(title));
        Directory.CreateDirectory(stage);
        long eventCount = 0;
        int attachmentCount = 0;
        // Only picks the manifest's scope wording: true when at least one conversation has
        // event-level picks.
        bool eventSelection = conversations.Any(conversation =>
            HasEventSelection(selection, adapter.App, conversation.Id));
        var exportedConversations = new List<object>(conversations.Count);
        try
        {
            foreach (var conversation in conversations)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Conversations without event-level picks get a null selection and are exported
                // whole.
                MessengerSelectionSnapshot? selected = HasEventSelection(
                    selection, adapter.App, conversation.Id) ? selection : null;
                MessengerPdfExportResult result;
                try
                {
                    // PDFs go straight into the staging root; there are no per-app subfolders
                    // here.
                    result = await MessengerPdfExporter.ExportAsync(
                        adapter, conversation, profile, stage, selected, cancellationToken,
                        options: pdf).ConfigureAwait(false);
                }
                catch (ExportDateRangeEmptyException)
                {
                    // A conversation with nothing in the date range is dropped silently and is not
                    // listed in the manifest.
                    continue;
                }
                eventCount += result.EventCount;
                attachmentCount += result.AttachmentCount;
                exportedConversations.Add(new {
                    conversationId = conversation.Id,
                    file = Path.GetFileName(result.Path),
                    eventCount = result.EventCount,
                    attachmentCount = result.AttachmentCount,
                    pageCount = result.PageCount
                });
            }
            // The only exception caught in the loop is the date-range one and the list was not
            // empty, so an empty result here means every conversation fell outside the dates.
            if (exportedConversations.Count == 0)
                throw new ExportDateRangeEmptyException(
                    "Nothing in the selected conversations is from the chosen dates.");
            var probe = await adapter.ProbeAsync(cancellationToken).ConfigureAwait(false);
            string manifestPath = Path.Combine(stage, "manifest.json");
            await using (var file = new FileStream(
                manifestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 65536, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(file, new {
                    format = "Valdetec messenger PDF archive v1",
                    createdUtc = DateTimeOffset.UtcNow,
                    scope = eventSelection ? "selected events across conversations" : "selected conversations",
                    pdf = pdf.Manifest,
                    app = adapter.App.ToString(),
                    bundle = probe.BundleIdentifier,
                    version = probe.AppVersion,
                    schema = probe.SchemaFingerprint,
                    completeness = probe.Completeness.ToString(),
                    conversationCount = exportedConversations.Count, eventCount, attachmentCount,
                    selection = new { selection.SelectsAllMatching, selection.QuerySignature,
                        selection.MatchingCount, included = selection.Included.Count,
                        excluded = selection.Excluded.Count },
                    conversations = exportedConversations,
                    caveat = "Local backup data only; source backup was read, never changed."
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            await WriteChecksumsAsync(stage, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(stage, final);
            // One app always, and an empty skipped map, since this path never skips an app.
            return new MessengerPdfArchiveResult(final, 1, exportedConversations.Count,
                eventCount, attachmentCount, new Dictionary<MessengerAppId, string>());
        }
        catch
        {
            if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// A conversation has event-level picks in one of two cases. Either the selection is select-all
    /// and its query signature is exactly app|events|conversationId, or an included key of kind
    /// Event for this app has an Id starting with "conversationId/". For conversation "abc" that
    /// means signature "&lt;app&gt;|events|abc" or prefix "abc/". In select-all mode the included
    /// keys are not consulted.
    /// </summary>
    private static bool HasEventSelection(
        MessengerSelectionSnapshot selection,
        MessengerAppId app,
        string conversationId)
    {
        string signature = string.Join('|', app, "events", conversationId);
        if (selection.SelectsAllMatching)
            return string.Equals(selection.QuerySignature, signature, StringComparison.Ordinal);
        string prefix = conversationId + "/";
        return selection.Included.Any(key => key.App == app
            && key.Kind == MessengerSelectionKind.Event
            && key.Id.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Writes lines in sha256sum style: lowercase hex digest, two spaces, then the path relative to
    /// the root. Files appear in enumeration order, not sorted.
    /// </summary>
    private static async Task WriteChecksumsAsync(string root, CancellationToken cancellationToken)
    {
        string path = Path.Combine(root, "SHA256SUMS.txt");
        // Opening the writer creates SHA256SUMS.txt before enumeration starts, which is why the
        // filter below must exclude it.
        await using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                     .Where(file => !string.Equals(file, path, StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var stream = new FileStream(
                file, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
            byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // Separators become "/" so the list reads the same on any platform.
            string relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            await writer.WriteLineAsync(Convert.ToHexStringLower(hash) + "  " + relative)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tries "base", then "base (2)", "base (3)" and so on, and also skips names taken by files.
    /// </summary>
    private static string UniqueDirectory(string parent, string baseName)
    {
        string path = Path.Combine(parent, baseName);
        int n = 2;
        while (Directory.Exists(path) || File.Exists(path))
            path = Path.Combine(parent, $"{baseName} ({n++})");
        return path;
    }

    /// <summary>
    /// Keeps the first 100 UTF-16 units, replaces invalid file-name and control characters with
    /// '_', then trims whitespace and trailing dots. For example, "  a/b. " becomes "a_b". A name
    /// that ends up empty falls back to a fixed name.
    /// </summary>
    private static string SafeName(string value)
    {
        string result = new(value.Take(100).Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) || char.IsControl(character)
                ? '_' : character).ToArray());
        result = result.Trim().TrimEnd('.');
        return result.Length == 0 ? "messenger PDF archive" : result;
    }
}
