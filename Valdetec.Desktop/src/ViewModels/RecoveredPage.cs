using Valdetec.Core.Categories;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using System.Globalization;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Recovered folder: what a backup still holds of things iOS deleted.
///
/// The rows are whatever the Recovered provider found while it read the file, which the page reads on
/// every load and re-reads on the Reload command.
///
/// Every row here is already a document — a message's text, a call, a note, a browsing URL — so the
/// selection action exports the chosen rows as CSV.
/// </summary>
public static class RecoveredPage
{
    public const string Title = "Deleted items";

    /// <summary>The exported columns, in row order.</summary>
    private static readonly string[] ExportHeader = ["When", "Kind", "With", "Name", "Recovered text", "Details", "Completeness", "Found in"];

    public static RecordsPageViewModel Create(BackupSession session, SessionNavItemViewModel item, SessionServices? services)
    {
        ArgumentNullException.ThrowIfNull(session);

        var provider = session.Categories.Find<IRecoveredItemsProvider>();

        // Both the load and the export read this list. Each load replaces it, so a row index
        // always points into the list from the latest load.
        IReadOnlyList<RecoveredItem> records = [];

        // Handles the backup resolved to a device's own name, so a phone number or a local recipient id
        // reads as the conversation it was.
        HandleResolver? names = null;

        return new RecordsPageViewModel(
            Title,
            "deleted item",
            Title,
            [
                new RecordsColumn("When", 150, true, true, null),
                new RecordsColumn("Kind", 90, false, true, null),
                new RecordsColumn("With", 190, false, true, null),
                new RecordsColumn("Recovered text", 380, false, true, null),
                new RecordsColumn("Details", 150, false, true, null),
                new RecordsColumn("Completeness", 130, false, true, null),
                new RecordsColumn("Found in", 190, false, false, null),
            ],
            provider,
            item,
            services,
            async ct =>
            {
                if (provider is null)
                {
                    return [];
                }

                // Re-read on every Reload, not cached.
                records = await provider.ListAsync(ct).ConfigureAwait(false);

                // This stays null until the first load finishes. Until then, the display falls
                // back to the formatted raw id and the export leaves Name empty.
                names = await session.Names.GetAsync(ct).ConfigureAwait(false);

                // The cells must follow the order of the columns above, which is seven cells with
                // no separate Name.
                return records.Select(recovered => (IReadOnlyList<string>)
                [
                    recovered.When.HasValue ? SizeFormat.DateTime(recovered.When) : "—",
                    Kind(recovered.Kind),
                    With(recovered.Who, names),
                    recovered.Text,
                    recovered.Detail,
                    Completeness(recovered),
                    FoundIn(recovered.From),
                ]).ToList();
            },
            null,
            null,
            provider is null
                ? null
                : new RecordsSelectionAction("Save selected items…", async (selected, cancellationToken) =>
                {
                    if (services is null)
                    {
                        return null;
                    }

                    // Resuming on the captured context keeps the later calls to services on the
                    // context that opened the picker.
                    var path = await services.PickSaveFileAsync(SaveFileRequest.Csv("Save selected deleted items", services.Stamped("Selected deleted items"))).ConfigureAwait(true);
                    if (path is null)
                    {
                        return null;
                    }

                    // Indices come from rows built in the same order as records, so row N is
                    // records[N].
                    var chosen = selected.Select(row => records[row.Index]).ToArray();
                    // When no operation could be started, nothing is written.
                    using var operation = services.TryStartOperation("Exporting selected deleted items", path);
                    if (operation is null)
                    {
                        return null;
                    }

                    // The file is written on a worker thread. Stopping the operation cancels both
                    // the queued work and the writer.
                    try
                    {
                        // CsvWriter owns the BOM, the comma formula escaping and the atomic replace;
                        // only the row mapping differs.
                        await Task.Run(
                            () => SaveAs.WriteAsync(
                                path,
                                fresh => CsvWriter.WriteAsync(
                                    fresh,
                                    ExportHeader,
                                    chosen.Select(recovered => (IReadOnlyList<string>)
                                    [
                                        recovered.When?.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) ?? string.Empty,
                                        Kind(recovered.Kind),
                                        recovered.Who,
                                        names?.ResolveName(recovered.Who) ?? string.Empty,
                                        recovered.Text,
                                        recovered.Detail,
                                        Completeness(recovered),
                                        FoundIn(recovered.From),
                                    ]),
                                    operation.CancellationToken)),
                            operation.CancellationToken).ConfigureAwait(true);
                        operation.Complete($"Saved {SizeFormat.Count(chosen.Length, "deleted item")} to {Path.GetFileName(path)}.");
                        services.ShowToast($"Saved {SizeFormat.Count(chosen.Length, "deleted item")} to {path}.", true);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled export is reported as stopped, not as failed. Only I/O and
                        // access errors count as failures, and any other exception propagates.
                        operation.ReportCancelled("Export stopped.");
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        operation.Fail(ex.Message);
                        services.ShowToast("The selected items could not be saved there.", false);
                    }

                    return null;
                }),
            null,
            [
                new RecordsFilterOption("All", null, true),
                new RecordsFilterOption("Messages", Kind(RecoveredKind.Message), false),
                new RecordsFilterOption("Calls", Kind(RecoveredKind.Call), false),
                new RecordsFilterOption("Contacts", Kind(RecoveredKind.Contact), false),
                new RecordsFilterOption("Notes", Kind(RecoveredKind.Note), false),
                new RecordsFilterOption("Browsing", Kind(RecoveredKind.Browsing), false),
            ],
            1,
            index => records[index].When,
            "Nothing deleted could be recovered from this backup. An iPhone reuses the space of deleted items, and many backups keep none of it; that is normal, and it does not mean anything is wrong with the backup.",
            3,
            null,
            null,
            null);
    }

    /// <summary>
    /// The filter options compare against these labels, so renaming one also changes what its
    /// filter matches. Any kind not listed here shows as Browsing.
    /// </summary>
    private static string Kind(RecoveredKind kind) => kind switch
    {
        RecoveredKind.Message => "Message",
        RecoveredKind.Call => "Call",
        RecoveredKind.Contact => "Contact",
        RecoveredKind.Note => "Note",
        _ => "Browsing",
    };

    /// <summary>
    /// Who a deleted item was dealt with — shown as the conversation or person the backup knows it by,
    /// falling back to the formatted raw id when the backup holds no name for it.
    /// </summary>
    private static string With(string? who, HandleResolver? names)
    {
        if (string.IsNullOrWhiteSpace(who))
        {
            return "—";
        }

        // Without a resolver or a known name, the id is shown formatted rather than blank.
        return names?.ResolveName(who) ?? PhoneNumberDisplay.Format(who);
    }

    private static string Completeness(RecoveredItem recovered) => recovered.IsComplete ? "Complete" : "Partly overwritten";

    /// <summary>
    /// Any source not listed here reads as unused space.
    /// </summary>
    private static string FoundIn(RecoveredFrom from) => from switch
    {
        RecoveredFrom.UnparsedPage => "A page the database had released",
        RecoveredFrom.DeletedRow => "The space the deleted row left",
        _ => "Unused space in a page",
    };
}
