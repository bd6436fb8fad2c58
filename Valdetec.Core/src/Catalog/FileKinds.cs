namespace Valdetec.Core.Catalog;

/// <summary>
/// The kinds of file a backup is made of, and which kind each extension belongs to.
///
/// Only the extension is looked at — never what a file actually is inside. A file whose name says nothing lands in
/// <see cref="FileKind.Other"/> rather than being guessed at.
/// </summary>
public static class FileKinds
{
    /// <summary>
    /// Every kind, in a fixed order.
    /// </summary>
    public static IReadOnlyList<FileKind> All { get; } =
    [
        FileKind.Photos,
        FileKind.Videos,
        FileKind.Audio,
        FileKind.Databases,
        FileKind.Documents,
        FileKind.Settings,
        FileKind.Archives,
        FileKind.Other,
    ];

    /// <summary>
    /// The longest extension looked at.
    /// </summary>
    private const int MaximumExtensionLength = 14;

    /// <summary>
    /// The lowercase extension of a file name — the text after the last dot; empty for a name whose dot is its first character
    /// (`.bash_history` is not an extension), ends with one, is longer than 14 characters, or holds whitespace or a path separator.
    /// </summary>
    public static string ExtensionOf(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var dot = name.LastIndexOf('.');
        // A dot at index 0 or no dot at all (-1) both fail "dot <= 0". name.Length - dot - 1 is
        // the extension's length: "a.jpeg" has length 6 and dot 1, giving 4.
        if (dot <= 0 || dot == name.Length - 1 || name.Length - dot - 1 > MaximumExtensionLength)
        {
            return string.Empty;
        }

        var extension = name.AsSpan(dot + 1);
        foreach (var character in extension)
        {
            // Whitespace or a path separator after the dot means the dot does not start an extension.
            if (char.IsWhiteSpace(character) || character is '/' or '\\')
            {
                return string.Empty;
            }
        }

        // Lowercased so "IMG_0001.JPG" gives "jpg", because the map compares ordinally and holds
        // only lowercase keys.
        return extension.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// The kind an extension belongs to; unlisted extensions are <see cref="FileKind.Other"/> (an empty extension included).
    /// </summary>
    public static FileKind ForExtension(string extension)
    {
        ArgumentNullException.ThrowIfNull(extension);

        // This runs once per file, so nothing in here allocates.
        if (extension.Length == 0)
        {
            return FileKind.Other;
        }

        if (ByExtension.TryGetValue(extension, out var kind))
        {
            return kind;
        }

        // Catches SQLite's companion files: "Photos.sqlite-wal" gives the extension "sqlite-wal",
        // which is not in the map but ends with "-wal", so it counts as a database.
        return extension.EndsWith("-wal", StringComparison.Ordinal)
            || extension.EndsWith("-shm", StringComparison.Ordinal)
            || extension.EndsWith("-journal", StringComparison.Ordinal)
            ? FileKind.Databases
            : FileKind.Other;
    }

    /// <summary>
    /// The kind a file name belongs to, by its extension.
    /// </summary>
    public static FileKind ForName(string name) => ForExtension(ExtensionOf(name));

    /// <summary>
    /// Any value without its own arm, Other included, reads as "Other files".
    /// </summary>
    public static string Label(FileKind kind) => kind switch
    {
        FileKind.Photos => "Photos and images",
        FileKind.Videos => "Videos",
        FileKind.Audio => "Audio",
        FileKind.Databases => "Databases",
        FileKind.Documents => "Documents",
        FileKind.Settings => "Settings and app data",
        FileKind.Archives => "Archives",
        _ => "Other files",
    };

    public static string Description(FileKind kind) => kind switch
    {
        FileKind.Photos => "HEIC, JPEG, PNG, GIF and other pictures, including thumbnails",
        FileKind.Videos => "MOV, MP4 and other video",
        FileKind.Audio => "Voice memos, voicemail, music and other sound",
        FileKind.Databases => "The databases apps keep their data in, such as messages and the photo library",
        FileKind.Documents => "PDFs, text, office documents, web pages, contacts and calendar files",
        FileKind.Settings => "Property lists, JSON and other settings apps keep",
        FileKind.Archives => "ZIP and other compressed files",
        _ => "Files with no extension or one Valdetec does not sort into a kind: caches, keys and app files",
    };

    /// <summary>
    /// How much of a backup each kind is, largest first. Every kind a backup holds appears; one it holds none of does not.
    /// </summary>
    public static IReadOnlyList<FileKindTotal> Summarize(IEnumerable<ExtensionTotal> extensions)
    {
        ArgumentNullException.ThrowIfNull(extensions);

        var bytes = new long[All.Count];
        var files = new long[All.Count];
        foreach (var total in extensions)
        {
            // Indexing by the enum's numeric value requires every FileKind to lie between 0 and
            // All.Count - 1, which this class assumes but does not check.
            var kind = (int)ForExtension(total.Extension);
            // Extensions must already be lowercase, as ExtensionOf gives them, or they fall
            // through to Other. Totals for different spellings of one kind add up here.
            bytes[kind] += total.Bytes;
            files[kind] += total.Files;
        }

        var totals = new List<FileKindTotal>();
        // A kind is kept only if it has files, so one with files of zero bytes still appears.
        totals.AddRange(All
            .Where(kind => files[(int)kind] > 0)
            .Select(kind => new FileKindTotal(kind, bytes[(int)kind], files[(int)kind]))
            .OrderByDescending(total => total.Bytes)
            .ThenBy(total => (int)total.Kind));
        // Wrapped so callers cannot cast the result back to a list and change it.
        return totals.AsReadOnly();
    }

    private static readonly Dictionary<string, FileKind> ByExtension = Build();

    private static Dictionary<string, FileKind> Build()
    {
        // Exact extensions only; anything unlisted stays Other.
        var map = new Dictionary<string, FileKind>(StringComparer.Ordinal);

        void Add(FileKind kind, string[] extensions)
        {
            foreach (var extension in extensions)
            {
                // Assignment rather than Add, so an extension listed under two kinds takes the
                // later one instead of throwing.
                map[extension] = kind;
            }
        }

        Add(FileKind.Photos,
        [
            "jpg", "jpeg", "jpe", "heic", "heif", "hif", "png", "gif", "webp", "tif", "tiff", "bmp", "dng", "raw",
            "cr2", "cr3", "nef", "arw", "orf", "raf", "rw2", "thm", "ithmb", "aae", "jxl", "avif", "ico", "icns",
            "svg", "cpbitmap", "ktx", "astc", "wxgf", "psd",
        ]);

        Add(FileKind.Videos,
        [
            "mov", "mp4", "m4v", "3gp", "3g2", "avi", "mkv", "webm", "hevc", "mts", "m2ts", "ts", "wmv", "flv", "mpg", "mpeg", "qt",
        ]);

        Add(FileKind.Audio,
        [
            "m4a", "mp3", "aac", "wav", "caf", "amr", "opus", "aif", "aiff", "aifc", "flac", "m4r", "m4b", "m4p", "ogg", "oga",
            "wma", "mid", "midi", "silk",
        ]);

        Add(FileKind.Databases,
        [
            "sqlite", "sqlite3", "sqlitedb", "db", "db3", "storedata", "sql", "realm", "ldb", "mdb", "sqlite2", "itdb", "cdb",
            "lmdb", "mmkv", "kvdb", "rdb",
        ]);

        Add(FileKind.Documents,
        [
            "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "txt", "rtf", "rtfd", "pages", "numbers", "key", "epub",
            "csv", "tsv", "vcf", "ics", "md", "html", "htm", "webarchive", "eml", "emlx", "odt", "ods", "odp", "log",
            "ibooks", "mobi",
        ]);

        Add(FileKind.Settings,
        [
            "plist", "json", "xml", "strings", "stringsdict", "bplist", "pb", "proto", "yaml", "yml", "ini", "cfg", "conf",
            "binarycookies", "cookies", "archive", "nib", "storyboardc", "mobileconfig", "entitlements", "settings", "prefs",
            "properties",
        ]);

        Add(FileKind.Archives,
        [
            "zip", "gz", "tgz", "tar", "bz2", "xz", "7z", "rar", "lz4", "lzma", "zst", "aar", "ipa", "dmg", "cab", "apk",
        ]);

        return map;
    }
}
