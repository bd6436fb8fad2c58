using Valdetec.Core.Backups;
using Valdetec.Core.Errors;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Plist;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Backups;

/// <summary>
/// Reads a backup's own description from Info.plist, Manifest.plist and Status.plist, and the
/// size and time of its Manifest.db.
/// </summary>
public sealed class BackupMetadataReader : IBackupMetadataReader
{
    /// <summary>The three plists are small; a larger file is not a backup's own plist.</summary>
    private static readonly PlistLimits Limits = new() { MaxBytes = 64L * 1024 * 1024 };

    private readonly ILogger _logger;

    public BackupMetadataReader(ILogger<BackupMetadataReader>? logger = null)
    {
        _logger = logger ?? (ILogger)NullLogger.Instance;
    }

    public async Task<BackupDescriptor> ReadDescriptorAsync(BackupLocation location, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(location);
        var warnings = new List<BackupWarning>();

        // Each plist is optional here. A missing or unreadable one becomes a warning and a null
        // dictionary, and the warnings keep the order Info, Manifest, Status.
        var info = await TryReadAsync(location.InfoPlistPath, BackupMarkers.InfoPlist, BackupWarningCode.InfoPlistMissing, BackupWarningCode.InfoPlistUnreadable, warnings, cancellationToken).ConfigureAwait(false);
        var manifest = await TryReadAsync(location.ManifestPlistPath, BackupMarkers.ManifestPlist, BackupWarningCode.ManifestPlistMissing, BackupWarningCode.ManifestPlistUnreadable, warnings, cancellationToken).ConfigureAwait(false);
        var status = await TryReadAsync(location.StatusPlistPath, BackupMarkers.StatusPlist, BackupWarningCode.StatusPlistMissing, BackupWarningCode.StatusPlistUnreadable, warnings, cancellationToken).ConfigureAwait(false);

        // A missing or unreadable Manifest.plist reads as not encrypted, so none of the key
        // warnings below are raised for it.
        var isEncrypted = Bool(manifest, "IsEncrypted") ?? false;
        // Key data that is present but empty counts as no key.
        var hasManifestKey = Data(manifest, "ManifestKey") is { IsEmpty: false };
        if (isEncrypted && Data(manifest, "BackupKeyBag") is not { IsEmpty: false })
        {
            warnings.Add(new BackupWarning(BackupWarningCode.KeybagMissing, "The backup is encrypted but its keybag is missing from Manifest.plist."));
        }

        // Manifest.db is chosen whenever it exists, even if Manifest.mbdb exists too.
        var format = File.Exists(location.ManifestDbPath)
            ? BackupFormat.ManifestDatabase
            : File.Exists(location.LegacyManifestMbdbPath) ? BackupFormat.LegacyMbdb : BackupFormat.Unknown;
        // A missing manifest key matters only for the database format. A legacy list raises no
        // such warning.
        if (isEncrypted && format == BackupFormat.ManifestDatabase && !hasManifestKey)
        {
            warnings.Add(new BackupWarning(BackupWarningCode.ManifestKeyMissing, "The backup is encrypted but Manifest.plist holds no key for its file list."));
        }

        if (format == BackupFormat.Unknown)
        {
            warnings.Add(new BackupWarning(BackupWarningCode.ManifestDbMissing, "Manifest.db is missing."));
        }

        var snapshotState = String(status, "SnapshotState");
        // With no Status.plist there is already a missing warning, so this one is skipped. A
        // status with no SnapshotState does raise it. The comparison ignores case.
        if (status is not null && !string.Equals(snapshotState, "finished", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(new BackupWarning(BackupWarningCode.SnapshotNotFinished, "Status.plist does not record the backup as finished."));
        }

        // For an unknown format this points at the absent Manifest.db, giving a length of 0 and
        // the default time.
        var listPath = format == BackupFormat.LegacyMbdb ? location.LegacyManifestMbdbPath : location.ManifestDbPath;
        var list = new FileInfo(listPath);
        var listLength = list.Exists ? list.Length : 0;
        // LastWriteTimeUtc is already UTC, so the offset is zero.
        var listWritten = list.Exists ? new DateTimeOffset(list.LastWriteTimeUtc, TimeSpan.Zero) : default;

        var device = InfoDevice(info).FillFrom(LockdownDevice(manifest));
        // The manifest's date wins, then the status date, then Info.plist's last backup date. A
        // date given as unparseable text falls through to the next source.
        var date = Date(manifest, "Date") ?? Date(status, "Date") ?? Date(info, "Last Backup Date");

        return new BackupDescriptor(
            location,
            format,
            isEncrypted,
            hasManifestKey,
            String(manifest, "Version"),
            Bool(status, "IsFullBackup"),
            String(status, "UUID"),
            snapshotState,
            String(status, "Version"),
            manifest is not null,
            date,
            device,
            listLength,
            listWritten,
            warnings);
    }

    public async Task<ManifestHeader> ReadManifestHeaderAsync(BackupLocation location, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(location);
        // Unlike ReadDescriptorAsync, this needs Manifest.plist and throws when it is missing,
        // unreadable or not a dictionary.
        var manifest = await ReadAsync(location.ManifestPlistPath, BackupMarkers.ManifestPlist, cancellationToken).ConfigureAwait(false);
        // Bundle ids are sorted ordinally so the order does not depend on culture or on the
        // plist's key order. With no Applications dictionary the list is empty.
        var apps = Dict(manifest, "Applications")?.Items.Keys.Order(StringComparer.Ordinal).ToArray() ?? [];
        return new ManifestHeader(
            Bool(manifest, "IsEncrypted") ?? false,
            Data(manifest, "BackupKeyBag") ?? ReadOnlyMemory<byte>.Empty,
            Data(manifest, "ManifestKey") ?? ReadOnlyMemory<byte>.Empty,
            String(manifest, "Version") ?? string.Empty,
            String(manifest, "SystemDomainsVersion") ?? string.Empty,
            Bool(manifest, "WasPasscodeSet") ?? false,
            Date(manifest, "Date"),
            LockdownDevice(manifest),
            apps);
    }

    public async Task<InstalledAppCatalog> ReadInstalledAppsAsync(BackupLocation location, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(location);
        // Bundle ids are matched ignoring case across all three sources.
        var apps = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

        // Info.plist names each app and holds its icon; Manifest.plist only lists the bundles.
        var ignored = new List<BackupWarning>();
        // Missing or damaged plists only narrow the list here, so their warnings are collected and
        // dropped.
        var info = await TryReadAsync(location.InfoPlistPath, BackupMarkers.InfoPlist, BackupWarningCode.InfoPlistMissing, BackupWarningCode.InfoPlistUnreadable, ignored, cancellationToken).ConfigureAwait(false);
        if (Dict(info, "Applications") is { } described)
        {
            foreach (var (bundleId, value) in described.Items)
            {
                // An entry that is not a dictionary reads as null, and every lookup on it then
                // gives null.
                var entry = value as PlistDict;
                PlistDict? metadata = null;
                if (Data(entry, "iTunesMetadata") is { IsEmpty: false } bytes)
                {
                    try
                    {
                        // The nested store details are held to the same size limit, and the bundle
                        // id names the document in any error.
                        metadata = PlistDocumentReader.Read(bytes, Limits, bundleId) as PlistDict;
                    }
                    catch (BackupException exception)
                    {
                        // A failed read only loses the name and versions. The app is still listed,
                        // with its icon.
                        _logger.LogDebug(exception, "The store details of one app could not be read.");
                    }
                }

                // Info.plist's Applications entries are set first. The later sources use TryAdd,
                // so they never replace these richer entries.
                apps[bundleId] = new InstalledApp(
                    bundleId,
                    String(metadata, "itemName") ?? String(metadata, "bundleDisplayName") ?? string.Empty,
                    String(metadata, "bundleShortVersionString") ?? string.Empty,
                    String(metadata, "bundleVersion") ?? string.Empty,
                    Data(entry, "PlaceholderIcon") ?? ReadOnlyMemory<byte>.Empty);
            }
        }

        if (Get(info, "Installed Applications") is PlistArray installed)
        {
            // Items that are not strings are skipped.
            foreach (var bundleId in installed.Items.OfType<PlistString>().Select(item => item.Value))
            {
                apps.TryAdd(bundleId, new InstalledApp(bundleId, string.Empty, string.Empty, string.Empty));
            }
        }

        var manifest = await TryReadAsync(location.ManifestPlistPath, BackupMarkers.ManifestPlist, BackupWarningCode.ManifestPlistMissing, BackupWarningCode.ManifestPlistUnreadable, ignored, cancellationToken).ConfigureAwait(false);
        if (Dict(manifest, "Applications") is { } listed)
        {
            foreach (var (bundleId, value) in listed.Items)
            {
                // Manifest.plist gives only a bundle version, and only for apps that neither
                // Info.plist list named.
                apps.TryAdd(bundleId, new InstalledApp(
                    bundleId, string.Empty, string.Empty, String(value as PlistDict, "CFBundleVersion") ?? string.Empty));
            }
        }

        // Apps are sorted by Label in the current culture, ignoring case. An empty result returns
        // the shared Empty catalog.
        return apps.Count == 0
            ? InstalledAppCatalog.Empty
            : new InstalledAppCatalog(apps.Values.OrderBy(app => app.Label, StringComparer.CurrentCultureIgnoreCase).ToArray());
    }

    /// <summary>Reads a plist that must be there; a missing or unreadable one throws.</summary>
    private static async Task<PlistDict> ReadAsync(string path, string name, CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            // Only I/O and permission failures are wrapped. Cancellation passes through unchanged,
            // so TryReadAsync never turns it into a warning.
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new BackupIoException(BackupErrorCode.IoError, "'" + name + "' could not be read.", path, exception);
        }

        // A root that is not a dictionary is reported as ManifestCorrupt, whichever of the three
        // plists it is.
        return PlistDocumentReader.Read(bytes, Limits, name) as PlistDict
            ?? throw new BackupFormatException(BackupErrorCode.ManifestCorrupt, "'" + name + "' does not hold a dictionary.", path);
    }

    /// <summary>Reads a plist that may be absent or damaged, recording which as a warning.</summary>
    private async Task<PlistDict?> TryReadAsync(
        string path, string name, BackupWarningCode missing, BackupWarningCode unreadable,
        List<BackupWarning> warnings, CancellationToken cancellationToken)
    {
        // A file that is absent gives the missing warning. A file that exists but fails to read
        // gives the unreadable one.
        if (!File.Exists(path))
        {
            warnings.Add(new BackupWarning(missing, name + " is missing."));
            return null;
        }

        try
        {
            return await ReadAsync(path, name, cancellationToken).ConfigureAwait(false);
        }
        catch (BackupException exception)
        {
            _logger.LogWarning(exception, "A backup plist could not be read.");
            warnings.Add(new BackupWarning(unreadable, name + " can't be read."));
            return null;
        }
    }

    private static DeviceInfo InfoDevice(PlistDict? info) => info is null
        ? DeviceInfo.Empty
        : new DeviceInfo(
            String(info, "Device Name"),
            String(info, "Display Name"),
            String(info, "Product Type"),
            String(info, "Product Name"),
            String(info, "Product Version"),
            String(info, "Build Version"),
            String(info, "Serial Number"),
            String(info, "Unique Identifier") ?? String(info, "Target Identifier"));

    /// <summary>
    /// Lockdown holds no display name or product name, so those stay null.
    /// </summary>
    private static DeviceInfo? LockdownDevice(PlistDict? manifest) => Dict(manifest, "Lockdown") is { } lockdown
        ? new DeviceInfo(
            String(lockdown, "DeviceName"),
            null,
            String(lockdown, "ProductType"),
            null,
            String(lockdown, "ProductVersion"),
            String(lockdown, "BuildVersion"),
            String(lockdown, "SerialNumber"),
            String(lockdown, "UniqueDeviceID"))
        : null;

    private static PlistValue? Get(PlistDict? dict, string key) =>
        dict is not null && dict.Items.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// An empty string reads as null, so the ?? fallbacks in callers move past empty values as well
    /// as missing ones.
    /// </summary>
    private static string? String(PlistDict? dict, string key) =>
        Get(dict, key) is PlistString { Value: { Length: > 0 } text } ? text : null;

    /// <summary>
    /// An integer counts as a flag, with any nonzero value meaning true.
    /// </summary>
    private static bool? Bool(PlistDict? dict, string key) => Get(dict, key) switch
    {
        PlistBool flag => flag.Value,
        PlistInteger number => number.Value != 0,
        _ => null,
    };

    private static ReadOnlyMemory<byte>? Data(PlistDict? dict, string key) =>
        Get(dict, key) is PlistData data ? data.Bytes : null;

    private static PlistDict? Dict(PlistDict? dict, string key) => Get(dict, key) as PlistDict;

    private static DateTimeOffset? Date(PlistDict? dict, string key) => Get(dict, key) switch
    {
        PlistDate date => date.Value,
        PlistString text when DateTimeOffset.TryParse(text.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed) => parsed,
        _ => null,
    };
}
