using Valdetec.Core.Devices;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Decides whether a chosen backup folder is acceptable, and remembers whether this copy of
/// the app made the backup that is already there.
/// </summary>
public static class BackupDestinationGuard
{
    /// <summary>
    /// The marker's path is the device folder's path with this suffix appended. The marker
    /// therefore sits beside that folder in the destination, not inside it.
    /// </summary>
    internal const string MarkerSuffix = ".made-by-valdetec";

    // Versions before the product was renamed left this marker; a backup they made must
    // still be recognised.
    internal const string LegacyMarkerSuffix = ".made-by-dockside";

    internal const string MobileSyncRefusal =
        "That folder is where iTunes and the Apple Devices app keep their own backups. " +
        "Valdetec never writes there — that boundary is what makes its read-only promise " +
        "checkable — so choose a folder of its own.";

    internal const string ItselfABackupRefusal =
        "That folder is itself an iPhone backup. Valdetec never changes a backup it did " +
        "not make, so choose the folder that should hold your backups — an empty one, or " +
        "one Valdetec already backs up to.";

    /// <summary>
    /// The reason a chosen folder must not be used, or <c>null</c> when it is acceptable.
    /// </summary>
    /// <param name="udid">
    /// The iPhone that will be backed up, when there is one. <c>null</c> asks whether the
    /// folder holds a backup of <i>any</i> device that Valdetec did not make.
    /// </param>
    /// <param name="deviceName">Names the device in the refusal.</param>
    public static string? RefusalFor(
        string folder, SettingsStore settings, string? udid, string? deviceName = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(settings);

        // A MobileSync folder is refused before anything in it is read. A folder that is itself a
        // backup is refused next, so one device's backup folder is never taken for a destination.
        if (IsAppleMobileSync(folder))
        {
            return MobileSyncRefusal;
        }
        if (IsItselfABackup(folder))
        {
            return ItselfABackupRefusal;
        }

        // With no device, any unclaimed backup subfolder refuses the folder. With a device, only
        // that device's folder is examined, so other tools' backups of other devices do not block
        // it.
        if (udid is null)
        {
            return HoldsForeignBackups(folder, settings)
                ? "That folder already holds an iPhone backup that Valdetec did not make. " +
                  "Valdetec never changes a backup it did not make, so choose another " +
                  "folder — an empty one, or one Valdetec already backs up to."
                : null;
        }

        return HoldsForeignBackup(folder, udid, settings)
            ? $"That folder already holds a backup of {deviceName ?? "this iPhone"} that " +
              "Valdetec did not make. Valdetec never changes a backup it did not make, so " +
              "choose another folder — an empty one, or one Valdetec already backs up to."
            : null;
    }

    /// <summary>
    /// True when the folder already holds a backup of <i>some</i> iPhone that this copy of
    /// the app did not make.
    /// </summary>
    public static bool HoldsForeignBackups(string destination, SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            if (!Directory.Exists(destination))
            {
                return false;
            }
            // Every immediate subfolder holding a backup file counts, and its folder name is
            // passed as the UDID. A failure while checking one subfolder counts it as foreign,
            // which refuses the folder. A failure listing the destination itself reports no
            // foreign backups.
            foreach (var folder in Directory.EnumerateDirectories(destination))
            {
                if (!HasBackupFiles(folder))
                {
                    continue;
                }
                bool mine;
                try
                {
                    mine = IsMadeByValdetec(destination, Path.GetFileName(folder), settings);
                }
                catch (Exception exception)
                    when (exception is IOException or ArgumentException or UnauthorizedAccessException)
                {
                    mine = false;
                }
                if (!mine)
                {
                    return true;
                }
            }
            return false;
        }
        catch (Exception exception)
            when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when <paramref name="path"/> is an Apple MobileSync folder, or lies inside one.
    /// </summary>
    public static bool IsAppleMobileSync(string path)
    {
        // GetFullPath resolves relative parts and ".." first. Only a whole segment named
        // MobileSync matches, in any case and anywhere in the path: "D:\MobileSync\Backup"
        // matches, "D:\MobileSyncOld" does not.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var segment = $"{Path.DirectorySeparatorChar}MobileSync";

        return fullPath.EndsWith(segment, StringComparison.OrdinalIgnoreCase)
            || fullPath.Contains(segment + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the chosen folder is itself an iPhone backup rather than a place to keep
    /// some.
    /// </summary>
    public static bool IsItselfABackup(string folder) => HasBackupFiles(folder);

    /// <summary>
    /// True when <paramref name="destination"/> holds a backup of this device that Valdetec
    /// did not make.
    /// </summary>
    public static bool HoldsForeignBackup(string destination, string udid, SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        try
        {
            // A device folder with no backup files is not foreign, so an empty or new destination
            // passes.
            return HasBackupFiles(DeviceBackupPath.Resolve(destination, udid))
                && !IsMadeByValdetec(destination, udid, settings);
        }
        catch (Exception exception)
            when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // An unreadable path is treated as holding no backup.
            return false;
        }
    }

    /// <summary>
    /// True when this copy of the app made the backup that is already in
    /// <paramref name="destination"/> for <paramref name="udid"/>, either because the settings
    /// file remembers it or because a marker was left beside it.
    /// </summary>
    public static bool IsMadeByValdetec(string destination, string udid, SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Any one of these is enough: the current marker, the old-name marker, or settings
        // recording this destination as confirmed for the device.
        return File.Exists(MarkerPath(destination, udid))
            // A backup marked under the old name is recognised too.
            || File.Exists(DeviceBackupPath.Resolve(destination, udid) + LegacyMarkerSuffix)
            || SettingsStore.SameLocation(settings.DeviceRecord(udid).ConfirmedDestination, destination);
    }

    /// <summary>
    /// Records, on disk, that this copy of the app made the backup in
    /// <paramref name="destination"/>, so that it is still recognised after the settings file
    /// is deleted.
    /// </summary>
    /// <remarks>
    /// The marker is a hidden file beside the device's backup folder.
    /// </remarks>
    public static void Claim(string destination, string udid)
    {
        var path = MarkerPath(destination, udid);
        try
        {
            // An existing marker under either name is left alone, so calling Claim again changes
            // nothing.
            if (File.Exists(path)
                || File.Exists(DeviceBackupPath.Resolve(destination, udid) + LegacyMarkerSuffix))
            {
                return;
            }

            // The destination may not exist yet when the marker is written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(
                path,
                $"Valdetec made the iPhone backup in the folder " +
                $"\"{Path.GetFileName(path)[..^MarkerSuffix.Length]}\" beside this file, so it " +
                $"may keep that backup up to date.{Environment.NewLine}" +
                "If this file is deleted, Valdetec may treat that backup as one it did not " +
                $"make and stop updating it.{Environment.NewLine}");
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failure to write the marker must not cost the backup itself.
            Serilog.Log.Warning(exception,
                "Valdetec could not record that it made the backup folder for this iPhone.");
        }
    }

    internal static string MarkerPath(string destination, string udid) =>
        DeviceBackupPath.Resolve(destination, udid) + MarkerSuffix;

    /// <summary>
    /// Any one of these files makes a folder count as a backup, so a partial backup holding only
    /// Status.plist still counts.
    /// </summary>
    private static readonly string[] BackupFiles = ["Manifest.plist", "Manifest.db", "Info.plist", "Status.plist"];

    private static bool HasBackupFiles(string folder)
    {
        try
        {
            return Directory.Exists(folder)
                && BackupFiles.Any(name => File.Exists(Path.Combine(folder, name)));
        }
        catch (Exception exception)
            when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // A folder that cannot be inspected is treated as holding no backup.
            return false;
        }
    }
}
