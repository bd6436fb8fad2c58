using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Controls;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One page visit reduced to what the web history overview reads: the site it went to and the hour of the
/// day, in the local time zone.
/// </summary>
public readonly record struct WebVisit(string? Site, int? Hour)
{
    /// <summary>The visit of a plain web-page row, or null for any other row.</summary>
    public static WebVisit? From(SafariBookmark record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (record.Kind != SafariRecordKind.History)
        {
            return null;
        }

        string? site = Uri.TryCreate(record.Url, UriKind.Absolute, out Uri? uri)
                       && (uri.Scheme == "http" || uri.Scheme == "https")
                       && uri.Host.Length > 0
            ? uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host
            : null;
        // No visit time leaves the hour null, and that visit is left out of the day chart.
        int? hour = record.VisitedAt?.ToLocalTime().Hour;
        return new WebVisit(site, hour);
    }
}

/// <summary>One of the most-visited sites, with its bar.</summary>
public sealed record WebSiteBar(string Site, int Visits, IReadOnlyList<ShareSegment> Bar)
{
    /// <summary>The count as text: the bar itself is too narrow to print it.</summary>
    public string VisitsText => SizeFormat.Count(Visits);

    /// <summary>The site with its count.</summary>
    public string Tip => $"{Site}: {SizeFormat.Count(Visits, "visit")}";
}

/// <summary>One hour's column of the day chart.</summary>
public sealed record WebHourBar(int Hour, int Visits, double Height, IBrush Fill)
{
    /// <summary>Hour 0 through 23 written the way this machine writes a clock time.</summary>
    internal static string HourName(int hour) =>
        new DateTime(2000, 1, 1, hour, 0, 0, DateTimeKind.Unspecified).ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The hour with its count, for a column too narrow to print it.</summary>
    public string Tip => $"{HourName(Hour)}: {SizeFormat.Count(Visits, "visit")}";
}

/// <summary>
/// The web history overview: the most-visited sites and the hours of the day of the visits among the rows.
/// </summary>
public sealed partial class WebHistoryOverviewViewModel : ViewModelBase
{
    /// <summary> The number of most-visited sites drawn. </summary>
    private const int SitesShown = 5;

    /// <summary> The day chart's tallest column at its busiest hour. </summary>
    private const double TallestHour = 40;

    private readonly Func<int, WebVisit?> _visit;

    /// <summary>Whether the panel is open.</summary>
    [ObservableProperty]
    public partial bool IsExpanded { get; set; } = true;

    /// <summary>Whether any row is a web visit, to choose between this and the empty line under the heading.</summary>
    [ObservableProperty]
    public partial bool HasVisits { get; private set; }

    /// <summary> The number of visits and sites, with the busiest hour. </summary>
    [ObservableProperty]
    public partial string Summary { get; private set; } = string.Empty;

    /// <summary> The busiest sites, each with its bar. </summary>
    [ObservableProperty]
    public partial IReadOnlyList<WebSiteBar> TopSites { get; private set; } = [];

    /// <summary>The day's columns, scaled so that the busiest hour is the tallest.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<WebHourBar> Hours { get; private set; } = [];

    /// <summary>The only hours shown by number: the rest would crowd the axis without saying more.</summary>
    public IReadOnlyList<string> HourMarks { get; }

    /// <summary>What every site's and every hour's column shares; the Web category's own colour for all of them.</summary>
    public IBrush BarFill { get; }

    /// <summary>
    /// Builds the overview; <paramref name="visit"/> gives a row's visit by its index, or null for a row
    /// that is no web visit.
    /// </summary>
    public WebHistoryOverviewViewModel(Func<int, WebVisit?> visit)
    {
        ArgumentNullException.ThrowIfNull(visit);
        _visit = visit;
        BarFill = CategoryPalette.For(CategoryId.Browsers).Fill;
        HourMarks = [.. new[] { 0, 6, 12, 18 }.Select(WebHourBar.HourName)];
    }

    /// <summary>Re-reads the given rows' visits.</summary>
    internal void Update(IReadOnlyList<RecordsRowViewModel> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Hosts differing only in case count as one site, keyed by whichever spelling came first.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var hours = new int[24];
        int visited = 0;
        foreach (RecordsRowViewModel row in rows)
        {
            if (_visit(row.Index) is not { } visit)
            {
                continue;
            }

            // Every visit counts here, even one without a site or hour, so this total can exceed
            // the sum of the site counts.
            visited++;
            if (visit.Site is not null)
            {
                counts[visit.Site] = counts.GetValueOrDefault(visit.Site) + 1;
            }

            // The range check keeps the array index within the 24 hours.
            if (visit.Hour is { } hour && hour is >= 0 and < 24)
            {
                hours[hour]++;
            }
        }

        HasVisits = visited > 0;
        if (!HasVisits)
        {
            TopSites = [];
            Hours = [];
            Summary = string.Empty;
            return;
        }

        // Ties are broken by name, so equal counts keep the same order from one update to the
        // next.
        KeyValuePair<string, int>[] top = [.. counts.OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Take(SitesShown)];
        // Bars are shares of the leader: with 12 and 8 visits, 1.0 and about 0.67. The fallback of
        // 1 only avoids dividing by zero when no visit had a site.
        int most = top.Length > 0 ? top[0].Value : 1;
        TopSites = [.. top.Select(pair => new WebSiteBar(pair.Key, pair.Value,
            [new ShareSegment((double)pair.Value / most, BarFill, pair.Key)]))];

        int busiest = hours.Max();
        // Any hour with a visit is at least 2 tall, so it stays visible. With 50 at the busiest
        // hour, 1 visit gives 0.8, raised to 2.
        Hours = [.. hours.Select((count, hour) => new WebHourBar(hour, count,
            busiest == 0 || count == 0 ? 0 : Math.Max(2, count * TallestHour / busiest), BarFill))];

        string text = SizeFormat.Count(visited, "visit") + " to " + SizeFormat.Count(counts.Count, "site");
        // On a tie, IndexOf names the earliest busiest hour. A busiest count of 0 means no visit
        // had a time.
        Summary = busiest == 0
            ? text
            : $"{text} · busiest at {WebHourBar.HourName(Array.IndexOf(hours, busiest))}";
    }
}
