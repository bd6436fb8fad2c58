namespace Valdetec.Desktop.Services;

/// <summary>Average byte throughput over a short trailing window.</summary>
/// <remarks>
/// A different measure from <see cref="EtaEstimator"/>: this one keeps its own samples,
/// so the ETA's minimum-span rule cannot silence the throughput reading.
/// </remarks>
internal sealed class RateEstimator
{
    private const int Window = 24;

    /// <summary>A rate is an average, so it stays readable over a shorter span than the
    /// ETA does.</summary>
    private const double MinimumSpan = 1000;

    private const long SampleSpacing = 1000; // ms

    private readonly Func<long> _clock;
    private readonly (long At, long Bytes)[] _samples = new (long, long)[Window];
    private int _count;
    private int _next;
    private long _lastRecorded;

    public RateEstimator(Func<long>? clock = null)
        => _clock = clock ?? (() => Environment.TickCount64);

    public void Reset()
    {
        _count = 0;
        _next = 0;
    }

    public double? Estimate(long bytesDone)
    {
        // Zero bytes records no sample, so the baseline starts at the first nonzero count.
        if (bytesDone <= 0)
            return null;

        var now = _clock();
        // The first call always records. Later calls record at most once a second.
        if (_count == 0 || now - _lastRecorded >= SampleSpacing)
        {
            _samples[_next] = (now, bytesDone);
            _next = (_next + 1) % Window;
            _count = Math.Min(_count + 1, Window);
            _lastRecorded = now;
        }

        // Before the ring fills, slot 0 is the oldest. Afterwards, the slot at _next is.
        var oldest = _count < Window ? 0 : _next;
        var (time, startBytes) = _samples[oldest];
        var elapsed = now - time;
        var gained = bytesDone - startBytes;
        // 4,000,000 bytes gained over 2000 ms gives 2,000,000 bytes a second. A flat or shrinking
        // count gives null.
        return elapsed >= MinimumSpan && gained > 0
            ? gained * 1000.0 / elapsed
            : null;
    }
}
