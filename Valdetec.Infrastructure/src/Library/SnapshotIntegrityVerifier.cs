using System.Security.Cryptography;
using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Checks that every file of a snapshot is in the object store: Quick by its length, the other
/// levels by its SHA-256 as well; Deep also checks that the backup's own files are there.
/// </summary>
public sealed class SnapshotIntegrityVerifier(IBackupLibrary library, IObjectStore objects) : IIntegrityVerifier
{
    /// <summary>
    /// The files Deep requires among the backup domain's relative paths. Names are matched exactly,
    /// case included.
    /// </summary>
    private static readonly string[] BackupMarkers = ["Manifest.db", "Manifest.plist", "Status.plist"];

    public async Task<IntegrityReport> VerifyAsync(SnapshotId id, IntegrityLevel level, CancellationToken cancellationToken)
    {
        var issues = new List<IntegrityIssue>();
        long files = 0, bytes = 0;
        if (await library.GetSnapshotAsync(id, cancellationToken).ConfigureAwait(false) is null)
        {
            issues.Add(new IntegrityIssue("snapshot_missing", "The snapshot is no longer in the library."));
            return new IntegrityReport(id, level, false, 0, 0, issues, DateTimeOffset.UtcNow);
        }

        // Only backup-domain paths are collected, so a file with one of these names in another
        // domain does not satisfy Deep.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        await foreach (var file in library.EnumerateFilesAsync(id, cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            files++;
            if (file.Domain == SealedSnapshotViewService.BackupDomain)
            {
                seen.Add(file.RelativePath);
            }

            // A file that fails any check is still counted in files but adds nothing to bytes.
            if (!objects.TryGetPhysicalPath(file.Sha256, out var path) || path is null)
            {
                issues.Add(new IntegrityIssue("object_missing", "The stored copy of this file is missing.", file.Domain, file.RelativePath));
                continue;
            }

            var info = new FileInfo(path);
            // The length is checked before hashing, so a copy of the wrong size is reported
            // without being read.
            if (info.Length != file.Length)
            {
                issues.Add(new IntegrityIssue("object_length", $"The stored copy holds {info.Length:N0} bytes where {file.Length:N0} were recorded.", file.Domain, file.RelativePath));
                continue;
            }

            if (level != IntegrityLevel.Quick)
            {
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
                // The hash is compared as lowercase hex text, so recorded hashes must be lowercase
                // hex to match.
                var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
                if (!string.Equals(hash, file.Sha256, StringComparison.Ordinal))
                {
                    issues.Add(new IntegrityIssue("object_checksum", "The stored copy no longer matches the file that was saved.", file.Domain, file.RelativePath));
                    continue;
                }
            }

            bytes += file.Length;
        }

        if (level == IntegrityLevel.Deep)
        {
            foreach (var marker in BackupMarkers.Where(marker => !seen.Contains(marker)))
            {
                issues.Add(new IntegrityIssue("backup_marker_missing", marker + " is not among the snapshot's files.", SealedSnapshotViewService.BackupDomain, marker));
            }
        }

        var report = new IntegrityReport(id, level, issues.Count == 0, files, bytes, issues, DateTimeOffset.UtcNow);
        // Only the SQLite catalog records the outcome. With any other library the report is only
        // returned.
        if (library is SqliteBackupLibrary catalog)
        {
            // One checksum issue makes the whole snapshot ChecksumsChanged. Any other failure,
            // such as a missing object, wrong length or missing marker, gives Missing.
            await catalog.SetIntegrityAsync(id, report.IsValid
                ? level == IntegrityLevel.Quick ? SnapshotIntegrity.FilesArePresent : SnapshotIntegrity.Verified
                : issues.Any(issue => issue.Code == "object_checksum") ? SnapshotIntegrity.ChecksumsChanged : SnapshotIntegrity.Missing,
                cancellationToken).ConfigureAwait(false);
        }

        return report;
    }
}
