namespace Valdetec.Infrastructure.Index;

/// <summary>Outcome of trimming the index cache.</summary>
public sealed record CachePruneResult(int Removed, int Kept, long BytesKept);
