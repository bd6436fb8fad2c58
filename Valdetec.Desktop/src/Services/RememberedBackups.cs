using System.Text.Json;
using System.Text.Json.Serialization;
using Valdetec.Core.Backups;

namespace Valdetec.Desktop.Services;

/// <summary>
/// A backup the user has used in Valdetec before. It is remembered so that it can still be listed
/// after it has been disconnected or its drive ejected. <see cref="Root"/> is stored in normalized
/// form when the file is loaded.
/// </summary>
internal sealed record RememberedBackup(
    string Root,
    string? Name,
    string DisplayName,
    string ProductType,
    string? ProductName,
    string? Udid,
    DateTimeOffset? Date,
    bool IsEncrypted,
    string? SnapshotState,
    long ManifestDbLength,
    DateTimeOffset ManifestDbLastWriteUtc,
    long? SizeBytes,
    bool Away = false,
    bool Missing = false)
{
    /// <summary>Capture the display properties of a completed backup scan. The measured size is kept
    /// only when the scan has a manifest write time.</summary>
    public static RememberedBackup From(BackupDescriptor descriptor, long? measuredBytes, bool away, bool missing = false)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return new RememberedBackup(
            descriptor.Location.Root,
            descriptor.Device.Name,
            descriptor.Device.DisplayName,
            descriptor.Device.ProductType,
            descriptor.Device.ProductName,
            descriptor.Device.Udid,
            descriptor.Date,
            descriptor.IsEncrypted,
            descriptor.SnapshotState,
            descriptor.ManifestDbLength,
            descriptor.ManifestDbLastWriteUtc,
            descriptor.ManifestDbLastWriteUtc == default ? null : measuredBytes,
            away,
            missing);
    }

    /// <summary>A descriptor with every prior-scan field blank, projected from the remembered display
    /// properties and root.</summary>
    public BackupDescriptor ToDescriptor() => new(
        new BackupLocation(Root),
        BackupFormat.Unknown,
        IsEncrypted,
        HasManifestKey: false,
        Version: null,
        IsEncoded: null,
        Guid: null,
        SnapshotState,
        ManifestSchemaVersion: null,
        ProtectionAssessed: false,
        Date,
        new DeviceInfo(Name, DisplayName, ProductType, ProductName, ProductVersion: null, BuildVersion: null, SerialNumber: null, Udid),
        ManifestDbLength,
        ManifestDbLastWriteUtc,
        Array.Empty<BackupWarning>());
}

/// <summary>
/// Persists the backups Valdetec has scanned, so the Home screen can list one from when it was last
/// connected and offer a rescan once it is away.
/// </summary>
/// <remarks>
/// Saves are serialized in the order requested, and save failures are swallowed. When loading,
/// roots are normalized and duplicates dropped. A stored size is kept only when it is non-negative
/// and the manifest write time is set; otherwise only the measurement is dropped.
/// </remarks>
internal sealed class RememberedBackups
{
    public const string FileName = "home-backups.json";
    internal const int FormatVersion = 1;

    private readonly string _folder;
    private readonly string _file;
    /// <summary>
    /// Guards the swap of _saved so concurrent SaveAsync calls each chain onto the latest save.
    /// </summary>
    private readonly Lock _gate = new();
    private Task _saved = Task.CompletedTask;

    public RememberedBackups(string dataRoot)
    {
        _folder = dataRoot;
        _file = Path.Combine(dataRoot, FileName);
    }

    /// <summary>The remembered backups in the order they were remembered. A missing, unreadable, or
    /// malformed file simply yields none.</summary>
    public IReadOnlyList<RememberedBackup> Load()
    {
        try
        {
            if (!File.Exists(_file))
            {
                return Array.Empty<RememberedBackup>();
            }

            var persisted = JsonSerializer.Deserialize(File.ReadAllText(_file), RememberedBackupsJsonContext.Default.PersistedHomeBackups);
            // A file with another format version or no backup array is ignored as a whole.
            if (persisted is not { Version: FormatVersion, Backups: { } backups })
            {
                return Array.Empty<RememberedBackup>();
            }

            var result = new List<RememberedBackup>(backups.Length);
            foreach (var backup in backups)
            {
                // Null elements in the JSON array are skipped rather than failing the load.
                if (backup is null)
                {
                    continue;
                }

                // Entries whose root does not normalize are dropped.
                var root = SettingsStore.TryNormalizeLocation(backup.Root);
                // Roots compare case-insensitively after normalization; the first entry for a root
                // wins and later duplicates are dropped.
                if (root is not null && !result.Exists(other => string.Equals(other.Root, root, StringComparison.OrdinalIgnoreCase)))
                {
                    // Same rule as From: a size is kept only alongside a manifest write time, and
                    // a negative size counts as absent. The entry itself is still kept.
                    var measurementFresh = backup.SizeBytes is { } bytes
                        && bytes >= 0
                        && backup.ManifestDbLastWriteUtc != default;
                    result.Add(backup with
                    {
                        Root = root,
                        SizeBytes = measurementFresh ? backup.SizeBytes : null,
                    });
                }
            }

            return result;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return Array.Empty<RememberedBackup>();
        }
    }

    /// <summary>Queue a save of <paramref name="backups"/>; completes once that snapshot has been
    /// written. Saves run in the order requested.</summary>
    public Task SaveAsync(IReadOnlyList<RememberedBackup> backups)
    {
        ArgumentNullException.ThrowIfNull(backups);
        // Copied before queueing, so changes the caller makes to the list after this call never
        // reach the file.
        var snapshot = backups.ToArray();
        lock (_gate)
        {
            // Each save is chained on the previous one, so writes never overlap and land in
            // request order. With TaskContinuationOptions.None the next write runs even if an
            // earlier one faulted, so one failure does not block later saves.
            _saved = _saved.ContinueWith(
                _ => Write(snapshot),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
            // Returned inside the lock so the caller gets the task for its own snapshot, not one
            // queued by a later call.
            return _saved;
        }
    }

    private void Write(RememberedBackup[] backups)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous file intact for Load.
            var temp = _file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new PersistedHomeBackups(FormatVersion, backups), RememberedBackupsJsonContext.Default.PersistedHomeBackups));
            File.Move(temp, _file, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Remembering earlier backups is nice to have; a failed save must never disrupt the scan
            // that just completed.
        }
    }
}

/// <summary>The on-disk shape of the remembered-backups file.</summary>
internal sealed record PersistedHomeBackups(int Version, RememberedBackup[] Backups);
