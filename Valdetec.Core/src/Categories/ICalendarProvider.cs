#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valdetec.Core.Categories;

/// <summary>
/// Capability: source-agnostic read of calendar events. Platforms implement
/// this against whatever source applies. Different sources, same model; no source's
/// vocabulary leaks into the abstraction.
/// </summary>
public interface ICalendarProvider : ICategoryProvider
{
    /// <summary>
    /// Every provider must implement this, since unlike ListCalendarsAsync it has no default body;
    /// a new source has to supply at least the event list.
    /// </summary>
    Task<IReadOnlyList<CalendarEvent>> ListAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The calendars a provider knows about. Default empty keeps this
    /// capability additive for every provider.
    /// </summary>
    Task<IReadOnlyList<CalendarInfo>> ListCalendarsAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<CalendarInfo>>(Array.Empty<CalendarInfo>());
}
