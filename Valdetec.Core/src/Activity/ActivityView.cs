namespace Valdetec.Core.Activity;

/// <summary>
/// The matching events as an ordered selection over the log, with the per-kind counts tallied
/// from the filter scan and an enumeration that decodes on demand. Events are appended in
/// ascending time, so the indices are too: the first is the oldest. Chronological on purpose,
/// the way the archive answers "what did I send him last March", rather than the search's
/// relevance ordering. Indices rather than copies: the loaded log already carries the data,
/// and matching a year of activity shouldn't clone it alongside the log it was matched against.
/// </summary>
public sealed class ActivityView
{
    private readonly ActivityLog _log;
    private readonly int[]       _indices;
    private readonly long[]      _kindCounts;

    /// <summary>
    /// Both arrays are kept as passed, without copying, so the caller must not change them
    /// afterwards.
    /// </summary>
    internal ActivityView (ActivityLog log, int[] indices, long[] kindCounts)
    {
        _log = log;
        _indices = indices;
        _kindCounts = kindCounts;
    }

    public ActivityLog Log => _log;

    /// <summary>
    /// Hands out the array itself behind a read-only interface rather than a copy.
    /// </summary>
    public IReadOnlyList<int> Indices => _indices;

    public int Count => _indices.Length;

    /// <summary>
    /// Indexed by the kind's byte value, so kindCounts needs a slot for every kind. A kind past its
    /// end throws.
    /// </summary>
    public long CountOf (ActivityKind kind) => _kindCounts[(byte) kind];

    /// <summary>
    /// The number of entries from <paramref name="position"/> on whose events fall on the same local
    /// day as the one at <paramref name="position"/>; at least 1 for any position below Count.
    /// </summary>
    public int DayRun (int position)
    {
        var day = _log.Events[_indices[position]].Day;
        var end = position + 1;
        while (end < _indices.Length && _log.Events[_indices[end]].Day == day)
            end++;
        return end - position;
    }
}
