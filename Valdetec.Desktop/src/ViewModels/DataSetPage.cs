/*
 * Builds the records page for one whole-file dataset and saves or extracts the rows chosen on it.
 * Create lays out the columns from the dataset's declared columns and gives the page a loader; the
 * table that loader fetches goes into a captured variable that the sort keys, date selector, row
 * links and selection action all read, so they see no rows before the first load and the newest
 * table after that. For chosen rows, the selection action either saves them through the table's
 * own selection export in SaveInOwnFormAsync, or finds their files in the backup catalog and hands
 * them to the extract callback.
 */
using System.IO;
using System.Linq;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>The category page of one whole-file dataset, laid out from what the provider reads out.</summary>
public static class DataSetPage
{
    public static RecordsPageViewModel Create(BackupSession session, IDataSetsProvider provider, IDataSet dataSet,
        SessionNavItemViewModel item, SessionServices? services, Func<IReadOnlyList<BackupEntry>, Task> extract)
    {
        // The services argument is left out of these checks because it may be null; in that case
        // the selection action does nothing.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(dataSet);
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(extract);

        var info = dataSet.Info;
        // Until the loader runs, the page reads from this empty table, and the date column stays
        // -1, which means no date column.
        var table = DataSetTable.Empty([], null);
        var dateColumn = -1;

        // The columns come from the dataset's declared columns, not from the loaded table. Each
        // sort key looks up its cell through Cell, so an index past the end of a row sorts as
        // null.
        var columns = dataSet.Columns
            .Select((column, index) =>
            {
                var sortKey = column.Kind switch
                {
                    DataSetValueKind.Date => RecordsSortKey.Date(row => Cell(row, index) as DateTimeOffset?),
                    DataSetValueKind.Text => RecordsSortKey.Text(row => Cell(row, index) as string),
                    _ => RecordsSortKey.Number(row => DataSetText.AsNumber(Cell(row, index))),
                };
                // This flag is set for every value kind except Text and Boolean.
                return new RecordsColumn(column.Header, column.Width,
                    column.Kind is not (DataSetValueKind.Text or DataSetValueKind.Boolean),
                    defaultVisible: column.VisibleByDefault,
                    sortKey: sortKey);
            })
            .ToArray();

        var page = new RecordsPageViewModel(
            label: info.Title,
            singular: info.Noun,
            title: info.Title,
            columns: columns,
            provider: new DataSetCategory(dataSet, provider),
            item: item,
            services: services,
            loader: async cancellationToken =>
            {
                // The loaded table replaces the captured one, so the sort keys, dates, links and
                // selection read from it after this point.
                table = await provider.GetAsync(dataSet, cancellationToken).ConfigureAwait(false);
                // Takes the first Date column of the loaded table, or -1 if it has none. For
                // columns of Text, Date and Date, the result is 1.
                var chosen = Enumerable.Range(0, table.Columns.Count).FirstOrDefault(
                    index => table.Columns[index].Kind == DataSetValueKind.Date, -1);
                dateColumn = chosen;
                var rows = new List<IReadOnlyList<string>>();
                rows.AddRange(table.Rows.Select(row =>
                {
                    var cells = new List<string>();
                    // A row with fewer cells than there are columns gets null for each missing
                    // cell, so every formatted row has one string per column.
                    cells.AddRange(table.Columns.Select((column, index) => DataSetText.ForScreen(
                        index < row.Count ? row[index] : null, column.Kind)));
                    return (IReadOnlyList<string>)cells;
                }));
                return rows;
            },
            extraExport: new RecordsExtraExport("Save in all formats…", async (saveAs, progress, cancellationToken) =>
            {
                try
                {
                    // The export covers the whole dataset, not only the rows that are selected.
                    var result = await provider.ExportAsync([dataSet], saveAs, cancellationToken: cancellationToken).ConfigureAwait(false);
                    return new RecordsExtraExportResult(result.Folder, result.Rows, info.Noun);
                }
                catch (BackupException cause)
                {
                    // A BackupException is thrown again as an IOException that keeps its message
                    // and has the original as its inner exception.
                    throw new IOException(cause.Message, cause);
                }
            }),
            selectionAction: info.SelectionLabel is { } selectionLabel
                ? new RecordsSelectionAction(selectionLabel,
                    async (selected, cancellationToken) =>
                    {
                        // If there are no services, the action does nothing and reports nothing.
                        if (services is null)
                        {
                            return null;
                        }
                        var chosen = selected.Select(row => row.Index).ToArray();
                        // When the table has its own selection export, the rows are saved through
                        // it and the catalog lookup below is skipped.
                        if (table.SelectionExport is { } export)
                        {
                            return await SaveInOwnFormAsync(services, info, export, chosen).ConfigureAwait(true);
                        }
                        var entries = new List<BackupEntry>(chosen.Length);
                        foreach (var row in chosen)
                        {
                            // A row is skipped when there is no file list, when its index is past
                            // the end of the list, or when it has no file.
                            if (table.Files is { } files && row < files.Count
                                && files[row] is { } file)
                            {
                                // A file that the catalog cannot find is left out silently here,
                                // and the message below counts it.
                                var entry = await session.Catalog.FindAsync(file.Domain, file.RelativePath,
                                    cancellationToken).ConfigureAwait(true);
                                if (entry is not null)
                                {
                                    entries.Add(entry);
                                }
                            }
                        }
                        if (entries.Count > 0)
                        {
                            await extract(entries).ConfigureAwait(true);
                        }
                        // Returns null when every chosen row was found. Otherwise it names the
                        // shortfall; for example, 5 chosen with 3 found reports a count of 2.
                        return entries.Count == chosen.Length
                            ? null
                            : SizeFormat.Count(chosen.Length - entries.Count, info.Noun)
                              + " of those chosen could not be found in the backup's file list.";
                    })
                : null,
            date: row => dateColumn < 0 ? null : Cell(row, dateColumn) as DateTimeOffset?,
            empty: info.Description + " This backup holds none.")
        {
            // Each row's link comes from the table's Links list by row index. A row past the end
            // of that list gets no link.
            RowLink = info.LinkLabel is { } linkLabel
                ? new RecordsRowLink(linkLabel, row => table.Links is { } links && row < links.Count
                    ? links[row]
                    : null)
                : null,
        };

        // Reads the current table on each call and returns null for a row or column that is out of
        // range.
        object? Cell(int row, int column) => row < table.Rows.Count && column < table.Rows[row].Count
            ? table.Rows[row][column]
            : null;

        return page;
    }

    /// <summary>Saves the chosen rows' entry in the form the app keeps them in, and reports what came of it the way an export does.</summary>
    /// <remarks>
    /// A single entry with a file name of its own goes through the save dialog; anything else is
    /// saved into a picked folder, which is opened afterwards.
    /// </remarks>
    private static async Task<string?> SaveInOwnFormAsync(SessionServices services, DataSetInfo info,
        DataSetSelectionExport export, int[] chosen)
    {
        // The save dialog is offered only for exactly one chosen row when the export can name that
        // row's file.
        var file = export.FileName is { } naming && chosen.Length == 1
            ? await services.PickSaveFileAsync(SaveFileRequest.ForFile("Save " + info.Noun, naming(chosen[0]))).ConfigureAwait(true)
            : null;
        // If the user cancels the dialog in that single-file case, the save stops and does not
        // fall back to picking a folder.
        if (file is null && chosen.Length == 1 && export.FileName is not null)
        {
            return null;
        }
        var destination = file ?? await services.PickFolder().ConfigureAwait(true);
        if (destination is null)
        {
            return null;
        }
        using var operation = services.TryStartOperation("Saving from " + info.Title, destination);
        // Declined when another extract or save of that folder is already running.
        if (operation is null)
        {
            return null;
        }

        try
        {
            // Progress is capped at 0.99, so only Complete reaches the end. For example, 5 of 5
            // gives 0.99, and a Total of 0 shows no fraction.
            var progress = new DirectProgress<DataSetExportProgress>(step =>
                operation.Report(new OperationProgress(
                    step.Total > 0 ? Math.Clamp((double)step.Done / step.Total, 0, 0.99) : null,
                    step.Title)));
            // With a chosen file the save goes through a staging folder; without one it goes
            // straight into the picked folder.
            var result = await Task.Run(() => file is null
                ? export.SaveAsync(chosen, destination, progress, operation.CancellationToken)
                : SaveAs.WriteThroughFolderAsync(file, staging => export.SaveAsync(chosen, staging, progress, operation.CancellationToken),
                    // A lone written file is taken as the saved file itself.
                    written => written.Files == 1
                        ? Directory.GetFiles(written.Folder).SingleOrDefault()
                        : null),
                operation.CancellationToken).ConfigureAwait(true);
            // The row count is the chosen rows minus the problems; for example, 4 chosen with 1
            // problem counts 3.
            var report = $"Saved {SizeFormat.Count(result.Files, "file")} from {SizeFormat.Count(chosen.Length - result.Problems.Count, info.Noun)}.";
            operation.Complete(report);
            // A folder save shows the report and opens the folder. A file save shows a toast
            // naming the file only when exactly one file was written.
            if (file is null)
            {
                services.ShowToast(report, true);
                await services.RevealInExplorer(destination).ConfigureAwait(true);
            }
            else if (result.Files == 1)
            {
                services.ShowToast($"Saved {Path.GetFileName(file)} to {Path.GetDirectoryName(file)}.", true);
            }
            // Returns null when nothing failed. Otherwise it gives the count and the first
            // problem.
            return result.Problems.Count == 0
                ? null
                : SizeFormat.Count(result.Problems.Count, info.Noun) + " could not be saved. The first: " + result.Problems[0];
        }
        catch (OperationCanceledException)
        {
            // A cancellation or an I/O failure is recorded on the operation, and the method then
            // returns null, so the page shows no message of its own.
            operation.ReportCancelled("Saving stopped.");
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
        {
            operation.Fail(cause.Message);
            services.ShowToast("Those could not be saved there.", false);
        }
        return null;
    }
}
