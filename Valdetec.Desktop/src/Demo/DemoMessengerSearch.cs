using System.Runtime.CompilerServices;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.Demo;

/// <summary>
/// Searches the other apps' messages within the demo's window only, and counts the older matches
/// it leaves out so the result line can say how many there were.
/// </summary>
internal sealed class DemoMessengerSearch(IMessengerSearchService inner, TimeProvider clock) : IMessengerSearchService
{
    public MessengerSearchStatus Status => inner.Status;

    public void Start(MessengerAppId? preferredApp = null) => inner.Start(preferredApp);

    public async Task<IReadOnlyList<MessengerSearchHit>> SearchAsync(
        MessengerSearchQuery query, bool waitForCompletion, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        var cutoff = DemoRules.Cutoff(clock);
        // A search the service refuses (no words, no starred filter) is refused the same way here.
        IReadOnlyList<MessengerSearchHit> hits = query.To is { } to && to <= cutoff && query.HasCriteria
            ? []
            : await inner.SearchAsync(Recent(query, cutoff), waitForCompletion, cancellationToken).ConfigureAwait(false);

        // The older matches are counted up to the demo's cap; reaching it means "at least".
        long older = 0, appleMessages = 0;
        if (query.From is not { } from || from < cutoff)
        {
            var before = query with { To = query.To is { } end && end < cutoff ? end : cutoff };
            await foreach (var hit in inner.EnumerateAllAsync(before, waitForCompletion, cancellationToken).ConfigureAwait(false))
            {
                if (hit.App is MessengerAppId.AppleMessages)
                    appleMessages++;
                if (++older >= DemoRules.SearchCountCap)
                    break;
            }
        }
        DemoSearchCounts.RecordMessenger(query, older, older >= DemoRules.SearchCountCap, appleMessages);
        return hits;
    }

    public async IAsyncEnumerable<MessengerSearchHit> EnumerateAllAsync(
        MessengerSearchQuery query, bool waitForCompletion, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        var cutoff = DemoRules.Cutoff(clock);
        if (query.To is { } to && to <= cutoff && query.HasCriteria)
            yield break;
        await foreach (var hit in inner.EnumerateAllAsync(Recent(query, cutoff), waitForCompletion, cancellationToken).ConfigureAwait(false))
            yield return hit;
    }

    /// <summary>The same search, starting no earlier than the demo's window.</summary>
    private static MessengerSearchQuery Recent(MessengerSearchQuery query, DateTimeOffset cutoff) =>
        query with { From = query.From is { } from && from > cutoff ? from : cutoff };
}
