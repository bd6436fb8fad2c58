using Valdetec.Desktop.Demo;
using Valdetec.Desktop.ViewModels;
using Valdetec.Tests.Infrastructure;

namespace Valdetec.Tests.Jobs;

/// <summary>Search across the whole backup, and the demo's refusal of Export everything.</summary>
public sealed class BackupSearchAndExportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-search-").FullName;

    public void Dispose()
    {
        // Cleanup is best effort. An IOException from a file still held open is swallowed so it
        // never fails the test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    private async Task<ShellViewModel> OpenAsync()
    {
        var shell = TestShell.Create(_root, new NoDialogs());
        await shell.OpenPathAsync(TestBackup.Create(Directory.CreateDirectory(Path.Combine(_root, "backups")).FullName));
        Assert.NotNull(shell.Session);
        return shell;
    }

    [Fact]
    public Task A_number_is_found_in_the_calls_section() => UiThread.Run(async () =>
    {
        await using var shell = await OpenAsync();

        await shell.Session!.ShowSearchAsync("4155550123");
        var page = Assert.IsType<BackupSearchPageViewModel>(shell.Session.SearchPage);
        await page.SearchCommand.ExecuteAsync(null);

        // Exactly one result group may report hits, and it holds the number once.
        var calls = Assert.Single(page.ResultGroups, group => group.HasHits);
        Assert.Equal(1, calls.HitCount);
    });

    [Fact]
    public Task Export_everything_is_refused_with_the_demo_sentence() => UiThread.Run(async () =>
    {
        await using var shell = await OpenAsync();

        await shell.Session!.ExportEverythingCommand.ExecuteAsync(null);

        // The expected text is built through DemoRules itself, so only the sentence rule is
        // pinned, not its wording.
        Assert.Equal(DemoRules.NotInDemo(DemoEdition.Name(DemoFeature.ExportEverything)), shell.Toast);
    });
}
