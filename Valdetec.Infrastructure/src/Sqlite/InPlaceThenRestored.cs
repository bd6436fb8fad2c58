namespace Valdetec.Infrastructure.Sqlite;

/// A manifest being read where it lives on removable media while a
/// private copy of it is made in the background; once the copy is
/// complete, reads move to it. The copy is never depended on: if
/// copying fails, or the application exits first, reads stay on the
/// volume the user selected.
internal sealed class InPlaceThenRestored : IAsyncDisposable
{
    private readonly ReadOnlyConnectionFactory _inPlace;
    private readonly IAsyncDisposable _source;
    private readonly CancellationTokenSource _stop = new();
    private ReadOnlyConnectionFactory _current;
    /// <summary>
    /// Starts completed, so Restored and DisposeAsync work even if RestoreBehind is never called.
    /// </summary>
    private Task _restoring = Task.CompletedTask;
    private int _disposed;

    public InPlaceThenRestored(ReadOnlyConnectionFactory inPlace, IAsyncDisposable source)
    {
        ArgumentNullException.ThrowIfNull(inPlace);
        ArgumentNullException.ThrowIfNull(source);

        _inPlace = inPlace;
        _source = source;
        _current = inPlace;
    }

    /// The connections reads go through. Never null; it moves to the
    /// private copy once that copy has been adopted.
    public ReadOnlyConnectionFactory Current => Volatile.Read(ref _current);

    /// Whether reads are happening where the user pointed the
    /// application.
    public bool ReadsInPlace => ReferenceEquals(Current, _inPlace);

    /// Completes when the background copy has finished, whether or
    /// not it succeeded.
    public Task Restored => _restoring;

    public void RestoreBehind(Func<CancellationToken, Task<string?>> restore, Action? switched = null)
    {
        ArgumentNullException.ThrowIfNull(restore);

        var stopping = _stop.Token;
        _restoring = Task.Run(async () =>
        {
            var path = await restore(stopping).ConfigureAwait(false);
            // A null path means there is no copy to use. A copy that finishes after disposal began
            // is not adopted.
            if (path is null || stopping.IsCancellationRequested)
            {
                return;
            }

            // Pairs with Volatile.Read in Current, so other threads see the new factory fully
            // created.
            Volatile.Write(ref _current, ReadOnlyConnectionFactory.Create(path));
            // Switch first, then clear, so new reads do not refill the pool on the volume.
            _inPlace.ClearPool();
            switched?.Invoke();
        }, CancellationToken.None);

        // Observes a failed copy so it is not reported as unobserved.
        _restoring.ContinueWith(
            static task => task.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await _stop.CancelAsync().ConfigureAwait(false);
        try
        {
            // The token is checked once the copy finishes, and a copy
            // interrupted mid-way is not adopted.
            await _restoring.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Observed by the background task's continuation; it must
            // not prevent the reads being closed.
        }

        // Reads against the volume must all be finished before the
        // device behind it is released.
        Current.ClearPool();
        // Current may be the copy, so the volume's pool is cleared as well.
        _inPlace.ClearPool();
        await _source.DisposeAsync().ConfigureAwait(false);
        // Disposed only after the copy task has ended, so restore never sees a disposed token.
        _stop.Dispose();
    }
}
