/*
 * Indexes messenger adapters by app bundle identifier and resolves exactly one by bundle plus
 * schema fingerprint. The constructor copies the adapters and builds per-bundle lists in
 * registration order. It rejects any two adapters that share a fingerprint under the same bundle.
 * Resolve returns either Resolved with the matching adapter or UnsupportedSelectedSchema with a
 * user-facing message. DisposeAsync runs its cleanup once: the discovery lifetime first, then
 * disposable adapters in reverse registration order.
 */
using Valdetec.Core.Messaging;
using Valdetec.Core.Sessions;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Resolves one exact native messenger reader without guessing or auto-selection.</summary>
public sealed class MessengerAdapterRegistry : IMessengerAdapterRegistry, IAsyncDisposable
{
    private readonly Dictionary<string, IReadOnlyList<IMessengerAdapter>> _byBundle;
    private readonly IAsyncDisposable? _discoveryLifetime;
    private readonly object _disposeGate = new();
    /// <summary>
    /// Holds the single cleanup task so later DisposeAsync calls await the same work instead of
    /// disposing again.
    /// </summary>
    private Task? _disposeTask;

    public MessengerAdapterRegistry(IEnumerable<IMessengerAdapter> adapters)
        : this(adapters, null)
    {
    }

    internal MessengerAdapterRegistry(IEnumerable<IMessengerAdapter> adapters, IAsyncDisposable? discoveryLifetime)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        // The incoming sequence is enumerated once into a list. Later changes to the source do not
        // affect the registry.
        Adapters = [.. adapters];
        _discoveryLifetime = discoveryLifetime;
        var byBundle = new Dictionary<string, List<IMessengerAdapter>>(StringComparer.Ordinal);
        foreach (var adapter in Adapters)
        {
            foreach (var bundle in adapter.BundleIdentifiers)
            {
                if (!byBundle.TryGetValue(bundle, out var bundleAdapters))
                {
                    bundleAdapters = [];
                    byBundle[bundle] = bundleAdapters;
                }

                foreach (var registered in bundleAdapters)
                {
                    // Fingerprints conflict only within one bundle. The same fingerprint
                    // registered under two different bundles is accepted.
                    var duplicate = adapter.SchemaFingerprints.Intersect(registered.SchemaFingerprints, StringComparer.Ordinal).FirstOrDefault();
                    if (duplicate is not null)
                    {
                        throw new ArgumentException($"Messenger adapter registration duplicates {bundle} schema {duplicate}.", nameof(adapters));
                    }
                }

                bundleAdapters.Add(adapter);
            }
        }

        _byBundle = byBundle.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<IMessengerAdapter>)pair.Value, StringComparer.Ordinal);
    }

    public IReadOnlyList<IMessengerAdapter> Adapters { get; }

    public MessengerAdapterResolution Resolve(string bundleIdentifier, string? schemaFingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundleIdentifier);
        // An unregistered bundle is reported as unsupported, not as an error, and carries its own
        // message.
        if (!_byBundle.TryGetValue(bundleIdentifier, out var adapters))
        {
            return new MessengerAdapterResolution(MessengerAdapterResolutionState.UnsupportedSelectedSchema, null, "No Valdetec messenger reader is registered for this app bundle.");
        }

        if (schemaFingerprint is not null)
        {
            var exact = adapters.FirstOrDefault(adapter => adapter.SchemaFingerprints.Contains(schemaFingerprint));
            if (exact is not null)
            {
                return new MessengerAdapterResolution(MessengerAdapterResolutionState.Resolved, exact, "The app bundle and database schema match a versioned reader.");
            }
        }

        // A null fingerprint and an unmatched fingerprint both end here. Only the message differs,
        // so callers can tell an unknown app from an unknown app version.
        return new MessengerAdapterResolution(MessengerAdapterResolutionState.UnsupportedSelectedSchema, null,
            schemaFingerprint is null
                ? "Valdetec can't read this app's chats yet. Its files are still in File System."
                : "Valdetec can't read this version of the app's chats yet. Its files are still in File System.");
    }

    /// <summary>Closes dynamically discovered modules and adapter-owned read sessions once.</summary>
    public ValueTask DisposeAsync()
    {
        // The lock lets concurrent first callers both receive the one task that ??= creates.
        lock (_disposeGate)
        {
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        List<Func<ValueTask>> actions = [];
        if (_discoveryLifetime is not null)
        {
            actions.Add(_discoveryLifetime.DisposeAsync);
        }

        // Adapters are released in reverse of their registration order, after the discovery
        // lifetime entry added above.
        foreach (var adapter in Adapters.Reverse())
        {
            if (adapter is IAsyncDisposable asyncDisposable)
            {
                actions.Add(asyncDisposable.DisposeAsync);
            }
            else if (adapter is IDisposable disposable)
            {
                // Synchronous Dispose is wrapped as an already-completed ValueTask so both kinds
                // of adapter run through the same cleanup list.
                actions.Add(() =>
                {
                    disposable.Dispose();
                    return ValueTask.CompletedTask;
                });
            }
        }

        await AsyncCleanup.RunAsync([.. actions]).ConfigureAwait(false);
    }
}
