using Valdetec.Core.Backups;

namespace Valdetec.Infrastructure.Secrets;

/// <summary>
/// The key a backup's password is remembered under.
/// </summary>
public static class BackupPasswordKey
{
    /// <summary>
    /// Part of every stored key. Changing it, or the normalisation below, means passwords
    /// remembered under old keys are no longer found.
    /// </summary>
    private const string Prefix = "backup-password:v2:";

    /// <summary>The remembered-password key for one backup.</summary>
    /// <remarks>
    /// The key is the backup's full root path without a trailing separator, upper-cased on Windows and macOS,
    /// where file names usually ignore case.
    /// </remarks>
    public static string For(BackupDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        // Relative paths, dot segments and a trailing separator collapse to one key. For example,
        // C:\B\ and C:\A\..\B both become C:\B.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(descriptor.Location.Root));
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            root = root.ToUpperInvariant();
        }

        return Prefix + root;
    }
}
