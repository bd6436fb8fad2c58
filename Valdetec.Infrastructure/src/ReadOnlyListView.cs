using System.Collections;

namespace Valdetec.Infrastructure;

/// <summary>
/// A read-only view over a list the caller has finished filling, so results are handed out
/// without a copy and cannot be cast back and changed.
/// </summary>
public sealed class ReadOnlyListView<T>(IList<T> items) : IReadOnlyList<T>
{
    private readonly IList<T> _items = items ?? throw new ArgumentNullException(nameof(items));

    public T this[int index] => _items[index];

    public int Count => _items.Count;

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A list of exactly one item, without an array behind it.</summary>
public sealed class SingleItemList<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
