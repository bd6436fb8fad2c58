/*
 * Ranks the people who have activity, using the log's per-person summaries, and matches a person
 * against search words by name and handles. People with a zero total are left out. Order is by
 * total, then most recent activity, then name ignoring case, then key ordinally.
 */
using System.Globalization;
using Valdetec.Core.Search;

namespace Valdetec.Core.Activity;

/// <summary>Lists people by their activity, most active first, and matches
/// them against search words.</summary>
public static class PersonHistory
{
    public const string ContactPrefix = "contact:";

    /// <summary>
    /// Writes the id in invariant digits, so 42 becomes contact:42 whatever the current culture.
    /// </summary>
    public static string ContactKey(long contactId)
        => ContactPrefix + contactId.ToString(CultureInfo.InvariantCulture);

    public static IReadOnlyList<PersonHistorySummary> List(ActivityLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        var people = log.People;
        IReadOnlyList<PersonHistorySummary> result =
        [
            .. log.PeopleSummaries
                .Where(summary => summary.Total > 0)
                .Select(summary => new PersonHistorySummary(
                    summary.Person, people[summary.Person],
                    summary.Total, summary.ByKind, summary.First, summary.Last))
                .OrderByDescending(summary => summary.Total)
                .ThenByDescending(summary => summary.Last ?? DateTimeOffset.MinValue)
                .ThenBy(summary => summary.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(summary => summary.Key, StringComparer.Ordinal),
        ];
        return result;
    }

    public static bool Matches(ActivityPerson person, SearchWords words)
    {
        ArgumentNullException.ThrowIfNull(person);
        ArgumentNullException.ThrowIfNull(words);
        var handles = person.Handles.ToArray();
        // The name is the only text searched alongside the handles.
        return words.Matches([person.Name], handles);
    }
}
