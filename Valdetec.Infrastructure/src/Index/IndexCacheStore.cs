using System.Globalization;
using Valdetec.Infrastructure.Sqlite;
using Valdetec.Infrastructure.Storage;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Index;

/// <summary>
/// Store operations: build into a temp file, validate, then publish atomically by rename.
/// </summary>
public sealed class IndexCacheStore
{
    public const long DefaultMaxBytes = 1L << 30;

    public const int DefaultMaxEntries = 32;

    private const string BuildingSuffix = ".building";

    private readonly AppDataPaths _paths;

    public IndexCacheStore(AppDataPaths? paths = null)
    {
        _paths = paths ?? AppDataPaths.Default;
    }

    public string FinalPathFor(string fingerprint) =>
        Path.Combine(_paths.IndexCache, Fingerprint.Shorten(fingerprint) + ".db");

    /// <summary>Open-time reuse: the path only when it is valid, complete and the same source tree.</summary>
    public async Task<string?> TryGetAsync(string fingerprint, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        var path = FinalPathFor(fingerprint);
        if (!File.Exists(path)) return null;

        if (await ValidateAsync(path, fingerprint, cancellationToken).ConfigureAwait(false))
        {
            // Mark recent use for pruning.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
            catch (IOException) { }
            return path;
        }

        // Invalid cache is disposable — remove it rather than shipping a bad index.
        TryDelete(path);
        return null;
    }

    /// <summary>Reserve a temp path to build into; it becomes the cache entry on Commit.</summary>
    public string BeginBuild(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        Directory.CreateDirectory(_paths.IndexCache);
        // The name is the final path plus a random 32-hex-digit part, so concurrent builds of one
        // fingerprint never share a file. Remove's wildcard depends on this prefix.
        return FinalPathFor(fingerprint) + "." + Guid.NewGuid().ToString("N") + BuildingSuffix;
    }

    /// <summary>Publish a finished build atomically by rename onto the final path.</summary>
    public string Commit(string fingerprint, string building)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        ArgumentException.ThrowIfNullOrEmpty(building);

        var final = FinalPathFor(fingerprint);

        // Evict pooled read-only connections on the target before renaming over it.
        ReadOnlyConnectionFactory.ClearPoolFor(final);

        // Overwrite is allowed: a rebuild of the same fingerprint replaces an existing entry.
        File.Move(building, final, overwrite: true);
        return final;
    }

    /// <summary>Remove an unfinished build. Never touches a published cache entry path.</summary>
    public void DiscardBuild(string building)
    {
        ArgumentException.ThrowIfNullOrEmpty(building);
        var full = Path.GetFullPath(building);
        // The file must sit directly in the cache directory, not in a subdirectory. TrimEnd drops
        // a trailing separator so the comparison matches GetDirectoryName's form.
        if (!full.EndsWith(BuildingSuffix, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(_paths.IndexCache).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Only an unfinished build inside the index cache can be discarded.",
                nameof(building));
        }

        TryDelete(full);
    }

    /// <summary>Drop one exact cached index.</summary>
    public void Remove(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrEmpty(fingerprint);
        // Pooled handles are cleared first so they do not keep the file open during deletion.
        ReadOnlyConnectionFactory.ClearPoolFor(FinalPathFor(fingerprint));
        TryDelete(FinalPathFor(fingerprint));

        if (Directory.Exists(_paths.IndexCache))
        {
            foreach (var stale in Directory.EnumerateFiles(
                         _paths.IndexCache,
                         Path.GetFileName(FinalPathFor(fingerprint)) + "*" + BuildingSuffix))
            {
                TryDelete(stale);
            }
        }
    }

    /// <summary>Evict stale temp builds and trim the cache to the configured limits (oldest first).</summary>
    public CachePruneResult Prune(long maxBytes = DefaultMaxBytes, int maxEntries = DefaultMaxEntries)
    {
        if (!Directory.Exists(_paths.IndexCache))
        {
            // With no cache directory there is nothing to remove or count.
            return new CachePruneResult(0, 0, 0);
        }

        var removed = 0;

        // An unfinished build is removed once old enough. A fresh one may
        // belong to a build in progress, so it is left alone.
        var directory = new DirectoryInfo(_paths.IndexCache);
        foreach (var file in directory.EnumerateFiles("*" + BuildingSuffix))
        {
            // Deletion is only attempted on stale files, and only successful deletions are
            // counted.
            if (DateTime.UtcNow - file.LastWriteTimeUtc > StaleBuildAge && TryDelete(file.FullName))
            {
                removed++;
            }
        }

        // The "*.db" pattern skips temp builds, which end in ".building". Order is by last write
        // time, which TryGetAsync refreshes on each reuse.
        var entries = directory.EnumerateFiles("*.db")
            .OrderByDescending(static f => f.LastWriteTimeUtc)
            .ToList();

        var keptCount = 0;
        long keptBytes = 0;
        foreach (var file in entries)
        {
            var fitsCount = keptCount < maxEntries;
            // Entries are walked newest first, and a file that would overflow the byte limit is
            // dropped while smaller older ones may still fit. With maxBytes 100 and sizes 60, 50,
            // 30, the 60 is kept, the 50 is removed (110 > 100) and the 30 is kept (90).
            var fitsBytes = keptBytes + file.Length <= maxBytes;
            if (fitsCount && fitsBytes)
            {
                keptCount++;
                keptBytes += file.Length;
                continue;
            }

            if (TryDelete(file.FullName))
            {
                removed++;
            }
            else
            {
                // Could not delete; keep it counted so later entries are judged fairly.
                keptCount++;
                keptBytes += file.Length;
            }
        }

        return new CachePruneResult(removed, keptCount, keptBytes);
    }

    private static readonly TimeSpan StaleBuildAge = TimeSpan.FromHours(24);

    private static async Task<bool> ValidateAsync(string path, string fingerprint, CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };

        try
        {
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT key, value FROM meta WHERE key IN ($schema, $complete, $fingerprint)";
            command.Parameters.AddWithValue("$schema", "schema_version");
            command.Parameters.AddWithValue("$complete", "complete");
            command.Parameters.AddWithValue("$fingerprint", "fingerprint");

            var meta = new Dictionary<string, string>(StringComparer.Ordinal);
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    meta[reader.GetString(0)] = reader.GetString(1);
                }
            }

            // All three keys must be present. A missing key yields null and fails the check.
            return meta.GetValueOrDefault("complete") == "1"
                && meta.GetValueOrDefault("schema_version") == 2.ToString(CultureInfo.InvariantCulture)
                && meta.GetValueOrDefault("fingerprint") == fingerprint;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public override string ToString() => _paths.IndexCache;
}
