namespace Valdetec.Infrastructure.Storage;

/// <summary>
/// Where Valdetec keeps its own files. One seam, injected wherever a path is needed, so nothing
/// else has to know whether it's running installed or from a folder.
///
/// A portable copy stores everything under its Data folder and never writes to %LOCALAPPDATA%,
/// where an installed copy keeps it.
/// </summary>
public sealed class AppDataPaths
{
    public const string ProductFolderName = "Valdetec";

    /// <summary>v1's name. A live v1 install keeps its folder.</summary>
    public const string LegacyProductFolderName = "Dockside";

    public const string PortableMarkerFileName = "portable.txt";
    public const string PortableDataFolderName = "Data";

    public AppDataPaths(string? rootOverride = null, string? libraryRootOverride = null)
    {
        // Precedence is an explicit override, then a usable portable Data folder, then the
        // installed folder. Every other path below derives from Root.
        Root = rootOverride is not null
            ? Path.GetFullPath(rootOverride)
            : PortableRoot ?? DefaultRoot(ResolveLocalAppData());

        Cache = Path.Combine(Root, "cache");
        IndexCache = Path.Combine(Cache, "index");
        Scratch = Path.Combine(Root, "tmp");
        Logs = Path.Combine(Root, "logs");
        Secrets = Path.Combine(Root, "secrets");

        // The library can sit outside Root. The catalog and object store follow it, but
        // settings.json stays under Root.
        Library = libraryRootOverride is null
            ? Path.Combine(Root, "library")
            : Path.GetFullPath(libraryRootOverride);
        LibraryCatalog = Path.Combine(Library, "catalog.db");
        ObjectStore = Path.Combine(Library, "objects");
        SettingsFile = Path.Combine(Root, "settings.json");
    }

    /// <summary>
    /// %LOCALAPPDATA% as Windows reports it, with the per-package redirection that MSIX package
    /// identity imposes removed, so the real <c>C:\Users\&lt;you&gt;\AppData\Local</c> is used.
    /// </summary>
    private static string ResolveLocalAppData()
    {
        var localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

        return OperatingSystem.IsWindows()
            ? RemovePackageRedirection(
                localAppData,
                Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify))
            : localAppData;
    }

    /// <summary>
    /// Swaps the per-package redirection for the real folder. Only the shape that package
    /// identity imposes - <c>...\Packages\&lt;family&gt;\LocalCache\Local</c> under the given
    /// profile - is recognised; anything else is returned unchanged.
    /// </summary>
    internal static string RemovePackageRedirection(string localAppData, string userProfile)
    {
        ArgumentException.ThrowIfNullOrEmpty(localAppData);
        ArgumentException.ThrowIfNullOrEmpty(userProfile);

        // The prefix ends in a separator so a sibling such as "PackagesOld" is not matched. With
        // profile C:\Users\a, the prefix is C:\Users\a\AppData\Local\Packages\.
        var packages = Path.TrimEndingDirectorySeparator(
            Path.Combine(userProfile, "AppData", "Local", "Packages")) + Path.DirectorySeparatorChar;

        var folder = Path.TrimEndingDirectorySeparator(localAppData);
        if (!folder.StartsWith(packages, StringComparison.OrdinalIgnoreCase))
            return localAppData;

        var segments = folder[packages.Length..]
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);

        // Only exactly three segments qualify. For example, ...\Packages\fam\LocalCache\Local
        // splits to [fam, LocalCache, Local] and becomes C:\Users\a\AppData\Local. A deeper or
        // shallower path is returned as given.
        return segments.Length == 3
            && string.Equals(segments[1], "LocalCache", StringComparison.OrdinalIgnoreCase)
            && string.Equals(segments[2], "Local", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(userProfile, "AppData", "Local")
                : localAppData;
    }

    /// <summary>
    /// Which installed folder to use: the v1 folder when it exists and the current one doesn't,
    /// otherwise the current one.
    /// </summary>
    internal static string DefaultRoot(string localAppData)
    {
        var current = Path.Combine(localAppData, ProductFolderName);
        var legacy = Path.Combine(localAppData, LegacyProductFolderName);

        // Dockside's folder wins only while Valdetec's is absent. When both exist, the current
        // one is used and the legacy one is ignored.
        return !Directory.Exists(current) && Directory.Exists(legacy)
            ? legacy
            : current;
    }

    /// <summary>
    /// Once, before anything reads the data folder: brings Dockside's folder across as Valdetec's,
    /// so an upgrade keeps its catalog, logs and secrets rather than leaving them behind.
    /// </summary>
    public static LegacyFolderMove MoveLegacyFolder() => MoveLegacyFolder(ResolveLocalAppData());

    internal static LegacyFolderMove MoveLegacyFolder(string localAppData)
    {
        ArgumentException.ThrowIfNullOrEmpty(localAppData);

        var current = Path.Combine(localAppData, ProductFolderName);
        var legacy = Path.Combine(localAppData, LegacyProductFolderName);

        // When both exist, neither is merged or deleted. The caller decides what to do with
        // BothExist.
        if (Directory.Exists(current))
            return Directory.Exists(legacy) ? LegacyFolderMove.BothExist : LegacyFolderMove.NotNeeded;

        if (!Directory.Exists(legacy))
            return LegacyFolderMove.NotNeeded;

        try
        {
            // A failed move leaves Valdetec's folder missing, so DefaultRoot goes on using
            // Dockside's folder in place.
            Directory.Move(legacy, current);
            return LegacyFolderMove.Moved;
        }
        catch (IOException) when (Directory.Exists(current) && !Directory.Exists(legacy))
        {
            // Raced.
            return LegacyFolderMove.NotNeeded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return LegacyFolderMove.Failed;
        }
    }

    /// <summary>
    /// Resolved once. Finding the marker is a directory probe, and every piece of storage asks -
    /// it should not be re-done, and reported differently, halfway through a session.
    /// </summary>
    private static readonly Lazy<PortableCopy> ThisCopy = new(() =>
        FindPortableCopy(ExecutableDirectory()));

    /// <summary>
    /// Built on first use of Default and cached for the session. If that happens before
    /// MoveLegacyFolder, DefaultRoot can settle on the Dockside folder while Valdetec's is still
    /// missing, and it stays there until restart.
    /// </summary>
    private static readonly Lazy<AppDataPaths> DefaultPaths = new(() => new AppDataPaths());

    /// <summary>
    /// Whether <see cref="ExecutableDirectory"/> carries the portable marker, and the folder it
    /// would store itself under. <see cref="Root"/> is null when it doesn't, or when writing to
    /// it turned out not to be possible.
    /// </summary>
    internal sealed record PortableCopy(bool IsPortable, string? Root);

    /// <summary>Whether this copy of Valdetec is portable - see <see cref="PortableRoot"/>.</summary>
    public static bool IsPortableCopy => ThisCopy.Value.IsPortable;

    /// <summary>
    /// The folder a portable copy stores itself under - <c>Data</c>, next to the executable - or
    /// null when this copy isn't portable.
    ///
    /// "Portable" is chosen by the user with the marker file <c>portable.txt</c>. A marker that
    /// can't be acted on - a Data folder that cannot be written to - gives null too, and storage
    /// falls back to %LOCALAPPDATA%, all of it together.
    /// </summary>
    public static string? PortableRoot => ThisCopy.Value.Root;

    private static string? ExecutableDirectory()
    {
        // ProcessPath, not Environment.CurrentDirectory: the latter moves with wherever the
        // copy was launched from (a shortcut's "start in", say), in which case .Default would
        // store the app data next to that folder instead of next to the app.
        var executable = Environment.ProcessPath;
        // With no process path the copy is treated as not portable.
        return string.IsNullOrEmpty(executable) ? null : Path.GetDirectoryName(Path.GetFullPath(executable));
    }

    /// <summary>
    /// Whether the folder holds a portable copy of Valdetec, and the folder that copy should
    /// store itself under when it is.
    ///
    /// Writability is tested rather than assumed, because a read-only location would otherwise
    /// be taken for working storage.
    /// </summary>
    internal static PortableCopy FindPortableCopy(string? executableDirectory)
    {
        // File.Exists is false for a directory, so a folder named portable.txt does not make a
        // copy portable.
        if (string.IsNullOrEmpty(executableDirectory)
            || !File.Exists(Path.Combine(executableDirectory, PortableMarkerFileName)))
        {
            return new PortableCopy(false, null);
        }

        var dataFolder = Path.GetFullPath(Path.Combine(executableDirectory, PortableDataFolderName));

        try
        {
            // The probe file has a fresh GUID name and CreateNew, so it never collides with a real
            // file or another copy's probe. DeleteOnClose removes it when the using scope ends.
            Directory.CreateDirectory(dataFolder);

            // A create+delete is the only check that means what it should: a read-only
            // attribute, a DACL, or AV holding the directory open.
            using var probe = new FileStream(
                Path.Combine(dataFolder, ".write-check-" + Guid.NewGuid().ToString("N")),
                FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 1, FileOptions.DeleteOnClose);

            return new PortableCopy(true, dataFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The marker was found, so IsPortableCopy stays true, but PortableRoot is null and the
            // whole store falls back to %LOCALAPPDATA% instead of splitting between two places.
            return new PortableCopy(true, null);
        }
    }

    public static AppDataPaths Default => DefaultPaths.Value;

    public string Root { get; }

    public string Cache { get; }
    public string IndexCache { get; }
    public string Scratch { get; }
    public string Logs { get; }
    public string Secrets { get; }

    public string Library { get; }
    public string LibraryCatalog { get; }
    public string ObjectStore { get; }

    public string SettingsFile { get; }

    public void EnsureCreated()
    {
        // Cache and Library are created through their children, IndexCache and ObjectStore.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(IndexCache);
        Directory.CreateDirectory(Scratch);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(ObjectStore);
    }

    public bool IsInsideAppData(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var full = Path.GetFullPath(path);
        // The trailing separator stops C:\x\Valdetec from matching C:\x\ValdetecOld. Comparison
        // ignores case on Windows and macOS.
        var root = Root.EndsWith(Path.DirectorySeparatorChar) ? Root : Root + Path.DirectorySeparatorChar;
        return full.StartsWith(root, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal);
    }

    public override string ToString() => Root;
}

/// <summary>How <see cref="AppDataPaths.MoveLegacyFolder"/> got on.</summary>
public enum LegacyFolderMove
{
    /// <summary>Nothing to move - there is no Dockside folder to bring across.</summary>
    NotNeeded,

    /// <summary>Moved - Valdetec's now holds what was Dockside's.</summary>
    Moved,

    /// <summary>Both folders exist - neither is touched.</summary>
    BothExist,

    /// <summary>The move could not be done; the Dockside folder stays where it is.</summary>
    Failed,
}
