namespace Valdetec.Core.Categories;

/// <summary>A normalised face box: the key face's crop offsets and size, each as a fraction
/// (0..1) of the thumbnail.</summary>
public sealed record PhotoFace(PhotoAsset Photo, double CenterX, double CenterY, double Size);

/// <summary>One person; <see cref="Face"/> may be null.</summary>
public sealed record PhotoPerson(long Id, string Name, long PhotoCount, PhotoFace? Face);

/// <summary>A normalised set of person ids. <see cref="Together"/> keeps only photos showing
/// every one of them (multiple faces); otherwise a photo showing any of them passes.</summary>
public sealed record PhotoPeopleFilter
{
    /// <summary>Sorted and de-duplicated: a stable identity, so re-chosen sets compare
    /// equal.</summary>
    public PhotoPeopleFilter(IEnumerable<long> personIds, bool together = false)
    {
        ArgumentNullException.ThrowIfNull(personIds);
        // For example, {3, 1, 3} becomes [1, 3]. Empty input gives an empty list, with Together
        // false.
        PersonIds = [.. personIds.Distinct().Order()];
        // All-of over one person is the same photo set as any-of: normalise.
        Together = together && PersonIds.Count > 1;
    }

    public IReadOnlyList<long> PersonIds { get; }

    public bool Together { get; }

    /// <summary>
    /// Record equality would compare the list by reference, so it is compared element by element
    /// instead; this relies on the sorted order fixed in the constructor.
    /// </summary>
    public bool Equals(PhotoPeopleFilter? other) =>
        other is not null && Together == other.Together &&
        PersonIds.SequenceEqual(other.PersonIds);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Together);
        // Each id is hashed in order, so filters equal under Equals always get the same hash.
        foreach (var id in PersonIds) hash.Add(id);
        return hash.ToHashCode();
    }
}
