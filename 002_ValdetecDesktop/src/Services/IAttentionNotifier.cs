namespace Valdetec.Desktop.Services;

/// <summary>
/// Tells the user about a run that ended or needs them while the window may be hidden.
/// </summary>
public interface IAttentionNotifier
{
    void Notify(string title, string message, AttentionKind kind);
}

/// <summary>Where the system offers no notifications: nothing is shown.</summary>
public sealed class NoAttentionNotifier : IAttentionNotifier
{
    public static NoAttentionNotifier Instance { get; } = new();

    private NoAttentionNotifier()
    {
    }

    public void Notify(string title, string message, AttentionKind kind)
    {
    }
}
