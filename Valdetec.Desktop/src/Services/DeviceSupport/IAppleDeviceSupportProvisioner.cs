/*
 * Declares how Apple device support is planned and run: Plan lists the steps up front, and
 * RunAsync carries them out with progress and cancellation, returning an outcome kind.
 */
namespace Valdetec.Desktop.Services.DeviceSupport;

public interface IAppleDeviceSupportProvisioner
{
    IReadOnlyList<DeviceSupportPlanStep> Plan();

    Task<DeviceSupportOutcome> RunAsync(
        DeviceSupportRunOptions options,
        IProgress<DeviceSupportProgress> progress,
        CancellationToken cancellationToken);
}

public enum DeviceSupportOutcomeKind
{
    AlreadyReady,
    Ready,
    InstalledPendingService,
    Declined,
    ManualStepsNeeded,
    Unsupported,
}

public enum DeviceSupportStepState
{
    Pending,
    /// <summary>
    /// NotStarted is an alias with the same value as Pending, so the two compare equal and one
    /// switch cannot list both.
    /// </summary>
    NotStarted = Pending,
    Running,
    WaitingForPermission,
    Succeeded,
    Skipped,
    Failed,
    Declined,
}
