using FluentIcons.Common;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests.Jobs;

/// <summary>Issue 12: the Health page on a backup whose Health store is absent.</summary>
public sealed class Issue12Tests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-issue12-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task The_health_page_without_a_health_store_shows_no_charts_and_no_days()
    {
        var session = await JobSession.OpenAsync(_root);
        var page = HealthPage.Create(session, new SessionNavItemViewModel(HealthPage.Title, Symbol.Heart), null!);

        await page.EnsureLoadedAsync();

        Assert.True(page.ShowsCharts);
        Assert.False(page.Charts.HasCharts);
        Assert.Empty(page.Table.Rows);
    }
}
