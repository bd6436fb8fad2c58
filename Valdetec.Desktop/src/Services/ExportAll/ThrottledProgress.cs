using Valdetec.Core.Categories;

namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// Reports a category's progress as it writes, so a long export shows a counter instead of
/// one static line for the whole pass. A category counts its records up front and advances
/// once per record written.
///
/// Reports are throttled to at most four per second, and the final report always lands.
/// </summary>
internal sealed class ThrottledProgress
{
    private readonly IProgress<OperationProgress>? _progress;
    private readonly long _total;
    private readonly string? _phase;
    private readonly object _gate = new();
    private long _done;
    private long _lastReport;

    public ThrottledProgress(IProgress<OperationProgress>? progress, long total, string? phase = null)
    {
        _progress = progress;
        _total = total;
        _phase = phase;
    }

    /// <summary>One record written; <paramref name="current"/> is the item the reader can recognize it by.</summary>
    public void Advance(string? current)
    {
        // The counter is atomic. The lock only guards the time of the last report.
        var done = Interlocked.Increment(ref _done);
        var now = Environment.TickCount64;
        lock (_gate)
        {
            // The last record always reports. Others wait 250 ms after the previous report, giving
            // at most four per second.
            if (done != _total && now - _lastReport < 250)
                return;
            _lastReport = now;
        }
        // The fraction is null when the total is zero, and clamped in case more records advance
        // than were counted.
        _progress?.Report(new OperationProgress(_total <= 0 ? null : Math.Clamp((double)done / _total, 0, 1), _phase, current, done, _total, 0, 0, false));
    }
}
