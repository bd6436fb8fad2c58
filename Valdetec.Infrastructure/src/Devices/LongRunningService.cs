namespace Valdetec.Infrastructure.Devices;

/// <summary>
/// Whether the program may keep running in the notification area after its window closes, so a
/// phone plugged in later is still noticed and backed up.
/// </summary>
public static class LongRunningService
{
    /// <summary>
    /// The notification area the program stays in is Windows'; elsewhere the program ends with its
    /// window. A portable copy never stays behind.
    /// </summary>
    public static bool TryStart() => OperatingSystem.IsWindows() && !Storage.AppDataPaths.IsPortableCopy;
}
