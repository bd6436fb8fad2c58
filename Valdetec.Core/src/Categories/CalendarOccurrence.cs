/*
 * Ties a calendar event to one concrete start and an optional end time.
 */
using System.Collections.Immutable;
using Valdetec.Core;

namespace Valdetec.Core.Categories;

public sealed record CalendarOccurrence(
    CalendarEvent Event,
    DateTimeOffset Start,
    DateTimeOffset? End,
    DateTimeOffset? OriginalStart = null)
{
    /// <summary>
    /// True only when OriginalStart was supplied.
    /// </summary>
    public bool IsRepeat => OriginalStart.HasValue;
}
