using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The notification area icon: the one place the program can be reached without a window.
///
/// Closing the last window would otherwise close the program too, and these are long runs; the
/// icon is what keeps it running, with Open and Exit in its menu.
/// </summary>
public sealed class NotificationAreaIcon : ITrayPresence, IDisposable
{
    public const string ToolTip = "ValdeTec Demo", OpenLabel = "Open Valdetec", ExitLabel = "Exit Valdetec",
        StillRunningTitle = "Valdetec is still running", StillRunningMessage =
            "Find it in the notification area, next to the clock.";

    /// <summary>
    /// What Open and Exit do is fixed at construction; the menu, the icon click and the public
    /// methods all call these delegates.
    /// </summary>
    readonly Action _open, _exit;
    readonly IAttentionNotifier _notifier;

    TrayIcon? _icon;
    bool _saidStillRunning;

    public NotificationAreaIcon(Action open, Action exit, IAttentionNotifier notifier)
    {
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(exit);
        ArgumentNullException.ThrowIfNull(notifier);

        _open = open;
        _exit = exit;
        _notifier = notifier;
    }

    /// <summary>
    /// Puts the icon in the notification area for the main window: Open brings the window back,
    /// Exit asks the window to end the program. Null where the system gave no icon.
    /// </summary>
    public static NotificationAreaIcon? TryInstall(ViewModels.ShellViewModel shell, Func<MainWindow> window)
    {
        ArgumentNullException.ThrowIfNull(shell);
        ArgumentNullException.ThrowIfNull(window);
        if (Application.Current is not { } application)
            return null;

        var tray = new NotificationAreaIcon(
            () =>
            {
                var shown = window();
                shown.Show();
                if (shown.WindowState == WindowState.Minimized)
                    shown.WindowState = WindowState.Normal;
                shown.Activate();
            },
            () => window().RequestExit(),
            NoAttentionNotifier.Instance);
        try
        {
            tray.Show(application, window().Icon!);
            return tray;
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException or PlatformNotSupportedException)
        {
            Serilog.Log.Warning(exception, "The notification area icon is not available; closing the window ends Valdetec.");
            tray.Dispose();
            return null;
        }
    }

    public void Show(Application application, WindowIcon icon)
    {
        ArgumentNullException.ThrowIfNull(application);

        // A second Show keeps the first icon and ignores the new arguments.
        if (_icon is not null)
        {
            return;
        }

        // Open and Exit, with the program's own name beside the icon: without a label a tray
        // icon is a picture and a guess.
        var open = new NativeMenuItem(OpenLabel);
        open.Click += (_, _) => Open();

        var exit = new NativeMenuItem(ExitLabel);
        exit.Click += (_, _) => Exit();

        var menu = new NativeMenu();
        menu.Items.Add(open);

        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(exit);

        var tray = new TrayIcon { Icon = icon, ToolTipText = ToolTip, Menu = menu };
        // A plain click on the icon does the same as the Open item.
        tray.Clicked += (_, _) => Open();

        var trayIcons = new TrayIcons();
        trayIcons.Add(tray);
        // This replaces the application's tray icon set with a set holding only this icon.
        TrayIcon.SetIcons(application, trayIcons);
        // This is assigned last, so if anything above throws, a later Show builds the icon again.
        _icon = tray;
    }

    /// <summary>Open is what the icon's own click means: the window comes back.</summary>
    public void Open() => _open();

    public void Exit() => _exit();

    /// <summary>A first note is enough: <see cref="ToolTip"/> already says what this is, and a
    /// balloon per window closed would nag every time the window is hidden.</summary>
    public void WindowHidden()
    {
        if (_saidStillRunning)
        {
            return;
        }

        // The flag is set before Notify, so the balloon is never repeated for this instance even
        // if Notify throws; nothing resets it.
        _saidStillRunning = true;
        _notifier.Notify(StillRunningTitle, StillRunningMessage, AttentionKind.StillRunning);
    }

    public void Dispose()
    {
        _icon?.Dispose();
        // Clearing the field makes a second Dispose do nothing and lets a later Show create a new
        // icon.
        _icon = null;
    }
}

/// <summary>
/// How far a run has got: not only to draw the bar with, but to print under it — files done
/// out of how many, and the bytes.
/// </summary>
/// <param name="Fraction">Progress from zero to one; null while nothing can be measured yet.</param>
/// <param name="Phase">What is being done with the files.</param>
/// <param name="Detail">What is being dealt with now: the note, the file, the name.</param>
/// <param name="ItemsDone">Files finished.</param>
/// <param name="ItemsTotal">Files there are; zero when nothing is counted.</param>
/// <param name="BytesDone">Bytes behind the files finished.</param>
/// <param name="BytesTotal">And behind all of them.</param>
/// <param name="Waiting">True while a percentage cannot yet be given.</param>
public readonly record struct OperationProgress(
    double? Fraction,
    string? Phase = null,
    string? Detail = null,
    long ItemsDone = 0,
    long ItemsTotal = 0,
    long BytesDone = 0,
    long BytesTotal = 0,
    bool Waiting = false);
