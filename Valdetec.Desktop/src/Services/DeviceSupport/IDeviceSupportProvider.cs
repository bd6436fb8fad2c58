/*
 * Describes one installable piece of device support: text to show the user, a permission flag, an
 * applicability check against an environment that returns a nullable string, then installing and a
 * separate service-start step.
 */
namespace Valdetec.Desktop.Services.DeviceSupport;

public interface IDeviceSupportProvider
{
    string Id { get; }

    string Title { get; }

    string Source { get; }

    bool RequiresPermission { get; }

    string PermissionExplanation { get; }

    string PendingServiceGuidance { get; }

    string? CheckApplicability(DeviceSupportEnvironment environment);

    Task<DeviceSupportProviderResult> InstallAsync(
        IProgress<DeviceSupportProgress> progress,
        CancellationToken cancellationToken);

    Task StartServiceAsync(
        IProgress<DeviceSupportProgress> progress,
        CancellationToken cancellationToken);
}
