namespace Valdetec.Core.Categories;

/// <summary>One kind of data a backup may hold, e.g. contacts or call history.</summary>
public interface ICategoryProvider
{
    CategoryId Id { get; }

    /// <summary>Whether the backup holds this kind of data and whether it can be read.</summary>
    Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken);

    Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken);
}

/// <summary>The category providers of one open backup.</summary>
public interface ICategoryRegistry
{
    IReadOnlyList<ICategoryProvider> Providers { get; }

    /// <summary>The first provider of type <typeparamref name="T"/>, or null when this build has none.</summary>
    T? Find<T>() where T : class, ICategoryProvider;
}

public interface IContactsProvider : ICategoryProvider
{
    Task<IReadOnlyList<Contact>> ListAsync(CancellationToken cancellationToken);

    /// <summary>The full-size photo of a contact, or null when it has none.</summary>
    Task<byte[]?> GetPhotoAsync(long contactId, CancellationToken cancellationToken);

    /// <summary>The thumbnail of a contact, or null when it has none.</summary>
    Task<byte[]?> GetAvatarAsync(long contactId, CancellationToken cancellationToken);
}

public interface ICallHistoryProvider : ICategoryProvider
{
    Task<IReadOnlyList<CallRecord>> ListAsync(CancellationToken cancellationToken);
}

public interface INotesProvider : ICategoryProvider
{
    Task<IReadOnlyList<NoteRecord>> ListAsync(CancellationToken cancellationToken);
}

/// <summary>Bookmarks, reading list and history of the backup's browsers.</summary>
public interface ISafariProvider : ICategoryProvider
{
    Task<IReadOnlyList<SafariBookmark>> ListAsync(CancellationToken cancellationToken);
}

/// <summary>Records recovered from the free space of the backup's databases.</summary>
public interface IRecoveredItemsProvider : ICategoryProvider
{
    Task<IReadOnlyList<RecoveredItem>> ListAsync(CancellationToken cancellationToken);
}

public interface IHealthProvider : ICategoryProvider
{
    Task<HealthOverview> GetOverviewAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<HealthChart>> GetChartsAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<HealthRecord>> GetRecordsAsync(CancellationToken cancellationToken);

    /// <summary>Writes every Health record into <paramref name="folder"/>.</summary>
    Task<HealthExportResult> ExportAsync(string folder, HealthExportOptions options,
        IProgress<HealthExportProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>One kind of data a decoder adds, shown as a table.</summary>
public interface IDataSet
{
    DataSetInfo Info { get; }

    /// <summary>The columns the kind declares; a table it reads may carry its own.</summary>
    IReadOnlyList<DataSetColumn> Columns { get; }

    Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken);

    Task<DataSetTable> ReadAsync(CancellationToken cancellationToken);
}

/// <summary>The data sets found in one backup.</summary>
public interface IDataSetsProvider : ICategoryProvider
{
    IReadOnlyList<IDataSet> DataSets { get; }

    /// <summary>The table of <paramref name="dataSet"/>, read once and kept.</summary>
    Task<DataSetTable> GetAsync(IDataSet dataSet, CancellationToken cancellationToken);

    /// <summary>Saves the tables of <paramref name="dataSets"/> into <paramref name="folder"/>.</summary>
    Task<DataSetExportResult> ExportAsync(IReadOnlyList<IDataSet> dataSets, string folder,
        IProgress<DataSetExportProgress>? progress = null, CancellationToken cancellationToken = default);
}

/// <summary>What a data-set export wrote: how many kinds and rows, and the kinds it could not save.</summary>
public sealed record DataSetExportResult(string Folder, int Sets, long Rows, IReadOnlyList<string> Skipped);

/// <summary>A phone number or address on a contact card, with its label such as "mobile".</summary>
public sealed record ContactPoint(string? Label, string Value);
