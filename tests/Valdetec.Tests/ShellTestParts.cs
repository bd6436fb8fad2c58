using Valdetec.Core.Devices;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests;

/// <summary>A computer where Apple's usbmux service is not running, as the shell's tests build it.</summary>
internal sealed class NoUsbmuxd : IUsbmuxdProbe
{
    public Task<UsbmuxdStatus> ProbeAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new UsbmuxdStatus(false, "Not running"));
}

/// <summary>Declines every dialog the shell shows, as closing it would.</summary>
internal sealed class NoDialogs : IDialogHost
{
    public Task<TResult> ShowAsync<TResult>(DialogViewModelBase<TResult> dialog)
    {
        dialog.Dismiss();
        return dialog.Completion;
    }
}
