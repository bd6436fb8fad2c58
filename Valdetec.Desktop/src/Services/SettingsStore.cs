using System.IO;
using System.Text.Json;
using Valdetec.Desktop.Demo;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Desktop.Services;

/// <summary>Where the library and settings live, and how they were remembered.</summary>
/// <remarks>
/// A small JSON document.
/// </remarks>
public sealed class SettingsStore
{
    /// <summary>The settings file this store owns.</summary>
    /// <remarks>
    /// <see cref="Load"/> reads it, and <see cref="Save"/> writes it; <see cref="DataPaths"/> is derived from its folder.
    /// </remarks>
    private readonly string _file;

    /// <summary>The extra folders that are searched for a device's backup, beyond the backup folder itself.</summary>
    /// <remarks>
    /// A list of places to look, given outright, it never adds anything by itself, the backup folder
    /// is searched regardless.
    /// </remarks>
    public List<string> BackupSearchLocations { get; } = [];

    /// <summary>Backups the user has taken off their list by hand; never listed again, and kept on this device across <see cref="Save"/>/<see cref="Load"/>.</summary>
    /// <remarks>
    /// Empty until someone has removed one; an empty list is not written to the file.
    /// </remarks>
    public List<string> BackupsRemovedFromList { get; } = [];

    /// <summary>Sections of the search page collapsed by the user, by name; kept on this device across Save/Load.</summary>
    public List<string> SearchSectionsOff { get; } = [];

    /// <summary>Whether to check for a newer version when the app starts; on by default, kept on this device across <see cref="Save"/>/<see cref="Load"/>.</summary>
    public bool CheckForUpdatesAtStartup { get; set; } = true;

    /// <summary>The devices that have been seen, keyed by UDID.</summary>
    /// <remarks>
    /// Independent of one another: a record is read without updating the device.
    /// </remarks>
    private readonly Dictionary<string, DeviceBackupRecord> _devices = new(StringComparer.Ordinal);

    /// <summary>Remembers where the application's data lives, in a single file.</summary>
    private SettingsStore(string file)
    {
        _file = file;
        // The path is made absolute once, here, so a relative file name resolves against the
        // current directory at load time.
        DataPaths = new AppDataPaths(Path.GetDirectoryName(Path.GetFullPath(file)));
    }
    internal AppDataPaths DataPaths { get; }

    /// <summary>The settings file's path.</summary>
    internal string FilePath => _file;

    /// <summary>Theme.</summary>
    public ThemeChoice Theme { get; set; }

    /// <summary>The palette chosen in the Light family; null when none has been chosen.</summary>
    public string? LightScheme { get; set; }

    /// <summary>The palette chosen in the Dark family; null when none has been chosen.</summary>
    public string? DarkScheme { get; set; }

    /// <summary>What the main window's close control does; <see cref="CloseBehavior.Standard"/> until the user picks otherwise.</summary>
    public CloseBehavior CloseBehavior { get; set; }

    /// <summary>The folder new backups are written into; null until the user chooses one, and until then <see cref="ResolvedBackupDestination"/> falls back to the default.</summary>
    /// <remarks>
    /// Only where the next backup goes, an existing backup is found at wherever it was written
    /// already, and moving this folder doesn't move one.
    /// </remarks>
    public string? BackupDestination { get; set; }

    /// <summary>The folder the Library is kept in; null until the user chooses one, and until then <see cref="ResolvedManagedLibraryLocation"/> falls back to the default.</summary>
    public string? ManagedLibraryLocation { get; set; }

    /// <summary>Whether device changes are enabled; off by default, and kept on this device across <see cref="Save"/>/<see cref="Load"/>.</summary>
    public bool EnableDeviceChanges { get; set; }

    /// <summary>The chosen paper size; null when nothing has been chosen.</summary>
    public PdfPaperSize? PaperSize { get; set; }

    /// <summary>The record kept for this device; the default record (<see cref="DeviceBackupRecord.AutoBackup"/> off, nothing recorded) when none has been saved.</summary>
    public DeviceBackupRecord DeviceRecord(string udid)
    {
        ArgumentException.ThrowIfNullOrEmpty(udid);
        // An unknown device gets the shared Default instance. Its properties are init-only, so
        // callers cannot alter it through this reference.
        return _devices.TryGetValue(udid, out var record) ? record : DeviceBackupRecord.Default;
    }

    /// <summary>Every device the store has a record for, by UDID, including ones not connected at the moment.</summary>
    public IReadOnlyCollection<string> KnownDevices => _devices.Keys;

    /// <summary>
    /// Records what's known about a device, replacing whatever was there.
    /// </summary>
    public void SetDeviceRecord(string udid, DeviceBackupRecord record)
    {
        ArgumentException.ThrowIfNullOrEmpty(udid);
        ArgumentNullException.ThrowIfNull(record);
        // A record is replaced whole rather than merged, so a caller changing one field passes the
        // rest unchanged, for example with a with-expression.
        _devices[udid] = record;
    }

    /// <summary>Where a backup is written, the default under the user's profile when none has been chosen.</summary>
    public string ResolvedBackupDestination
        => BackupDestination is { Length: > 0 } chosen
            ? chosen
            : DefaultBackupDestination(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolderOption.DoNotVerify));

    /// <summary>
    /// The folder backups are written into by default: its own, named for the application, unless
    /// only the <c>Dockside Backups</c> folder of earlier versions exists, which is then kept.
    /// </summary>
    internal static string DefaultBackupDestination(string userProfile)
    {
        var name = Path.Combine(userProfile, "Valdetec Backups");
        var legacy = Path.Combine(userProfile, "Dockside Backups");
        // The new folder wins whenever it exists or the old one is absent, so the earlier Dockside
        // Backups folder is kept only when it alone exists; with neither present the new name is
        // returned for creation.
        return Directory.Exists(name) || !Directory.Exists(legacy) ? name : legacy;
    }

    /// <summary>The folder the Library is kept in, the default library folder when nothing has been chosen.</summary>
    public string ResolvedManagedLibraryLocation => ManagedLibraryLocation is { Length: > 0 } chosen
        ? chosen : DataPaths.Library;

    /// <summary>Loads the application's settings from the file at a given path (or starts empty), and remembers that file for <see cref="Save"/>.</summary>
    /// <remarks>
    /// Reads the whole document from <paramref name="file"/>; a single load, after which the values
    /// read back with no further read of the file.
    /// </remarks>
    public static SettingsStore Load(string file)
    {
        // Built before any read, so every failure path still returns defaults and keeps the path
        // for Save.
        var store = new SettingsStore(file);
        // The file can be mid-swap by a concurrent save in the same instant it is read: retry once,
        // briefly, rather than settle for defaults over a file that's about to be whole again.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // A missing file is not an error: the defaults stand and there is no retry.
                if (File.Exists(file))
                {
                    // A document holding only null deserializes to null, which is why every field
                    // below is read through s?. and falls back to its default.
                    var s = JsonSerializer.Deserialize(File.ReadAllText(file), SettingsJsonContext.Default.PersistedSettings);
                    if (Enum.TryParse<ThemeChoice>(s?.Theme, ignoreCase: true, out var theme))
                        store.Theme = theme;
                    store.LightScheme = s?.LightScheme;
                    store.DarkScheme = s?.DarkScheme;
                    // TryParse also accepts a numeric string such as "7", which names no member;
                    // IsDefined turns that away so an unknown value leaves Standard in place.
                    if (Enum.TryParse<CloseBehavior>(s?.CloseBehavior, ignoreCase: true, out var close) && Enum.IsDefined(close))
                        store.CloseBehavior = close;
                    store.BackupDestination = s?.BackupDestination;
                    store.EnableDeviceChanges = s?.EnableDeviceChanges ?? false;
                    store.CheckForUpdatesAtStartup = s?.CheckForUpdatesAtStartup ?? true;
                    // A relative or blank library path is stored as null, so
                    // ResolvedManagedLibraryLocation falls back to DataPaths.Library.
                    store.ManagedLibraryLocation = TryNormalizeLocation(s?.ManagedLibraryLocation);
                    // Entries with an empty UDID or a null record are dropped, matching the
                    // non-empty rule in SetDeviceRecord. Paths that are not fully qualified become
                    // null.
                    foreach (var (udid, record) in s?.Devices ?? [])
                        if (udid.Length > 0 && record is not null)
                            store._devices[udid] = new DeviceBackupRecord(
                                record.AutoBackup, record.LastSuccessfulBackup,
                                TryNormalizeLocation(record.ConfirmedDestination),
                                TryNormalizeLocation(record.UncheckedBackup));
                    foreach (var location in s?.BackupSearchLocations ?? [])
                    {
                        var normalized = TryNormalizeLocation(location);
                        // Duplicates that differ only in case or in a trailing separator collapse
                        // to the first one seen, and the file's order is kept.
                        if (normalized is not null && !store.BackupSearchLocations.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                            store.BackupSearchLocations.Add(normalized);
                    }
                    // Matched case-insensitively, like the theme name, so a differently cased
                    // spelling still loads rather than reading as "none chosen".
                    if (Enum.GetNames<PdfPaperSize>().Contains(s?.PaperSize, StringComparer.OrdinalIgnoreCase)
                        && Enum.TryParse<PdfPaperSize>(s?.PaperSize, ignoreCase: true, out var paper))
                        store.PaperSize = paper;
                    // Blank names are dropped and duplicates removed with case-sensitive matching,
                    // unlike the locations, which ignore case.
                    store.SearchSectionsOff.AddRange(
                        (s?.SearchSectionsOff ?? [])
                        .Where(name => !string.IsNullOrWhiteSpace(name))
                        .Distinct(StringComparer.Ordinal));
                    // Normalized like the rest of this file's locations, so an entry written as
                    // C:/some/backup or C:\some\backup\ still matches.
                    foreach (var path in s?.RemovedFromList ?? [])
                    {
                        var normalized = TryNormalizeLocation(path);
                        if (normalized is not null && !store.BackupsRemovedFromList.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                            store.BackupsRemovedFromList.Add(normalized);
                    }
                }
            }
            catch (IOException) { Thread.Sleep(50); continue; }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }
            // Reached after a successful read, a missing file, or an access or JSON error; only an
            // IOException goes round again, and a second one ends the loop with whatever was read
            // so far.
            break;
        }
        return store;
    }

    /// <summary>
    /// Turns off, before anything reads them, the settings this edition does not allow: device
    /// changes and automatic backups on connect, so a settings file from another edition cannot
    /// switch them on. The file is saved only when something was turned off.
    /// </summary>
    public void ApplyStartupHardening()
    {
        var changed = false;
        if (EnableDeviceChanges && !DemoEdition.AllowsDeviceChanges)
        {
            EnableDeviceChanges = false;
            changed = true;
        }
        if (!DemoEdition.AllowsAutomaticBackups)
        {
            foreach (var (udid, record) in _devices.ToArray())
            {
                if (!record.AutoBackup)
                    continue;
                _devices[udid] = record with { AutoBackup = false };
                changed = true;
            }
        }
        if (changed)
            Save();
    }

    /// <summary>
    /// Writes these settings to the file they were loaded from, through a temp file and a rename so a
    /// reader never sees a half-written document; a failure (a read-only drive, say) leaves the file as
    /// it was with nothing reported.
    /// </summary>
    /// <remarks>
    /// Whole-file: the document is written in full from the in-memory values, the same way it is
    /// loaded.
    /// </remarks>
    public void Save()
    {
        try
        {
            // Creates the folder on the first save, when the app's data folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tempFile = _file + ".tmp"; // rename over the old one, so no torn write when in use
            // Defaults are left out of the file: EnableDeviceChanges is written only when true,
            // CheckForUpdatesAtStartup only when false, and CloseBehavior only when not Standard.
            // Load maps each absent value back to that same default, so the two must change
            // together.
            var persisted = new PersistedSettings(
                Theme: Theme.ToString(),
                BackupDestination: BackupDestination,
                BackupSearchLocations: [.. BackupSearchLocations],
                ManagedLibraryLocation: ManagedLibraryLocation,
                Devices: _devices.Count == 0 ? null : _devices.ToDictionary(pair => pair.Key, pair
                    => new PersistedDeviceRecord(pair.Value.AutoBackup, pair.Value.LastSuccessfulBackup,
                        pair.Value.ConfirmedDestination, pair.Value.UncheckedBackup), StringComparer.Ordinal),
                EnableDeviceChanges: EnableDeviceChanges ? true : null,
                CloseBehavior: CloseBehavior == CloseBehavior.Standard ? null : CloseBehavior.ToString(),
                LightScheme: LightScheme,
                DarkScheme: DarkScheme,
                SearchSectionsOff: SearchSectionsOff.Count == 0 ? null : SearchSectionsOff.ToArray(),
                PaperSize: PaperSize is { } p ? p.ToString() : null,
                RemovedFromList: BackupsRemovedFromList.Count == 0 ? null : BackupsRemovedFromList.ToArray(),
                CheckForUpdatesAtStartup: CheckForUpdatesAtStartup ? null : false);
            File.WriteAllText(tempFile, JsonSerializer.Serialize(persisted, SettingsJsonContext.Default.PersistedSettings));
            // The temp file sits beside the target, so this is a rename within one folder. If
            // WriteAllText throws, the old file is untouched, and a stale .tmp is simply
            // overwritten by the next save.
            File.Move(tempFile, _file, overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Whether two paths name the same place, as they are stored in a remembered location; raw strings would not, when the same folder is named a different way (a letter's case, a doubled or ending slash).</summary>
    /// <remarks>
    /// Direct comparison with no side-effects.
    /// </remarks>
    public static bool SameLocation(string? left, string? right)
        => TryNormalizeLocation(left) is { } l && TryNormalizeLocation(right) is { } r
            && string.Equals(l, r, StringComparison.OrdinalIgnoreCase);

    /// <summary>A full path's canonical form for comparison and storage; null when it isn't one at all (relative, whitespace, empty).</summary>
    /// <remarks>
    /// Pure.
    /// </remarks>
    internal static string? TryNormalizeLocation(string? location)
    {
        // Relative paths are turned away before GetFullPath, which would otherwise resolve them
        // against whatever the current directory happens to be.
        if (string.IsNullOrWhiteSpace(location) || !Path.IsPathFullyQualified(location))
            return null;
        try
        {
            // For example, C:\a\..\b\ becomes C:\b. A root such as C:\ keeps its separator,
            // because TrimEndingDirectorySeparator never trims a root.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(location));
        }
        catch (ArgumentException)
        {
            // Thrown for paths GetFullPath cannot parse, such as ones with invalid characters;
            // these are treated the same as relative paths.
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>What's known about a device, and is kept in the settings file, by its UDID.</summary>
/// <remarks>
/// Read and written through <see cref="SettingsStore.DeviceRecord"/> and
/// <see cref="SettingsStore.SetDeviceRecord"/>; <see cref="Default"/> is what a device with nothing
/// saved reads as.
/// </remarks>
public sealed record DeviceBackupRecord(
    bool AutoBackup = false,
    DateTimeOffset? LastSuccessfulBackup = null,
    string? ConfirmedDestination = null,
    string? UncheckedBackup = null
)
{
    /// <summary>The record a device with nothing saved reads as: automatic backup off, nothing recorded.</summary>
    /// <remarks>
    /// When no existing record covers the device.
    /// </remarks>
    public static DeviceBackupRecord Default { get; } = new();
}

/// <summary>What's kept in the user-level settings file.</summary>
/// <remarks>
/// A plain value of strings: the reader translates the theme name and the other values.
/// </remarks>
internal sealed record PersistedSettings(
    string Theme,
    string? BackupDestination = null,
    string[]? BackupSearchLocations = null,
    string? ManagedLibraryLocation = null,
    Dictionary<string, PersistedDeviceRecord>? Devices = null,
    bool? EnableDeviceChanges = null,
    string? CloseBehavior = null,
    string? LightScheme = null,
    string? DarkScheme = null,
    string[]? SearchSectionsOff = null,
    string? PaperSize = null,
    string[]? RemovedFromList = null,
    bool? CheckForUpdatesAtStartup = null
);
