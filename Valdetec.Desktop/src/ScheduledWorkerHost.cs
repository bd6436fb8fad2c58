namespace Valdetec.Desktop;

/// <summary>
/// What a <c>--scheduled-worker</c> start runs. This edition registers no scheduled backups
/// (<see cref="Demo.DemoEdition.ScheduledWorker"/>), and <see cref="Demo.DemoEdition.PrepareProcess"/>
/// ends such a start before it gets here; reaching it anyway ends with 1 and runs nothing.
/// </summary>
internal static class ScheduledWorkerHost
{
    public static Task<int> RunAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Console.Error.WriteLine(Demo.DemoEdition.SchedulesUnavailable);
        return Task.FromResult(1);
    }
}
