/*
 * Tells the tray presence that the window has been hidden.
 */
namespace Valdetec.Desktop.Services;

public interface ITrayPresence
{
    void WindowHidden();
}
