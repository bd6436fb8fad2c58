using System.Security.Cryptography;
using System.Text.Json;

namespace Valdetec.Core.Backups;

/// <summary>
/// Audits an existing backup against its own manifest and reports how every recorded file fares.
/// </summary>
public interface IBackupCheck
{
    /// <summary>
    /// Counts the files a backup's journal lists with neither blob copy.
    /// The default answers null: the implementation does not count.
    /// </summary>
    public Task<MissingFilesCount?> CountMissingAsync(CancellationToken cancellationToken) => Task.FromResult<MissingFilesCount?>(null);

    Task<BackupCheckReport> RunAsync(BackupCheckOptions options, IProgress<BackupCheckProgress>? progress, CancellationToken cancellationToken);
}

public sealed record BackupCheckOptions(int? MaxParallelism = null, int MaxListedIssues = 200_000, Func<string, bool>? DecryptOnly = null);

public sealed record BackupCheckReport(
    DateTimeOffset StartedAt,
    TimeSpan Duration,
    bool IsEncrypted,
    BackupCheckDecryption Decryption,
    BackupCheckCounts Counts,
    IReadOnlyList<BackupCheckStep> Steps,
    IReadOnlyList<BackupCheckGroup> Groups,
    IReadOnlyList<BackupCheckProtectionClass> ProtectionClasses,
    IReadOnlyList<BackupCheckIssue> Issues,
    long IssuesNotListed)
{
    public BackupCheckVerdict Verdict => BackupCheckSummary.Verdict(this);
    public string Headline => BackupCheckSummary.Headline(this);
}

public sealed record BackupCheckCounts(
    long ManifestRows,
    long Files,
    long Symlinks,
    long Directories,
    long OtherRows,
    long Fine,
    long Empty,
    long Missing,
    long MissingCacheLike,
    long Damaged,
    long Unreadable,
    long DeviceBound,
    long SizeDrift,
    long DecryptionVerified,
    long OrphanBlobs,
    long ManifestBytes)
{
    public long Readable => Fine + Empty + SizeDrift + Symlinks;
    public long Checked => Files + Symlinks;
    public long Problems => Missing - MissingCacheLike + Damaged + Unreadable;
}
