/*
 * Tracks running operations in a list that is only changed on the UI thread and exposed read-only,
 * and drives a 100 ms background DispatcherTimer that pumps and ticks every handle while any
 * handle is running. Start and Remove post their work when called from another thread. TryStart
 * and IsBusy wait for the UI thread, so their answer reflects the list as it is. The timer is
 * created on first use and stops once no handle reports running.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace Valdetec.Desktop.Services;

public sealed class OperationTracker : IOperationTracker
{
    private readonly ObservableCollection<OperationHandle> _operations = [];
    private DispatcherTimer? _timer;

    public OperationTracker()
    {
        // The wrapper views the same collection, so adds and removes show through.
        Operations = new ReadOnlyObservableCollection<OperationHandle>(_operations);
    }

    public ReadOnlyObservableCollection<OperationHandle> Operations { get; }

    /// <summary>How often each running row re-draws itself.</summary>
    /// <remarks>
    /// Ten frames a second.
    /// </remarks>
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(100);

    public OperationHandle Start(string title, string? detail = null)
    {
        var handle = new OperationHandle(this, title) { Detail = detail };
        OnUiThread(() =>
        {
            _operations.Add(handle);
            EnsureTimer();
        });
        // Called off the UI thread, this returns before the posted add runs, so the handle may not
        // be in Operations yet.
        return handle;
    }

    /// <summary>
    /// Returns null when a running operation already holds the key. Keys are compared ordinally.
    /// </summary>
    public OperationHandle? TryStart(string key, string title, string? detail = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        OperationHandle? started = null;
        OnUiThreadBlocking(() =>
        {
            // The check and the add are one step on the UI thread; doing either
            // off-thread would let two callers both pass.
            if (IsBusyCore(key))
                return;

            started = new OperationHandle(this, title) { Detail = detail, Key = key };
            _operations.Add(started);
            EnsureTimer();
        });
        return started;
    }

    public bool IsBusy(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        var busy = false;
        OnUiThreadBlocking(() => busy = IsBusyCore(key));
        return busy;
    }

    /// <summary>
    /// Only running handles count, so a finished handle still in the list does not block its key.
    /// </summary>
    private bool IsBusyCore(string key)
        => _operations.Any(o => o.IsRunning && string.Equals(o.Key, key, StringComparison.Ordinal));

    internal void Remove(OperationHandle handle)
    {
        OnUiThread(() =>
        {
            _operations.Remove(handle);
            if (!_operations.Any(o => o.IsRunning))
                _timer?.Stop();
        });
    }

    /// <summary>Stop the timer when nothing is running any more, then run the caller's
    /// teardown on the UI thread.</summary>
    internal void Retire(OperationHandle handle, Action teardown)
    {
        ArgumentNullException.ThrowIfNull(handle);
        ArgumentNullException.ThrowIfNull(teardown);

        OnUiThread(() =>
        {
            if (!_operations.Any(o => o.IsRunning))
                _timer?.Stop();

            teardown();
        });
    }

    private void EnsureTimer()
    {
        // The timer is made once and reused, and it is started only when it is stopped.
        _timer ??= new DispatcherTimer(Interval, DispatcherPriority.Background, OnTick);
        if (!_timer.IsEnabled)
            _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var anyRunning = false;
        foreach (var operation in _operations)
        {
            operation.Pump();
            operation.TickClock();
            anyRunning |= operation.IsRunning;
        }

        // Once a tick finds nothing running, the timer stops; the next Start or TryStart restarts
        // it through EnsureTimer.
        if (!anyRunning)
            _timer?.Stop();
    }

    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    private static void OnUiThreadBlocking(Action action)
    {
        // Invoke blocks the caller until the action has run, so the locals it sets are filled in
        // on return.
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Invoke(action);
    }
}
