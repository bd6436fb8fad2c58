namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The system task that starts Valdetec's scheduled-backup worker while no window is open.
/// </summary>
public interface IScheduledWorkerRegistration
{
    /// <summary>Registers the task, or leaves an existing registration as it is.</summary>
    Task EnsureAsync(CancellationToken cancellationToken);

    /// <summary>Removes the task; nothing happens when there is none.</summary>
    Task RemoveAsync(CancellationToken cancellationToken);
}

/// <summary>Where no background task is registered (a portable copy, the demo): both calls do nothing.</summary>
public sealed class NoScheduledWorkerRegistration : IScheduledWorkerRegistration
{
    public static NoScheduledWorkerRegistration Instance { get; } = new();

    private NoScheduledWorkerRegistration()
    {
    }

    public Task EnsureAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task RemoveAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
