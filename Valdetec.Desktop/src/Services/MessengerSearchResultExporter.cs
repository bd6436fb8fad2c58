/*
 * Exports messenger search matches into a new folder of portable archives or PDFs, plus a JSON
 * manifest and a SHA-256 checksum list. Every export is built in a hidden staging folder beside
 * the destination and renamed to a unique final name only after the manifest and checksums are
 * written. If anything fails, the staging folder is deleted and the exception is rethrown. The two
 * streaming exports first load the hits into a scratch SQLite index on disk, so memory does not
 * grow with the number of hits. They then page through each source's conversations and ask the
 * index which events to include. The list-based export instead groups an in-memory list of
 * displayed hits by app and builds a selection set.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;
using Microsoft.Data.Sqlite;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Exports the matches of a completed search without requiring them to fit in memory.
/// </summary>
public static class MessengerSearchResultExporter
{
    /// <summary>
    /// Streams every hit of a completed query into the scratch index, then walks each source's
    /// conversations in pages of 200. Each conversation that has indexed hits is passed to the
    /// portable exporter with a predicate that checks single event ids against the index. The
    /// manifest reports per-app counts and how many indexed matches were not exported.
    /// </summary>
    public static async Task<MessengerSearchResultExportResult> ExportAllAsync(
        BackupSession session,
        IReadOnlyList<MessengerSearchExportSource> sources,
        MessengerSearchQuery query,
        IAsyncEnumerable<MessengerSearchHit> hits,
        string destinationFolder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(hits);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);
        // The staging folder sits inside the destination, so the final Directory.Move is a rename
        // within the same parent. The GUID suffix keeps two concurrent exports from sharing a
        // staging folder.
        var destination = Path.GetFullPath(destinationFolder);
        Directory.CreateDirectory(destination);
        var staging = Path.Combine(destination, ".valdetec-export-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        // The final name is chosen now, before any work is done. If a folder with that name
        // appears during the export, the final Move throws and the catch block removes the staging
        // folder.
        var final = UniqueDirectory(destination, "Messenger search results");
        var index = Path.Combine(staging, ".search-results.sqlite");
        Directory.CreateDirectory(staging);

        try
        {
            // The returned count is the number of distinct (app, conversation, event) rows, not
            // the number of hits enumerated, because duplicate hits are ignored on insert.
            var matchingResults = await BuildHitIndexAsync(
                index, hits, cancellationToken).ConfigureAwait(false);
            if (matchingResults == 0)
                throw new InvalidOperationException("No messenger event matches the completed search query.");
            var appCount = 0;
            var conversationCount = 0;
            long eventCount = 0;
            var attachmentCount = 0;
            var apps = new List<object>();
            // After the index is built it is only read, so it is opened read-only. Pooling is off
            // so that no pooled handle keeps the file open when it is deleted later.
            var connectionText = new SqliteConnectionStringBuilder
            {
                DataSource = index,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString();
            await using (var connection = new SqliteConnection(connectionText))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                foreach (var selected in sources)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Apps with no indexed hits are skipped before any adapter call, so their
                    // conversations are never listed.
                    var appMatches = await CountHitsAsync(connection, selected.Adapter.App, cancellationToken)
                        .ConfigureAwait(false);
                    if (appMatches == 0)
                        continue;
                    var appConversationCount = 0;
                    long appEventCount = 0;
                    var appAttachmentCount = 0;
                    var appMissingMediaCount = 0;
                    // A null cursor requests the first page. The loop ends when a page returns no
                    // Next cursor.
                    MessengerCursor? cursor = null;
                    do
                    {
                        var page = await selected.Adapter.ListConversationsAsync(
                            null, cursor, 200, cancellationToken).ConfigureAwait(false);
                        foreach (var conversation in page.Items)
                        {
                            // This count is the number of matches expected in the conversation. It
                            // is passed to the exporter along with the predicate.
                            var conversationMatches = await CountConversationHitsAsync(
                                connection, selected.Adapter.App, conversation.Id, cancellationToken)
                                .ConfigureAwait(false);
                            if (conversationMatches == 0)
                                continue;
                            // One prepared statement is made per conversation, with app and
                            // conversation fixed and only $event left to rebind. It is disposed at
                            // the end of the iteration, after the exporter has finished calling
                            // the predicate.
                            await using var contains = connection.CreateCommand();
                            contains.CommandText = """
                                SELECT 1
                                FROM hits
                                WHERE app = $app AND conversation_id = $conversation AND event_id = $event
                                """;
                            contains.Parameters.AddWithValue("$app", (int)selected.Adapter.App);
                            contains.Parameters.AddWithValue("$conversation", conversation.Id);
                            contains.Parameters.Add("$event", SqliteType.Text);
                            contains.Prepare();
                            var result = await MessengerPortableExporter.ExportQuerySelectionAsync(
                                session,
                                selected.Adapter,
                                conversation,
                                selected.Profile,
                                staging,
                                eventId =>
                                {
                                    contains.Parameters["$event"].Value = eventId;
                                    return contains.ExecuteScalar() is not null;
                                },
                                conversationMatches,
                                cancellationToken).ConfigureAwait(false);
                            // A conversation is counted as exported here even if the result
                            // reports zero events.
                            appConversationCount++;
                            appEventCount += result.EventCount;
                            appAttachmentCount += result.AttachmentCount;
                            appMissingMediaCount += result.MissingMediaCount;
                        }
                        cursor = page.Next;
                    } while (cursor is not null);
                    // If every matching conversation of an app produced no events, the app is left
                    // out of the counts and out of the manifest.
                    if (appEventCount == 0)
                        continue;
                    appCount++;
                    conversationCount += appConversationCount;
                    eventCount += appEventCount;
                    attachmentCount += appAttachmentCount;
                    apps.Add(new
                    {
                        app = selected.Adapter.App.ToString(),
                        matchingResults = appMatches,
                        exportedConversations = appConversationCount,
                        exportedResults = appEventCount,
                        attachments = appAttachmentCount,
                        missingMedia = appMissingMediaCount
                    });
                }
            }

            // The scratch index is deleted before the manifest and checksums are written, so it
            // never appears in the checksum list or the final folder.
            File.Delete(index);
            if (eventCount == 0)
                throw new InvalidOperationException("None of the matching results still exist in locally stored messenger data.");
            // Indexed matches that are no longer found in the adapter data are counted as missing.
            // For example, 500 matches with 470 events exported gives 30. The clamp keeps the
            // value at zero or above if more events are exported than were indexed.
            var missingResults = Math.Max(0L, matchingResults - eventCount);
            var manifestPath = Path.Combine(staging, "manifest.json");
            // CreateNew makes the write fail rather than overwrite if a file named manifest.json
            // already exists in staging.
            await using (var stream = new FileStream(manifestPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, new
                {
                    archiveVersion = "Valdetec messenger search-result export v2",
                    exportedUtc = DateTimeOffset.UtcNow,
                    scope = "complete search query",
                    search = SearchManifest(query),
                    matchingResults,
                    missingResults,
                    appCount,
                    conversationCount,
                    exportedResults = eventCount,
                    attachments = attachmentCount,
                    integrity = "bounded scratch SQLite index; one chronological adapter pass per conversation",
                    apps,
                    promise = "Local backup data only; source backup was read, never changed."
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            // Checksums are written after the manifest so that the manifest itself is included in
            // the checksum list.
            await WriteChecksumsAsync(staging, cancellationToken).ConfigureAwait(false);
            // This is the last cancellation point. Once the rename has happened, the export is
            // complete and is not rolled back.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(staging, final);
            return new(
                final,
                appCount,
                conversationCount,
                eventCount,
                attachmentCount,
                missingResults);
        }
        catch
        {
            // This runs on any failure, including cancellation and the "no matches" errors, so no
            // partial staging folder is left behind. It also removes the scratch index, which
            // lives inside staging.
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Follows the same index-then-page flow as ExportAllAsync but renders PDFs through
    /// MessengerPdfExporter. Each app gets its own subfolder in staging. The chosen paper size is
    /// recorded in the manifest. When no paper is given, the regional default is used. No
    /// BackupSession is needed on this path.
    /// </summary>
    public static async Task<MessengerSearchResultExportResult> ExportAllPdfAsync(
        IReadOnlyList<MessengerSearchExportSource> sources,
        MessengerSearchQuery query,
        IAsyncEnumerable<MessengerSearchHit> hits,
        string destinationFolder,
        CancellationToken cancellationToken,
        PdfPaperSize? paper = null)
    {
        // The options object is built before the argument checks, so it is created even when a
        // later check throws.
        var pdf = new MessengerPdfOptions(paper ?? PdfPaper.RegionDefault());
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(hits);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);
        var destination = Path.GetFullPath(destinationFolder);
        Directory.CreateDirectory(destination);
        var staging = Path.Combine(destination, ".valdetec-export-" +
            Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        var final = UniqueDirectory(destination, "Messenger search results PDF");
        var index = Path.Combine(staging, ".search-results.sqlite");
        Directory.CreateDirectory(staging);

        try
        {
            var matchingResults = await BuildHitIndexAsync(
                index, hits, cancellationToken).ConfigureAwait(false);
            if (matchingResults == 0)
                throw new InvalidOperationException("No messenger event matches the completed search query.");

            var appCount = 0;
            var conversationCount = 0;
            long eventCount = 0;
            var attachmentCount = 0;
            var apps = new List<object>();
            var connectionText = new SqliteConnectionStringBuilder
            {
                DataSource = index,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString();
            await using (var connection = new SqliteConnection(connectionText))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                foreach (var selected in sources)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var appMatches = await CountHitsAsync(
                        connection, selected.Adapter.App, cancellationToken).ConfigureAwait(false);
                    if (appMatches == 0)
                        continue;
                    // The subfolder name comes from the profile display name after cleaning. If
                    // two sources share a display name, UniqueDirectory adds a " (2)" suffix. The
                    // folder is created before the scan so every conversation PDF for the app goes
                    // into it.
                    var appFolder = UniqueDirectory(staging, SafeName(selected.Profile.DisplayName));
                    Directory.CreateDirectory(appFolder);
                    var appConversationCount = 0;
                    long appEventCount = 0;
                    var appAttachmentCount = 0;
                    MessengerCursor? cursor = null;
                    do
                    {
                        var page = await selected.Adapter.ListConversationsAsync(
                            null, cursor, 200, cancellationToken).ConfigureAwait(false);
                        foreach (var conversation in page.Items)
                        {
                            if (await CountConversationHitsAsync(
                                    connection,
                                    selected.Adapter.App,
                                    conversation.Id,
                                    cancellationToken).ConfigureAwait(false) == 0)
                            {
                                continue;
                            }

                            await using var contains = connection.CreateCommand();
                            contains.CommandText = """
                                SELECT 1
                                FROM hits
                                WHERE app = $app AND conversation_id = $conversation AND event_id = $event
                                """;
                            contains.Parameters.AddWithValue("$app", (int)selected.Adapter.App);
                            contains.Parameters.AddWithValue("$conversation", conversation.Id);
                            contains.Parameters.Add("$event", SqliteType.Text);
                            contains.Prepare();
                            var result = await MessengerPdfExporter.ExportQueryAsync(
                                selected.Adapter,
                                conversation,
                                selected.Profile,
                                appFolder,
                                eventId =>
                                {
                                    contains.Parameters["$event"].Value = eventId;
                                    return contains.ExecuteScalar() is not null;
                                },
                                cancellationToken,
                                resolveName: null,
                                pdf).ConfigureAwait(false);
                            appConversationCount++;
                            appEventCount += result.EventCount;
                            appAttachmentCount += result.AttachmentCount;
                        }
                        cursor = page.Next;
                    } while (cursor is not null);
                    // An app whose matches produced no exported events has its empty or partial
                    // subfolder removed, so it is not hashed or listed in the manifest.
                    if (appEventCount == 0)
                    {
                        Directory.Delete(appFolder, recursive: true);
                        continue;
                    }
                    appCount++;
                    conversationCount += appConversationCount;
                    eventCount += appEventCount;
                    attachmentCount += appAttachmentCount;
                    apps.Add(new
                    {
                        app = selected.Adapter.App.ToString(),
                        folder = Path.GetFileName(appFolder),
                        matchingResults = appMatches,
                        exportedConversations = appConversationCount,
                        exportedResults = appEventCount,
                        attachments = appAttachmentCount
                    });
                }
            }

            File.Delete(index);
            if (eventCount == 0)
                throw new InvalidOperationException(
                    "None of the matching results still exist in locally stored messenger data.");
            var missingResults = Math.Max(0L, matchingResults - eventCount);
            var manifestPath = Path.Combine(staging, "manifest.json");
            await using (var stream = new FileStream(manifestPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, new
                {
                    archiveVersion = "Valdetec messenger search-result PDF archive v1",
                    exportedUtc = DateTimeOffset.UtcNow,
                    scope = "complete search query PDF",
                    search = SearchManifest(query),
                    paper = pdf.Manifest,
                    matchingResults,
                    missingResults,
                    appCount,
                    conversationCount,
                    exportedResults = eventCount,
                    attachments = attachmentCount,
                    integrity = "bounded scratch SQLite index; one chronological adapter pass per conversation",
                    apps,
                    promise = "Local backup data only; source backup was read, never changed."
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            await WriteChecksumsAsync(staging, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(staging, final);
            return new(final, appCount, conversationCount, eventCount,
                attachmentCount, missingResults);
        }
        catch
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Exports only the hits currently displayed, passed in as an already materialized list. Hits
    /// are grouped by app, and each app's conversations are located with FindConversationsAsync.
    /// They are then exported in one call with a selection snapshot of the wanted events. Hits
    /// whose app has no matching source are skipped silently.
    /// </summary>
    public static async Task<MessengerSearchResultExportResult> ExportAsync(
        BackupSession session,
        IReadOnlyList<MessengerSearchExportSource> sources,
        MessengerSearchQuery query,
        IReadOnlyList<MessengerSearchHit> hits,
        string destinationFolder,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(hits);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolder);
        // An empty list is rejected before any folder is created, so nothing is written to disk in
        // that case.
        if (hits.Count == 0)
            throw new InvalidOperationException("No displayed search results remain to export.");
        var destination = Path.GetFullPath(destinationFolder);
        Directory.CreateDirectory(destination);
        var staging = Path.Combine(destination, ".valdetec-export-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));
        var final = UniqueDirectory(destination, "Messenger search results");
        Directory.CreateDirectory(staging);
        var appCount = 0;
        var conversationCount = 0;
        long eventCount = 0;
        var attachmentCount = 0;
        var apps = new List<object>();
        // ToDictionary throws if two sources report the same app, and this happens before staging
        // cleanup is in scope, in the statement just above the try.
        var sourceByApp = sources.ToDictionary(source => source.Adapter.App);
        try
        {
            foreach (var group in hits.GroupBy(hit => hit.App))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!sourceByApp.TryGetValue(group.Key, out var selected))
                    continue;
                var appHits = group.ToArray();
                // Conversation ids are compared case-sensitively, matching how they are looked up
                // in FindConversationsAsync.
                var wantedConversations = appHits
                    .Select(hit => hit.ConversationId)
                    .ToHashSet(StringComparer.Ordinal);
                var conversations = await FindConversationsAsync(
                    selected.Adapter, wantedConversations, cancellationToken).ConfigureAwait(false);
                // If none of the wanted conversations appear in the adapter's listing, the app
                // adds nothing to the counts.
                if (conversations.Count == 0)
                    continue;

                var selection = new MessengerSelectionSet();
                // Each selection key joins conversation id and event id with a slash, for example
                // "c1/e9". Only events whose keys are in the snapshot are meant to be exported
                // from the listed conversations.
                selection.AddRange(appHits.Select(hit => new MessengerSelectionKey(
                    hit.App, MessengerSelectionKind.Event, hit.ConversationId + "/" + hit.EventId)));
                var exportResult = await MessengerPortableExporter.ExportConversationsAsync(
                    session,
                    selected.Adapter,
                    conversations,
                    selected.Profile,
                    staging,
                    selection.Snapshot(),
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                // Unlike the streaming exports, an app is counted here even if its export reported
                // zero events.
                appCount++;
                conversationCount += exportResult.ConversationCount;
                eventCount += exportResult.EventCount;
                attachmentCount += exportResult.AttachmentCount;
                apps.Add(new
                {
                    app = group.Key.ToString(),
                    folder = Path.GetFileName(exportResult.Path),
                    displayedResults = appHits.Length,
                    exportedConversations = exportResult.ConversationCount,
                    exportedResults = exportResult.EventCount,
                    attachments = exportResult.AttachmentCount,
                    missingMedia = exportResult.MissingMediaCount
                });
            }
            if (eventCount == 0)
                throw new InvalidOperationException("None of the displayed results still exist in locally stored messenger data.");
            // The exported count is capped at int.MaxValue before subtracting. For example, 12
            // displayed hits with 9 exported events gives 3 missing.
            var missingResults = checked(hits.Count - (int)Math.Min(eventCount, int.MaxValue));

            var manifestPath = Path.Combine(staging, "manifest.json");
            await using (var stream = new FileStream(manifestPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, new
                {
                    archiveVersion = "Valdetec messenger search-result export v1",
                    exportedUtc = DateTimeOffset.UtcNow,
                    scope = "displayed search results",
                    search = SearchManifest(query),
                    displayedResults = hits.Count,
                    missingResults,
                    appCount,
                    conversationCount,
                    exportedResults = eventCount,
                    attachments = attachmentCount,
                    apps,
                    promise = "Local backup data only; source backup was read, never changed."
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            await WriteChecksumsAsync(staging, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            Directory.Move(staging, final);
            return new MessengerSearchResultExportResult(final, appCount, conversationCount,
                eventCount, attachmentCount, missingResults);
        }
        catch
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Pages through all conversations of an adapter, 200 at a time, and keeps those whose id is in
    /// the wanted set. Scanning stops early once as many conversations as wanted ids have been
    /// collected. For example, with 3 wanted ids all found on the first page, only one page is
    /// requested. Ids that never appear simply result in a shorter list after the last page.
    /// </summary>
    private static async Task<IReadOnlyList<ConversationSummary>> FindConversationsAsync(
        IMessengerAdapter adapter,
        HashSet<string> wantedIds,
        CancellationToken cancellationToken)
    {
        var conversations = new List<ConversationSummary>(wantedIds.Count);
        MessengerCursor? cursor = null;
        do
        {
            var page = await adapter.ListConversationsAsync(null, cursor, 200, cancellationToken).ConfigureAwait(false);
            conversations.AddRange(page.Items.Where(item => wantedIds.Contains(item.Id)));
            // Setting the cursor to null is the early exit. Otherwise the next page cursor decides
            // whether the loop continues.
            cursor = conversations.Count == wantedIds.Count ? null : page.Next;
        } while (cursor is not null);
        return conversations;
    }

    /// <summary>
    /// Creates the scratch table and inserts every hit in a single transaction, returning how many
    /// rows were actually added. The primary key over (app, conversation, event), together with
    /// INSERT OR IGNORE, makes each duplicate insert affect 0 rows. For example, hits A, A, B give
    /// a count of 2.
    /// </summary>
    private static async Task<long> BuildHitIndexAsync(
        string path,
        IAsyncEnumerable<MessengerSearchHit> hits,
        CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using (var pragma = connection.CreateCommand())
        {
            // The journal and sync are turned off because the file is throwaway scratch data.
            // Temporary storage goes to disk, and a negative cache_size in SQLite means kibibytes,
            // so the page cache is limited to about 4 MiB. The table is created WITHOUT ROWID, so
            // its rows are stored in the primary-key B-tree itself.
            pragma.CommandText = """
                PRAGMA journal_mode = OFF;
                PRAGMA synchronous = OFF;
                PRAGMA temp_store = FILE;
                PRAGMA cache_size = -4096;
                CREATE TABLE hits (
                    app INTEGER NOT NULL,
                    conversation_id TEXT NOT NULL,
                    event_id TEXT NOT NULL,
                    PRIMARY KEY (app, conversation_id, event_id)
                ) WITHOUT ROWID;
                """;
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // One transaction around all inserts avoids a commit per row. If enumeration throws or is
        // cancelled, the transaction is disposed without a commit.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR IGNORE INTO hits(app, conversation_id, event_id)
            VALUES($app, $conversation, $event)
            """;
        command.Parameters.Add("$app", SqliteType.Integer);
        command.Parameters.Add("$conversation", SqliteType.Text);
        command.Parameters.Add("$event", SqliteType.Text);
        // The insert is prepared once and only its parameter values change per hit. The app id is
        // stored as its integer value.
        command.Prepare();
        long counted = 0;
        await foreach (var hit in hits.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            command.Parameters["$app"].Value = (int)hit.App;
            command.Parameters["$conversation"].Value = hit.ConversationId;
            command.Parameters["$event"].Value = hit.EventId;
            counted += await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return counted;
    }

    /// <summary>
    /// Counts the indexed hits for one app. The app is matched as an integer, the same way it was
    /// inserted.
    /// </summary>
    private static async Task<long> CountHitsAsync(
        SqliteConnection connection,
        MessengerAppId app,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM hits WHERE app = $app";
        command.Parameters.AddWithValue("$app", (int)app);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts the hits for one conversation of one app. The lookup uses the leading columns of the
    /// primary key.
    /// </summary>
    private static async Task<long> CountConversationHitsAsync(
        SqliteConnection connection,
        MessengerAppId app,
        string conversationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT count(*)
            FROM hits
            WHERE app = $app AND conversation_id = $conversation
            """;
        command.Parameters.AddWithValue("$app", (int)app);
        command.Parameters.AddWithValue("$conversation", conversationId);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the search section of the manifest from the query's filters. A null app filter is
    /// written as null rather than as an enum name.
    /// </summary>
    private static object SearchManifest(MessengerSearchQuery query) => new
    {
        query = query.Text,
        app = query.App?.ToString(),
        conversationId = query.ConversationId,
        from = query.From,
        to = query.To,
        mediaType = query.MediaType,
        sender = query.Sender,
        starredOnly = query.StarredOnly,
        maximumResults = query.Limit
    };

    /// <summary>
    /// Writes SHA256SUMS.txt at the staging root. Each line is a lowercase hex digest, two spaces,
    /// and the path relative to the root with forward slashes, for example "ab12…
    /// chat/manifest.json". The file is written in UTF-8 without a byte-order mark. The checksum
    /// file itself is excluded by a case-insensitive path comparison. Lines appear in whatever
    /// order Directory.EnumerateFiles returns the files.
    /// </summary>
    private static async Task WriteChecksumsAsync(string root, CancellationToken cancellationToken)
    {
        var path = Path.Combine(root, "SHA256SUMS.txt");
        // The file is created or truncated before the directory is enumerated. That is why the
        // filter below is needed to keep it from hashing itself.
        await using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(file => !string.Equals(file, path, StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.Read, 128 * 1024, FileOptions.Asynchronous);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            await writer.WriteLineAsync(Convert.ToHexStringLower(hash) + "  " + relative).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the first name under the parent that is not taken by either a folder or a file,
    /// trying "X", then "X (2)", "X (3)", and so on. The check only reflects the state of the disk
    /// at the moment it runs.
    /// </summary>
    private static string UniqueDirectory(string parent, string baseName)
    {
        var candidate = Path.Combine(parent, baseName);
        var index = 2;
        while (Directory.Exists(candidate) || File.Exists(candidate))
        {
            candidate = Path.Combine(parent, $"{baseName} ({index})");
            index++;
        }
        return candidate;
    }

    /// <summary>
    /// Turns a display name into a folder name. It keeps the first 100 characters and replaces
    /// invalid file-name characters and control characters with underscores. It then trims
    /// surrounding whitespace and trailing dots. For example, "Work: Chat." becomes "Work_ Chat". A
    /// name that is empty after trimming becomes "messenger".
    /// </summary>
    private static string SafeName(string value)
    {
        var safe = new string(value.Take(100).Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) || char.IsControl(character)
                ? '_'
                : character).ToArray());
        safe = safe.Trim().TrimEnd('.');
        return safe.Length == 0 ? "messenger" : safe;
    }
}
