using Netimobiledevice.Plist;
using Valdetec.Core.Backups;

namespace Valdetec.Devices.Backup;

/// <summary>
/// What a device backup carries beside the phone's files: the apps the computer recorded in the
/// backup folder's <c>Info.plist</c> while it backed the phone up.
/// </summary>
public static class BackupSideload
{
    /// <summary>
    /// The apps <paramref name="backupRoot"/> records, with their names, versions and icons, by
    /// name. The folder alone says which apps; <paramref name="session"/> is the open backup asking.
    /// </summary>
    public static IReadOnlyList<InstalledApp> Apps(object session, string backupRoot)
    {
        var info = Path.Combine(backupRoot, "Info.plist");
        if (!File.Exists(info)
            || PropertyList.LoadFromByteArray(File.ReadAllBytes(info)) is not DictionaryNode plist
            || !plist.TryGetValue("Applications", out var node) || node is not DictionaryNode applications)
        {
            return [];
        }

        var apps = new List<InstalledApp>();
        foreach (var bundleId in applications.Keys)
        {
            var app = applications[bundleId] as DictionaryNode;
            // iTunesMetadata is a property list of its own, kept as data.
            var metadata = Value(app, "iTunesMetadata") is DataNode { Value.Length: > 0 } data
                ? PropertyList.LoadFromByteArray(data.Value) as DictionaryNode
                : null;
            apps.Add(new InstalledApp(
                bundleId,
                Text(metadata, "bundleDisplayName") ?? Text(metadata, "itemName") ?? string.Empty,
                Text(metadata, "bundleShortVersionString") ?? string.Empty,
                Text(metadata, "bundleVersion") ?? string.Empty,
                Value(app, "PlaceholderIcon") is DataNode icon ? icon.Value : default(ReadOnlyMemory<byte>)));
        }
        return apps.OrderBy(app => app.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static PropertyNode? Value(DictionaryNode? dictionary, string key) =>
        dictionary is not null && dictionary.TryGetValue(key, out var value) ? value : null;

    private static string? Text(DictionaryNode? dictionary, string key) =>
        Value(dictionary, key) is StringNode { Value.Length: > 0 } text ? text.Value : null;
}
