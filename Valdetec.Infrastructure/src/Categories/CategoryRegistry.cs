using Valdetec.Core.Backups;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Files;
using Valdetec.Core.Sessions;
using Valdetec.Infrastructure.DataSets;
using Valdetec.Infrastructure.Recovery;
using Microsoft.Extensions.Logging;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// <para>Creates and disposes the category providers for one session.</para>
/// </summary>
public sealed class CategoryRegistry : ICategoryRegistry, IAsyncDisposable
{
    private readonly SessionDatabases _databases;

    private Task? _disposeTask;

    private readonly object _disposeGate = new();

    /// <summary>
    /// <para>Initialises a registry that creates the twelve providers over the session's databases and
    /// files.</para>
    /// </summary>
    /// <param name="databases">Owns the session's databases, the registry and its providers borrow rather than own.</param>
    /// <param name="catalog">Holds the backup the session opened, several providers read its files through it.</param>
    /// <param name="files">Resolves each backup file, several providers read file contents through it.</param>
    /// <param name="logger">Records an evidence trail of what categories fail to extract and why, optional.</param>
    /// <param name="apps">Names the installations the backup contains, a call record resolves its application's name through it.</param>
    public CategoryRegistry(SessionDatabases databases, IBackupCatalog catalog, IBackupFileSystem files, ILogger? logger = null, InstalledAppCatalog? apps = null)
    {
        ArgumentNullException.ThrowIfNull(databases);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);

        _databases = databases;

        // This order is the order Providers exposes, and Find returns the first provider of a
        // requested type.
        Providers =
        [
            new PhotosProvider(databases),
            new MessagesProvider(databases, catalog, files),
            new ContactsProvider(databases),
            new CallHistoryProvider(databases, apps),
            new VoicemailProvider(databases, catalog, files),
            new NotesProvider(databases),
            new VoiceMemosProvider(databases, catalog, files),
            new CalendarProvider(databases, logger),
            new SafariProvider(databases, catalog, files),
            new HealthProvider(databases),
            new DataSetsProvider(databases, catalog, files, apps, logger),
            new RecoveredItemsProvider(databases, logger)
        ];
    }

    /// <inheritdoc />
    public IReadOnlyList<ICategoryProvider> Providers { get; }

    /// <summary>
    /// <para>Initialises a registry over the supplied providers, for the assembly that composes the registry beside
    /// one provider it cannot construct itself.</para>
    /// </summary>
    /// <param name="databases">Owns the session's databases, the registry borrows rather than owns.</param>
    /// <param name="providers">The providers the registry serves, in order.</param>
    internal CategoryRegistry(SessionDatabases databases, IReadOnlyList<ICategoryProvider> providers)
    {
        _databases = databases;
        Providers = providers;
    }

    /// <inheritdoc />
    public T? Find<T>() where T : class, ICategoryProvider => Providers.OfType<T>().FirstOrDefault();

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        // The lock makes every call, whether repeated or concurrent, share one disposal task.
        // Providers and databases are therefore disposed once, and each later caller awaits that
        // same task and its outcome.
        lock (_disposeGate) return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        var actions = new List<Func<ValueTask>>();

        // Providers go first because they borrow the session's databases and may still use them
        // while disposing. Only providers that implement IAsyncDisposable take part.
        actions.AddRange(Providers.OfType<IAsyncDisposable>().Select(provider => (Func<ValueTask>)provider.DisposeAsync));

        // The databases are added last so they close only after every provider has been handed its
        // disposal.
        actions.Add(_databases.DisposeAsync);

        // The actions are run in list order: every provider first, then the databases.
        await AsyncCleanup.RunAsync(actions.ToArray()).ConfigureAwait(false);
    }
}
