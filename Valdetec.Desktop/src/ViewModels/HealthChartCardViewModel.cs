/*
 * Builds one summary card for a health chart. The constructor picks the card's look from the
 * chart's group. It then asks HealthChartPlotter for the latest reading and for the last
 * RecentDays days of values, passing the metric flag to both. The plotted fields (Model, Headline,
 * Caption, Detail) stay empty until the owner calls Show with a plot made elsewhere. The Open
 * command hands the card back to the callback the owner supplied.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Charts;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

// One chart on the Health charts page: a marker from its own look, a thirty day picture of what
// was saved, and a view that grows into the full chart on a second page.
public sealed partial class HealthChartCardViewModel : ViewModelBase
{
    public const int RecentDays = 30;

    private readonly Action<HealthChartCardViewModel> _open;

    [ObservableProperty] private string _headline = string.Empty;
    [ObservableProperty] private string _caption = string.Empty;
    [ObservableProperty] private string _detail = string.Empty;
    [ObservableProperty] private ChartModel? _model;
    [ObservableProperty] private bool _isShown;

    public HealthChartCardViewModel(HealthChart chart, bool metric, Action<HealthChartCardViewModel> open)
    {
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(open);
        Chart = chart;
        _open = open;
        Look = HealthLooks.For(chart.Group);

        HealthChartLatest latest = HealthChartPlotter.Latest(chart, metric);
        LatestValue = latest.Value;
        LatestUnit = latest.Unit;
        LatestNote = latest.Note;
        // The "d" format gives the short date pattern of the user's current culture, so the day
        // reads the same way as the rest of the UI.
        LatestDay = latest.Day.ToString("d", CultureInfo.CurrentCulture);

        Recent = HealthChartPlotter.Recent(chart, metric, RecentDays);
    }

    public HealthChart Chart { get; }

    public string Title => Chart.Name;

    public HealthLook Look { get; }

    public string LatestValue { get; }

    public string LatestUnit { get; }

    public string LatestNote { get; }

    public string LatestDay { get; }

    public IReadOnlyList<double> Recent { get; }

    public bool IsLine => Chart.Kind is HealthChartKind.Line;

    /// <summary>
    /// Text read aloud for the whole card, built from the latest-reading fields, which are fixed
    /// once the constructor has run.
    /// </summary>
    public string Spoken => $"{Title}: {LatestValue} {LatestUnit} {LatestNote}, {LatestDay}. Opens the chart.";

    /// <summary>
    /// In the code shown, only this method fills the plotted properties, so the card shows no chart
    /// until its owner calls it.
    /// </summary>
    internal void Show(HealthChartPlot plot)
    {
        Model = plot.Model;
        Headline = plot.Headline;
        Caption = plot.Caption;
        Detail = plot.Detail;
    }

    [RelayCommand]
    private void Open() => _open(this);
}
