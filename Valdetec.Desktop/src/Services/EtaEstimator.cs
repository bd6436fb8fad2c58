namespace Valdetec.Desktop.Services;

/// <summary>A short ETA is a lie, so the estimate stays quiet until the
/// averaging window is long enough to trust.</summary>
/// <remarks>
/// Works over a completed fraction rather than a byte count, so any progress source that
/// reports a fraction can drive it.
/// </remarks>
internal sealed class EtaEstimator
{
    /// <summary>
    /// With one sample a second, 24 slots cover a trailing window of about 23 seconds.
    /// </summary>
    private const int Window = 24;

    /// <summary>The minimum time span between the oldest sample on file and now before an
    /// estimate is given.</summary>
    private const double MinimumSpan = 1500;

    private const long SampleSpacing = 1000; // ms

    private readonly Func<long> _clock;
    private readonly (long At, double Fraction)[] _samples = new (long, double)[Window];
    private int _count;
    private int _next;
    private long _lastRecorded;

    public EtaEstimator(Func<long>? clock = null)
        => _clock = clock ?? (() => Environment.TickCount64);

    public void Reset()
    {
        // Zeroing the count is enough. The next Estimate then records a sample whatever
        // _lastRecorded holds.
        _count = 0;
        _next = 0;
    }

    public TimeSpan? Estimate(double? fraction)
    {
        if (fraction is not { } done || done <= 0 || done >= 1)
            return null;

        var now = _clock();
        // The first call always records a sample. After that, at most one sample a second is kept,
        // so frequent calls cannot crowd the window.
        if (_count == 0 || now - _lastRecorded >= SampleSpacing)
        {
            _samples[_next] = (now, done);
            _next = (_next + 1) % Window;
            _count = Math.Min(_count + 1, Window);
            _lastRecorded = now;
        }

        // Until the ring fills, slot 0 is the oldest. After that, the oldest is the slot _next is
        // about to overwrite.
        var oldest = _count < Window ? 0 : _next;
        var (time, startedAt) = _samples[oldest];
        var elapsed = now - time;
        var gained = done - startedAt;
        if (elapsed < MinimumSpan || gained <= 0)
            return null;

        // Started at 0.3, now 0.5, 10000 ms later gives 50000 ms per whole. The remaining 0.5 then
        // takes 25000 ms.
        var remaining = (1 - done) * (elapsed / gained);
        // One week is as far ahead as the estimate is worth reading.
        return remaining is > 0 and < 7 * 24 * 3600_000
            ? TimeSpan.FromMilliseconds(remaining)
            : null;
    }
}
