/*
 * Holds one activity source's records in init-only lists, plus a public per-person summary of
 * totals and first and last times.
 */
using Valdetec.Core.Categories;

namespace Valdetec.Core.Activity;

internal sealed class ActivitySourceBlock
{
    /// <summary>
    /// The required modifier makes every object initializer set Source, while each of the other
    /// members may be left null.
    /// </summary>
    public required ActivitySource Source { get; init; }
    public string? AppName { get; init; }
    public ActivityTexts? Texts { get; init; }
    public IReadOnlyList<string>? TextIds { get; init; }
    public IReadOnlyList<CallRecord>? Calls { get; init; }
    public IReadOnlyList<VoicemailRecord>? Voicemails { get; init; }
    public IReadOnlyList<NoteRecord>? Notes { get; init; }
    public IReadOnlyList<SafariBookmark>? Pages { get; init; }
}

/// <summary>Timeline activity totals for one person.</summary>
public sealed record ActivityPersonSummary(
    int Person,
    long Total,
    IReadOnlyList<long> ByKind,
    DateTimeOffset? First,
    DateTimeOffset? Last);
