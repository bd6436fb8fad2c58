using Valdetec.Core.Backups;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Services;

/// <summary>
///     Moves backups to the Recycle Bin rather than deleting them, because a backup is something the user cannot get
///     back. The check refuses when the backup lies in the library, is held busy, is gone, sits on a drive whose
///     Recycle Bin would delete it for good, holds anything that is not part of a backup, cannot be read, or is
///     larger than the room the Recycle Bin has left.
/// </summary>
internal sealed class BackupRecycler
{
    /// <summary>Backup files the suite itself writes and treats as ordinary library state.</summary>
    private static readonly string[] BackupFiles =
    [
        "Manifest.db", "Manifest.plist", "Status.plist", "Info.plist", "Manifest.mbdb", "Manifest.mbdx",
        "Manifest.db-wal", "Manifest.db-shm", "DDNABackup.plist", "iMazingBackupChecksum.txt", "homeScreen.png",
        "lockScreen.png", "Manifest.plist.backup"
    ];

    private readonly IRecycleBin _bin;
    private readonly Func<string, string?> _busy;
    private readonly Func<string?> _libraryRoot;

    /// <param name="busy">
    ///     States why a folder is held busy right now, or null when it is free.
    /// </param>
    public BackupRecycler(IRecycleBin bin, Func<string, string?> busy, Func<string?> libraryRoot)
    {
        _bin = bin;
        _busy = busy;
        _libraryRoot = libraryRoot;
    }

    /// <summary>What is holding the folder busy right now, for the sheet's confirm path to recheck after its own delay.</summary>
    public string? BusyReason(string root)
    {
        return _busy(root);
    }

    /// <summary>Move the folder into the Recycle Bin. For the caller to await on a background thread.</summary>
    public Task<bool> MoveAsync(string root)
    {
        return _bin.MoveAsync(root);
    }

    /// <summary>
    ///     Whether the sheet's recycle action may go ahead. <c>measuredBytes</c> is the backup's
    ///     size the sheet already shows, so no second walk of a folder that can be tens of gigabytes.
    /// </summary>
    public async Task<RecycleCheck> CheckAsync(
        BackupDescriptor backup,
        long? measuredBytes,
        IReadOnlyCollection<BackupDescriptor> known,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        ArgumentNullException.ThrowIfNull(known);

        var root = backup.Location.Root;
        // When the library root is unset or cannot be normalized, this check is skipped. A backup
        // path that cannot be normalized is never treated as inside the library.
        if (SettingsStore.TryNormalizeLocation(_libraryRoot()) is { } library && IsWithin(root, library))
            return new("This backup is in Valdetec's Library, which has its own Trash. Remove it from the Library page instead.", string.Empty, 0);

        // This reason can change before the user confirms, which is why BusyReason is offered for
        // a recheck.
        if (_busy(root) is { } reason)
            return new(reason, string.Empty, 0);

        if (!Directory.Exists(root))
            return new("This backup's folder isn't there any more, so there is nothing to move.", string.Empty, 0);

        // The drive's Recycle Bin decides whether the backup can be moved there at all.
        var room = await Task.Run(() => _bin.Room(root), cancellationToken).ConfigureAwait(true);
        var drive = DriveSpace.DescribeRoot(room.Drive);
        // Kinds not listed here fall through to the content and size checks.
        switch (room.Kind)
        {
            case RecycleBinKind.NetworkDrive:
                return new("This backup is on a network drive, which has no Recycle Bin: Windows would delete it for good. Valdetec only ever moves backups to the Recycle Bin, so it won't move this one.", string.Empty, 0);
            case RecycleBinKind.NoRecycleBin:
                return new(drive + " has no Recycle Bin, so Windows would delete this backup for good. Valdetec only ever moves backups to the Recycle Bin, so it won't move this one.", string.Empty, 0);
            case RecycleBinKind.TurnedOff:
                return new("The Recycle Bin on " + drive + " is set to delete things straight away, so this backup would be gone for good. Valdetec won't move it.", string.Empty, 0);
            case RecycleBinKind.Unknown:
                return new("Valdetec couldn't check the Recycle Bin on " + drive + ", so it won't move this backup.", string.Empty, 0);
        }

        // A folder with anything the suite did not write in it is not a backup. This is a directory listing and
        // never measures anything.
        try
        {
            if (await Task.Run(() => ForeignEntry(root), cancellationToken).ConfigureAwait(true) is { } foreign)
                return new("This backup's folder also holds “" + foreign + "”, which isn't part of the backup, so Valdetec won't move the folder. Move that out first, then try again.", string.Empty, 0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new("Valdetec couldn't look inside this backup's folder, so it won't move it.", string.Empty, 0);
        }

        // Refuse when the backup is larger than what the Recycle Bin could hold without erasing older entries for
        // good. The measure walks the whole folder, so it rides off the UI thread.
        long bytes;
        try
        {
            // A measured size the sheet already has is used as is, even zero. The folder is walked
            // only when that size is null.
            bytes = measuredBytes ?? await Task.Run(
                () => BackupItemViewModel.MeasureDirectory(root, cancellationToken, null), cancellationToken)
                .ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new("Valdetec couldn't work out how big this backup is, so it won't move it.", string.Empty, 0);
        }

        // A backup of exactly the free room still goes ahead. One byte over is refused.
        if (bytes > room.FreeBytes)
        {
            // With zero free bytes, "room for 0 B more" would read oddly, so this wording is used
            // instead.
            var roomText = room.FreeBytes == 0 ? "has no room left" : $"has room for {SizeFormat.Bytes(room.FreeBytes)} more";
            return new(
                $"This backup takes {SizeFormat.Bytes(bytes)}, and the Recycle Bin on {drive} {roomText}. Windows would erase older things in the Recycle Bin for good to make room, so Valdetec won't move it. Empty the Recycle Bin, or make it bigger in its Properties, then try again.",
                string.Empty,
                0);
        }

        var outcome =
            $"{backup.Device.DisplayLabel}'s backup from {SizeFormat.DateTime(backup.Date)} ({SizeFormat.Bytes(bytes)}) goes to the Recycle Bin on {drive}. You can put it back from there until the Recycle Bin is emptied.";
        // Only this return carries no reason, an outcome and a size. Every refusal above passes a
        // reason with an empty outcome and zero bytes.
        return new(null, outcome + Standing(backup, known), bytes);
    }

    /// <summary>
    ///     The name of the first thing in the folder that the suite did not write, or null when there is nothing: a
    ///     reparse point anywhere in it, a subfolder that is neither two hex digits nor Snapshot, or a file that is
    ///     neither forty hex digits nor one of the known backup files.
    /// </summary>
    internal static string? ForeignEntry(string root)
    {
        var directory = new DirectoryInfo(root);
        // The defaults would skip hidden and system entries, which would then pass unseen. With
        // IgnoreInaccessible off, an unreadable entry throws instead, and the caller turns that
        // into a refusal.
        var plainly = new EnumerationOptions { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
        foreach (var entry in directory.EnumerateFileSystemInfos("*", plainly))
        {
            // This runs before the name test, so a junction named "0a" is still reported as
            // foreign.
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return entry.Name;

            // Both checks ignore case. "3F" passes as a subfolder and "3g" does not. A file name
            // passes only at exactly forty hex digits, so thirty-nine digits fail.
            var fine = entry is DirectoryInfo
                ? IsHex(entry.Name, 2) || entry.Name.Equals("Snapshot", StringComparison.OrdinalIgnoreCase)
                : IsHex(entry.Name, 40) || BackupFiles.Contains(entry.Name, StringComparer.OrdinalIgnoreCase);
            if (!fine)
                return entry.Name;
        }

        return null;
    }

    /// <summary>
    ///     What the backup had going for it set against the other known backups of the same iPhone, so the user sees
    ///     the trade they are making in the same dialog that makes it.
    /// </summary>
    internal static string Standing(BackupDescriptor backup, IReadOnlyCollection<BackupDescriptor> known)
    {
        var udid = backup.Device.Udid;
        // Both a null and an empty Udid end up here.
        if (udid is not { Length: > 0 })
            return " Valdetec can't tell which iPhone it is from, so it may be the only copy.";

        var others = known
            .Where(other => string.Equals(other.Device.Udid, udid, StringComparison.OrdinalIgnoreCase)
                && !SettingsStore.SameLocation(other.Location.Root, backup.Location.Root))
            .ToList();
        if (others.Count == 0)
            return " Valdetec found no other backup of this iPhone, so this may be the only copy.";

        return others.All(other => other.Date is not { } date || (backup.Date is { } ours && date <= ours))
            ? " It is the newest backup of this iPhone that Valdetec knows of."
            : string.Empty;
    }

    private static bool IsWithin(string path, string folder)
    {
        return SettingsStore.TryNormalizeLocation(path) is { } normalized
            && (string.Equals(normalized, folder, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsHex(string name, int length)
    {
        return name.Length == length && name.All(Uri.IsHexDigit);
    }
}
