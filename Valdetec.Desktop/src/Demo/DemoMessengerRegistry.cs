using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Demo;

/// <summary>
/// Replaces the real <see cref="IMessengerAdapterRegistry"/> in demo mode: each
/// adapter of the inner registry, whether listed or resolved, gets wrapped in a
/// <see cref="DemoMessengerAdapter"/>. Each adapter is wrapped only once.
/// </summary>
internal sealed class DemoMessengerRegistry : IMessengerAdapterRegistry, IAsyncDisposable
{
    private readonly IMessengerAdapterRegistry _inner;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Keyed weakly by the inner adapter, so Resolve returns the same wrapper that Adapters holds,
    /// and the table never keeps an adapter alive.
    /// </summary>
    private readonly ConditionalWeakTable<IMessengerAdapter, DemoMessengerAdapter> _wrapped = new();

    public DemoMessengerRegistry(IMessengerAdapterRegistry inner, TimeProvider clock)
    {
        _inner = inner;
        _clock = clock;
        // Copied once here, so later changes to inner.Adapters are not reflected.
        Adapters = [.. inner.Adapters.Select(Wrap)];
    }

    public IReadOnlyList<IMessengerAdapter> Adapters { get; }

    public MessengerAdapterResolution Resolve(string bundleIdentifier, string schemaFingerprint)
    {
        var inner = _inner.Resolve(bundleIdentifier, schemaFingerprint);
        // A resolution with no adapter passes through unchanged.
        return inner.Adapter is null
            ? inner
            : inner with { Adapter = Wrap(inner.Adapter) };
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private IMessengerAdapter Wrap(IMessengerAdapter adapter) =>
        _wrapped.GetValue(adapter, _ => new DemoMessengerAdapter(adapter, _clock));
}
