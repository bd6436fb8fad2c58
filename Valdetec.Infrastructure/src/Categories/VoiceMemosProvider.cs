/*
 * Reads the Voice Memos library from a backup's SQLite database and pairs the recording rows with
 * their audio entries in the backup catalog. It picks among the current, in-media and legacy
 * databases, and falls back to legacy when the chosen one yields no rows. The library is loaded
 * once through a lazy task that the summary, list and folder methods all await. Transcripts are a
 * second, lazily started pass that needs the optional file system: it re-finds each recording's
 * audio that is in the backup, reads it into memory and pulls text from a "tsrp" box's JSON.
 * Schema differences are handled by reading the table's column names and putting NULL in place of
 * absent optional columns.
 */
using System.Globalization;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>Lists the Voice Memos library with its folders and on-device availability verdict.</summary>
public sealed partial class VoiceMemosProvider(
    SessionDatabases databases,
    IBackupCatalog catalog,
    IBackupFileSystem? files = null) : IVoiceMemosProvider
{
    /// <summary>
    /// Domains searched for audio, in this order; the first is also the stated domain of a
    /// recording whose audio was not found.
    /// </summary>
    private static readonly string[] Domains = [KnownDatabases.VoiceMemos.Domain, KnownDatabases.VoiceMemosLegacy.Domain];
    /// <summary>
    /// Probe order shared by ProbeAsync and LoadLibraryAsync: the first candidate that probes as
    /// Available wins.
    /// </summary>
    private static readonly KnownDatabase[] Candidates =
        [KnownDatabases.VoiceMemos, KnownDatabases.VoiceMemosInMedia, KnownDatabases.VoiceMemosLegacy];

    private readonly SessionDatabases _databases = databases;
    private readonly IBackupCatalog _catalog = catalog;
    private readonly IBackupFileSystem? _files = files;

    // Parsed once and shared by the summary, list and folder readers.
    private readonly Lazy<Task<Library>> _library =
        new(() => LoadLibraryAsync(databases, catalog, CancellationToken.None));

    /// <summary>
    /// Makes starting the transcript task a one-time step, so concurrent callers share a single
    /// read of the audio files.
    /// </summary>
    private readonly Lock _transcriptGate = new();
    /// <summary>
    /// Null until the first ListTranscriptsAsync call; from then on the same task, even a faulted
    /// one, is handed to every caller.
    /// </summary>
    private Task<IReadOnlyDictionary<long, string>>? _transcripts;

    /// <summary>
    /// Bit masks tested against a recording's flags value through HasBit.
    /// </summary>
    private const long FavoriteSharedFlag = 1;
    private const long AudioOnlyInICloudFlag = 2;

    public CategoryId Id => CategoryId.VoiceMemos;

    /// <summary>
    /// Returns the first Available presence; if none is, returns the first candidate's presence,
    /// which is never null because Candidates is not empty.
    /// </summary>
    public async Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        CategoryPresence? firstSeen = null;
        foreach (var candidate in Candidates)
        {
            var presence = await _databases.ProbeAsync(candidate, cancellationToken).ConfigureAwait(false);
            if (presence.Availability == CategoryAvailability.Available)
                return presence;
            firstSeen ??= presence;
        }
        return firstSeen!;
    }

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        // WaitAsync cancels only this caller's wait; the shared load runs with
        // CancellationToken.None and keeps going for later callers.
        var library = await _library.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Counts rows whose audio is not a non-empty file in the catalog. With three rows and one
        // such row, the note gains "1 Voice Memos recording is not stored locally in this
        // backup.", appended after any library note with a space.
        long onDeviceCount = library.Rows.LongCount(row => !row.AudioInBackup);
        string? note = library.Note;
        if (onDeviceCount > 0)
        {
            string line = string.Create(CultureInfo.CurrentCulture,
                $"{onDeviceCount:N0} Voice Memos recording{(onDeviceCount == 1 ? " is" : "s are")} not stored locally in this backup.");
            note = note is null ? line : $"{note} {line}";
        }
        return new CategorySummary(library.Rows.Count, "recording", note);
    }

    public async Task<IReadOnlyList<VoiceMemoRecord>> ListAsync(CancellationToken cancellationToken)
    {
        var library = await _library.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return library.Rows;
    }

    public async Task<IReadOnlyList<string>> ListFoldersAsync(CancellationToken cancellationToken)
    {
        var library = await _library.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return library.Folders;
    }

    public Task<IReadOnlyDictionary<long, string>> ListTranscriptsAsync(
        CancellationToken cancellationToken)
    {
        using (_transcriptGate.EnterScope())
            _transcripts ??= ReadTranscriptsAsync();
        // The token limits only the wait, so a cancelled caller does not stop the transcript read
        // that others share.
        return _transcripts.WaitAsync(cancellationToken);
    }

    // A backup may carry both generations. An empty current database must not mask a populated
    // legacy one.
    private static async Task<Library> LoadLibraryAsync(SessionDatabases databases,
        IBackupCatalog catalog, CancellationToken cancellationToken)
    {
        // If no candidate probes as available, the legacy database is still the one passed to
        // LoadAsync.
        var source = KnownDatabases.VoiceMemosLegacy;
        foreach (var candidate in Candidates)
        {
            if ((await databases.ProbeAsync(candidate, cancellationToken).ConfigureAwait(false))
                .Availability == CategoryAvailability.Available)
            {
                source = candidate;
                break;
            }
        }
        var library = await LoadAsync(databases, catalog, source, cancellationToken).ConfigureAwait(false);
        // The legacy retry happens only when the chosen source was not legacy, gave no rows, and
        // legacy probes as available. Errors from the first load are not caught here and
        // propagate.
        if (library.Rows.Count == 0 && source != KnownDatabases.VoiceMemosLegacy
            && (await databases.ProbeAsync(KnownDatabases.VoiceMemosLegacy, cancellationToken).ConfigureAwait(false))
            .Availability == CategoryAvailability.Available)
        {
            try
            {
                return await LoadAsync(databases, catalog, KnownDatabases.VoiceMemosLegacy,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (BackupException) { /* keep the empty verdict */ }
        }
        return library;
    }

    private static async Task<Library> LoadAsync(SessionDatabases databases, IBackupCatalog catalog,
        KnownDatabase source, CancellationToken cancellationToken)
    {
        var handle = await SimpleCategoryDatabase.OpenAsync(databases, source).ConfigureAwait(false);
        return await SimpleCategoryDatabase.GuardAsync("Voice Memos library",
            () => ReadLibraryAsync(handle, catalog, cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>Reads every recording with its folder, and finds each one's audio in the backup.</summary>
    private static async Task<Library> ReadLibraryAsync(SimpleCategoryDatabase.Handle handle, IBackupCatalog catalog,
        CancellationToken cancellationToken)
    {
        await using var connection = await handle.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The current library keeps ZCLOUDRECORDING; iOS versions before it kept ZRECORDING.
        bool classic = !await SimpleCategoryDatabase.TableExistsAsync(connection, "ZCLOUDRECORDING").ConfigureAwait(false);
        string table = classic ? "ZRECORDING" : "ZCLOUDRECORDING";
        // When neither table exists, the result is an empty library carrying only the handle's
        // note, without the older-iOS sentence.
        if (classic && !await SimpleCategoryDatabase.TableExistsAsync(connection, table).ConfigureAwait(false))
            return new Library([], [], handle.Note, classic);

        var columns = await ReadColumnNamesAsync(connection, table, cancellationToken).ConfigureAwait(false);
        // Z_PK is required and throws BackupException when absent; every other column falls back
        // to the literal NULL.
        string id = CandidateColumn(["Z_PK"], columns);
        string date = CandidateColumn("NULL", ["ZDATE"], columns);
        // ZDURATION is preferred when both duration columns exist.
        string duration = CandidateColumn("NULL", ["ZDURATION", "ZLOCALDURATION"], columns);
        string label = CandidateColumn("NULL", ["ZCUSTOMLABEL"], columns);
        string title = CandidateColumn("NULL", ["ZENCRYPTEDTITLE"], columns);
        string path = CandidateColumn("NULL", ["ZPATH"], columns);
        string unique = CandidateColumn("NULL", ["ZUNIQUEID"], columns);
        string flags = CandidateColumn("NULL", ["ZFLAGS"], columns);
        string folder = CandidateColumn("NULL", ["ZFOLDER"], columns);
        string eviction = CandidateColumn("NULL", ["ZEVICTIONDATE"], columns);

        var folders = await ReadFoldersAsync(connection, cancellationToken).ConfigureAwait(false);
        var folderNames = folders.ToDictionary(item => item.Id, item => item.Name);
        // Rows are buffered here so the reader and command are disposed before the per-row catalog
        // lookups begin.
        var raw = new List<(long Id, double? Date, double? Duration, string? Title, string? Path, string? Unique, double? Flags, long? Folder, double? Eviction)>();
        using (var command = connection.CreateCommand())
        {
            // Every interpolated name is either a column read from this table or NULL, and the
            // table name is one of two constants. The title expression prefers a non-empty
            // ZENCRYPTEDTITLE over ZCUSTOMLABEL. Rows come newest first, with ties broken by
            // descending Z_PK; without ZDATE the order is by Z_PK alone.
            command.CommandText = $"""
                SELECT {id}, {date}, {duration}, COALESCE(NULLIF({title}, ''), NULLIF({label}, '')), {path}, {unique}, {flags}, {folder}, {eviction}
                FROM {table}
                ORDER BY {date} DESC, {id} DESC
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows without a primary key are skipped.
                if (reader.IsDBNull(0)) continue;
                double? folderNumber = Number(reader, 7);
                // Text columns are read with "as string", so a non-text value becomes null. The
                // folder number is truncated to a long.
                raw.Add((reader.GetInt64(0), Number(reader, 1), Number(reader, 2), reader.GetValue(3) as string,
                    reader.GetValue(4) as string, reader.GetValue(5) as string, Number(reader, 6),
                    folderNumber is { } f ? (long)f : null, Number(reader, 8)));
            }
        }

        var rows = new List<VoiceMemoRecord>(raw.Count);
        foreach (var row in raw)
        {
            var audio = await FindAudioAsync(catalog, row.Path, row.Unique, cancellationToken).ConfigureAwait(false);
            // Name fallback, for example: ZPATH "/x/Recordings/a.m4a" gives "a.m4a"; no path with
            // unique id "U1" gives "U1.m4a"; neither, with Z_PK 42, gives "42.m4a".
            string name = FileName(row.Path) ?? (row.Unique is { Length: > 0 } u ? u + ".m4a" : row.Id.ToString(CultureInfo.InvariantCulture) + ".m4a");
            // A recording with an eviction date counts as deleted, and that date becomes its
            // deletion time.
            DateTimeOffset? deletedAt = row.Eviction is { } evicted ? SimpleCategoryDatabase.AppleSeconds(evicted) : null;
            // The title falls back to the name without its extension, and a non-finite duration
            // becomes 0 while a negative one is clamped to 0. When no audio entry is found, the
            // domain and path default to the first domain and "Recordings/" plus the name. The
            // audio counts as in the backup only when the entry is a file with a positive size. A
            // folder id missing from folderNames leaves the folder null.
            rows.Add(new VoiceMemoRecord(
                row.Id,
                row.Date is { } recorded ? SimpleCategoryDatabase.AppleSeconds(recorded) : null,
                row.Title?.Trim() is { Length: > 0 } text ? text : Path.GetFileNameWithoutExtension(name),
                row.Duration is { } seconds && double.IsFinite(seconds) ? Math.Max(0, seconds) : 0,
                row.Unique ?? string.Empty,
                audio?.Domain ?? Domains[0],
                audio?.RelativePath ?? "Recordings/" + name,
                audio is { Kind: NodeKind.File, Size: > 0 },
                HasBit(row.Flags, AudioOnlyInICloudFlag),
                row.Folder is { } folderId ? folderNames.GetValueOrDefault(folderId) : null,
                HasBit(row.Flags, FavoriteSharedFlag),
                deletedAt is not null,
                deletedAt));
        }

        string? note = classic ? "This backup holds the Voice Memos library of an older iOS version." : null;
        // The handle's note comes first, followed by the older-iOS sentence.
        note = handle.Note is { Length: > 0 } handleNote ? (note is null ? handleNote : handleNote + " " + note) : note;
        // Folders lists every named ZFOLDER row in rank order, whether or not any recording uses
        // it.
        return new Library(rows, folders.Select(item => item.Name).ToList(), note, classic);
    }

    /// <summary>
    /// The transcripts iOS writes into each recording's audio file, in a "tsrp" box that holds the
    /// text as JSON runs. Recordings without one, or whose audio is not in the backup, are left out.
    /// </summary>
    private async Task<IReadOnlyDictionary<long, string>> ReadTranscriptsAsync()
    {
        var transcripts = new Dictionary<long, string>();
        // Without a file system no audio can be opened, so the result is empty rather than an
        // error.
        if (_files is null)
            return transcripts;
        var library = await _library.Value.ConfigureAwait(false);
        foreach (var memo in library.Rows.Where(row => row.AudioInBackup))
        {
            var entry = await _catalog.FindAsync(memo.AudioDomain, memo.AudioRelativePath, CancellationToken.None).ConfigureAwait(false);
            // Entries that are not files, that are empty, or that are 256 MiB or larger are
            // skipped; the cap keeps the int cast of the buffer length below in range.
            if (entry is not { Kind: NodeKind.File, Size: > 0 and < 256L * 1024 * 1024 })
                continue;
            try
            {
                using var buffer = new MemoryStream();
                await using (var audio = await _files.OpenReadAsync(entry, CancellationToken.None).ConfigureAwait(false))
                    await audio.CopyToAsync(buffer).ConfigureAwait(false);
                // GetBuffer avoids a copy, but its array can be longer than the data, so the span
                // is cut to Length.
                if (TranscriptText(buffer.GetBuffer().AsSpan(0, (int)buffer.Length)) is { Length: > 0 } text)
                    transcripts[memo.Id] = text;
            }
            catch (Exception exception) when (exception is IOException or BackupException or System.Text.Json.JsonException)
            {
                // A recording that can't be read has no transcript to show.
            }
        }
        return transcripts;
    }

    private static string? TranscriptText(ReadOnlySpan<byte> audio)
    {
        // Uses the first "tsrp" bytes anywhere in the file. The 4 bytes before the type hold the
        // box size, so a match earlier than offset 4 is rejected.
        int box = audio.IndexOf("tsrp"u8);
        if (box < 4)
            return null;
        // The big-endian size counts the 8 header bytes. A size of 32 means a 24-byte JSON payload
        // starting right after "tsrp"; a box running past the buffer is rejected.
        int size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(audio[(box - 4)..]);
        if (size < 8 || box - 4 + size > audio.Length)
            return null;
        // Malformed JSON throws JsonException, which the caller catches, and that recording gets
        // no transcript.
        using var json = System.Text.Json.JsonDocument.Parse(audio.Slice(box + 4, size - 8).ToArray());
        if (!json.RootElement.TryGetProperty("attributedString", out var attributed))
            return null;
        // attributedString may be an object holding "runs" or the runs array itself.
        var runs = attributed.ValueKind == System.Text.Json.JsonValueKind.Object && attributed.TryGetProperty("runs", out var found) ? found : attributed;
        if (runs.ValueKind != System.Text.Json.JsonValueKind.Array)
            return null;
        // The runs alternate between a piece of text and the index of its attributes.
        var text = new System.Text.StringBuilder();
        // Only string elements are appended, which skips the attribute indexes; pieces join with
        // no separator and the result is trimmed.
        foreach (var run in runs.EnumerateArray())
            if (run.ValueKind == System.Text.Json.JsonValueKind.String)
                text.Append(run.GetString());
        return text.ToString().Trim();
    }

    /// <summary>
    /// Maps NULL to null and passes any other stored value to ReadNumber.
    /// </summary>
    private static double? Number(SqliteDataReader reader, int index)
    {
        if (!reader.IsDBNull(index))
            return SimpleCategoryDatabase.ReadNumber(reader.GetValue(index));
        return null;
    }

    /// <summary>
    /// The range check keeps the cast within what a long can hold. Null or out-of-range flags test
    /// false. For example, flags 3.0 casts to 3, which sets both the favorite and the iCloud bit.
    /// </summary>
    private static bool HasBit(double? flags, long bit)
    {
        if (flags is { } value && Math.Abs(value) < 9.223372036854776e18)
            return ((long)value & bit) != 0;
        return false;
    }

    private static async Task<List<(long Id, string Name)>> ReadFoldersAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var names = new List<(long Id, string Name)>();
        // Without the table, or without its id and name columns, recordings simply get no folder.
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "ZFOLDER").ConfigureAwait(false))
            return names;
        var columns = await ReadColumnNamesAsync(connection, "ZFOLDER", cancellationToken).ConfigureAwait(false);
        if (!columns.Contains("Z_PK") || !columns.Contains("ZENCRYPTEDNAME"))
            return names;
        using var command = connection.CreateCommand();
        string rank = columns.Contains("ZRANK") ? "ZRANK" : "NULL";
        command.CommandText = $"""
            SELECT Z_PK, ZENCRYPTEDNAME
            FROM ZFOLDER
            ORDER BY {rank} IS NULL, {rank}, ZENCRYPTEDNAME COLLATE NOCASE, Z_PK
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (reader.IsDBNull(0)) continue;
            // Blank names are skipped and names are trimmed, so recordings in such a folder end up
            // with a null folder.
            if (reader.GetValue(1) is string name && !string.IsNullOrWhiteSpace(name))
                names.Add((reader.GetInt64(0), name.Trim()));
        }
        return names;
    }

    private static async Task<HashSet<string>> ReadColumnNamesAsync(SqliteConnection connection,
        string table, CancellationToken cancellationToken)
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

    private static async Task<BackupEntry?> FindAudioAsync(IBackupCatalog catalog, string? storedPath,
        string? uniqueId, CancellationToken cancellationToken)
    {
        // Candidate paths are tried in order: name under Recordings, name under Media/Recordings,
        // the stored path made relative, then the unique id under both folders.
        var candidates = new List<string>(5);
        string? name = FileName(storedPath);
        if (name != null)
        {
            candidates.Add("Recordings/" + name);
            candidates.Add("Media/Recordings/" + name);
        }
        if (!string.IsNullOrWhiteSpace(storedPath))
            candidates.Add(storedPath.Replace('\\', '/').TrimStart('/'));
        if (!string.IsNullOrWhiteSpace(uniqueId))
        {
            candidates.Add("Recordings/" + uniqueId + ".m4a");
            candidates.Add("Media/Recordings/" + uniqueId + ".m4a");
        }
        // All candidates in the first domain are tried before any in the second. The first entry
        // found is returned whatever its kind or size, and case-insensitive duplicates are tried
        // once.
        foreach (var domain in Domains)
        {
            foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var entry = await catalog.FindAsync(domain, candidate, cancellationToken).ConfigureAwait(false);
                if (entry is not null)
                    return entry;
            }
        }
        return null;
    }

    private static string? FileName(string? storedPath)
    {
        if (string.IsNullOrWhiteSpace(storedPath))
            return null;
        // Backslashes become slashes and trailing slashes are dropped, so "a\\b\\c.m4a/" yields
        // "c.m4a". An empty last segment or a dot segment gives null.
        string path = storedPath.Replace('\\', '/').TrimEnd('/');
        string name = path[(path.LastIndexOf('/') + 1)..];
        return name is "." or ".." or "" ? null : name;
    }

    /// <summary>
    /// The required variant throws when no candidate column is present; the overload below returns
    /// the fallback instead.
    /// </summary>
    private static string CandidateColumn(string[] candidates, HashSet<string> columns) =>
        candidates.FirstOrDefault(columns.Contains)
        ?? throw new BackupException("The Voice Memos database is missing a required structural column ("
            + string.Join(" or ", candidates) + ").");

    private static string CandidateColumn(string fallback, string[] candidates, HashSet<string> columns) =>
        candidates.FirstOrDefault(columns.Contains) ?? fallback;

    /// <summary>
    /// Result shared by the summary, list, folder and transcript readers through the lazy task.
    /// </summary>
    private sealed record Library(
        IReadOnlyList<VoiceMemoRecord> Rows,
        IReadOnlyList<string> Folders,
        string? Note,
        bool IsClassic);
}
