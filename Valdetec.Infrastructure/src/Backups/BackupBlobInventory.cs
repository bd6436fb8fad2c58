using System.IO.Enumeration;
using Valdetec.Core.Manifest;

namespace Valdetec.Infrastructure.Backups;

/// <summary>
/// The files in a backup folder, listed once: each content file's length and creation time by its
/// file id, so a check looks each manifest entry up without touching the disk again. Entries are
/// taken out as they are matched, and what is left over is in the folder but not in the list.
/// </summary>
internal sealed class BackupBlobInventory
{
    private readonly Dictionary<string, (long Length, long Created)> _blobs = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    private BackupBlobInventory()
    {
    }

    /// <summary>Shard folders that exist but could not be listed; their files are looked up one at a time.</summary>
    public IReadOnlyCollection<string> UnlistedShards => _unlisted;

    /// <summary>Files in the backup's content folders that are not named like backup content.</summary>
    public long OtherFiles { get; private set; }

    private readonly HashSet<string> _unlisted = new(StringComparer.OrdinalIgnoreCase);

    public static BackupBlobInventory Build(string root, bool legacy, CancellationToken cancellationToken)
    {
        var inventory = new BackupBlobInventory();
        if (legacy)
        {
            inventory.List(root, null, cancellationToken);
            return inventory;
        }

        for (var shard = 0; shard < 256; shard++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = shard.ToString("x2", System.Globalization.CultureInfo.InvariantCulture);
            var folder = Path.Join(root, name);
            if (Directory.Exists(folder))
            {
                inventory.List(folder, name, cancellationToken);
            }
        }

        return inventory;
    }

    /// <summary>
    /// The length of the file for <paramref name="id"/>, or null when it is not in the folder.
    /// <paramref name="listed"/> is false when its folder could not be listed, so absence says nothing.
    /// </summary>
    public long? Take(FileId id, out bool listed, out long created)
    {
        lock (_gate)
        {
            listed = !_unlisted.Contains(id.Shard);
            if (_blobs.Remove(id.Hex, out var found))
            {
                created = found.Created;
                return found.Length;
            }
        }

        created = 0;
        return null;
    }

    /// <summary>Files still in the inventory: in the folder, but in no manifest entry taken so far.</summary>
    public long CountUnreferenced()
    {
        lock (_gate)
        {
            return _blobs.Count;
        }
    }

    private void List(string folder, string? shard, CancellationToken cancellationToken)
    {
        try
        {
            var entries = new FileSystemEnumerable<(string Name, long Length, long Created)>(
                folder,
                (ref FileSystemEntry entry) => (entry.FileName.ToString(), entry.Length, entry.CreationTimeUtc.UtcTicks),
                new EnumerationOptions { IgnoreInaccessible = false, RecurseSubdirectories = false, AttributesToSkip = 0 })
            {
                ShouldIncludePredicate = (ref FileSystemEntry entry) => !entry.IsDirectory,
            };
            var seen = 0;
            foreach (var (name, length, created) in entries)
            {
                if (++seen % 4096 == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                if (name.Length == 40 && name.All(char.IsAsciiHexDigitLower) && (shard is null || name.StartsWith(shard, StringComparison.Ordinal)))
                {
                    _blobs[name] = (length, created);
                }
                else if (shard is not null)
                {
                    OtherFiles++;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            if (shard is not null)
            {
                _unlisted.Add(shard);
            }
        }
    }
}
