using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class MessengerDiscoveryAdapter
{
    /// <summary>
    /// Finds the app's containers, then hands them to the app's structured reader. The reader it
    /// opens becomes the semantic adapter every other member forwards to; without one, the result
    /// says why the conversations cannot be shown.
    /// </summary>
    private async Task<MessengerProbeResult> ProbeCoreAsync(CancellationToken cancellationToken)
    {
        // Shares the inventory's single build. Cancelling stops only this probe's wait.
        var candidates = await _containerInventory.GetAsync(cancellationToken).ConfigureAwait(false);
        // Keeps only candidates related to a known identifier. DistinctBy keeps the first
        // container per domain, so candidate order decides which one survives.
        MessengerContainer[] containers = candidates
            .Where(candidate => _containerIdentifiers.Any(known => IsRelatedContainer(candidate.Identifier, known)))
            .Select(candidate => ToContainer(candidate.Entry, candidate.Category == DomainCategory.AppGroup))
            .DistinctBy(container => container.Domain, StringComparer.Ordinal)
            .ToArray();
        var installed = _apps.Find(_bundleIdentifier);
        // The short version is preferred. An app missing from the installed list gives an empty
        // version.
        string appVersion = installed?.ShortVersion ?? installed?.Version ?? string.Empty;
        // With nothing present, the zero counts are reported as exact.
        if (containers.Length == 0)
        {
            return Result(appVersion, null, MessengerSchemaState.DatabaseAbsent, MessengerProtectedStoreState.MissingFromBackup,
                MessengerCompleteness.LocalStoreNotBackedUp, containers, true, 0, 0,
                "This app's containers are not in this backup.");
        }

        // Shared store readers take precedence over the per-app switch below, but only when
        // private database copies can be made.
        if (MessengerStoreReaders.Handles(App) && _protectedDatabases is not null)
        {
            var discovery = await MessengerStoreReaders.DiscoverAsync(
                App, containers, appVersion, _catalog, _protectedDatabases, cancellationToken, _names).ConfigureAwait(false);
            return await FromDiscoveryAsync(discovery, containers, appVersion, cancellationToken).ConfigureAwait(false);
        }

        // Snapchat and Facebook Messenger need private copies. Without them they fall through,
        // past the fallback check, which needs them too, to the unknown-store count.
        switch (App)
        {
            case MessengerAppId.WhatsApp or MessengerAppId.WhatsAppBusiness:
                return await ProbeWhatsAppAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
            case MessengerAppId.WeChat:
                return await ProbeWeChatAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
            case MessengerAppId.Discord:
                return await ProbeDiscordAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
            case MessengerAppId.KakaoTalk or MessengerAppId.Line:
                return await ProbeProfiledStoreAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
            case MessengerAppId.Snapchat when _protectedDatabases is not null:
                return await ProbeSnapchatAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
            case MessengerAppId.FacebookMessenger when _protectedDatabases is not null:
                return await ProbeFacebookMessengerAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
        }

        // A fallback with an empty note. A null result means no fallback reader applies.
        if (MessengerStoreReaders.HasFallback(App) && _protectedDatabases is not null)
        {
            var fallback = await MessengerStoreReaders.DiscoverFallbackAsync(
                App, containers, appVersion, _catalog, _protectedDatabases, string.Empty, cancellationToken).ConfigureAwait(false);
            if (fallback is not null)
                return await FromDiscoveryAsync(fallback, containers, appVersion, cancellationToken).ConfigureAwait(false);
        }
        return await ProbeUnknownStoresAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
    }

    private async Task<MessengerProbeResult> FromDiscoveryAsync(
        MessengerStoreDiscovery discovery, IReadOnlyList<MessengerContainer> containers, string appVersion,
        CancellationToken cancellationToken)
    {
        // An opened reader answers from now on. Otherwise the fingerprint is recorded and the
        // discovery is reported as found.
        if (discovery.Adapter is { } adapter)
        {
            return await UseAdapterAsync(adapter, cancellationToken).ConfigureAwait(false);
        }
        if (discovery.SchemaFingerprint is { } fingerprint) _schemaFingerprints.Add(fingerprint);
        return Result(appVersion, discovery.SchemaFingerprint, discovery.SchemaState, discovery.ProtectedState,
            discovery.Completeness, containers, discovery.UnknownCountsAreExact, discovery.UnknownTableCount,
            discovery.UnknownRecordCount, discovery.Limitation);
    }

    /// <summary>The opened reader answers for the app from now on, starting with its own probe.</summary>
    private async Task<MessengerProbeResult> UseAdapterAsync(IMessengerAdapter adapter, CancellationToken cancellationToken)
    {
        // Replaces any earlier reader. Fingerprints are added to those already seen, never
        // cleared.
        _semanticAdapter = adapter;
        _schemaFingerprints.UnionWith(adapter.SchemaFingerprints);
        return await adapter.ProbeAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<MessengerProbeResult> ProbeWhatsAppAsync(
        IReadOnlyList<MessengerContainer> containers, string appVersion, CancellationToken cancellationToken)
    {
        var entry = await FindWhatsAppDatabaseAsync(containers, cancellationToken).ConfigureAwait(false);
        if (entry is null)
        {
            // More than one candidate is reported as an unknown schema with inexact counts, and no
            // database is read.
            if (await HasWhatsAppDatabaseCandidateAsync(containers, cancellationToken).ConfigureAwait(false))
            {
                return Result(appVersion, null, MessengerSchemaState.NewAppSchema, MessengerProtectedStoreState.NotRequired,
                    MessengerCompleteness.UnknownSchema, containers, false, 0, 0,
                    "This backup holds more than one ChatStorage.sqlite, so Valdetec cannot tell which one is current and reads none. All files remain available in File System.");
            }
            return Result(appVersion, null, MessengerSchemaState.DatabaseAbsent, MessengerProtectedStoreState.MissingFromBackup,
                MessengerCompleteness.LocalStoreNotBackedUp, containers, true, 0, 0,
                "WhatsApp's containers are present, but its chat database ChatStorage.sqlite is not in this backup. " + WhatsAppChatsLeftOutCause)
                with { ChatsLeftOut = MessengerChatsLeftOutReason.EndToEndEncryptedBackup };
        }
        if (_protectedDatabases is null)
        {
            return Result(appVersion, null, MessengerSchemaState.Protected, MessengerProtectedStoreState.Unknown,
                MessengerCompleteness.ProtectedKeyUnavailable, containers, false, 0, 0,
                "WhatsApp's chat database is present, but no private copy of it can be made here.");
        }

        MessengerSqliteDatabase database;
        try
        {
            // Only these four exception types become Damaged. Any other propagates.
            database = await _protectedDatabases.OpenPlainAsync(entry, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException or UnauthorizedAccessException)
        {
            return Result(appVersion, null, MessengerSchemaState.Damaged, MessengerProtectedStoreState.Available,
                MessengerCompleteness.UnknownSchema, containers, false, 0, 0,
                "WhatsApp's ChatStorage.sqlite is present, but it could not be opened as SQLite. All files remain available in File System.");
        }
        // Recorded before the profile lookup, so even an unverified schema's hash is kept.
        _schemaFingerprints.Add(database.Schema.Sha256);
        var profile = _whatsAppProfileResolver(database.Schema.Sha256);
        if (profile is null)
        {
            // The hash and table count are read before the database is disposed.
            var fingerprint = database.Schema.Sha256;
            long tables = database.Schema.TableCount;
            await database.DisposeAsync().ConfigureAwait(false);
            return Result(appVersion, fingerprint, MessengerSchemaState.NewAppSchema, MessengerProtectedStoreState.Available,
                MessengerCompleteness.UnknownSchema, containers, false, tables, 0,
                "WhatsApp's ChatStorage.sqlite has a schema Valdetec has not verified, so its records are not interpreted. All files remain available in File System.");
        }

        // May be null. The adapter is built with or without contact names.
        var contacts = await TryOpenWhatsAppContactsAsync(containers, cancellationToken).ConfigureAwait(false);
        try
        {
            // On success the database is not disposed here. It stays open for the adapter.
            var adapter = await WhatsAppMessengerAdapter.CreateAsync(database, profile, containers, appVersion, _catalog,
                _protectedDatabases.FileSystem, cancellationToken, contacts, _names, App).ConfigureAwait(false);
            return await UseAdapterAsync(adapter, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidDataException or SqliteException)
        {
            // On failure this method still owns the database and closes it.
            await database.DisposeAsync().ConfigureAwait(false);
            return Result(appVersion, profile.SchemaFingerprint, MessengerSchemaState.Damaged, MessengerProtectedStoreState.Available,
                MessengerCompleteness.UnknownSchema, containers, false, 0, 0,
                "WhatsApp's ChatStorage.sqlite matches a known schema, but its rows could not be read. All files remain available in File System.");
        }
        finally
        {
            // The contact names are read into memory while the adapter is built.
            if (contacts is not null) await contacts.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Messenger's own message store is read when one is found; otherwise its notification copies
    /// stand in, with what was found of the store as their note.
    /// </summary>
    private async Task<MessengerProbeResult> ProbeFacebookMessengerAsync(
        IReadOnlyList<MessengerContainer> containers, string appVersion, CancellationToken cancellationToken)
    {
        // The switch reaches here only when _protectedDatabases is not null.
        var facts = await new FacebookMessengerStoreProbe(_catalog, _protectedDatabases!).ProbeAsync(containers, cancellationToken)
            .ConfigureAwait(false);
        string storeNote;
        MessengerProbeResult? described = null;
        // Only these two states attempt a reader. Every other state goes straight to the fallback
        // with a fixed note.
        if (facts.State is FacebookMessengerStoreState.LegacyMessageStorePresent or FacebookMessengerStoreState.ReadableLightspeedMessages)
        {
            var outcome = await FacebookMessengerReaders.CreateAsync(facts, _protectedDatabases!, _catalog, containers, appVersion, cancellationToken)
                .ConfigureAwait(false);
            if (outcome.Adapter is { } adapter)
                return await UseAdapterAsync(adapter, cancellationToken).ConfigureAwait(false);
            // The reader's limitation becomes the note passed to the fallback, and is also the
            // reported limitation if no fallback applies.
            storeNote = outcome.Limitation;
            described = Result(appVersion, outcome.SchemaFingerprint, outcome.SchemaState, outcome.ProtectedState,
                outcome.Completeness, containers, false, 0, 0, outcome.Limitation);
        }
        else
        {
            storeNote = facts.State == FacebookMessengerStoreState.NoPrimaryStore
                ? "Messenger's message store is not in this backup."
                : "Messenger's message store is present, but it holds no message Valdetec can read.";
        }
        var fallback = await MessengerStoreReaders.DiscoverFallbackAsync(
            App, containers, appVersion, _catalog, _protectedDatabases!, storeNote, cancellationToken).ConfigureAwait(false);
        if (fallback is not null)
            return await FromDiscoveryAsync(fallback, containers, appVersion, cancellationToken).ConfigureAwait(false);
        // The store's fingerprint is recorded only when no fallback applies.
        if (facts.SchemaFingerprint is { } fingerprint) _schemaFingerprints.Add(fingerprint);
        // A reader's failed outcome takes precedence over the result built from the probe facts.
        return described ?? Result(appVersion, facts.SchemaFingerprint,
            facts.State == FacebookMessengerStoreState.NoPrimaryStore ? MessengerSchemaState.DatabaseAbsent : MessengerSchemaState.NewAppSchema,
            MessengerProtectedStoreState.Available,
            facts.State == FacebookMessengerStoreState.NoPrimaryStore ? MessengerCompleteness.LocalStoreNotBackedUp : MessengerCompleteness.UnknownSchema,
            containers, facts.CountsAreExact, facts.CandidateTableCount, facts.CandidateRecordCount, storeNote);
    }

    /// <summary>Snapchat keeps chats on its servers; its local stores are only described.</summary>
    private async Task<MessengerProbeResult> ProbeSnapchatAsync(
        IReadOnlyList<MessengerContainer> containers, string appVersion, CancellationToken cancellationToken)
    {
        // The switch reaches here only when _protectedDatabases is not null.
        var facts = await new SnapchatStoreProbe(_catalog, _protectedDatabases!).ProbeAsync(containers, cancellationToken).ConfigureAwait(false);
        // Any state other than the two named ones is reported as Damaged.
        return facts.State switch
        {
            SnapchatStoreState.NoConversationStore => Result(appVersion, null, MessengerSchemaState.DatabaseAbsent,
                MessengerProtectedStoreState.NotRequired, MessengerCompleteness.CloudOnly, containers, true, 0, 0,
                "Snapchat keeps chats on its servers. Its containers hold " +
                facts.KnownNonConversationStoreCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " platform databases and no conversation store. All files remain available in File System."),
            SnapchatStoreState.UnknownSchema => Result(appVersion, facts.UnknownSchemaFingerprint, MessengerSchemaState.NewAppSchema,
                MessengerProtectedStoreState.Available, MessengerCompleteness.UnknownSchema, containers, false, 0, 0,
                "Snapchat's containers hold a database Valdetec has not verified, so its records are not interpreted. All files remain available in File System."),
            _ => Result(appVersion, facts.UnknownSchemaFingerprint, MessengerSchemaState.Damaged, MessengerProtectedStoreState.Unknown,
                MessengerCompleteness.UnknownSchema, containers, false, 0, 0,
                "A Snapchat database in this backup could not be opened as SQLite. All files remain available in File System.")
        };
    }

    private async Task<MessengerProbeResult> ProbeWeChatAsync(
        IReadOnlyList<MessengerContainer> containers, string appVersion, CancellationToken cancellationToken)
    {
        var entries = await FindWeChatDatabasesAsync(containers, cancellationToken).ConfigureAwait(false);
        // No private copy is reported the same way as a missing database.
        if (entries.MessageShards.Count == 0 || _protectedDatabases is null)
        {
            return Result(appVersion, null, MessengerSchemaState.DatabaseAbsent, MessengerProtectedStoreState.MissingFromBackup,
                MessengerCompleteness.LocalStoreNotBackedUp, containers, true, 0, 0,
                "WeChat's containers are present, but no message database (message_N.sqlite or MM.sqlite) is in this backup.");
        }
        var messages = new List<MessengerSqliteDatabase>();
        var contacts = new List<MessengerSqliteDatabase>();
        // Set only once the adapter exists. Until then every opened database is disposed in
        // finally, whatever the exception.
        var kept = false;
        try
        {
            foreach (var shard in entries.MessageShards)
                messages.Add(await _protectedDatabases.OpenPlainAsync(shard, cancellationToken).ConfigureAwait(false));
            foreach (var store in entries.ContactStores)
                contacts.Add(await _protectedDatabases.OpenPlainAsync(store, cancellationToken).ConfigureAwait(false));
            var adapter = await WeChatMessengerAdapter.CreateAsync(messages, contacts, containers, appVersion, _catalog,
                _protectedDatabases.FileSystem, cancellationToken, entries.MessageShards).ConfigureAwait(false);
            kept = true;
            return await UseAdapterAsync(adapter, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException or UnauthorizedAccessException)
        {
            // The first opened shard's hash, or null when none opened.
            return Result(appVersion, messages.FirstOrDefault()?.Schema.Sha256, MessengerSchemaState.Damaged,
                MessengerProtectedStoreState.Available, MessengerCompleteness.UnknownSchema, containers, false, 0, 0,
                "WeChat's message databases are present, but they could not be read as SQLite. All files remain available in File System.");
        }
        finally
        {
            if (!kept)
            {
                foreach (var database in messages.Concat(contacts)) await database.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private async Task<MessengerProbeResult> ProbeDiscordAsync(
        IReadOnlyList<MessengerContainer> containers, string appVersion, CancellationToken cancellationToken)
    {
        if (_protectedDatabases is not null)
        {
            try
            {
                // Without private copies, or when creation throws an IO or data error, the stores
                // are only counted.
                var adapter = await DiscordMessengerAdapter.CreateAsync(containers, appVersion, _catalog,
                    _protectedDatabases.FileSystem, cancellationToken).ConfigureAwait(false);
                return await UseAdapterAsync(adapter, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException)
            {
                // Discord's cache holds no message Valdetec recognizes; the stores are counted below.
            }
        }
        return await ProbeUnknownStoresAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// KakaoTalk and LINE stores are matched against their registered schema fingerprints; no
    /// timeline reader exists for them, so a recognised store is reported with its unclaimed
    /// tables and records.
    /// </summary>
    private async Task<MessengerProbeResult> ProbeProfiledStoreAsync(
        IReadOnlyList<MessengerContainer> containers, string appVersion, CancellationToken cancellationToken)
    {
        if (_protectedDatabases is null)
            return await ProbeUnknownStoresAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
        // Nothing opened here outlives the call. The finally block disposes every database,
        // including on the early returns.
        var opened = new List<MessengerSqliteDatabase>();
        try
        {
            string? fingerprint = null;
            long unknownTables = 0, unknownRecords = 0;
            if (App == MessengerAppId.KakaoTalk)
            {
                var stores = await FindKakaoTalkDatabasesAsync(containers, cancellationToken).ConfigureAwait(false);
                if (stores.Talk is null || stores.Messages is null)
                    return await ProbeUnknownStoresAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
                var talk = await _protectedDatabases.OpenPlainAsync(stores.Talk, cancellationToken).ConfigureAwait(false);
                opened.Add(talk);
                var messages = await _protectedDatabases.OpenPlainAsync(stores.Messages, cancellationToken).ConfigureAwait(false);
                opened.Add(messages);
                var profile = await KakaoTalkSchemaProfiles.ResolveAsync(talk, messages, cancellationToken).ConfigureAwait(false);
                // Falls back to the talk store's own hash when no profile matches.
                fingerprint = profile?.SchemaFingerprint ?? talk.Schema.Sha256;
                (unknownTables, unknownRecords) = profile is null ? (talk.Schema.TableCount + messages.Schema.TableCount, 0) : (profile.UnknownTableCount, profile.UnknownRecordCount);
                // Returning from inside the try still runs the finally block, so both databases
                // are closed.
                if (profile is null)
                    return Unrecognized(fingerprint, unknownTables);
            }
            else
            {
                var entry = await FindLineDatabaseAsync(containers, cancellationToken).ConfigureAwait(false);
                if (entry is null)
                    return await ProbeUnknownStoresAsync(containers, appVersion, cancellationToken).ConfigureAwait(false);
                var database = await _protectedDatabases.OpenPlainAsync(entry, cancellationToken).ConfigureAwait(false);
                opened.Add(database);
                var profile = await LineSchemaProfiles.ResolveAsync(database, cancellationToken).ConfigureAwait(false);
                fingerprint = profile?.SchemaFingerprint ?? database.Schema.Sha256;
                if (profile is null)
                    return Unrecognized(fingerprint, database.Schema.TableCount);
                (unknownTables, unknownRecords) = (profile.UnknownTableCount, profile.UnknownRecordCount);
            }
            // Recognized stores are recorded here. Unrecognized records its own.
            _schemaFingerprints.Add(fingerprint);
            // Counts come from the profile and are reported as exact.
            return Result(appVersion, fingerprint, MessengerSchemaState.Recognized, MessengerProtectedStoreState.Available,
                MessengerCompleteness.UnknownSchema, containers, true, unknownTables, unknownRecords,
                "This app's message store has a recognized schema, but Valdetec does not show its conversations yet. All files remain available in File System.");
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or SqliteException or UnauthorizedAccessException)
        {
            // A store that fails to open reports no fingerprint, even if one was already read.
            return Result(appVersion, null, MessengerSchemaState.Damaged, MessengerProtectedStoreState.Available,
                MessengerCompleteness.UnknownSchema, containers, false, 0, 0,
                "This app's message store is present, but it could not be opened as SQLite. All files remain available in File System.");
        }
        finally
        {
            foreach (var database in opened) await database.DisposeAsync().ConfigureAwait(false);
        }

        // Captures appVersion and containers from the enclosing call.
        MessengerProbeResult Unrecognized(string schema, long tables)
        {
            _schemaFingerprints.Add(schema);
            return Result(appVersion, schema, MessengerSchemaState.NewAppSchema, MessengerProtectedStoreState.Available,
                MessengerCompleteness.UnknownSchema, containers, false, tables, 0,
                "This app's message store has a schema Valdetec has not verified, so its records are not interpreted. All files remain available in File System.");
        }
    }

    /// <summary>
    /// Apps without a structured reader: the protobuf-shaped files in their containers are counted
    /// so the result says how much is there, and nothing is interpreted.
    /// </summary>
    private async Task<MessengerProbeResult> ProbeUnknownStoresAsync(
        IReadOnlyList<MessengerContainer> containers, string appVersion, CancellationToken cancellationToken)
    {
        var facts = await _protobufStores.ProbeContainersAsync(containers, cancellationToken).ConfigureAwait(false);
        // The file count appears only in the message, not in the counts.
        var files = containers.Sum(container => container.FileCount);
        // Key-value stores in MMKV framing count as unknown tables, their framed pairs as records.
        var mmkv = _protectedDatabases is null
            ? []
            : await new MmkvStoreProbe(_catalog, _protectedDatabases.FileSystem).ProbeContainersAsync(containers, cancellationToken).ConfigureAwait(false);
        // Tables are valid protobuf files plus MMKV stores. Records are their top-level fields
        // plus framed pairs. For example, 3 files with 40 fields and 2 stores with 10 and 5 pairs
        // give 5 and 55.
        return Result(appVersion, null, MessengerSchemaState.NewAppSchema, MessengerProtectedStoreState.Unknown,
            MessengerCompleteness.UnknownSchema, containers, false, facts.ValidFileCount + mmkv.Count,
            facts.TopLevelFieldCount + mmkv.Sum(static store => store.FramedPairCount),
            $"This app's containers ({files.ToString(System.Globalization.CultureInfo.InvariantCulture)} files) are in this backup, " +
            "but Valdetec has no verified reader for its conversation store. All files remain available in File System.");
    }

    /// <summary>
    /// Fills in the app and bundle identifier shared by every result.
    /// </summary>
    private MessengerProbeResult Result(
        string appVersion, string? fingerprint, MessengerSchemaState schema, MessengerProtectedStoreState protection,
        MessengerCompleteness completeness, IReadOnlyList<MessengerContainer> containers, bool exact,
        long unknownTables, long unknownRecords, string? limitation) => new(
            App, _bundleIdentifier, appVersion, fingerprint, schema, protection, completeness, containers, exact,
            unknownTables, unknownRecords, limitation);
}
