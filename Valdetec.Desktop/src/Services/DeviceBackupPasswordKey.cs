using Valdetec.Core.Backups;

namespace Valdetec.Desktop.Services;

/// <summary>
/// The credential-store key an encrypted iPhone backup's password is saved under.
/// </summary>
public static class DeviceBackupPasswordKey
{
    /// <summary>
    /// The prefix is part of every stored key. Changing it means passwords saved under the old keys
    /// are no longer found.
    /// </summary>
    private const string Prefix = "device-backup-password:v1:";

    /// <summary>
    /// The key for one iPhone. Upper-cased because a UDID is case-insensitive, so every
    /// spelling of it finds the same key.
    /// </summary>
    public static string For(string udid)
    {
        ArgumentException.ThrowIfNullOrEmpty(udid);
        return Prefix + udid.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The key for the device a backup exists for, or <c>null</c> when the backup carries no
    /// UDID.
    /// </summary>
    public static string? ForBackup(BackupDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // An empty UDID gives null here instead of reaching For, which would throw.
        return descriptor.Device.Udid is { Length: > 0 } udid ? For(udid) : null;
    }
}
