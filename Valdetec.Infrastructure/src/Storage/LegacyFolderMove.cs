namespace Valdetec.Infrastructure.Storage;

/// <summary>The outcome of moving a legacy data folder to its current location.</summary>
public enum LegacyFolderMove
{
    /// <summary>
    /// NotNeeded is the zero value, so an unset outcome reads as NotNeeded.
    /// </summary>
    NotNeeded,
    Moved,
    BothExist,
    Failed,
}
