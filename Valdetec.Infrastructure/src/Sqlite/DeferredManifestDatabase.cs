/*
 * Runs a supplied open function on the thread pool and hands out the store it produces. Until that
 * task succeeds, each read waits on it and then forwards. Once it has succeeded, reads go straight
 * to the opened store. Stop and DisposeAsync share one cancellation source, and a lock keeps them
 * apart. Disposal cancels the open, waits for it to finish, and then disposes whatever store it
 * produced.
 */
using System.Runtime.CompilerServices;
using Valdetec.Core.Manifest;

namespace Valdetec.Infrastructure.Sqlite;

/// Manifest store whose backup is inspected in the background. The
/// store is opened when inspection finishes; until then every read
/// awaits it. Disposing during inspection cancels it and waits for it
/// before closing.
internal sealed class DeferredManifestDatabase : IManifestDatabase, IAsyncDisposable
{
    /// <summary>
    /// The one task that every read and disposal goes through. Its result, fault or cancellation is
    /// what a waiting read receives.
    /// </summary>
    private readonly Task<IManifestDatabase> _opening;
    private readonly string _expectedPath;
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Held by both Stop and DisposeAsync, so Stop never cancels a source that disposal has already
    /// taken over and will dispose.
    /// </summary>
    private readonly object _disposeGate = new();
    /// <summary>
    /// Set at most once. Every DisposeAsync call after the first returns this same task.
    /// </summary>
    private Task? _disposeTask;

    public DeferredManifestDatabase(Func<CancellationToken, Task<IManifestDatabase>> open, string expectedPath)
    {
        ArgumentNullException.ThrowIfNull(open);
        ArgumentException.ThrowIfNullOrEmpty(expectedPath);

        _expectedPath = expectedPath;
        var stopping = _cancellation.Token;
        // Passing CancellationToken.None means the open delegate always starts. Cancellation
        // reaches it only through the token argument it is given.
        _opening = Task.Run(() => open(stopping), CancellationToken.None);
        // Reading task.Exception when the task faults marks the exception as observed, so it is
        // not reported as unobserved when nobody awaits the task. Successful and cancelled tasks
        // skip this continuation.
        _opening.ContinueWith(
            static task => task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Awaiting this rethrows the open's fault or cancellation.
    /// </summary>
    public Task Ready => _opening;

    /// Valid from the first instant: the expected path is reported
    /// until the store has opened.
    public string DatabasePath => Opened?.DatabasePath ?? _expectedPath;

    /// <summary>
    /// Any other implementation counts as already ready. Cancelling the token ends only this wait,
    /// not the opening.
    /// </summary>
    public static Task WhenReadyAsync(IManifestDatabase manifest, CancellationToken cancellationToken) =>
        manifest is DeferredManifestDatabase deferred
            ? deferred._opening.WaitAsync(cancellationToken)
            : Task.CompletedTask;

    /// Ask inspection to stop, so the database can be closed and shut
    /// down without waiting for the whole backup to be read.
    public void Stop()
    {
        lock (_disposeGate)
        {
            // Once disposal has begun, or the opening has finished, there is nothing left to
            // cancel.
            if (_disposeTask is null && !_opening.IsCompleted)
            {
                // The returned task is discarded, so Stop returns without waiting for cancellation
                // callbacks to run.
                _ = _cancellation.CancelAsync();
            }
        }
    }

    /// <summary>
    /// Null while opening is under way, and also after a fault or cancellation. Those reads go
    /// through AfterAsync, whose await rethrows the outcome.
    /// </summary>
    private IManifestDatabase? Opened =>
        _opening.IsCompletedSuccessfully ? _opening.Result : null;

    /// The opened store once inspection has finished, or null while
    /// it has not — unlike <see cref="Ready"/>, this never waits.
    internal IManifestDatabase? Current => Opened;

    public Task<long> CountAsync(CancellationToken cancellationToken) =>
        Opened is { } ready ? ready.CountAsync(cancellationToken) : AfterAsync(static (manifest, _, token) => manifest.CountAsync(token), 0, cancellationToken);

    public Task<ManifestRow?> FindAsync(FileId id, CancellationToken cancellationToken) =>
        Opened is { } ready ? ready.FindAsync(id, cancellationToken) : AfterAsync(static (manifest, id, token) => manifest.FindAsync(id, token), id, cancellationToken);

    public Task<ManifestRow?> FindAsync(string domain, string relativePath, CancellationToken cancellationToken) =>
        Opened is { } ready ? ready.FindAsync(domain, relativePath, cancellationToken) : AfterAsync(static (manifest, path, token) => manifest.FindAsync(path.domain, path.relativePath, token), (domain, relativePath), cancellationToken);

    public Task<bool> HasDescendantsAsync(string domain, string relativePath, CancellationToken cancellationToken) =>
        Opened is { } ready ? ready.HasDescendantsAsync(domain, relativePath, cancellationToken) : AfterAsync(static (manifest, path, token) => manifest.HasDescendantsAsync(path.domain, path.relativePath, token), (domain, relativePath), cancellationToken);

    public async IAsyncEnumerable<ManifestRow> ScanAsync(
        IProgress<long>? rowsRead,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // If the caller's token cancels during this wait, the enumeration ends before any row is
        // yielded.
        var manifest = Opened ?? await _opening.WaitAsync(cancellationToken).ConfigureAwait(false);
        await foreach (var row in manifest.ScanAsync(rowsRead, cancellationToken).ConfigureAwait(false))
        {
            yield return row;
        }
    }

    public Task<IReadOnlyList<string>> DomainsAsync(CancellationToken cancellationToken) =>
        Opened is { } ready ? ready.DomainsAsync(cancellationToken) : AfterAsync(static (manifest, _, token) => manifest.DomainsAsync(token), 0, cancellationToken);

    public Task<IReadOnlyDictionary<string, long>> DomainFileCountsAsync(CancellationToken cancellationToken) =>
        Opened is { } ready ? ready.DomainFileCountsAsync(cancellationToken) : AfterAsync(static (manifest, _, token) => manifest.DomainFileCountsAsync(token), 0, cancellationToken);

    public Task<IReadOnlyList<ManifestRow>> FindFilesByNameAsync(
        IReadOnlyCollection<string> domains, string name, bool startsWith, int limit, CancellationToken cancellationToken) =>
        Opened is { } ready
            ? ready.FindFilesByNameAsync(domains, name, startsWith, limit, cancellationToken)
            : AfterAsync(static (manifest, query, token) => manifest.FindFilesByNameAsync(query.domains, query.name, query.startsWith, query.limit, token), (domains, name, startsWith, limit), cancellationToken);

    public Task<IReadOnlyList<ManifestRow>> FindFilesByExtensionsAsync(
        IReadOnlyCollection<string> domains, IReadOnlyCollection<string> extensions, int limit, CancellationToken cancellationToken) =>
        Opened is { } ready ? ready.FindFilesByExtensionsAsync(domains, extensions, limit, cancellationToken) : AfterAsync(static (manifest, query, token) => manifest.FindFilesByExtensionsAsync(query.domains, query.extensions, query.limit, token), (domains, extensions, limit), cancellationToken);

    public Task<IReadOnlyList<ManifestRow>> SearchFilePathsAsync(
        string term, int limit, long offset, CancellationToken cancellationToken) =>
        Opened is { } ready
            ? ready.SearchFilePathsAsync(term, limit, offset, cancellationToken)
            : AfterAsync(static (manifest, query, token) => manifest.SearchFilePathsAsync(query.term, query.limit, query.offset, token), (term, limit, offset), cancellationToken);

    public ValueTask DisposeAsync()
    {
        lock (_disposeGate)
        {
            // The first call starts DisposeCoreAsync under the lock, and later calls wrap the task
            // it produced.
            return new(_disposeTask ??= DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Cancelling first lets an inspection that is still running stop early instead of reading
        // the whole backup before closing.
        await _cancellation.CancelAsync().ConfigureAwait(false);
        try
        {
            // Awaiting _opening rethrows its fault or cancellation, which the catch below absorbs.
            // On success, the opened store is closed through IAsyncDisposable.
            await ((IAsyncDisposable)await _opening.ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The backup could not be inspected, so the store never
            // opened; there is nothing to close.
        }
        finally
        {
            // By this point _opening has completed and _disposeTask is set, so neither the open
            // delegate nor Stop will use the source again.
            _cancellation.Dispose();
        }
    }

    private async Task<TResult> AfterAsync<TState, TResult>(
        Func<IManifestDatabase, TState, CancellationToken, Task<TResult>> ask,
        TState state,
        CancellationToken cancellationToken)
    {
        // The caller's token bounds both the wait and the query. Cancelling the wait leaves the
        // opening itself running.
        var ready = await _opening.WaitAsync(cancellationToken).ConfigureAwait(false);
        return await ask(ready, state, cancellationToken).ConfigureAwait(false);
    }
}
