using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Desktop.Services.DeviceSupport;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One row of the device-support plan: which piece of software the plan
/// names, where it comes from, whether Windows asks permission for it, and its
/// current state and detail text.
///
/// State and Detail raise change notifications, so bound views follow a step
/// as it progresses.
/// </summary>
public sealed partial class DeviceSupportStepViewModel : ViewModelBase
{
    public DeviceSupportStepViewModel(DeviceSupportPlanStep plan)
    {
        Id = plan.Id;
        Title = plan.Title;
        Source = plan.Source;
        RequiresPermission = plan.RequiresPermission;
        // A skip reason makes the step start Skipped and also becomes its Detail; otherwise Detail
        // names the source and whether Windows asks permission.
        State = plan.SkipReason is null ? DeviceSupportStepState.NotStarted : DeviceSupportStepState.Skipped;
        Detail = plan.SkipReason
            ?? (plan.RequiresPermission
                ? $"From {plan.Source}. Windows asks your permission first."
                : $"From {plan.Source}.");
    }

    public string Id { get; }
    public string Title { get; }
    public string Source { get; }
    public bool RequiresPermission { get; }

    /// <summary>
    /// StateSymbol and IsActive are computed from State, so each change to State also notifies
    /// them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateSymbol), nameof(IsActive))]
    public partial DeviceSupportStepState State { get; set; }

    [ObservableProperty]
    public partial string Detail { get; set; }

    /// <summary>True while the step is running or waiting for permission.</summary>
    public bool IsActive => State is DeviceSupportStepState.Running or DeviceSupportStepState.WaitingForPermission;

    /// <summary>
    /// NotStarted, and any state not listed, shows the clock.
    /// </summary>
    public Symbol StateSymbol => State switch
    {
        DeviceSupportStepState.Running => Symbol.ArrowSync,
        DeviceSupportStepState.WaitingForPermission => Symbol.ShieldCheckmark,
        DeviceSupportStepState.Succeeded => Symbol.Checkmark,
        DeviceSupportStepState.Skipped => Symbol.PauseCircle,
        DeviceSupportStepState.Failed => Symbol.ErrorCircle,
        DeviceSupportStepState.Declined => Symbol.DismissCircle,
        _ => Symbol.Clock,
    };
}
