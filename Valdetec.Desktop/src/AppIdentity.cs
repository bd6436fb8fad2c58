using System.Runtime.InteropServices;

namespace Valdetec.Desktop;

/// <summary>
/// Gives the process the program's own identity, so Windows groups its windows and
/// notifications under Valdetec rather than under the .NET host.
/// </summary>
internal static class AppIdentity
{
    public const string AppUserModelId = "Valdetec.Desktop";

    public static void ApplyToProcess()
    {
        // Other systems take the identity from the executable; there is nothing to set.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        _ = SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
