/*
 * Abstracts process launching: RunAsync takes a ProcessStartInfo, RunElevatedAsync takes a file
 * name and an argument string, both yield an int, and Open returns a bool.
 */
using System.Diagnostics;

namespace Valdetec.Desktop.Services.DeviceSupport;

public interface IDeviceSupportProcessRunner
{
    Task<int> RunAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken);

    Task<int> RunElevatedAsync(
        string fileName,
        string arguments,
        string? workingDirectory,
        CancellationToken cancellationToken);

    bool Open(string target);
}
