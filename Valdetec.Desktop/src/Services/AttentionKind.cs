namespace Valdetec.Desktop.Services;

/// <summary>
/// Why the program asks for the user's attention while its window may be away.
/// </summary>
public enum AttentionKind
{
    Finished,
    Failed,
    Stopped,
    NeedsAction,
    StillRunning,
}
