namespace Valdetec.Core.Devices;


/// <summary>
/// A point-in-time, read-only view of <see cref="IAppleDeviceSupportService"/> /
/// <see cref="IAppleDeviceSupportProbe"/> for one condition.
/// </summary>
public sealed record AppleDeviceSupportSnapshot(bool IsListening, bool StoreAppInstalled, AppleServiceState ClassicService)
{
    /// <summary>
    /// True if either supported Apple install path is present, even when <see cref="IsListening"/> still
    /// reports false because the service has not (re)started. The Store app is the preferred supported
    /// install path, so it counts as installed on its own; the older service alone needs a prior
    /// install/configure. A caller must not conclude "no" from <see cref="IsListening"/> alone.
    /// </summary>
    public bool IsInstalled => this.StoreAppInstalled || this.ClassicService == AppleServiceState.Stopped || this.ClassicService == AppleServiceState.Running;
}
