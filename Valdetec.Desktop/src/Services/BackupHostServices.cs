/*
 * Groups the keep-awake, taskbar progress, attention notifier and clock that a backup host is
 * given, so they pass around as one value.
 */
using Avalonia.Threading;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Services;

public sealed record BackupHostServices(
    IKeepAwake KeepAwake,
    ITaskbarProgress Taskbar,
    IAttentionNotifier Notifier,
    TimeProvider Clock)
{
    /// <summary>
    /// Fallback set made of each No* instance, with the real system clock.
    /// </summary>
    public static BackupHostServices None { get; } = new(
        NoKeepAwake.Instance, NoTaskbarProgress.Instance, NoAttentionNotifier.Instance, TimeProvider.System);

    /// Why the machine stayed awake, in the system's words.
    public const string KeepAwakeReason = "Valdetec is backing up your iPhone";
}
