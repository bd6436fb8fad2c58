using Claunia.PropertyList;
using Valdetec.Core.Backups;
using Valdetec.Core.Manifest;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Tests.Infrastructure;

namespace Valdetec.Tests.Jobs;

/// <summary>Checking the open backup, tidying an older one of the same iPhone, and a backup that did not finish.</summary>
public sealed class BackupCheckAndTidyTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-check-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    private ShellViewModel Shell(string pickedFolder, params string[] scanFolders) =>
        TestShell.Create(_root, new NoDialogs(), settings =>
        {
            settings.BackupDestination = Path.Combine(_root, "destination");
            settings.BackupSearchLocations.AddRange(scanFolders);
        }, pickedFolder);

    /// <summary>The same iPhone's backup with its Manifest dated some days back.</summary>
    private static string OlderBackup(string parent, int daysBack)
    {
        var folder = TestBackup.Create(Directory.CreateDirectory(parent).FullName);
        var manifestPath = Path.Combine(folder, "Manifest.plist");
        var manifest = (NSDictionary)PropertyListParser.Parse(manifestPath);
        manifest["Date"] = new NSDate(DateTime.UtcNow.AddDays(-daysBack));
        File.WriteAllBytes(manifestPath, BinaryPropertyListWriter.WriteToArray(manifest));
        return folder;
    }

    [Fact]
    public Task The_strip_counts_a_missing_file_its_check_names_it_and_saving_the_report_is_refused() => UiThread.Run(async () =>
    {
        var backup = TestBackup.Create(Directory.CreateDirectory(Path.Combine(_root, "backups")).FullName);
        var calls = FileId.FromPath("HomeDomain", TestBackup.CallsPath);
        File.Delete(Path.Combine(backup, calls.Shard, calls.Hex));
        var reports = Directory.CreateDirectory(Path.Combine(_root, "reports")).FullName;
        var shell = Shell(reports);
        await shell.OpenPathAsync(backup);
        var session = Assert.IsType<BackupSessionViewModel>(shell.Session);

        Assert.Equal(1, (await session.MissingFilesAsync())?.Missing);
        await session.CheckMissingFilesCommand.ExecuteAsync(null);
        await session.Overview.Check.Completion;

        var check = session.Overview.Check;
        Assert.True(check.IsDone);
        Assert.True(check.HasProblems);
        Assert.Equal(FluentIcons.Common.Symbol.ShieldDismiss, check.VerdictSymbol);
        Assert.Contains(check.Groups, group => group.IsProblem);

        await check.SaveReportCommand.ExecuteAsync(null);
        Assert.Empty(Directory.EnumerateFileSystemEntries(reports));
        Assert.False(string.IsNullOrEmpty(shell.Toast));
        await shell.DisposeAsync();
    });

    [Fact]
    public Task A_whole_backup_checks_healthy_from_the_overview_card() => UiThread.Run(async () =>
    {
        var backup = TestBackup.Create(Directory.CreateDirectory(Path.Combine(_root, "backups")).FullName);
        var shell = Shell(_root);
        await shell.OpenPathAsync(backup);
        var check = shell.Session!.Overview.Check;

        await check.RunCommand.ExecuteAsync(null);

        Assert.True(check.IsHealthy);
        Assert.Equal(FluentIcons.Common.Symbol.ShieldCheckmark, check.VerdictSymbol);
        await shell.DisposeAsync();
    });

    [Fact]
    public Task An_older_backup_of_the_same_iPhone_is_listed_and_stays_where_there_is_no_Recycle_Bin() => UiThread.Run(async () =>
    {
        var older = OlderBackup(Path.Combine(_root, "older"), daysBack: 30);
        var newer = TestBackup.Create(Directory.CreateDirectory(Path.Combine(_root, "newer")).FullName);
        // The open backup's Messages must read before an older one is weighed for the Recycle Bin.
        OpenedJobBackup.AddFiles(newer, ("HomeDomain", "Library/SMS/sms.db", MessagesTests.SmsDatabase()));
        var shell = Shell(_root, Path.Combine(_root, "older"), Path.Combine(_root, "newer"));
        await shell.Welcome.RefreshAsync();
        await shell.OpenPathAsync(newer);
        var tidy = Assert.IsType<OlderBackupsViewModel>(shell.Session!.Overview.Older);

        var row = Assert.Single(tidy.Items);
        Assert.Equal(older, row.Descriptor.Location.Root);
        await tidy.MoveToRecycleBinCommand.ExecuteAsync(row);

        Assert.True(Directory.Exists(older));
        Assert.Single(tidy.Items);
        Assert.StartsWith(Path.GetPathRoot(older) + " has no Recycle Bin", tidy.Message);
        // Where a Recycle Bin takes it, the confirmation says which of the two is the newest.
        var opened = shell.Session.Overview.Descriptor;
        Assert.Equal(" It is the newest backup of this iPhone that Valdetec knows of.", BackupRecycler.Standing(opened, [row.Descriptor, opened]));
        Assert.Empty(BackupRecycler.Standing(row.Descriptor, [row.Descriptor, opened]));
        await shell.DisposeAsync();
    });

    [Fact]
    public Task A_backup_whose_Status_says_it_did_not_finish_opens_as_incomplete_and_tidies_nothing() => UiThread.Run(async () =>
    {
        OlderBackup(Path.Combine(_root, "older"), daysBack: 30);
        var unfinished = TestBackup.Create(Directory.CreateDirectory(Path.Combine(_root, "newer")).FullName, snapshotState: "uploading");
        var shell = Shell(_root, Path.Combine(_root, "older"), Path.Combine(_root, "newer"));
        await shell.Welcome.RefreshAsync();
        await shell.OpenPathAsync(unfinished);
        var overview = shell.Session!.Overview;

        Assert.Equal(BackupCompletion.NotFinished, overview.Descriptor.Completion);
        Assert.True(overview.IsIncomplete);
        var tidy = overview.Older!;
        await tidy.MoveToRecycleBinCommand.ExecuteAsync(Assert.Single(tidy.Items));
        Assert.StartsWith("The open backup didn't record that it finished.", tidy.Message);
        await shell.DisposeAsync();
    });
}
