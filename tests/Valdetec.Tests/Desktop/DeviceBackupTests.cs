using Valdetec.Core.Backups;
using Valdetec.Core.Devices;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Devices;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Secrets;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Tests.Desktop;

/// <summary>
/// "Back up this iPhone" through the shell with the stand-in phone. The phone is named by a
/// setting of the whole process, so these run in the stand-in phone's collection, one at a time.
/// </summary>
[Collection("StandInPhoneTests")]
public sealed class DeviceBackupTests : IDisposable
{
    /// <summary>
    /// The same identifier CreatePhone writes; the backup folder and the device record below are
    /// looked up by it.
    /// </summary>
    private const string Udid = "00008110-000A1B2C3D4E5F60";
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-device-backup-").FullName;

    public DeviceBackupTests()
    {
        var phone = Devices.StandInPhoneTests.CreatePhone(Path.Combine(_root, "phone"), Udid);
        // The variable belongs to the whole process, so it is set before the shell starts watching
        // and cleared in Dispose.
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", phone);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", null);
        // An IOException on cleanup is swallowed, so a file still held open doesn't fail a test
        // whose checks passed.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>Presses Start in the destination dialog; any other dialog is declined.</summary>
    private sealed class StartingDialogs : IDialogHost
    {
        /// <summary>
        /// The dialog's own completion is returned, so the caller gets whatever result Start or
        /// Dismiss settled.
        /// </summary>
        public Task<TResult> ShowAsync<TResult>(DialogViewModelBase<TResult> dialog)
        {
            if (dialog is BackupDestinationDialogViewModel destination)
            {
                destination.StartCommand.Execute(null);
            }
            else
            {
                dialog.Dismiss();
            }
            return dialog.Completion;
        }
    }

    [Fact]
    public Task A_trusted_phone_is_backed_up_into_the_destination_the_welcome_page_lists_it_and_a_later_destination_keeps_it_recognised() => UiThread.Run(async () =>
    {
        var paths = new AppDataPaths(Path.Combine(_root, "data"));
        paths.EnsureCreated();
        var settings = SettingsStore.Load(paths.SettingsFile);
        var destination = Path.Combine(_root, "destination");
        settings.BackupDestination = destination;
        var operations = new OperationTracker();
        // The session factory goes through DemoEdition.Restrict, so the demo's limits apply to
        // this run too.
        var shell = new ShellViewModel(new BackupLocator(),
            DemoEdition.Restrict(new BackupSessionFactory(paths, new IndexCacheStore(paths), new BackupMetadataReader())),
            PasswordStore.Create(paths), new RunningUsbmuxd(), operations, new StartingDialogs(), settings,
            () => Task.FromResult<string?>(null), _ => Task.CompletedTask,
            new UsbmuxDeviceMonitor(), new UsbmuxDeviceConnector(Path.Combine(_root, "pairing")));
        // One budget covers the whole flow: listing, trust and both backups.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await shell.Devices!.StartAsync(timeout.Token);
        var device = Assert.Single(shell.Devices.Devices);
        // Trust is asked for only when the device is not ready yet; a phone already paired skips
        // it.
        if (!device.IsReady)
        {
            await device.TrustCommand.ExecuteAsync(null);
        }
        Assert.True(device.IsReady);

        await device.BackUpCommand.ExecuteAsync(null);

        var backup = Assert.Single(operations.Operations);
        Assert.Equal(OperationState.Completed, backup.State);
        // The backup lands in a folder named by the UDID under the chosen destination.
        var folder = Path.Combine(destination, Udid);
        Assert.IsType<ProbeResult.Backup>(await new BackupLocator().ProbeAsync(folder, timeout.Token));
        Assert.Contains(shell.Welcome.Backups, row => row.FolderText == folder);
        Assert.NotNull(settings.DeviceRecord(Udid).LastSuccessfulBackup);

        // A backup to a second folder confirms that one; the marker beside the first still
        // vouches for it, and Settings names the new destination.
        var second = Path.Combine(_root, "second");
        settings.BackupDestination = second;
        await device.BackUpCommand.ExecuteAsync(null);
        // Both the first and the second backup must have completed.
        Assert.All(operations.Operations, operation => Assert.Equal(OperationState.Completed, operation.State));
        // Null means no refusal: the first folder is still accepted for this device after the
        // destination moved.
        Assert.Null(BackupDestinationGuard.RefusalFor(destination, settings, Udid, "Test iPhone"));
        Assert.True(SettingsStore.SameLocation(second, shell.Settings.BackupDestination));
        // The monitor is stopped before the shell is disposed.
        shell.Devices.Stop();
        await shell.DisposeAsync();
    });
}
