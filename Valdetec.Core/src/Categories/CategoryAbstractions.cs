namespace Valdetec.Core.Categories;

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
