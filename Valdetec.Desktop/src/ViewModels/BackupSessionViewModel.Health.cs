/*
 * Exports the Health section of a session and opens a single health record on the Health page.
 * ExportHealthAsync checks each selected Health option in turn and reports progress at fixed
 * fractions of the bar. For each piece it actually writes, it adds a table-of-contents entry to
 * parts, and for the full record export it also adds a summary sentence to lines.
 * ShowHealthRecordAsync opens the Health category on its records, orders the provider's records
 * newest first and reveals the row at the requested record's position. Both methods return quietly
 * when the Health page or the provider is not available.
 */
using System.Globalization;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class BackupSessionViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Passed as the page size in HealthExportOptions for the full record export.
    /// </summary>
    private const int RecordsPageSize = 40_000;

    /// <summary>Writes the Health section of the one-click export: every record, the charts, the daily totals and the providers' records.</summary>
    private static async Task ExportHealthAsync(
        SessionPageViewModel page,
        ExportAllRequest request,
        Func<IHealthProvider?> healthProvider,
        IProgress<OperationProgress> progress,
        string folder,
        string data,
        string days,
        string records,
        List<(string Title, string Path, string Description)> parts,
        List<string> lines,
        CancellationToken cancellationToken)
    {
        // Any other page type writes nothing, adds nothing to parts and raises no error.
        if (page is not HealthPageViewModel health)
        {
            return;
        }

        if (request.Has(ExportSectionId.Health, "health-data") && healthProvider() is { } provider)
        {
            progress.Report(new OperationProgress(0.05, null, "Every Health record…", 0, 0, 0, 0, false));
            Directory.CreateDirectory(data);
            // Maps the provider's progress into the 0.05–0.65 band of the overall bar: 30 of 100
            // done gives 0.05 + 0.6 × 0.3 = 0.23. A total of zero or less reports a null fraction.
            var written = new DirectProgress<HealthExportProgress>(step => progress.Report(new OperationProgress(
                step.Total <= 0 ? default(double?) : 0.05 + 0.6 * step.Done / step.Total,
                null,
                step.Stage,
                0,
                0,
                0,
                0,
                false)));
            // The export runs on a thread-pool thread, and ConfigureAwait(true) resumes on the
            // caller's context before parts and lines are changed.
            var result = await Task.Run(
                () => provider.ExportAsync(
                    data,
                    new HealthExportOptions(RegionInfo.CurrentRegion.IsMetric, null, RecordsPageSize),
                    written,
                    cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // Makes the result folder relative to the export folder and uses forward slashes, so
            // the entry reads as a folder path ending in "/".
            var relative = Path.GetRelativePath(folder, result.Folder).Replace('\\', '/');
            parts.Add(("Every Health record", relative + "/", "Apple's own export format (export.xml), and a spreadsheet for each kind of data"));
            lines.Add(SizeFormat.Count(result.Samples, "Health record") + " of " + SizeFormat.Count(result.Types, "kind") + ", in Apple's own export format and as spreadsheets.");
        }

        if (request.Has(ExportSectionId.Health, "health-charts"))
        {
            progress.Report(new OperationProgress(0.7, null, "Charts…", 0, 0, 0, 0, false));
            await health.Charts.EnsureLoadedAsync().ConfigureAwait(true);
            await RunAsync(health.Charts.ExportGraphsCommand, null).ConfigureAwait(true);
            var graphs = Path.Combine(folder, "Health graphs");
            // The Charts entry is added only when the graphs command has created the "Health
            // graphs" folder; otherwise it is skipped without notice.
            if (Directory.Exists(graphs))
            {
                await WriteChartsPageAsync(graphs, cancellationToken).ConfigureAwait(true);
                parts.Add(("Charts", "Health graphs/index.html", "Every chart as a picture, with a spreadsheet of its numbers"));
            }
        }

        if (request.Has(ExportSectionId.Health, "health-days"))
        {
            progress.Report(new OperationProgress(0.85, null, "Daily totals…", 0, 0, 0, 0, false));
            Directory.CreateDirectory(days);
            await health.Table.EnsureLoadedAsync().ConfigureAwait(true);
            await SaveRecordsHereAsync(health.Table, days, cancellationToken).ConfigureAwait(true);
            parts.Add(("Daily totals", "Daily totals/index.html", "Steps, distance, energy and sleep for each day"));
        }

        if (request.Has(ExportSectionId.Health, "health-records"))
        {
            progress.Report(new OperationProgress(0.95, null, "Records from health providers…", 0, 0, 0, 0, false));
            await health.Records.EnsureLoadedAsync().ConfigureAwait(true);
            // When the provider has no records, no folder is created and no entry is added.
            if (health.Records.Rows.Count > 0)
            {
                Directory.CreateDirectory(records);
                await SaveRecordsHereAsync(health.Records, records, cancellationToken).ConfigureAwait(true);
                parts.Add(("Lab results and medications", "Health records/index.html", "Records health providers sent to the Health app"));
            }
        }
    }

    /// <summary>Opens the Health page on its records and reveals the given one.</summary>
    public async Task ShowHealthRecordAsync(HealthRecord record)
    {
        // Stops without changing anything if the Health page cannot be shown or the session has no
        // health provider.
        if (await ShowCategoryAsync(CategoryId.Health).ConfigureAwait(true) is not HealthPageViewModel health
            || Session.Categories.Find<IHealthProvider>() is not { } provider)
        {
            return;
        }

        health.ShowRecords();
        var all = await CatalogTask.Run(provider.GetRecordsAsync, _work.CancellationToken).ConfigureAwait(true);
        var position = 0;
        // Records are ordered newest first, with undated ones last through MinValue. Position
        // counts records in this order and is compared with row.Index, so both must use the same
        // ordering. If the record is never found, nothing is revealed.
        foreach (var item in all.OrderByDescending(item => HealthRecordsPage.When(item) ?? DateTimeOffset.MinValue))
        {
            // A record matches when it is the same instance or compares equal.
            if (ReferenceEquals(item, record) || item == record)
            {
                await health.Records.RevealAsync(row => row.Index == position).ConfigureAwait(true);
                return;
            }

            position++;
        }
    }
}
