namespace Valdetec.Infrastructure.Security;

/// <summary>
/// Which files copied out of a backup the system shell must never be asked to open: programs,
/// scripts, installers and shortcuts, which the shell would run rather than show.
/// </summary>
public static class ShellLaunchPolicy
{
    private static readonly HashSet<string> Dangerous = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".cpl", ".msi", ".msp", ".mst", ".msc", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe",
        ".js", ".jse", ".wsf", ".wsh", ".hta", ".jar", ".reg", ".lnk", ".url", ".scf", ".inf", ".application", ".appref-ms",
        ".gadget", ".msh", ".sh", ".command", ".app", ".dll", ".sys", ".library-ms", ".settingcontent-ms",
    };

    /// <summary>True for a name whose extension makes the shell run it.</summary>
    public static bool IsDangerous(string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        // Trailing dots and spaces are dropped by Windows when it opens a file, so "a.exe. " is a.exe.
        var trimmed = fileName.TrimEnd('.', ' ');
        return Dangerous.Contains(Path.GetExtension(trimmed));
    }
}
