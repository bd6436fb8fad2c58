using System.Collections.ObjectModel;

namespace Valdetec.Desktop.Services;

/// <summary>The running work the operations tray shows: start a row, or start one only while its key is free.</summary>
public interface IOperationTracker
{
    ReadOnlyObservableCollection<OperationHandle> Operations { get; }

    OperationHandle Start(string title, string? detail = null);

    /// <summary>Null while a running operation holds <paramref name="key"/>.</summary>
    OperationHandle? TryStart(string key, string title, string? detail = null);

    bool IsBusy(string key);
}
