namespace Valdetec.Desktop.ViewModels;

/// <summary>The body of the Health page: a table of daily totals, the charts built from them, and the clinical records.</summary>
/// <remarks>
/// One switch chooses between the three views; the table and the records carry the same switch.
/// </remarks>
public sealed class HealthPageViewModel : SessionPageViewModel, IDisposable
{
    /// <summary>
    /// The page starts on the charts. The switch never sets a first choice itself, so exactly one
    /// option must start selected here.
    /// </summary>
    private readonly PageViewOption _chartsView = new("Charts") { IsSelected = true };

    private readonly PageViewOption _tableView = new("Daily totals");

    private readonly PageViewOption _recordsView = new("Records");

    /// <summary>Builds the page over its three views, the charts shown first.</summary>
    public HealthPageViewModel(
        RecordsPageViewModel table,
        HealthChartsViewModel charts,
        RecordsPageViewModel records)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(charts);
        ArgumentNullException.ThrowIfNull(records);
        Table = table;
        Charts = charts;
        Records = records;
        // The chosen option is ignored; the page rereads all three flags from the options.
        Views = new PageViewSwitch([_chartsView, _tableView, _recordsView], _ => OnViewChanged());
        // The table and the records carry this same instance, so a choice made from either bar
        // changes the whole page.
        Table.ViewSwitch = Views;
        Records.ViewSwitch = Views;
    }

    /// <summary>The page's heading, the table's own.</summary>
    public string Title => Table.Title;

    /// <summary>The day-per-row table of the backup's Health quantities.</summary>
    public RecordsPageViewModel Table { get; }

    /// <summary>The charts built from the daily totals.</summary>
    public HealthChartsViewModel Charts { get; }

    /// <summary>The backup's clinical records: labs, vitals, medications and the rest, per item rather than per day.</summary>
    public RecordsPageViewModel Records { get; }

    /// <summary>Which of the three views is shown.</summary>
    public PageViewSwitch Views { get; }

    /// <summary>Whether the charts are the view shown.</summary>
    public bool ShowsCharts => _chartsView.IsSelected;

    /// <summary>Whether the daily totals are the view shown.</summary>
    public bool ShowsTable => _tableView.IsSelected;

    /// <summary>Whether the clinical records are the view shown.</summary>
    public bool ShowsRecords => _recordsView.IsSelected;

    /// <summary>Loads the table, the charts and the records together.</summary>
    public Task EnsureLoadedAsync() =>
        Task.WhenAll(Table.EnsureLoadedAsync(), Charts.EnsureLoadedAsync(), Records.EnsureLoadedAsync());

    /// <summary>Shows the table.</summary>
    public void ShowTable() => Views.SelectCommand.Execute(_tableView);

    /// <summary>Shows the charts.</summary>
    public void ShowCharts() => Views.SelectCommand.Execute(_chartsView);

    /// <summary>Shows the clinical records.</summary>
    public void ShowRecords() => Views.SelectCommand.Execute(_recordsView);

    /// <inheritdoc />
    public void Dispose()
    {
        Table.Dispose();
        Records.Dispose();
    }

    private void OnViewChanged()
    {
        // One choice clears one flag and sets another, so all three are raised.
        OnPropertyChanged(nameof(ShowsCharts));
        OnPropertyChanged(nameof(ShowsTable));
        OnPropertyChanged(nameof(ShowsRecords));
    }
}
