using Valdetec.Core.Backups;
using Valdetec.Core.Categories;

namespace Valdetec.Core.Sessions;

/// <summary>
/// An opened backup, with everything that may be read from it.
/// </summary>
public sealed class BackupSession : IAsyncDisposable
{
    private readonly Func<ValueTask> _dispose;
    private readonly object _disposeGate = new();
    /// <summary>
    /// Set once, under _disposeGate, to the task of the first DisposeAsync call.
    /// </summary>
    private Task? _disposeTask;

    public BackupSession(
        BackupDescriptor descriptor,
        Catalog.IBackupCatalog catalog,
        Files.IBackupFileSystem files,
        Files.IExtractionService extraction,
        InstalledAppCatalog apps,
        Categories.ICategoryRegistry categories,
        Messaging.IMessengerAdapterRegistry messengers,
        Messaging.IMessengerSearchService messengerSearch,
        Messaging.IMessengerKeychainReader messengerKeychain,
        bool isUnlocked,
        bool indexIsPersistent,
        string scratchDirectory,
        Func<ValueTask> dispose,
        AddressBookNames? names = null,
        IBackupCheck? check = null,
        BackupReadActivity? readActivity = null,
        SessionPreparation? preparation = null)
    {
        // Every service is required and the scratch directory must be non-empty. Names, check,
        // read activity and preparation fall back to defaults.
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(extraction);
        ArgumentNullException.ThrowIfNull(apps);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(messengers);
        ArgumentNullException.ThrowIfNull(messengerSearch);
        ArgumentNullException.ThrowIfNull(messengerKeychain);
        ArgumentException.ThrowIfNullOrEmpty(scratchDirectory);
        ArgumentNullException.ThrowIfNull(dispose);
        Descriptor = descriptor;
        Catalog = catalog;
        Files = files;
        Extraction = extraction;
        Apps = apps;
        Categories = categories;
        Messengers = messengers;
        MessengerSearch = messengerSearch;
        MessengerKeychain = messengerKeychain;
        IsUnlocked = isUnlocked;
        IndexIsPersistent = indexIsPersistent;
        ScratchDirectory = scratchDirectory;
        _dispose = dispose;
        // By default the address book is built from the contacts provider found in the category
        // registry.
        Names = names ?? new AddressBookNames(categories.Find<IContactsProvider>());
        Check = check;
        ReadActivity = readActivity ?? new BackupReadActivity();
        // A finished preparation has its file list completed, so waiting on FileListReady returns
        // at once.
        Preparation = preparation ?? SessionPreparation.Finished();
    }

    /// <summary>
    /// What was done while the backup was opened, and its progress while it
    /// is done. A finished one when none was given.
    /// </summary>
    public SessionPreparation Preparation { get; }

    /// <summary>The steps of work currently running against the opened backup.</summary>
    public BackupReadActivity ReadActivity { get; }

    /// <summary>What was learned up front about the backup, if anything was learned.</summary>
    public IBackupCheck? Check { get; }

    /// <summary>
    /// The address book every category's records are read against, so that a
    /// number is named wherever one is saved.
    /// </summary>
    public AddressBookNames Names { get; }
    public BackupDescriptor Descriptor { get; }
    public Catalog.IBackupCatalog Catalog { get; }
    public Files.IBackupFileSystem Files { get; }
    public Files.IExtractionService Extraction { get; }

    /// <summary>The apps installed on the device.</summary>
    public InstalledAppCatalog Apps { get; }

    /// <summary>
    /// The categories this session holds, so anything handed the session can
    /// read another category without being built around it.
    /// </summary>
    public Categories.ICategoryRegistry Categories { get; }

    /// <summary>The messengers this session knows how to read.</summary>
    public Messaging.IMessengerAdapterRegistry Messengers { get; }

    /// <summary>Looks for a query across the messengers that hold searchable text.</summary>
    public Messaging.IMessengerSearchService MessengerSearch { get; }

    /// <summary>
    /// Reads, against the backup's own keychain, the secrets written for a
    /// messenger.
    /// </summary>
    public Messaging.IMessengerKeychainReader MessengerKeychain { get; }

    /// <summary>Whether the backup was unlocked when it was opened.</summary>
    public bool IsUnlocked { get; }

    /// <summary>
    /// Whether the catalog will still be on disk once every client lets the
    /// session go.
    /// </summary>
    public bool IndexIsPersistent { get; }

    /// <summary>The scratch directory this session owns.</summary>
    public string ScratchDirectory { get; }

    /// <summary>
    /// Ends the session and releases what it holds.
    /// </summary>
    /// <remarks>
    /// Safe to call more than once, and from several places at a time: each
    /// returns the one task the first call started.
    /// </remarks>
    public ValueTask DisposeAsync()
    {
        // The lock makes the ??= atomic, so _dispose runs once however many callers race. Each
        // call wraps the same Task, which, unlike a ValueTask from a source, may be awaited any
        // number of times.
        lock (_disposeGate)
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Calling _dispose inside an async method puts a synchronous throw into the shared task as
        // well. Every caller of DisposeAsync then sees the failure on await, instead of only the
        // first caller seeing it at the call.
        await _dispose().ConfigureAwait(false);
    }
}
