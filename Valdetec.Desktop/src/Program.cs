/*
 * Entry point that prepares the process, picks a data root, and then either runs the scheduled
 * worker or starts the desktop UI as the primary instance. A later launch signals the primary and
 * exits with 0.
 */
using System;
using System.Threading;
using Avalonia;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Desktop;

internal static class Program
{
    internal static SingleInstance? Instance { get; private set; }

    internal static LegacyFolderMove? LegacyFolderMove { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        StartupTimeline.MarkMain();
        if (!DemoEdition.PrepareProcess(args))
        {
            return 1;
        }

        var rootOverride = Environment.GetEnvironmentVariable("VALDETEC_DATA_ROOT");
        var dataRoot = string.IsNullOrEmpty(rootOverride)
            ? AppDataPaths.PortableRoot
            : rootOverride;
        // Null only when the environment override is unset or empty and no portable root exists.
        if (dataRoot is null)
        {
            LegacyFolderMove = AppDataPaths.MoveLegacyFolder();
        }

        // The worker returns before the instance lock is acquired.
        if (Array.Exists(args, arg =>
            string.Equals(arg, "--scheduled-worker", StringComparison.Ordinal)))
        {
            return ScheduledWorkerHost.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        var instanceResult = SingleInstance.Acquire(dataRoot);
        // Disposed when Main returns, after the desktop lifetime ends.
        using var instance = instanceResult;
        if (!instanceResult.IsPrimary)
        {
            instanceResult.SignalPrimary();
            return 0;
        }

        Instance = instanceResult;
        AppIdentity.ApplyToProcess();

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
