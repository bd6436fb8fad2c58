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
    private static readonly string[] Domains = [KnownDatabases.VoiceMemos.Domain, KnownDatabases.VoiceMemosLegacy.Domain];
    private static readonly KnownDatabase[] Candidates =
        [KnownDatabases.VoiceMemos, KnownDatabases.VoiceMemosInMedia, KnownDatabases.VoiceMemosLegacy];

    private readonly SessionDatabases _databases = databases;
    private readonly IBackupCatalog _catalog = catalog;
    private readonly IBackupFileSystem? _files = files;

    // Parsed once and shared by the summary, list and folder readers.
    private readonly Lazy<Task<Library>> _library =
        new(() => LoadLibraryAsync(databases, catalog, CancellationToken.None));

    private readonly Lock _transcriptGate = new();
    private Task<IReadOnlyDictionary<long, string>>? _transcripts;

    private const long FavoriteSharedFlag = 1;
    private const long AudioOnlyInICloudFlag = 2;

    public CategoryId Id => CategoryId.VoiceMemos;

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
        // Candidates is never empty, so firstSeen is set whenever no candidate returned early; the
        // first candidate's presence is reported.
        return firstSeen!;
    }

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        // WaitAsync cancels only this caller's wait; the shared load runs without a token so one
        // caller cannot cancel it for the others.
        var library = await _library.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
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
        // The lock makes sure only one transcript read is ever started; later callers share its
        // task.
        using (_transcriptGate.EnterScope())
            _transcripts ??= ReadTranscriptsAsync();
        return _transcripts.WaitAsync(cancellationToken);
    }

    // A backup may carry both generations. An empty current database must not mask a populated
    // legacy one.
    private static async Task<Library> LoadLibraryAsync(SessionDatabases databases,
        IBackupCatalog catalog, CancellationToken cancellationToken)
    {
        // If no candidate probes as available, loading still goes ahead against the legacy
        // database.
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
        // Falls back only when the chosen source was not already the legacy database and the
        // legacy one probes as available.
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

    private static double? Number(SqliteDataReader reader, int index)
    {
        if (!reader.IsDBNull(index))
            return SimpleCategoryDatabase.ReadNumber(reader.GetValue(index));
        return null;
    }

    private static bool HasBit(double? flags, long bit)
    {
        // Casting a double outside the long range gives an unspecified value, so only magnitudes
        // below 2^63 are cast; NaN also fails this test and reads as unset. For example, 3.0 with
        // bit 2 gives true.
        if (flags is { } value && Math.Abs(value) < 9.223372036854776e18)
            return ((long)value & bit) != 0;
        return false;
    }

    private static async Task<List<(long Id, string Name)>> ReadFoldersAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var names = new List<(long Id, string Name)>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "ZFOLDER").ConfigureAwait(false))
            return names;
        var columns = await ReadColumnNamesAsync(connection, "ZFOLDER", cancellationToken).ConfigureAwait(false);
        if (!columns.Contains("Z_PK") || !columns.Contains("ZENCRYPTEDNAME"))
            return names;
        using var command = connection.CreateCommand();
        // Without ZRANK the sort falls back to name, then Z_PK. Rows with a null rank sort after
        // ranked ones, and Z_PK keeps ties in a fixed order.
        string rank = columns.Contains("ZRANK") ? "ZRANK" : "NULL";
        command.CommandText = $"""
            SELECT Z_PK, ZENCRYPTEDNAME
            FROM ZFOLDER
            ORDER BY {rank} IS NULL, {rank}, ZENCRYPTEDNAME COLLATE NOCASE, Z_PK
            """;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // GetInt64 would throw on a null key.
            if (reader.IsDBNull(0)) continue;
            // Non-text values such as blobs or numbers are skipped, as are blank names.
            if (reader.GetValue(1) is string name && !string.IsNullOrWhiteSpace(name))
                names.Add((reader.GetInt64(0), name.Trim()));
        }
        return names;
    }

    private static async Task<HashSet<string>> ReadColumnNamesAsync(SqliteConnection connection,
        string table, CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        // table_xinfo also lists hidden columns, and the set compares names case-sensitively.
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
        // Order matters: the file name under both recording folders, then the stored path itself,
        // then the identifier as .m4a. Distinct keeps the first of any case-insensitive
        // duplicates.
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
        // Every candidate is tried in the current domain before the legacy one.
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
        // Trailing slashes are trimmed so "a\b\x.m4a\" still yields "x.m4a".
        string path = storedPath.Replace('\\', '/').TrimEnd('/');
        string name = path[(path.LastIndexOf('/') + 1)..];
        // A path of "/" trims to empty; these names would not point at a file.
        return name is "." or ".." or "" ? null : name;
    }

    /// <summary>
    /// Throws when none of the columns exists; the overload below falls back instead.
    /// </summary>
    private static string CandidateColumn(string[] candidates, HashSet<string> columns) =>
        candidates.FirstOrDefault(columns.Contains)
        ?? throw new BackupException("The Voice Memos database is missing a required structural column ("
            + string.Join(" or ", candidates) + ").");

    private static string CandidateColumn(string fallback, string[] candidates, HashSet<string> columns) =>
        candidates.FirstOrDefault(columns.Contains) ?? fallback;

    private sealed record Library(
        IReadOnlyList<VoiceMemoRecord> Rows,
        IReadOnlyList<string> Folders,
        string? Note,
        bool IsClassic);
}
