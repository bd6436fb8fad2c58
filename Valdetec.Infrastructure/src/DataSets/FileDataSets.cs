using System.Globalization;

namespace Valdetec.Infrastructure.DataSets;

using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Microsoft.Data.Sqlite;

/// <summary>
/// Everything an app saved on the phone as plain files rather than a database: documents, e-mail attachments,
/// recordings and other media, read straight from the backup index, and every database an app keeps of its own.
/// </summary>
internal static class FileDataSets
{
    /// <summary>The most rows either list shows; a backup can hold far more, and the File System page lists them all.</summary>
    internal const int MaxRows = 25000;

    /// <summary>The app group holding everything the Files app stores for the user itself ("On My iPhone").</summary>
    private const string FilesAppStorage = "AppDomainGroup-group.com.apple.FileProvider.LocalStorage";

    /// <summary>The folder under HomeDomain the iCloud Drive files live in, one subfolder per app or drive.</summary>
    private const string CloudFolder = "Library/Mobile Documents/";

    internal static IReadOnlyList<IDataSet> Create(DataSetSource source) =>
        [
            Documents(source),
            Databases(source),
        ];

    // Documents

    /// <summary>The document kinds listed, by extension, and what each is called.</summary>
    private static readonly Dictionary<string, string> DocumentKinds =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".pdf"] = "PDF", [".doc"] = "Word document", [".docx"] = "Word document", [".rtf"] = "Rich text",
            [".pages"] = "Pages document", [".xls"] = "Spreadsheet", [".xlsx"] = "Spreadsheet", [".csv"] = "Spreadsheet",
            [".numbers"] = "Numbers spreadsheet", [".ppt"] = "Presentation", [".pptx"] = "Presentation",
            [".key"] = "Keynote presentation", [".txt"] = "Text", [".md"] = "Text", [".epub"] = "Book",
            [".zip"] = "Archive", [".7z"] = "Archive", [".rar"] = "Archive", [".mp3"] = "Audio", [".m4a"] = "Audio",
            [".wav"] = "Audio", [".flac"] = "Audio", [".aac"] = "Audio", [".m4b"] = "Audiobook", [".mp4"] = "Video",
            [".mov"] = "Video", [".m4v"] = "Video", [".mkv"] = "Video", [".avi"] = "Video",
        };

    /// <summary>Pictures, looked for in the Files app's own store only.</summary>
    private static readonly Dictionary<string, string> PictureKinds =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = "Picture", [".jpeg"] = "Picture", [".png"] = "Picture", [".heic"] = "Picture", [".gif"] = "Picture",
        };

    /// <summary>The file extensions an app's database is looked for by.</summary>
    private static readonly string[] DatabaseExtensions = [".sqlite", ".sqlite3", ".sqlitedb", ".db", ".storedata"];

    /// <summary>
    /// Every store an app in the backup keeps its files at: each app's own sandbox and group container
    /// ("AppDomain-…" / "AppDomainGroup-…").
    /// </summary>
    private static async Task<string[]> AppDomainsAsync(DataSetSource source, CancellationToken ct)
        => (await source.DomainNamesAsync(ct).ConfigureAwait(false))
            .Where(static domain => domain.StartsWith("AppDomain-", StringComparison.Ordinal)
                                    || domain.StartsWith("AppDomainGroup-", StringComparison.Ordinal))
            .ToArray();

    private static DataSet Documents(DataSetSource source)
    {
        var info = new DataSetInfo("app-documents", "Documents inside apps", "file", DataSetGroup.Extracted,
            "PDFs, office documents, recordings, videos and other files saved inside apps, in the Files app's \"On My iPhone\" and in iCloud Drive files the iPhone had downloaded. Select some to save them as files.",
            BundleId: "com.apple.DocumentsApp",
            SelectionLabel: "Save selected files…");

        DataSetColumn[] columns =
        [
            new("Name", Width: 320), new("App", Width: 200), new("Kind", Width: 150),
            new("Size", DataSetValueKind.Size, Width: 100), new("Changed", DataSetValueKind.Date, Width: 170),
            new("Folder", VisibleByDefault: false, Width: 320),
        ];

        async Task<IReadOnlyList<BackupEntry>> FindDocumentEntries(CancellationToken ct, int limit)
        {
            string[] appDomains = await AppDomainsAsync(source, ct).ConfigureAwait(false);
            IReadOnlyList<BackupEntry> scan = await source
                .FindByExtensionsAsync([..appDomains, "HomeDomain"], [.. DocumentKinds.Keys], limit, ct)
                .ConfigureAwait(false);
            // Pictures are searched for only when the Files app's store is in the backup. The two
            // extension sets share no key, so this search and the document scan never return the
            // same entry twice.
            IReadOnlyList<BackupEntry> photosApp = appDomains.Contains(FilesAppStorage)
                ? await source.FindByExtensionsAsync([FilesAppStorage], [.. PictureKinds.Keys], limit, ct).ConfigureAwait(false)
                : [];
            return new List<BackupEntry>(
                scan.Concat(photosApp).Where(IsOwnersFile));
        }

        // The check scans as many entries as the list does. Any entry left after filtering is enough
        // to mark the list available.
        async Task<CategoryPresence> CheckDocumentPresence(CancellationToken ct) =>
            (await FindDocumentEntries(ct, MaxRows + 1).ConfigureAwait(false)).Count > 0
                ? new CategoryPresence(CategoryAvailability.Available)
                : new CategoryPresence(CategoryAvailability.NotApplicable, "No app in this backup holds a document of a kind Valdetec lists.");

        async Task<DataSetTable> BuildDocumentTable(CancellationToken ct)
        {
            // One row more than can be shown is asked for, so a count above MaxRows tells that
            // more exist. For example, 25,001 found entries show 25,000 rows and the notice.
            IReadOnlyList<BackupEntry> files = await FindDocumentEntries(ct, MaxRows + 1).ConfigureAwait(false);
            // Newest first: the documents somebody has been working with lately come before old ones.
            BackupEntry[] shown = files.OrderByDescending(static file => file.Modified).Take(MaxRows).ToArray();

            var rows = new List<IReadOnlyList<object?>>(shown.Length);
            var savePaths = new List<DataSetFile>(shown.Length);
            foreach (BackupEntry file in shown)
            {
                string? container = CloudContainer(file);
                // iCloud Drive files are named by their container, not by the store they sit in.
                string app = container is null ? AppLabel(source, file.Domain) : CloudLabel(source, container);
                string extension = Path.GetExtension(file.Name);
                rows.Add(
                [
                    file.Name,
                    app,
                    DocumentKinds.GetValueOrDefault(extension) ?? PictureKinds.GetValueOrDefault(extension) ?? "File",
                    file.Size,
                    file.Modified,
                    Path.GetDirectoryName(file.RelativePath)?.Replace('\\', '/'),
                ]);
                // savePaths is kept parallel to rows, one entry per shown file at the same index.
                savePaths.Add(new DataSetFile(file.Domain, file.RelativePath, SavePath(app, file.RelativePath)));
            }

            return new DataSetTable(columns, rows,
                Note: files.Count > MaxRows
                    ? $"Showing the {MaxRows:N0} most recently changed; the File System page has every file."
                    : null,
                Files: savePaths);
        }

        return new DataSet(info, columns, CheckDocumentPresence, BuildDocumentTable);
    }

    /// <summary>
    /// Whether a file is one of the user's own documents: a real file (an empty one is a placeholder nothing was
    /// stored in), kept by an app or in the Files app, under Documents/ or File Provider Storage/, and not an SDK's.
    /// </summary>
    private static bool IsOwnersFile(BackupEntry file)
    {
        // An empty file is only a placeholder with nothing stored in it.
        if (file.Size <= 0)
        {
            return false;
        }

        // HomeDomain counts only under the iCloud Drive folder. Every other store counts only
        // under Documents/ or File Provider Storage/, so everything else in a sandbox is left out.
        bool homeFiles = file.Domain == "HomeDomain"
            ? file.RelativePath.StartsWith(CloudFolder, StringComparison.Ordinal)
            : file.RelativePath.StartsWith("Documents/", StringComparison.Ordinal)
              || file.RelativePath.StartsWith("File Provider Storage/", StringComparison.Ordinal);
        return homeFiles && !IsNoise(file.RelativePath);
    }

    /// <summary>Caches, web data, and the folders analytics and crash tools keep whatever they collect in.</summary>
    private static readonly string[] NoiseFolders =
    [
        "/Caches/", "Library/Caches/", "WebKit/", "/tmp/", "Library/Cookies/", "Library/Saved Application State/",
        "google_tagmanager", "com.crashlytics", "Crashlytics", "com.firebase", "Firebase", "FirebaseMessaging",
        "mParticle", "com.google.Measurement", "Analytics", "analytics", "Amplitude", "AppsFlyer", "Branch",
        "Mixpanel", "Flurry", "Bugsnag", "Sentry", "inmobi", "vungle", "Konotor", "snowplow", "IMLTVPEvents",
        "singular", "Adjust", "ApplicationCache", "phenotype",
    ];

    /// <summary>
    /// This matches anywhere in the path and is case-sensitive, so a folder or file name that
    /// merely contains one of these words is left out too.
    /// </summary>
    private static bool IsNoise(string relativePath) => NoiseFolders.Any(folder => relativePath.Contains(folder, StringComparison.Ordinal));

    /// <summary>The name of the app a store belongs to, and what the Files app calls its own shared store.</summary>
    private static string AppLabel(DataSetSource source, string domain)
    {
        // The Files app's store is checked first, so it gets its own name rather than a bundle
        // lookup.
        if (domain == FilesAppStorage)
        {
            return "Files (On My iPhone)";
        }

        string? bundleId = DataSetSource.BundleIdOf(domain);
        return bundleId is null ? domain : source.AppName(bundleId);
    }

    /// <summary>The iCloud Drive folder a file sits in, or null for a file that is not iCloud Drive.</summary>
    private static string? CloudContainer(BackupEntry file)
    {
        if (file.Domain != "HomeDomain" || !file.RelativePath.StartsWith(CloudFolder, StringComparison.Ordinal))
        {
            return null;
        }

        // The first folder under Mobile Documents names the container. "Library/Mobile
        // Documents/com~apple~CloudDocs/x.pdf" gives "com~apple~CloudDocs".
        return file.RelativePath[CloudFolder.Length..].Split('/')[0];
    }

    /// <summary>
    /// What an iCloud Drive folder is called: the drive itself, or the name of the app the container belongs to.
    /// </summary>
    internal static string CloudLabel(DataSetSource source, string container)
    {
        if (container == "com~apple~CloudDocs")
        {
            return "iCloud Drive";
        }

        // "iCloud~com~readdle~CommonDocuments" and "UBF8T346G9~com~omnigroup~OmniFocus3" both name an app.
        string[] parts = container.Split('~');
        // The first part is a team prefix only if it is "iCloud" or ten upper-case letters or
        // digits, and more than two parts follow from the split.
        // "iCloud~com~readdle~CommonDocuments" gives "com.readdle.CommonDocuments". "iCloud~notes"
        // keeps every part and gives "iCloud.notes".
        bool hasTeam = parts.Length > 2
                       && (parts[0] == "iCloud" || (parts[0].Length == 10 && parts[0].All(static character => char.IsAsciiLetterUpper(character) || char.IsAsciiDigit(character))));
        string bundleId = string.Join('.', hasTeam ? parts[1..] : parts);
        return $"{source.AppName(bundleId)} (iCloud)";
    }

    /// <summary>
    /// Where a document is saved: under its app's folder, without the iCloud container or the Documents/ or
    /// File Provider Storage/ folder it sits in.
    /// </summary>
    private static string SavePath(string app, string relativePath)
    {
        string path = relativePath;
        // Only iCloud Drive paths start with this folder, because other stores only pass
        // IsOwnersFile under Documents/ or File Provider Storage/.
        if (path.StartsWith(CloudFolder, StringComparison.Ordinal))
        {
            path = path[CloudFolder.Length..];
            // If there is no slash after the container, IndexOf gives -1 and +1 gives 0, so the
            // path stays whole. Otherwise the container folder is cut away, because the app label
            // already names it.
            path = path[(path.IndexOf('/', StringComparison.Ordinal) + 1)..];
        }

        foreach (string folder in new[] { "Documents/", "File Provider Storage/" })
        {
            if (path.StartsWith(folder, StringComparison.Ordinal))
            {
                path = path[folder.Length..];
                // Only one leading folder is removed, even if another of these folders follows it.
                break;
            }
        }

        // Empty segments and "." or ".." are dropped rather than passed on as folder steps. For
        // example, "Documents/a/../b.pdf" becomes "<app>/a/b.pdf".
        IEnumerable<string> parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(static part => part is not "." and not "..")
            .Select(DataSetExporter.SafeName);
        // The app's name is always the first folder, so files of different apps never mix.
        return string.Join('/', parts.Prepend(DataSetExporter.SafeName(app)));
    }

    // Databases

    private static DataSet Databases(DataSetSource source)
    {
        var info = new DataSetInfo("app-databases", "Databases inside apps", "database", DataSetGroup.Extracted,
            "Every app's own database, for apps Valdetec has no reader for. Select some to save each of their tables as a spreadsheet file, exactly as the app stored it.",
            SelectionLabel: "Save selected as spreadsheets…");

        DataSetColumn[] columns =
        [
            new("App", Width: 220), new("Database", Width: 260), new("Size", DataSetValueKind.Size, Width: 100),
            new("Changed", DataSetValueKind.Date, Width: 170), new("Folder", Width: 320),
            new("Identifier", VisibleByDefault: false, Width: 170),
        ];

        async Task<IReadOnlyList<BackupEntry>> FindDatabaseEntries(CancellationToken ct, int limit)
        {
            string[] appDomains = await AppDomainsAsync(source, ct).ConfigureAwait(false);
            IReadOnlyList<BackupEntry> files = await source
                .FindByExtensionsAsync(appDomains, DatabaseExtensions, limit, ct)
                .ConfigureAwait(false);
            // An empty database has no tables, and the analytics libraries' own ones are not the app's data.
            var kept = new List<BackupEntry>();
            // A database of 4096 bytes or less is treated as holding no tables.
            kept.AddRange(files.Where(static file => file.Size > 4096 && !IsNoise(file.RelativePath)));
            return kept;
        }

        // The check scans as many entries as the list does. Any kept database is enough to mark the
        // list available.
        async Task<CategoryPresence> CheckDatabasePresence(CancellationToken ct) =>
            (await FindDatabaseEntries(ct, MaxRows + 1).ConfigureAwait(false)).Count > 0
                ? new CategoryPresence(CategoryAvailability.Available)
                : new CategoryPresence(CategoryAvailability.NotApplicable, "No app in this backup kept a database.");

        async Task<DataSetTable> BuildDatabaseTable(CancellationToken ct)
        {
            IReadOnlyList<BackupEntry> files = await FindDatabaseEntries(ct, MaxRows + 1).ConfigureAwait(false);
            // Sorted by app name in the user's culture, ignoring case, then largest database first
            // within one app.
            BackupEntry[] shown = files.OrderBy(file => AppLabel(source, file.Domain), StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(static file => file.Size)
                .Take(MaxRows).ToArray();

            var rows = new List<IReadOnlyList<object?>>(shown.Length);
            foreach (BackupEntry file in shown)
            {
                rows.Add(
                [
                    AppLabel(source, file.Domain),
                    file.Name,
                    file.Size,
                    file.Modified,
                    Path.GetDirectoryName(file.RelativePath)?.Replace('\\', '/'),
                    DataSetSource.BundleIdOf(file.Domain),
                ]);
            }

            return new DataSetTable(columns, rows,
                Note: files.Count > MaxRows ? $"Showing {MaxRows:N0} databases; the File System page has every file." : null,
                SelectionExport: new DataSetSelectionExport((chosen, folder, progress, token) =>
                    SaveTablesAsync(source, shown, chosen, folder, progress, token)));
        }

        return new DataSet(info, columns, CheckDatabasePresence, BuildDatabaseTable);
    }

    /// <summary>Saves every table of each chosen database as a spreadsheet file, one folder per database.</summary>
    private static async Task<DataSetSelectionResult> SaveTablesAsync(
        DataSetSource source,
        BackupEntry[] databases,
        IReadOnlyList<int> chosen,
        string folder,
        IProgress<DataSetExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var problems = new List<string>();
        var files = 0;
        var done = 0;

        foreach (int index in chosen)
        {
            // Checked before each database starts; the same token is handed to the one being
            // saved.
            cancellationToken.ThrowIfCancellationRequested();
            BackupEntry database = databases[index];
            string app = AppLabel(source, database.Domain);
            progress?.Report(new DataSetExportProgress($"{app} · {database.Name}", done, chosen.Count));
            try
            {
                // Each database gets its own folder under its app's folder, named without the
                // extension. Two "Main.sqlite" files of one app save into "Main" and "Main (2)".
                string target = UniqueFolder(Path.Combine(folder, DataSetExporter.SafeName(app)), Path.GetFileNameWithoutExtension(database.Name));
                files += await source.QueryAsync(database, "database", (SqliteConnection connection) =>
                        DatabaseTables.SaveAsync(connection, target, cancellationToken), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (BackupException exception)
            {
                problems.Add($"{app}, {database.Name}: {exception.Message}");
            }

            // Failed databases are counted too, so progress still reaches chosen.Count.
            done++;
        }

        return new DataSetSelectionResult(folder, files, problems);
    }

    /// <summary>
    /// A folder under the parent that does not already exist, counting up a number when it does, so two
    /// databases sharing a file name never save into one folder.
    /// </summary>
    private static string UniqueFolder(string parent, string name)
    {
        string safe = DataSetExporter.SafeName(name);
        string candidate = Path.Combine(parent, safe);
        // Counting starts at 2, and an existing file blocks a name as much as a folder does.
        // Because the disk is checked, folders left by an earlier save are skipped too.
        for (var number = 2; Directory.Exists(candidate) || File.Exists(candidate); number++)
        {
            // The invariant culture keeps the number in the name written the same way under any
            // locale.
            candidate = Path.Combine(parent, string.Create(CultureInfo.InvariantCulture, $"{safe} ({number})"));
        }

        return candidate;
    }
}
