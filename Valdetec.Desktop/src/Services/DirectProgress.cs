namespace Valdetec.Desktop.Services;

/// <summary>
/// An <see cref="IProgress{T}"/> that runs its consumer inline rather than through a
/// dispatcher.
/// </summary>
/// <remarks>
/// <see cref="Progress{T}"/> captures the synchronization context at construction and posts
/// every report to it. Where there isn't one, the report lands on the thread pool and
/// code right after the call races it.
/// </remarks>
public sealed class DirectProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// A null consumer is rejected here, so Report needs no check.
    /// </summary>
    private readonly Action<T> _report = report ?? throw new ArgumentNullException(nameof(report));

    /// <summary>
    /// This runs on the reporting thread before Report returns. A consumer that touches the UI has
    /// to marshal itself.
    /// </summary>
    public void Report(T value) => _report(value);
}
