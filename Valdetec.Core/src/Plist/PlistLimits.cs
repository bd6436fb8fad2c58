namespace Valdetec.Core.Plist;

/// <summary>
/// Restrictions applied while decoding a property list.
/// </summary>
/// <remarks>
/// Binary property lists are little more than an <c>(offset, count, ref-size)</c> triple followed by
/// variable-width length prefixes. Every one of those numbers is attacker-influenced once the file
/// comes from a config bundle, so decoding is bounded by size rather than by trust.
/// </remarks>
public sealed record PlistLimits
{
    /// <summary>Default limits: 64 nested containers, 4M objects, 512 MiB of input.</summary>
    public static PlistLimits Default { get; } = new();

    /// <summary>Maximum container nesting depth. Real plists are under 10.</summary>
    public int MaxDepth { get; init; } = 64;

    /// <summary>Maximum object count, which also bounds the up-front reference table allocation.</summary>
    public int MaxObjects { get; init; } = 4_000_000;

    /// <summary>Maximum input size accepted.</summary>
    public long MaxBytes { get; init; } = 512L * 1024 * 1024;
}
