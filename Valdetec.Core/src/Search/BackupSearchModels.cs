using System.Diagnostics.CodeAnalysis;
using Valdetec.Core.Categories;

namespace Valdetec.Core.Search;

/// <summary>One search match: a data set and the row in it that matched.</summary>
public sealed record DataSetMatch(IDataSet DataSet, int Row);

/// <summary>One hit of a section search, with what is shown for it.</summary>
public abstract record BackupSearchHit(BackupSearchSection Section, SearchSnippet Title, string Detail, SearchSnippet Snippet, DateTimeOffset? When);

/// <summary>A search hit that also carries the item it was found in and, where known, that item's position.</summary>
public sealed record BackupSearchHit<T>(BackupSearchSection Section, SearchSnippet Title, string Detail, SearchSnippet Snippet, DateTimeOffset? When, T Item, int Index = -1) : BackupSearchHit(Section, Title, Detail, Snippet, When);

/// <summary>
/// What one section's search found: the matching hits, how many matched, whether that count is only
/// a lower bound, the problem when the section could not be read, and progress when the search is
/// still partial.
/// </summary>
public sealed record SectionSearchResult(BackupSearchSection Section, IReadOnlyList<BackupSearchHit> Hits,
    int MatchCount, bool MoreThanCounted = false, string? Problem = null,
    bool IsPartial = false, string? Progress = null)
{
    /// <summary>
    /// Any non-null Problem marks the section unavailable, whatever Hits and MatchCount hold.
    /// </summary>
    public bool IsUnavailable => Problem is not null;

    /// <summary>
    /// Gives no hits and a zero count with MoreThanCounted and IsPartial false, so a zero here
    /// means the section was not read, not that nothing matched.
    /// </summary>
    public static SectionSearchResult Unavailable(BackupSearchSection section, string problem) =>
        new(section, [], 0, Problem: problem);
}
