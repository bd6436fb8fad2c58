using System.Globalization;
using System.Runtime.CompilerServices;
using Valdetec.Core.Library;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// The library's catalog, library/catalog.db: each snapshot, its tags and the objects its files
/// are, with how many snapshots refer to each object.
/// </summary>
public sealed class SqliteBackupLibrary : IBackupLibrary, ILibraryTrashCatalog, ISnapshotReuseCatalog
{
    /// <summary>How long a snapshot stays in the Trash before it is deleted for good.</summary>
    public static TimeSpan TrashRetention { get; } = TimeSpan.FromDays(30);

    /// <summary>
    /// ReadSnapshotsAsync reads these by position, so any change in order or count must be matched
    /// there.
    /// </summary>
    private const string Columns = """
        s.snapshot_id, s.device_id, s.device_name, s.created_at, s.updated_at, s.state, s.integrity, s.parent_id,
        s.repaired_from_id, s.source_location, s.transport, s.is_encrypted, s.file_count, s.total_bytes, s.trashed_at, s.purge_after
        """;

    /// <summary>The tag that keeps the state a snapshot had before it went to the Trash.</summary>
    private const string TrashedFromTag = "trashed-from:";

    private readonly string _databasePath;

    public SqliteBackupLibrary(string catalogPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(catalogPath);
        // Resolved once, so a later change of working directory does not move the catalog.
        _databasePath = Path.GetFullPath(catalogPath);
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // SQLite creates the file but not its folder, so the folder must exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // WAL mode is kept in the database file, so setting it here holds for later connections
        // too.
        command.CommandText = "PRAGMA journal_mode=WAL;" + LibrarySchema.CreateSql + LibrarySchema.CreateComparisonSummariesSql
            + "INSERT OR IGNORE INTO library_meta(key, value) VALUES ('schema_version', $version);";
        command.Parameters.AddWithValue("$version", LibrarySchema.Version.ToString(CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<SnapshotDescriptor?> GetSnapshotAsync(SnapshotId id, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var found = await ReadSnapshotsAsync(connection, $"SELECT {Columns} FROM snapshots s WHERE s.snapshot_id = $id",
            command => command.Parameters.AddWithValue("$id", id.ToString()), cancellationToken).ConfigureAwait(false);
        return found.Count == 0 ? null : found[0];
    }

    /// <summary>Newest first; the cursor is the creation time and id of the last snapshot of the previous page.</summary>
    public async Task<SnapshotPage> ListSnapshotsAsync(string? cursor, int limit, bool includeArchived, CancellationToken cancellationToken)
    {
        // A limit of 0 or less returns one row, and more than 10,000 returns 10,000.
        limit = Math.Clamp(limit, 1, 10_000);
        long? afterCreated = null;
        string? afterId = null;
        // The cursor must be exactly "ticks:id". Anything else is ignored and the page starts at
        // the newest snapshot.
        if (cursor is not null && cursor.Split(':') is [var created, var id] && long.TryParse(created, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
        {
            afterCreated = ticks;
            afterId = id;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var snapshots = await ReadSnapshotsAsync(connection, $"""
            SELECT {Columns} FROM snapshots s
            WHERE ($archived = 1 OR s.state <> $archivedState)
              AND ($after IS NULL OR s.created_at < $after OR (s.created_at = $after AND s.snapshot_id < $afterId))
            ORDER BY s.created_at DESC, s.snapshot_id DESC
            LIMIT $limit
            """, command =>
        {
            command.Parameters.AddWithValue("$archived", includeArchived ? 1 : 0);
            command.Parameters.AddWithValue("$archivedState", (int)SnapshotState.Archived);
            command.Parameters.AddWithValue("$after", (object?)afterCreated ?? DBNull.Value);
            command.Parameters.AddWithValue("$afterId", (object?)afterId ?? DBNull.Value);
            // One extra row shows whether another page exists without a separate count.
            command.Parameters.AddWithValue("$limit", limit + 1);
        }, cancellationToken).ConfigureAwait(false);

        string? next = null;
        if (snapshots.Count > limit)
        {
            snapshots.RemoveAt(limit);
            var last = snapshots[^1];
            // The cursor names the last row kept, not the extra one. For example, ticks
            // 638000000000000000 and id X give "638000000000000000:X".
            next = last.CreatedAt.UtcTicks.ToString(CultureInfo.InvariantCulture) + ":" + last.Id;
        }

        return new SnapshotPage(snapshots, next);
    }

    public async IAsyncEnumerable<SnapshotObjectReference> EnumerateFilesAsync(
        SnapshotId id, string? domain = null, string? relativePathFrom = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT domain, relative_path, sha256, length, modified_at FROM snapshot_files
            WHERE snapshot_id = $id AND ($domain IS NULL OR domain = $domain) AND ($from IS NULL OR relative_path >= $from)
            ORDER BY domain, relative_path
            """;
        command.Parameters.AddWithValue("$id", id.ToString());
        command.Parameters.AddWithValue("$domain", (object?)domain ?? DBNull.Value);
        command.Parameters.AddWithValue("$from", (object?)relativePathFrom ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return new SnapshotObjectReference(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3),
                reader.IsDBNull(4) ? null : new DateTimeOffset(reader.GetInt64(4), TimeSpan.Zero));
        }
    }

    /// <summary>
    /// Adds the snapshot and its files in one transaction; each file's object gains a reference.
    /// The objects themselves must already be in the object store.
    /// </summary>
    public async Task RegisterSnapshotAsync(SnapshotRegistration registration, IAsyncEnumerable<SnapshotObjectReference> files, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(registration);
        ArgumentNullException.ThrowIfNull(files);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Nothing below is visible until the commit. A failure or cancellation before it disposes
        // the transaction uncommitted, and nothing is written.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.UtcTicks;
        await ExecuteAsync(connection, transaction, """
            INSERT INTO devices(device_id, display_name, updated_at) VALUES ($device, $name, $now)
            ON CONFLICT(device_id) DO UPDATE SET display_name = excluded.display_name, updated_at = excluded.updated_at;
            INSERT INTO snapshots(snapshot_id, device_id, device_name, created_at, updated_at, state, integrity, parent_id, repaired_from_id,
                source_location, transport, is_encrypted, file_count, total_bytes, trashed_at, purge_after)
            VALUES ($id, $device, $name, $created, $now, $state, $integrity, $parent, $repaired, $source, $transport, $encrypted, 0, 0, NULL, NULL);
            """, command =>
        {
            command.Parameters.AddWithValue("$id", registration.Id.ToString());
            command.Parameters.AddWithValue("$device", registration.DeviceId);
            command.Parameters.AddWithValue("$name", registration.DeviceName);
            command.Parameters.AddWithValue("$now", now);
            command.Parameters.AddWithValue("$created", registration.CreatedAt.UtcTicks);
            command.Parameters.AddWithValue("$state", (int)registration.State);
            // Every new snapshot starts Unverified, whatever its registration says.
            command.Parameters.AddWithValue("$integrity", (int)SnapshotIntegrity.Unverified);
            command.Parameters.AddWithValue("$parent", (object?)registration.Lineage.ParentId?.ToString() ?? DBNull.Value);
            command.Parameters.AddWithValue("$repaired", (object?)registration.Lineage.RepairedFromId?.ToString() ?? DBNull.Value);
            command.Parameters.AddWithValue("$source", registration.SourceLocation);
            command.Parameters.AddWithValue("$transport", (int)registration.Transport);
            command.Parameters.AddWithValue("$encrypted", registration.IsEncrypted ? 1 : 0);
        }, cancellationToken).ConfigureAwait(false);

        // Null tags count as none. Duplicates are dropped before inserting.
        foreach (var tag in (registration.Tags ?? []).Distinct(StringComparer.Ordinal))
        {
            await ExecuteAsync(connection, transaction, "INSERT OR IGNORE INTO snapshot_tags(snapshot_id, tag) VALUES ($id, $tag)", command =>
            {
                command.Parameters.AddWithValue("$id", registration.Id.ToString());
                command.Parameters.AddWithValue("$tag", tag);
            }, cancellationToken).ConfigureAwait(false);
        }

        await using (var objectCommand = connection.CreateCommand())
        await using (var fileCommand = connection.CreateCommand())
        {
            objectCommand.Transaction = transaction;
            // A new object starts at one reference, and each further file row adds one. Two
            // identical files in one snapshot therefore add two references.
            objectCommand.CommandText = """
                INSERT INTO objects(sha256, length, reference_count, created_at) VALUES ($sha, $length, 1, $now)
                ON CONFLICT(sha256) DO UPDATE SET reference_count = objects.reference_count + 1
                """;
            // The parameters are created once and their values reset for each file, so both
            // commands are reused for every row.
            var sha = objectCommand.Parameters.Add("$sha", SqliteType.Text);
            var length = objectCommand.Parameters.Add("$length", SqliteType.Integer);
            objectCommand.Parameters.AddWithValue("$now", now);
            fileCommand.Transaction = transaction;
            fileCommand.CommandText = "INSERT INTO snapshot_files(snapshot_id, domain, relative_path, sha256, length, modified_at) VALUES ($id, $domain, $path, $sha, $length, $modified)";
            fileCommand.Parameters.AddWithValue("$id", registration.Id.ToString());
            var domain = fileCommand.Parameters.Add("$domain", SqliteType.Text);
            var path = fileCommand.Parameters.Add("$path", SqliteType.Text);
            var fileSha = fileCommand.Parameters.Add("$sha", SqliteType.Text);
            var fileLength = fileCommand.Parameters.Add("$length", SqliteType.Integer);
            var modified = fileCommand.Parameters.Add("$modified", SqliteType.Integer);
            await foreach (var file in files.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                // The object row and the file row take the same hash and length from the file.
                sha.Value = fileSha.Value = file.Sha256;
                length.Value = fileLength.Value = file.Length;
                domain.Value = file.Domain;
                path.Value = file.RelativePath;
                modified.Value = (object?)file.ModifiedAt?.UtcTicks ?? DBNull.Value;
                await objectCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                await fileCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // For example, files of 10, 20 and 0 bytes give file_count 3 and total_bytes 30. With no
        // files, IFNULL gives 0.
        await ExecuteAsync(connection, transaction, """
            UPDATE snapshots SET file_count = (SELECT COUNT(*) FROM snapshot_files WHERE snapshot_id = $id),
                total_bytes = (SELECT IFNULL(SUM(length), 0) FROM snapshot_files WHERE snapshot_id = $id)
            WHERE snapshot_id = $id
            """, command => command.Parameters.AddWithValue("$id", registration.Id.ToString()), cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task MoveToTrashAsync(SnapshotId id, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // The tag is written first because its SELECT needs the state before trashing. For
        // example, a state stored as 3 gives "trashed-from:3". Both statements skip a snapshot
        // already in the Trash, so trashing twice keeps the first state and purge date.
        var changed = await ExecuteAsync(connection, transaction, """
            INSERT OR REPLACE INTO snapshot_tags(snapshot_id, tag) SELECT snapshot_id, $tag || state FROM snapshots WHERE snapshot_id = $id AND state <> $trashed;
            UPDATE snapshots SET state = $trashed, trashed_at = $now, purge_after = $purge, updated_at = $now WHERE snapshot_id = $id AND state <> $trashed;
            """, command =>
        {
            command.Parameters.AddWithValue("$id", id.ToString());
            command.Parameters.AddWithValue("$tag", TrashedFromTag);
            command.Parameters.AddWithValue("$trashed", (int)SnapshotState.Trashed);
            command.Parameters.AddWithValue("$now", now.UtcTicks);
            command.Parameters.AddWithValue("$purge", (now + TrashRetention).UtcTicks);
        }, cancellationToken).ConfigureAwait(false);
        // Zero changed rows with the snapshot present means it was already in the Trash, which is
        // not an error.
        if (changed == 0 && await GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new InvalidOperationException("The snapshot is no longer in the library.");
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Brings a snapshot back from the Trash in the state it had before.</summary>
    public async Task RestoreFromTrashAsync(SnapshotId id, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var changed = await ExecuteAsync(connection, transaction, """
            UPDATE snapshots SET state = IFNULL((SELECT CAST(substr(tag, length($tag) + 1) AS INTEGER) FROM snapshot_tags
                    WHERE snapshot_id = $id AND tag LIKE $tag || '%'), $managed),
                trashed_at = NULL, purge_after = NULL, updated_at = $now
            WHERE snapshot_id = $id AND state = $trashed;
            DELETE FROM snapshot_tags WHERE snapshot_id = $id AND tag LIKE $tag || '%';
            """, command =>
        {
            command.Parameters.AddWithValue("$id", id.ToString());
            command.Parameters.AddWithValue("$tag", TrashedFromTag);
            command.Parameters.AddWithValue("$managed", (int)SnapshotState.Managed);
            command.Parameters.AddWithValue("$trashed", (int)SnapshotState.Trashed);
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcTicks);
        }, cancellationToken).ConfigureAwait(false);
        // Zero means the snapshot is absent or not in the Trash. Throwing before the commit undoes
        // the batch.
        if (changed == 0)
        {
            throw new InvalidOperationException("The snapshot is not in the Trash.");
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The bytes only these snapshots refer to, which deleting them would give back.</summary>
    public async Task<long> EstimateReclaimableBytesAsync(IReadOnlyCollection<SnapshotId> ids, CancellationToken cancellationToken)
    {
        // No ids means nothing to reclaim, and no query is run.
        if (ids.Count == 0)
        {
            return 0;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // This must run before the query text is built, because it adds the parameters. The list
        // appears twice in the query but is bound once.
        var list = InList(command, ids);
        // An object counts only if every file naming it is in these snapshots, and its length
        // counts once. For example, a 100-byte object in snapshots A and B gives 0 for {A} and 100
        // for {A, B}.
        command.CommandText = $"""
            SELECT IFNULL(SUM(o.length), 0) FROM objects o
            WHERE o.sha256 IN (SELECT sha256 FROM snapshot_files WHERE snapshot_id IN ({list}))
              AND NOT EXISTS (SELECT 1 FROM snapshot_files f WHERE f.sha256 = o.sha256 AND f.snapshot_id NOT IN ({list}))
            """;
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    public async Task<SnapshotStorageUse> GetStorageUseAsync(SnapshotId id, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The first sum is bytes of objects only this snapshot names. The second is bytes it
        // shares with any other snapshot, trashed ones included. Each object counts once.
        command.CommandText = """
            SELECT IFNULL(SUM(CASE WHEN shared = 0 THEN length ELSE 0 END), 0), IFNULL(SUM(CASE WHEN shared = 1 THEN length ELSE 0 END), 0)
            FROM (SELECT o.length, EXISTS (SELECT 1 FROM snapshot_files f WHERE f.sha256 = o.sha256 AND f.snapshot_id <> $id) AS shared
                  FROM objects o WHERE o.sha256 IN (SELECT sha256 FROM snapshot_files WHERE snapshot_id = $id))
            """;
        command.Parameters.AddWithValue("$id", id.ToString());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // An aggregate always returns one row, so the fallback holds only if the reader yields
        // none.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? new SnapshotStorageUse(reader.GetInt64(0), reader.GetInt64(1))
            : new SnapshotStorageUse(0, 0);
    }

    /// <summary>
    /// Removes the Trash's snapshots that are due (or the named ones, if they are in the Trash);
    /// objects no snapshot refers to any more are queued for their files to be deleted.
    /// </summary>
    public async Task<TrashPurgeResult> PurgeTrashAsync(DateTimeOffset now, IReadOnlyCollection<SnapshotId>? ids, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var doomed = new List<string>();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // With ids, those in the Trash are purged whatever their purge date. An empty
            // collection becomes IN (NULL), which matches nothing. Without ids, every snapshot
            // past its purge date is purged.
            var named = ids is null ? null : InList(command, ids);
            command.CommandText = $"SELECT snapshot_id FROM snapshots WHERE state = $trashed AND {(named is null ? "purge_after <= $now" : $"snapshot_id IN ({named})")}";
            command.Parameters.AddWithValue("$trashed", (int)SnapshotState.Trashed);
            command.Parameters.AddWithValue("$now", now.UtcTicks);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ids are collected first, so the deletes below run only after this reader is
                // closed.
                doomed.Add(reader.GetString(0));
            }
        }

        int queued = 0;
        long bytes = 0;
        foreach (var id in doomed)
        {
            // Each object loses one reference per file row of this snapshot, undoing what
            // registration added. For example, a count of 3 with two files here becomes 1. The
            // counts are taken before the file rows they depend on are deleted.
            await ExecuteAsync(connection, transaction, """
                UPDATE objects SET reference_count = reference_count - (SELECT COUNT(*) FROM snapshot_files f WHERE f.snapshot_id = $id AND f.sha256 = objects.sha256)
                WHERE sha256 IN (SELECT sha256 FROM snapshot_files WHERE snapshot_id = $id);
                DELETE FROM snapshot_files WHERE snapshot_id = $id;
                DELETE FROM snapshot_tags WHERE snapshot_id = $id;
                DELETE FROM comparison_summaries WHERE left_snapshot_id = $id OR right_snapshot_id = $id;
                DELETE FROM snapshots WHERE snapshot_id = $id;
                """, command => command.Parameters.AddWithValue("$id", id), cancellationToken).ConfigureAwait(false);
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT COUNT(*), IFNULL(SUM(length), 0) FROM objects WHERE reference_count = 0;
                """;
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    queued = reader.GetInt32(0);
                    bytes = reader.GetInt64(1);
                }
            }
        }

        await ExecuteAsync(connection, transaction, """
            INSERT OR IGNORE INTO pending_object_deletes(sha256, length, queued_at) SELECT sha256, length, $now FROM objects WHERE reference_count = 0;
            DELETE FROM objects WHERE reference_count = 0;
            """, command => command.Parameters.AddWithValue("$now", now.UtcTicks), cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new TrashPurgeResult(doomed.Count, queued, bytes);
    }

    public async Task<IReadOnlyList<string>> TakePendingObjectDeletesAsync(int limit, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // An object stored again since it was queued is still referred to, and its file stays.
        command.CommandText = "SELECT sha256 FROM pending_object_deletes p WHERE NOT EXISTS (SELECT 1 FROM objects o WHERE o.sha256 = p.sha256) ORDER BY queued_at LIMIT $limit";
        // Oldest first, and at least one. Entries are only read here and stay queued until
        // ForgetPendingObjectDeletesAsync removes them, even those skipped because the object
        // exists again.
        command.Parameters.AddWithValue("$limit", Math.Max(1, limit));
        var hashes = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            hashes.Add(reader.GetString(0));
        }

        return hashes;
    }

    public async Task ForgetPendingObjectDeletesAsync(IReadOnlyCollection<string> sha256, CancellationToken cancellationToken)
    {
        if (sha256.Count == 0)
        {
            return;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The parameters are added while the query text is built. The empty case has already
        // returned.
        command.CommandText = $"DELETE FROM pending_object_deletes WHERE sha256 IN ({InList(command, sha256)})";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<HashSet<long>> ListObjectLengthsAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only the distinct lengths, not which objects have them.
        command.CommandText = "SELECT DISTINCT length FROM objects";
        var lengths = new HashSet<long>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            lengths.Add(reader.GetInt64(0));
        }

        return lengths;
    }

    /// <summary>The newest snapshot of this device taken from the same folder, not in the Trash.</summary>
    public async Task<SnapshotId?> FindLatestFromSourceAsync(string deviceId, string sourceRoot, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only trashed snapshots are excluded, so archived and damaged ones can be returned. The
        // folder is compared as exact full-path text, so only source locations stored in that form
        // match.
        command.CommandText = "SELECT snapshot_id FROM snapshots WHERE device_id = $device AND source_location = $source AND state <> $trashed ORDER BY created_at DESC, snapshot_id DESC LIMIT 1";
        command.Parameters.AddWithValue("$device", deviceId);
        command.Parameters.AddWithValue("$source", Path.GetFullPath(sourceRoot));
        command.Parameters.AddWithValue("$trashed", (int)SnapshotState.Trashed);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string id ? SnapshotId.Parse(id) : null;
    }

    /// <summary>
    /// A parent already in the registration wins. baseId only fills an empty one.
    /// </summary>
    public Task RegisterSnapshotBuiltOnAsync(SnapshotRegistration registration, IAsyncEnumerable<SnapshotObjectReference> files, SnapshotId baseId, CancellationToken cancellationToken) =>
        RegisterSnapshotAsync(registration with { Lineage = registration.Lineage with { ParentId = registration.Lineage.ParentId ?? baseId } }, files, cancellationToken);

    /// <summary>Records the outcome of a verification on the snapshot.</summary>
    internal async Task SetIntegrityAsync(SnapshotId id, SnapshotIntegrity integrity, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // An unknown id changes no row and raises no error.
        command.CommandText = "UPDATE snapshots SET integrity = $integrity, updated_at = $now WHERE snapshot_id = $id";
        command.Parameters.AddWithValue("$integrity", (int)integrity);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcTicks);
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // ReadWriteCreate creates a missing file, which then has no tables until InitializeAsync
        // runs. Foreign keys are a per-connection setting in SQLite, so every connection asks for
        // them.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            DefaultTimeout = 30,
        }.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Returns the number of rows changed.
    /// </summary>
    private static async Task<int> ExecuteAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        bind(command);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string InList<T>(SqliteCommand command, IEnumerable<T> values)
    {
        var names = new List<string>();
        foreach (var value in values)
        {
            // Names run $v0, $v1 and so on for each call, so it may be called only once per
            // command. For example, three ids give "$v0, $v1, $v2".
            var name = "$v" + names.Count.ToString(CultureInfo.InvariantCulture);
            command.Parameters.AddWithValue(name, value!.ToString());
            names.Add(name);
        }

        // No values gives "NULL", so IN (NULL) matches no row.
        return names.Count == 0 ? "NULL" : string.Join(", ", names);
    }

    private static async Task<List<SnapshotDescriptor>> ReadSnapshotsAsync(SqliteConnection connection, string sql, Action<SqliteCommand> bind, CancellationToken cancellationToken)
    {
        var rows = new List<(SnapshotDescriptor Snapshot, string Id)>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;
            bind(command);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                SnapshotId? Id(int ordinal) => reader.IsDBNull(ordinal) ? null : SnapshotId.Parse(reader.GetString(ordinal));
                DateTimeOffset? Time(int ordinal) => reader.IsDBNull(ordinal) ? null : new DateTimeOffset(reader.GetInt64(ordinal), TimeSpan.Zero);
                rows.Add((new SnapshotDescriptor(
                    SnapshotId.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2),
                    Time(3)!.Value, Time(4)!.Value, (SnapshotState)reader.GetInt32(5), (SnapshotIntegrity)reader.GetInt32(6),
                    new SnapshotLineage(Id(7), Id(8)), reader.GetString(9), (DeviceTransport)reader.GetInt32(10), reader.GetInt32(11) != 0,
                    reader.GetInt64(12), reader.GetInt64(13), [], Time(14), Time(15)), reader.GetString(0)));
            }
        }

        // Tags are read only once the snapshot reader is closed, with one query per snapshot. The
        // trashed-from tags stay hidden.
        var result = new List<SnapshotDescriptor>(rows.Count);
        foreach (var (snapshot, id) in rows)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT tag FROM snapshot_tags WHERE snapshot_id = $id AND tag NOT LIKE $hidden ORDER BY tag";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$hidden", TrashedFromTag + "%");
            var tags = new List<string>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                tags.Add(reader.GetString(0));
            }

            result.Add(snapshot with { Tags = tags });
        }

        return result;
    }
}
