using Valdetec.Core.Devices;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.DeviceSupport;
using Valdetec.Desktop.ViewModels;
using Valdetec.Devices;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Secrets;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Tests.Jobs;

/// <summary>A phone on USB: it appears, is trusted, keeps the demo's gates, and goes when unplugged.</summary>
[Collection("StandInPhoneTests")]
public sealed class PhoneOnUsbTests : IDisposable
{
    private const string Udid = "00008110-000A1B2C3D4E5F61";
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-phone-").FullName;

    public PhoneOnUsbTests()
    {
        var phone = Devices.StandInPhoneTests.CreatePhone(Path.Combine(_root, "phone"), Udid);
        // The variable is process-wide. Sharing the "StandInPhoneTests" collection keeps tests
        // that set it from running together.
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", phone);
    }

    public void Dispose()
    {
        // Cleared here too, so a test that fails before its unplug step leaves it unset.
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", null);
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public Task Device_support_setup_offers_the_install_and_says_it_is_for_Windows_only_here() => UiThread.Run(async () =>
    {
        // With no usbmuxd running, the setup card is expected to appear.
        var probe = new NoUsbmuxd();
        var processes = new DeviceSupportProcessRunner();
        var provisioner = new AppleDeviceSupportProvisioner(new AppleDeviceSupportDetector(probe), probe,
            [new StoreAppleDevicesProvider(processes)], processes);
        var devices = new DevicesViewModel(new UsbmuxDeviceMonitor(), new UsbmuxDeviceConnector(Path.Combine(_root, "pairing")),
            probe, _ => Task.CompletedTask, provisioner);
        var setup = new DeviceSupportSetupViewModel(provisioner, devices, null);

        await devices.ProbeAsync(CancellationToken.None);
        Assert.True(setup.IsVisible);
        await setup.StartCommand.ExecuteAsync(null);

        Assert.Equal(DeviceSupportOutcomeKind.Unsupported, setup.Outcome?.Kind);
        Assert.Equal("Installing Apple's iPhone driver automatically is available on Windows only.", setup.Summary);
        Assert.False(setup.IsWorking);
    });

    [Fact]
    public Task The_phone_is_listed_trusted_kept_behind_the_demo_gates_and_gone_when_unplugged() => UiThread.Run(async () =>
    {
        var paths = new AppDataPaths(Path.Combine(_root, "data"));
        paths.EnsureCreated();
        await using var shell = new ShellViewModel(new BackupLocator(),
            DemoEdition.Restrict(new BackupSessionFactory(paths, new IndexCacheStore(paths), new BackupMetadataReader())),
            PasswordStore.Create(paths), new RunningUsbmuxd(), new OperationTracker(), new NoDialogs(), SettingsStore.Load(paths.SettingsFile),
            () => Task.FromResult<string?>(null), _ => Task.CompletedTask,
            new UsbmuxDeviceMonitor(), new UsbmuxDeviceConnector(Path.Combine(_root, "pairing")));
        // One 30-second limit covers starting the monitor and waiting for the unplug.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        await shell.Devices!.StartAsync(timeout.Token);
        var device = Assert.Single(shell.Devices.Devices);
        Assert.Equal("Test iPhone", device.Name);
        await device.TrustCommand.ExecuteAsync(null);
        Assert.True(device.IsReady);

        // Encryption changes and automatic backups stay off in this edition; the switch only shows its note.
        Assert.NotEqual(true, device.EncryptionCard?.IsOffered);
        device.AutoBackupEnabled = true;
        Assert.Equal(DemoEdition.AutoBackupNote(true), device.AutoBackupNote);
        Assert.NotNull(device.AutoBackupNote);

        // Clearing the variable stands in for unplugging. Poll up to 50 × 100 ms for the list to
        // empty.
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", null);
        for (var look = 0; look < 50 && shell.Devices.HasDevices; look++)
            await Task.Delay(100, timeout.Token);
        Assert.Empty(shell.Devices.Devices);
        shell.Devices.Stop();
    });
}
