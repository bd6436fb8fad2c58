/*
 * Update check states: disabled, up to date, or an update available.
 */
namespace Valdetec.Desktop.Services;

public enum UpdateCheckState
{
    Disabled,
    UpToDate,
    Available,
}
