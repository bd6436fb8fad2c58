/*
 * One person's activity totals and index, with Key and Name read through from the person.
 */
namespace Valdetec.Core.Activity;

public sealed record PersonHistorySummary(
    int Person,
    ActivityPerson Who,
    long Total,
    IReadOnlyList<long> ByKind,
    DateTimeOffset? First,
    DateTimeOffset? Last)
{
    public string Key => Who.Key;

    public string Name => Who.Name;
}
