/*
 * Paging and ordering settings for a catalog listing, defaulting to ascending name order, folders
 * first, offset 0, limit 1000.
 */
namespace Valdetec.Core.Catalog;

/// <param name="ContainersOnly">Only folders and domain roots.</param>
public sealed record ListOptions(
    SortKey Sort = SortKey.Name,
    bool Descending = false,
    bool DirectoriesFirst = true,
    long Offset = 0,
    int Limit = 1000,
    bool ContainersOnly = false)
{
    /// <summary>
    /// One shared instance built from every parameter default.
    /// </summary>
    public static ListOptions Default { get; } = new();
}
