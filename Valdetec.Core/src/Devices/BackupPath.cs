/*
 * Resolves and checks the folder for one device's backup under a chosen root, and defines records
 * for per-path problems and the backup result. Resolve validates its inputs and refuses
 * identifiers that cannot stand as a single folder name. It then normalizes the combined path,
 * requires it to stay below the root, and rejects an existing junction or link.
 */
using Valdetec.Core.Paths;

namespace Valdetec.Core.Devices;

public sealed record BackupProblem(string Path, string Reason);

public sealed record DeviceBackupResult(
    BackupOutcome Outcome,
    string BackupDirectory,
    IReadOnlyList<BackupProblem> Problems,
    string FailureReason);

public static class DeviceBackupPath
{
    // The iPhone UDID must remain the actual leaf. Reject reserved Windows names.
    public static string Resolve(string backupRoot, string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);

        if (!Path.IsPathFullyQualified(backupRoot))
            throw new IOException("The backup destination must be a fully qualified folder.");

        // Only the reserved flag is used and the sanitized text is discarded, so the identifier is
        // used unchanged or rejected.
        WindowsNames.SanitizeSegment(deviceId, out bool reserved);
        if (reserved || deviceId is "." or ".." || deviceId.Contains(Path.DirectorySeparatorChar) || deviceId.Contains(Path.AltDirectorySeparatorChar))
            throw new IOException("The iPhone identifier cannot be used as a backup folder name.");

        string root = Path.GetFullPath(backupRoot);
        string full = Path.GetFullPath(Path.Combine(root, deviceId));
        string relative = Path.GetRelativePath(root, full);
        // This catches identifiers that normalize to the root itself or to a folder above it.
        if (relative is "." or ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) || relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
            throw new IOException("The iPhone backup folder would leave the chosen destination.");

        if (Directory.Exists(full) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("The iPhone backup folder cannot be a junction or symbolic link.");

        return full;
    }
}
