/*
 * Whether a scan root can be used, or why it cannot be.
 */
namespace Valdetec.Desktop.Services;

public enum ScanRootState
{
    Available,
    NotCreatedYet,
    NotConnected,
    NotReachable,
}
