/*
 * Device states shown in the UI, from connecting and trust through backup and restore.
 */
namespace Valdetec.Desktop.ViewModels;

public enum DeviceUiState
{
    Connecting,
    NeedsTrust,
    Ready,
    BackingUp,
    WaitingToReconnect,
    Restoring,
    Unavailable,
}
