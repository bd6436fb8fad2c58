namespace Valdetec.Desktop.Services;

/// <summary>
/// What the main window's close control does. Standard until the user picks otherwise.
/// </summary>
public enum CloseBehavior
{
    Standard,
    Ask,
    KeepInTray,
    Exit,
}
