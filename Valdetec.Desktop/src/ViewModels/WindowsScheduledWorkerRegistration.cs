using System.Diagnostics;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Registers the scheduled-backup worker (this program started with <c>--scheduled-worker</c>) as a Windows task that
/// runs every hour, through the system's schtasks tool.
/// </summary>
internal sealed class WindowsScheduledWorkerRegistration : IScheduledWorkerRegistration
{
    private const string TaskName = "Valdetec scheduled backups";

    public static WindowsScheduledWorkerRegistration Instance { get; } = new();

    private WindowsScheduledWorkerRegistration()
    {
    }

    /// <summary>
    /// /F overwrites an existing task of the same name, so calling this again only refreshes it.
    /// The quotes keep a process path with spaces as one program path.
    /// </summary>
    public Task EnsureAsync(CancellationToken cancellationToken) =>
        RunAsync(["/Create", "/F", "/TN", TaskName, "/SC", "HOURLY",
            "/TR", $"\"{Environment.ProcessPath}\" --scheduled-worker"], cancellationToken);

    public async Task RemoveAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Any non-zero exit from schtasks arrives here as InvalidOperationException and is
            // ignored. Off Windows, the PlatformNotSupportedException still escapes.
            await RunAsync(["/Delete", "/F", "/TN", TaskName], cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            // No task was registered, which is what removing it asks for.
        }
    }

    private static async Task RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Scheduled backups need Windows Task Scheduler.");
        }

        var start = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var argument in arguments)
        {
            // ArgumentList passes each entry as its own argument, so the task name with spaces
            // stays whole.
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException("schtasks could not be started.");
        // Standard error is read to its end before waiting, so a full pipe cannot stall schtasks
        // while this waits for it to exit.
        var error = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(error.Trim());
        }
    }
}
