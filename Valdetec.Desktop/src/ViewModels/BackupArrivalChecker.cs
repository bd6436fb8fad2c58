using System.Diagnostics;
using Valdetec.Core.Backups;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Checks that every file the iPhone said it sent during a backup is on the drive: the device names each file by its
/// path under the backup destination, or, in a legacy backup, by its name in the backup folder.
/// </summary>
internal sealed class BackupArrivalChecker
{
    private readonly string _folder;
    private readonly bool _legacy;

    private BackupArrivalChecker(string folder, bool legacy) => (_folder, _legacy) = (folder, legacy);

    /// <param name="folder">The backup folder the device wrote into.</param>
    /// <param name="legacy">Whether the backup keeps its files flat in its folder, as a legacy backup does.</param>
    public static BackupArrivalChecker For(string folder, bool legacy) => new(folder, legacy);

    /// <summary>Looks for each file the device reported as sent.</summary>
    public BackupArrivalReport Check(IReadOnlyCollection<string> sent)
    {
        ArgumentNullException.ThrowIfNull(sent);
        var clock = Stopwatch.StartNew();
        var destination = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(_folder)) ?? _folder;
        List<BackupArrivalIssue> issues = [];
        long arrived = 0;
        foreach (var file in sent)
        {
            var path = _legacy ? Path.Combine(_folder, Path.GetFileName(file))
                : Path.IsPathRooted(file) ? file
                : Path.Combine(destination, file);
            if (File.Exists(path) || File.Exists(Path.Combine(_folder, file)))
            {
                arrived++;
            }
            else
            {
                issues.Add(new BackupArrivalIssue(file, BackupArrivalIssueKind.Missing, 0, null));
            }
        }

        return new BackupArrivalReport(sent.Count, arrived, issues.Count, 0, 0, 0, 0, clock.Elapsed, issues);
    }
}
