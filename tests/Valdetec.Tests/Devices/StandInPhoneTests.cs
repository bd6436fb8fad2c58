using Claunia.PropertyList;
using Valdetec.Core.Backups;
using Valdetec.Core.Devices;
using Valdetec.Devices;
using Valdetec.Infrastructure.Backups;

namespace Valdetec.Tests.Devices;

/// <summary>
/// The monitor and a connection, through the Netimobiledevice stand-in. Its phone is named by a
/// setting of the whole process, so these tests run one at a time.
/// </summary>
[Collection(nameof(StandInPhoneTests))]
public sealed class StandInPhoneTests : IDisposable
{
    private const string Udid = "00008110-000A1B2C3D4E5F60";

    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-devices-").FullName;
    private readonly string _phone;

    public StandInPhoneTests()
    {
        // The phone folder is written before the variable names it, so it exists before anything
        // reads it.
        _phone = CreatePhone(Path.Combine(_root, "phone"), Udid);
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", _phone);
    }

    /// <summary>
    /// A small unencrypted backup of a phone, its metadata and one file, for the stand-in to serve.
    /// The shell's device tests use it too.
    /// </summary>
    internal static string CreatePhone(string phone, string udid)
    {
        // The one data file goes in a subfolder named by its first two characters.
        Directory.CreateDirectory(Path.Combine(phone, "3d"));
        File.WriteAllText(Path.Combine(phone, "Info.plist"), new NSDictionary
        {
            { "Device Name", "Test iPhone" }, { "Unique Identifier", udid }, { "Target Identifier", udid },
            { "Product Type", "iPhone14,2" }, { "Product Version", "17.5.1" }, { "Build Version", "21F90" },
        }.ToXmlPropertyList());
        // Manifest.plist and Status.plist are binary property lists, while Info.plist is XML.
        File.WriteAllBytes(Path.Combine(phone, "Manifest.plist"), BinaryPropertyListWriter.WriteToArray(new NSDictionary
        {
            { "IsEncrypted", false }, { "Version", "10.0" }, { "Date", DateTime.UtcNow },
            {
                "Lockdown", new NSDictionary
                {
                    { "DeviceName", "Test iPhone" }, { "UniqueDeviceID", udid }, { "SerialNumber", "F2LXK0AAAAAA" },
                    { "ProductType", "iPhone14,2" }, { "ProductVersion", "17.5.1" }, { "BuildVersion", "21F90" },
                }
            },
        }));
        File.WriteAllBytes(Path.Combine(phone, "Status.plist"), BinaryPropertyListWriter.WriteToArray(new NSDictionary
        {
            { "SnapshotState", "finished" }, { "IsFullBackup", false }, { "Version", "3.3" }, { "Date", DateTime.UtcNow },
        }));
        File.WriteAllBytes(Path.Combine(phone, "Manifest.db"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(phone, "3d", "3d0d7e5fb2ce288813306e4d4636395e047a3d28"), new byte[4096]);
        return phone;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", null);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task MonitorReportsThePhoneAttachedAndGone()
    {
        var monitor = new UsbmuxDeviceMonitor();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // The snapshot lists the phone once, as added over USB.
        var listed = Assert.Single(await monitor.SnapshotAsync(timeout.Token));
        Assert.Equal((DeviceChange.Added, Udid, DeviceConnectionRoute.Usb), (listed.Change, listed.Udid, listed.Route));

        await using var changes = monitor.WatchAsync(timeout.Token).GetAsyncEnumerator(timeout.Token);
        // A watch opens by reporting the phone already present as Added.
        Assert.True(await changes.MoveNextAsync());
        Assert.Equal((DeviceChange.Added, Udid), (changes.Current.Change, changes.Current.Udid));

        // Deleting the phone folder is how the phone is detached.
        Directory.Delete(_phone, recursive: true);
        Assert.True(await changes.MoveNextAsync());
        Assert.Equal((DeviceChange.Disconnected, Udid), (changes.Current.Change, changes.Current.Udid));
        Assert.Empty(await monitor.SnapshotAsync(timeout.Token));
    }

    [Fact]
    public async Task MonitorReportsAPhoneGoneBetweenTheListAndTheWatch()
    {
        var monitor = new UsbmuxDeviceMonitor();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        Assert.Single(await monitor.SnapshotAsync(timeout.Token));

        // The phone is gone after the snapshot but before the watch opens, so the watch's first
        // report is the disconnect, not an Added.
        Directory.Delete(_phone, recursive: true);
        await using var changes = monitor.WatchAsync(timeout.Token).GetAsyncEnumerator(timeout.Token);
        Assert.True(await changes.MoveNextAsync());
        Assert.Equal((DeviceChange.Disconnected, Udid), (changes.Current.Change, changes.Current.Udid));
    }

    [Fact]
    public async Task ConnectionIsTrustedAndBacksThePhoneUpIntoAFolderThatReadsAsABackup()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var connector = new UsbmuxDeviceConnector(Path.Combine(_root, "pairing"));
        // The name and serial come from the Lockdown entry in Manifest.plist.
        await using var connection = await connector.ConnectAsync(Udid, timeout.Token);
        Assert.Equal(("Test iPhone", "F2LXK0AAAAAA"), (connection.Device.Name, connection.Device.Serial));
        Assert.False(connection.IsTrusted);

        var trust = new List<TrustState>();
        Assert.True(await connection.EnsureTrustedAsync(new Collect<TrustState>(trust), timeout.Token));
        // Trust reports Requested, then Trusted, in that order.
        Assert.Equal([TrustState.Requested, TrustState.Trusted], trust);
        Assert.True(connection.IsTrusted);
        Assert.False((await connection.ReadEncryptionStateAsync(timeout.Token)).WillEncrypt);

        var progress = new List<DeviceBackupProgress>();
        var backup = await connection.BackupAsync(Path.Combine(_root, "backups"), encrypted: false,
            new Collect<DeviceBackupProgress>(progress), timeout.Token);

        Assert.Equal(BackupOutcome.Completed, backup.Outcome);
        // The backup goes into a folder named by the UDID under the given path.
        Assert.Equal(Path.Combine(_root, "backups", Udid), backup.BackupDirectory);
        Assert.Empty(backup.Problems);
        // The last report counts five files: the three property lists, Manifest.db and the one
        // data file.
        Assert.Equal((5, 100), (progress[^1].FilesReceived, progress[^1].DevicePercent));
        var probe = await new BackupLocator().ProbeAsync(backup.BackupDirectory, timeout.Token);
        Assert.Equal(Udid, Assert.IsType<ProbeResult.Backup>(probe).Descriptor.Device.Udid);
    }

    [Fact]
    public async Task APhoneThatIsNotAttachedCannotBeReached()
    {
        var connector = new UsbmuxDeviceConnector(Path.Combine(_root, "pairing"));

        // An identifier other than the attached phone's.
        var error = await Assert.ThrowsAsync<IOException>(() => connector.ConnectAsync("00008120-001C2D3E4F506172", CancellationToken.None));
        Assert.StartsWith("The iPhone could not be reached.", error.Message);
    }

    /// <summary>Keeps each report as it is made, on the reporting thread.</summary>
    private sealed class Collect<T>(List<T> reports) : IProgress<T>
    {
        public void Report(T value) => reports.Add(value);
    }
}
