using System.Runtime.CompilerServices;

namespace Valdetec.Core.Backups;

/// <summary>
/// Container for a backup's installed-apps enumeration. Wrapping the
/// list lets callers ask "do I know this bundle is installed?" without
/// a LINQ chain over the list on every lookup.
/// </summary>
public sealed record InstalledAppCatalog(IReadOnlyList<InstalledApp> Apps)
{
    /// <summary>An empty catalog.</summary>
    public static InstalledAppCatalog Empty { get; } =
        new(Array.Empty<InstalledApp>());

    private static readonly ConditionalWeakTable<IReadOnlyList<InstalledApp>, Dictionary<string, InstalledApp>> _byBundleId = new();

    /// <summary>
    /// Look up an app by bundle identifier (case-insensitive; the first
    /// app with a matching identifier wins). Returns <c>null</c> when the
    /// bundle isn't in this catalog.
    /// </summary>
    public InstalledApp? Find(string bundleId)
    {
        ArgumentNullException.ThrowIfNull(bundleId);
        var byBundleId = _byBundleId.GetValue(Apps, apps => apps
            .GroupBy(a => a.BundleId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));
        return byBundleId.GetValueOrDefault(bundleId);
    }

    /// <summary>
    /// Icon bytes for <paramref name="bundleId"/>, or empty if the
    /// catalog doesn't carry this app or has no icon for it.
    /// </summary>
    public ReadOnlyMemory<byte> GetIconBytes(string bundleId)
        => Find(bundleId)?.IconBytes ?? ReadOnlyMemory<byte>.Empty;
}
