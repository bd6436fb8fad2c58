using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdetec.Core.Devices;
using Valdetec.Desktop;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;
using Valdetec.Desktop.Views;
using Valdetec.Infrastructure.Backups;
using Valdetec.Infrastructure.Index;
using Valdetec.Infrastructure.Secrets;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Storage;

namespace Valdetec.Tests.Jobs;

/// <summary>The program's shell: settings kept across starts, closing, the legal files shown, and the demo's gates on device changes and updates.</summary>
public sealed class SettingsAndClosingTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-settings-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    /// <summary>The shell as the start builds it, its folder picker answering each pick in turn.</summary>
    private ShellViewModel Shell(AppDataPaths paths, Queue<string> picks) => new(new BackupLocator(),
        DemoEdition.Restrict(new BackupSessionFactory(paths, new IndexCacheStore(paths), new BackupMetadataReader())),
        PasswordStore.Create(paths), new NoUsbmuxd(), new OperationTracker(), new NoDialogs(), SettingsStore.Load(paths.SettingsFile),
        () => Task.FromResult<string?>(picks.Count > 0 ? picks.Dequeue() : null), _ => Task.CompletedTask);

    [Fact]
    public Task Settings_chosen_on_the_page_are_read_back_at_the_next_start() => UiThread.Run(async () =>
    {
        var paths = new AppDataPaths(Path.Combine(_root, "data"));
        paths.EnsureCreated();
        var scan = Directory.CreateDirectory(Path.Combine(_root, "scan")).FullName;
        var destination = Directory.CreateDirectory(Path.Combine(_root, "destination")).FullName;
        // The picker dequeues in order, scan first, then destination; an empty queue answers null.
        // The settings are loaded again only after this block disposes the shell.
        await using (var shell = Shell(paths, new Queue<string>([scan, destination])))
        {
            // These two commands must run in this order, or each would take the other's folder
            // from the queue.
            await shell.Settings.AddScanLocationCommand.ExecuteAsync(null);
            await shell.Settings.ChangeDestinationCommand.ExecuteAsync(null);
            shell.Settings.ChooseCloseBehaviorCommand.Execute(CloseBehavior.Exit);
            shell.Settings.Theme.ChooseCommand.Execute(ThemeChoice.Dark);
            // The demo keeps device changes off, whatever the switch says.
            shell.Settings.DeviceChanges.IsOptedIn = true;
            Assert.False(shell.Settings.DeviceChanges.IsEnabled);
            Assert.False(shell.Settings.Updates.IsConfigured);
        }

        var next = SettingsStore.Load(paths.SettingsFile);
        Assert.Contains(scan, next.BackupSearchLocations);
        Assert.Equal(destination, next.BackupDestination);
        Assert.Equal(CloseBehavior.Exit, next.CloseBehavior);
        Assert.Equal(ThemeChoice.Dark, next.Theme);
        // The startup hardening is applied as a start would apply it, and device changes must stay
        // off whatever the switch saved.
        next.ApplyStartupHardening();
        Assert.False(DeviceChangeFeatures.IsEnabled(next));
    });

    /// <summary>Where there is a notification area, closing asks while nothing is chosen, keeps the answer, then follows the saved choice.</summary>
    [Fact]
    public Task Closing_asks_once_then_follows_the_saved_choice() => UiThread.Run(async () =>
    {
        var paths = new AppDataPaths(Path.Combine(_root, "data"));
        paths.EnsureCreated();
        await using var shell = Shell(paths, new Queue<string>());
        var tray = new CountingTray();
        var window = new MainWindow { Tray = tray };
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Bind(shell);
        window.Show();

        window.Close();
        // With no close choice saved, the first close shows the choice dialog instead of closing;
        // keeping it running hides the window.
        Assert.IsType<CloseChoiceDialogViewModel>(window.Dialogs.Dialog).KeepRunningCommand.Execute(null);
        // Waiting at background priority lets the queued UI work run before the window and tray
        // are read.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        Assert.Equal((1, false, CloseBehavior.KeepInTray), (tray.Hidden, window.IsVisible, shell.Settings.CloseBehavior));

        window.Show();
        window.Close();
        // The answer was kept, so a second close asks nothing and only hides the window again,
        // bringing the tray count to 2.
        Assert.Equal((2, false, null), (tray.Hidden, window.IsVisible, window.Dialogs.Dialog));

        // After Exit is chosen, closing really closes the window and raises Closed.
        shell.Settings.ChooseCloseBehaviorCommand.Execute(CloseBehavior.Exit);
        window.Show();
        window.Close();
        Assert.True(closed);
    });

    /// <summary>
    /// Counts how often the window reported going into the notification area instead of closing.
    /// </summary>
    private sealed class CountingTray : ITrayPresence
    {
        public int Hidden { get; private set; }

        public void WindowHidden() => Hidden++;
    }

    /// <summary>Support and about find the licence and the third-party notices shipped beside the program.</summary>
    [Fact]
    public Task The_licence_and_the_third_party_notices_are_found_beside_the_program() => UiThread.Run(async () =>
    {
        var paths = new AppDataPaths(Path.Combine(_root, "data"));
        paths.EnsureCreated();
        await using var shell = Shell(paths, new Queue<string>());
        await shell.Settings.OpenLicenseCommand.ExecuteAsync(null);
        // AboutProblem stays null only when the file was found and opened.
        Assert.Null(shell.Settings.AboutProblem);
        await shell.Settings.OpenThirdPartyNoticesCommand.ExecuteAsync(null);
        Assert.Null(shell.Settings.AboutProblem);
    });

    [Fact]
    public Task A_colour_scheme_picture_shows_its_colours_and_picking_it_is_kept() => UiThread.Run(async () =>
    {
        var paths = new AppDataPaths(Path.Combine(_root, "data"));
        paths.EnsureCreated();
        await using (var shell = Shell(paths, new Queue<string>()))
        {
            var teal = shell.Settings.Theme.LightSchemes.Single(choice => choice.Scheme == ColorSchemes.LightTeal);
            // The template is shown in a real window so its borders are in the visual tree with
            // their backgrounds set.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var picture = SettingsView.LightSchemeTemplate.Build(teal)!;
                var window = new Window { Content = picture, DataContext = teal };
                window.Show();
                // The picture must paint both the scheme's page colour and its accent fill on some
                // border.
                var fills = picture.GetVisualDescendants().OfType<Avalonia.Controls.Border>().Select(border => border.Background).ToList();
                window.Close();
                Assert.Contains(teal.Page, fills);
                Assert.Contains(teal.AccentFill, fills);
                teal.ChooseCommand.Execute(null);
            });
            Assert.Same(teal, shell.Settings.Theme.SelectedLight);
            Assert.True(teal.IsSelected);
        }

        // The choice is saved by the scheme's Id and read back from the settings file.
        Assert.Equal(ColorSchemes.LightTeal.Id, SettingsStore.Load(paths.SettingsFile).LightScheme);
    });
}
