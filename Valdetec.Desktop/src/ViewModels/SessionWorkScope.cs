using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The work running against one open backup: the leases taken by whatever reads it and the
/// operations it started. Closing cancels them all and completes once the last lease is back;
/// after that nothing new may enter.
/// </summary>
internal sealed class SessionWorkScope
{
    private readonly CancellationTokenSource _closing = new();
    private readonly Lock _gate = new();
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _active;
    private bool _closed;

    /// <summary>Cancelled when the session closes.</summary>
    public CancellationToken CancellationToken => _closing.Token;

    /// <summary>True while a lease or an operation of this session is still out.</summary>
    public bool HasActiveWork
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _active > 0;
        }
    }

    /// <summary>
    /// A lease that keeps the session open until it is disposed, or null once the session is closing.
    /// </summary>
    public IDisposable? TryEnter()
    {
        using (_gate.EnterScope())
        {
            if (_closed)
            {
                return null;
            }

            _active++;
        }

        return new Lease(this);
    }

    /// <summary>
    /// Runs a folder or file picker; what was picked is dropped when the session closed meanwhile.
    /// </summary>
    public async Task<string?> PickFolderAsync(Func<Task<string?>> pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        if (_closing.IsCancellationRequested)
        {
            return null;
        }

        string? picked = await pick().ConfigureAwait(true);
        return _closing.IsCancellationRequested ? null : picked;
    }

    /// <summary>
    /// Starts an operation that holds a lease until its handle is disposed and is cancelled when the
    /// session closes; null once the session is closing.
    /// </summary>
    public OperationHandle? TryStartOperation(IOperationTracker operations, string title, string? detail = null)
    {
        ArgumentNullException.ThrowIfNull(operations);
        IDisposable? lease = TryEnter();
        if (lease is null)
        {
            return null;
        }

        OperationHandle handle = operations.Start(title, detail);
        handle.AttachOwner(_closing.Token);
        _ = handle.Released.ContinueWith(_ => lease.Dispose(), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return handle;
    }

    /// <summary>
    /// Refuses new work, cancels what runs and completes when every lease has been returned.
    /// </summary>
    public Task CloseAsync()
    {
        bool drained;
        using (_gate.EnterScope())
        {
            _closed = true;
            drained = _active == 0;
        }

        _closing.Cancel();
        if (drained)
        {
            _drained.TrySetResult();
        }

        return _drained.Task;
    }

    private void Leave()
    {
        bool drained;
        using (_gate.EnterScope())
        {
            drained = --_active == 0 && _closed;
        }

        if (drained)
        {
            _drained.TrySetResult();
        }
    }

    private sealed class Lease(SessionWorkScope owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Leave();
            }
        }
    }
}
