/*
 * Internal states for whether a recycle bin is available, or why it is not.
 */
namespace Valdetec.Desktop.Services;

internal enum RecycleBinKind
{
    Available,
    NetworkDrive,
    NoRecycleBin,
    TurnedOff,
    Unknown,
}
