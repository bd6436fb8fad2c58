/*
 * Loads Apple Notes records from a backup once per provider instance and serves both a summary and
 * the full list from that single cached load. Probing and loading both prefer the current Notes
 * store and use the legacy store when it is available. Each store is read by detecting its schema,
 * either the modern cloud-syncing table or the older note/body tables, and building SQL only from
 * the columns that actually exist. Rows are mapped to NoteRecord with body decoding. Legacy rows
 * that duplicate a current note are dropped, and the remaining legacy ids are shifted so both
 * stores can share one list, which is sorted newest first.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>Reads local Apple Notes metadata and, when it is present, the decoded body text from a backup.</summary>
public sealed class NotesProvider : INotesProvider
{
    /// <summary>
    /// Session database access shared by ProbeAsync and the lazy load; the lazy factory reads it
    /// when the load first runs.
    /// </summary>
    private SessionDatabases databases;
    // Legacy is a distinct store; offsetting its rowids keeps detail selection unambiguous.
    internal const long LegacyIdOffset = 1L << 40;
    /// <summary>
    /// Holds a single load task shared by every caller, so the stores are queried at most once.
    /// Because the task is cached, a faulted load is rethrown to every later caller.
    /// </summary>
    private readonly Lazy<Task<(IReadOnlyList<NoteRecord> Rows, string? Warning)>> _rows;

    public NotesProvider(SessionDatabases databases)
    {
        this.databases = databases;
        // The load runs with CancellationToken.None because the result is shared; each caller's
        // token only limits its own wait.
        _rows = new Lazy<Task<(IReadOnlyList<NoteRecord>, string?)>>(() => LoadAsync(this.databases, CancellationToken.None));
    }

    public CategoryId Id => CategoryId.Notes;
    /// <summary>
    /// Returns the current store's presence when it is available, otherwise the legacy store's if
    /// that is available, and otherwise the current store's presence so its unavailability is what
    /// gets reported.
    /// </summary>
    public async Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        var current = await databases.ProbeAsync(KnownDatabases.Notes, cancellationToken).ConfigureAwait(false);
        if (current.Availability == CategoryAvailability.Available)
            return current;
        var legacy = await databases.ProbeAsync(KnownDatabases.NotesLegacy, cancellationToken).ConfigureAwait(false);
        return legacy.Availability == CategoryAvailability.Available ? legacy : current;
    }
    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        // WaitAsync lets this caller stop waiting on cancellation without cancelling the shared
        // load for other callers.
        var (rows, warning) = await _rows.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Only rows whose ids are below the legacy offset are counted, so plaintext bodies from
        // shifted legacy rows do not add to the rich-body recovery count.
        var recovered = rows.Count(row => row.BodyRecovery == NoteBodyRecovery.Plaintext && row.Id < LegacyIdOffset);
        var locked = rows.Count(row => row.BodyRecovery == NoteBodyRecovery.PasswordProtected);
        var undecodable = rows.Count(row => row.BodyRecovery == NoteBodyRecovery.Undecodable);
        if (recovered > 0)
        {
            // Each count adds a sentence only when it is nonzero. Sentences are appended after any
            // load warning in a fixed order (recovered, locked, undecodable) and joined with
            // single spaces.
            var recoveryWarning = "Recovered locally stored text from " + recovered.ToString(CultureInfo.InvariantCulture) +
                " rich note bodies; styling and embedded-object layout are not reconstructed.";
            warning = warning is null ? recoveryWarning : warning + " " + recoveryWarning;
        }
        if (locked > 0)
        {
            var lockedWarning = locked.ToString(CultureInfo.InvariantCulture) +
                " password-protected note bodies remain locked.";
            warning = warning is null ? lockedWarning : warning + " " + lockedWarning;
        }
        if (undecodable > 0)
        {
            var decodingWarning = undecodable.ToString(CultureInfo.InvariantCulture) +
                " locally stored note bodies were malformed or used an unrecognized payload; their database snippets are shown instead.";
            warning = warning is null ? decodingWarning : warning + " " + decodingWarning;
        }
        // The reported count covers all rows, whatever their body recovery state.
        return new(rows.Count, "note", warning);
    }
    public async Task<IReadOnlyList<NoteRecord>> ListAsync(CancellationToken cancellationToken)
    {
        var (rows, _) = await _rows.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return rows;
    }
    private static async Task<(IReadOnlyList<NoteRecord> Rows, string? Warning)> LoadAsync(
        SessionDatabases databases, CancellationToken cancellationToken)
    {
        // Both stores are probed up front because whether the legacy store exists decides if a
        // current-store failure may be swallowed.
        var currentPresence = await databases.ProbeAsync(KnownDatabases.Notes, cancellationToken).ConfigureAwait(false);
        var hasCurrent = currentPresence.Availability == CategoryAvailability.Available;
        var legacyPresence = await databases.ProbeAsync(KnownDatabases.NotesLegacy, cancellationToken)
            .ConfigureAwait(false);
        var hasLegacy = legacyPresence.Availability == CategoryAvailability.Available;
        var rows = new List<NoteRecord>();
        string? warning = null;

        // The current store is also opened when neither store is available, so that case goes
        // through OpenAsync's handling instead of quietly yielding an empty list.
        if (hasCurrent || !hasLegacy)
        {
            var handle = await SimpleCategoryDatabase.OpenAsync(databases, KnownDatabases.Notes)
                .ConfigureAwait(false);
            warning = handle.Note;
            // When legacy fallback is available, current-store decoding failure is not fatal.
            try
            {
                // A BackupException here is caught only when the legacy store can stand in. Its
                // message is appended to the warnings and any rows already gathered are kept.
                // Without a legacy store, the exception propagates.
                rows.AddRange(await ReadStoreAsync(handle, "Apple Notes store", cancellationToken)
                    .ConfigureAwait(false));
            }
            catch (BackupException exception) when (hasLegacy)
            {
                warning = warning is null ? exception.Message : warning + " " + exception.Message;
            }
        }

        if (hasLegacy)
        {
            var handle = await SimpleCategoryDatabase.OpenAsync(databases, KnownDatabases.NotesLegacy)
                .ConfigureAwait(false);
            // Appends the legacy handle's note to any existing warning, or uses it alone when
            // there is none.
            warning = handle.Note is null ? warning : warning is null ? handle.Note : warning + " " + handle.Note;
            // Legacy read failures are not caught here, so they fail the whole load.
            var legacy = await ReadStoreAsync(handle, "legacy Notes store", cancellationToken).ConfigureAwait(false);
            // Rows already present in the current store win over copies left in the legacy one.
            var current = new HashSet<(string Title, long? Created)>(rows.Select(BuildDedupeKey));
            rows.AddRange(legacy
                .Where(row => !current.Contains(BuildDedupeKey(row)))
                .Select(row => row with { Id = LegacyIdOffset + row.Id }));
        }

        // Sorts by modification date, newest first. Nullable.Compare ranks null below any value,
        // so undated notes go last. Ties fall back to descending id, which puts shifted legacy
        // rows ahead of current rows with the same date.
        rows.Sort((a, b) =>
        {
            var byDate = Nullable.Compare(b.ModifiedAt, a.ModifiedAt);
            return byDate == 0 ? b.Id.CompareTo(a.Id) : byDate;
        });
        return (rows, warning);
    }
    /// <summary>
    /// Chooses a reader by schema. The modern table is checked first, and the legacy layout needs
    /// both ZNOTE and ZNOTEBODY. Any other layout raises a BackupException inside the guarded call.
    /// </summary>
    private static Task<IReadOnlyList<NoteRecord>> ReadStoreAsync(
        SimpleCategoryDatabase.Handle handle, string description, CancellationToken cancellationToken) =>
        SimpleCategoryDatabase.GuardAsync(description, async () =>
        {
            await using var connection = await handle.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            if (await SimpleCategoryDatabase.TableExistsAsync(connection, "ZICCLOUDSYNCINGOBJECT").ConfigureAwait(false))
                return await ListModernAsync(connection, cancellationToken).ConfigureAwait(false);
            if (await SimpleCategoryDatabase.TableExistsAsync(connection, "ZNOTE").ConfigureAwait(false) &&
                await SimpleCategoryDatabase.TableExistsAsync(connection, "ZNOTEBODY").ConfigureAwait(false))
                return await ListLegacyAsync(connection, cancellationToken).ConfigureAwait(false);
            throw new BackupException("The Apple Notes database in this backup has an unrecognized layout.");
        });
    private static async Task<IReadOnlyList<NoteRecord>> ListModernAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Column names of the shared object table, used to pick among alternative column names
        // that different schema versions use for the same data.
        var columns = await ReadColumnNamesAsync(connection, "ZICCLOUDSYNCINGOBJECT", cancellationToken)
            .ConfigureAwait(false);
        // Returns the first candidate column that exists, qualified with the alias, so
        // Required("n", "Z_PK") gives "n.Z_PK". Throws when none of the candidates exist.
        string Required(string alias, params string[] candidates)
        {
            var column = candidates.FirstOrDefault(columns.Contains);
            if (column is null)
                throw new BackupException("The Apple Notes database is missing a required structural column (" +
                                          string.Join(" or ", candidates) + ").");
            return alias + "." + column;
        }
        // Like Required, but when no candidate exists it returns a SQL literal such as NULL or 0,
        // so the query still has a value in that position.
        string Optional(string alias, string fallback, params string[] candidates)
        {
            var column = candidates.FirstOrDefault(columns.Contains);
            return column is null ? fallback : alias + "." + column;
        }

        var noteId = Required("n", "Z_PK");
        string folderJoin;
        string folderId;
        // Folder membership comes from a direct ZFOLDER column or else from the Z_11NOTES join
        // table. With neither, the note-to-folder relationship cannot be built and the read fails.
        if (columns.Contains("ZFOLDER"))
        {
            folderId = "n.ZFOLDER";
            folderJoin = "LEFT JOIN ZICCLOUDSYNCINGOBJECT f ON f.Z_PK = n.ZFOLDER";
        }
        else if (await SimpleCategoryDatabase.TableExistsAsync(connection, "Z_11NOTES").ConfigureAwait(false))
        {
            var relation = await ReadColumnNamesAsync(connection, "Z_11NOTES", cancellationToken).ConfigureAwait(false);
            if (!relation.Contains("Z_11FOLDERS") || !relation.Contains("Z_8NOTES"))
                throw new BackupException("The Apple Notes folder relationship has an unrecognized layout.");
            folderId = "nf.Z_11FOLDERS";
            folderJoin = "LEFT JOIN Z_11NOTES nf ON nf.Z_8NOTES = n.Z_PK\r\n" +
                         "LEFT JOIN ZICCLOUDSYNCINGOBJECT f ON f.Z_PK = nf.Z_11FOLDERS";
        }
        else
        {
            throw new BackupException("The Apple Notes database has no recognized folder relationship.");
        }

        // Candidate order sets precedence: when both ZTITLE1 and ZTITLE exist, ZTITLE1 is used.
        // Folder columns are matched against the same column set because alias f joins the same
        // table.
        var title = Optional("n", "NULL", "ZTITLE1", "ZTITLE");
        var snippet = Optional("n", "NULL", "ZSNIPPET", "ZSUMMARY");
        var folderTitle = Optional("f", "NULL", "ZTITLE2", "ZTITLE1", "ZTITLE", "ZNAME");
        var created = Optional("n", "NULL", "ZCREATIONDATE3", "ZCREATIONDATE1", "ZCREATIONDATE");
        var modified = Optional("n", "NULL", "ZMODIFICATIONDATE1", "ZMODIFICATIONDATE", "ZMODIFIEDDATE");
        var pinned = Optional("n", "0", "ZISPINNED");
        var passwordProtected = Optional("n", "0", "ZISPASSWORDPROTECTED");
        var checklist = Optional("n", "0", "ZHASCHECKLIST");
        var deleted = Optional("n", "0", "ZMARKEDFORDELETION");
        var noteData = Optional("n", "NULL", "ZNOTEDATA");
        var account = Optional("n", "NULL", "ZACCOUNT4", "ZACCOUNT3", "ZACCOUNT2");
        // Evaluates to 1 when share data is present and to 0 otherwise.
        var shared = columns.Contains("ZSERVERSHAREDATA") ? "n.ZSERVERSHAREDATA IS NOT NULL" : "0";
        // AccountId is the alias from the inner subquery. This expression sits in the outer
        // SELECT, where that alias is a column of note_rows.
        var accountName = columns.Contains("ZNAME") ? "(SELECT a.ZNAME FROM ZICCLOUDSYNCINGOBJECT a WHERE a.Z_PK = AccountId)" : "NULL";
        var hasRichTable = await SimpleCategoryDatabase.TableExistsAsync(connection, "ZICNOTEDATA").ConfigureAwait(false);
        var richBody = "NULL";
        if (hasRichTable)
        {
            var richColumns = await ReadColumnNamesAsync(connection, "ZICNOTEDATA", cancellationToken)
                .ConfigureAwait(false);
            if (richColumns.Contains("ZDATA"))
            {
                // With both pointers available, COALESCE takes the ZNOTEDATA lookup first and the
                // ZNOTE reverse lookup only when the first yields NULL.
                var bodyPredicates = new List<string>(2);
                // ZNOTEDATA is the preferred reverse pointer; ZNOTE remains a compatibility fallback.
                if (columns.Contains("ZNOTEDATA") && richColumns.Contains("Z_PK"))
                    bodyPredicates.Add("(SELECT d.ZDATA FROM ZICNOTEDATA d WHERE d.Z_PK = n.ZNOTEDATA AND d.ZDATA IS NOT NULL LIMIT 1)");
                if (richColumns.Contains("ZNOTE"))
                    bodyPredicates.Add("(SELECT d.ZDATA FROM ZICNOTEDATA d WHERE d.ZNOTE = " + noteId +
                                       " AND d.ZDATA IS NOT NULL LIMIT 1)");
                richBody = bodyPredicates.Count switch
                {
                    0 => "NULL",
                    1 => bodyPredicates[0],
                    _ => "COALESCE(" + string.Join(", ", bodyPredicates) + ")",
                };
            }
        }

        using var command = connection.CreateCommand();
        // The $$ raw string keeps single braces literal and interpolates {{…}}. The limit is
        // 33554432 bytes (32 MiB). NULL bodies stay NULL, but empty or larger bodies become
        // zeroblob(0), which ReadBody then classes as undecodable without transferring the
        // oversized data. Rows without a folder link, or with no title, snippet or note-data
        // value, are excluded.
        command.CommandText = $$"""
            SELECT NoteId, Title, Snippet, FolderTitle,
                   Created, Modified,
                   Pinned, PasswordProtected, Checklist,
                   CASE
                       WHEN BodyData IS NULL THEN NULL
                       WHEN length(BodyData) BETWEEN 1 AND {{33554432}} THEN BodyData
                       ELSE zeroblob(0)
                   END,
                   Deleted, FolderId, AccountId,
                   {{accountName}}, Shared
            FROM (
                SELECT {{noteId}} AS NoteId, {{title}} AS Title, {{snippet}} AS Snippet,
                       {{folderTitle}} AS FolderTitle, {{created}} AS Created, {{modified}} AS Modified,
                       {{pinned}} AS Pinned, {{passwordProtected}} AS PasswordProtected,
                       {{checklist}} AS Checklist, {{richBody}} AS BodyData, {{deleted}} AS Deleted,
                       {{folderId}} AS FolderId, {{account}} AS AccountId, {{shared}} AS Shared
                FROM ZICCLOUDSYNCINGOBJECT n
                {{folderJoin}}
                WHERE {{folderId}} IS NOT NULL
                  AND ({{title}} IS NOT NULL OR {{snippet}} IS NOT NULL OR {{noteData}} IS NOT NULL)
            ) note_rows
            ORDER BY Modified DESC, NoteId DESC
            """;
        // Ordinals 0 to 14 of this SELECT must match the positions ReadNotesAsync reads.
        return await ReadNotesAsync(command, modern: true, cancellationToken).ConfigureAwait(false);
    }
    private static async Task<HashSet<string>> ReadColumnNamesAsync(
        SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_xinfo($table)";
        command.Parameters.AddWithValue("$table", table);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var columns = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            columns.Add(reader.GetString(0));
        return columns;
    }
    private static async Task<IReadOnlyList<NoteRecord>> ListLegacyAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        var noteColumns = await ReadColumnNamesAsync(connection, "ZNOTE", cancellationToken).ConfigureAwait(false);
        var bodyColumns = await ReadColumnNamesAsync(connection, "ZNOTEBODY", cancellationToken).ConfigureAwait(false);
        var storeColumns = await SimpleCategoryDatabase.TableExistsAsync(connection, "ZSTORE").ConfigureAwait(false)
            ? await ReadColumnNamesAsync(connection, "ZSTORE", cancellationToken).ConfigureAwait(false)
            : new HashSet<string>();
        // Body lookup preference is a ZOWNER back-reference, then a ZNOTE back-reference, then a
        // forward ZBODY pointer from the note. With none of these the body stays NULL.
        var body = bodyColumns.Contains("ZOWNER")
            ? "(SELECT b.ZCONTENT FROM ZNOTEBODY b WHERE b.ZOWNER = n.Z_PK AND b.ZCONTENT IS NOT NULL LIMIT 1)"
            : bodyColumns.Contains("ZNOTE")
                ? "(SELECT b.ZCONTENT FROM ZNOTEBODY b WHERE b.ZNOTE = n.Z_PK AND b.ZCONTENT IS NOT NULL LIMIT 1)"
                : noteColumns.Contains("ZBODY")
                    ? "(SELECT b.ZCONTENT FROM ZNOTEBODY b WHERE b.Z_PK = n.ZBODY)"
                    : "NULL";
        // A folder name is used only when ZSTORE has a name or title column and ZNOTE has ZSTORE
        // to join on. Otherwise folder is reset to NULL so the query never references alias s
        // without its join.
        var folder = storeColumns.Contains("ZNAME") ? "s.ZNAME" :
                     storeColumns.Contains("ZTITLE") ? "s.ZTITLE" : "NULL";
        var folderJoin = folder == "NULL" || !noteColumns.Contains("ZSTORE")
            ? string.Empty
            : "LEFT JOIN ZSTORE s ON s.Z_PK = n.ZSTORE";
        if (folderJoin.Length == 0) folder = "NULL";
        var title = noteColumns.Contains("ZTITLE") ? "n.ZTITLE" : "NULL";
        var snippet = noteColumns.Contains("ZSUMMARY") ? "n.ZSUMMARY" : "NULL";
        var created = noteColumns.Contains("ZCREATIONDATE") ? "n.ZCREATIONDATE" : "NULL";
        var modified = noteColumns.Contains("ZMODIFICATIONDATE") ? "n.ZMODIFICATIONDATE" : "NULL";
        var deleted = noteColumns.Contains("ZDELETEDFLAG") ? "n.ZDELETEDFLAG" : "0";
        using var command = connection.CreateCommand();
        // Constant columns keep this row shape identical to the modern query: pinned, locked,
        // checklist and shared are 0, and the folder id, account id and account name are NULL.
        command.CommandText = $"""
            SELECT n.Z_PK, {title}, {snippet}, {folder},
                   {created}, {modified},
                   0, 0, 0,
                   {body},
                   {deleted},
                   NULL, NULL, NULL, 0
            FROM ZNOTE n
            {folderJoin}
            ORDER BY {modified} DESC, n.Z_PK DESC
            """;
        return await ReadNotesAsync(command, modern: false, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Maps rows from either query by fixed ordinal. The modern flag only changes how the body
    /// column is decoded.
    /// </summary>
    private static async Task<IReadOnlyList<NoteRecord>> ReadNotesAsync(
        SqliteCommand command, bool modern, CancellationToken cancellationToken)
    {
        var rows = new List<NoteRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var snippet = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            var storedTitle = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            // The lock flag is read before the body so a protected note's body is never decoded.
            var locked = !reader.IsDBNull(7) && reader.GetInt64(7) != 0;
            var body = ReadBody(reader, 9, modern, locked);
            // The title falls back to the first 50 characters of the snippet, so a 120-character
            // snippet gives its first 50. With no snippet either, the title is "Untitled Note". A
            // null folder title is shown as "Notes".
            rows.Add(new NoteRecord(
                reader.GetInt64(0),
                storedTitle.Length > 0
                    ? storedTitle
                    : snippet.Length > 0 ? snippet[..Math.Min(50, snippet.Length)] : "Untitled Note",
                snippet,
                reader.IsDBNull(3) ? "Notes" : DisplayFolder(reader.GetString(3)),
                reader.IsDBNull(4) ? null : SimpleCategoryDatabase.AppleSeconds(reader.GetDouble(4)),
                reader.IsDBNull(5) ? null : SimpleCategoryDatabase.AppleSeconds(reader.GetDouble(5)),
                !reader.IsDBNull(6) && reader.GetInt64(6) != 0,
                locked,
                !reader.IsDBNull(8) && reader.GetInt64(8) != 0,
                !reader.IsDBNull(10) && reader.GetInt64(10) != 0,
                body.Text,
                body.Recovery)
            {
                FolderId = reader.IsDBNull(11) ? null : reader.GetInt64(11),
                AccountId = reader.IsDBNull(12) ? null : reader.GetInt64(12),
                Account = reader.IsDBNull(13) ? null : reader.GetString(13),
                IsShared = !reader.IsDBNull(14) && reader.GetInt64(14) != 0,
            });
        }
        return rows;
    }
    /// <summary>
    /// Checks run in order: a NULL body gives None, a locked note gives PasswordProtected, and only
    /// then is the body decoded for the store type.
    /// </summary>
    private static (string? Text, NoteBodyRecovery Recovery) ReadBody(
        SqliteDataReader reader, int ordinal, bool modern, bool isLocked)
    {
        if (reader.IsDBNull(ordinal))
            return (null, NoteBodyRecovery.None);
        if (isLocked)
            return (null, NoteBodyRecovery.PasswordProtected);

        // Legacy bodies are accepted as stored text, or as bytes that decode as strict UTF-8.
        // Anything else is Undecodable.
        if (!modern)
        {
            var stored = reader.GetValue(ordinal);
            if (stored is string text)
                return (ClassicNoteText.FromStoredBody(text), NoteBodyRecovery.Plaintext);
            if (stored is byte[] utf8 && TryStrictUtf8(utf8, out var decoded))
                return (ClassicNoteText.FromStoredBody(decoded), NoteBodyRecovery.Plaintext);
            return (null, NoteBodyRecovery.Undecodable);
        }

        // The zeroblob(0) that the modern query substitutes for empty or oversized bodies lands
        // here as length 0. The size bound is checked again so this method enforces it on its own.
        if (reader.GetValue(ordinal) is not byte[] data || data.Length == 0 ||
            data.Length > 33554432)
            return (null, NoteBodyRecovery.Undecodable);
        return AppleNoteBodyDecoder.TryDecode(data, out var rich)
            ? (rich, NoteBodyRecovery.Plaintext)
            : (null, NoteBodyRecovery.Undecodable);
    }
    /// <summary>
    /// throwOnInvalidBytes makes malformed input fail instead of being replaced with U+FFFD, so
    /// undecodable bytes are reported instead of shown as garbled text.
    /// </summary>
    private static bool TryStrictUtf8(byte[] bytes, out string text)
    {
        try
        {
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                throwOnInvalidBytes: true).GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            text = null!;
            return false;
        }
    }
    /// <summary>
    /// Maps two stored folder identifiers to display names and leaves every other folder name
    /// unchanged.
    /// </summary>
    private static string DisplayFolder(string value) => value switch
    {
        "DefaultFolder-CloudKit" => "Notes",
        "Recently Deleted-Cloud" => "Recently Deleted",
        _ => value,
    };
    /// <summary>
    /// The key uses the final title, including the snippet or "Untitled Note" fallbacks, and the
    /// creation time truncated to whole Unix seconds.
    /// </summary>
    internal static (string Title, long? Created) BuildDedupeKey(NoteRecord row) =>
        (row.Title, row.CreatedAt?.ToUnixTimeSeconds());
}
