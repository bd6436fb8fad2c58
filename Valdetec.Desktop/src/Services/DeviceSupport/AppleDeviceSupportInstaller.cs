namespace Valdetec.Desktop.Services.Updates.Native;

/// <summary>Where Windows keeps the programs the device-support installs run.</summary>
internal static class AppleDeviceSupportInstaller
{
    /// <summary>Windows Package Manager's command, as App Installer places it for the signed-in user.</summary>
    public static string WingetPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "WindowsApps", "winget.exe");
}
