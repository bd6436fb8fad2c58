// Stand-in for the Netimobiledevice library (see README.md): the phone itself. No phone can be
// had here, so the one phone this stand-in reports is an iPhone backup folder on this machine,
// named by the environment variable VALDETEC_STUB_DEVICE_BACKUP.
using Netimobiledevice.Plist;

namespace Netimobiledevice;

/// <summary>
/// The phone the setting names: attached while its folder holds a readable iPhone backup. Its
/// identity is the backup's <c>Manifest.plist</c> <c>Lockdown</c> values, it encrypts its backups
/// when that backup is encrypted, and a backup of it delivers the folder's files.
/// </summary>
internal sealed class StandInPhone
{
    public const string Setting = "VALDETEC_STUB_DEVICE_BACKUP";

    private StandInPhone(string folder, string udid, DictionaryNode lockdown, bool willEncrypt)
    {
        Folder = folder;
        Udid = udid;
        Lockdown = lockdown;
        WillEncrypt = willEncrypt;
    }

    public string Folder { get; }

    public string Udid { get; }

    public DictionaryNode Lockdown { get; }

    public bool WillEncrypt { get; }

    /// <summary>The attached phone, or null when the setting names no folder holding a backup.</summary>
    public static StandInPhone? Find()
    {
        var folder = Environment.GetEnvironmentVariable(Setting);
        if (string.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, "Info.plist")))
            return null;
        try
        {
            if (PropertyList.LoadFromByteArray(File.ReadAllBytes(Path.Combine(folder, "Manifest.plist"))) is not DictionaryNode manifest
                || !manifest.TryGetValue("Lockdown", out var values) || values is not DictionaryNode lockdown
                || !lockdown.TryGetValue("UniqueDeviceID", out var id) || id is not StringNode udid)
                return null;
            var encrypted = manifest.TryGetValue("IsEncrypted", out var flag) && flag is BooleanNode { Value: true };
            return new StandInPhone(Path.GetFullPath(folder), udid.Value, lockdown, encrypted);
        }
        catch (Exception)
        {
            // A folder that is going, or holds no readable backup, is no phone.
            return null;
        }
    }
}
