/*
 * Theme setting: follow the system, or force light or dark.
 */
namespace Valdetec.Desktop.Services;

public enum ThemeChoice
{
    System,
    Light,
    Dark,
}
