/*
 * Sets the taskbar progress state, with the fraction defaulting to zero.
 */
namespace Valdetec.Desktop.Services;

public interface ITaskbarProgress
{
    void Show(TaskbarProgressState state, double fraction = 0);
}

public enum TaskbarProgressState
{
    None,
    Indeterminate,
    Normal,
    Error,
    Paused,
}
