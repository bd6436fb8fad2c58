namespace Valdetec.Devices;

using System.Globalization;

internal static class BackupRefusal
{
    // Appended to the restart hint when the refusal matches nothing known:
    // backing up again continues from what was already copied.
    private const string Kept = "Everything already copied is kept";

    internal const long DeviceLockedCode = 208;

    // The numbers the device returns for refusals: the backup link lost files
    // mid-transfer, an unfinished backup was found in the folder, or there was
    // no space left on the drive.
    internal const long FilesNotSentCode = 104;
    internal const long UnfinishedBackupCode = 205;
    internal const long NoSpaceCode = 105;

    // Says of the refusal what the reader can do about it: the known codes
    // first, then the phrases. An explanation the device gave in words stays in
    // the text when nothing above matches, so no refusal leaves the reader with
    // nothing but a number.
    internal static string Describe(long? code, string? description)
    {
        string says = description ?? string.Empty;

        bool Says(string word) => says.Contains(word, StringComparison.OrdinalIgnoreCase);

        // The codes win over the words. A 104 whose text says "space" still gets the files
        // message.
        switch (code)
        {
            case FilesNotSentCode:
                return "Your iPhone couldn't send some of its files. Restart the iPhone, connect it again, then back up again. Everything already copied is kept.";
            case UnfinishedBackupCode:
                return "Your iPhone can't continue the unfinished backup that an earlier try left in this folder. Back up to a new, empty folder instead: choose it with Change folder… when you back up.";
            case DeviceLockedCode:
                return "Your iPhone was locked, or still busy after its passcode, when the backup began. Keep it unlocked with the screen on, then back up again. Everything already copied is kept.";
        }

        // Tested before "space" and "storage", so a reply about the iPhone's own room is not
        // blamed on the destination drive.
        if (Says("snapshot") || Says("/private/var"))
        {
            return "Your iPhone is too full to make a backup: it needs some free space of its own to prepare one. Free up space on the iPhone (Settings > General > iPhone Storage shows what takes the most), then back up again.";
        }

        // "sync" also matches longer words such as "synchronise". Placed ahead of the space test
        // for the same reason.
        if (Says("sync"))
        {
            return "Another app is syncing or backing up your iPhone, such as Apple Devices or iTunes. Wait for it to finish or close it, then back up again. Everything already copied is kept.";
        }

        // Code 105 is not in the switch, so a 105 whose words mention a snapshot or syncing gets
        // those messages instead.
        if (code == NoSpaceCode || Says("space") || Says("disk") || Says("storage"))
        {
            return "Your iPhone stopped the backup because the destination drive doesn't have enough free space. Everything already copied is kept — free some space or choose another folder, then back up again.";
        }

        // Code 208 was already answered above. This catches a lock named only in words.
        if (Says("passcode") || Says("locked"))
        {
            return "Your iPhone stopped the backup because its passcode wasn't entered. Unlock it, enter the passcode when it asks, then back up again. Everything already copied is kept.";
        }

        // For example, code 7 gives " (error 7)". Invariant culture keeps the digits and the minus
        // sign the same on every machine.
        string number = code is long value ? string.Create(CultureInfo.InvariantCulture, $" (error {value})") : string.Empty;
        return description is { Length: > 0 }
            ? $"Your iPhone stopped the backup and said: “{description}”{number}. {Kept} — back up again to continue."
            : $"Your iPhone stopped the backup without saying why{number}. {Kept} — back up again to continue.";
    }
}
