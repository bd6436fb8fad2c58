using System.Security.Cryptography;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Devices;
using Valdetec.Core.Library;
using Valdetec.Devices;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Tests.Infrastructure;

/// <summary>
/// Restore to an iPhone, past the demo's device-changes gate: the restore workflow as the program joins it, with
/// the stand-in phone. The phone is named by a setting of the whole process, so these run in its collection.
/// </summary>
[Collection("StandInPhoneTests")]
public sealed class RestoreWorkflowTests : IDisposable
{
    private const string Udid = "00008110-000A1B2C3D4E5F60";
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-restore-").FullName;
    private readonly string _phone;

    public RestoreWorkflowTests()
    {
        // The phone is the test backup with the identity an iPhone writes into Manifest.plist.
        _phone = TestBackup.Create(Path.Combine(_root, "phone"));
        var manifestPath = Path.Combine(_phone, "Manifest.plist");
        var manifest = (NSDictionary)PropertyListParser.Parse(manifestPath);
        manifest.Add("Lockdown", new NSDictionary
        {
            { "DeviceName", "Test iPhone" }, { "UniqueDeviceID", Udid }, { "SerialNumber", "F2LXK0AAAAAA" },
            { "ProductType", "iPhone14,2" }, { "ProductVersion", "17.5.1" }, { "BuildVersion", "21F90" },
        });
        File.WriteAllBytes(manifestPath, BinaryPropertyListWriter.WriteToArray(manifest));
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", _phone);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VALDETEC_STUB_DEVICE_BACKUP", null);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task ALibrarySnapshotIsRestoredToThePhoneAndItsJournalRecordsTheCompletedRestore()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        var catalog = new SqliteBackupLibrary(Path.Combine(_root, "library", "library.db"));
        var objects = new ContentAddressedObjectStore(Path.Combine(_root, "library", "objects"));
        var finalizer = new SnapshotFinalizer(catalog, objects);
        using var managed = new ManagedBackupLibraryService(catalog, finalizer, objects);
        var integrity = new SnapshotIntegrityVerifier(catalog, objects);
        var views = new SealedSnapshotViewService(catalog, objects);
        var metadata = new BackupMetadataReader();
        var connector = new UsbmuxDeviceConnector(Path.Combine(_root, "pairing"));
        var journals = new RestoreJournalFactory(Path.Combine(_root, "restore", "journals"));
        var workflow = new RestoreWorkflowService(catalog, objects, managed, finalizer, integrity,
            new SelectiveSnapshotDerivationService(catalog, objects, views, integrity, metadata),
            new RestoreCoordinator(new RestorePreflightService(catalog, null, TimeSpan.FromHours(6)),
                new RestoreStagingService(views, catalog), journals, connector),
            new PostRestoreVerificationService(journals, connector, finalizer, integrity),
            journals, connector, metadata,
            new RestoreWorkflowOptions
            {
                WorkRoot = Path.Combine(_root, "restore"), BackupDestination = () => Path.Combine(_root, "backups"),
                RestartGracePeriod = TimeSpan.Zero, ReconnectPollInterval = TimeSpan.Zero, SettleAfterReconnect = TimeSpan.Zero,
            });

        // The snapshot is the phone as it is now, kept in the library and checked.
        var backup = await metadata.ReadDescriptorAsync(new BackupLocation(_phone), timeout.Token);
        var external = await managed.TrackExternalAsync(backup, DeviceTransport.Local, timeout.Token);
        var snapshot = (await managed.AdoptAsync(external, progress: null, timeout.Token)).Snapshot;
        Assert.True((await integrity.VerifyAsync(snapshot.Id, IntegrityLevel.Deep, timeout.Token)).IsValid);
        await using (var connection = await connector.ConnectAsync(Udid, timeout.Token))
        {
            Assert.True(await connection.EnsureTrustedAsync(new Progress<TrustState>(), timeout.Token));
        }

        // Then the phone changes: the restore must bring the snapshot's file back.
        var info = Path.Combine(_phone, "Info.plist");
        var changed = (NSDictionary)PropertyListParser.Parse(info);
        changed["Product Version"] = new NSString("17.5.2");
        File.WriteAllText(info, changed.ToXmlPropertyList());

        var result = await workflow.RunAsync(
            new RestoreRequest(RestoreSourceRef.Library(snapshot.Id), Udid, RestoreMode.Everything, new HashSet<CategoryId>(),
                ConfirmationDeviceName: "Test iPhone"),
            null, timeout.Token);

        Assert.True(result.Outcome == RestoreOutcome.Succeeded, result.Headline + " " + result.Detail + string.Join("; ", (result.Checks ?? []).Select(c => c.Code + ": " + c.Detail)));
        await foreach (var file in catalog.EnumerateFilesAsync(snapshot.Id, cancellationToken: timeout.Token))
        {
            var held = Path.Combine(_phone, file.RelativePath);
            Assert.Equal(file.Sha256, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(held))));
        }

        var journal = await journals.OpenAsync(Guid.ParseExact(Path.GetFileNameWithoutExtension(result.JournalPath!), "N"), timeout.Token);
        await using (journal)
        {
            var states = (await journal.ReadAllAsync(timeout.Token)).Select(entry => entry.State).ToArray();
            Assert.Equal([RestoreOperationState.Started, RestoreOperationState.Prepared, RestoreOperationState.AboutToChangeDevice,
                RestoreOperationState.Restored, RestoreOperationState.VerifyingByBackup, RestoreOperationState.Completed,
                RestoreOperationState.Succeeded], states);
        }
        Assert.Empty(await workflow.FindInterruptedAsync(timeout.Token));
    }
}
