namespace Valdetec.Desktop.Services;

/// <summary>
/// Tells the user about a run that ended or needs them while the window may be hidden.
/// </summary>
public interface IAttentionNotifier
{
    /// <summary>Whether the program's window is where the user is now, so no alert is needed.</summary>
    bool IsAppInForeground { get; }

    void Notify(string title, string message, AttentionKind kind);
}

/// <summary>Where the system offers no notifications: nothing is shown.</summary>
public sealed class NoAttentionNotifier : IAttentionNotifier
{
    public static NoAttentionNotifier Instance { get; } = new();

    private NoAttentionNotifier()
    {
    }

    /// <summary>Without notifications the window cannot be watched either, so it never counts as in front.</summary>
    public bool IsAppInForeground => false;

    public void Notify(string title, string message, AttentionKind kind)
    {
    }
}
