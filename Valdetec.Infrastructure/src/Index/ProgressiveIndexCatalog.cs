/*
 * Presents a backup browsing catalog that answers queries before its full index has finished
 * building. Until the IndexCatalog task succeeds, file lookups, path searches and domain listings
 * go straight to the manifest database. These return entries with negative ids hashed from each
 * FileId, and the ids are remembered so later GetAsync calls can resolve them; an early totals
 * task also serves child lists and stats. Other queries wait for the index and delegate to it.
 * Each query method holds an operation lease, and disposal cancels an unfinished build, then waits
 * for all leases to end before disposing the index.
 */
using System.Buffers.Binary;
using Valdetec.Core.Catalog;
using Valdetec.Core.Manifest;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Index;

internal sealed class ProgressiveIndexCatalog : IProgressiveBackupCatalog, IManifestFirstCatalog, ISpaceCatalog
{
    private readonly IManifestDatabase _manifest;
    /// <summary>
    /// Produces the full index; once it has succeeded, most queries delegate to its result instead
    /// of the manifest.
    /// </summary>
    private readonly Task<IndexCatalog> _catalogTask;
    private readonly Task<IndexTotals>? _totals;
    private readonly CancellationTokenSource? _buildCancellation;
    private readonly object _lifetimeSync = new();
    /// <summary>
    /// Maps each synthetic id handed out for a manifest-backed entry back to its FileId, so
    /// GetAsync can re-read that row from the manifest.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, FileId> _directIds = new();
    /// <summary>
    /// Used only when a hashed id is already taken by another file; each increment yields a fresh
    /// negative id, the first being long.MinValue + 3.
    /// </summary>
    private long _collisionId = long.MinValue + 2;
    /// <summary>
    /// Created by DisposeAsync only while leases are outstanding; the last ExitOperation completes
    /// it.
    /// </summary>
    private TaskCompletionSource? _operationsDrained;
    /// <summary>
    /// Set once under _lifetimeSync so repeated DisposeAsync calls share one disposal.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Count of live leases, guarded by _lifetimeSync.
    /// </summary>
    private int _activeOperations;
    private bool _disposed;

    public ProgressiveIndexCatalog(
        IManifestDatabase manifest,
        Task<IndexCatalog> catalogTask,
        CancellationTokenSource? buildCancellation = null,
        Task<IndexTotals>? totals = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(catalogTask);
        _manifest = manifest;
        _catalogTask = catalogTask;
        _buildCancellation = buildCancellation;
        _totals = totals;
        // The empty continuation completes successfully however its antecedent ended, so
        // TotalsReady never faults or cancels; with totals it fires on whichever of the totals or
        // the full index finishes first.
        TotalsReady = totals is null
            ? catalogTask.ContinueWith(
                static _ => { },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default)
            : Task.WhenAny(totals, catalogTask).ContinueWith(
                static _ => { },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    // Kept directories come from KeepBundle, not the authoritative manifest.
    // Wait only for their completion marker/restore, never every hidden file.
    internal async Task WhenKeptCopiesRestoredAsync()
    {
        await (await _catalogTask.ConfigureAwait(false)).Restored.ConfigureAwait(false);
        await DeferredManifestDatabase
            .WhenReadyAsync(_manifest, CancellationToken.None)
            .ConfigureAwait(false);
        // A deferred manifest is replaced by its current inner database when it has one; only a
        // completed ManifestDatabase exposes a Restored task to await.
        var current = _manifest is DeferredManifestDatabase deferred
            ? deferred.Current ?? _manifest
            : _manifest;
        if (current is ManifestDatabase completed)
            await completed.Restored.ConfigureAwait(false);
    }

    public Task TotalsReady { get; }
    /// <summary>
    /// Fixed root node with id 1, returned without touching the manifest or the index.
    /// </summary>
    public BackupEntry Root { get; } = new(
        1, 0, "Backup", NodeKind.DomainGroup, string.Empty, string.Empty,
        null, 0, null, 0, 0, false, 0, 0);
    /// <summary>
    /// Totals are used only in the window where they have succeeded and the full index has not;
    /// once the index succeeds, queries go to it instead.
    /// </summary>
    private IndexTotals? Early =>
        !_catalogTask.IsCompletedSuccessfully
        && _totals?.IsCompletedSuccessfully == true
            ? _totals.Result
            : null;
    public bool IsReady => _catalogTask.IsCompletedSuccessfully;
    public Task Ready => AwaitReadyAsync();

    public async Task<BackupEntry?> GetAsync(long id, CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        return await GetCoreAsync(id, cancellationToken).ConfigureAwait(false);
    }

    private async Task<BackupEntry?> GetCoreAsync(long id, CancellationToken cancellationToken)
    {
        // Ids found here were minted by RegisterDirectId; the known id is passed on so the rebuilt
        // entry keeps the same id. Every other id waits for the full index.
        if (_directIds.TryGetValue(id, out var fileId))
        {
            var row = await _manifest
                .FindAsync(fileId, cancellationToken)
                .ConfigureAwait(false);
            return row is null ? null : CreateDirectEntry(row, id);
        }
        return await (await CatalogAsync(cancellationToken).ConfigureAwait(false))
            .GetAsync(id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BackupEntry?> FindAsync(
        string domain,
        string relativePath,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(domain);
        ArgumentNullException.ThrowIfNull(relativePath);
        using var operation = EnterOperation();
        if (_catalogTask.IsCompletedSuccessfully)
            return await _catalogTask.Result.FindAsync(domain, relativePath, cancellationToken)
                .ConfigureAwait(false);
        var row = await _manifest.FindAsync(domain, relativePath, cancellationToken)
            .ConfigureAwait(false);
        if (row is not null) return CreateDirectEntry(row);
        // With no row of its own, a path may still be an implied directory whose descendants
        // exist; only then is the full index awaited, otherwise null is returned without waiting.
        if (!await _manifest.HasDescendantsAsync(domain, relativePath, cancellationToken)
            .ConfigureAwait(false)) return null;
        return await (await CatalogAsync(cancellationToken).ConfigureAwait(false))
            .FindAsync(domain, relativePath, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BackupEntry?> FindAsync(FileId id, CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        // Invalid ids return null before any lookup.
        if (!id.IsValid) return null;
        if (_catalogTask.IsCompletedSuccessfully)
            return await _catalogTask.Result.FindAsync(id, cancellationToken).ConfigureAwait(false);
        var row = await _manifest.FindAsync(id, cancellationToken).ConfigureAwait(false);
        return row is null ? null : CreateDirectEntry(row);
    }

    public async Task<ChildrenPage> ListChildrenAsync(
        long parentId,
        ListOptions options,
        CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        // Completed scope batches are immutable and already in their final
        // order. Avoid crossing a disposable DeferredManifestDatabase task
        // boundary for repeated scroll windows on very large backups.
        if (Early?.TryList(parentId, options) is { } direct) return direct;
        return await (await CatalogAsync(cancellationToken).ConfigureAwait(false))
            .ListChildrenAsync(parentId, options, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BackupEntry>> GetAncestorsAsync(
        long id,
        CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        // Ancestors are known only to the full index, so this always waits for it.
        return await (await CatalogAsync(cancellationToken).ConfigureAwait(false))
            .GetAncestorsAsync(id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BackupEntry>> SearchAsync(
        string term,
        SearchOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(term);
        ArgumentNullException.ThrowIfNull(options);
        using var operation = EnterOperation();
        // Only an unscoped path search for files can be served from the manifest before the index
        // is ready. For example Limit 0 becomes 1, Limit 10000 becomes 5000 and Offset -3 becomes
        // 0.
        if (!_catalogTask.IsCompletedSuccessfully
            && options.ScopeId is null && options.MatchPath
            && options.Kind == NodeKind.File)
        {
            var limit = Math.Clamp(options.Limit, 1, 5000);
            var offset = Math.Max(0, options.Offset);
            var rows = await _manifest
                .SearchFilePathsAsync(term, limit, offset, cancellationToken)
                .ConfigureAwait(false);
            var output = new List<BackupEntry>();
            output.AddRange(rows.Select(row => CreateDirectEntry(row)));
            return new ReadOnlyListView<BackupEntry>(output);
        }
        return await (await CatalogAsync(cancellationToken).ConfigureAwait(false))
            .SearchAsync(term, options, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CatalogStats> GetStatsAsync(CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        // Even an empty COMPLETED publication always publishes the root scope,
        // so this is a safe zero-allocation O(1) fast path.
        if (Early is { } early) return early.Stats;
        return await (await CatalogAsync(cancellationToken).ConfigureAwait(false))
            .GetStatsAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BackupEntry>> GetDomainEntriesAsync(
        CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        // Domains are always read from the manifest, even after the index is ready; each domain
        // becomes a synthetic entry carrying its file count.
        var counts = await _manifest.DomainFileCountsAsync(cancellationToken)
            .ConfigureAwait(false);
        var output = new List<BackupEntry>();
        output.AddRange(counts.Select(pair =>
            CreateSyntheticDomainEntry(pair.Key, pair.Value)));
        return new ReadOnlyListView<BackupEntry>(output);
    }

    public async Task<IReadOnlyList<string>> GetDomainNamesAsync(
        CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        return await _manifest.DomainsAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BackupEntry>> FindFilesByPathAsync(
        string text,
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var operation = EnterOperation();
        // Always uses the manifest and always starts at offset 0, whatever the index state, with
        // the limit clamped to 1..5000.
        var rows = await _manifest
            .SearchFilePathsAsync(
                text,
                System.Math.Clamp(limit, 1, 5000),
                0,
                cancellationToken)
            .ConfigureAwait(false);
        var output = new List<BackupEntry>();
        output.AddRange(rows.Select(row => CreateDirectEntry(row)));
        return new ReadOnlyListView<BackupEntry>(output);
    }

    public async Task<IReadOnlyList<BackupEntry>> FindFilesByNameAsync(
        IReadOnlyCollection<string> domains,
        string name,
        bool startsWith,
        int limit,
        CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        // The limit is passed to the manifest unclamped here, unlike the path searches.
        var rows = await _manifest.FindFilesByNameAsync(
            domains, name, startsWith, limit, cancellationToken).ConfigureAwait(false);
        var output = new List<BackupEntry>();
        output.AddRange(rows.Select(row => CreateDirectEntry(row)));
        return new ReadOnlyListView<BackupEntry>(output);
    }

    public async Task<IReadOnlyList<BackupEntry>> FindFilesByExtensionsAsync(
        IReadOnlyCollection<string> domains,
        IReadOnlyCollection<string> extensions,
        int limit,
        CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        var rows = await _manifest.FindFilesByExtensionsAsync(
            domains, extensions, limit, cancellationToken).ConfigureAwait(false);
        var output = new List<BackupEntry>();
        output.AddRange(rows.Select(row => CreateDirectEntry(row)));
        return new ReadOnlyListView<BackupEntry>(output);
    }

    internal void StopBuilding()
    {
        // Checked under the lifetime lock so no cancel is requested once disposal has begun; a
        // finished build or an absent token source is left alone.
        lock (_lifetimeSync)
            if (!_disposed && _buildCancellation is not null
                && !_catalogTask.IsCompleted)
                _buildCancellation.CancelAsync();
    }

    public ValueTask DisposeAsync()
    {
        lock (_lifetimeSync)
        {
            // A second call returns the first call's task instead of starting another disposal.
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            // From here EnterOperation throws, so the lease count can only fall.
            _disposed = true;
            if (_buildCancellation is not null && !_catalogTask.IsCompleted)
                _buildCancellation.CancelAsync();
            Task drained;
            // With no leases outstanding disposal proceeds at once; otherwise it waits on a
            // completion source signalled by the last ExitOperation.
            if (_activeOperations == 0) drained = Task.CompletedTask;
            else
            {
                // The database thread must stay alive until every direct task
                // and cross-thread continuation that could use it has finished.
                _operationsDrained = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                drained = _operationsDrained.Task;
            }
            _disposeTask = DisposeAfterOperationsAsync(drained);
            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeAfterOperationsAsync(Task waitForOperations)
    {
        await waitForOperations.ConfigureAwait(false);
        try
        {
            // Awaiting a cancelled or faulted build throws, which the catch absorbs; the token
            // source is disposed in every case.
            var catalog = await _catalogTask.ConfigureAwait(false);
            await catalog.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Disposal deliberately aborts an in-flight build.
        }
        finally
        {
            _buildCancellation?.Dispose();
        }
    }

    private async Task AwaitReadyAsync()
    {
        // The lease makes disposal wait for callers still awaiting Ready.
        using var operation = EnterOperation();
        await _catalogTask.ConfigureAwait(false);
    }

    /// <summary>
    /// The caller's token only abandons this wait; the build itself keeps running.
    /// </summary>
    private async Task<IndexCatalog> CatalogAsync(CancellationToken cancellationToken) =>
        await _catalogTask.WaitAsync(cancellationToken).ConfigureAwait(false);

    private OperationLease EnterOperation()
    {
        lock (_lifetimeSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // checked turns an overflowing lease count into an OverflowException instead of
            // wrapping.
            checked { ++_activeOperations; }
            return new OperationLease(this);
        }
    }

    private void ExitOperation()
    {
        TaskCompletionSource? drained = null;
        lock (_lifetimeSync)
        {
            // The completion source is taken under the lock but signalled outside it, and
            // RunContinuationsAsynchronously keeps disposal from running inline on this thread.
            --_activeOperations;
            if (_disposed && _activeOperations == 0)
            {
                drained = _operationsDrained;
                _operationsDrained = null;
            }
        }
        drained?.TrySetResult();
    }

    private BackupEntry CreateDirectEntry(ManifestRow row, long? knownId = null)
    {
        // A pre-parsed record is used when present; otherwise non-empty raw bytes are parsed, and
        // a parse failure leaves record null so size, timestamp and flags fall back to zero or
        // null.
        var record = row.ParsedRecord;
        if (record is null && row.Record.Length != 0)
        {
            try
            {
                record = MbFileRecordReader.Read(row.Record);
            }
            catch (Valdetec.Core.Errors.BackupException)
            {
                // Derived row counts are best effort; open-time validation, not
                // result pagination, rejects malformed authoritative bytes.
            }
        }
        // The manifest's own kind wins; only an unknown kind falls back to the record's directory
        // or symlink flag, and then to File.
        var kind = row.Kind switch
        {
            ManifestNodeKind.File => NodeKind.File,
            ManifestNodeKind.Directory => NodeKind.Directory,
            ManifestNodeKind.Symlink => NodeKind.Symlink,
            _ when record?.IsDirectory == true => NodeKind.Directory,
            _ when record?.IsSymlink == true => NodeKind.Symlink,
            _ => NodeKind.File
        };
        var id = knownId ?? RegisterDirectId(row.Id);
        // Name is the last path segment, so "Library/Preferences/a.plist" gives "a.plist"; a path
        // with no slash is kept whole because LastIndexOf returns -1, and the empty path uses the
        // domain name.
        var name = row.RelativePath.Length == 0
            ? row.Domain
            : row.RelativePath[(row.RelativePath.LastIndexOf('/') + 1)..];
        // Size is kept only for files and clamped to at least 0; the file-count argument is 1 for
        // a file or symlink and 0 for a directory, matching the counts given to synthetic domain
        // entries.
        return new BackupEntry(
            id, 0, name, kind, row.Domain, row.RelativePath, row.Id,
            kind == NodeKind.File ? Math.Max(0, record?.Size ?? 0) : 0,
            record?.LastModified, 0,
            kind is NodeKind.File or NodeKind.Symlink ? 1 : 0,
            record?.HasKey == true, record?.ProtectionClass ?? 0, record?.Mode ?? 0);
    }

    private BackupEntry CreateSyntheticDomainEntry(string domain, long fileCount)
    {
        // A domain's id comes from the FileId of its empty relative path, so repeated calls for
        // one domain register the same synthetic id.
        var fileId = FileId.FromPath(domain, string.Empty);
        return new BackupEntry(RegisterDirectId(fileId), 0, domain,
            NodeKind.Domain, domain, string.Empty, null, 0, null, 0, fileCount,
            false, 0, 0);
    }

    private long RegisterDirectId(FileId fileId)
    {
        // The first 16 hex characters give 8 bytes, read big-endian; OR-ing in long.MinValue sets
        // the sign bit, so every hashed id is negative. A prefix of 0000000000000001 yields
        // long.MinValue + 1.
        Span<byte> prefix = stackalloc byte[8];
        // FileId.Hex is normalized lowercase by its factory/parser.
        Convert.FromHexString(fileId.Hex.AsSpan(0, 16), prefix, out _, out _);
        var value = unchecked((long)BinaryPrimitives.ReadUInt64BigEndian(prefix)
            | long.MinValue);
        if ((ulong)value is <= 1) value = long.MinValue;
        // A slot already holding this same FileId is reused; a slot held by another file sends the
        // loop to the collision counter, repeating until a free or matching slot is found.
        while (true)
        {
            if (_directIds.TryAdd(value, fileId) || _directIds[value] == fileId) return value;
            value = Interlocked.Increment(ref _collisionId);
        }
    }

    public async Task<SpaceAnalysis> AnalyzeSpaceAsync(
        long scopeId, int largestCount, CancellationToken cancellationToken)
    {
        using var operation = EnterOperation();
        // Space analysis always needs the full index.
        return await (await CatalogAsync(cancellationToken).ConfigureAwait(false))
            .AnalyzeSpaceAsync(scopeId, largestCount, cancellationToken)
            .ConfigureAwait(false);
    }

    private sealed class OperationLease(ProgressiveIndexCatalog owner) : IDisposable
    {
        private ProgressiveIndexCatalog? _owner = owner;

        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op, so one lease is never released twice.
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.ExitOperation();
        }
    }
}
