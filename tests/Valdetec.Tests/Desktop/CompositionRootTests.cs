using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Valdetec.Desktop;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Tests.Desktop;

/// <summary>Tests that build the window run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class WindowTests
{
    public const string Name = "Window";
}

[Collection(WindowTests.Name)]
public sealed class CompositionRootTests
{
    /// <summary>The shell comes out of App's services as the start builds them, its dialogs and pickers the window's.</summary>
    [Fact]
    public async Task TheCompositionRootResolvesTheShell()
    {
        var root = Directory.CreateTempSubdirectory("valdetec-root-");
        try
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var paths = new AppDataPaths(root.FullName);
                paths.EnsureCreated();
                var settings = SettingsStore.Load(paths.SettingsFile);
                var window = new MainWindow();
                var services = App.BuildServices(paths, settings, window);

                var shell = services.GetRequiredService<ShellViewModel>();

                Assert.Same(window.Dialogs, services.GetRequiredService<IDialogHost>());
                Assert.Same(shell, services.GetRequiredService<ShellViewModel>());
                Assert.NotNull(shell.Welcome);
                // The demo gives the shell no iCloud source and no update checks.
                Assert.Equal(DemoEdition.FetchesFromICloud, shell.ICloudFetch is not null);
                // Behind the gate, iCloud is still registered, so opening it would find the service.
                Assert.NotNull(services.GetService<ICloudPhotos>());
                Assert.IsType<DisabledUpdateService>(services.GetRequiredService<IUpdateService>());
                // The shell disposes only asynchronously; the App's teardown path does so within its budget.
                Assert.True(App.TryDisposeServiceProvider(services, TimeSpan.FromSeconds(10)));
            });
        }
        finally
        {
            root.Delete(recursive: true);
        }
    }
}
