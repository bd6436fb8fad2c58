using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The placement rules every chosen storage folder must meet, whether it is to hold backups or the
/// Library: a folder of its own, not a whole drive, and not a folder the system or this program
/// keeps for itself.
/// </summary>
internal static class StorageLocationGuard
{
    /// <summary>Why the folder can't be used for <paramref name="role"/>, or null when it can.</summary>
    public static string? Refusal(string path, StorageRole role)
    {
        string what = role == StorageRole.Library ? "the Library" : "backups";
        if (SettingsStore.TryNormalizeLocation(path) is not { } folder)
        {
            return $"That folder can't be used for {what}. Choose another one.";
        }

        if (string.Equals(Path.GetPathRoot(folder), folder, StringComparison.OrdinalIgnoreCase))
        {
            return $"Choose a folder for {what}, not a whole drive.";
        }

        string[] reserved =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            AppContext.BaseDirectory,
        ];
        return reserved.Any(place => place.Length > 0 && IsWithin(folder, place))
            ? $"That folder belongs to the system or to Valdetec itself. Choose a folder of your own for {what}."
            : null;
    }

    private static bool IsWithin(string path, string folder)
    {
        string parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        return path.Equals(parent, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
