/*
 * Builds a new snapshot that keeps only the files of the chosen restore categories, taken from a
 * sealed, fully verified source snapshot. DeriveAsync validates the request and materializes the
 * source into a per-derivation scratch directory. It gets a plaintext Manifest.db, decrypting it
 * with a key unlocked from the keybag by the password when the backup is encrypted. It deletes
 * every manifest row outside the category rules, re-encrypts with the same key, stores the
 * manifest, and collects source references for the metadata plists and surviving payloads. It then
 * registers and fully verifies the child. The unlocked key and the scratch directory span all
 * these steps, so the finally block zeroes the key and removes the scratch.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Library;
using Valdetec.Infrastructure.Backups;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Library;

/// <summary>
/// Derives a snapshot that contains only selected categories from a sealed,
/// full-verified source snapshot. The scratch directory is deleted even on
/// failure or cancellation.
/// </summary>
public sealed class SelectiveSnapshotDerivationService : ISelectiveSnapshotDerivationService
{
    private readonly IBackupLibrary library;
    private readonly IObjectStore objects;
    private readonly ISealedSnapshotViewService sealedViews;
    private readonly IIntegrityVerifier integrityVerifier;
    private readonly IBackupMetadataReader metadata;
    private readonly TimeProvider clock;

    /// <summary>
    /// Maps each offered category to its file-scope rules, built once per process; a scope without
    /// a prefix selects its whole domain, otherwise only that path, its descendants and its
    /// ancestor directories.
    /// </summary>
    private static readonly Dictionary<CategoryId, SelectionRule[]> Rules =
        SelectiveRestorePolicy.Offered.ToDictionary(
            category => category,
            category => SelectiveRestorePolicy.ScopesFor(category)
                .Select(scope => scope.Prefix is null
                    ? SelectionRule.WholeDomain(scope.Domain)
                    : SelectionRule.Path(scope.Domain, scope.Prefix))
                .ToArray());

    /// <summary>
    /// Backup metadata files that every derived child must carry over from the source, matched
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> RequiredMetadata =
        new(StringComparer.OrdinalIgnoreCase) { "Info.plist", "Manifest.plist", "Status.plist" };

    public SelectiveSnapshotDerivationService(
        IBackupLibrary library,
        IObjectStore objects,
        ISealedSnapshotViewService sealedViews,
        IIntegrityVerifier integrityVerifier,
        IBackupMetadataReader? metadataReader = null,
        TimeProvider? timeProvider = null)
    {
        this.library = library;
        this.objects = objects;
        this.sealedViews = sealedViews;
        this.integrityVerifier = integrityVerifier;
        // Falls back to a default reader and the system clock when none is injected, so only the
        // first four dependencies are mandatory.
        metadata = metadataReader ?? new BackupMetadataReader(null);
        clock = timeProvider ?? TimeProvider.System;
    }

    public async Task<SelectiveSnapshotDerivationResult> DeriveAsync(
        SelectiveSnapshotDerivationRequest request,
        ReadOnlyMemory<char> backupPassword,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Returns the deduplicated category set, so repeating a category in the request changes
        // nothing.
        var categories = ValidateRequest(request);

        var source = await library.GetSnapshotAsync(request.SourceSnapshotId, cancellationToken)
            .ConfigureAwait(false) ?? throw new KeyNotFoundException(
            $"Snapshot {request.SourceSnapshotId} does not exist.");
        // Rejects sources that are not sealed, whose integrity ranks below Full, or that are
        // marked Missing.
        if (!RestorePreflightService.IsSealed(source) || source.Integrity < SnapshotIntegrity.Full ||
            source.Integrity == SnapshotIntegrity.Missing)
        {
            throw new InvalidOperationException("Selective derivation requires a finalized, full-verified source snapshot.");
        }
        // Checked before any scratch work, so an identifier clash fails without touching the disk.
        if (await library.GetSnapshotAsync(request.DerivedSnapshotId, cancellationToken).ConfigureAwait(false) is not null)
            throw new InvalidOperationException("The derived snapshot identifier already exists.");

        var operationRoot = CreateOperationRoot(request.WorkingDirectory, request.DerivedSnapshotId);
        // Declared outside the try so the finally block can zero the key on every exit path.
        byte[]? manifestKey = null;
        try
        {
            var sourceView = Path.Combine(operationRoot, "source");
            await sealedViews.MaterializeAsync(request.SourceSnapshotId, sourceView, null, cancellationToken)
                .ConfigureAwait(false);
            var location = new BackupLocation(sourceView);
            var descriptor = await metadata.ReadDescriptorAsync(location, cancellationToken).ConfigureAwait(false);
            // Only complete backups in the Manifest.db format can be filtered row by row.
            if (descriptor.Format != BackupFormat.ManifestDatabase || !descriptor.IsComplete)
                throw new InvalidDataException("Selective restore requires a complete Manifest.db backup.");

            var plaintextManifest = Path.Combine(operationRoot, "Manifest.filtered.db");
            if (descriptor.IsEncrypted)
            {
                var header = await metadata.ReadManifestHeaderAsync(location, cancellationToken).ConfigureAwait(false);
                manifestKey = await UnlockManifestKeyAsync(header, backupPassword, cancellationToken).ConfigureAwait(false);
                await Valdetec.Infrastructure.Crypto.ManifestDecryptor.DecryptAsync(
                    location.ManifestDbPath, manifestKey, plaintextManifest, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // The copy loses the read-only attribute so SQLite can open it read-write for
                // filtering.
                File.Copy(location.ManifestDbPath, plaintextManifest, overwrite: false);
                File.SetAttributes(plaintextManifest,
                    File.GetAttributes(plaintextManifest) & ~FileAttributes.ReadOnly);
            }

            var selection = await FilterManifestAsync(plaintextManifest, categories, cancellationToken)
                .ConfigureAwait(false);
            // Unencrypted sources publish the filtered plaintext file itself; encrypted ones
            // publish a re-encrypted copy under the same manifest key.
            string publishedManifest = plaintextManifest;
            if (descriptor.IsEncrypted)
            {
                publishedManifest = Path.Combine(operationRoot, "Manifest.db");
                await Valdetec.Infrastructure.Crypto.ManifestEncryptor.EncryptAsync(
                    plaintextManifest, manifestKey!, publishedManifest, cancellationToken).ConfigureAwait(false);
            }

            StoredObject storedManifest;
            await using (var manifestStream = new FileStream(
                publishedManifest, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // The object store returns the hash and length that the child's Manifest.db
                // reference is built from.
                storedManifest = await objects.PutAsync(manifestStream, cancellationToken).ConfigureAwait(false);
            }

            var references = await BuildReferencesAsync(
                source, selection.PayloadFileIds, storedManifest, cancellationToken).ConfigureAwait(false);

            // Scratch is removed before registration; the later call in finally then returns at
            // once because the directory no longer exists.
            ClearReadOnlyAndDelete(operationRoot);

            // Tags carry the categories in sorted order, for example "category:A" before
            // "category:B", so the same selection always yields the same tag list.
            var registration = new SnapshotRegistration(
                request.DerivedSnapshotId,
                source.DeviceId,
                source.DeviceName,
                clock.GetUtcNow(),
                SnapshotState.Verified,
                new SnapshotLineage(source.Id, null),
                $"valdetec:selective:{source.Id}",
                DeviceTransport.Unknown,
                descriptor.IsEncrypted,
                ["derived", "selective", .. categories.Order().Select(category => $"category:{category}")]);
            await library.RegisterSnapshotAsync(
                registration, EnumerateReferences(references, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            // Verification runs after registration. A failure moves the child, registered as
            // Verified, to the trash and throws.
            var integrity = await integrityVerifier.VerifyAsync(
                request.DerivedSnapshotId, IntegrityLevel.Full, cancellationToken).ConfigureAwait(false);
            if (!integrity.IsValid)
            {
                await library.MoveToTrashAsync(request.DerivedSnapshotId, clock.GetUtcNow(), cancellationToken).ConfigureAwait(false);
                throw new InvalidDataException("The selective child snapshot failed full object verification.");
            }

            // The descriptor is re-read after registration, and the row counts and payload count
            // come from the manifest filtering.
            return new SelectiveSnapshotDerivationResult(
                await library.GetSnapshotAsync(request.DerivedSnapshotId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("The selective child snapshot was not published."),
                categories,
                selection.SourceRows,
                selection.SelectedRows,
                selection.PayloadFileIds.Count,
                integrity);
        }
        finally
        {
            if (manifestKey is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(manifestKey);
            ClearReadOnlyAndDelete(operationRoot);
        }
    }

    /// <summary>
    /// Rejects a null category list, reuse of the source identifier, an empty selection, categories
    /// without rules, and a blank or relative scratch path.
    /// </summary>
    private static HashSet<CategoryId> ValidateRequest(SelectiveSnapshotDerivationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Categories);
        if (request.SourceSnapshotId == request.DerivedSnapshotId)
            throw new ArgumentException("A selective child needs a new snapshot identifier.", nameof(request));
        var categories = new HashSet<CategoryId>(request.Categories);
        if (categories.Count == 0) throw new ArgumentException("Select at least one restore category.", nameof(request));
        foreach (var category in categories)
        {
            if (!Rules.ContainsKey(category))
                throw new ArgumentException($"Restore category '{category}' has no complete file-scope rule.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.WorkingDirectory) ||
            !Path.IsPathFullyQualified(request.WorkingDirectory))
        {
            throw new ArgumentException("Selective restore scratch must be a fully qualified directory.", nameof(request));
        }
        return categories;
    }

    /// <summary>
    /// Creates a fresh, uniquely named scratch directory such as
    /// "&lt;parent&gt;/.valdetec-selective-&lt;derivedId&gt;", failing if anything already exists
    /// at that name.
    /// </summary>
    private static string CreateOperationRoot(string workingDirectory, Valdetec.Core.Library.SnapshotId derivedId)
    {
        var parent = Path.GetFullPath(workingDirectory);
        Directory.CreateDirectory(parent);
        // A parent that is a reparse point is refused, so scratch files are not written through a
        // link to another location.
        if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Selective restore scratch cannot be a reparse point.");
        var root = Path.Combine(parent, ".valdetec-selective-" + derivedId);
        if (Directory.Exists(root) || File.Exists(root))
            throw new IOException("The selective restore operation scratch already exists.");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Turns the password into the 32-byte manifest key through the keybag; the caller owns the
    /// returned array and must zero it.
    /// </summary>
    private static async Task<byte[]> UnlockManifestKeyAsync(
        ManifestHeader header,
        ReadOnlyMemory<char> password,
        CancellationToken cancellationToken)
    {
        // Fails before any key work when the header lacks a keybag or wrapped manifest key, or the
        // password is empty.
        if (!header.HasKeybag || !header.HasManifestKey || password.IsEmpty)
        {
            throw new InvalidOperationException(
                "The encrypted source requires its backup password and complete key material.");
        }
        // The password's UTF-8 bytes live in a separate array that the finally block zeroes
        // whether unlocking succeeds or not.
        var passwordBytes = GC.AllocateUninitializedArray<byte>(Encoding.UTF8.GetByteCount(password.Span), pinned: false);
        Encoding.UTF8.GetBytes(password.Span, passwordBytes);
        try
        {
            // Unlocking runs on the thread pool; the token only prevents the work from starting
            // and does not interrupt it once running.
            var unlocked = await Task.Run(() => Valdetec.Core.Keybag.KeybagUnlocker.Unlock(
                Valdetec.Core.Keybag.Keybag.Parse(header.Keybag), passwordBytes), cancellationToken)
                .ConfigureAwait(false);
            if (unlocked is not Valdetec.Core.Keybag.UnlockResult.Success success)
                throw new UnauthorizedAccessException("The backup password could not unlock the selective restore source.");
            using var keys = success.Keys;
            var key = new byte[32];
            // On an unwrap failure the partly written key is zeroed before throwing, with the
            // failure reason in the message.
            if (!keys.TryUnwrapItemKey(header.ManifestKeyBlob.Span, key,
                out _, out var failure))
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
                throw new InvalidDataException($"The source manifest key could not be recovered ({failure}).");
            }
            return key;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    /// <summary>
    /// Deletes every Files row not matched by a rule of a selected category, compacts and checks
    /// the database, then returns the row counts before and after plus the lower-case payload
    /// identifiers that remain.
    /// </summary>
    private static async Task<ManifestSelection> FilterManifestAsync(
        string manifestPath,
        IReadOnlySet<CategoryId> categories,
        CancellationToken cancellationToken)
    {
        // Pooling is off so that disposing the connection closes the file before it is encrypted
        // or stored.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = manifestPath,
            Mode = SqliteOpenMode.ReadWrite,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 30
        };
        await using var connection = new SqliteConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Rollback-journal mode with full sync keeps the database in a single file without WAL
        // side files.
        await ExecuteAsync(connection, "PRAGMA journal_mode=DELETE; PRAGMA synchronous=FULL;", cancellationToken)
            .ConfigureAwait(false);
        var sourceRows = await ScalarInt64Async(connection, "SELECT COUNT(*) FROM Files;", cancellationToken)
            .ConfigureAwait(false);
        DbTransaction transaction = await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        Exception? failure = null;
        try
        {
            // The temporary table's primary key, with INSERT OR IGNORE in each rule, makes a file
            // matched by several rules count once.
            await ExecuteAsync(connection,
                "CREATE TEMP TABLE valdetec_keep(fileID TEXT PRIMARY KEY) WITHOUT ROWID;",
                cancellationToken, (SqliteTransaction)transaction).ConfigureAwait(false);
            foreach (var category in categories.Order())
            {
                var rules = Rules[category];
                for (var index = 0; index < rules.Length; index++)
                {
                    await AddRuleAsync(connection, (SqliteTransaction)transaction,
                        rules[index], cancellationToken).ConfigureAwait(false);
                }
            }
            var selectedRows = await ScalarInt64Async(
                connection, "SELECT COUNT(*) FROM valdetec_keep;", cancellationToken,
                (SqliteTransaction)transaction).ConfigureAwait(false);
            // A selection that matches no rows aborts the derivation instead of producing an empty
            // child.
            if (selectedRows == 0)
                throw new InvalidDataException("None of the selected categories is present in the source manifest.");

            await ExecuteAsync(connection,
                "DELETE FROM Files WHERE fileID NOT IN (SELECT fileID FROM valdetec_keep); DROP TABLE valdetec_keep;",
                cancellationToken, (SqliteTransaction)transaction).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = exception;
            // Rollback uses no token so a cancelled operation still undoes its partial deletes
            // before rethrowing.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            await transaction.DisposeAsync().ConfigureAwait(false);
            // VACUUM and the integrity check run only after a successful commit and outside the
            // transaction; VACUUM reclaims the space of the deleted rows, and any answer other
            // than "ok" fails.
            if (failure is null)
            {
                await ExecuteAsync(connection, "VACUUM;", cancellationToken).ConfigureAwait(false);
                var integrity = await ScalarStringAsync(connection, "PRAGMA integrity_check;", cancellationToken)
                    .ConfigureAwait(false);
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "The filtered selective manifest failed SQLite integrity validation.");
                }
            }
        }

        var remainingRows = await ScalarInt64Async(connection, "SELECT COUNT(*) FROM Files;", cancellationToken)
            .ConfigureAwait(false);
        var payloads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var payloadCommand = connection.CreateCommand();
        // Rows whose flags equal 1 are the ones collected as payload identifiers; ordering by
        // fileID makes the read order stable.
        payloadCommand.CommandText = "SELECT fileID FROM Files WHERE flags = 1 ORDER BY fileID;";
        await using var reader = await payloadCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id = reader.GetString(0);
            // Each payload identifier must be exactly 40 hexadecimal characters; it is stored
            // lower-cased to match TryReadPhysicalFileId.
            if (id.Length != 40 || id.Any(character => !Uri.IsHexDigit(character)))
                throw new InvalidDataException("The filtered manifest contains an invalid payload identifier.");
            payloads.Add(id.ToLowerInvariant());
        }
        return new ManifestSelection(sourceRows, remainingRows, payloads);
    }

    /// <summary>
    /// Inserts into the keep table the fileIDs matching one rule, with domains compared
    /// case-insensitively and paths compared as stored.
    /// </summary>
    private static async Task AddRuleAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SelectionRule rule,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$domain", rule.Domain);
        if (rule.Prefix is null)
        {
            command.CommandText = """
INSERT OR IGNORE INTO valdetec_keep SELECT fileID FROM Files WHERE domain = $domain COLLATE NOCASE;
""";
        }
        else
        {
            // The children range is a string interval: for prefix "Library/Prefs" it keeps paths
            // from "Library/Prefs/" up to that string followed by the highest Unicode code point,
            // which covers every descendant.
            var childrenPrefix = rule.Prefix + "/";
            var upperBound = childrenPrefix + char.ConvertFromUtf32(0x10FFFF);
            // Ancestor rows are kept too, for example "" and "Library" for "Library/Prefs", so the
            // restored tree still contains the parent directory entries.
            var parents = ParentPaths(rule.Prefix);
            var parentPredicate = string.Join(" OR ", parents.Select((_, index) =>
                "relativePath = $parent" + index));
            command.CommandText = $"""
INSERT OR IGNORE INTO valdetec_keep
SELECT fileID FROM Files
WHERE domain = $domain COLLATE NOCASE
  AND (relativePath = $prefix
       OR (relativePath >= $children AND relativePath < $upper)
       OR {parentPredicate});
""";
            command.Parameters.AddWithValue("$prefix", rule.Prefix);
            command.Parameters.AddWithValue("$children", childrenPrefix);
            command.Parameters.AddWithValue("$upper", upperBound);
            for (var index = 0; index < parents.Length; index++)
            {
                // Each ancestor is bound to its own numbered parameter matching the generated
                // "relativePath = $parentN" terms.
                command.Parameters.AddWithValue("$parent" + index, parents[index]);
            }
        }
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For "a/b/c" this returns "", "a" and "a/b": the root plus every proper ancestor, one per
    /// path segment, ignoring empty segments.
    /// </summary>
    private static string[] ParentPaths(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var parents = new string[parts.Length];
        parents[0] = string.Empty;
        for (var index = 1; index < parts.Length; index++)
            parents[index] = string.Join('/', parts.AsSpan(0, index).ToArray());
        return parents;
    }

    /// <summary>
    /// Walks every file of the source snapshot and keeps the required metadata plists and the
    /// selected payloads, then adds the new manifest and sorts by path ordinally.
    /// </summary>
    private async Task<IReadOnlyList<SnapshotObjectReference>> BuildReferencesAsync(
        SnapshotDescriptor source,
        IReadOnlySet<string> payloadIds,
        StoredObject manifest,
        CancellationToken cancellationToken)
    {
        var missingPayloads = new HashSet<string>(payloadIds, StringComparer.OrdinalIgnoreCase);
        var metadataFound = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var references = new List<SnapshotObjectReference>(payloadIds.Count + RequiredMetadata.Count + 1);
        await foreach (var reference in library.EnumerateFilesAsync(source.Id, null, null, cancellationToken)
            .ConfigureAwait(false))
        {
            // Every source file must sit in the "$backup" domain; any other domain fails the
            // derivation.
            if (!string.Equals(reference.Domain, "$backup", StringComparison.Ordinal))
                throw new InvalidDataException("The source snapshot is not an Apple backup tree.");
            // Backslashes are normalized to forward slashes before comparing to metadata names or
            // parsing payload paths.
            var relativePath = reference.RelativePath.Replace('\\', '/');
            if (RequiredMetadata.Contains(relativePath))
            {
                metadataFound.Add(relativePath);
                references.Add(reference);
            }
            else if (TryReadPhysicalFileId(relativePath, out var fileId) && missingPayloads.Remove(fileId))
            {
                references.Add(reference);
            }
        }
        // All three metadata files and every selected payload must be present in the source, or
        // the derivation fails.
        if (!metadataFound.SetEquals(RequiredMetadata))
            throw new InvalidDataException("The source snapshot is missing required Apple backup metadata.");
        if (missingPayloads.Count > 0)
        {
            throw new InvalidDataException(
                $"The source snapshot is missing {missingPayloads.Count:N0} selected payload files.");
        }
        // The source's own Manifest.db matches neither test above, so only the newly stored
        // filtered manifest is referenced.
        references.Add(new SnapshotObjectReference(
            "$backup", "Manifest.db", manifest.Sha256, manifest.Length, clock.GetUtcNow()));
        references.Sort((left, right) =>
            StringComparer.Ordinal.Compare(left.RelativePath, right.RelativePath));
        return references;
    }

    /// <summary>
    /// Accepts either a bare 40-hex name or a two-level "xy/&lt;40-hex&gt;" path whose first
    /// segment equals the identifier's first two characters ignoring case, for example "ab/ab12…"
    /// but not "cd/ab12…"; the identifier is returned lower-cased.
    /// </summary>
    private static bool TryReadPhysicalFileId(string relativePath, out string fileId)
    {
        var parts = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var id = parts.Length switch
        {
            1 => parts[0],
            2 when parts[0].Length == 2 => parts[1],
            _ => string.Empty
        };
        if (id.Length != 40 || id.Any(character => !Uri.IsHexDigit(character)))
        {
            fileId = string.Empty;
            return false;
        }
        if (parts.Length == 2 && !parts[0].Equals(id[..2], StringComparison.OrdinalIgnoreCase))
        {
            fileId = string.Empty;
            return false;
        }
        fileId = id.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Streams the prepared references to the library, checking the token before each item.
    /// </summary>
    private static async IAsyncEnumerable<SnapshotObjectReference> EnumerateReferences(
        IReadOnlyList<SnapshotObjectReference> references,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var reference in references)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return reference;
        }
        await Task.CompletedTask;
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts the scalar with the invariant culture; used for COUNT queries, which return an
    /// integer.
    /// </summary>
    private static async Task<long> ScalarInt64Async(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken,
        SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static async Task<string> ScalarStringAsync(
        SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A null scalar becomes an empty string, which then fails the "ok" comparison.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Clears read-only flags on all files before a recursive delete, and retries up to five times
    /// on IO or access errors, sleeping 20, 40, 60, 80 then 100 ms, before throwing with the last
    /// error.
    /// </summary>
    private static void ClearReadOnlyAndDelete(string root)
    {
        if (!Directory.Exists(root)) return;
        Exception? last = null;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                }
                Directory.Delete(root, recursive: true);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                last = exception;
                Thread.Sleep(20 * (attempt + 1));
            }
        }
        throw new IOException("Selective restore scratch could not be removed.", last);
    }

    /// <summary>
    /// A file-scope rule: a domain alone, or a domain with a path prefix whose trailing slashes are
    /// trimmed, so "Library/Prefs/" becomes "Library/Prefs".
    /// </summary>
    private sealed record SelectionRule(string Domain, string? Prefix)
    {
        public static SelectionRule WholeDomain(string domain) => new(domain, null);
        public static SelectionRule Path(string domain, string prefix) => new(domain, prefix.TrimEnd('/'));
    }

    /// <summary>
    /// Counts of Files rows before and after filtering, plus the set of remaining payload
    /// identifiers.
    /// </summary>
    private sealed record ManifestSelection(
        long SourceRows,
        long SelectedRows,
        IReadOnlySet<string> PayloadFileIds);
}
