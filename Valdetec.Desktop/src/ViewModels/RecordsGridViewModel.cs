/*
 * Defines the pieces a records grid view model works with: extra exports that write to a folder
 * and return a path and count, actions for a single row that are gated by an int predicate, bulk
 * actions over a list of rows that may return a message, and the row view model itself. Each row
 * keeps fixed cells and metadata, plus observable active and selected flags for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using Valdetec.Desktop;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

public sealed record RecordsExtraExport(
    string Label,
    Func<string, IProgress<OperationProgress>?, CancellationToken, Task<RecordsExtraExportResult>> WriteAsync
)
{
    /// <summary>
    /// Lets callers pass a writer with no progress support; it is adapted to the main delegate
    /// shape, and its int count widens to long in the result.
    /// </summary>
    public RecordsExtraExport(
        string label,
        Func<string, CancellationToken, Task<(string Path, int Count)>> write
    )
        : this(label, WithoutProgress(write)) { }

    public SaveFileRequest? File { get; init; }

    private static Func<
        string,
        IProgress<OperationProgress>?,
        CancellationToken,
        Task<RecordsExtraExportResult>
    > WithoutProgress(Func<string, CancellationToken, Task<(string Path, int Count)>> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The returned delegate ignores its progress argument, so no progress is reported for
        // these exports.
        return async (folder, _, cancellationToken) =>
        {
            var (path, count) = await write(folder, cancellationToken).ConfigureAwait(false);
            return new RecordsExtraExportResult(path, count);
        };
    }
}

public sealed record RecordsExtraExportResult(string? Path, long Count, string? Noun = null);

public sealed class RecordsRowAction(
    string tooltip,
    Func<int, bool> canRun,
    Func<RecordsRowViewModel, CancellationToken, Task> run
)
{
    public string Tooltip { get; } = tooltip;
    public Func<int, bool> Show { get; } = canRun;
    public Func<RecordsRowViewModel, CancellationToken, Task> RunAsync { get; } = run;
}

public sealed record RecordsSelectionAction(
    string Label,
    Func<
        IReadOnlyList<RecordsRowViewModel>,
        CancellationToken,
        Task<string?>
    > RunAsync
);

public sealed partial class RecordsRowViewModel : ViewModelBase
{
    public RecordsRowViewModel(
        IReadOnlyList<RecordCell> cells,
        int index = 0,
        bool hasAction = false,
        DateTimeOffset? date = null
    )
    {
        Cells = cells;
        Index = index;
        HasAction = hasAction;
        Date = date;
    }

    public IReadOnlyList<RecordCell> Cells { get; }
    public int Index { get; }
    public bool HasAction { get; }
    public DateTimeOffset? Date { get; }
    [ObservableProperty]
    private bool _isActive;
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The search is a case-insensitive substring match on any cell: "ALP" matches a cell "Alpha",
    /// and a row with no cells never matches.
    /// </summary>
    public bool Matches(string term) =>
        Cells.Any(c => c.Text.Contains(term, StringComparison.CurrentCultureIgnoreCase));
}
