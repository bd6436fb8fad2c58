namespace Valdetec.Desktop.Services;

/// <summary>The outcome the device list's one-button install reports.</summary>
public enum AppleDeviceSupportInstallOutcome
{
    Installed,
    StoreOpened,
    Unsupported,
    Failed,
}

public sealed record AppleDeviceSupportInstallResult(AppleDeviceSupportInstallOutcome Outcome, string Detail);

/// <summary>The one-button install the device list offers when no iPhone driver answers.</summary>
public interface IAppleDeviceSupportInstaller
{
    Task<AppleDeviceSupportInstallResult> InstallAsync(IProgress<string>? progress, CancellationToken cancellationToken);
}
