#nullable enable
using System;
using System.Collections.Generic;

namespace Valdetec.Core.Categories;

/// <summary>One calendar occurrence read from a platform calendar source.</summary>
// Every field after AllDay is optional, so producers and readers that don't know it are unchanged.
public sealed record CalendarEvent(
    long Id,
    DateTimeOffset? Start,
    DateTimeOffset? End,
    string Title,
    string CalendarName,
    bool AllDay,
    string? TimeZoneId = null,
    string? Location = null,
    string? Notes = null,
    string? Url = null,
    // Single-valued organizer; the full attendee set is in Attendees below.
    string? Organizer = null,
    IReadOnlyList<string>? Participants = null,
    string? Recurrence = null,
    IReadOnlyList<string>? Alarms = null,
    string? Status = null,
    string? Availability = null,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? ModifiedAt = null,
    // Which calendar the event belongs to, the calendar's display colour, and the
    // account/group title the calendar sits under.
    long? CalendarId = null,
    string? CalendarColor = null,
    string? Account = null,
    // Geo placement kept SEPARATE from the free-text Location.
    CalendarPlace? Place = null,
    // The full attendee set, distinct from the single-valued Organizer.
    IReadOnlyList<CalendarParticipant>? Attendees = null,
    // The event's OWN reminders, kept distinct from Alarms. The single-string
    // Recurrence is kept too, while Rule is its structured form.
    IReadOnlyList<CalendarAlarm>? AlarmTriggers = null,
    CalendarRecurrence? Rule = null,
    // Occurrences excluded from the series.
    IReadOnlyList<DateTimeOffset>? ExceptionDates = null,
    // An edited single occurrence of a recurring series: the id and original start of the
    // instance or series it overrides.
    long? DetachedFromId = null,
    DateTimeOffset? DetachedFromStart = null,
    // Floating wall-clock event: the timestamps carry local wall-clock components rather
    // than an instant.
    bool IsFloating = false,
    string? ConferenceUrl = null,
    // Date-only record that repeats every year (birthday/anniversary style).
    bool IsBirthday = false);
