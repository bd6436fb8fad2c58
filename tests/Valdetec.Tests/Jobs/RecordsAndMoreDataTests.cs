using FluentIcons.Common;
using Valdetec.Core.Categories;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests.Jobs;

/// <summary>The record pages and More data on an opened backup.</summary>
public sealed class RecordsAndMoreDataTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("valdetec-records-").FullName;

    public void Dispose()
    {
        // A file still held open makes the delete throw; the temp folder is then left behind
        // rather than failing the test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public Task The_calls_page_lists_the_backups_call_history() => UiThread.Run(async () =>
    {
        var session = await JobSession.OpenAsync(_root);
        var page = RecordsPages.CallHistory(session, new SessionNavItemViewModel("Calls", Symbol.Call), null);

        await page.EnsureLoadedAsync();

        Assert.Null(page.LoadError);
        Assert.NotEmpty(page.Rows);
    });

    [Fact]
    public Task More_data_on_a_backup_without_any_data_set_counts_none_and_offers_no_save_all() => UiThread.Run(async () =>
    {
        var session = await JobSession.OpenAsync(_root);
        var page = new MoreDataPageViewModel(session, new SessionNavItemViewModel("More data", Symbol.Apps), null, _ => Task.CompletedTask);

        await page.EnsureLoadedAsync();

        Assert.NotEmpty(page.Rows);
        // The rows list every data set the session knows, yet none is present in this backup, so
        // the count is zero and save-all stays disabled.
        Assert.Equal(0, page.PresentCount);
        Assert.False(page.SaveAllCommand.CanExecute(null));
    });

    [Fact]
    public Task A_data_set_row_with_empty_cells_still_shows() => UiThread.Run(async () =>
    {
        var session = await JobSession.OpenAsync(_root);
        var provider = session.Categories.Find<IDataSetsProvider>()!;
        var reminders = provider.DataSets[0];
        var columns = reminders.Columns;
        // The row is sized to the set's columns and only its first cell is filled; every other
        // cell stays null, which are the empty cells under test.
        var row = new object?[columns.Count];
        row[0] = "Oat milk";
        // The session's provider is wrapped so the page reads this one-row table instead of the
        // backup's own data.
        var page = DataSetPage.Create(session, new ProviderOver(provider, new DataSetTable(columns, [row])), reminders,
            new SessionNavItemViewModel(reminders.Info.Title, Symbol.Apps), null, _ => Task.CompletedTask);

        await page.EnsureLoadedAsync();

        Assert.Equal("Oat milk", Assert.Single(page.Rows).Cells[0].Text);
    });

    /// <summary>The session's own data-set provider, answering one table for every set.</summary>
    private sealed class ProviderOver(IDataSetsProvider inner, DataSetTable table) : IDataSetsProvider
    {
        public CategoryId Id => inner.Id;
        public IReadOnlyList<IDataSet> DataSets => inner.DataSets;
        public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken) => inner.ProbeAsync(cancellationToken);
        public Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken) => inner.SummarizeAsync(cancellationToken);
        /// <summary>
        /// Which set is asked for is ignored; every set answers the same table.
        /// </summary>
        public Task<DataSetTable> GetAsync(IDataSet dataSet, CancellationToken cancellationToken) => Task.FromResult(table);
        public Task<DataSetExportResult> ExportAsync(IReadOnlyList<IDataSet> dataSets, string folder, IProgress<DataSetExportProgress>? progress = null, CancellationToken cancellationToken = default)
            => inner.ExportAsync(dataSets, folder, progress, cancellationToken);
    }
}
