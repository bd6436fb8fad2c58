/*
 * Gives the data set readers one place to find files in the backup catalog, probe and query SQLite
 * databases, and read plists under a size cap. Lookups go straight to a manifest-first catalog
 * when the catalog is one. Otherwise they fall back to catalog search or a tree walk, and the
 * results are filtered to files. The domain list is loaded once, lazily, and shared by every
 * caller. Probes and queries reach the session databases through a KnownDatabase built from the
 * domain, path and description.
 */
using System.Runtime.CompilerServices;
using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Categories;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Plist;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.DataSets;

// Shared reads and probes for the data set readers.
internal sealed class DataSetSource
{
    // The largest plist any reader reads.
    internal const long MaxPlistBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Parser bounds for every plist read here. MaxBytes matches the cap ReadPlistAsync applies
    /// while buffering.
    /// </summary>
    private static readonly PlistLimits PlistBounds = new()
    {
        MaxBytes = MaxPlistBytes,
        MaxObjects = 2_000_000,
    };

    private readonly SessionDatabases _databases;
    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    private readonly InstalledAppCatalog _apps;
    /// <summary>
    /// Built on the first DomainNamesAsync call and reused after that, so the manifest or tree is
    /// scanned once per source.
    /// </summary>
    private readonly Lazy<Task<IReadOnlyList<string>>> _domains;

    internal DataSetSource(SessionDatabases databases, IBackupCatalog catalog, IBackupFileSystem files, InstalledAppCatalog? apps = null)
    {
        ArgumentNullException.ThrowIfNull(databases);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        _databases = databases;
        _catalog = catalog;
        _files = files;
        // A missing app catalog is replaced by InstalledAppCatalog.Empty, so AppName never calls
        // Find on null.
        _apps = apps ?? InstalledAppCatalog.Empty;
        _domains = new Lazy<Task<IReadOnlyList<string>>>(LoadDomainNamesAsync);
    }

    // The backup, for readers that browse it directly.
    internal IBackupCatalog Catalog => _catalog;

    // A readable name for a bundle identifier, when this backup holds the app.
    internal string AppName(string bundleId) =>
        string.IsNullOrEmpty(bundleId) ? string.Empty : _apps.Find(bundleId)?.Label ?? bundleId;

    // The bundle identifier behind an app's sandbox domain.
    internal static string? BundleIdOf(string domain)
    {
        // Example: "AppDomainGroup-group.com.example.app" matches the first prefix and, once
        // "group." is stripped without regard to case, gives "com.example.app".
        // "AppDomain-com.example.app" also gives "com.example.app". A domain with none of the
        // prefixes returns null.
        string[] prefixes = ["AppDomainGroup-", "AppDomainPlugin-", "AppDomain-"];
        foreach (var prefix in prefixes)
        {
            if (!domain.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            var bundle = domain[prefix.Length..];
            return bundle.StartsWith("group.", StringComparison.OrdinalIgnoreCase) ? bundle["group.".Length..] : bundle;
        }
        return null;
    }

    internal Task<BackupEntry?> FindAsync(string domain, string relativePath, CancellationToken cancellationToken) =>
        _catalog.FindAsync(domain, relativePath, cancellationToken);

    // The first candidate location the backup holds.
    internal async Task<BackupEntry?> FindFirstAsync(IEnumerable<(string Domain, string RelativePath)> candidates, CancellationToken cancellationToken)
    {
        // Candidates are looked up one at a time in the given order, so the earliest listed
        // location wins. A match that is not a file is skipped.
        foreach (var candidate in candidates)
        {
            var entry = await _catalog.FindAsync(candidate.Domain, candidate.RelativePath, cancellationToken).ConfigureAwait(false);
            if (entry is not null && entry.Kind == NodeKind.File)
            {
                return entry;
            }
        }
        return null;
    }

    internal Task<IReadOnlyList<string>> DomainNamesAsync(CancellationToken cancellationToken) =>
        _domains.Value.WaitAsync(cancellationToken);

    // Files at an exact path under any domain.
    internal async Task<IReadOnlyList<BackupEntry>> FindByPathAsync(string text, CancellationToken cancellationToken, int limit = 5000)
    {
        // Both branches keep only file entries. The manifest path looks the path up directly,
        // while the fallback runs a catalog search limited to files.
        if (_catalog is IManifestFirstCatalog manifest)
        {
            var direct = await manifest.FindFilesByPathAsync(text, limit, cancellationToken).ConfigureAwait(false);
            return [.. direct.Where(entry => entry.Kind == NodeKind.File)];
        }
        var hits = await _catalog.SearchAsync(text, new SearchOptions(null, true, NodeKind.File, limit), cancellationToken).ConfigureAwait(false);
        return [.. hits.Where(entry => entry.Kind == NodeKind.File)];
    }

    // Files under the wanted domains with one of the extensions. The manifest is not
    // walked once per extension.
    internal async Task<IReadOnlyList<BackupEntry>> FindByExtensionsAsync(IReadOnlyCollection<string> domains, IReadOnlyCollection<string> extensions, int limit, CancellationToken cancellationToken)
    {
        if (domains.Count == 0 || extensions.Count == 0)
        {
            return [];
        }
        if (_catalog is IManifestFirstCatalog manifest)
        {
            return await manifest.FindFilesByExtensionsAsync(domains, extensions, limit, cancellationToken).ConfigureAwait(false);
        }
        // In the fallback there is one search per extension, and the results are filtered here by
        // domain and by name ending, since the search options given carry neither.
        var wanted = new HashSet<string>(domains, StringComparer.Ordinal);
        var found = new List<BackupEntry>();
        foreach (var extension in extensions)
        {
            // Each search asks for at least 5000 hits because the domain filter runs afterwards
            // and may discard many of them. The loop stops once enough matches are gathered, and
            // Take trims the overshoot: with limit 100, 80 .jpg matches and 50 .png matches, it
            // returns 100.
            var entries = await _catalog.SearchAsync(extension, new SearchOptions(Kind: NodeKind.File, Limit: Math.Max(limit, 5000)), cancellationToken).ConfigureAwait(false);
            found.AddRange(entries.Where(entry => wanted.Contains(entry.Domain) && entry.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)));
            if (found.Count >= limit)
            {
                break;
            }
        }
        return [.. found.Take(limit)];
    }

    // The files in one folder of a domain.
    internal async Task<IReadOnlyList<BackupEntry>> ListFilesAsync(string domain, string folder, CancellationToken cancellationToken)
    {
        // Trimming and adding one slash makes "Library/Notes" and "Library/Notes/" the same
        // prefix, so "Library/Notesbook" does not match. Files in deeper subfolders still pass the
        // StartsWith test. FindByPathAsync's default limit of 5000 applies before the domain
        // filter.
        var prefix = folder.TrimEnd('/') + "/";
        return [.. (await FindByPathAsync(prefix, cancellationToken).ConfigureAwait(false))
            .Where(file => file.Domain == domain && file.RelativePath.StartsWith(prefix, StringComparison.Ordinal))];
    }

    internal Task<CategoryPresence> ProbeAsync(string domain, string relativePath, string description, CancellationToken cancellationToken) =>
        _databases.ProbeAsync(Known(domain, relativePath, description), cancellationToken);

    // Presence at the first candidate location the backup holds.
    internal async Task<CategoryPresence> ProbeFirstAsync(IEnumerable<(string Domain, string RelativePath)> candidates, string description, CancellationToken cancellationToken)
    {
        var entry = await FindFirstAsync(candidates, cancellationToken).ConfigureAwait(false);
        // When no candidate is a file the answer is NotInBackup, and the session databases are not
        // touched.
        return entry is null ? NotInBackup(description) : await ProbeAsync(entry.Domain, entry.RelativePath, description, cancellationToken).ConfigureAwait(false);
    }

    internal static CategoryPresence NotInBackup(string description) =>
        new(CategoryAvailability.NotInBackup, "This backup does not include the " + description + ".");

    // One query against a database, with the connection closed afterwards.
    internal async Task<T> QueryAsync<T>(BackupEntry database, string description, Func<SqliteConnection, Task<T>> query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(database);
        // WaitAsync lets cancellation abandon the wait for the session. The connection opened
        // inside GuardAsync is disposed when the query finishes.
        var session = await SimpleCategoryDatabase.OpenAsync(_databases, Known(database.Domain, database.RelativePath, description)).WaitAsync(cancellationToken).ConfigureAwait(false);
        return await SimpleCategoryDatabase.GuardAsync(description,
            async () =>
            {
                await using var connection = await session.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
                return await query(connection).ConfigureAwait(false);
            }).ConfigureAwait(false);
    }

    internal async Task<byte[]?> ReadBytesAsync(BackupEntry file, long maxBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        await using var stream = await _files.OpenReadAsync(file, cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        // Reads in 80 KB blocks and gives up with null as soon as the total would pass maxBytes,
        // so an oversized file is never fully buffered. A file of exactly maxBytes is still
        // accepted.
        var block = new byte[80 * 1024];
        int read;
        while ((read = await stream.ReadAsync(block, cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (buffer.Length + read > maxBytes)
            {
                return null;
            }
            buffer.Write(block, 0, read);
        }
        return buffer.ToArray();
    }

    internal async Task<PlistValue?> ReadPlistAsync(string domain, string relativePath, CancellationToken cancellationToken)
    {
        var file = await _catalog.FindAsync(domain, relativePath, cancellationToken).ConfigureAwait(false);
        // A missing path or a folder yields null rather than an error.
        return file is not null && file.Kind == NodeKind.File ? await ReadPlistAsync(file, cancellationToken).ConfigureAwait(false) : null;
    }

    internal async Task<PlistValue?> ReadPlistAsync(BackupEntry file, CancellationToken cancellationToken)
    {
        byte[]? bytes;
        try
        {
            bytes = await ReadBytesAsync(file, MaxPlistBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException exception)
        {
            throw new BackupException("'" + file.Name + "' could not be read from this backup.", exception);
        }
        if (bytes is null)
        {
            throw new BackupException("'" + file.Name + "' is larger than a settings file should be, so Valdetec did not read it.");
        }
        return PlistDocumentReader.Read(bytes, PlistBounds, file.Name);
    }

    private async Task<IReadOnlyList<string>> LoadDomainNamesAsync()
    {
        if (_catalog is IManifestFirstCatalog manifest)
        {
            // Uses CancellationToken.None because this task is cached in the Lazy and shared, so
            // one caller's cancellation must not fail it for everyone.
            return await manifest.GetDomainNamesAsync(CancellationToken.None).ConfigureAwait(false);
        }
        var names = new List<string>();
        // Otherwise the tree is walked breadth-first from the root. Domain nodes are recorded and
        // not descended into, folders are queued, and each parent's children are fetched in pages
        // of 1000.
        var pending = new Queue<long>();
        pending.Enqueue(_catalog.Root.Id);
        while (pending.TryDequeue(out var parent))
        {
            long offset = 0;
            ChildrenPage page;
            do
            {
                page = await _catalog.ListChildrenAsync(parent, new ListOptions(SortKey.Path, false, true, offset, 1000, true), CancellationToken.None).ConfigureAwait(false);
                foreach (var child in page.Entries)
                {
                    if (child.Kind == NodeKind.Domain)
                    {
                        names.Add(child.Domain);
                    }
                    else if (child.Kind == NodeKind.Folder)
                    {
                        pending.Enqueue(child.Id);
                    }
                }
                offset += page.Entries.Count;
            }
            while (offset < page.TotalCount && page.Entries.Count > 0);
        }
        return names;
    }

    /// <summary>
    /// Every KnownDatabase built here carries CategoryId.Notes, whatever the domain or path.
    /// </summary>
    private static KnownDatabase Known(string domain, string relativePath, string description) =>
        new(CategoryId.Notes, domain, relativePath, description);
}
