using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valdetec.Cloud;

/// <summary>
/// Which originals iCloud has already served into a folder, kept as an append-only JSON-lines
/// file beside the photographs it names.
///
/// <para>A record is the filename <i>plus the bytes</i>: it only counts while the file it names
/// still exists inside the folder with the recorded length.  It is read before the walk and
/// appended to after every file, which is why it has its own lock.</para>
///
/// <para>Trimming it by hand is the way to make the machine search everything afresh.</para>
/// </summary>
sealed class FetchLedger
{
    /// <summary>The ledger's name inside an iCloud folder.</summary>
    public const string FileName = "Fetched from iCloud.jsonl";

    private readonly string _folder, _path;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _byItem = new(StringComparer.OrdinalIgnoreCase);
  
    private FetchLedger(string folder)
    {
        // The trailing separator is dropped so that the prefix check in Locate adds exactly one
        // separator.
        _folder = Path.TrimEndingDirectorySeparator(folder);
        _path = Path.Combine(_folder, FileName);
    }
    
    /// <summary>How many items the ledger records.</summary>
    public int Count { get { lock (_gate) return _byItem.Count; } }

    /// <summary>Original photographs, as opposed to recorded video halves (<c>#video</c>).</summary>
    public int Originals { get { lock (_gate) return _byItem.Keys.Count(key => !key.EndsWith("#video", StringComparison.Ordinal)); } }

    /// <summary>Reads the record, tolerating lines a crash tore in half.</summary>
    public static FetchLedger Load(string folder)
    {
        // The full path gives Locate an absolute folder to compare resolved file paths against.
        var ledger = new FetchLedger(Path.GetFullPath(folder));
        if (!File.Exists(ledger._path)) return ledger;

        using var source = OpenForReading(ledger._path);
        using var reader = new StreamReader(source);
        for (var row = reader.ReadLine(); row is not null; row = reader.ReadLine())
        {
            if (row.Length == 0) continue;
            try
            {
                if (JsonNode.Parse(row) is not JsonObject entry) continue;
                // A row without a non-empty string item and file is skipped rather than failing
                // the whole load.
                if (entry["item"] is not JsonValue { } itemValue || !itemValue.TryGetValue(out string? item) || item.Length == 0) continue;
                if (entry["file"] is not JsonValue { } fileValue || !fileValue.TryGetValue(out string? file) || file.Length == 0) continue;
                // Bytes must be a JSON number that fits a long; a quoted number fails TryGetValue
                // and the row is skipped.
                if (entry["bytes"] is not JsonValue { } bytesValue || !bytesValue.TryGetValue(out long bytes)) continue;
                var hasVideo = entry["livePhotoVideo"] is JsonValue { } video && video.TryGetValue(out bool truth) && truth;

                // A missing or unparseable fetched stamp leaves the time null but still keeps the
                // row.
                DateTimeOffset? fetched = entry["fetched"] is JsonValue { } fetchedValue
                                          && fetchedValue.TryGetValue(out string? stamp)
                                          && DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var moment)
                                              ? moment : null;

                // When an item appears on several rows, the last row wins, so a later fetch
                // replaces the earlier record.
                ledger._byItem[item] = new Entry(file, bytes, hasVideo, fetched);
            }
            catch (JsonException)
            {
                // A row a crash tore in half: the others still count.
            }
        }

        return ledger;
    }

    /// <summary>The relative path recorded for <paramref name="itemName"/>, or null when there is no
    /// record or its file no longer matches (<see cref="Locate"/>).</summary>
    public string? PathOf(string itemName) => Locate(itemName)?.RelativePath;

    /// <summary>The file recorded for <paramref name="itemName"/>, or null when there is no record,
    /// the recorded path leaves the folder, or the file is missing or has a different length.</summary>
    public LedgerFile? Locate(string itemName)
    {
        Entry? entry;
        lock (_gate)
        {
            if (!_byItem.TryGetValue(itemName, out entry)) return null;
        }

        string full;
        try
        {
            // Recorded paths use '/', so they are converted to the local separator before
            // resolving.
            full = Path.GetFullPath(Path.Combine(_folder, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // Adding the separator to the prefix keeps a sibling folder whose name merely starts with
        // this one from passing, and rejects any recorded path whose ".." steps lead outside the
        // folder.
        if (!full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;

        var info = new FileInfo(full);
        // A file whose length differs from the record counts as not fetched, so it is searched for
        // again.
        if (!info.Exists || info.Length != entry.Bytes) return null;

        return new LedgerFile(entry.RelativePath, full, entry.Bytes, entry.Fetched);
    }

    /// <summary>Whether the record of <paramref name="itemName"/> says it came with a Live Photo video.</summary>
    public bool HadVideo(string itemName)
    {
        lock (_gate) return _byItem.TryGetValue(itemName, out var entry) && entry.HasVideo;
    }

    /// <summary>Appends a record for a file that has just been fetched.</summary>
    public void Add(string itemName, string relativePath, long bytes, string checksum, DateTimeOffset? taken, bool hasVideo = false)
    {
        var entry = new JsonObject
        {
            ["item"] = itemName,
            ["file"] = relativePath,
            ["bytes"] = bytes,
            ["checksum"] = checksum,
            ["taken"] = taken?.ToString("o", CultureInfo.InvariantCulture),
            ["fetched"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        };
        if (hasVideo) entry["livePhotoVideo"] = true;

        var line = Encoding.UTF8.GetBytes(entry.ToJsonString() + "\n");
        lock (_gate)
        {
            // The stream is opened and closed for every record while the lock is held, so
            // concurrent appends cannot interleave their lines.
            using (var target = OpenForAppending(_path))
            {
                target.Write(line);
            }

            // The in-memory record is updated only after the write returned, so a failed write
            // leaves it unchanged.
            _byItem[itemName] = new Entry(relativePath, bytes, hasVideo, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Sharing write and delete lets the ledger be read while another stream is appending to it.
    /// </summary>
    internal static FileStream OpenForReading(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

    /// <summary>
    /// Append mode creates the file when it is missing; readers may still open it during the
    /// append.
    /// </summary>
    internal static FileStream OpenForAppending(string path) =>
        new(path, FileMode.Append, FileAccess.Write, FileShare.Read);

    private sealed record Entry(string RelativePath, long Bytes, bool HasVideo, DateTimeOffset? Fetched);
}
