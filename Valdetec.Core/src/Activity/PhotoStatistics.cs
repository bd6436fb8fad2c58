namespace Valdetec.Core.Activity;

/// <summary>Photos library counts.</summary>
public sealed record PhotoStatistics(
    long Photos,
    long Videos,
    long Favorites,
    DateTimeOffset? Earliest,
    DateTimeOffset? Latest)
{
    /// <summary>Photos plus videos.</summary>
    public long Total => Photos + Videos;
}
