/*
 * Builds a reader for a Facebook Messenger message store, taking either a legacy path or a
 * Lightspeed path depending on the store facts. Each path opens the message database as plain
 * SQLite through the materializer and passes it to an adapter. Most failures become an outcome
 * with no adapter, a schema state, a completeness value, a fingerprint and an explanation for the
 * user. Cancellation is rethrown rather than turned into an outcome. The adapter owns the opened
 * database once it is created. Until then, the path's finally block disposes it.
 */
using System.IO;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal static class FacebookMessengerReaders
{
    /// <summary>
    /// The method is not async, so a null argument, a missing message store or an unhandled state
    /// throws directly to the caller instead of returning a faulted task. Only the two listed
    /// states reach a reader, and each gets its own path.
    /// </summary>
    public static Task<FacebookMessengerReaderOutcome> CreateAsync(
        FacebookMessengerStoreFacts facts,
        MessengerProtectedDatabaseMaterializer databases,
        IBackupCatalog catalog,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(databases);
        ArgumentNullException.ThrowIfNull(catalog);
        // This check is what makes the later `facts.MessageStore!` dereferences in both paths
        // sound.
        if (facts.MessageStore is null)
        {
            throw new ArgumentException("The Messenger store facts do not name a message store.", nameof(facts));
        }

        return facts.State switch
        {
            FacebookMessengerStoreState.LegacyMessageStorePresent =>
                CreateLegacyAsync(facts, databases, containers, appVersion, cancellationToken),
            FacebookMessengerStoreState.ReadableLightspeedMessages =>
                CreateLightspeedAsync(facts, databases, catalog, containers, appVersion, cancellationToken),
            _ => throw new ArgumentException(
                $"Messenger store state '{facts.State}' has no semantic reader.", nameof(facts))
        };
    }

    private static async Task<FacebookMessengerReaderOutcome> CreateLegacyAsync(
        FacebookMessengerStoreFacts facts,
        MessengerProtectedDatabaseMaterializer databases,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        CancellationToken cancellationToken)
    {
        // These three locals let the shared finally block tell whether the adapter now owns `orca`
        // or whether this method must dispose it.
        MessengerSqliteDatabase? orca = null;
        var ownershipTransferred = false;
        FacebookMessengerReaderOutcome? result = null;
        try
        {
            try
            {
                orca = await databases.OpenPlainAsync(
                    facts.MessageStore!,
                    cancellationToken).ConfigureAwait(false);
                var schemaProfile = await FacebookMessengerLegacySchemaProfiles.ResolveAsync(
                    orca,
                    cancellationToken).ConfigureAwait(false);
                // An unregistered legacy schema is reported as an outcome rather than thrown. The
                // database's own schema hash is kept so the unknown layout can be identified.
                if (schemaProfile is null)
                {
                    result = new FacebookMessengerReaderOutcome(
                        null,
                        MessengerSchemaState.NewAppSchema,
                        MessengerProtectedStoreState.NotRequired,
                        MessengerCompleteness.PartialSynchronizedCache,
                        orca.Schema.Sha256,
                        "Messenger's legacy orca2 message cache is readable ordinary SQLite, but this exact table and column schema has not been registered. Valdetec does not call this an empty or cloud-only inbox and will not guess at its records; every store file remains available in File System.");
                }
                else
                {
                    // Contact lookups are loaded before the adapter is built. An
                    // `InvalidDataException`, `IOException` or `SqliteException` raised while
                    // loading them falls into the catches below.
                    var directory = await LoadDirectoryAsync(
                        orca,
                        facts.ContactStore,
                        databases,
                        cancellationToken).ConfigureAwait(false);
                    var adapter = await FacebookMessengerLegacyAdapter.CreateAsync(
                        orca,
                        schemaProfile,
                        directory,
                        containers,
                        appVersion,
                        cancellationToken).ConfigureAwait(false);
                    // The flag is set only after `CreateAsync` returns, so a throwing adapter
                    // constructor still leaves `orca` to be disposed by the finally block.
                    ownershipTransferred = true;
                    result = Ready(adapter);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidDataException exception)
            {
                // Schema-contract violations from opening, profile resolution, directory loading
                // or adapter creation land here. If opening itself threw, `orca` is still null,
                // which is why the fingerprint uses `?.`.
                result = new FacebookMessengerReaderOutcome(
                    null,
                    MessengerSchemaState.NewAppSchema,
                    MessengerProtectedStoreState.NotRequired,
                    MessengerCompleteness.PartialSynchronizedCache,
                    orca?.Schema.Sha256,
                    $"Messenger's legacy orca2 message cache is present, but its required table contract is new. {exception.Message} Valdetec did not guess at records; every store file remains available in File System.");
            }
            catch (Exception exception) when (exception is IOException or SqliteException)
            {
                // This catch is reached when the copied file cannot be read as SQLite. The
                // fingerprint may be null if the open never completed.
                result = new FacebookMessengerReaderOutcome(
                    null,
                    MessengerSchemaState.Damaged,
                    MessengerProtectedStoreState.NotRequired,
                    MessengerCompleteness.PartialSynchronizedCache,
                    orca?.Schema.Sha256,
                    "Messenger's legacy orca2 message cache is present, but its private session copy could not be read as ordinary SQLite. Valdetec did not interpret records; every store file remains available in File System.");
            }
        }
        finally
        {
            if (!ownershipTransferred && orca is not null)
            {
                await orca.DisposeAsync().ConfigureAwait(false);
            }
        }

        // Every route that does not throw assigns `result`, so the null-forgiving operator holds
        // here.
        return result!;
    }

    /// <summary>
    /// The contact store is optional, and an unreadable one does not stop message reading. The
    /// directory is loaded from `orca` alone, with the contact state recording why. `omnistore` is
    /// disposed as soon as `LoadAsync` completes or throws, so the directory may use it only during
    /// the load.
    /// </summary>
    private static async Task<FacebookMessengerLegacyDirectory> LoadDirectoryAsync(
        MessengerSqliteDatabase orca,
        BackupEntry? contactStore,
        MessengerProtectedDatabaseMaterializer databases,
        CancellationToken cancellationToken)
    {
        if (contactStore is null)
        {
            return await FacebookMessengerLegacyDirectory.LoadAsync(
                orca,
                null,
                FacebookContactStoreState.NotPresent,
                cancellationToken).ConfigureAwait(false);
        }

        MessengerSqliteDatabase? omnistore = null;
        try
        {
            omnistore = await databases.OpenPlainAsync(contactStore, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException)
        {
            // Open failures of these three types are absorbed here. The null value then selects
            // `FacebookContactStoreState.Unreadable` below.
            omnistore = null;
        }

        try
        {
            return await FacebookMessengerLegacyDirectory.LoadAsync(
                orca,
                omnistore,
                omnistore is null
                    ? FacebookContactStoreState.Unreadable
                    : FacebookContactStoreState.Read,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (omnistore is not null)
            {
                await omnistore.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// This path mirrors the legacy one but has no schema-profile step. It passes the catalog and
    /// the materializer's file system to the adapter. Its failure outcomes report
    /// `CompleteLocalStore` rather than `PartialSynchronizedCache`.
    /// </summary>
    private static async Task<FacebookMessengerReaderOutcome> CreateLightspeedAsync(
        FacebookMessengerStoreFacts facts,
        MessengerProtectedDatabaseMaterializer databases,
        IBackupCatalog catalog,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        CancellationToken cancellationToken)
    {
        MessengerSqliteDatabase? lightspeed = null;
        var ownershipTransferred = false;
        FacebookMessengerReaderOutcome? result = null;
        try
        {
            try
            {
                lightspeed = await databases.OpenPlainAsync(
                    facts.MessageStore!,
                    cancellationToken).ConfigureAwait(false);
                var adapter = await FacebookMessengerLightspeedAdapter.CreateAsync(
                    lightspeed,
                    containers,
                    appVersion,
                    catalog,
                    databases.FileSystem,
                    cancellationToken).ConfigureAwait(false);
                // As in the legacy path, ownership passes only after the adapter exists. Otherwise
                // the finally block disposes `lightspeed`.
                ownershipTransferred = true;
                result = Ready(adapter);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (InvalidDataException exception)
            {
                result = new FacebookMessengerReaderOutcome(
                    null,
                    MessengerSchemaState.NewAppSchema,
                    MessengerProtectedStoreState.NotRequired,
                    MessengerCompleteness.CompleteLocalStore,
                    lightspeed?.Schema.Sha256 ?? facts.SchemaFingerprint,
                    $"Messenger's Lightspeed database has local message rows, but not every column Valdetec reads. {exception.Message} Valdetec counted the rows and will not guess at their meaning; all files remain available in File System.");
            }
            catch (Exception exception) when (exception is IOException or SqliteException)
            {
                // This outcome always uses the facts' fingerprint, even when the database opened
                // and a later read failed.
                result = new FacebookMessengerReaderOutcome(
                    null,
                    MessengerSchemaState.Damaged,
                    MessengerProtectedStoreState.NotRequired,
                    MessengerCompleteness.CompleteLocalStore,
                    facts.SchemaFingerprint,
                    "Messenger's Lightspeed database has local message rows, but reading them as ordinary SQLite failed. Valdetec did not interpret records; all files remain available in File System.");
            }
        }
        finally
        {
            if (!ownershipTransferred && lightspeed is not null)
            {
                await lightspeed.DisposeAsync().ConfigureAwait(false);
            }
        }

        return result!;
    }

    /// <summary>
    /// A successful adapter is marked `Recognized`, with an empty explanation. The first of its
    /// schema fingerprints is reported, or null if it reports none.
    /// </summary>
    private static FacebookMessengerReaderOutcome Ready(IMessengerAdapter adapter) => new(
        adapter,
        MessengerSchemaState.Recognized,
        MessengerProtectedStoreState.NotRequired,
        MessengerCompleteness.CompleteLocalStore,
        adapter.SchemaFingerprints.FirstOrDefault(),
        string.Empty);
}
