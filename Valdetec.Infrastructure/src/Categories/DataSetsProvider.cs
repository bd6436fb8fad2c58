using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Infrastructure.DataSets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The "More data" pages: every data set the readers in DataSets know, from Apple's own apps,
/// other makers' apps and the backup's files, read and saved one set at a time.
/// </summary>
public sealed class DataSetsProvider : IDataSetsProvider
{
    private readonly ILogger _logger;

    public DataSetsProvider(SessionDatabases databases, IBackupCatalog catalog, IBackupFileSystem files, InstalledAppCatalog? apps = null, ILogger? logger = null)
    {
        var source = new DataSetSource(databases, catalog, files, apps);
        _logger = logger ?? NullLogger.Instance;
        // The order here sets the page order, which set ProbeAsync answers for first, and which
        // set's reason stands when none is present.
        DataSets =
        [
            .. AppleAppDataSets.Create(source),
            .. MapsDataSets.Create(source),
            WalletPasses.Create(source),
            .. OtherAppDataSets.Create(source),
            .. FileDataSets.Create(source),
        ];
    }

    public CategoryId Id => CategoryId.MoreData;

    public IReadOnlyList<IDataSet> DataSets { get; }

    /// <summary>Present when any data set is; otherwise the first set's own answer.</summary>
    public async Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        // Probing stops at the first available set, and later sets are not probed.
        CategoryPresence? first = null;
        foreach (var dataSet in DataSets)
        {
            var presence = await dataSet.ProbeAsync(cancellationToken).ConfigureAwait(false);
            if (presence.Availability == CategoryAvailability.Available)
                return presence;
            first ??= presence;
        }

        // An empty set list reports NotInBackup.
        return first ?? new CategoryPresence(CategoryAvailability.NotInBackup, "This backup holds none of the data Valdetec reads here.");
    }

    /// <summary>How many data sets this backup holds.</summary>
    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        long present = 0;
        foreach (var dataSet in DataSets)
        {
            // Every set is probed again here. The summary counts sets present, not rows.
            if ((await dataSet.ProbeAsync(cancellationToken).ConfigureAwait(false)).Availability == CategoryAvailability.Available)
                present++;
        }

        return new CategorySummary(present, "kind of data");
    }

    public Task<DataSetTable> GetAsync(IDataSet dataSet, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dataSet);
        return dataSet.ReadAsync(cancellationToken);
    }

    /// <summary>
    /// Writes each set the backup holds as CSV and JSON with its documents, then an index page of
    /// what was saved and what was not and why.
    /// </summary>
    public async Task<DataSetExportResult> ExportAsync(IReadOnlyList<IDataSet> dataSets, string folder,
        IProgress<DataSetExportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dataSets);
        ArgumentException.ThrowIfNullOrEmpty(folder);
        // The folder exists before the loop, so the index page is written even when every set is
        // skipped.
        Directory.CreateDirectory(folder);

        var written = new List<(DataSetInfo Info, long Count, DataSetExporter.Written Written)>();
        var skipped = new List<(string Kind, string Reason)>();
        long rows = 0;
        for (var index = 0; index < dataSets.Count; index++)
        {
            // Cancellation between sets throws before the index is written.
            cancellationToken.ThrowIfCancellationRequested();
            var dataSet = dataSets[index];
            // The index is the number of sets finished. The last report, with an empty title,
            // reaches Count of Count.
            progress?.Report(new DataSetExportProgress(dataSet.Info.Title, index, dataSets.Count));
            try
            {
                var presence = await dataSet.ProbeAsync(cancellationToken).ConfigureAwait(false);
                if (presence.Availability != CategoryAvailability.Available)
                {
                    skipped.Add((dataSet.Info.Title, presence.Reason ?? "Not in this backup."));
                    continue;
                }

                var table = await dataSet.ReadAsync(cancellationToken).ConfigureAwait(false);
                if (table.Rows.Count == 0)
                {
                    skipped.Add((dataSet.Info.Title, table.Note ?? "Nothing to save."));
                    continue;
                }

                written.Add((dataSet.Info, table.Rows.Count, await DataSetExporter.WriteAsync(dataSet.Info, table, folder, cancellationToken).ConfigureAwait(false)));
                // Rows are counted only for sets actually written.
                rows += table.Rows.Count;
            }
            catch (BackupException exception)
            {
                _logger.LogWarning(exception, "A data set could not be saved.");
                skipped.Add((dataSet.Info.Title, exception.Message));
            }
        }

        progress?.Report(new DataSetExportProgress(string.Empty, dataSets.Count, dataSets.Count));
        await DataSetExporter.WriteIndexAsync(folder, "More data from this backup", written, skipped, cancellationToken).ConfigureAwait(false);
        return new DataSetExportResult(folder, written.Count, rows, skipped.Select(item => item.Kind + ": " + item.Reason).ToArray());
    }
}
