using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Valdetec.Desktop;

// The program's settings, demo notes and UI thread are one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valdetec.Tests;

/// <summary>
/// Avalonia's UI thread is one per process: the thread that sets the platform up keeps it. One
/// background thread, started as the test assembly loads, sets up the headless platform and pumps
/// the dispatcher for the whole run, so that the shell's work marshalled to the UI thread runs
/// whichever test thread asks.
/// </summary>
internal static class UiThread
{
    [ModuleInitializer]
    internal static void Start()
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
            ready.Set();
            Dispatcher.UIThread.MainLoop(CancellationToken.None);
        }) { IsBackground = true, Name = "UI" };
        thread.Start();
        ready.Wait();
    }

    /// <summary>Runs a test on the UI thread, where the program runs its view models.</summary>
    public static Task Run(Func<Task> test) => Dispatcher.UIThread.InvokeAsync(test);

    /// <inheritdoc cref="Run(Func{Task})"/>
    public static Task Run(Action test) => Dispatcher.UIThread.InvokeAsync(test).GetTask();
}
