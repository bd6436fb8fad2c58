using Microsoft.Data.Sqlite;
using Valdetec.Core.Backups;
using Valdetec.Core.Library;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Library;

namespace Valdetec.Tests.Infrastructure;

/// <summary>
/// The managed library as the program joins it: a backup is tracked, adopted into the object store,
/// verified, repaired and carried through an archive.
/// </summary>
public sealed class LibraryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-library-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    private sealed record Library(SqliteBackupLibrary Catalog, ContentAddressedObjectStore Objects, ManagedBackupLibraryService Service);

    private Library Open(string name)
    {
        var catalog = new SqliteBackupLibrary(Path.Combine(_root, name, "library.db"));
        var objects = new ContentAddressedObjectStore(Path.Combine(_root, name, "objects"));
        return new Library(catalog, objects, new ManagedBackupLibraryService(catalog, new SnapshotFinalizer(catalog, objects), objects));
    }

    private async Task<(Library Library, SnapshotDescriptor Adopted)> AdoptSampleAsync()
    {
        var library = Open("main");
        var location = new BackupLocation(TestBackup.Create(_root));
        var backup = await new BackupMetadataReader().ReadDescriptorAsync(location, CancellationToken.None);
        var external = await library.Service.TrackExternalAsync(backup, DeviceTransport.Local, CancellationToken.None);
        var adopted = await library.Service.AdoptAsync(external, progress: null, CancellationToken.None);
        return (library, adopted.Snapshot);
    }

    [Fact]
    public async Task AnAdoptedBackupIsStoredAndPassesADeepCheck()
    {
        var (library, adopted) = await AdoptSampleAsync();
        using var service = library.Service;

        Assert.Equal(SnapshotState.Sealed, adopted.State);
        Assert.Contains("managed", adopted.Tags);
        Assert.Equal(5, adopted.FileCount);
        var files = new List<SnapshotObjectReference>();
        await foreach (var file in library.Catalog.EnumerateFilesAsync(adopted.Id, cancellationToken: CancellationToken.None))
        {
            files.Add(file);
        }

        Assert.Contains(files, file => file.RelativePath == "Manifest.db");
        Assert.All(files, file => Assert.True(library.Objects.TryGetPhysicalPath(file.Sha256, out var path) && File.Exists(path)));

        var report = await new SnapshotIntegrityVerifier(library.Catalog, library.Objects)
            .VerifyAsync(adopted.Id, IntegrityLevel.Deep, CancellationToken.None);

        Assert.True(report.IsValid, string.Join("; ", report.Issues.Select(issue => issue.Message)));
        Assert.Equal(adopted.FileCount, report.CheckedFiles);
        Assert.Equal(SnapshotIntegrity.Verified, (await library.Catalog.GetSnapshotAsync(adopted.Id, CancellationToken.None))!.Integrity);
    }

    [Fact]
    public async Task AFullCheckFindsAChangedObjectAndTheRepairedCopyLeavesItOut()
    {
        var (library, adopted) = await AdoptSampleAsync();
        using var service = library.Service;
        SnapshotObjectReference? status = null;
        await foreach (var file in library.Catalog.EnumerateFilesAsync(adopted.Id, cancellationToken: CancellationToken.None))
        {
            if (file.RelativePath == "Status.plist")
            {
                status = file;
            }
        }

        Assert.NotNull(status);
        Assert.True(library.Objects.TryGetPhysicalPath(status.Sha256, out var path));
        var bytes = File.ReadAllBytes(path!);
        bytes[^2] ^= 0x5A;
        File.WriteAllBytes(path!, bytes);
        var verifier = new SnapshotIntegrityVerifier(library.Catalog, library.Objects);

        var quick = await verifier.VerifyAsync(adopted.Id, IntegrityLevel.Quick, CancellationToken.None);
        var full = await verifier.VerifyAsync(adopted.Id, IntegrityLevel.Full, CancellationToken.None);
        var repair = await new SnapshotRepairService(library.Catalog, library.Objects, verifier)
            .RepairDerivedStateAsync(adopted.Id, CancellationToken.None);

        Assert.True(quick.IsValid);
        Assert.False(full.IsValid);
        var issue = Assert.Single(full.Issues);
        Assert.Equal("object_checksum", issue.Code);
        Assert.Equal("Status.plist", issue.RelativePath);
        Assert.Equal(SnapshotIntegrity.ChecksumsChanged, (await library.Catalog.GetSnapshotAsync(adopted.Id, CancellationToken.None))!.Integrity);
        Assert.Equal(adopted.FileCount - 1, repair.Snapshot.FileCount);
        Assert.Equal(adopted.Id, repair.Snapshot.Lineage.RepairedFromId);
        Assert.Equal(SnapshotIntegrity.Repaired, repair.Snapshot.Integrity);
    }

    [Fact]
    public async Task AnEncryptedArchiveComesBackWholeWithItsPasswordOnly()
    {
        var (library, adopted) = await AdoptSampleAsync();
        using var service = library.Service;
        var archivePath = Path.Combine(_root, "snapshot.valdetec");
        await using (var destination = File.Create(archivePath))
        {
            var result = await new ValdetecArchiveService(library.Catalog, library.Objects, Path.Combine(_root, "scratch"))
                .ExportAsync(adopted.Id, destination, new ArchiveExportOptions(true, "archive-pass".AsMemory()), CancellationToken.None);
            Assert.Equal(adopted.FileCount, result.FileCount);
        }

        var other = Open("other");
        using var otherService = other.Service;
        await other.Catalog.InitializeAsync(CancellationToken.None);
        var archives = new ValdetecArchiveService(other.Catalog, other.Objects, Path.Combine(_root, "scratch-other"));

        await Assert.ThrowsAnyAsync<Exception>(() => archives.ImportAsync(archivePath, "wrong-pass".AsMemory(), CancellationToken.None));
        var imported = await archives.ImportAsync(archivePath, "archive-pass".AsMemory(), CancellationToken.None);

        Assert.Equal(adopted.FileCount, imported.Snapshot.FileCount);
        Assert.Equal(adopted.TotalBytes, imported.Snapshot.TotalBytes);
        Assert.Contains("imported", imported.Snapshot.Tags);
        var report = await new SnapshotIntegrityVerifier(other.Catalog, other.Objects)
            .VerifyAsync(imported.Snapshot.Id, IntegrityLevel.Deep, CancellationToken.None);
        Assert.True(report.IsValid, string.Join("; ", report.Issues.Select(issue => issue.Message)));
    }
}
