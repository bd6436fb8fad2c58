/*
 * Turns the rows of a backup manifest into a standalone SQLite index of a browsable tree. A single
 * producer reads manifest rows in batches and puts them on a bounded channel. Several consumers
 * parse the record blobs in parallel and pass the results to a second channel, which only the
 * calling method reads. That method feeds every parsed row into a TreeAssembler, which builds
 * parent-linked nodes no matter what order the rows arrive in. It then sums file sizes and counts
 * up the ancestor chains, reports the listings it already knows, and writes domains, nodes,
 * indexes and meta in one transaction.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Valdetec.Infrastructure.Sqlite;

namespace Valdetec.Infrastructure.Index;

using Catalog = Valdetec.Core.Catalog;
using Manifest = Valdetec.Core.Manifest;

/// Builds an index database from a parsed Manifest.db. Two passes: rows stream into a tree
/// (SQLite enumerates in no useful order), then directory sizes are summed leaf-to-root and written
/// out in one transaction. The index is disposable - it is rebuilt from the backup, so every pragma
/// that buys speed is safe, and there is no journal to recover from failure.
public sealed class IndexBuilder
{
    // Larger batches mean fewer reader wakeups and fewer per-batch allocations; row volume is what
    // keeps the pipeline full, so this is bounded by latency rather than correctness.
    private const int BatchRows = 512;
    /// <summary>
    /// Each channel holds at most this many batches. With 512-row batches, about 16,384 rows wait
    /// in either channel before writers block, which limits memory when parsing falls behind the
    /// scan.
    /// </summary>
    private const int ChannelCapacity = 32;
    /// <summary>
    /// Progress goes out once per this many rows added to the tree, plus one last report after the
    /// scan.
    /// </summary>
    private const int ProgressInterval = 4096;

    /// <summary>
    /// The number of consumer tasks. The constructor clamps it to between 1 and 16.
    /// </summary>
    private readonly int _parallelism;

    /// <param name="parallelism">Concurrent plist parsers. <see langword="null"/> uses one per core,
    /// leaving one free to keep the disk saturated and the UI responsive.</param>
    public IndexBuilder(int? parallelism = null) =>
        _parallelism = Math.Clamp(parallelism ?? Environment.ProcessorCount - 1, 1, 16);

    /// <summary>
    /// Public entry point. It forwards to the internal overload without a totals callback.
    /// </summary>
    public Task<IndexBuildResult> BuildAsync(Manifest.IManifestDatabase manifest, string indexPath,
        IReadOnlyDictionary<string, string> extraMeta, IProgress<IndexBuildProgress>? progress,
        CancellationToken cancellationToken) =>
        BuildAsync(manifest, indexPath, extraMeta, progress, null, cancellationToken);

    /// <summary>
    /// Runs scan, parse, tree assembly, aggregation and the SQLite write in that order. It returns
    /// counts and elapsed time. If any step throws, including on cancellation, the partly written
    /// file is deleted before the exception propagates.
    /// </summary>
    internal async Task<IndexBuildResult> BuildAsync(Manifest.IManifestDatabase manifest, string indexPath,
        IReadOnlyDictionary<string, string> extraMeta, IProgress<IndexBuildProgress>? progress,
        Action<IndexTotals>? totalsKnown, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrEmpty(indexPath);
        // Start from a clean file; any failure below removes whatever was written.
        long start = Stopwatch.GetTimestamp();
        // File.Delete does not throw when the file is missing, so a first build and a rebuild take
        // the same path.
        File.Delete(indexPath);
        try
        {
            // The total is fetched before the scan so that each progress report can pair rows done
            // with rows expected.
            long totalRows = await manifest.CountAsync(cancellationToken).ConfigureAwait(false);

            var tree = new TreeAssembler();
            // Raw row batches. SingleWriter matches the one producer task; any number of consumers
            // read from it.
            var rows = Channel.CreateBounded<Manifest.ManifestRow[]>(new BoundedChannelOptions(ChannelCapacity) { SingleWriter = true });
            // Parsed batches. SingleReader matches the one loop below that drains this channel
            // into the tree.
            var parsed = Channel.CreateBounded<(Manifest.ManifestRow Row, Manifest.MbFileRecord? Record)[]>(new BoundedChannelOptions(ChannelCapacity) { SingleReader = true });

            // Shared by every consumer task, so it is only changed through Interlocked and read
            // through Interlocked.Read.
            long malformed = 0;

            // Producer. It has to complete the rows writer on both success and failure, or the
            // consumers' ReadAllAsync loops would wait forever.
            Task producer = Task.Run(async () =>
            {
                try
                {
                    // The capacity matches BatchRows, so the list is not resized while a batch
                    // fills.
                    var batch = new List<Manifest.ManifestRow>(BatchRows);
                    await foreach (Manifest.ManifestRow row in manifest.ScanAsync(null, cancellationToken).ConfigureAwait(false))
                    {
                        batch.Add(row);
                        if (batch.Count == BatchRows)
                        {
                            // ToArray copies the batch so that the list can be cleared and reused
                            // while consumers still hold the array. WriteAsync waits while the
                            // channel is full.
                            await rows.Writer.WriteAsync(batch.ToArray(), cancellationToken).ConfigureAwait(false);
                            batch.Clear();
                        }
                    }
                    // Sends the last partial batch. For example, 1,300 rows go out as batches of
                    // 512, 512 and 276.
                    if (batch.Count > 0)
                        await rows.Writer.WriteAsync(batch.ToArray(), cancellationToken).ConfigureAwait(false);
                    rows.Writer.Complete();
                }
                catch (Exception exception)
                {
                    // Completing with the exception makes the consumers' reads throw too. The
                    // rethrow lets the later await on producer surface it.
                    rows.Writer.Complete(exception);
                    throw;
                }
            }, cancellationToken);

            // Starts _parallelism consumers on the same reader. Each batch goes to exactly one of
            // them, and batches can reach the parsed channel in a different order than they were
            // scanned.
            Task[] consumers = Enumerable.Range(0, _parallelism).Select(_ => Task.Run(async () =>
            {
                await foreach (Manifest.ManifestRow[] chunk in rows.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    // A new array per batch, because this array is handed to the tree-building
                    // loop through the channel.
                    var result = new (Manifest.ManifestRow, Manifest.MbFileRecord?)[chunk.Length];
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        Manifest.ManifestRow row = chunk[i];
                        Manifest.MbFileRecord? record = row.ParsedRecord;
                        // Only parses when the row has no pre-parsed record and a non-empty blob.
                        // A row with an empty blob keeps a null record.
                        if (record is null && row.Record.Length > 0)
                        {
                            // A BackupException only counts the row as malformed. The row is still
                            // added to the tree with a null record, so its node keeps default
                            // metadata. Other exceptions end the consumer and fail the build.
                            try { record = Manifest.MbFileRecordReader.Read(row.Record); }
                            catch (Core.Errors.BackupException) { Interlocked.Increment(ref malformed); }
                        }
                        result[i] = (row, record);
                    }
                    await parsed.Writer.WriteAsync(result, cancellationToken).ConfigureAwait(false);
                }
            }, cancellationToken)).ToArray();

            // Once every consumer has finished, the parsed writer is completed, with the first
            // consumer fault if there was one. That is what ends the read loop below.
            // CancellationToken.None ensures the continuation runs even after cancellation.
            Task completion = Task.WhenAll(consumers).ContinueWith(t => parsed.Writer.Complete(t.Exception?.GetBaseException()),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            long consumed = 0;
            // Only this loop touches the tree, so TreeAssembler needs no locking.
            await foreach (var chunk in parsed.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach ((Manifest.ManifestRow row, Manifest.MbFileRecord? record) in chunk)
                {
                    tree.Add(row, record);
                    // With 10,000 rows, reports go out at 4,096 and 8,192, then once more after
                    // the loop with 10,000.
                    if (++consumed % ProgressInterval == 0)
                        progress?.Report(new IndexBuildProgress(consumed, totalRows));
                }
            }

            // Awaited after draining so that a producer failure is rethrown here rather than lost.
            await producer.ConfigureAwait(false);
            // Awaiting the continuation does not itself rethrow consumer faults. A consumer fault
            // reaches this method through the completed parsed channel, whose read loop above
            // throws it.
            await completion.ConfigureAwait(false);
            progress?.Report(new IndexBuildProgress(consumed, totalRows));

            // Totals and sizes need every row to be in the tree first. Totals uses the TreeBytes
            // that Aggregate fills in, so this call must come before it.
            tree.Aggregate();
            // Hand the final totals over before the index I/O starts.
            totalsKnown?.Invoke(tree.Totals());
            // The blocking SQLite work runs on the thread pool. The token only stops the task from
            // starting; Write itself does not check it.
            await Task.Run(() => Write(tree, indexPath, extraMeta, Interlocked.Read(ref malformed)), cancellationToken).ConfigureAwait(false);

            // The same aggregate figures go into the meta table. AnomalousRows is returned here
            // but is not written to meta.
            return new IndexBuildResult(tree.FileCount, tree.DirectoryCount, tree.TotalBytes,
                tree.Domains.Count, Interlocked.Read(ref malformed), tree.AnomalousRows,
                Stopwatch.GetElapsedTime(start));
        }
        catch
        {
            // A build is disposable - it is generated from the backup, so an incomplete one is only
            // ever wasted time, never data. Remove it so it is never opened as an index.
            //
            // Pooled connections to the file are released first so that the delete can succeed.
            try
            {
                // Pooled read-only connections may still hold the file open. Clearing them first
                // lets the delete go through.
                ReadOnlyConnectionFactory.ClearPoolFor(indexPath);
                // An IOException from the cleanup is swallowed, so the rethrow below always
                // carries the build's original failure.
                File.Delete(indexPath);
            }
            catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Writes the whole tree into a fresh database. The schema is created first, then domains,
    /// nodes, secondary indexes and meta are written under one transaction. A reader that finds the
    /// complete key therefore sees every row with it.
    /// </summary>
    private static void Write(TreeAssembler tree, string indexPath, IReadOnlyDictionary<string, string> extraMeta, long malformed)
    {
        // Pooling is off, so disposing the connection closes the file handle right away.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = indexPath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };

        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        connection.Open();

        using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
        {
            // Speed settings for a file that can be rebuilt: no rollback journal, no fsync, and
            // one exclusive lock held until close. A negative cache_size is read by SQLite in KiB,
            // so -65536 is a 64 MiB page cache.
            command.CommandText = """
                PRAGMA journal_mode = OFF;
                PRAGMA synchronous = OFF;
                PRAGMA locking_mode = EXCLUSIVE;
                PRAGMA temp_store = MEMORY;
                PRAGMA cache_size = -65536;
                """;
            command.ExecuteNonQuery();
        }

        using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
        {
            // Tables are created outside the transaction. The transaction below holds only data
            // and indexes.
            command.CommandText = """
                CREATE TABLE meta (
                    key   TEXT PRIMARY KEY,
                    value TEXT NOT NULL
                ) WITHOUT ROWID;

                CREATE TABLE domains (
                    id           INTEGER PRIMARY KEY,
                    name         TEXT NOT NULL UNIQUE,
                    category     INTEGER NOT NULL,
                    identifier   TEXT,
                    display_name TEXT NOT NULL
                );

                CREATE TABLE nodes (
                    id          INTEGER PRIMARY KEY,
                    parent_id   INTEGER NOT NULL,
                    domain_id   INTEGER,
                    name        TEXT NOT NULL,
                    name_fold   TEXT NOT NULL,
                    rel_path    TEXT NOT NULL,
                    node_kind   INTEGER NOT NULL,
                    flags       INTEGER NOT NULL,
                    file_id     TEXT,
                    size        INTEGER NOT NULL,
                    mtime       INTEGER,
                    mode        INTEGER NOT NULL,
                    uid         INTEGER NOT NULL,
                    gid         INTEGER NOT NULL,
                    prot_class  INTEGER NOT NULL,
                    has_key     INTEGER NOT NULL,
                    child_count INTEGER NOT NULL,
                    file_count  INTEGER NOT NULL,

                    -- 0 for containers, 1 for leaves. Folders-first ordering is the default listing, and
                    -- a stored column lets SQLite satisfy it from an index instead of sorting 60,000 rows
                    -- into a temporary b-tree on every click.
                    sort_group  INTEGER NOT NULL
                );
                """;
            command.ExecuteNonQuery();
        }

#pragma warning disable CA1062
        using Microsoft.Data.Sqlite.SqliteTransaction transaction = connection.BeginTransaction();

        // Inserts one row per domain. The parameters are created once and rebound per row, so the
        // statement is prepared a single time.
        using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO domains (id, name, category, identifier, display_name) VALUES ($id, $name, $category, $identifier, $display)
                """;
            var id = command.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Integer);
            var name = command.Parameters.Add("$name", Microsoft.Data.Sqlite.SqliteType.Text);
            var category = command.Parameters.Add("$category", Microsoft.Data.Sqlite.SqliteType.Integer);
            var identifier = command.Parameters.Add("$identifier", Microsoft.Data.Sqlite.SqliteType.Text);
            var display = command.Parameters.Add("$display", Microsoft.Data.Sqlite.SqliteType.Text);

            // Domain ids start at 1 and follow order of first appearance, so they match the
            // domain_id values nodes store.
            foreach (TreeAssembler.Domain domain in tree.Domains)
            {
                id.Value = domain.Id;
                name.Value = domain.Name;
                category.Value = (int)domain.Category;
                // A null Identifier is written as SQL NULL. The cast makes both sides of ?? the
                // type object.
                identifier.Value = (object?)domain.Identifier ?? DBNull.Value;
                display.Value = domain.DisplayName;
                command.ExecuteNonQuery();
            }
        }

        using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO nodes (id, parent_id, domain_id, name, name_fold, rel_path, node_kind, flags, file_id, size, mtime, mode, uid, gid, prot_class, has_key, child_count, file_count, sort_group)
                VALUES ($id, $parent, $domain, $name, $fold, $rel, $kind, $flags, $fileId, $size, $mtime, $mode, $uid, $gid, $prot, $hasKey, $children, $files, $sortGroup)
                """;
            var id = command.Parameters.Add("$id", Microsoft.Data.Sqlite.SqliteType.Integer);
            var parent = command.Parameters.Add("$parent", Microsoft.Data.Sqlite.SqliteType.Integer);
            var domain = command.Parameters.Add("$domain", Microsoft.Data.Sqlite.SqliteType.Integer);
            var name = command.Parameters.Add("$name", Microsoft.Data.Sqlite.SqliteType.Text);
            var fold = command.Parameters.Add("$fold", Microsoft.Data.Sqlite.SqliteType.Text);
            var rel = command.Parameters.Add("$rel", Microsoft.Data.Sqlite.SqliteType.Text);
            var kind = command.Parameters.Add("$kind", Microsoft.Data.Sqlite.SqliteType.Integer);
            var flags = command.Parameters.Add("$flags", Microsoft.Data.Sqlite.SqliteType.Integer);
            var fileId = command.Parameters.Add("$fileId", Microsoft.Data.Sqlite.SqliteType.Text);
            var size = command.Parameters.Add("$size", Microsoft.Data.Sqlite.SqliteType.Integer);
            var mtime = command.Parameters.Add("$mtime", Microsoft.Data.Sqlite.SqliteType.Integer);
            var mode = command.Parameters.Add("$mode", Microsoft.Data.Sqlite.SqliteType.Integer);
            var uid = command.Parameters.Add("$uid", Microsoft.Data.Sqlite.SqliteType.Integer);
            var gid = command.Parameters.Add("$gid", Microsoft.Data.Sqlite.SqliteType.Integer);
            var prot = command.Parameters.Add("$prot", Microsoft.Data.Sqlite.SqliteType.Integer);
            var hasKey = command.Parameters.Add("$hasKey", Microsoft.Data.Sqlite.SqliteType.Integer);
            var children = command.Parameters.Add("$children", Microsoft.Data.Sqlite.SqliteType.Integer);
            var files = command.Parameters.Add("$files", Microsoft.Data.Sqlite.SqliteType.Integer);
            var sortGroup = command.Parameters.Add("$sortGroup", Microsoft.Data.Sqlite.SqliteType.Integer);

            // Nodes are written in list order. A node is only added after its parent exists, so
            // every parent_id is smaller than its child's id.
            for (int i = 0; i < tree.Nodes.Count; i++)
            {
                TreeAssembler.Node node = tree.Nodes[i];
                // Anything other than a file or symlink counts as a container. That includes the
                // root, groups, domains, directories and placeholders.
                bool container = node.Kind is not (Catalog.NodeKind.File or Catalog.NodeKind.Symlink);
                // Row id is the list index plus one. The root at index 0 becomes id 1.
                id.Value = i + 1;
                // The root's ParentIndex of -1 is stored as parent_id 0, a value no node id takes.
                parent.Value = node.ParentIndex + 1;
                // Domain ids start at 1, so 0 marks a node outside any domain (the root and
                // groups) and becomes NULL.
                domain.Value = node.DomainId > 0 ? node.DomainId : DBNull.Value;
                name.Value = node.Name;
                fold.Value = IndexSchema.Fold(node.Name);
                rel.Value = node.RelPath;
                kind.Value = (int)node.Kind;
                flags.Value = node.Flags;
                fileId.Value = (object?)node.FileIdHex ?? DBNull.Value;
                // Containers store the total of every file beneath them; leaves their own size.
                size.Value = container ? node.TreeBytes : node.Size;
                mtime.Value = node.MtimeUnix ?? (object)DBNull.Value;
                mode.Value = node.Mode;
                uid.Value = node.Uid;
                gid.Value = node.Gid;
                prot.Value = node.ProtClass;
                hasKey.Value = node.HasKey ? 1 : 0;
                children.Value = node.ChildCount;
                // For containers this is the number of files and symlinks anywhere beneath them,
                // as filled in by Aggregate. Leaves keep 0.
                files.Value = node.FileCount;
                sortGroup.Value = container ? 0 : 1;
                command.ExecuteNonQuery();
            }
        }

        // Secondary indexes are built after the bulk insert, so SQLite does not have to maintain
        // them row by row. The unique index on (parent_id, name) also acts as a check on the
        // finished tree.
        using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                CREATE UNIQUE INDEX nodes_parent_name ON nodes (parent_id, name);
                CREATE INDEX nodes_parent_sort ON nodes (parent_id, sort_group, name_fold);
                CREATE INDEX nodes_file_id ON nodes (file_id) WHERE file_id IS NOT NULL;
                CREATE INDEX nodes_domain_path ON nodes (domain_id, rel_path);
                """;
            command.ExecuteNonQuery();
        }

        using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // INSERT OR REPLACE, because a key in extraMeta can repeat a built-in key. In that
            // case the caller's value replaces the default.
            command.CommandText = "INSERT OR REPLACE INTO meta (key, value) VALUES ($key, $value)";
            var key = command.Parameters.Add("$key", Microsoft.Data.Sqlite.SqliteType.Text);
            var value = command.Parameters.Add("$value", Microsoft.Data.Sqlite.SqliteType.Text);

            // Ordinal keys and invariant-culture numbers keep the stored text independent of the
            // current culture.
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["schema_version"] = 2.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["built_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["file_count"] = tree.FileCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["dir_count"] = tree.DirectoryCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["total_bytes"] = tree.TotalBytes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["domain_count"] = tree.Domains.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["malformed_records"] = malformed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            // Caller entries are merged after the defaults, so they win on a key clash.
            if (extraMeta is not null)
                foreach (var (k, v) in extraMeta) values[k] = v;

            // The completion marker is written last, in the same transaction as the rows.
            foreach (var (k, v) in values)
            {
                key.Value = k;
                value.Value = v;
                command.ExecuteNonQuery();
            }

            // Written after every other key. Since it uses INSERT OR REPLACE, it also replaces any
            // complete value that came in through extraMeta.
            key.Value = "complete";
            value.Value = "1";
            command.ExecuteNonQuery();
        }

        // Nothing becomes visible until here. A failure before the commit leaves no complete
        // marker, and the caller then deletes the file.
        transaction.Commit();
#pragma warning restore CA1062
    }

    /// Assembles nodes from paths that arrive in no useful order. Directories are synthesised the
    /// first time a child names them, and aggregation back-fills their counts in a single pass.
    private sealed class TreeAssembler
    {
        // Synthesised directories, looked up by (parent, name) as children stream in.
        private readonly Dictionary<(int Parent, string Name), int> _children = new();
        /// <summary>
        /// One group node per grouped category, created the first time a domain of that category
        /// appears.
        /// </summary>
        private readonly Dictionary<Catalog.DomainCategory, int> _groups = new();
        /// <summary>
        /// Maps a raw domain name (ordinal) to its tree node index and its 1-based domain id.
        /// </summary>
        private readonly Dictionary<string, (int RootId, int DomainId)> _domainNodes = new(StringComparer.Ordinal);

        /// <summary>
        /// Index 0 is always the synthetic root. The list index is the node's identity, and the id
        /// written to disk is the index plus one.
        /// </summary>
        public List<Node> Nodes { get; } = new(65536);
        /// <summary>
        /// In insertion order. Each entry's Id is its position plus one.
        /// </summary>
        public List<Domain> Domains { get; } = [];

        public TreeAssembler()
        {
            // The synthetic backup root sits above every domain and domain group.
            Nodes.Add(new Node { ParentIndex = -1, Name = "Backup", Kind = Catalog.NodeKind.Root, RelPath = string.Empty });
        }

        /// <summary>
        /// The four totals stay zero until Aggregate runs, except AnomalousRows, which Add updates
        /// while rows come in.
        /// </summary>
        public long FileCount { get; private set; }
        public long DirectoryCount { get; private set; }
        public long TotalBytes { get; private set; }
        public long AnomalousRows { get; private set; }

        /// <summary>
        /// Places one manifest row. It finds or creates the row's domain node, walks the path
        /// components below it, and creates placeholder directories for components not yet seen.
        /// The last component becomes a leaf or a real directory.
        /// </summary>
        public void Add(Manifest.ManifestRow row, Manifest.MbFileRecord? record)
        {
            (int parent, int domainId) = GetOrAddDomain(row.Domain);

            // Rows with an empty relativePath are a domain's own header rows. Their metadata
            // belongs on the domain node.
            if (row.RelativePath.Length == 0)
            {
                // ApplyMetadata resets Kind to Domain and sets Size to 0 for this kind. The domain
                // node therefore picks up the row's flags, file id and times but keeps no size of
                // its own.
                ApplyMetadata(Nodes[parent], row, record, Catalog.NodeKind.Domain);
                return;
            }

            int current = parent;
            string path = row.RelativePath;
            int start = 0;

            while (true)
            {
                // Example: "Library/Prefs/a.plist" gives "Library" with relPath "Library", then
                // "Prefs" with "Library/Prefs", then the last component "a.plist" with the full
                // path.
                int slash = path.IndexOf('/', start);
                bool last = slash < 0;
                string component = last ? path[start..] : path[start..slash];
                // relPath is cut from the raw string, so a leading or doubled slash stays in it.
                // "/a" yields component "a" with relPath "/a".
                string relPath = last ? path : path[..slash];

                // An empty component comes from a leading, doubled or trailing slash. Only the
                // last case, as in "a/", counts as an anomaly, and by then the placeholder for "a"
                // has already been created.
                if (component.Length == 0)
                {
                    // Leading, trailing or doubled slash. Empty inner components are skipped; an
                    // empty last component counts as an anomaly rather than inventing an unnamed node.
                    if (last) AnomalousRows++;
                    else { start = slash + 1; continue; }
                    return;
                }

                if (last)
                {
                    AddLeafOrDirectory(current, component, relPath, domainId, row, record);
                    return;
                }

                // Directories named only inside paths start as placeholders, so a child can arrive
                // before its directory's own row.
                current = GetOrAddSyntheticDirectory(current, component, relPath, domainId);
                start = slash + 1;
            }
        }

        /// <summary>
        /// Catalog totals as stored in the index, together with the listings of the backup root
        /// and of every domain group, keyed by the parent's row id, and the child count of each
        /// listed parent.
        /// </summary>
        public IndexTotals Totals()
        {
            // Maps domain ids to raw domain names, so each entry carries the manifest name and not
            // the display name.
            var domains = Domains.ToDictionary(d => d.Id, d => d.Name);
            var changes = new Dictionary<long, List<Catalog.BackupEntry>>();
            // Starts at 1 to skip the root. Only children of the root (parent 0) and of group
            // nodes go into a listing.
            for (int index = 1; index < Nodes.Count; index++)
            {
                Node node = Nodes[index];
                int parent = node.ParentIndex;
                if (parent < 0) continue;
                if (parent != 0 && Nodes[parent].Kind != Catalog.NodeKind.Group) continue;
                // Listings are keyed by the parent's row id. Example: a domain at index 3 under a
                // group at index 1 is filed under key 2, with Id 4 and ParentId 2.
                if (!changes.TryGetValue(parent + 1L, out List<Catalog.BackupEntry>? children))
                    children = changes[parent + 1L] = new();
                bool container = node.Kind is not (Catalog.NodeKind.File or Catalog.NodeKind.Symlink);
                children.Add(new Catalog.BackupEntry(
                    Id: index + 1, ParentId: parent + 1, Name: node.Name, Kind: node.Kind,
                    Domain: node.DomainId > 0 && domains.TryGetValue(node.DomainId, out var d) ? d : string.Empty,
                    RelativePath: node.RelPath,
                    FileId: node.FileIdHex is { } hex && Manifest.FileId.TryParse(hex.AsSpan(), out var id) ? id : null,
                    Size: container ? node.TreeBytes : node.Size,
                    Modified: node.MtimeUnix is { } m ? DateTimeOffset.FromUnixTimeSeconds(m) : null,
                    ChildCount: node.ChildCount, FileCount: node.FileCount, HasKey: node.HasKey,
                    ProtectionClass: node.ProtClass, Mode: node.Mode));
            }

            // The child-count map covers exactly the parents that got a listing. Each key is
            // turned back into a list index with id - 1.
            return new IndexTotals(
                new Catalog.CatalogStats(FileCount, DirectoryCount, TotalBytes, Domains.Count, DateTimeOffset.UtcNow, false),
                changes.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<Catalog.BackupEntry>)pair.Value),
                changes.Keys.ToDictionary(id => id, id => (long)Nodes[(int)id - 1].ChildCount));
        }

        /// <summary>
        /// Adds each leaf's size and count to every ancestor up to the root, and counts directories
        /// and placeholders. Domains, groups and the root are not counted as directories. Each call
        /// adds to the totals again, so it is meant to run once after all rows are in.
        /// </summary>
        public void Aggregate()
        {
#pragma warning disable CA1062
            // Every file adds its size and count to each of its ancestors, so the order in which
            // nodes are visited does not matter.
            for (int i = 0; i < Nodes.Count; i++)
            {
                Node node = Nodes[i];

                switch (node.Kind)
                {
                    case Catalog.NodeKind.Directory or Catalog.NodeKind.Placeholder:
                        DirectoryCount++;
                        break;

                    case Catalog.NodeKind.File or Catalog.NodeKind.Symlink:
                        FileCount++;
                        // Symlinks add 0 bytes here, because ApplyMetadata sets Size only for File
                        // nodes. They still raise FileCount.
                        TotalBytes += node.Size;
                        // The walk stops after the root, whose ParentIndex is -1. Example: a
                        // 100-byte file under index 5 (under domain 2, under root 0) adds 100 to
                        // nodes 5, 2 and 0.
                        for (int parent = node.ParentIndex; parent >= 0; parent = Nodes[parent].ParentIndex)
                        {
                            Nodes[parent].TreeBytes += node.Size;
                            Nodes[parent].FileCount++;
                        }
                        break;
                }
            }
#pragma warning restore CA1062
        }

        /// <summary>
        /// Returns the cached node for a domain name, or creates it. Grouped categories hang under
        /// a shared group node, and all others sit directly under the root.
        /// </summary>
        private (int RootId, int DomainId) GetOrAddDomain(string domainName)
        {
            if (_domainNodes.TryGetValue(domainName, out (int RootId, int DomainId) existing))
                return existing;

            // The classifier's category and identifier decide whether the domain is grouped and
            // which label and display name it gets.
            var (category, identifier) = Catalog.DomainClassifier.Classify(domainName);
            int parent = 0;

            if (Catalog.DomainClassifier.IsGrouped(category))
            {
                if (!_groups.TryGetValue(category, out int group))
                {
                    // The group node stores the category number in Flags and has no domain id, so
                    // it is written with a NULL domain_id.
                    group = AddNode(new Node
                    {
                        ParentIndex = 0,
                        Name = Catalog.DomainClassifier.GroupLabel(category),
                        Kind = Catalog.NodeKind.Group,
                        RelPath = string.Empty,
                        Flags = (int)category,
                    });
                    _groups[category] = group;
                }
                parent = group;
            }

            // Ids come from the list count, so they run 1, 2, 3… in order of first appearance.
            var domain = new Domain(
                Id: Domains.Count + 1,
                Name: domainName,
                Category: category,
                Identifier: identifier,
                DisplayName: Catalog.DomainClassifier.DisplayName(domainName, category, identifier));
            Domains.Add(domain);

            // The domain node is named by its display name. Its RelPath is empty, so paths below
            // it start fresh.
            int root = AddNode(new Node
            {
                ParentIndex = parent,
                DomainId = domain.Id,
                Name = domain.DisplayName,
                Kind = Catalog.NodeKind.Domain,
                RelPath = string.Empty,
            });

            _domainNodes[domainName] = (root, domain.Id);
            return (root, domain.Id);
        }

        /// <summary>
        /// Reuses any node already registered under the same (parent, name), whatever its kind.
        /// That covers real directories created earlier by their own rows.
        /// </summary>
        private int GetOrAddSyntheticDirectory(int parent, string name, string relPath, int domainId)
        {
            if (_children.TryGetValue((parent, name), out int existing))
                return existing;

            return AddNode(new Node
            {
                ParentIndex = parent,
                DomainId = domainId,
                Name = name,
                Kind = Catalog.NodeKind.Placeholder,
                RelPath = relPath,
            });
        }

        /// <summary>
        /// Places the last path component. A new name becomes a node with metadata. An existing
        /// placeholder meeting a directory row is promoted in place. Any other clash, such as a
        /// file row whose name matches a placeholder, drops the row and counts an anomaly.
        /// </summary>
        private void AddLeafOrDirectory(int parent, string name, string relPath, int domainId,
            Manifest.ManifestRow row, Manifest.MbFileRecord? record)
        {
            Catalog.NodeKind kind = ResolveKind(row, record);

            if (_children.TryGetValue((parent, name), out int existing))
            {
                // A synthesised directory can meet its own manifest row later in the scan;
                // promote it to a real directory. Any other duplicate is an anomaly.
                Node node = Nodes[existing];
                if (node.Kind == Catalog.NodeKind.Placeholder && kind == Catalog.NodeKind.Directory)
                {
                    // The node keeps its index and its _children entry, so children already linked
                    // to it stay attached.
                    ApplyMetadata(node, row, record, Catalog.NodeKind.Directory);
                }
                else
                {
                    AnomalousRows++;
                }
                return;
            }

            var fresh = new Node
            {
                ParentIndex = parent,
                DomainId = domainId,
                Name = name,
                Kind = kind,
                RelPath = relPath,
            };
            // Metadata is applied before AddNode, so the node is complete when it is registered.
            ApplyMetadata(fresh, row, record, kind);
            AddNode(fresh);
        }

        /// <summary>
        /// Copies row and record fields onto a node. Kind, flags and file id always come from the
        /// row. The record fields are skipped when the record is null, leaving defaults such as
        /// size 0 and no mtime.
        /// </summary>
        private static void ApplyMetadata(Node node, Manifest.ManifestRow row, Manifest.MbFileRecord? record, Catalog.NodeKind kind)
        {
            node.Kind = kind;
            node.Flags = row.Flags;
            node.FileIdHex = row.Id.Hex;

            if (record is null) return;

            // Only files keep a size, and a negative recorded size is clamped to 0.
            node.Size = kind == Catalog.NodeKind.File ? Math.Max(0, record.Size) : 0;
            node.MtimeUnix = record.LastModified?.ToUnixTimeSeconds();
            node.Mode = record.Mode;
            node.Uid = record.UserId;
            node.Gid = record.GroupId;
            node.ProtClass = record.ProtectionClass;
            node.HasKey = record.HasKey;
        }

        /// <summary>
        /// Maps the manifest's kind column to a node kind. An unknown column value with a null
        /// record ends up as File.
        /// </summary>
        private static Catalog.NodeKind ResolveKind(Manifest.ManifestRow row, Manifest.MbFileRecord? record)
        {
            // The row's kind column decides; the parsed record is only consulted when the column
            // holds an unknown value.
            return row.Kind switch
            {
                Manifest.ManifestNodeKind.File => Catalog.NodeKind.File,
                Manifest.ManifestNodeKind.Directory => Catalog.NodeKind.Directory,
                Manifest.ManifestNodeKind.Symlink => Catalog.NodeKind.Symlink,
                _ => record?.IsDirectory == true ? Catalog.NodeKind.Directory
                   : record?.IsSymlink == true ? Catalog.NodeKind.Symlink
                   : Catalog.NodeKind.File,
            };
        }

        /// <summary>
        /// Appends a node and returns its index. It also raises the parent's ChildCount and
        /// registers the node under (parent, name), so later rows find it. The root, which has no
        /// parent, is never registered.
        /// </summary>
        private int AddNode(Node node)
        {
            Nodes.Add(node);
            int index = Nodes.Count - 1;
            if (node.ParentIndex >= 0)
            {
                Nodes[node.ParentIndex].ChildCount++;
                // Indexer assignment, so a second node under the same key replaces the first in
                // the lookup without throwing.
                _children[(node.ParentIndex, node.Name)] = index;
            }
            return index;
        }

        /// <summary>
        /// The domain row as written to the domains table.
        /// </summary>
        internal sealed record Domain(int Id, string Name, Catalog.DomainCategory Category, string? Identifier, string DisplayName);

        /// <summary>
        /// Mutable so that later rows and Aggregate can fill a node in after it has been created.
        /// </summary>
        internal sealed class Node
        {
            /// <summary>
            /// Index of the parent in Nodes, or -1 for the root only.
            /// </summary>
            public int ParentIndex { get; set; }
            /// <summary>
            /// 0 means the node belongs to no domain.
            /// </summary>
            public int DomainId { get; set; }
            public required string Name { get; init; }
            public required string RelPath { get; set; }
            /// <summary>
            /// Can change after creation, when a placeholder is promoted to a directory.
            /// </summary>
            public Catalog.NodeKind Kind { get; set; }
            public long Flags { get; set; }
            public string? FileIdHex { get; set; }
            public long Size { get; set; }
            public long? MtimeUnix { get; set; }
            public uint Mode { get; set; }
            public uint Uid { get; set; }
            public uint Gid { get; set; }
            public uint ProtClass { get; set; }
            public bool HasKey { get; set; }
            /// <summary>
            /// Number of direct children, raised by AddNode.
            /// </summary>
            public int ChildCount { get; set; }
            /// <summary>
            /// Files and symlinks anywhere below this node, filled in by Aggregate.
            /// </summary>
            public long FileCount { get; set; }
            /// <summary>
            /// Sum of file sizes below this node, filled in by Aggregate. It is only written for
            /// containers.
            /// </summary>
            public long TreeBytes { get; set; }
        }
    }
}
