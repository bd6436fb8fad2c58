using System;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Backs the Device changes page in Settings. One switch:
/// Valdetec makes no change to a connected iPhone until it is on.
///
/// Changing the switch saves the setting right away.
/// </summary>
public sealed class DeviceChangesSettingsViewModel : ViewModelBase
{
    private readonly SettingsStore _settings;
    private bool _isOptedIn;

    public DeviceChangesSettingsViewModel(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        // Starts from the saved switch, not the effective state, so the switch shows off while the
        // env var forces it on.
        _isOptedIn = settings.EnableDeviceChanges;
    }

    public bool IsOptedIn
    {
        get => _isOptedIn;
        set
        {
            // SetProperty returns false for an unchanged value, so setting the same value neither
            // saves nor raises events.
            if (!SetProperty(ref _isOptedIn, value)) return;
            _settings.EnableDeviceChanges = value;
            _settings.Save();
            // Raised after the store is updated, because these read the store rather than
            // _isOptedIn.
            OnPropertyChanged(nameof(IsEnabled));
            OnPropertyChanged(nameof(StatusText));
            EnabledChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>effective, not just the saved switch: the env var forces it on
    /// (see DeviceChangeFeatures).</summary>
    public bool IsEnabled => DeviceChangeFeatures.IsEnabled(_settings);

    /// <summary>True when the env var turned it on without the saved switch, so
    /// the page can explain why it is on while the switch shows off.</summary>
    public bool IsForcedOn => IsEnabled && !_settings.EnableDeviceChanges;

    /// <summary>
    /// Forced-on is checked first, since IsEnabled is also true then.
    /// </summary>
    public string StatusText
        => IsForcedOn
            ? "On for this run because VALDETEC_DEVICE_CHANGES=1 is set."
            : IsEnabled
                ? "On. \"Restore to iPhone\" appears on a backup's Overview, on a connected iPhone's page and in the Library, and a connected iPhone's page can turn its backup encryption on or off or change its password."
                : "Off. Nothing in Valdetec can write to an iPhone.";

    public event EventHandler? EnabledChanged;
}
