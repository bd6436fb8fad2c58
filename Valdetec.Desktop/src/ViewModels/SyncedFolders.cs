namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Tells a folder that is kept in sync with a cloud service apart from one on this PC --
/// OneDrive, Dropbox, Google Drive, iCloud Drive, Box. A backup there still needs room
/// on this PC's own drive (space in OneDrive online is not it), and a provider that
/// uploads each file as Valdetec writes it can fail the backup. Valdetec never uploads
/// anything itself, so this is only something to say before the cloud app does it.
/// </summary>
public static class SyncedFolders
{
    /// <summary>
    /// The environment variables a sync client sets to a folder, newest first -- OneDrive
    /// is what Documents and Desktop fold into on a modern install.
    /// </summary>
    private static readonly string[] Variables = ["OneDrive", "OneDriveConsumer", "OneDriveCommercial"];

    /// <summary>
    /// The services whose desktop client names its folder after itself, whatever it is
    /// called otherwise.
    /// </summary>
    private static readonly (string Segment, string Service)[] Segments =
    [
        ("OneDrive", "OneDrive"),
        ("Dropbox", "Dropbox"),
        ("Google Drive", "Google Drive"),
        ("My Drive", "Google Drive"),
        ("iCloudDrive", "iCloud Drive"),
        ("iCloud Drive", "iCloud Drive"),
        ("iCloud Photos", "iCloud Photos"),
        ("Box", "Box"),
    ];

    /// <summary>
    /// The service <paramref name="folder"/> is kept in sync by, or null when it is not
    /// one of those folders (or not a full path at all). <paramref name="variable"/>
    /// stands in for <see cref="Environment.GetEnvironmentVariable(string)"/> in tests.
    /// </summary>
    public static string? Describe(string folder, Func<string, string?>? variable = null)
    {
        // A relative path is turned away before GetFullPath, which would resolve it against the
        // current directory and could then match a sync folder by accident.
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder))
        {
            return null;
        }

        variable ??= Environment.GetEnvironmentVariable;
        string target;
        try
        {
            // Normalising and trimming the trailing separator lets "C:\Users\me\OneDrive\" and
            // "C:\Users\me\OneDrive" compare equal in IsWithin.
            target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path GetFullPath cannot take counts as not synced, so the form shows no note
            // instead of failing.
            return null;
        }

        foreach (var name in Variables)
        {
            var value = variable(name);
            // An unset, empty or relative variable is skipped. Any of the three variables that
            // holds the folder reports OneDrive.
            if (value is { Length: > 0 } && Path.IsPathFullyQualified(value)
                && IsWithin(target, Path.TrimEndingDirectorySeparator(Path.GetFullPath(value))))
            {
                return "OneDrive";
            }
        }

        // Both separator kinds are split on, and the empty pieces are dropped, so doubled
        // separators add no empty parts.
        var segments = target.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        // Path parts are walked from the root down, so the outermost matching folder name decides
        // the service.
        foreach (var part in segments)
        {
            foreach (var (segment, service) in Segments)
            {
                // A client folder with a suffix after " - " also counts, e.g. "Dropbox - Team" is
                // Dropbox, but "Dropboxes" is not.
                if (part.Equals(segment, StringComparison.OrdinalIgnoreCase) || part.StartsWith(segment + " - ", StringComparison.OrdinalIgnoreCase))
                {
                    return service;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// What to say under the backup form when <paramref name="folder"/> is inside a sync
    /// folder, or null when it is not. Kept to one sentence so it reads as a note rather
    /// than as an instruction, and so Backups and
    /// <see cref="ICloudLibraryViewModel"/> say the same thing.
    /// </summary>
    public static string? BackupWarning(string folder, Func<string, string?>? variable = null)
    {
        var service = Describe(folder, variable);
        if (service is null)
        {
            return null;
        }

        return $"This folder is inside {service}. A backup here still takes room on this PC's own drive " +
               $"(space in {service} online doesn't count), and {service} uploading each file as it is " +
               "written can make the backup fail. A folder outside " + service + " is safer.";
    }

    /// <summary>
    /// The separator appended to root keeps "C:\OneDriveOld" from counting as inside "C:\OneDrive".
    /// The comparison ignores case, as Windows paths do.
    /// </summary>
    private static bool IsWithin(string path, string root)
        => path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
