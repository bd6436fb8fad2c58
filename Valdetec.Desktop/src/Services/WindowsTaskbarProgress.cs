using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Serilog;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The single native progress record for the taskbar button, driven by <c>ITaskbarList3</c>.
/// The bar is shared, so per-operation bars are reconciled by
/// <see cref="TaskbarProgressAggregator"/> rather than each writing their own state.
/// </summary>
public sealed partial class WindowsTaskbarProgress : ITaskbarProgress
{
    private readonly Window _window;
    private ITaskbarList3? _taskbar;
    private bool _unavailable;
    private TaskbarProgressState _state;

    /// <summary>Raised when the window is activated while the error bar shows.</summary>
    internal event EventHandler? ErrorAcknowledged;

    public WindowsTaskbarProgress(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _window = window;
        // Arriving back at the window is the entire acknowledgement: no control to dismiss.
        _window.Activated += (_, _) =>
        {
            // Activation with any other bar showing leaves it untouched.
            if (_state != TaskbarProgressState.Error)
                return;
            // With an aggregator subscribed, it clears the failure and recomputes; otherwise the
            // bar is cleared here.
            if (ErrorAcknowledged is { } acknowledged)
                acknowledged(this, EventArgs.Empty);
            else
                Show(TaskbarProgressState.None);
        };
    }

    public void Show(TaskbarProgressState state, double fraction = 0)
    {
        // After one native failure, every later call is a no-op for this instance.
        if (_unavailable || !OperatingSystem.IsWindows())
            return;

        var handle = WindowHandle.Of(_window);
        // Without an HWND nothing is applied, and _state keeps its previous value.
        if (handle == IntPtr.Zero)
            return;

        try
        {
            // Created on first use; HrInit must run before any other ITaskbarList3 call.
            if (_taskbar is null)
            {
                var taskbar = (ITaskbarList3)new TaskbarListCoClass();
                taskbar.HrInit();
                _taskbar = taskbar;
            }

            // None and any unmapped state remove the bar.
            _taskbar.SetProgressState(handle, state switch
            {
                TaskbarProgressState.Indeterminate => TaskbarFlags.Indeterminate,
                TaskbarProgressState.Normal => TaskbarFlags.Normal,
                TaskbarProgressState.Error => TaskbarFlags.Error,
                TaskbarProgressState.Paused => TaskbarFlags.Paused,
                _ => TaskbarFlags.NoProgress
            });

            // Only these states draw a fill. The bar runs on a 10000 scale, so 0.25 sends 2500 of
            // 10000.
            if (state is TaskbarProgressState.Normal or TaskbarProgressState.Error or TaskbarProgressState.Paused)
                _taskbar.SetProgressValue(handle, (ulong)Math.Round(Math.Clamp(fraction, 0d, 1d) * 10000d), 10000UL);

            // Recorded only after the native calls succeed, so the Activated handler sees the
            // state actually applied.
            _state = state;
        }
        catch (Exception ex)
        {
            // The bar is cosmetic: after the first failure, log once and go quiet rather than
            // throwing from an event handler.
            _unavailable = true;
            Log.Warning(ex, "The taskbar progress overlay is unavailable.");
        }
    }

    /// <summary>
    /// Members must stay in native vtable order, with the inherited ITaskbarList and ITaskbarList2
    /// methods first. Reordering or removing one calls the wrong slot.
    /// </summary>
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, TaskbarFlags flags);
    }

    [Flags]
    private enum TaskbarFlags
    {
        /// <summary>
        /// These values must equal the native TBPF flag values.
        /// </summary>
        NoProgress = 0,
        Indeterminate = 0x1,
        Normal = 0x2,
        Error = 0x4,
        Paused = 0x8
    }
}

internal static class WindowHandle
{
    /// <summary>
    /// The native window handle when the platform exposes an HWND; otherwise <see cref="IntPtr.Zero"/>.
    /// </summary>
    [SuppressMessage("Style", "IDE0046:Convert to conditional expression", Justification = "Clearer as guards returning IntPtr.Zero")]
    public static IntPtr Of(Window window)
    {
        var platform = window.TryGetPlatformHandle();
        // ITaskbarList3 accepts only a real HWND, so any other handle kind is treated as absent.
        if (platform is null || platform.Handle == IntPtr.Zero || !string.Equals(platform.HandleDescriptor, "HWND", StringComparison.Ordinal))
            return IntPtr.Zero;
        return platform.Handle;
    }
}
