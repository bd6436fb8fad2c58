using Valdetec.Core.Devices;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Secrets;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Tests;

/// <summary>A computer where Apple's usbmux service is not running, as the shell's tests build it.</summary>
internal sealed class NoUsbmuxd : IUsbmuxdProbe
{
    public Task<UsbmuxdStatus> ProbeAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new UsbmuxdStatus(false, "Not running"));
}

/// <summary>A computer where Apple's usbmux service answers, for the tests with the stand-in phone.</summary>
internal sealed class RunningUsbmuxd : IUsbmuxdProbe
{
    public Task<UsbmuxdStatus> ProbeAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new UsbmuxdStatus(true, "Listening"));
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

/// <summary>The shell as the start joins it, for the tests that open backups through it.</summary>
internal static class TestShell
{
    /// <summary>
    /// A shell over the demo-restricted session factory, with its app data in "data" under
    /// <paramref name="root"/>, no usbmux service, the settings as <paramref name="configure"/>
    /// leaves them, and a folder picker that answers <paramref name="pickedFolder"/>.
    /// </summary>
    public static ShellViewModel Create(string root, IDialogHost dialogs, Action<SettingsStore>? configure = null,
        string? pickedFolder = null)
    {
        var paths = new AppDataPaths(Path.Combine(root, "data"));
        paths.EnsureCreated();
        var settings = SettingsStore.Load(paths.SettingsFile);
        configure?.Invoke(settings);
        return new ShellViewModel(
            new BackupLocator(),
            DemoEdition.Restrict(new BackupSessionFactory(paths, new IndexCacheStore(paths), new BackupMetadataReader())),
            PasswordStore.Create(paths),
            new NoUsbmuxd(),
            new OperationTracker(),
            dialogs,
            settings,
            () => Task.FromResult(pickedFolder),
            _ => Task.CompletedTask);
    }
}
