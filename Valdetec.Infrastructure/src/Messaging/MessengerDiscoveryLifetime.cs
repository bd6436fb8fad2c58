/*
 * Runs discovery operations on the thread pool under one shared cancellation source and keeps
 * every started task in a list. DisposeAsync marks the lifetime as stopping, cancels the shared
 * token, then waits for every recorded task to finish without rethrowing its faults, and only then
 * disposes the source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Owns every cooperative discovery operation started by the public adapter
/// set. Disposal does not complete until that work has acknowledged
/// cancellation or failed.
/// </summary>
internal sealed class MessengerDiscoveryLifetime : IAsyncDisposable
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancellation = new();
    private readonly List<Task> _work = [];
    private bool _stopping;
    private Task? _disposeTask;

    public Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> operation)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_stopping, this);
            var task = Task.Run(async () =>
            {
                // The task is always scheduled, so work that starts after cancellation ends here
                // as a canceled task and never calls the operation.
                _cancellation.Token.ThrowIfCancellationRequested();
                return await operation(_cancellation.Token).ConfigureAwait(false);
            }, CancellationToken.None);
            _work.Add(task);
            return task;
        }
    }

    public void ThrowIfStopping()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_stopping, this);
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Reusing the first stop task makes repeated or concurrent disposal wait on the same
            // shutdown.
            _disposeTask ??= StopAsync();
            return new(_disposeTask);
        }
    }

    private async Task StopAsync()
    {
        // Set synchronously while the caller still holds the lock, so a later RunAsync throws and
        // cannot add to the list being awaited.
        _stopping = true;
        try
        {
            await _cancellation.CancelAsync().ConfigureAwait(false);
        }
        finally
        {
            // Returning the exception from the continuation observes faults and cancellations, so
            // waiting here never throws.
            await Task.WhenAll(_work).ContinueWith(
                task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default).ConfigureAwait(false);
            _cancellation.Dispose();
        }
    }
}
