namespace Valdetec.Core.Categories;

/// <summary>A calendar stored on the device, with the account it syncs under when there is one.</summary>
/// <param name="Id">The store-assigned calendar identifier.</param>
/// <param name="Title">The calendar's display name.</param>
/// <param name="Color">The calendar's colour, as displayed, or <see langword="null" />.</param>
/// <param name="Account">The account the calendar lives under (for example an email address), or <see langword="null" />.</param>
/// <param name="Kind">Whether the calendar is account-backed or device-local.</param>
/// <param name="DisplayOrder">The store's chosen visual order; equal values retain
/// source row order.</param>
public sealed record CalendarInfo(
    long Id,
    string? Title,
    string? Color,
    string? Account,
    CalendarKind Kind,
    int DisplayOrder = 0);

/// <summary>An attendee on a calendar event.</summary>
/// <param name="Name">The attendee's name, if known.</param>
/// <param name="Address">The attendee's address (usually an email), if known.</param>
/// <param name="Role">The attendee's role on the event.</param>
/// <param name="Status">The attendee's response.</param>
/// <param name="IsOrganizer">Whether this attendee organized the event.</param>
/// <param name="IsSelf">Whether this attendee is the calendar's owner.</param>
public sealed record CalendarParticipant(
    string? Name,
    string? Address,
    CalendarParticipantRole Role,
    CalendarParticipantStatus Status,
    bool IsOrganizer,
    bool IsSelf);

/// <summary>A single alarm attached to an event or a to-do.</summary>
/// <param name="Offset">How long before the event the alarm is set to fire, if relative to the event.</param>
/// <param name="At">An absolute time the alarm fires at, if not relative to the event.</param>
public sealed record CalendarAlarm(
    TimeSpan? Offset,
    DateTimeOffset? At);

/// <summary>A location attached to a calendar event.</summary>
/// <param name="Title">The location's display title, if any.</param>
/// <param name="Address">The location's geocoded or typed address, if any.</param>
/// <param name="Latitude">The latitude, in degrees, if a coordinate was recorded.</param>
/// <param name="Longitude">The longitude, in degrees, if a coordinate was recorded.</param>
public sealed record CalendarPlace(
    string? Title,
    string? Address,
    double? Latitude,
    double? Longitude);

/// <summary>A weekday used by a recurrence rule, with an optional week-of-month ordinal.</summary>
/// <param name="Day">The weekday.</param>
/// <param name="Ordinal">A non-zero number of weeks when the weekday is week-of-month scoped; negative values count from the end of the month, and zero for every week.</param>
public sealed record CalendarWeekday(
    DayOfWeek Day,
    int Ordinal = 0);
