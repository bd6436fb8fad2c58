using System.Runtime.CompilerServices;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Reconciles the concurrent per-operation taskbar bars into the single bar a
/// native OS allows. Each running operation owns an <see cref="OperationTaskbarMirror"/> that
/// publishes its desired bar; this type applies the aggregation rule to them: a paused operation
/// shows as the paused bar, otherwise any failure shows as the error bar, determinate progress
/// otherwise the least-complete determinate operation (so the bar never claims more than its
/// slowest contributor), and the indeterminate bar only when nothing is determinate. Changes are
/// no-ops when the combined state is unchanged.
/// </summary>
internal sealed class TaskbarProgressAggregator
{
    private readonly ITaskbarProgress _taskbar;
    private readonly Lock _gate = new();
    private readonly List<OperationTaskbarMirror> _live = [];
    private bool _failed;
    /// <summary>
    /// The -1 sentinels match no real state or permille, so the first Recompute always reaches the
    /// native bar.
    /// </summary>
    private TaskbarProgressState _shownState = (TaskbarProgressState)(-1);
    private int _shownPermille = -1;

    /// <summary>
    /// Keyed weakly by the bar, so an aggregator lives only as long as its ITaskbarProgress and
    /// never keeps it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ITaskbarProgress, TaskbarProgressAggregator> Shared = new();

    private TaskbarProgressAggregator(ITaskbarProgress taskbar)
    {
        _taskbar = taskbar;
        // Only the Windows bar raises acknowledgement; with any other bar a failure clears only
        // through Track or ClearFailure.
        if (taskbar is WindowsTaskbarProgress windows)
            windows.ErrorAcknowledged += (_, _) => ClearFailure();
    }

    /// <summary>One shared aggregator per native bar: two windows over one bar would otherwise race.</summary>
    public static TaskbarProgressAggregator For(ITaskbarProgress taskbar)
    {
        ArgumentNullException.ThrowIfNull(taskbar);
        return Shared.GetValue(taskbar, owner => new TaskbarProgressAggregator(owner));
    }

    public void Track(OperationTaskbarMirror mirror)
    {
        using (_gate.EnterScope())
        {
            // Beginning an operation rearms the bar, so a stale failure from the previous one cannot
            // mark every later run.
            _failed = false;
            _live.Add(mirror);
        }

        Recompute();
    }

    /// <summary>A mirror is released exactly once, when its operation leaves the running set.</summary>
    public void Release(OperationTaskbarMirror mirror, bool failed)
    {
        using (_gate.EnterScope())
        {
            _live.Remove(mirror);
            // OR-ing keeps an earlier failure when a later operation ends cleanly.
            _failed |= failed;
        }

        Recompute();
    }

    /// <summary>The window the user is back in has acknowledged the error.</summary>
    public void ClearFailure()
    {
        using (_gate.EnterScope())
        {
            _failed = false;
        }

        Recompute();
    }

    /// <summary>Shared with <see cref="OperationTaskbarMirror.Publish"/> and the state change notifications.</summary>
    public void Recompute()
    {
        TaskbarProgressState state;
        double fraction;
        using (_gate.EnterScope())
        {
            (state, fraction) = Combine();

            // Quantize before applying so that tiny changes do not flicker the bar,
            // and skip the update when the combined state is unchanged.
            int permille = (int)Math.Round(Math.Clamp(fraction, 0d, 1d) * 1000);
            if (state == _shownState && permille == _shownPermille)
                return;
            _shownState = state;
            _shownPermille = permille;
            // Show the quantized value so the bar matches the cached permille, e.g. 0.4996 becomes
            // 500 and shows as 0.5.
            fraction = permille / 1000d;
        }

        _taskbar.Show(state, fraction);
    }

    private (TaskbarProgressState State, double Fraction) Combine()
    {
        var desired = _live.Select(mirror => mirror.Desired).ToList();

        // With several paused operations, the first tracked one supplies the fraction.
        var paused = desired.Where(w => w.State == TaskbarProgressState.Paused).Select(w => (double?)w.Fraction).FirstOrDefault();
        if (paused is { } pausedFraction)
            return (TaskbarProgressState.Paused, pausedFraction);

        if (_failed || desired.Any(w => w.State == TaskbarProgressState.Error))
            return (TaskbarProgressState.Error, 1);

        // Min over an empty sequence of nullable doubles yields null rather than throwing, so no
        // Normal operation falls through.
        var determinate = desired.Where(w => w.State == TaskbarProgressState.Normal).Select(w => (double?)w.Fraction).Min();
        if (determinate is { } minimum)
            return (TaskbarProgressState.Normal, minimum);

        // An empty running set clears the bar.
        return desired.Any(w => w.State == TaskbarProgressState.Indeterminate)
            ? (TaskbarProgressState.Indeterminate, 0)
            : (TaskbarProgressState.None, 0);
    }
}
