/*
 * Analyzes storage use under the node scopeId, asynchronously.
 */
using System.Runtime.CompilerServices;

namespace Valdetec.Core.Catalog;

public interface ISpaceCatalog
{
    Task<SpaceAnalysis> AnalyzeSpaceAsync(long scopeId, int largestCount, CancellationToken cancellationToken);
}
