using Valdetec.Core;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Presents the backup's Health store, per day and as daily charts.</summary>
public static class HealthPage
{
    /// <summary>The page's heading, and what the sidebar entry for it calls it.</summary>
    public const string Title = "Health";

    /// <summary>Builds the Health page for the category's view of this backup.</summary>
    public static HealthPageViewModel Create(
        BackupSession session,
        SessionNavItemViewModel item,
        SessionServices services)
    {
        // Only the session is checked here; item and services are passed on as given.
        ArgumentNullException.ThrowIfNull(session);

        // The region is read once, at build time. The table, the charts and the export all share
        // it, so a region change while the page is open is not picked up.
        bool metric = System.Globalization.RegionInfo.CurrentRegion.IsMetric;
        // Null when the backup has no Health category. The page is still built; its loads then
        // return nothing and there is no export.
        var provider = session.Categories.Find<IHealthProvider>();
        var table = CreateTable(session, item, services, metric);
        var charts = new HealthChartsViewModel(provider, services, metric);
        var records = HealthRecordsPage.Create(session, services);
        return new HealthPageViewModel(table, charts, records);
    }

    /// <summary>Builds the day-per-row table of the page's views.</summary>
    private static RecordsPageViewModel CreateTable(
        BackupSession session,
        SessionNavItemViewModel item,
        SessionServices services,
        bool metric)
    {
        var provider = session.Categories.Find<IHealthProvider>();

        // The distance and the energy columns take the unit of the region, and the table is
        // built before the load has read the backup, so the units are known at build time.
        var distance = HealthDataTypes.Find(HealthDataTypes.DistanceWalkingRunning).UnitFor(metric);
        var energy = HealthDataTypes.Find(HealthDataTypes.ActiveEnergyBurned).UnitFor(metric);

        // Replaced wholesale by the load. The sort keys and the detail capture this variable
        // rather than a list, so they always read the latest load; before a load they index an
        // empty list.
        IReadOnlyList<HealthDay> days = [];

        // The table's own sidebar entry, with the Health category behind it.
        var navItem = new SessionNavItemViewModel(item.Title, item.Icon, provider);

        // A missing sample stays null so the cell shows a dash. A present one is converted to the
        // region's unit, the same unit the column heading names.
        double? distanceOf(HealthDay day) =>
            day.DistanceMeters is { } meters ? distance.Convert(meters) : null;

        double? energyOf(double? kilocalories) =>
            kilocalories is { } amount ? energy.Convert(amount) : null;

        // The index is a row index. It lines up with days only because the load builds the rows
        // from days in the same order.
        RecordsSortKey byNumber(Func<HealthDay, double?> value) =>
            RecordsSortKey.Number(index => value(days[index]));

        var columns = new[]
        {
            new RecordsColumn(
                "Date",
                120,
                true,
                true,
                RecordsSortKey.Date(index => Noon(days[index].Date))),
            new RecordsColumn(
                "Steps",
                96,
                true,
                true,
                byNumber(static day => day.Steps)),
            new RecordsColumn(
                $"Distance ({distance.Unit})",
                120,
                true,
                true,
                byNumber(distanceOf)),
            new RecordsColumn(
                "Flights climbed",
                120,
                true,
                true,
                byNumber(static day => day.FlightsClimbed)),
            new RecordsColumn(
                $"Active energy ({energy.Unit})",
                150,
                true,
                true,
                byNumber(day => energyOf(day.ActiveEnergyKilocalories))),
            new RecordsColumn(
                $"Resting energy ({energy.Unit})",
                150,
                true,
                true,
                byNumber(day => energyOf(day.RestingEnergyKilocalories))),
            new RecordsColumn(
                "Exercise minutes",
                130,
                true,
                true,
                byNumber(static day => day.ExerciseMinutes)),
            new RecordsColumn(
                "Stand hours",
                110,
                true,
                true,
                byNumber(static day => day.StandHours)),
            new RecordsColumn(
                "Sleep (hours)",
                120,
                true,
                true,
                byNumber(static day => day.SleepHours)),
            new RecordsColumn(
                "Resting heart rate",
                140,
                true,
                true,
                byNumber(static day => day.RestingHeartRate)),
        };

        var empty =
            "This backup's Health store has no daily activity to show. "
            + "An iPhone includes Health data only in an encrypted backup.";

        // Exports the backup's Health quantities into a folder.
        var extra = provider is null
            ? null
            : new RecordsExtraExport("Export all Health data…", async (folder, progress, cancellationToken) =>
            {
                try
                {
                    // Each core step is turned into the bar's fraction and stage by ExportStep.
                    var reported = new DirectProgress<HealthExportProgress>(
                        step => progress.Report(ExportStep(step)));
                    var result = await provider
                        .ExportAsync(folder, new HealthExportOptions(metric), reported, cancellationToken)
                        .ConfigureAwait(false);
                    // The count reads as the sample total, named "health record".
                    return new RecordsExtraExportResult(
                        result.Folder,
                        result.Samples,
                        "health record");
                }
                catch (BackupException ex)
                {
                    // The core's failure is passed on as an IOException, with the original kept as
                    // the inner exception.
                    throw new IOException(ex.Message, ex);
                }
            });

        async Task<IReadOnlyList<IReadOnlyList<string>>> load(CancellationToken cancellationToken)
        {
            // With no Health category, days stays empty and the table shows the empty message.
            if (provider is null)
            {
                return [];
            }

            var overview = await provider.GetOverviewAsync(cancellationToken).ConfigureAwait(false);
            var newestFirst = new List<HealthDay>();
            // The overview's days are reversed so the newest day is the first row.
            newestFirst.AddRange(overview.Days.Reverse());
            // Assigned before the rows are returned, so sort keys and the detail see the same
            // order as the rows.
            days = newestFirst;

            var rows = new List<IReadOnlyList<string>>();
            rows.AddRange(days.Select(day =>
                (IReadOnlyList<string>)
                [
                    day.Date.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
                    Whole(day.Steps),
                    Decimal(distanceOf(day)),
                    Whole(day.FlightsClimbed),
                    Whole(energyOf(day.ActiveEnergyKilocalories)),
                    Whole(energyOf(day.RestingEnergyKilocalories)),
                    Whole(day.ExerciseMinutes),
                    Whole(day.StandHours),
                    Decimal(day.SleepHours),
                    Whole(day.RestingHeartRate),
                ]));
            return rows;
        }

        return new RecordsPageViewModel(
            Title,
            singular: "day",
            title: "Health daily totals",
            columns: columns,
            provider: provider,
            item: navItem,
            services: services,
            loader: load,
            extraExport: extra,
            // Each day's detail is noon of that day.
            date: index => Noon(days[index].Date),
            empty: empty);
    }

    /// <summary>Reports one exporting step to the progress bar.</summary>
    /// <remarks>
    /// The fraction is the share of the work done, held below 1; with no total known it is left out.
    /// </remarks>
    internal static OperationProgress ExportStep(HealthExportProgress step)
    {
        ArgumentNullException.ThrowIfNull(step);

        // For example, Done 50 of Total 200 gives 0.25, and Done 200 of 200 gives 0.99. A Total of
        // 0 or less gives no fraction rather than dividing by zero.
        return new OperationProgress(
            step.Total > 0 ? Math.Clamp((double)step.Done / step.Total, 0, 0.99) : null,
            step.Stage);
    }

    /// <summary>The day as a moment, for the page's dates and the detail it opens.</summary>
    private static DateTimeOffset Noon(DateOnly date) =>
        new(date.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Local));

    /// <summary>A whole number as the page writes it, or a dash when the backup had no such sample.</summary>
    private static string Whole(double? value) =>
        value is { } amount && double.IsFinite(amount)
            ? Math.Round(amount).ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            : "—";

    /// <summary>A figure to two decimal places, or a dash when the backup had no such sample.</summary>
    private static string Decimal(double? value) =>
        value is { } amount && double.IsFinite(amount)
            ? amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
            : "—";
}
