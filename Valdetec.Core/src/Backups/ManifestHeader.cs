namespace Valdetec.Core.Backups;

/// <summary>
/// Header information of a backup, read from its manifest: encryption
/// state, Keybag, ManifestKey, versions, date, device and installed apps.
/// </summary>
public sealed record ManifestHeader(
    bool IsEncrypted,
    ReadOnlyMemory<byte> Keybag,
    ReadOnlyMemory<byte> ManifestKeyBlob,
    string Version,
    string SystemDomainsVersion,
    bool WasPasscodeSet,
    DateTimeOffset? Date,
    DeviceInfo? LockdownDevice,
    IReadOnlyList<string> ApplicationBundleIds)
{
    /// <summary>True iff the backup is encrypted.</summary>
    public bool IsEncrypted { get; init; } = IsEncrypted;

    /// <summary>Raw Keybag blob. Empty when the manifest carries none.</summary>
    public ReadOnlyMemory<byte> Keybag { get; init; } = Keybag;

    /// <summary>Raw ManifestKey blob. Empty if the manifest omits ManifestKey.</summary>
    public ReadOnlyMemory<byte> ManifestKeyBlob { get; init; } = ManifestKeyBlob;

    /// <summary>Backup schema version reported by the manifest.</summary>
    public string Version { get; init; } = Version;

    /// <summary>System domains version reported by the manifest.</summary>
    public string SystemDomainsVersion { get; init; } = SystemDomainsVersion;

    /// <summary>True iff the user had a passcode set when this backup was taken.</summary>
    public bool WasPasscodeSet { get; init; } = WasPasscodeSet;

    /// <summary>When the backup was taken, if known.</summary>
    public DateTimeOffset? Date { get; init; } = Date;

    /// <summary>The device that produced the backup, as reported by the manifest's LockdownData.</summary>
    public DeviceInfo? LockdownDevice { get; init; } = LockdownDevice;

    /// <summary>Bundle IDs of every app present in the manifest's "Applications" list.</summary>
    public IReadOnlyList<string> ApplicationBundleIds { get; init; } = ApplicationBundleIds;

    /// <summary>Convenience: whether the parser found a usable Keybag.</summary>
    public bool HasKeybag => !Keybag.IsEmpty;

    /// <summary>Convenience: whether ManifestKey was present.</summary>
    public bool HasManifestKey => !ManifestKeyBlob.IsEmpty;

    public override string ToString()
        => $"ManifestHeader {{ IsEncrypted = {IsEncrypted}, Version = {Version}, Keybag = {(HasKeybag ? "present" : "absent")}, ManifestKey = {(HasManifestKey ? "present" : "absent")}, Apps = {ApplicationBundleIds.Count} }}";
}
