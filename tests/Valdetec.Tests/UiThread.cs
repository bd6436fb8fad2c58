using System.Runtime.CompilerServices;
using Avalonia.Headless;
using Valdetec.Desktop;

// The program's settings, demo notes and UI thread are one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valdetec.Tests;

/// <summary>
/// Avalonia's UI thread is one per process: the first thread that touches it keeps it. One headless
/// session, started as the test assembly loads, owns it and keeps pumping it for every test, so that
/// the shell's work marshalled to the UI thread runs whichever test thread asks.
/// </summary>
internal static class UiThread
{
    private static HeadlessUnitTestSession? _session;

    [ModuleInitializer]
    internal static void Start()
    {
        _session = HeadlessUnitTestSession.StartNew(typeof(App));
        _ = _session.Dispatch(() => new TaskCompletionSource<int>().Task, CancellationToken.None);
    }
}
