using System.Runtime.InteropServices;
using Valdetec.Core.Devices;

namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>The system the routes are checked against.</summary>
public sealed record DeviceSupportEnvironment(bool IsWindows, Architecture OsArchitecture)
{
    public static DeviceSupportEnvironment Current { get; } =
        new(OperatingSystem.IsWindows(), RuntimeInformation.OSArchitecture);
}

/// <summary>One way to install Apple's device support, as the setup page lists it before the run.</summary>
/// <param name="SkipReason">Why the way does not apply to this PC; null when it does.</param>
public sealed record DeviceSupportPlanStep(string Id, string Title, string Source, bool RequiresPermission, string? SkipReason);

/// <summary>How a run ended, and the words for it.</summary>
/// <param name="StepId">The way that brought the outcome, when one did.</param>
public sealed record DeviceSupportOutcome(DeviceSupportOutcomeKind Kind, string Detail, string? StepId = null)
{
    /// <summary>Apple's iPhone driver answers.</summary>
    public bool IsReady => Kind is DeviceSupportOutcomeKind.AlreadyReady or DeviceSupportOutcomeKind.Ready;
}

/// <summary>What a way that needs Windows' permission asks the user first.</summary>
public sealed record DeviceSupportPermissionRequest(string StepId, string Title, string Explanation);

/// <summary>The user's say in a run.</summary>
public sealed class DeviceSupportRunOptions
{
    /// <summary>Whether the user has agreed to install Apple's software; nothing installs without it.</summary>
    public bool UserConsented { get; init; }

    /// <summary>Asks for permission before a way that needs it; without an answer, nothing is agreed.</summary>
    public Func<DeviceSupportPermissionRequest, CancellationToken, Task<bool>> ConfirmPermissionAsync { get; init; } =
        static (_, _) => Task.FromResult(false);
}

/// <summary>What one way's install did.</summary>
public sealed record DeviceSupportProviderResult(bool Succeeded, string Detail)
{
    public static DeviceSupportProviderResult Success(string detail) => new(true, detail);

    public static DeviceSupportProviderResult Failure(string detail) => new(false, detail);
}

/// <summary>Looks at what Apple software is on this PC and whether its driver answers.</summary>
public interface IAppleDeviceSupportDetector
{
    Task<AppleDeviceSupportSnapshot> DetectAsync(CancellationToken cancellationToken);
}

/// <summary>The addresses the setup opens or downloads from.</summary>
public static class DeviceSupportLinks
{
    /// <summary>The Apple Devices app in the Microsoft Store app.</summary>
    public static Uri StoreApp { get; } = new("ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K");

    /// <summary>The same app's page on the web, for a PC whose Store app does not open.</summary>
    public static Uri StoreWeb { get; } = new("https://apps.microsoft.com/detail/9NP83LWLPZ9K");

    /// <summary>Apple's instructions for a computer that does not recognise an iPhone.</summary>
    public static Uri AppleSupport { get; } = new("https://support.apple.com/en-us/108643");

    /// <summary>Apple's software licence agreements.</summary>
    public static Uri AppleLicense { get; } = new("https://www.apple.com/legal/sla/");

    /// <summary>Apple's 64-bit iTunes installer for Windows, which carries the driver package.</summary>
    public static Uri AppleDirectDownload { get; } = new("https://www.apple.com/itunes/download/win64");
}
