using System.ComponentModel;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Publishes one running operation's wish for the taskbar bar to the shared
/// <see cref="TaskbarProgressAggregator"/>, which combines it with the others.
/// </summary>
internal sealed class OperationTaskbarMirror : IDisposable
{
    private readonly OperationHandle _handle;
    private readonly TaskbarProgressAggregator _aggregator;
    private bool _paused;
    private bool _disposed;

    public OperationTaskbarMirror(OperationHandle handle, ITaskbarProgress taskbar)
    {
        ArgumentNullException.ThrowIfNull(handle);
        _handle = handle;
        _aggregator = TaskbarProgressAggregator.For(taskbar);
        _handle.PropertyChanged += OnHandleChanged;
        _aggregator.Track(this);
    }

    /// <summary>Set while the run waits for the phone to come back.</summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            if (_paused == value)
                return;
            _paused = value;
            Publish();
        }
    }

    /// <summary>The bar this operation would show if it were the only one.</summary>
    public (TaskbarProgressState State, double Fraction) Desired
    {
        get
        {
            var fraction = _handle.Fraction ?? 0;
            if (_paused)
                return (TaskbarProgressState.Paused, fraction);
            if (_handle.IsFailed)
                return (TaskbarProgressState.Error, 1);
            if (_handle.IsFinished)
                return (TaskbarProgressState.None, 0);
            return _handle.Fraction is null || _handle.IsWaiting
                ? (TaskbarProgressState.Indeterminate, 0)
                : (TaskbarProgressState.Normal, fraction);
        }
    }

    public void Publish()
    {
        if (!_disposed)
            _aggregator.Recompute();
    }

    private void OnHandleChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OperationHandle.Fraction) or nameof(OperationHandle.State))
            Publish();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _handle.PropertyChanged -= OnHandleChanged;
        _aggregator.Release(this, _handle.IsFailed);
    }
}
