namespace Valdetec.Desktop.Services;

/// <summary>Where there is no taskbar button to draw on: the bar is not shown.</summary>
public sealed class NoTaskbarProgress : ITaskbarProgress
{
    public static NoTaskbarProgress Instance { get; } = new();

    private NoTaskbarProgress()
    {
    }

    public void Show(TaskbarProgressState state, double fraction = 0)
    {
    }
}
