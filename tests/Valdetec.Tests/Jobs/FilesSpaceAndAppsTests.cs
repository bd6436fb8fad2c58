using Microsoft.Data.Sqlite;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Manifest;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.ViewModels;
using Valdetec.Tests.Infrastructure;

namespace Valdetec.Tests.Jobs;

/// <summary>
/// A plain test backup opened the way the program opens one (the demo-restricted session factory
/// behind the shell), with extra files added to its Manifest.db.
/// </summary>
internal sealed class OpenedJobBackup : IAsyncDisposable
{
    private sealed class NoDialogs : IDialogHost
    {
        /// <summary>
        /// No dialog is shown. The caller gets whatever the dialog's own Completion yields.
        /// </summary>
        public Task<TResult> ShowAsync<TResult>(DialogViewModelBase<TResult> dialog) => dialog.Completion;
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("valdetec-job-").FullName;
    public string Backup { get; }
    public ShellViewModel Shell { get; }
    public BackupSessionViewModel Session => Shell.Session!;

    public OpenedJobBackup(params (string Domain, string Path, byte[] Bytes)[] files)
    {
        Backup = TestBackup.Create(Directory.CreateDirectory(Path.Combine(Root, "backups")).FullName);
        AddFiles(Backup, files);
        Shell = TestShell.Create(Root, new NoDialogs());
    }

    /// <summary>Adds the files, with the folders above them, to a test backup's Manifest.db and its folder.</summary>
    internal static void AddFiles(string backup, params (string Domain, string Path, byte[] Bytes)[] files)
    {
        // Pooling is off so the file is really closed at the end of the block, and the session can
        // open Manifest.db and the temp folder can be deleted.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(backup, "Manifest.db"), Pooling = false }.ToString()))
        {
            connection.Open();
            foreach (var (domain, path, bytes) in files)
            {
                // Every segment but the last is a parent folder. "Documents/list.txt" gives
                // ["Documents"], and a top-level name gives none.
                var folders = path.Split('/')[..^1];
                // Ancestors are added shallowest first, so "a/b/c.txt" adds "a", then "a/b", then
                // the file.
                for (var depth = 1; depth <= folders.Length; depth++)
                {
                    // Folder rows get flags 2 and a size of 0. File rows below get flags 1.
                    Insert(connection, domain, string.Join('/', folders[..depth]), 2, TestBackup.Record(0, 0x41ED, null));
                }
                // The record's size is the byte count, so it matches the content written next.
                var id = Insert(connection, domain, path, 1, TestBackup.Record(bytes.Length, 0x81A4, null));
                // Content is stored under the id's shard folder, in a file named by the id's hex.
                Directory.CreateDirectory(Path.Combine(backup, id.Shard));
                File.WriteAllBytes(Path.Combine(backup, id.Shard, id.Hex), bytes);
            }
        }
    }

    private static FileId Insert(SqliteConnection connection, string domain, string path, int flags, byte[] record)
    {
        var id = FileId.FromPath(domain, path);
        using var command = connection.CreateCommand();
        // Files that share a folder insert that folder more than once. OR IGNORE skips a row that
        // breaks a constraint instead of throwing.
        command.CommandText = "INSERT OR IGNORE INTO Files VALUES ($id, $domain, $path, $flags, $file)";
        command.Parameters.AddWithValue("$id", id.Hex);
        command.Parameters.AddWithValue("$domain", domain);
        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$flags", flags);
        command.Parameters.AddWithValue("$file", record);
        command.ExecuteNonQuery();
        return id;
    }

    public async Task<OpenedJobBackup> OpenAsync()
    {
        await Shell.OpenPathAsync(Backup);
        // A failed open is caught here, before any test reaches Session.
        Assert.Null(Shell.Error);
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        // The shell is disposed while the backup folder still exists. The folder deletion after it
        // is best effort.
        await Shell.DisposeAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Browsing and extracting files, the Space Explorer and the Apps page.</summary>
public sealed class FilesSpaceAndAppsTests
{
    private static readonly byte[] Notes = "shopping list"u8.ToArray();

    private static Task<OpenedJobBackup> OpenAsync() =>
        new OpenedJobBackup(("AppDomain-com.example.notes", "Documents/list.txt", Notes)).OpenAsync();

    [Fact]
    public Task Files_browses_into_a_domain_and_shows_a_files_details() => UiThread.Run(async () =>
    {
        await using var backup = await OpenAsync();
        var files = backup.Session.Files;
        await files.InitializeAsync(CancellationToken.None);

        var home = files.Files.Single(row => row.Entry.Domain == "HomeDomain").Entry;
        await files.OpenAsync(home);
        var library = files.Files.Single(row => row.Name == "Library").Entry;
        await files.OpenAsync(library);
        await files.OpenAsync(files.Files.Single(row => row.Name == "CallHistoryDB").Entry);

        // The first two crumbs come before the folders walked into, so only those two are
        // compared.
        Assert.Equal(["Library", "CallHistoryDB"], files.Breadcrumbs.Skip(2).Select(crumb => crumb.Name));
        // CallHistoryDB holds one entry, which Single selects.
        files.SelectedFile = files.Files.Single();
        Assert.Equal(TestBackup.CallsPath, files.Details!.RelativePath);
        Assert.True(files.GoUpCommand.CanExecute(null));
    });

    [Fact]
    public Task The_demo_keeps_the_first_ten_files_and_drops_folders_with_its_note() => UiThread.Run(() =>
    {
        // Only the id, the name and the kind vary between entries.
        BackupEntry Entry(long id, NodeKind kind) => new(id, 1, $"f{id}", kind, "HomeDomain", $"f{id}", null, 1, null, 0, 0, false, 0, 0);
        var notes = new List<string>();

        // One folder (id 2) and eleven files (ids 3 to 13).
        var kept = DemoEdition.LimitSave([Entry(2, NodeKind.Directory), .. Enumerable.Range(3, 11).Select(id => Entry(id, NodeKind.File))],
            (text, _) => notes.Add(text));

        // The folder is dropped and only the first ten files are kept, ids 3 to 12. Id 13 is cut.
        Assert.Equal(Enumerable.Range(3, 10), kept.Select(entry => (int)entry.Id));
        // Two notes are raised, and the second names the cut: 10 kept of 11.
        Assert.Equal(2, notes.Count);
        Assert.Contains("first 10 of 11", notes[1]);
    });

    /// <summary>
    /// Skip leaves "old" and counts one skip. KeepBoth also leaves "old", but writes the extracted
    /// file beside it as "list (2).txt".
    /// </summary>
    [Theory]
    [InlineData(CollisionPolicy.Skip, "old", 1L, 0L)]
    [InlineData(CollisionPolicy.KeepBoth, "old", 0L, 1L)]
    public Task Extracting_over_a_file_of_the_same_name_follows_the_collision_choice(CollisionPolicy policy, string left, long skipped, long renamed) => UiThread.Run(async () =>
    {
        await using var backup = await OpenAsync();
        var entry = (await backup.Session.Session.Catalog.FindAsync("AppDomain-com.example.notes", "Documents/list.txt", CancellationToken.None))!;
        var destination = Directory.CreateDirectory(Path.Combine(backup.Root, "out")).FullName;
        // An "old" file at Documents/list.txt under the destination makes the extraction collide
        // on its path.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(destination, "Documents")).FullName, "list.txt"), "old");

        var report = await backup.Session.Session.Extraction.ExtractAsync(
            new ExtractionRequest([entry.Id], destination, policy, Layout: ExtractionLayout.FlatSegregated), null, CancellationToken.None);

        Assert.Equal((skipped, renamed), (report.Skipped, report.Renamed));
        Assert.Equal(left, File.ReadAllText(Path.Combine(destination, "Documents", "list.txt")));
        if (renamed == 1)
        {
            Assert.Equal(Notes, File.ReadAllBytes(Path.Combine(destination, "Documents", "list (2).txt")));
        }
    });

    [Fact]
    public Task Space_explorer_adds_up_the_backup_and_shows_a_file_in_Files() => UiThread.Run(async () =>
    {
        await using var backup = await OpenAsync();
        await backup.Session.ExploreSpaceAsync(null);
        var space = backup.Session.RealizedPages.OfType<SpaceExplorerViewModel>().Single();
        await space.EnsureLoadedAsync();

        // Two files in all: the test backup's call database and the added list.txt.
        Assert.Equal(2, space.RootNode!.Files);
        // The largest-files list fills in after loading. Poll up to 100 × 50 ms, about five
        // seconds.
        for (var wait = 0; wait < 100 && space.LargestFiles.Count == 0; wait++) await Task.Delay(50);
        var largest = space.LargestFiles.First(row => row.Name == "list.txt");
        Assert.DoesNotContain(space.Kinds, row => row.Total.Kind == FileKind.Other);
        space.SelectedFileRow = largest;
        await space.ShowFocusInFilesCommand.ExecuteAsync(null);

        Assert.Equal("list.txt", backup.Session.Files.SelectedFile?.Name);
    });

    [Fact]
    public Task Apps_lists_the_installed_app_and_opens_its_domain_in_Files() => UiThread.Run(async () =>
    {
        await using var backup = await OpenAsync();
        backup.Session.SelectedNav = backup.Session.Nav.Single(item => item.Title == "Apps");
        // Changing SelectedNav starts activation. Awaiting it ensures the Apps page is realized
        // before it is looked up.
        await backup.Session.Activation;
        var apps = backup.Session.RealizedPages.OfType<AppsPageViewModel>().Single();

        var row = Assert.Single(apps.Rows);
        Assert.Equal(("Example Notes", "42"), (row.Label, row.VersionText));
        await apps.ShowFilesCommand.ExecuteAsync(row);

        Assert.Equal("AppDomain-com.example.notes", backup.Session.Files.Breadcrumbs[^1].Domain);
        // The domain's root holds only the Documents folder that AddFiles created.
        Assert.Equal("Documents", backup.Session.Files.Files.Single().Name);
    });
}
