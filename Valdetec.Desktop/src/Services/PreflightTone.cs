/*
 * The two tones a preflight message can take: informational or a warning.
 */
namespace Valdetec.Desktop.Services;

public enum PreflightTone
{
    Info,
    Warning,
}
