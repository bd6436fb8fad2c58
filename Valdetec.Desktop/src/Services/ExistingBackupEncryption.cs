using Valdetec.Core.Devices;
using Valdetec.Core.Errors;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Plist;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The encryption that an iPhone's <i>existing</i> backup folder was written with, read from
/// its own plist.
/// </summary>
public static class ExistingBackupEncryption
{
    /// <summary>
    /// The plist reader is given a 64 MiB cap.
    /// </summary>
    private static readonly PlistLimits Limits = new() { MaxBytes = 64L * 1024 * 1024 };

    /// <summary>
    /// The encryption recorded in the device's existing backup folder: <c>true</c> when it
    /// is encrypted, <c>false</c> when not or when the flag is absent, and <c>null</c> when
    /// there is no readable backup there.
    /// </summary>
    public static bool? Read(string deviceBackupDirectory)
    {
        try
        {
            var manifestPath = Path.Combine(deviceBackupDirectory, "Manifest.plist");
            if (!File.Exists(manifestPath))
            {
                // Without Manifest.plist the answer is null, even when other backup files are
                // present.
                return null;
            }
            var manifest = PlistDocumentReader.Read(
                File.ReadAllBytes(manifestPath), Limits, "Manifest.plist");
            // Anything that does not read as true counts as not encrypted, including a missing
            // flag.
            return manifest.Get("IsEncrypted").AsBool() == true;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException or BackupException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when choosing <paramref name="willEncrypt"/> for this device would change how
    /// its already-made backup is protected — the case the UI answers by starting over.
    /// </summary>
    public static bool StartsOver(string destination, string udid, bool? willEncrypt)
    {
        // When no setting was chosen, the backup never starts over.
        if (willEncrypt is not { } wanted)
        {
            return false;
        }
        try
        {
            // With no readable backup there is nothing to change, so the answer is false.
            if (Read(DeviceBackupPath.Resolve(destination, udid)) is { } existing)
            {
                return existing != wanted;
            }
        }
        catch (Exception exception)
            when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Unreadable, so no claim can be made either way.
        }
        return false;
    }

    /// <summary>
    /// Moves the device's existing backup folder aside under a name that cannot collide, so
    /// a freshly chosen encryption setting starts a new backup. Returns the set-aside
    /// folder's path.
    /// </summary>
    public static string SetAside(string deviceBackupDirectory, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceBackupDirectory);
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(deviceBackupDirectory));
        // A root path has no parent folder to move it within.
        var parent = Path.GetDirectoryName(source) ?? throw new IOException(
            "Valdetec could not move the earlier backup aside, so it did not start over.");
        var baseName = Path.GetFileName(source)
            + " (before encryption change "
            + now.ToString("yyyy-MM-dd HHmm", System.Globalization.CultureInfo.InvariantCulture)
            + ")";
        var target = Path.Combine(parent, baseName);
        for (var number = 2; Directory.Exists(target) || File.Exists(target); number++)
        {
            target = Path.Combine(parent, $"{baseName} {number}");
        }
        // The move gets five attempts in all, with four 250 ms pauses, about one second.
        // Thread.Sleep blocks the calling thread while it waits.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Move(source, target);
                return target;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Another program may briefly hold a file in the folder, so the move is
                // retried a few times, 250 ms apart, before giving up.
                if (attempt >= 4)
                {
                    throw new IOException(
                        $"Valdetec could not move your earlier backup in {source} aside, so it " +
                        "did not start over and nothing was changed. Close anything that is " +
                        "using that folder, then back up again.", exception);
                }
                Thread.Sleep(250);
            }
        }
    }
}
