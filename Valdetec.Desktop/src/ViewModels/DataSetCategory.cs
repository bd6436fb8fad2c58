using Valdetec.Core.Categories;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// A whole-file dataset's place in a backup, answered by its provider: presence comes from the
/// dataset's own probe, the summary from the provider's reading of the table.
/// </summary>
internal sealed class DataSetCategory(IDataSet dataSet, IDataSetsProvider provider) : ICategoryProvider
{
    /// <summary>
    /// The shared identity of every dataset's category.
    /// </summary>
    public CategoryId Id => CategoryId.MoreData;

    /// <summary>
    /// Presence is whatever the dataset's own probe answers.
    /// </summary>
    public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
        => dataSet.ProbeAsync(cancellationToken);

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        // The summary counts the rows of the provider's table and carries the table's note.
        var table = await provider.GetAsync(dataSet, cancellationToken).ConfigureAwait(false);
        return new(table.Rows.Count, dataSet.Info.Noun, table.Note);
    }
}
