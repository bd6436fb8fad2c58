using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Core.Paths;
using Valdetec.Desktop.Charts;
using Valdetec.Desktop.Services;
using Valdetec.Core.Errors;
using Avalonia.Collections;
using SaveNames = Valdetec.Desktop.Services.SaveNames;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The charts on their own page. Every card is one chart, drawn once up front and kept, plus an open
/// one's detail. The search matches a chart's title or the name of the part it belongs to.
/// </summary>
public sealed partial class HealthChartsViewModel : ViewModelBase
{
    /// <summary>The folder a bulk export creates.</summary>
    public const string ExportFolderName = "Health graphs";

    private readonly IHealthProvider? _provider;
    private readonly SessionServices? _services;
    private readonly bool _metric;
    private readonly List<HealthChartCardViewModel> _cards = [];
    private Task? _loading;

    /// <summary>Every chart, grouped by section and part.</summary>
    public AvaloniaList<HealthChartSectionViewModel> Sections { get; } = [];

    public HealthChartsViewModel(IHealthProvider? provider, SessionServices? services, bool metric)
    {
        _provider = provider;
        _services = services;
        _metric = metric;
    }

    /// <summary>
    /// Asks where to save a picture. Injected by the window, which owns the picker.
    /// </summary>
    public Func<string, Task<string?>>? PickPictureFile { get; set; }

    /// <summary>
    /// Picks the folder a bulk export of the charts is written under. Injected by the window, which owns the picker.
    /// </summary>
    public Func<Task<string?>>? PickGraphsFolder { get; set; }

    /// <summary>Scrolls the window to something (a back click returning somewhere that scrolled).</summary>
    public Action<ViewModelBase>? ScrollTo { get; set; }

    /// <summary>The sections the current search leaves visible.</summary>
    public IEnumerable<HealthChartSectionViewModel> VisibleSections => Sections.Where(section => section.IsShown);

    /// <summary>Every chart the current search lets through, across every section.</summary>
    public IEnumerable<HealthChartCardViewModel> Shown => VisibleSections.SelectMany(section => section.ShownCards);

    [ObservableProperty]
    public partial string SearchTerm { get; set; } = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsCharts), nameof(NothingMatches), nameof(ShowsOverview), nameof(ShowsSearch))]
    public partial bool IsLoading { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailure), nameof(ShowsCharts), nameof(NothingMatches), nameof(ShowsOverview), nameof(ShowsSearch))]
    public partial string? Failure { get; set; }
    [ObservableProperty] public partial string Summary { get; set; } = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NothingMatches), nameof(ShowsOverview))]
    public partial bool HasCharts { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsCharts), nameof(NothingMatches), nameof(ShowsOverview), nameof(ShowsSearch))]
    public partial bool IsEmpty { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetailOpen), nameof(ShowsOverview), nameof(NothingMatches), nameof(ShowsSearch))]
    public partial HealthChartDetailViewModel? Detail { get; set; }

    partial void OnSearchTermChanged(string value) => Rebuild();

    /// <summary>The in-place detail card is open — a drill-in over the charts, like every heavy category's.</summary>
    public bool IsDetailOpen => Detail is not null;
    public bool HasFailure => Failure is not null;
    /// <summary>The controls belong while there is anything to look through.</summary>
    public bool ShowsCharts => !IsLoading && !IsEmpty && Failure is null && _cards.Count > 0;
    public bool ShowsOverview => ShowsCharts && HasCharts && Detail is null;
    public bool ShowsSearch => ShowsCharts && Detail is null;
    public bool NothingMatches => ShowsCharts && !HasCharts && Detail is null;

    /// <summary>Loads the charts once; later calls share the same load.</summary>
    public Task EnsureLoadedAsync() => _loading ??= LoadAsync();

    [RelayCommand]
    private void GoTo(ViewModelBase target)
    {
        if (target is not null)
        {
            ScrollTo?.Invoke(target);
        }
    }

    [RelayCommand]
    private void CloseDetail() => Detail = null;

    /// <summary>Opens one chart's own page, in place.</summary>
    internal void Open(HealthChartCardViewModel card)
        => Detail = new HealthChartDetailViewModel(card, _metric, SaveOneAsync, SaveNumbersAsync);

    private async Task LoadAsync()
    {
        if (_provider is null)
        {
            return;
        }
        IsLoading = true;
        try
        {
            // Only an Available probe goes on to read charts. Any other result returns
            // with no cards, no failure and IsEmpty still false, so every Shows* flag stays false
            // and the page shows none of its states.
            CategoryAvailability availability = (await _provider.ProbeAsync(CancellationToken.None).ConfigureAwait(true)).Availability;
            if (availability != CategoryAvailability.Available)
            {
                // This return still runs the finally block below, but it skips the notification
                // and Rebuild after it.
                return;
            }
            // Reading runs on the thread pool. ConfigureAwait(true) brings the rest back to the
            // captured context, so cards and Sections are built there.
            IReadOnlyList<HealthChart> charts = await Task.Run(() => _provider.GetChartsAsync(CancellationToken.None)).ConfigureAwait(true);
            // Charts without days are dropped because the plot below reads Days[0] and Days[^1],
            // which need at least one day.
            foreach (HealthChart chart in charts.Where(chart => chart.Days.Count > 0))
            {
                HealthChartCardViewModel card = new(chart, _metric, Open);
                // The whole series is drawn once, here, and kept: scrolling through must not mean
                // redrawing the same history with every card that comes back.
                card.Show(HealthChartPlotter.Plot(
                    chart,
                    chart.Days[0],
                    chart.Days[^1],
                    HealthChartPlotter.PeriodFor(chart.Days[0], chart.Days[^1]),
                    _metric));
                _cards.Add(card);
            }
            // Empty here means every chart came back with no days, not that the probe failed.
            IsEmpty = _cards.Count == 0;
            if (IsEmpty)
            {
                return;
            }
            // GroupBy keeps the order in which keys first appear, so sections and parts follow the
            // provider's chart order.
            Sections.AddRange(_cards
                .GroupBy(card => card.Chart.Group)
                .Select(group => new HealthChartSectionViewModel(
                    group.Key,
                    [.. group
                        .GroupBy(card => card.Chart.Part)
                        .Select(part => new HealthChartPartViewModel(part.Key, [.. part]))])));
        }
        catch (BackupException exception)
        {
            Failure = exception.Message;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warning(exception, "The Health charts could not be read.");
            Failure = "Valdetec couldn't read this category from this backup. Everything else in the backup is still available.";
        }
        finally
        {
            // This runs on every exit, including the early returns and both catches.
            IsLoading = false;
        }
        // ShowsCharts reads _cards.Count, which raises no change of its own, so it is raised here
        // once the cards exist.
        OnPropertyChanged(nameof(ShowsCharts));
        Rebuild();
    }

    private void Rebuild()
    {
        // Before a load, or after an empty one, searching changes nothing and Summary stays empty.
        if (_cards.Count == 0)
        {
            return;
        }
        string search = SearchTerm.Trim();
        int shown = 0;
        foreach (HealthChartSectionViewModel section in Sections)
        {
            int sectionShown = 0;
            foreach (HealthChartPartViewModel sectionPart in section.Parts)
            {
                // An empty search matches every card. A part whose name matches shows all its
                // cards, so "sleep" keeps every card under a part titled "Sleep" even if a card's
                // title lacks the word.
                bool partNameMatches = search.Length > 0 && sectionPart.Title?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true;
                int partShown = 0;
                foreach (HealthChartCardViewModel card in sectionPart.Cards)
                {
                    card.IsShown = search.Length == 0
                        || partNameMatches
                        || card.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase);
                    if (card.IsShown)
                    {
                        partShown++;
                    }
                }
                sectionPart.IsShown = partShown > 0;
                sectionPart.ShownCount = partShown;
                // The count is formatted in the current culture, so 1234 shows as "1,234" in
                // en-US.
                sectionPart.Count = partShown.ToString("N0", CultureInfo.CurrentCulture);
                sectionShown += partShown;
            }
            section.IsShown = sectionShown > 0;
            section.Count = sectionShown.ToString("N0", CultureInfo.CurrentCulture);
            shown += sectionShown;
        }
        HasCharts = shown > 0;
        // This gives "1 kind of data", or "3 kinds of data" for three.
        Summary = string.Create(
            CultureInfo.CurrentCulture,
            $"{shown:N0} {(shown == 1 ? "kind of data" : "kinds of data")}");
        // The export's can-execute reads HasCharts, so the command must be told whenever a search
        // changes it.
        ExportGraphsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>A bulk export needs somewhere to put everything.</summary>
    private bool CanExportGraphs => _services is not null && HasCharts;

    /// <summary>
    /// Every chart the search shows, as a picture with a spreadsheet of its numbers beside it, in a
    /// folder of their own under the folder picked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportGraphs))]
    private async Task ExportGraphsAsync()
    {
        if (_services is null || await (PickGraphsFolder ?? _services.PickFolder)().ConfigureAwait(true) is not { } parent)
        {
            return;
        }

        using OperationHandle? operation = _services.TryStartOperation("Saving the Health charts", parent);
        if (operation is null)
        {
            return;
        }

        HealthChartCardViewModel[] cards = [.. Shown.Where(card => card.Model is not null)];
        string folder = UniqueFolder(parent, ExportFolderName);
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            Directory.CreateDirectory(folder);
            for (int index = 0; index < cards.Length; index++)
            {
                HealthChartCardViewModel card = cards[index];
                string name = FileName(PictureName(card.Title, card.Chart.Days[0], card.Chart.Days[^1]), folder, used);
                await WriteAsync(card.Model!, card.Headline, card.Caption, card.Detail, card.Look.Color,
                    Path.Combine(folder, name + ".png"), Path.Combine(folder, name + ".csv"), operation.CancellationToken).ConfigureAwait(true);
                operation.Report((index + 1) / (double)cards.Length, card.Title);
            }

            operation.Complete($"Saved {SizeFormat.Count(cards.Length, "chart")}.");
            _services.ShowToast($"Saved {SizeFormat.Count(cards.Length, "chart")} to {folder}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Saving stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The charts could not be saved there.", false);
        }
    }

    /// <summary>The same picture and table a completed report gives its graphs, for one chart on its own.</summary>
    private async Task SaveOneAsync(HealthChartDetailViewModel chart)
    {
        // Nothing happens without services, or when the detail holds no ChartModel, including a
        // null one.
        if (_services is null || chart.Model is not ChartModel model)
        {
            return;
        }
        string suggestion = PictureName(chart.Title, chart.ShownFrom, chart.ShownTo);
        string? path;
        if (PickPictureFile is not null)
        {
            // The person names the file and watches it saved where they picked.
            path = await PickPictureFile(suggestion + ".png").ConfigureAwait(true);
            // A picker may return a name without its extension: "Steps" becomes "Steps.png", while
            // "Steps.PNG" is kept as is.
            if (path is not null && !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                path += ".png";
            }
        }
        else
        {
            string? folder = await _services.PickFolder().ConfigureAwait(true);
            // With no picture picker, the name is made unique against files already in the chosen
            // folder, for example "Steps (2).png".
            path = folder is null ? null : Path.Combine(folder, FileName(suggestion, folder, null) + ".png");
        }
        if (path is null)
        {
            return;
        }
        try
        {
            // tablePath is null, so only the picture is written.
            await WriteAsync(model, chart.Headline, chart.Caption, chart.Detail, chart.Look.Color, path, null, CancellationToken.None)
                .ConfigureAwait(true);
            _services.ShowToast($"Saved {Path.GetFileName(path)} to {Path.GetDirectoryName(path)}.", true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission failures become a toast; anything else propagates.
            _services.ShowToast("The picture could not be saved there.", false);
        }
    }

    /// <summary>And its numbers, the one dataset the chart shows, on their own.</summary>
    private async Task SaveNumbersAsync(HealthChartDetailViewModel chart)
    {
        if (_services is null || chart.Model is not ChartModel model)
        {
            return;
        }
        string? path = await _services.PickSaveFileAsync(new("Save the chart's numbers", PictureName(chart.Title, chart.ShownFrom, chart.ShownTo), ".csv", "CSV spreadsheet")).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }
        try
        {
            (IReadOnlyList<string> header, IReadOnlyList<IReadOnlyList<string>> rows) = HealthChartPlotter.Table(model);
            await Task.Run(() => SaveAs.WriteAsync(path, fresh => CsvWriter.WriteAsync(fresh, header, rows, CancellationToken.None))).ConfigureAwait(true);
            _services.ShowToast($"Saved {SizeFormat.Count(rows.Count, "row")} to {path}.", true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _services.ShowToast("The numbers could not be saved there.", false);
        }
    }

    private static async Task WriteAsync(ChartModel model, string? headline, string? caption, string? detail, Avalonia.Media.Color accent, string picturePath, string? tablePath, CancellationToken cancellationToken)
    {
        // An empty unit adds nothing; "hr" becomes ", in hours", and any other unit, such as "kg",
        // becomes ", in kg".
        string unit = model.Unit switch { "" => string.Empty, "hr" => ", in hours", "min" => ", in minutes", _ => ", in " + model.Unit };
        // The picture is rendered here, on the calling thread, before any file is written. Trim
        // drops the stray space when headline or caption is null.
        byte[] picture = ChartImage.Png(
            model,
            (headline + " " + caption).Trim(),
            detail + " · " + "shown " + HealthChartPlotter.Name(model.Period) + unit,
            accent);
        await Task.Run(async () =>
        {
            // The picture is written before the table, so a failing table write leaves the picture
            // in place.
            await File.WriteAllBytesAsync(picturePath, picture, cancellationToken).ConfigureAwait(false);
            if (tablePath is not null)
            {
                (IReadOnlyList<string> header, IReadOnlyList<IReadOnlyList<string>> rows) = HealthChartPlotter.Table(model);
                await CsvWriter.WriteAsync(tablePath, header, rows, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// A chart's title made fit to be a file name: a colon becomes a dash, and any character a file name
    /// cannot hold becomes "-".
    /// </summary>
    private static string ReadableName(string title)
    {
        // ": " is replaced before the character mapping. Otherwise "Heart: Rate" would come out as
        // "Heart- Rate" instead of "Heart - Rate". The invalid characters come from the running
        // platform.
        string cleaned = string.Concat(title.Replace(": ", " - ", StringComparison.Ordinal)
            .Select(character => Array.IndexOf(Path.GetInvalidFileNameChars(), character) >= 0 ? '-' : character)).Trim();
        return WindowsNames.SanitizeSegment(cleaned, out _);
    }

    /// <summary>
    /// The chart's file name, naming the span it shows.
    /// </summary>
    internal static string PictureName(string title, DateOnly from, DateOnly to) => SaveNames.Covering(ReadableName(title), from, to);

    /// <summary>
    /// A file name that does not collide with one already written this export, or a previous one — Windows
    /// file systems are case-insensitive, so "Steps" and "steps" are the same file there.
    /// </summary>
    private static string FileName(string stem, string folder, HashSet<string>? used)
    {
        var candidate = stem;
        var copy = 2;
        // With used null, only files already on disk are checked. For example, "Steps" taken leads
        // to "Steps (2)", then "Steps (3)".
        while (used?.Contains(candidate) == true || File.Exists(Path.Combine(folder, candidate + ".png")))
        {
            candidate = string.Create(CultureInfo.InvariantCulture, $"{stem} ({copy})");
            copy++;
        }
        used?.Add(candidate);
        return candidate;
    }

    /// <summary>The export's own folder, named out of its way when one from before is there.</summary>
    private static string UniqueFolder(string parent, string name)
    {
        var candidate = Path.Combine(parent, name);
        var copy = 2;
        // A plain file with the folder's name also counts as taken, so the next name tried is
        // "Health graphs (2)".
        while (Directory.Exists(candidate) || File.Exists(candidate))
        {
            candidate = Path.Combine(parent, string.Create(CultureInfo.InvariantCulture, $"{name} ({copy})"));
            copy++;
        }
        return candidate;
    }
}
