using System.Security.Cryptography;
using System.Text;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Keybag;
using Valdetec.Core.Manifest;
using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Categories;
using Valdetec.Infrastructure.Crypto;
using Valdetec.Infrastructure.Files;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Messaging;
using Valdetec.Infrastructure.Sqlite;
using Valdetec.Infrastructure.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Sessions;

/// <summary>
/// Opens a backup for reading: unlocks it when it is encrypted, opens its Manifest.db, builds or
/// reuses the index of its files, and joins the readers of every category into one session.
/// </summary>
public sealed class BackupSessionFactory : IBackupSessionFactory
{
    private readonly AppDataPaths _paths;
    private readonly IndexCacheStore _indexCache;
    private readonly IBackupMetadataReader _metadata;
    private readonly ILogger _logger;

    public BackupSessionFactory(
        AppDataPaths paths,
        IndexCacheStore indexCache,
        IBackupMetadataReader metadata,
        ILogger<BackupSessionFactory>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(indexCache);
        ArgumentNullException.ThrowIfNull(metadata);
        _paths = paths;
        _indexCache = indexCache;
        _metadata = metadata;
        _logger = logger ?? (ILogger)NullLogger.Instance;
    }

    public async Task<OpenResult> OpenAsync(
        BackupDescriptor descriptor,
        string? password,
        IProgress<OpenProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        progress ??= new Progress<OpenProgress>();
        var location = descriptor.Location;

        // A missing Manifest.db is reported the same way as a legacy backup, before any scratch
        // folder exists.
        if (descriptor.Format == BackupFormat.LegacyMbdb || !File.Exists(location.ManifestDbPath))
        {
            return new OpenResult.Unsupported(
                "This backup keeps its list of files in Manifest.mbdb, the format of iOS 9 and earlier, which Valdetec can't read.");
        }

        progress.Report(new OpenProgress(OpenPhase.ReadingMetadata));
        var header = await _metadata.ReadManifestHeaderAsync(location, cancellationToken).ConfigureAwait(false);

        // Each open gets its own folder, so concurrent sessions stay apart. Every return and throw
        // below must delete it.
        var scratch = Path.Combine(_paths.Scratch, "session-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        // These are declared outside the try so the catch can release whatever was opened before a
        // failure.
        UnlockedKeybag? keys = null;
        ManifestDatabase? manifest = null;
        try
        {
            if (header.IsEncrypted)
            {
                if (string.IsNullOrEmpty(password))
                {
                    // A return never reaches the catch, so each early exit deletes the scratch
                    // folder itself.
                    DeleteScratch(scratch);
                    return OpenResult.PasswordRequired.Instance;
                }

                if (!header.HasKeybag || !header.HasManifestKey)
                {
                    DeleteScratch(scratch);
                    return new OpenResult.Unsupported("This encrypted backup is missing its keybag or the key to its file list, so it can't be opened.");
                }

                progress.Report(new OpenProgress(OpenPhase.DerivingKey));
                keys = await UnlockAsync(header, password, cancellationToken).ConfigureAwait(false);
                if (keys is null)
                {
                    DeleteScratch(scratch);
                    return OpenResult.WrongPassword.Instance;
                }

                // The unwrapped key is 12 bytes shorter than its wrapped blob: a 44-byte blob
                // gives a 32-byte key.
                var manifestKey = new byte[header.ManifestKeyBlob.Length - 12];
                try
                {
                    // A key that fails to unwrap is reported as a wrong password too. The keybag
                    // is disposed here because this return skips the catch.
                    if (!keys.TryUnwrapItemKey(header.ManifestKeyBlob.Span, manifestKey, out _, out _))
                    {
                        keys.Dispose();
                        DeleteScratch(scratch);
                        return OpenResult.WrongPassword.Instance;
                    }

                    progress.Report(new OpenProgress(OpenPhase.DecryptingManifest));
                    var plain = Path.Combine(scratch, "Manifest.db");
                    // The decrypted copy lives in scratch, so it is removed with the session. A
                    // plain backup's Manifest.db is read in place instead.
                    await ManifestDecryptor.DecryptAsync(location.ManifestDbPath, manifestKey, plain, null, cancellationToken).ConfigureAwait(false);
                    progress.Report(new OpenProgress(OpenPhase.VerifyingManifest));
                    manifest = await ManifestDatabase.OpenAsync(plain, readsInPlace: false, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // This runs on every path, including a failed decryption.
                    CryptographicOperations.ZeroMemory(manifestKey);
                }
            }
            else
            {
                progress.Report(new OpenProgress(OpenPhase.VerifyingManifest));
                manifest = await ManifestDatabase.OpenAsync(location.ManifestDbPath, readsInPlace: true, cancellationToken).ConfigureAwait(false);
            }

            var (catalogTask, persistent, building) = await StartIndexAsync(descriptor, manifest, scratch, progress, cancellationToken).ConfigureAwait(false);
            var catalog = new ProgressiveIndexCatalog(manifest, catalogTask, building);
            try
            {
                // The index is needed before anything is listed, so opening waits for it.
                await catalog.Ready.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // The outer catch releases only the manifest, keys and scratch, so the catalog and
                // its index build are disposed here.
                await catalog.DisposeAsync().ConfigureAwait(false);
                throw;
            }

            progress.Report(new OpenProgress(OpenPhase.ReadingApps));
            var apps = await _metadata.ReadInstalledAppsAsync(location, cancellationToken).ConfigureAwait(false);

            var files = new BackupFileSystem(location.Root, manifest, keys);
            var extraction = new ExtractionService(catalog, files, manifest);
            var databases = new SessionDatabases(catalog, files, Path.Combine(scratch, "databases"), ScratchSpace.FreeBytes);
            var categories = new CategoryRegistry(databases, catalog, files, _logger, apps);
            // Without a contacts reader, names fall back to AddressBookNames.None.
            var names = categories.Find<IContactsProvider>() is { } contacts ? new AddressBookNames(contacts) : AddressBookNames.None;
            var keychain = new BackupKeychain();
            var messengers = MessengerDiscoveryRegistry.Create(
                catalog, files, apps, keychain, Path.Combine(scratch, "messengers"), descriptor.Date,
                categories.Find<IMessagesProvider>(), names);
            var messengerSearch = new MessengerSearchService(Path.Combine(scratch, "messenger-search.db"), messengers);
            // An app missing from the list is labelled by its bundle identifier.
            var check = new BackupChecker(descriptor, manifest, keys, bundle => apps.Find(bundle)?.Label ?? bundle);

            // DisposeAsync must capture these copies. Keys and manifest are set to null below, so
            // capturing them directly would release nothing.
            var openedManifest = manifest;
            var openedKeys = keys;
            // Disposal runs from the readers down to what they read: the catalog goes before the
            // manifest and keys. Scratch is deleted last because the databases and the search
            // index live in it.
            async ValueTask DisposeAsync()
            {
                await messengerSearch.DisposeAsync().ConfigureAwait(false);
                if (messengers is IAsyncDisposable disposableMessengers)
                {
                    await disposableMessengers.DisposeAsync().ConfigureAwait(false);
                }

                await categories.DisposeAsync().ConfigureAwait(false);
                await databases.DisposeAsync().ConfigureAwait(false);
                await catalog.DisposeAsync().ConfigureAwait(false);
                await openedManifest.DisposeAsync().ConfigureAwait(false);
                openedKeys?.Dispose();
                DeleteScratch(scratch);
            }

            progress.Report(new OpenProgress(OpenPhase.Ready, 1));
            // Ownership passes to the session, and setting these to null keeps the catch from
            // releasing what the session now holds.
            keys = null;
            manifest = null;
            return new OpenResult.Opened(new BackupSession(
                descriptor, catalog, files, extraction, apps, categories, messengers, messengerSearch, keychain,
                isUnlocked: header.IsEncrypted, indexIsPersistent: persistent, scratch, DisposeAsync, names, check));
        }
        catch
        {
            if (manifest is not null)
            {
                await manifest.DisposeAsync().ConfigureAwait(false);
            }

            keys?.Dispose();
            DeleteScratch(scratch);
            throw;
        }
    }

    /// <summary>
    /// Reuses the cached index of a plain backup or builds one. An encrypted backup's index is
    /// built in the session's scratch folder and never kept, since it names every file in the backup.
    /// </summary>
    private async Task<(Task<IndexCatalog> Catalog, bool Persistent, CancellationTokenSource Building)> StartIndexAsync(
        BackupDescriptor descriptor, IManifestDatabase manifest, string scratch, IProgress<OpenProgress> progress, CancellationToken cancellationToken)
    {
        var building = new CancellationTokenSource();
        var fingerprint = Fingerprint.Compute(descriptor);
        // Only plain backups use the persistent cache, so an encrypted backup's index is rebuilt
        // on every open.
        if (!descriptor.IsEncrypted)
        {
            progress.Report(new OpenProgress(OpenPhase.LoadingIndex));
            if (await _indexCache.TryGetAsync(fingerprint, cancellationToken).ConfigureAwait(false) is { } cached)
            {
                // A cached index opens straight away, nothing is built, and building is returned
                // unused.
                return (IndexCatalog.OpenAsync(cached, true, null, cancellationToken), true, building);
            }
        }

        progress.Report(new OpenProgress(OpenPhase.BuildingIndex));
        var meta = new Dictionary<string, string>(StringComparer.Ordinal) { [IndexSchema.MetaFingerprint] = fingerprint };
        var indexProgress = new Progress<IndexBuildProgress>(step => progress.Report(new OpenProgress(
            OpenPhase.BuildingIndex, step.TotalRows > 0 ? (double)step.RowsIndexed / step.TotalRows : null)));
        var token = building.Token;
        var persistent = !descriptor.IsEncrypted;
        async Task<IndexCatalog> BuildAsync()
        {
            // A persistent build writes to the slot BeginBuild reserves, and an encrypted one
            // writes only into scratch.
            var path = persistent ? _indexCache.BeginBuild(fingerprint) : Path.Combine(scratch, "index.db");
            try
            {
                await new IndexBuilder().BuildAsync(manifest, path, meta, indexProgress, token).ConfigureAwait(false);
            }
            catch
            {
                if (persistent)
                {
                    // A failed or cancelled build leaves no half-written index in the cache.
                    _indexCache.DiscardBuild(path);
                }

                throw;
            }

            if (persistent)
            {
                // The path Commit returns is the one opened, not the build path.
                path = _indexCache.Commit(fingerprint, path);
            }

            return await IndexCatalog.OpenAsync(path, persistent, null, token).ConfigureAwait(false);
        }

        // The build listens only to building's token, not the caller's. CancellationToken.None
        // makes sure the task always starts.
        return (Task.Run(BuildAsync, CancellationToken.None), persistent, building);
    }

    /// <summary>Unlocks the keybag with the password; null when the password is wrong.</summary>
    private static async Task<UnlockedKeybag?> UnlockAsync(ManifestHeader header, string password, CancellationToken cancellationToken)
    {
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            // Key derivation runs off the calling thread, and the token can stop it only before it
            // starts.
            var unlocked = await Task.Run(() => KeybagUnlocker.Unlock(Keybag.Parse(header.Keybag), passwordBytes), cancellationToken)
                .ConfigureAwait(false);
            // Any result other than success counts as a wrong password.
            return unlocked is UnlockResult.Success success ? success.Keys : null;
        }
        finally
        {
            // The password bytes are zeroed even when unlocking throws.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    private void DeleteScratch(string scratch)
    {
        try
        {
            // Deleting twice is harmless. Only I/O and access errors are swallowed; anything else
            // propagates.
            if (Directory.Exists(scratch))
            {
                Directory.Delete(scratch, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A folder still in use is left to the sweep at the next start.
            _logger.LogWarning(exception, "A session's scratch folder could not be removed.");
        }
    }

    /// <summary>The keychain of the backup as the messenger readers see it.</summary>
    private sealed class BackupKeychain : IMessengerKeychainReader;
}
