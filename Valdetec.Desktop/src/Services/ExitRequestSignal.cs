using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Serilog;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Listens for setup's signal to this process: exit unconditionally.
/// </summary>
internal sealed class ExitRequestSignal : IDisposable
{
    private readonly EventWaitHandle _signal;
    private readonly RegisteredWaitHandle _registration;

    private ExitRequestSignal(EventWaitHandle signal, Action requested)
    {
        _signal = signal;
        // The pool wait is OS-backed, so no thread is held while the window stays open.
        _registration = ThreadPool.RegisterWaitForSingleObject(
            signal,
            static (state, _) => ((Action)state!)(),
            state: requested,
            millisecondsTimeOutInterval: Timeout.Infinite,
            executeOnlyOnce: false);
    }

    /// <summary>Local\ is one per Windows logon session.</summary>
    internal static string NameFor(int processId) =>
        string.Create(CultureInfo.InvariantCulture, $"Local\\Valdetec.Exit.{processId}");

    /// <summary>The signal this window listens on, or null when Windows refused the name;
    /// the session stays usable.</summary>
    public static ExitRequestSignal? Listen(Action requested) =>
        Listen(Environment.ProcessId, requested);

    /// <summary>Test seam: a child opens another process's signal exactly as this one's does.</summary>
    internal static ExitRequestSignal? Listen(int processId, Action requested)
    {
        ArgumentNullException.ThrowIfNull(requested);

        try
        {
            // This opens the event if it already exists, otherwise it creates it. AutoReset clears
            // the event as one wait is released, so each signal runs requested once.
            var signal = new EventWaitHandle(
                initialState: false, EventResetMode.AutoReset, NameFor(processId));
            return new ExitRequestSignal(signal, requested);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException
                or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
        {
            Log.Warning(exception, "Valdetec could not listen for setup's request to exit.");
            return null;
        }
    }

    public void Dispose()
    {
        // Unregistered before the handle is closed, so the pool never waits on a disposed handle.
        // A callback already running may still finish after Dispose returns.
        _registration.Unregister(null);
        _signal.Dispose();
    }
}
