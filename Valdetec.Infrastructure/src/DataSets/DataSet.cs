/*
 * Holds a data set's info and columns plus two delegates. The presence probe runs once and its
 * task is cached for later callers, while every read calls the read delegate afresh.
 */
using Valdetec.Core.Categories;

namespace Valdetec.Infrastructure.DataSets;

// One cataloged data set, probed once per load and read on demand.
internal sealed class DataSet : IDataSet
{
    private readonly Func<CancellationToken, Task<CategoryPresence>> _probe;
    private readonly Func<CancellationToken, Task<DataSetTable>> _read;
    private Task<CategoryPresence>? _presence;

    public DataSet(DataSetInfo info, IReadOnlyList<DataSetColumn> columns, Func<CancellationToken, Task<CategoryPresence>> ProbeAsync, Func<CancellationToken, Task<DataSetTable>> ReadAsync)
    {
        _probe = ProbeAsync;
        _read = ReadAsync;
        Info = info;
        Columns = columns;
    }

    public DataSetInfo Info { get; }
    public IReadOnlyList<DataSetColumn> Columns { get; }

    public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
    {
        var presence = _presence;
        if (presence is null || presence.IsFaulted || presence.IsCanceled)
        {
            // The shared probe runs with no token so that one caller cancelling cannot cancel it
            // for the others. A faulted or cancelled task is replaced with a fresh run on the next
            // call.
            presence = _probe(CancellationToken.None);
            _presence = presence;
        }
        return presence.WaitAsync(cancellationToken);
    }

    public Task<DataSetTable> ReadAsync(CancellationToken cancellationToken) => _read(cancellationToken);
}
