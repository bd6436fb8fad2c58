/*
 * Starts asynchronous work on the thread pool, handing one cancellation token to both the
 * scheduler and the work.
 */
namespace Valdetec.Desktop.Services;

public static class CatalogTask
{
    public static Task<T> Run<T>(
        Func<CancellationToken, Task<T>> work,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(work);
        // A token cancelled before scheduling makes the returned task cancelled without calling
        // work.
        return Task.Run(() => work(cancellationToken), cancellationToken);
    }

    public static Task Run(
        Func<CancellationToken, Task> work,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Task.Run(() => work(cancellationToken), cancellationToken);
    }
}
