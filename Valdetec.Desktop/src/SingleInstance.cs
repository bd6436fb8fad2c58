using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Valdetec.Desktop;

/// <summary>
/// One window per data folder: the first start holds a lock file open and listens on a named
/// pipe; a later start finds the file held, knocks on the pipe so the first window comes forward,
/// and ends. The lock goes with the process, however it ends.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private static readonly TimeSpan SignalTimeout = TimeSpan.FromSeconds(2);

    private readonly FileStream? _lock;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(FileStream? held, string pipeName)
    {
        _lock = held;
        _pipeName = pipeName;
    }

    /// <summary>True for the first start on this data folder.</summary>
    public bool IsPrimary => _lock is not null;

    /// <summary>Takes the instance for the data folder, or finds it taken. A null folder is the default one.</summary>
    public static SingleInstance Acquire(string? dataRoot)
    {
        var key = Path.GetFullPath(dataRoot ?? "default") + "|" + Environment.UserName;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16];
        FileStream? held;
        try
        {
            held = new FileStream(Path.Combine(Path.GetTempPath(), "Valdetec.Instance." + hash + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Another start holds it.
            held = null;
        }
        return new SingleInstance(held, "Valdetec.Instance." + hash);
    }

    /// <summary>Asks the first start to come forward. A first start that does not answer in time is left alone.</summary>
    public void SignalPrimary()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            client.Connect(SignalTimeout);
            client.WriteByte(1);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The first window is starting or closing; this start still ends.
        }
    }

    /// <summary>Calls <paramref name="activated"/> each time a later start knocks, until disposed.</summary>
    public void Listen(Action activated)
    {
        ArgumentNullException.ThrowIfNull(activated);
        if (!IsPrimary)
        {
            return;
        }
        var token = _stop.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    activated();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // A knock that broke off half-way; wait for the next.
                }
            }
        }, token);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
        _lock?.Dispose();
    }
}
