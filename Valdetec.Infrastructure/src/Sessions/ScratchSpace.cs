namespace Valdetec.Infrastructure.Sessions;

/// <summary>
/// Deciding disk space rather than hoping for it: the temporary plaintext is the single
/// biggest capacity requirement the product has, and the user's working copy, settings and
/// sealed databases live on the same drive (3.0.0 rule - never silently ignore low disk space).
/// </summary>
internal static class ScratchSpace
{
    // SQLite primary result codes (the low byte of an extended code), so a full disk is
    // distinguishable from a real corruption by the code itself.
    private const int SqliteIoError = 10;
    private const int SqliteFull = 13;
    private const int SqliteCantOpen = 14;

    private static readonly string[] Units = ["bytes", "KB", "MB", "GB", "TB"];

    /// <summary>Free bytes on the volume holding <paramref name="path"/>, or null when it cannot
    /// be determined - the caller then behaves as it did before this check existed (rather than
    /// refusing work over a number it could not read).</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path));
            // A path with no root yields null rather than a guess. AvailableFreeSpace reflects the
            // current user's quota, not the raw drive size.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>Names the drive the way the person sees it in File Explorer: a message answering
    /// "how much space will this need" that names the wrong drive is worse than a vague one.</summary>
    public static string DriveName(string path)
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path));
            // Only a letter-colon root names a drive. Network and other roots get the generic
            // wording.
            if (root is not null && root.Length >= 2 && char.IsAsciiLetter(root[0]) && root[1] == ':')
                return $"drive {char.ToUpperInvariant(root[0])}:";
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or System.Security.SecurityException
            or PathTooLongException) { }
        return "this PC's drive";
    }

    public static string Bytes(long value)
    {
        double size = Math.Max(0, value);
        var step = 0;
        // The value is divided by 1024 until it drops below 1024 or reaches TB. For example, 1536
        // gives "1.5 KB", 1023 stays "1023 bytes", and 2048 TB stays in TB.
        while (size >= 1024 && step < Units.Length - 1)
        {
            size /= 1024d;
            step++;
        }
        // The format allows at most one decimal and drops a trailing zero, so 2048 prints "2 KB".
        return step == 0 ? $"{value} {Units[0]}" : $"{size:0.#} {Units[step]}";
    }

    /// <summary>
    /// Masking to the low byte makes every extended SQLITE_FULL code match as well.
    /// </summary>
    public static bool IsDiskFull(Exception exception) => exception switch
    {
        IOException io => Valdetec.Core.Errors.BackupError.From(io).Code == Valdetec.Core.Errors.BackupErrorCode.NotEnoughDiskSpace,
        Microsoft.Data.Sqlite.SqliteException sqlite => (sqlite.SqliteErrorCode & 0xff) == SqliteFull,
        _ => false,
    };

    /// <summary>True only for a failure that is plainly this machine's storage - the folder
    /// cannot be written, or SQLite cannot reach the directory, stay I/O-bound, or run out of
    /// room. (SQLITE_BUSY / SQLITE_LOCKED are never this: no storage repair corrects them.)</summary>
    public static bool IsLocalStorageFailure(Exception exception) => exception switch
    {
        IOException or UnauthorizedAccessException => true,
        Microsoft.Data.Sqlite.SqliteException sqlite =>
            (sqlite.SqliteErrorCode & 0xff) is SqliteIoError or SqliteFull or SqliteCantOpen,
        _ => false,
    };
}
