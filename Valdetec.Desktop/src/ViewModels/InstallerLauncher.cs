using System.Diagnostics;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Starts a downloaded installer the way the system opens a file the user double-clicks.</summary>
internal static class InstallerLauncher
{
    /// <returns>Whether the installer started; false when the system refused to start it.</returns>
    public static Task<bool> LaunchAsync(string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return Task.FromResult(process is not null);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Serilog.Log.Warning(exception, "The downloaded installer could not be started.");
            return Task.FromResult(false);
        }
    }
}
