using Valdetec.Core.Backups;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Demo;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Storage;
using Valdetec.Tests.Infrastructure;

namespace Valdetec.Tests.Jobs;

/// <summary>Opens the test backup (a call history and nothing else) the way the program does: the demo-restricted session factory.</summary>
internal static class JobSession
{
    internal static async Task<BackupSession> OpenAsync(string root)
    {
        var paths = new AppDataPaths(Path.Combine(root, "data"));
        paths.EnsureCreated();
        var backup = TestBackup.Create(Directory.CreateDirectory(Path.Combine(root, "backups")).FullName);
        // The descriptor read from the backup folder is what the factory opens.
        var descriptor = await new BackupMetadataReader().ReadDescriptorAsync(new BackupLocation(backup), default);
        // Wrapped in DemoEdition.Restrict, as the program does, so tests meet the demo's limits.
        var factory = DemoEdition.Restrict(new BackupSessionFactory(paths, new IndexCacheStore(paths), new BackupMetadataReader()));
        // Any result other than Opened fails the test here.
        return Assert.IsType<OpenResult.Opened>(await factory.OpenAsync(descriptor, null, new Progress<OpenProgress>(), default)).Session;
    }
}
