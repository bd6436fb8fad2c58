namespace Valdetec.Core.Categories;

/// <summary>
/// The caller-facing state of an optional email category.
/// </summary>
public enum CategoryAvailability
{
    /// <summary>
    /// Enabled is the first member, so a default or uninitialized CategoryAvailability value reads
    /// as Enabled.
    /// </summary>
    Enabled,
    Disabled
}

/// <summary>
/// Summary supplied by a category: an item count, the noun for those items,
/// and an optional note.
/// </summary>
public sealed record CategorySummary(
    long ItemCount,
    string ItemNoun,
    string? Note = null);

/// <summary>
/// The availability of a category with an optional reason for display.
/// </summary>
public sealed record CategoryPresence(
    CategoryAvailability Availability,
    string? Reason = null);
