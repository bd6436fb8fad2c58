namespace Valdetec.Core.Catalog;

/// <summary>
/// An <see cref="IBackupCatalog"/> whose totals can still be accumulating in the
/// background — this is what the live (scan-based) catalog relies on. A frozen
/// <c>Mbdb</c> snapshot does not implement it: its totals are known the moment
/// it is constructed.
///
/// React to this via <see cref="Ready"/>; for a snapshot it is already complete.
/// </summary>
public interface IProgressiveBackupCatalog : IBackupCatalog
{
    /// <summary>
    /// True once scan totals are known. While false, totals may change with no
    /// notification.
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// Completes once totals are known — already-completed when <see
    /// cref="IsReady"/> is true.
    /// </summary>
    Task Ready { get; }

    /// <summary>
    /// Completes after <see cref="Ready"/> has completed, whatever its outcome.
    /// </summary>
    Task TotalsReady => Ready.ContinueWith(
        static _ => { }, CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
}
