namespace Valdetec.Desktop.Services;

/// <summary>
/// Turns whole-percent progress reports and a running byte count into a smoother fraction
/// for the whole backup.
/// </summary>
/// <remarks>
/// The rate is measured as the bytes that arrived across the last percent step, and only
/// bytes that actually arrive since the current percent move the bar within it.
/// </remarks>
public sealed class BackupFractionSmoother
{
    private int _percent;
    private long _bytesAtPercent;
    private double _bytesPerPercent;

    /// <summary>
    /// The bar's fraction for this instant, or <c>null</c> before the first data point.
    /// Progress within the current percent is capped at ninety-five hundredths of it, so
    /// the bar never reaches the next reported percent on its own.
    /// </summary>
    public double? Smooth(int percent, long bytesReceived)
    {
        // Zero or less gives null but keeps the stored state.
        if (percent <= 0)
        {
            return null;
        }
        if (percent >= 100)
        {
            return 1d;
        }
        // A report at a lower percent moves the base back without measuring a rate, so the earlier
        // rate is kept.
        if (percent != _percent)
        {
            // The rate is only measured when the percentage moves forward, across however
            // many percents one report jumped.
            if (_percent > 0 && percent > _percent)
            {
                // For example, 10% at 1,000,000 bytes followed by 12% at 3,000,000 gives 1,000,000
                // bytes per percent.
                _bytesPerPercent = (double)(bytesReceived - _bytesAtPercent) / (percent - _percent);
            }
            _percent = percent;
            _bytesAtPercent = bytesReceived;
        }
        // Without a measured rate, the average since the start of the backup is used.
        var denominator = _bytesPerPercent > 0 ? _bytesPerPercent : (double)_bytesAtPercent / _percent;
        if (denominator <= 0)
        {
            return _percent / 100.0;
        }
        // Fewer bytes than at the start of the percent give 0. At 5% the bar stops at 0.0595 until
        // 6% is reported.
        var progress = System.Math.Clamp((bytesReceived - _bytesAtPercent) / denominator, 0d, 0.95d);
        return (_percent + progress) / 100.0;
    }

}
