using System.Runtime.CompilerServices;
using Avalonia.Headless;
using Valdetec.Desktop;

namespace Valdetec.Tests;

/// <summary>
/// Avalonia's UI thread is one per process: the first thread that touches it keeps it. One headless
/// session, started as the test assembly loads, owns and pumps it for every test, so that the shell's
/// work marshalled to the UI thread runs whichever test thread asks.
/// </summary>
internal static class UiThread
{
    public static HeadlessUnitTestSession Session { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start() => Session = HeadlessUnitTestSession.StartNew(typeof(App));
}
