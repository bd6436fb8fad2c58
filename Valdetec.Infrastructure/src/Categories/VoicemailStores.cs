/*
 * Builds one list of voicemail records for a backup from the main voicemail store and any per-line
 * stores, then reads their transcripts on demand. Line stores are found once through the
 * catalogue, and each store's rows are read into StoredVoicemail values tagged with a store index.
 * MatchAcrossStores groups rows that look like the same message, and PickAsync turns each group
 * into one record using audio and transcript files found beside the rows. The line-store search,
 * the load and the transcript read each run once per instance through lazily started tasks, and
 * each later step awaits the one before it.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Manifest;
using Valdetec.Infrastructure.Index;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Reads the voicemail of a backup from <c>Library/Voicemail/voicemail.db</c> and from the stores kept
/// one folder each below it, one per phone line, and merges the copies of a voicemail that more than
/// one store holds.
/// </summary>
internal sealed class VoicemailStores
{
    /// <summary>
    /// Bits of the voicemail table's flags column: a set read bit means the message was played, and
    /// the deleted and spam bits mark a copy that way.
    /// </summary>
    internal const long ReadFlag = 0x1;
    internal const long DeletedFlag = 0x8;
    internal const long SpamFlag = 0x80;

    private const string Folder = "Library/Voicemail/";
    private const string DatabaseName = "voicemail.db";
    /// <summary>
    /// Transcript files larger than 4 MiB (4 × 2^20 bytes) are skipped rather than read into
    /// memory.
    /// </summary>
    private const long MaxTranscriptBytes = 4L << 20;

    private readonly SessionDatabases _databases;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    /// <summary>
    /// Each lazy task is started by its first caller and then shared, so a failed task stays failed
    /// for the life of this instance.
    /// </summary>
    private readonly Lazy<Task<IReadOnlyList<KnownDatabase>>> _lineStores;
    private readonly Lazy<Task<Loaded>> _loaded;
    private readonly Lazy<Task<IReadOnlyDictionary<long, string>>> _transcripts;

    internal VoicemailStores(SessionDatabases databases, IBackupCatalog catalog, IBackupFileSystem files)
    {
        _databases = databases;
        _catalog = catalog;
        _files = files;
        _lineStores = new(FindLineStoresAsync);
        _loaded = new(LoadAsync);
        _transcripts = new(ReadTranscriptsAsync);
    }

    /// <summary>
    /// WaitAsync cancels only this caller's wait; the shared load itself runs with
    /// CancellationToken.None and keeps going.
    /// </summary>
    internal Task<Loaded> LoadedAsync(CancellationToken cancellationToken)
        => _loaded.Value.WaitAsync(cancellationToken);

    internal Task<IReadOnlyDictionary<long, string>> TranscriptsAsync(CancellationToken cancellationToken)
        => _transcripts.Value.WaitAsync(cancellationToken);

    /// <summary>
    /// The main store's presence is used whenever it is not Missing; otherwise the first line store
    /// in ordinal path order stands in, and main's Missing result is returned when there are none.
    /// </summary>
    internal async Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        var main = await _databases.ProbeAsync(KnownDatabases.Voicemail, cancellationToken).ConfigureAwait(false);
        if (main.Availability != CategoryAvailability.Missing)
        {
            return main;
        }

        var lines = await _lineStores.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return lines.Count == 0 ? main : await _databases.ProbeAsync(lines[0], cancellationToken).ConfigureAwait(false);
    }

    // voicemail.db once per phone line the backup knows about. Found by name in the catalogue rather
    // than guessed at, and it keeps only a store that sits exactly one folder below Library/Voicemail/.
    private async Task<IReadOnlyList<KnownDatabase>> FindLineStoresAsync()
    {
        // The manifest-first search is already limited to HomeDomain, while the general search is
        // not, so the domain is checked again in the filter below; both stop at 5000 hits.
        IReadOnlyList<BackupEntry> named = _catalog is IManifestFirstCatalog manifestFirst
            ? await manifestFirst.FindFilesByNameAsync(
                    ["HomeDomain"], DatabaseName, startsWith: false,
                    limit: 5000, CancellationToken.None)
                .ConfigureAwait(false)
            : await _catalog.SearchAsync(
                    DatabaseName, new SearchOptions(Kind: NodeKind.File, Limit: 5000), CancellationToken.None)
                .ConfigureAwait(false);

        List<KnownDatabase> stores = new();
        stores.AddRange(named
            .Where(entry => entry.Kind == NodeKind.File
                && entry.Domain == "HomeDomain"
                && IsLineStore(entry.RelativePath))
            .Select(entry => entry.RelativePath)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Select(path => new KnownDatabase(
                CategoryId.VoiceMail, "HomeDomain", path,
                "voicemail list of one phone line")));
        return stores;
    }

    /// <summary>
    /// Example: "Library/Voicemail/abc/voicemail.db" has length 34, so folderLength = 34 − 18 − 12
    /// − 1 = 3, giving "abc" with no slash, which is accepted; the main
    /// "Library/Voicemail/voicemail.db" gives 30 − 18 − 12 − 1 = −1 and is rejected.
    /// </summary>
    internal static bool IsLineStore(string relativePath)
    {
        if (!relativePath.StartsWith(Folder, StringComparison.Ordinal)
            || !relativePath.EndsWith("/" + DatabaseName, StringComparison.Ordinal))
        {
            return false;
        }

        int folderLength = relativePath.Length - Folder.Length - DatabaseName.Length - 1;
        return folderLength > 0 && !relativePath.AsSpan(Folder.Length, folderLength).Contains('/');
    }

    private async Task<Loaded> LoadAsync()
    {
        // Line stores must be known first, because the main store is skipped when it is missing
        // but line stores exist.
        IReadOnlyList<KnownDatabase> lines = await _lineStores.Value.ConfigureAwait(false);
        var main = await _databases.ProbeAsync(
            KnownDatabases.Voicemail, CancellationToken.None).ConfigureAwait(false);
        bool mainListed = main.Availability != CategoryAvailability.Missing;

        var stored = new List<StoredVoicemail>();
        var notes = new List<string>();
        // Main is read as store 0 with required set, so an unrecognized main layout fails the
        // whole load; line stores take indexes 1 upward.
        if (mainListed || lines.Count == 0)
        {
            var handle = await SimpleCategoryDatabase.OpenAsync(_databases, KnownDatabases.Voicemail)
                .ConfigureAwait(false);
            AddNote(notes, handle.Note);
            stored.AddRange(await ReadStoreAsync(handle, 0, Folder, required: true).ConfigureAwait(false));
        }

        for (int line = 0; line < lines.Count; line++)
        {
            KnownDatabase candidate = lines[line];
            // "Library/Voicemail/abc/voicemail.db" gives "Library/Voicemail/abc/", the folder
            // where that line's audio and transcript files are looked up.
            string storeFolder = candidate.RelativePath[..candidate.RelativePath.LastIndexOf('/')] + "/";
            try
            {
                var handle = await SimpleCategoryDatabase.OpenAsync(_databases, candidate).ConfigureAwait(false);
                AddNote(notes, handle.Note);
                stored.AddRange(await ReadStoreAsync(handle, line + 1, storeFolder, required: false).ConfigureAwait(false));
            }
            catch (BackupException) when (mainListed)
            {
                AddNote(notes, "The voicemail list one phone line keeps for itself could not be read; its voicemails may be missing here.");
            }
        }

        var rows = new List<VoicemailRecord>();
        foreach (var copies in MatchAcrossStores(stored))
        {
            rows.Add(await PickAsync(copies).ConfigureAwait(false));
        }

        // Newest first: Nullable.Compare ranks null below any date, so undated records end up
        // last, and ties fall to the larger Id first.
        rows.Sort((a, b) =>
        {
            int byDate = Nullable.Compare(b.When, a.When);
            return byDate != 0 ? byDate : b.Id.CompareTo(a.Id);
        });
        return new Loaded(rows, notes.Count == 0 ? null : string.Join(" ", notes));
    }

    /// <summary>
    /// Notes are kept once each in first-seen order, compared ordinally; blank notes are dropped.
    /// </summary>
    private static void AddNote(List<string> notes, string? note)
    {
        if (!string.IsNullOrWhiteSpace(note) && !notes.Contains(note, StringComparer.Ordinal))
        {
            notes.Add(note);
        }
    }

    private static Task<IReadOnlyList<StoredVoicemail>> ReadStoreAsync(
        SimpleCategoryDatabase.Handle handle, int store, string storeFolder, bool required) =>
        SimpleCategoryDatabase.GuardAsync("voicemail list", async () =>
        {
            await using SqliteConnection connection = await handle.Connections.OpenAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // A missing voicemail table fails the main store but makes a line store contribute
            // nothing.
            if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "voicemail").ConfigureAwait(false))
            {
                return required
                    ? throw new BackupException("The voicemail database in this backup has an unrecognized layout.")
                    : (IReadOnlyList<StoredVoicemail>)Array.Empty<StoredVoicemail>();
            }

            HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
            await using (var pragma = connection.CreateCommand())
            {
                pragma.CommandText = "SELECT name FROM pragma_table_xinfo('voicemail')";
                await using var reader = await pragma.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    columns.Add(reader.GetString(0));
                }
            }

            // A column that this copy of the table lacks is read as NULL.
            string Column(string name) => columns.Contains(name) ? name : "NULL AS " + name;

            await using var command = connection.CreateCommand();
            command.CommandText = $"""
                SELECT ROWID, {Column("date")}, {Column("sender")}, {Column("callback_num")},
                       {Column("duration")}, {Column("trashed_date")}, {Column("flags")},
                       {Column("expiration")}
                FROM voicemail
                ORDER BY date DESC
                """;
            List<StoredVoicemail> rows = new();
            await using var records = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await records.ReadAsync().ConfigureAwait(false))
            {
                // A date or expiration that is NaN, infinite or outside the long range becomes
                // null; a flags value that is out of range or not finite becomes 0, and a missing
                // duration becomes 0.
                double? date = Number(records, 1);
                rows.Add(new StoredVoicemail(
                    store, storeFolder, records.GetInt64(0),
                    date is { } ts && double.IsFinite(ts) && Math.Abs(ts) < long.MaxValue ? (long)ts : null,
                    Text(records, 2), Text(records, 3),
                    Number(records, 4) ?? 0,
                    Number(records, 6) is { } flags && Math.Abs(flags) < long.MaxValue ? (long)flags : 0,
                    Number(records, 5) is > 0,
                    Number(records, 7) is { } expiration && double.IsFinite(expiration) && Math.Abs(expiration) < long.MaxValue ? (long)expiration : null));
            }

            return rows;
        });

    private static double? Number(Microsoft.Data.Sqlite.SqliteDataReader reader, int index)
        => reader.IsDBNull(index)
            ? null
            : SimpleCategoryDatabase.ReadNumber(reader.GetValue(index));

    /// <summary>
    /// Blob text is decoded as UTF-8; numbers and other values are formatted with the invariant
    /// culture.
    /// </summary>
    private static string? Text(Microsoft.Data.Sqlite.SqliteDataReader reader, int index)
        => reader.IsDBNull(index)
            ? null
            : reader.GetValue(index) switch
            {
                string value => value,
                byte[] raw => Encoding.UTF8.GetString(raw),
                { } other => Convert.ToString(other, CultureInfo.InvariantCulture),
            };

    // Rows from different stores are copies of the same voicemail when they agree on the caller, the
    // duration and the date to within a second. A group never holds two rows from the same store.
    internal static List<List<StoredVoicemail>> MatchAcrossStores(IReadOnlyList<StoredVoicemail> rows)
    {
        // Each group is indexed only under the exact date, duration and caller key of the row that
        // opened it, so a later row matches when its date is within one second of that first row's
        // date.
        List<List<StoredVoicemail>> copies = new(rows.Count);
        Dictionary<(long Date, double Duration, string Caller), List<List<StoredVoicemail>>> byValue = new();
        // OrderBy is stable, so rows are taken store 0 first, keeping each store's newest-first
        // order, and a group always opens with its lowest store.
        foreach (var row in rows.OrderBy(static row => row.Store))
        {
            List<StoredVoicemail>? match = null;
            string caller = CallerKey(row.Caller);
            if (row.Date is { } seconds)
            {
                // Example: a store 0 row at 1000 opens a group keyed at 1000; a store 1 row at
                // 1001 with the same caller and duration misses at 1001 and then joins at 1000.
                foreach (long second in (ReadOnlySpan<long>)[seconds, seconds - 1, seconds + 1])
                {
                    // Duration must be equal as a double; the first group under the key without a
                    // row from this store is taken.
                    if (byValue.TryGetValue((second, row.Duration, caller), out var same)
                        && (match = same.FirstOrDefault(copies => copies.TrueForAll(
                            copy => copy.Store != row.Store))) != null)
                    {
                        break;
                    }
                }
            }

            if (match is not null)
            {
                match.Add(row);
                continue;
            }

            // A row without a date is never indexed, so it always stays in a group of its own.
            copies.Add(match = [row]);
            if (row.Date is { } at)
            {
                if (!byValue.TryGetValue((at, row.Duration, caller), out var list))
                {
                    list = [];
                    byValue[(at, row.Duration, caller)] = list;
                }

                list.Add(match);
            }
        }

        return copies;
    }

    // Callers are compared by their digits alone, so the way a number is written does not keep copies
    // apart; a caller without any digit is compared as its trimmed upper-case text.
    private static string CallerKey(string? caller)
    {
        // Blank or missing callers all map to the empty key, so unknown-caller rows can still
        // match on date and duration.
        if (string.IsNullOrWhiteSpace(caller))
        {
            return string.Empty;
        }

        // Example: "+1 (555) 010-0000" becomes "15550100000", so it matches "1 555 010 0000" but
        // not "555-010-0000".
        string digits = string.Concat(caller.Where(char.IsAsciiDigit));
        return digits.Length > 0 ? digits : caller.Trim().ToUpperInvariant();
    }

    private async Task<VoicemailRecord> PickAsync(List<StoredVoicemail> copies)
    {
        // With no .amr file in the backup, the group's first copy, from its lowest store, is used
        // and audio stays false.
        StoredVoicemail chosen = copies[0];
        bool audio = false;
        foreach (var copy in copies)
        {
            if (await IsInBackupAsync(copy.Beside("amr")).ConfigureAwait(false))
            {
                chosen = copy;
                audio = true;
                break;
            }
        }

        string? transcript = null;
        // The chosen copy's transcript is tried first, then the other copies in group order.
        foreach (var copy in copies.OrderBy(f => f != chosen ? 1 : 0))
        {
            if (await IsInBackupAsync(copy.Beside("transcript")).ConfigureAwait(false))
            {
                transcript = copy.Beside("transcript");
                break;
            }
        }

        // Id = Store × 2^40 + RowId keeps ids from different stores apart while row ids stay below
        // 2^40; for example, store 2 row 7 gives 2199023255559.
        return new VoicemailRecord(
            chosen.Store * (1L << 40) + chosen.RowId,
            chosen.Date is { } seconds ? SimpleCategoryDatabase.UnixSeconds(seconds) : null,
            chosen.Caller ?? "Unknown",
            chosen.Duration,
            copies.Exists(static r => r.IsDeleted),
            audio,
            copies.Exists(static r => r.IsSpam),
            chosen.Beside("amr"),
            transcript,
            chosen.Expiration is { } expires and > 0 ? SimpleCategoryDatabase.UnixSeconds(expires) : null,
            chosen.IsUnread);
    }

    /// <summary>
    /// Only a file entry with a FileId counts as present, so folders and entries without stored
    /// content are ignored.
    /// </summary>
    private async Task<bool> IsInBackupAsync(string relativePath)
    {
        var entry = await _catalog.FindAsync("HomeDomain", relativePath, CancellationToken.None)
            .ConfigureAwait(false);
        return entry is { Kind: NodeKind.File, FileId: not null };
    }

    /// <summary>
    /// Results are keyed by record Id, and records without a transcript, with a missing file or
    /// with an empty text are left out.
    /// </summary>
    private async Task<IReadOnlyDictionary<long, string>> ReadTranscriptsAsync()
    {
        Loaded loaded = await _loaded.Value.ConfigureAwait(false);
        var results = new Dictionary<long, string>(loaded.Rows.Count);
        foreach (var row in loaded.Rows)
        {
            if (row.TranscriptRelativePath is null)
            {
                continue;
            }

            BackupEntry? entry = await _catalog.FindAsync(
                    "HomeDomain", row.TranscriptRelativePath, CancellationToken.None)
                .ConfigureAwait(false);
            // An entry with no recorded size passes the size check and is read.
            if (entry is not { Kind: NodeKind.File, FileId: not null } file
                || file.Size is > MaxTranscriptBytes)
            {
                continue;
            }

            try
            {
                using var buffer = new MemoryStream();
                await using (Stream opened = await _files.OpenReadAsync(file,
                    CancellationToken.None).ConfigureAwait(false))
                {
                    await opened.CopyToAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                }

                // GetBuffer avoids a copy, and the explicit length keeps unused capacity past the
                // written bytes out of the text.
                string text = Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length).Trim();
                if (text.Length > 0)
                {
                    results[row.Id] = text;
                }
            }
            catch (Exception ex) when (ex is BackupException or NotSupportedException or OverflowException
                or CryptographicException or IOException or ObjectDisposedException
                or UnauthorizedAccessException) { }
        }

        return results;
    }

    internal sealed record Loaded(IReadOnlyList<VoicemailRecord> Rows, string? Note);

    /// <summary>
    /// Store 0 is the main store and 1 upward are line stores in path order; StoreFolder ends with
    /// a slash, and Beside relies on that.
    /// </summary>
    internal sealed record StoredVoicemail(
        int Store, string StoreFolder, long RowId, long? Date, string? Sender, string? Callback,
        double Duration, long Flags, bool Trashed, long? Expiration = null)
    {
        internal bool IsDeleted => Trashed || (Flags & DeletedFlag) != 0;
        internal bool IsSpam => (Flags & SpamFlag) != 0;
        internal bool IsUnread => (Flags & ReadFlag) == 0;

        // Falls back to the callback number when no sender was recorded.
        internal string? Caller => !string.IsNullOrEmpty(Sender)
            ? Sender
            : !string.IsNullOrEmpty(Callback) ? Callback : null;

        /// <summary>
        /// Example: folder "Library/Voicemail/abc/", row 12 and "amr" give
        /// "Library/Voicemail/abc/12.amr".
        /// </summary>
        internal string Beside(string extension)
            => string.Create(CultureInfo.InvariantCulture, $"{StoreFolder}{RowId}.{extension}");
    }
}
