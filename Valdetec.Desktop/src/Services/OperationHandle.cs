using System.Globalization;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdetec.Desktop.Services;

/// <summary>
/// One running task as it appears in the overlay. The running code reports
/// through <see cref="Report(OperationProgress)"/>; reports are collapsed so at most one is pending
/// and the UI catches up once per frame instead of falling behind the producer.
/// </summary>
public sealed partial class OperationHandle : ObservableObject, IDisposable
{
    private readonly OperationTracker _tracker;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly Lock _gate = new();
    private readonly EtaEstimator _eta = new();
    private readonly RateEstimator _rate = new();
    /// <summary>
    /// Continuations run asynchronously, so awaiters of Released do not run inline inside Dispose.
    /// </summary>
    private readonly TaskCompletionSource _released =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// TickCount64 is monotonic, so wall-clock changes do not disturb Elapsed.
    /// </summary>
    private readonly long _startedTicks = Environment.TickCount64;
    /// <summary>
    /// -1 means still running.
    /// </summary>
    private long _finishedTicks = -1;

    private OperationProgress _pending;
    private bool _hasPending;
    private bool _disposed;
    private string? _terminalPhase;
    private CancellationTokenRegistration _ownerCancellation;
    /// <summary>
    /// Starts at 0, so the first tick raises at once.
    /// </summary>
    private long _lastElapsedRaise;

    /// <summary>Resolves once the handle has been disposed.</summary>
    internal Task Released => _released.Task;

    /// <summary>
    /// Unlike Cancel, this ignores IsStoppable: an owner's cancellation always reaches the token.
    /// If the owner token is already cancelled, Register runs the callback at once on the calling
    /// thread.
    /// </summary>
    internal void AttachOwner(CancellationToken cancellationToken) => _ownerCancellation =
        cancellationToken.Register(() =>
        {
            using var _ = _gate.EnterScope();
            if (_disposed)
            {
                return;
            }
            // A task that has already ended keeps its outcome; only its token is cancelled.
            if (!IsFinished)
            {
                State = OperationState.Cancelling;
            }
            _cancellation.Cancel();
        });

    [ObservableProperty]
    public partial string Title { get; set; }

    /// <summary>The name of the step on screen now.</summary>
    [ObservableProperty]
    public partial string? Phase { get; set; }

    /// <summary>A second, quieter line under the phase — an item name, a count, most recent error.</summary>
    [ObservableProperty]
    public partial string? Detail { get; set; }

    /// <summary>Null is unknown, not 0 — a task that cannot say how far through it is shows
    /// a moving bar.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PercentText))]
    public partial double? Fraction { get; set; }

    [ObservableProperty]
    public partial bool IsIndeterminate { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RemainingText), nameof(ShowEstimating))]
    public partial TimeSpan? Remaining { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountsText))]
    public partial long ItemsDone { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountsText))]
    public partial long ItemsTotal { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountsText))]
    public partial long BytesDone { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountsText))]
    public partial long BytesTotal { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRunning), nameof(IsFinished), nameof(IsCancelling), nameof(IsWaiting),
        nameof(ShowCounts), nameof(ShowEstimating), nameof(CanStop), nameof(PercentText),
        nameof(IsCompleted), nameof(IsCancelled), nameof(IsFailed), nameof(OutcomeText))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand), nameof(DismissCommand))]
    public partial OperationState State { get; set; } = OperationState.Running;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStop))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    public partial bool IsStoppable { get; set; } = true;

    /// <summary>
    /// Whether the operation can actually be stopped — still running and able to observe its token.
    /// Stop must never sit enabled while a cancel would not take effect.
    /// </summary>
    public bool CanStop => IsRunning && IsStoppable;

    /// <summary>The closing line under the row — a summary, or the message on a failure.</summary>
    [ObservableProperty]
    public partial string? Summary { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RateText))]
    public partial double? BytesPerSecond { get; set; }

    public string Key { get; internal init; }

    public CancellationToken CancellationToken => _cancellation.Token;

    public bool IsRunning => State is OperationState.Running or OperationState.Cancelling or OperationState.Waiting;
    public bool IsFinished => !IsRunning;
    public bool IsCancelling => State == OperationState.Cancelling;
    public bool IsWaiting => State == OperationState.Waiting;
    public bool IsCompleted => State == OperationState.Completed;
    public bool IsCancelled => State == OperationState.Cancelled;
    public bool IsFailed => State == OperationState.Failed;

    public string? OutcomeText => State switch
    {
        OperationState.Completed => "Done",
        OperationState.Cancelled => "Stopped",
        OperationState.Failed => "Didn't finish",
        _ => null
    };

    /// <summary>Counts show only while the run is working, not while it waits.</summary>
    public bool ShowCounts => IsRunning && !IsWaiting;

    /// <summary>True while a running task has not produced an estimate yet.</summary>
    public bool ShowEstimating => State is OperationState.Running && Remaining is null;

    public TimeSpan Elapsed =>
        TimeSpan.FromMilliseconds((_finishedTicks >= 0 ? _finishedTicks : Environment.TickCount64) - _startedTicks);

    public string ElapsedText => SizeFormat.Duration(Elapsed);

    /// <summary>
    /// 0.456 shows as "46%". No percentage is shown once finished.
    /// </summary>
    public string? PercentText => IsRunning && Fraction is { } fraction
        ? (fraction * 100).ToString("0", CultureInfo.CurrentCulture) + "%"
        : null;

    public string? CountsText
    {
        get
        {
            // A total of 0 means unknown, so only the done count shows. Items and bytes are joined
            // with " · ", and either is dropped when it has nothing to show.
            string? items = ItemsTotal > 0
                ? string.Create(CultureInfo.CurrentCulture, $"{ItemsDone:N0} of {ItemsTotal:N0} files")
                : ItemsDone > 0 ? SizeFormat.Count(ItemsDone, "file") : null;
            string? bytes = BytesTotal > 0
                ? SizeFormat.Bytes(BytesDone) + " of " + SizeFormat.Bytes(BytesTotal)
                : BytesDone > 0 ? SizeFormat.Bytes(BytesDone) : null;
            return items is null ? bytes : bytes is null ? items : items + " · " + bytes;
        }
    }

    /// <summary>
    /// The rate is rounded to whole bytes; zero or no rate shows nothing.
    /// </summary>
    public string? RateText => BytesPerSecond is { } rate && rate > 0
        ? SizeFormat.Bytes((long)Math.Round(rate)) + "/s"
        : null;

    /// <summary>
    /// 3 s gives "almost done", 45 s "about 45 seconds left", 89.6 min rounds to "about 90 minutes
    /// left", and 150 min gives "about 2.5 hours left".
    /// </summary>
    public string? RemainingText => Remaining is not { } remaining ? null
        : remaining.TotalSeconds < 5 ? "almost done"
        : remaining.TotalMinutes < 1 ? string.Create(CultureInfo.CurrentCulture, $"about {remaining.Seconds} seconds left")
        : remaining.TotalMinutes < 90 ? MinutesLeft((int)Math.Round(remaining.TotalMinutes))
        : remaining.TotalHours < 24 ? string.Create(CultureInfo.CurrentCulture, $"about {remaining.TotalHours:0.#} hours left")
        : "more than a day left";

    internal static string MinutesLeft(int minutes) => minutes <= 1
        ? "about a minute left"
        : string.Create(CultureInfo.CurrentCulture, $"about {minutes} minutes left");

    internal OperationHandle(OperationTracker tracker, string title)
    {
        _tracker = tracker;
        Title = title;
    }

    /// <summary>Record progress. Safe to call as often as the loop likes — only the newest is kept.</summary>
    public void Report(OperationProgress progress)
    {
        using (_gate.EnterScope())
        {
            _pending = progress;
            _hasPending = true;
        }
    }

    /// <summary>Shorthand for a report that carries only a fraction and a detail line.</summary>
    public void Report(double? fraction, string? detail = null) =>
        Report(new OperationProgress(fraction, null, detail));

    /// <summary>
    /// Move to the next step. Anything the estimators had already measured describes work that has
    /// been replaced, so it is forgotten rather than averaged into the next step's estimate.
    /// </summary>
    public void EnterPhase(string phase, bool waiting = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(phase);
        _eta.Reset();
        _rate.Reset();
        // A waiting step gets a null fraction, shown as a moving bar. Counts restart at zero.
        Report(new OperationProgress(waiting ? null : 0, phase, null, 0, 0, 0, 0, waiting));
    }

    public void Complete(string? summary = null, string? headline = null) =>
        Finish(OperationState.Completed, summary, 1, headline);

    public void Fail(string message, string? headline = null) =>
        Finish(OperationState.Failed, message, null, headline);

    public void ReportCancelled(string? summary = null, string? headline = null) =>
        Finish(OperationState.Cancelled, summary, null, headline);

    [RelayCommand(CanExecute = nameof(CanStop))]
    public void Cancel()
    {
        using var _ = _gate.EnterScope();
        if (_disposed || IsFinished || !IsStoppable)
        {
            return;
        }
        State = OperationState.Cancelling;
        _cancellation.Cancel();
    }

    [RelayCommand(CanExecute = nameof(IsFinished))]
    public void Dismiss()
    {
        IsClosedByUser = true;
        _tracker.Remove(this);
    }

    /// <summary>Whether the user took the row away from the tray.</summary>
    public bool IsClosedByUser { get; private set; }

    /// <summary>
    /// Ends a run the user closed without an outcome of its own: it leaves the tray without a
    /// summary, as if it never ran.
    /// </summary>
    public void Abandon()
    {
        using (_gate.EnterScope())
        {
            if (!IsFinished)
                State = OperationState.Cancelled;
        }
        _tracker.Remove(this);
    }

    /// <summary>
    /// Raise the elapsed-time display once a second. Elapsed time is the only property that moves
    /// between reports.
    /// </summary>
    internal void TickClock()
    {
        if (!IsRunning)
        {
            return;
        }
        long now = Environment.TickCount64;
        if (now - _lastElapsedRaise >= 1000)
        {
            _lastElapsedRaise = now;
            OnPropertyChanged(nameof(Elapsed));
            OnPropertyChanged(nameof(ElapsedText));
        }
    }

    /// <summary>
    /// Fold the newest report into the observable properties.
    /// </summary>
    internal void Pump()
    {
        OperationProgress progress;
        // Copy under the lock, apply outside it, so producers never wait on UI notifications.
        using (_gate.EnterScope())
        {
            if (!_hasPending)
            {
                return;
            }
            progress = _pending;
            _hasPending = false;
        }
        Apply(progress);
    }

    public void Dispose()
    {
        bool forget;
        using (_gate.EnterScope())
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Disposing a handle that never reported an outcome counts as done.
            if (IsRunning)
            {
                State = OperationState.Completed;
            }
            // A plain completion with nothing to say has its row removed at once. A failure, a
            // stop or a summary stays until dismissed.
            forget = State == OperationState.Completed && Summary is null;
        }

        try
        {
            _ownerCancellation.Dispose();
            if (Dispatcher.UIThread.CheckAccess())
            {
                Pump();
            }
            else
            {
                Dispatcher.UIThread.Post(Pump);
            }
            if (forget)
            {
                _tracker.Remove(this);
            }
            // The tracker decides when the token source is disposed, so code still holding
            // CancellationToken is not left with a disposed source.
            _tracker.Retire(this, () => _cancellation.Dispose());
        }
        finally
        {
            // In finally so anything awaiting Released is never left waiting if teardown throws.
            _released.TrySetResult();
        }
    }

    private void Finish(OperationState state, string? summary, double? fraction, string? headline)
    {
        string? lastStep;
        using (_gate.EnterScope())
        {
            // The first outcome wins; any later Complete, Fail or ReportCancelled is ignored.
            if (IsFinished)
            {
                return;
            }
            // Freezes Elapsed at the moment of finishing.
            _finishedTicks = Environment.TickCount64;
            // The headline, if any, becomes the heading the row keeps; the result is the sentence under it.
            _terminalPhase = headline;
            State = state;
            Summary = summary;
            // The step named by a report not yet shown is carried over, and the bar holds where it was
            // unless the outcome gives it a final position.
            lastStep = _hasPending ? _pending.Phase : null;
            // _pending still holds the last report even after a pump, so rewriting it re-applies
            // the last known counts. Complete passes 1 and fills the bar; Fail and ReportCancelled
            // pass null and keep the last fraction. Phase is cleared because a finished Apply
            // takes its heading from _terminalPhase.
            _pending = _pending with { Phase = null, Fraction = fraction ?? _pending.Fraction };
            // Set even when nothing was pending, so Apply runs once more and clears Remaining and
            // BytesPerSecond for the finished row.
            _hasPending = true;
        }

        // Raised on the UI thread: this may run on the task's own thread, and a notification raised
        // there would reach bindings off the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
        {
            RaiseAtEnd();
        }
        else
        {
            Dispatcher.UIThread.Post(RaiseAtEnd);
        }

        void RaiseAtEnd()
        {
            if (lastStep is not null)
            {
                Phase = lastStep;
            }
            Pump();
        }
    }

    private void Apply(OperationProgress progress)
    {
        Fraction = progress.Fraction;
        IsIndeterminate = progress.Fraction is null;
        ItemsDone = progress.ItemsDone;
        ItemsTotal = progress.ItemsTotal;
        BytesDone = progress.BytesDone;
        BytesTotal = progress.BytesTotal;
        // Once the task has ended, nothing still in the pipe can replace its heading.
        if (IsFinished)
        {
            Phase = _terminalPhase ?? Phase;
        }
        else if (progress.Phase is not null)
        {
            Phase = progress.Phase;
        }
        // A report without a detail keeps the previous line, including across EnterPhase.
        if (progress.Detail is not null)
        {
            Detail = progress.Detail;
        }

        // Only Running and Waiting trade places from a report's Waiting flag. Cancelling and the
        // finished states are never undone by a late report.
        if (State is OperationState.Running or OperationState.Waiting)
        {
            State = progress.Waiting ? OperationState.Waiting : OperationState.Running;
        }
        // The estimators see only the reports that get pumped; collapsed ones are never averaged
        // in.
        Remaining = IsFinished ? null : _eta.Estimate(progress.Fraction);
        BytesPerSecond = IsFinished ? null : _rate.Estimate(progress.BytesDone);
    }
}
