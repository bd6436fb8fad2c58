using Valdetec.Core.Errors;

namespace Valdetec.Core.Paths;

/// <summary>
/// Keeps paths built from backup names inside the folder they are meant for: every segment is made
/// a valid name, ".." and rooted segments are refused, and a folder link along the way is refused.
/// </summary>
public static class SafePath
{
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The full form of <paramref name="root"/>, without a trailing separator unless it is a drive or filesystem root.</summary>
    public static string NormalizeRoot(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var full = Path.GetFullPath(root);
        return Path.GetPathRoot(full) == full ? full : Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> or lies inside it.</summary>
    public static bool IsSameOrInside(string root, string path)
    {
        var normalizedRoot = NormalizeRoot(root);
        var full = NormalizeRoot(path);
        if (string.Equals(full, normalizedRoot, PathComparison)) return true;
        var prefix = normalizedRoot.EndsWith(Path.DirectorySeparatorChar) ? normalizedRoot : normalizedRoot + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, PathComparison);
    }

    /// <summary>
    /// <paramref name="root"/> joined with <paramref name="domain"/> (when given) and each segment of
    /// <paramref name="relativePath"/>, every segment made a valid name. <paramref name="changed"/> tells
    /// whether any segment had to be altered.
    /// </summary>
    /// <exception cref="UnsafePathException">A segment is "." or "..", or the result would leave the root.</exception>
    public static string ResolveDestination(string root, string? domain, string relativePath, out bool changed)
    {
        ArgumentNullException.ThrowIfNull(relativePath);
        var normalizedRoot = NormalizeRoot(root);
        changed = false;
        var segments = new List<string>();
        if (!string.IsNullOrEmpty(domain)) segments.Add(domain);
        segments.AddRange(relativePath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries));
        if (segments.Count == 0)
            throw new UnsafePathException(BackupErrorCode.ProtectedBackup, "The file has no name to save it under.", relativePath);

        var path = normalizedRoot;
        foreach (var segment in segments)
        {
            if (segment is "." or "..")
                throw new UnsafePathException(BackupErrorCode.ProtectedBackup, "The file's path steps out of its folder.", relativePath);
            var clean = WindowsNames.SanitizeSegment(segment, out _);
            changed |= !string.Equals(clean, segment, StringComparison.Ordinal);
            path = Path.Combine(path, clean);
        }

        var full = Path.GetFullPath(path);
        if (!IsSameOrInside(normalizedRoot, full) || string.Equals(full, normalizedRoot, PathComparison))
            throw new UnsafePathException(BackupErrorCode.ProtectedBackup, "The file would be saved outside the chosen folder.", relativePath);
        return full;
    }

    /// <summary>Refuses a path when any existing folder between <paramref name="root"/> and it is a link or junction.</summary>
    /// <exception cref="UnsafePathException">A folder on the way is a link, or the path is not inside the root.</exception>
    public static void EnsureNoReparsePoints(string root, string path)
    {
        var normalizedRoot = NormalizeRoot(root);
        var full = Path.GetFullPath(path);
        if (!IsSameOrInside(normalizedRoot, full))
            throw new UnsafePathException(BackupErrorCode.ProtectedBackup, "The file would be saved outside the chosen folder.", path);

        var current = normalizedRoot;
        foreach (var segment in Path.GetRelativePath(normalizedRoot, full).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".") break;
            current = Path.Combine(current, segment);
            if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                throw new UnsafePathException(BackupErrorCode.ProtectedBackup, "A folder on the way is a link to somewhere else.", current);
        }
    }
}
