using Valdetec.Core.Categories;

namespace Valdetec.Core.Sessions;

/// <summary>
/// What opening a backup does while it opens: reading its file list, and
/// reading or building the index of file data.
/// </summary>
/// <remarks>
/// Owned here so that a window can say how far along each is while it happens,
/// and so that whatever outlives the open can be abandoned.
/// </remarks>
public sealed class SessionPreparation
{
    /// <summary>
    /// The closest together two announcements may come, for the same reason
    /// <see cref="BackupReadActivity"/> has one.
    /// </summary>
    private const long MinimumAnnounceIntervalMs = 60;

    private readonly Lock _gate = new();
    /// <summary>
    /// Continuations run asynchronously, so completing or failing the file list doesn't run
    /// waiters' code inside CompleteFileList or FailFileList before the announcement.
    /// </summary>
    private readonly TaskCompletionSource _fileList = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// There is one slot per part. Begin overwrites a slot, and End clears only the slot still
    /// holding its step.
    /// </summary>
    private Step? _fileListStep;
    private Step? _indexStep;
    private Action? _stop;
    private bool _abandoned;
    private long _lastAnnounced;

    /// <summary>A preparation with nothing in it, for the sessions that did no reading while opening.</summary>
    public static SessionPreparation Finished()
    {
        var preparation = new SessionPreparation();
        preparation.CompleteFileList();
        return preparation;
    }

    /// <summary>Completes once the file list has been read.</summary>
    public Task FileListReady => _fileList.Task;

    /// <summary>Whether the file list is still being read.</summary>
    public bool IsFileListPending => !_fileList.Task.IsCompleted;

    /// <summary>The file list being read, while it is.</summary>
    public BackupReadStep? FileList
    {
        get
        {
            lock (_gate) return _fileListStep?.Snapshot;
        }
    }

    /// <summary>The index being read, while it is.</summary>
    public BackupReadStep? FileIndex
    {
        get
        {
            lock (_gate) return _indexStep?.Snapshot;
        }
    }

    /// <summary>Whether the index is being written as well as read.</summary>
    public bool IsIndexBeingBuilt
    {
        get
        {
            lock (_gate)
                return _indexStep is { IsBuild: true };
        }
    }

    /// <summary>
    /// Reports that a step started, finished, or moved forward, so that every
    /// client may redraw.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Starts a step, under the part of opening it belongs to, and returns the
    /// progress reporter that ends it when disposed.
    /// </summary>
    /// <remarks>
    /// Like <see cref="BackupReadActivity.Begin"/>, but only one step is kept
    /// for the file list and one for everything else: a new one replaces the
    /// one before it.
    /// </remarks>
    public IBackupReadStep Begin(
        PreparationPart part, string description, long total = 0, bool isBytes = false, bool isBuild = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(description);
        var step = new Step(this, new BackupReadStep(description, Done: 0, Math.Max(0, total), isBytes), isBuild);
        lock (_gate)
        {
            // Any part other than FileList takes the index slot. A step replaced here can still
            // report, but its Dispose no longer finds it and announces nothing.
            if (part == PreparationPart.FileList)
                _fileListStep = step;
            else
                _indexStep = step;
        }
        Announce(force: true);
        return step;
    }

    /// <summary>
    /// Adds <paramref name="stop"/> to what <see cref="Abandon"/> calls, or
    /// calls it at once if the preparation has already been abandoned.
    /// </summary>
    public void WhenAbandoned(Action stop)
    {
        ArgumentNullException.ThrowIfNull(stop);
        // Checking _abandoned and adding under one lock means a handler is either kept for Abandon
        // or run here, never lost.
        lock (_gate)
        {
            if (!_abandoned)
            {
                _stop += stop;
                return;
            }
        }
        // Runs outside the lock, like the handlers in Abandon.
        stop();
    }

    /// <summary>Calls, once, every handler added through <see cref="WhenAbandoned"/>.</summary>
    public void Abandon()
    {
        Action? stop;
        lock (_gate)
        {
            if (_abandoned)
                return;
            _abandoned = true;
            // The handlers are taken and cleared under the lock and called after it, so each runs
            // once and none runs while the lock is held.
            stop = _stop;
            _stop = null;
        }
        stop?.Invoke();
    }

    /// <summary>Marks the file list as read, which releases whatever was waiting on it.</summary>
    public void CompleteFileList()
    {
        // Only the first completion announces. Later calls, and calls after FailFileList, do
        // nothing.
        if (_fileList.TrySetResult())
            Announce(force: true);
    }

    /// <summary>
    /// Stops the file list's waiters because it is never going to be read,
    /// as cancelled when <paramref name="reason"/> is a cancellation and as
    /// failed otherwise.
    /// </summary>
    /// <remarks>
    /// The failure is observed, and only when this call is the one that stops
    /// the file list.
    /// </remarks>
    public void FailFileList(Exception reason)
    {
        ArgumentNullException.ThrowIfNull(reason);
        var stopped = reason is OperationCanceledException
            ? _fileList.TrySetCanceled()
            : _fileList.TrySetException(reason);
        if (stopped)
        {
            // Reading Exception marks a failure as observed, so it isn't reported as unobserved
            // when nothing awaits FileListReady. For a cancellation it is null.
            _ = _fileList.Task.Exception;
            Announce(force: true);
        }
    }

    private void Advance(Step step, long done)
    {
        lock (_gate) step.Snapshot = step.Snapshot with { Done = Math.Max(0, done) };
        Announce(force: false);
    }

    private void End(Step step)
    {
        lock (_gate)
        {
            // Compared by reference, so a replaced or twice-disposed step leaves the current slot
            // alone.
            if (ReferenceEquals(_fileListStep, step))
                _fileListStep = null;
            else if (ReferenceEquals(_indexStep, step))
                _indexStep = null;
            else
                return;
        }
        Announce(force: true);
    }

    private void Announce(bool force)
    {
        var now = Environment.TickCount64;
        if (!force && now - Interlocked.Read(ref _lastAnnounced) < MinimumAnnounceIntervalMs)
            return;
        Interlocked.Exchange(ref _lastAnnounced, now);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public override string ToString() => FileList?.Description ?? FileIndex?.Description
        ?? (IsFileListPending ? "getting ready" : "ready");

    private sealed class Step(SessionPreparation owner, BackupReadStep snapshot, bool isBuild) : IBackupReadStep
    {
        public BackupReadStep Snapshot { get; set; } = snapshot;
        public bool IsBuild { get; } = isBuild;

        public void Report(long done) => owner.Advance(this, done);
        public void Dispose() => owner.End(this);
    }
}
