/*
 * Wraps opened backup sessions so the Demo build limits what they reveal. DemoSessionFactory
 * decorates another factory. On a successful open it clears the shared DemoSearchCounts and
 * rebuilds the session through DemoData.Restrict. That method swaps the category registry,
 * messenger registry and messenger search for Demo wrappers that share one TimeProvider, and
 * passes the other members through. DemoCategoryRegistry wraps message and recovered-item
 * providers and caches one wrapper per inner provider. DemoRecoveredItemsProvider blanks the
 * details of each listed item.
 */
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.Demo;

/// <summary>
/// Applies the Demo's limits to a recorded backup session.
/// </summary>
internal static class DemoData
{
    public static BackupSession Restrict(BackupSession session, TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);

        // Disposal goes through a delegate to the original session's DisposeAsync, so disposing
        // the restricted session disposes the real one.
        return new BackupSession(
            session.Descriptor,
            session.Catalog,
            session.Files,
            session.Extraction,
            session.Apps,
            new DemoCategoryRegistry(session.Categories, clock),
            new DemoMessengerRegistry(session.Messengers, clock),
            new DemoMessengerSearch(session.MessengerSearch, clock),
            session.MessengerKeychain,
            session.IsUnlocked,
            session.IndexIsPersistent,
            session.ScratchDirectory,
            () => session.DisposeAsync(),
            session.Names,
            session.Check,
            session.ReadActivity,
            session.Preparation);
    }

    /// <summary>
    /// These notes come from DemoSearchCounts, which holds static state that is cleared whenever
    /// the factory completes a successful open.
    /// </summary>
    public static string OlderMessageMatches(string term)
        => DemoSearchCounts.MessagesNote(term);

    public static string OlderMessengerMatches(MessengerSearchQuery query)
        => DemoSearchCounts.MessengerNote(query);

    public static string OlderMatches(string term)
        => DemoSearchCounts.AllNote(term);
}

/// <summary>
/// Opens sessions through the wrapped factory and hands back their Demo-restricted form.
/// </summary>
internal sealed class DemoSessionFactory : IBackupSessionFactory
{
    private readonly IBackupSessionFactory _inner;
    private readonly TimeProvider _clock;

    public DemoSessionFactory(IBackupSessionFactory inner, TimeProvider clock)
    {
        _inner = inner;
        _clock = clock;
    }

    public async Task<OpenResult> OpenAsync(
        Valdetec.Core.Backups.BackupDescriptor descriptor, string? password,
        IProgress<OpenProgress>? progress, CancellationToken cancellationToken)
    {
        var result = await _inner
            .OpenAsync(descriptor, password, progress, cancellationToken)
            .ConfigureAwait(false);
        return Restrict(result);
    }

    public async Task<OpenResult> OpenProgressivelyAsync(
        Valdetec.Core.Backups.BackupDescriptor descriptor, string? password,
        IProgress<OpenProgress>? progress, CancellationToken cancellationToken)
    {
        var result = await _inner
            .OpenProgressivelyAsync(descriptor, password, progress, cancellationToken)
            .ConfigureAwait(false);
        return Restrict(result);
    }

    private OpenResult Restrict(OpenResult result)
    {
        // Failed and other non-Opened results come back unchanged, and the counts are left as they
        // were.
        if (result is not OpenResult.Opened opened)
        {
            return result;
        }

        // Counts for an earlier open must not answer a different one.
        DemoSearchCounts.Clear();
        return new OpenResult.Opened(DemoData.Restrict(opened.Session, _clock));
    }
}

internal sealed class DemoCategoryRegistry : ICategoryRegistry
{
    private readonly ICategoryRegistry _inner;
    /// <summary>
    /// Keyed on the inner provider instance, so repeated Providers or Find calls return the same
    /// wrapper. An entry does not keep its key alive.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ICategoryProvider, ICategoryProvider> _wrapped = new();
    private readonly TimeProvider _clock;

    public DemoCategoryRegistry(ICategoryRegistry inner, TimeProvider clock)
    {
        _inner = inner;
        _clock = clock;
        // Built once at construction, in the inner registry's order. Providers of other kinds
        // appear unwrapped.
        var providers = new List<ICategoryProvider>();
        providers.AddRange(inner.Providers.Select(Wrap));
        Providers = providers;
    }

    public IReadOnlyList<ICategoryProvider> Providers { get; }

    public T? Find<T>() where T : class, ICategoryProvider
    {
        var provider = _inner.Find<T>();
        // The `as T` cast works on the wrapper. Find<IRecoveredItemsProvider> yields a
        // DemoRecoveredItemsProvider, but asking for the inner provider's concrete class yields
        // null because the wrapper is not that type.
        return provider is null ? null : Wrap(provider) as T;
    }

    /// <summary>
    /// The inner registry is not disposed here; it stays owned by the original session.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Order matters: a provider that implements both interfaces gets only the messages wrapper.
    /// </summary>
    private ICategoryProvider Wrap(ICategoryProvider provider) => provider switch
    {
        IMessagesProvider => _wrapped.GetValue(provider, _ => new DemoMessagesProvider(
            (IMessagesProvider)provider, _clock)),
        IRecoveredItemsProvider => _wrapped.GetValue(provider, _ => new DemoRecoveredItemsProvider(
            (IRecoveredItemsProvider)provider)),
        _ => provider,
    };
}

internal sealed class DemoRecoveredItemsProvider : IRecoveredItemsProvider
{
    private readonly IRecoveredItemsProvider _inner;
    public DemoRecoveredItemsProvider(IRecoveredItemsProvider inner) => _inner = inner;

    public Valdetec.Core.Categories.CategoryId Id => _inner.Id;
    public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken)
        => _inner.ProbeAsync(cancellationToken);
    public Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
        => _inner.SummarizeAsync(cancellationToken);

    /// <summary>
    /// Only the listing is altered. Probe and summary results pass through, so presence and counts
    /// stay unchanged.
    /// </summary>
    public async Task<IReadOnlyList<RecoveredItem>> ListAsync(CancellationToken cancellationToken)
    {
        var items = await _inner.ListAsync(cancellationToken).ConfigureAwait(false);
        var prepared = new List<RecoveredItem>();
        prepared.AddRange(items.Select(Hide));
        return prepared;
    }

    /// <summary>
    /// `with` copies the item, empties Who and Detail, and replaces Text with the Demo notice.
    /// Every other property keeps its value.
    /// </summary>
    internal static RecoveredItem Hide(RecoveredItem item) => item with
    {
        Who = string.Empty, Text = "Rebuilt item details are limited in ValdeTec Demo", Detail = string.Empty,
    };
}
