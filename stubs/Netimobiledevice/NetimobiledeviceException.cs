// Stand-in for the Netimobiledevice library (see README.md): only what Valdetec calls.
namespace Netimobiledevice;

/// <summary>What the library throws when the device or its service does not do what was asked.</summary>
public class NetimobiledeviceException : Exception
{
    public NetimobiledeviceException(string message) : base(message)
    {
    }

    public NetimobiledeviceException(string message, Exception inner) : base(message, inner)
    {
    }
}
