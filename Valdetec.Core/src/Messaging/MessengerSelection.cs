/*
 * Tracks a client's selected conversations or messages in one of two modes: an explicit set of
 * included keys, or every row matching a query, named by a signature, minus an excluded set.
 * MessengerSelectionSet is the mutable working state, and Snapshot copies it into an immutable
 * MessengerSelectionSnapshot whose SelectedCount and Contains follow the same rules.
 */
namespace Valdetec.Core.Messaging;

/// <summary>Durable identity for a selected conversation or message.</summary>
public readonly record struct MessengerSelectionKey(
    MessengerAppId App,
    MessengerSelectionKind Kind,
    string Id);

/// <summary>Immutable point-in-time checkpoint of a client selection.</summary>
public sealed record MessengerSelectionSnapshot(
    bool SelectsAllMatching,
    string? QuerySignature,
    long? MatchingCount,
    IReadOnlySet<MessengerSelectionKey> Included,
    IReadOnlySet<MessengerSelectionKey> Excluded)
{
    /// <summary>
    /// In select-all mode the count is the matching count minus exclusions, floored at zero; 10
    /// matches with 3 excluded gives 7, and an unknown matching count gives null.
    /// </summary>
    public long? SelectedCount => SelectsAllMatching
        ? MatchingCount is { } count ? Math.Max(0, count - Excluded.Count) : null
        : Included.Count;

    public bool Contains(MessengerSelectionKey key, string? querySignature = null)
    {
        // In select-all mode a key counts only when the caller passes the same signature, compared
        // ordinally, so a null or different signature yields false.
        return SelectsAllMatching
            ? string.Equals(QuerySignature, querySignature, StringComparison.Ordinal) &&
              !Excluded.Contains(key)
            : Included.Contains(key);
    }
}

/// <summary>Manually checkpointed client selection state.</summary>
public sealed class MessengerSelectionSet
{
    private readonly HashSet<MessengerSelectionKey> _included = [];
    private readonly HashSet<MessengerSelectionKey> _excluded = [];

    public bool SelectsAllMatching { get; private set; }
    public string? QuerySignature { get; private set; }
    public long? MatchingCount { get; private set; }

    public bool IsEmpty => !SelectsAllMatching && _included.Count == 0;
    public long? SelectedCount => SelectsAllMatching
        ? MatchingCount is { } count ? Math.Max(0, count - _excluded.Count) : null
        : _included.Count;

    public bool Contains(MessengerSelectionKey key, string? querySignature = null)
    {
        return SelectsAllMatching
            ? string.Equals(QuerySignature, querySignature, StringComparison.Ordinal) &&
              !_excluded.Contains(key)
            : _included.Contains(key);
    }

    public void SelectOnly(MessengerSelectionKey key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key.Id);

        // Clear also leaves select-all mode, so the result is always an explicit selection of this
        // one key.
        Clear();
        _included.Add(key);
    }

    public void Add(MessengerSelectionKey key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key.Id);

        // In select-all mode the key is already covered by the query, so adding it only lifts any
        // exclusion.
        if (SelectsAllMatching)
        {
            _excluded.Remove(key);
        }
        else
        {
            _included.Add(key);
        }
    }

    public void Toggle(MessengerSelectionKey key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key.Id);

        if (SelectsAllMatching)
        {
            // HashSet.Add returns false when the key is present, so a second toggle removes it; in
            // select-all mode toggling flips exclusion instead of inclusion.
            if (!_excluded.Add(key))
            {
                _excluded.Remove(key);
            }
        }
        else if (!_included.Add(key))
        {
            _included.Remove(key);
        }
    }

    public void AddRange(IEnumerable<MessengerSelectionKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);

        foreach (var key in keys)
        {
            Add(key);
        }
    }

    public int RemoveWhere(Predicate<MessengerSelectionKey> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        // Only the included set is touched, and that set stays empty in select-all mode, so there
        // this returns 0 and leaves exclusions alone.
        return _included.RemoveWhere(predicate);
    }

    /// <summary>
    /// Selects the entire result of a query even though individual rows may not
    /// be materialized yet.
    /// </summary>
    public void SelectAllMatching(string querySignature, long? matchingCount = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(querySignature);
        // A null count is checked as 0, so it passes and leaves the matching count unknown.
        ArgumentOutOfRangeException.ThrowIfLessThan(matchingCount ?? 0, 0);

        _included.Clear();
        _excluded.Clear();
        SelectsAllMatching = true;
        QuerySignature = querySignature;
        MatchingCount = matchingCount;
    }

    public void Clear()
    {
        _included.Clear();
        _excluded.Clear();
        SelectsAllMatching = false;
        QuerySignature = null;
        MatchingCount = null;
    }

    public MessengerSelectionSnapshot Snapshot()
    {
        // The sets are copied so later edits to this selection do not show through the snapshot.
        return new MessengerSelectionSnapshot(
            SelectsAllMatching,
            QuerySignature,
            MatchingCount,
            new HashSet<MessengerSelectionKey>(_included),
            new HashSet<MessengerSelectionKey>(_excluded));
    }
}
