using Valdetec.Core.Categories;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One section or data set shown on the More page.</summary>
public sealed class MoreDataRowViewModel
{
    /// <summary>
    /// The factories set either Heading alone or Item with DataSet.
    /// </summary>
    private MoreDataRowViewModel(string? heading, SessionNavItemViewModel? item, IDataSet? dataSet)
    {
        Heading = heading;
        Item = item;
        DataSet = dataSet;
    }

    public static MoreDataRowViewModel ForHeading(string heading) => new(heading, item: null, dataSet: null);
    public static MoreDataRowViewModel ForDataSet(SessionNavItemViewModel item, IDataSet dataSet)
        => new(heading: null, item, dataSet);

    /// <summary>Section title when this row is a heading.</summary>
    public string? Heading { get; }
    /// <summary>Category view-model when this row is a data set.</summary>
    public SessionNavItemViewModel? Item { get; }
    /// <summary>Data set when this row is a data set.</summary>
    public IDataSet? DataSet { get; }

    public bool IsHeading => Heading is not null;
    /// <summary>
    /// This checks Item, which ForDataSet always sets together with DataSet.
    /// </summary>
    public bool IsDataSet => Item is not null;
    /// <summary>
    /// This is null for heading rows.
    /// </summary>
    public string? Description => DataSet?.Info.Description;
}
