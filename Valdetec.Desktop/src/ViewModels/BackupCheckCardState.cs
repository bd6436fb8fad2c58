namespace Valdetec.Desktop.ViewModels;

// The state of one card on the check screen.
public enum BackupCheckCardState
{
    /// <summary>
    /// Ready is the zero default, so a new card starts out Ready.
    /// </summary>
    Ready,
    Running,
    Done,
    Stopped,
    Failed,
}
