/*
 * Immutable set of criteria for selecting activity events, built with init setters or
 * with-expressions, starting from the shared Everything default.
 */
using Valdetec.Core.Messaging;
using Valdetec.Core.Search;

namespace Valdetec.Core.Activity;

public sealed record ActivityFilter
{
    public ActivityKindSet Kinds { get; init; } = ActivityKindSet.All;

    public DateTimeOffset? From  { get; init; }

    public DateTimeOffset? To    { get; init; }

    public int? Person           { get; init; }

    public MessengerAppId? App   { get; init; }

    public SearchWords? Words    { get; init; }

    /// <summary>
    /// One shared instance with all kinds selected and every other criterion left null.
    /// </summary>
    public static ActivityFilter Everything { get; } = new();
}
