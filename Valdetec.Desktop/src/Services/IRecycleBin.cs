namespace Valdetec.Desktop.Services;

/// <summary>
/// The system's Recycle Bin, which a backup is moved into rather than deleted.
/// </summary>
internal interface IRecycleBin
{
    /// <summary>Moves the folder into the Recycle Bin; false when the system did not take it.</summary>
    Task<bool> MoveAsync(string root);

    /// <summary>Whether the drive holding the folder has a Recycle Bin, and how much it can still hold.</summary>
    RecycleBinRoom Room(string root);
}

/// <param name="Drive">The root of the drive the folder is on.</param>
/// <param name="Kind">What the drive's Recycle Bin is like.</param>
/// <param name="FreeBytes">What the Recycle Bin can still take without erasing older entries.</param>
internal sealed record RecycleBinRoom(string Drive, RecycleBinKind Kind, long FreeBytes);
