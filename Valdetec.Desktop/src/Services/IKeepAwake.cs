namespace Valdetec.Desktop.Services;

/// <summary>
/// Keeps the machine from sleeping while the returned lease is held.
/// </summary>
public interface IKeepAwake
{
    /// <param name="reason">Why the machine stays awake, in the system's words.</param>
    IDisposable Acquire(string reason);
}

/// <summary>Where the system offers no such request: the lease does nothing.</summary>
public sealed class NoKeepAwake : IKeepAwake, IDisposable
{
    public static NoKeepAwake Instance { get; } = new();

    private NoKeepAwake()
    {
    }

    public IDisposable Acquire(string reason) => this;

    public void Dispose()
    {
    }
}
