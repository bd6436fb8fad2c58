using Valdetec.Core.Backups;
using Valdetec.Core.Devices;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Infrastructure.Backups;

namespace Valdetec.Tests.Desktop;

/// <summary>The welcome page finds the backups in the folders Settings adds.</summary>
public sealed class WelcomeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-welcome-").FullName;

    public void Dispose()
    {
        // The page may still be writing its remembered backups in the background.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Wraps the given keys and values in an XML property list.
    /// </summary>
    private static void Plist(string path, string body) => File.WriteAllText(path,
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>" + body + "</dict></plist>");

    private string Backup(string name, string udid, string state)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "scan", udid)).FullName;
        Plist(Path.Combine(folder, "Info.plist"),
            $"<key>Device Name</key><string>{name}</string><key>Display Name</key><string>{name}</string>" +
            $"<key>Product Type</key><string>iPhone14,2</string><key>Unique Identifier</key><string>{udid}</string>");
        Plist(Path.Combine(folder, "Manifest.plist"),
            "<key>IsEncrypted</key><false/><key>Version</key><string>10.0</string><key>Date</key><date>2026-05-01T10:00:00Z</date>");
        // The state passed in is written as SnapshotState.
        Plist(Path.Combine(folder, "Status.plist"), $"<key>SnapshotState</key><string>{state}</string>");
        // An empty Manifest.db is enough here for the folder to be listed.
        File.WriteAllBytes(Path.Combine(folder, "Manifest.db"), []);
        return folder;
    }

    [Fact]
    public Task A_scan_folder_lists_its_backup_and_a_folder_that_is_not_one_is_reported() => UiThread.Run(async () =>
    {
        var backup = Backup("Test iPhone", "00008110-000A1B2C3D4E5F60", "finished");
        var notABackup = Directory.CreateDirectory(Path.Combine(_root, "scan", "Holiday photos")).FullName;
        File.WriteAllText(Path.Combine(notABackup, "notes.txt"), "not a backup");
        var settings = SettingsStore.Load(Path.Combine(_root, "data", "settings.json"));
        settings.BackupDestination = Path.Combine(_root, "destination");
        settings.BackupSearchLocations.Add(Path.Combine(_root, "scan"));
        List<BackupDescriptor> opened = [];
        var welcome = new WelcomeViewModel(new BackupLocator(), new NoUsbmuxd(),
            descriptor => { opened.Add(descriptor); return Task.CompletedTask; },
            () => Task.FromResult<string?>(notABackup), settings);

        await welcome.RefreshAsync();

        // Only the row under _root is checked; other places the page searches may add rows of
        // their own.
        var row = Assert.Single(welcome.Backups, row => row.FolderText.StartsWith(_root, StringComparison.Ordinal));
        Assert.Equal("Test iPhone", row.DeviceName);
        // IsEncrypted false in the manifest shows as "Not encrypted".
        Assert.Equal("Not encrypted", row.StateText);

        // The folder picker returns the folder that is not a backup, so nothing opens and a notice
        // is set instead.
        await welcome.OpenFolderCommand.ExecuteAsync(null);
        Assert.Empty(opened);
        Assert.False(string.IsNullOrEmpty(welcome.Notice));

        await welcome.OpenCommand.ExecuteAsync(row);
        // Opening a row hands over the descriptor whose root is the scanned folder.
        Assert.Equal(backup, Assert.Single(opened).Location.Root);
    });
}
