namespace Valdetec.Core.Categories;

using Valdetec.Core.Errors;

/// <summary>
/// Lazily builds a <see cref="HandleResolver" /> from the Contacts database, on a
/// background task.
/// </summary>
/// <param name="contacts">The contacts database to read.</param>
/// <remarks>
/// <para>
/// <see cref="Prewarm" /> starts the build, so it is usually already finished (or nearly
/// so) by the time a name is needed; <see cref="GetAsync" /> is the await-side accessor
/// for callers that need it ready. When no address book is accessible (no provider, not
/// available, unreadable, or the contact table is empty) <see cref="Current" /> stays
/// <see langword="null" /> for good, and <see cref="ResolveName" /> returns
/// <see langword="null" />.
/// </para>
/// </remarks>
public sealed class AddressBookNames {
    /// <summary>Drives lazy construction of the backing <see cref="HandleResolver" />.</summary>
    private readonly Lazy<Task<HandleResolver?>> _resolver;

    /// <summary>The contacts database queried to build the resolver, or <see langword="null" />.</summary>
    private readonly IContactsProvider? _contacts;

    /// <summary>Creates the service. Construction itself is cheap and does no I/O.</summary>
    public AddressBookNames(IContactsProvider? contacts) {
        _contacts = contacts;
        // ExecutionAndPublication runs the factory once, so racing Prewarm and GetAsync calls
        // share a single build task; Task.Run keeps the probe and listing off the caller's thread.
        _resolver = new Lazy<Task<HandleResolver?>>(() => Task.Run(BuildAsync), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>A resolver-free instance for callers that must have one and nothing available.</summary>
    public static AddressBookNames None { get; } = new(contacts: null);

    /// <summary>The contacts database queried to build this service's resolver, or <see langword="null" />.</summary>
    public IContactsProvider? Contacts => _contacts;

    /// <summary>The built resolver, or <see langword="null" /> if the build has not
    /// finished yet (or found no address book to build from). Non-blocking — safe to
    /// poll from a view or model on every rebind.</summary>
    public HandleResolver? Current {
        get {
            // IsValueCreated is checked first because reading Value would start the build;
            // IsCompletedSuccessfully keeps Result from blocking and reports a pending or faulted
            // build as null.
            if (!_resolver.IsValueCreated || !_resolver.Value.IsCompletedSuccessfully) {
                return null;
            }
            return _resolver.Value.Result;
        }
    }

    /// <summary>Starts the build (a no-op once it has been started once). Call as early as
    /// possible — e.g. at the moment a backup is opened — so <see cref="Current" /> is
    /// usually already populated by the time a row's display name is needed.</summary>
    public void Prewarm() => _ = _resolver.Value;

    /// <summary>Awaits the resolver (built or, if nothing was accessible, <see langword="null" />).</summary>
    public Task<HandleResolver?> GetAsync(CancellationToken cancellationToken) => _resolver.Value.WaitAsync(cancellationToken);

    /// <summary>Resolves a raw handle against whatever resolver has been built by now —
    /// <see langword="null" /> if it hasn't finished yet, or this machine's address book
    /// is inaccessible/empty. See <see cref="HandleResolver.ResolveName" /> for what the
    /// returned value means.</summary>
    public string? ResolveName(string handle) => Current?.ResolveName(handle);

    /// <summary>Builds the resolver from the Contacts database, or returns
    /// <see langword="null" /> if none is available/empty.</summary>
    private async Task<HandleResolver?> BuildAsync() {
        if (_contacts is null) {
            return null;
        }
        // Only these read failures become null; any other exception faults the task, so Current
        // stays null and GetAsync rethrows it.
        try {
            // The build takes no token because its result is shared by every caller.
            if ((await _contacts.ProbeAsync(CancellationToken.None).ConfigureAwait(false)).Availability is not CategoryAvailability.Available) {
                return null;
            }
            var contacts = await _contacts.ListAsync(CancellationToken.None).ConfigureAwait(false);
            // An empty contact list counts as no address book, leaving Current null.
            return contacts.Count == 0 ? null : HandleResolver.Build(contacts);
        } catch (Exception e) when (e is BackupException or IOException or UnauthorizedAccessException or InvalidDataException) {
            // An unreadable address book just means no resolver is built.
            return null;
        }
    }
}
