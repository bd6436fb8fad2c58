/*
 * Device changes are on only when DemoEdition allows them and either the saved setting is set or
 * the environment variable is exactly "1".
 */
using System;
using Valdetec.Desktop.Demo;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Reversible backup changes remain dark until explicitly enabled.
/// </summary>
public static class DeviceChangeFeatures
{
    public const string EnvironmentVariable = "VALDETEC_DEVICE_CHANGES";
    public const bool EnabledByDefault = false;

    public static bool IsEnabled(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The edition check gates both switches; neither the setting nor the variable can override
        // it.
        return DemoEdition.AllowsDeviceChanges
            && (settings.EnableDeviceChanges
                || string.Equals(
                    Environment.GetEnvironmentVariable(EnvironmentVariable),
                    "1",
                    StringComparison.Ordinal));
    }
}
