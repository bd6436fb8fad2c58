using Microsoft.Data.Sqlite;
using Valdetec.Core.Devices;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Library;
using Valdetec.Infrastructure.Secrets;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Storage;
using Valdetec.Tests.Infrastructure;

namespace Valdetec.Tests.Jobs;

/// <summary>The shell's Library page, with its store joined as App joins it.</summary>
public sealed class LibraryPageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-library-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections would keep the catalog files open and block the folder
        // deletion.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    private (ShellViewModel Shell, AppDataPaths Paths) Shell()
    {
        var paths = new AppDataPaths(Path.Combine(_root, "data"));
        paths.EnsureCreated();
        var settings = SettingsStore.Load(paths.SettingsFile);
        settings.BackupDestination = Path.Combine(_root, "destination");
        var library = new SqliteBackupLibrary(paths.LibraryCatalog);
        var objects = new ContentAddressedObjectStore(paths.ObjectStore);
        // One coordinator instance goes to both the managed library service and the shell.
        var writes = new LibraryWriteCoordinator(paths.LibraryCatalog);
        // The repair service is built on this same verifier instance that the shell is given.
        var verifier = new SnapshotIntegrityVerifier(library, objects);
        var comparisons = new BackupComparisonService(library, new SqliteBackupComparisonSummaryCache(paths.LibraryCatalog));
        var shell = new ShellViewModel(
            new BackupLocator(),
            DemoEdition.Restrict(new BackupSessionFactory(paths, new IndexCacheStore(paths), new BackupMetadataReader())),
            PasswordStore.Create(paths), new NoUsbmuxd(), new OperationTracker(), new NoDialogs(), settings,
            () => Task.FromResult<string?>(null), _ => Task.CompletedTask,
            managedLibrary: new ManagedBackupLibraryService(library, new SnapshotFinalizer(library, objects), objects, writes),
            backupLibrary: library, integrityVerifier: verifier, repairService: new SnapshotRepairService(library, objects, verifier),
            archiveService: new ValdetecArchiveService(library, objects, paths.Scratch), comparisonService: comparisons,
            comparisonExporter: new BackupComparisonExporter(comparisons), scheduleStore: new SqliteScheduleStore(paths.LibraryCatalog),
            libraryWriteCoordinator: writes, libraryStoragePath: paths.Library);
        return (shell, paths);
    }

    [Fact]
    public Task An_opened_backup_is_tracked_adding_it_twice_stores_no_object_twice_and_a_missing_object_fails_the_quick_check() => UiThread.Run(async () =>
    {
        var backup = TestBackup.Create(Directory.CreateDirectory(Path.Combine(_root, "backups")).FullName);
        var (shell, paths) = Shell();
        await shell.OpenPathAsync(backup);
        await shell.CloseBackupCommand.ExecuteAsync(null);
        var library = Assert.IsType<ManagedLibraryViewModel>(shell.Library);

        // The shell records an opened backup in the background, as the window does.
        for (var look = 0; look < 50 && !library.Snapshots.Any(row => row.IsExternal); look++)
        {
            // The record is written in the background. Poll up to 50 × 100 ms, refreshing the list
            // each time.
            await Task.Delay(100);
            await library.RefreshAsync();
        }
        var found = Assert.Single(library.Snapshots, row => row.IsExternal);
        library.SetSelection([found]);
        await library.AdoptCommand.ExecuteAsync(null);
        // Object files stored after the first adopt, the baseline for the second.
        var stored = Directory.EnumerateFiles(paths.ObjectStore, "*", SearchOption.AllDirectories).Count();

        Assert.Single(library.Snapshots, row => row.IsManaged);
        Assert.True(stored > 0);
        // The backup is still listed as external after being adopted, so it can be adopted again.
        library.SetSelection([Assert.Single(library.Snapshots, row => row.IsExternal)]);
        await library.AdoptCommand.ExecuteAsync(null);
        Assert.Equal(2, library.Snapshots.Count(row => row.IsManaged));
        // A second managed snapshot of the same backup adds no object files.
        Assert.Equal(stored, Directory.EnumerateFiles(paths.ObjectStore, "*", SearchOption.AllDirectories).Count());

        // Removing any one stored object makes the managed snapshot incomplete.
        File.Delete(Directory.EnumerateFiles(paths.ObjectStore, "*", SearchOption.AllDirectories).First());
        library.SetSelection([library.Snapshots.First(row => row.IsManaged)]);
        await library.VerifyQuickCommand.ExecuteAsync(null);
        Assert.Equal("Check failed · make a repaired copy", library.Snapshots.First(row => row.IsManaged).IntegrityText);
        await shell.DisposeAsync();
    });
}
