/*
 * Turns a list of calendar events into iCalendar text and can save it to a file. WriteAsync calls
 * Write with the current UTC time, and Write builds the calendar in a fixed order: header, an
 * optional calendar name and color, one VTIMEZONE per zone used, then the events. Top-level events
 * come before detached occurrences. Write builds a `masters` map once and passes it to
 * AppendEvent, Form and IsChild, which use it to decide whether an event is a child of another.
 * Each date value goes through DateProperty in the event's TimeForm, and each output line goes
 * through AppendFolded.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Valdetec.Core.Categories;

namespace Valdetec.Desktop.Services;

/// <summary>Writes events as an RFC 5545 iCalendar file.</summary>
public static partial class IcsWriter {
    /// <summary>Saves events and every needed time-zone rule to <paramref name="path"/>.</summary>
    public static async Task WriteAsync(
        string path,
        IReadOnlyList<CalendarEvent> events,
        CancellationToken cancellationToken) {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(events);

        string ics = Write(events, DateTimeOffset.UtcNow, cancellationToken);
        // UTF8Encoding(false) writes the file without a byte-order mark. The text is built fully
        // in memory before any file I/O starts.
        await File.WriteAllTextAsync(path, ics, new UTF8Encoding(false), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Uses a caller-supplied timestamp so tests can inspect deterministic output.</summary>
    internal static string Write(
        IReadOnlyList<CalendarEvent> events,
        DateTimeOffset stamp,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(events);

        var builder = new StringBuilder();

        // The calendar header is written unconditionally, so an empty event list still yields a
        // valid VCALENDAR with no VEVENT or VTIMEZONE blocks.
        AppendFolded(builder, "BEGIN:VCALENDAR");
        AppendFolded(builder, "VERSION:2.0");
        AppendFolded(builder, "PRODID:-//Valdetec//Backup Export//EN");
        AppendFolded(builder, "CALSCALE:GREGORIAN");
        AppendFolded(builder, "METHOD:PUBLISH");

        // A calendar name is written only when every event carries the same non-empty
        // CalendarName. Mixed names, an empty name or an empty list write none.
        var calendarNames = events
            .Select(item => item.CalendarName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (calendarNames.Length == 1 && calendarNames[0].Length > 0) {
            AppendFolded(builder, "X-WR-CALNAME:" + Escape(calendarNames[0]));
            // Null colors are dropped and the rest are compared case-insensitively, so "#ff0000"
            // and "#FF0000" count as one color. A color is written, upper-cased, only if exactly
            // one remains and it has the #RRGGBB form.
            string[] calendarColors = events
                .Select(item => item.CalendarColor)
                .OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (calendarColors.Length == 1 && HexColor().IsMatch(calendarColors[0])) {
                AppendFolded(builder, "X-APPLE-CALENDAR-COLOR:" + calendarColors[0].ToUpperInvariant());
            }
        }

        // Holds every event that is not a detached occurrence, keyed by Id; an event counts as
        // detached only when both DetachedFromId and DetachedFromStart are set. TryAdd keeps the
        // first event seen for a repeated Id.
        var masters = new Dictionary<long, CalendarEvent>();
        foreach (CalendarEvent item in events) {
            if (item.DetachedFromId is not { } || item.DetachedFromStart is not { })
                masters.TryAdd(item.Id, item);
        }

        // The sorted ordinal key makes VTIMEZONE order independent of event order. FromYear keeps
        // the earliest local start year seen per zone. For example, events in one zone starting in
        // 2021 and 2019 give FromYear 2019, so the rules written cover both.
        var zones = new SortedDictionary<string, (TimeZoneInfo Zone, int FromYear)>(
            StringComparer.Ordinal);
        foreach (CalendarEvent item in events) {
            if (Form(item, masters) != TimeForm.Zoned || item.Start is not { } start)
                continue;

            string id = item.TimeZoneId;
            if (!CalendarTimeZones.TryFind(id, out TimeZoneInfo? zone))
                continue;

            int year = CalendarTimeZones.ToLocal(start, zone).Year;
            zones[id] = zones.TryGetValue(id, out (TimeZoneInfo Zone, int FromYear) existing)
                ? (zone, Math.Min(existing.FromYear, year))
                : (zone, year);
        }
        foreach ((string id, (TimeZoneInfo zone, int fromYear)) in zones)
            AppendTimeZone(builder, id, zone, fromYear);

        // Collects Ids used by more than one top-level event. Children are excluded because they
        // share their parent's UID on purpose.
        var sharedUidMasters = new HashSet<long>();
        foreach (long id in events
                     .Where(item => !IsChild(item, masters))
                     .GroupBy(item => item.Id)
                     .Where(group => group.Count() > 1)
                     .Select(group => group.Key))
            sharedUidMasters.Add(id);

        // One DTSTAMP value is shared by all events in this output.
        string eventStamp = Utc(stamp);
        IEnumerable<CalendarEvent> mastersToWrite = events.Where(item => !IsChild(item, masters));
        IEnumerable<CalendarEvent> detachedToWrite = events.Where(item => IsChild(item, masters));
        // Masters go first so each RECURRENCE-ID follows the series it refers to. Cancellation is
        // checked only between events, never inside one.
        foreach (CalendarEvent item in mastersToWrite.Concat(detachedToWrite)) {
            cancellationToken.ThrowIfCancellationRequested();
            AppendEvent(builder, item, masters, eventStamp,
                        sharedUidMasters.Contains(item.Id) && !IsChild(item, masters));
        }

        AppendFolded(builder, "END:VCALENDAR");
        return builder.ToString();
    }

    /// <summary>Writes one event using the least lossy iCalendar form available for it.</summary>
    private static void AppendEvent(
        StringBuilder builder,
        CalendarEvent item,
        Dictionary<long, CalendarEvent> masters,
        string dtStamp,
        bool sharedId) {
        TimeForm type = Form(item, masters);
        TimeZoneInfo? zone = type == TimeForm.Zoned
            && CalendarTimeZones.TryFind(item.TimeZoneId, out TimeZoneInfo? found)
                ? found
                : null;
        // IsChild has already confirmed that the parent Id is present in `masters`, so the indexer
        // cannot miss here.
        CalendarEvent? parent = IsChild(item, masters)
            ? masters[item.DetachedFromId!.Value]
            : null;

        AppendFolded(builder, "BEGIN:VEVENT");
        // A detached occurrence takes its parent's UID, which together with RECURRENCE-ID ties it
        // to that series.
        string uid = Uid(parent ?? item);
        // When several top-level events share an Id, the UTC start is inserted before "@" to keep
        // their UIDs distinct. For example, valdetec-calendar-42@local becomes
        // valdetec-calendar-42-<start as yyyyMMddTHHmmss>@local. An event with no start keeps the
        // plain UID.
        if (sharedId && item.Start is { } identityStart)
            uid = uid.Replace(
                "@",
                "-" + identityStart.UtcDateTime.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + "@",
                StringComparison.Ordinal);

        AppendFolded(builder, "UID:" + uid);
        AppendFolded(builder, "DTSTAMP:" + dtStamp);

        // RECURRENCE-ID uses the parent's TimeForm and zone rather than the child's, so it is
        // written the same way as the parent's DTSTART.
        if (parent is not null) {
            TimeForm recurrenceType = Form(parent, masters);
            TimeZoneInfo? recurrenceZone = recurrenceType == TimeForm.Zoned
                && CalendarTimeZones.TryFind(parent.TimeZoneId, out TimeZoneInfo? recurrenceTimeZone)
                    ? recurrenceTimeZone
                    : null;
            AppendFolded(builder,
                         DateProperty("RECURRENCE-ID", item.DetachedFromStart!.Value,
                                      recurrenceType, parent.TimeZoneId, recurrenceZone));
        }

        AppendFolded(builder, "SUMMARY:" + Escape(item.Title));
        if (item.CalendarName.Length > 0)
            AppendFolded(builder, "CATEGORIES:" + Escape(item.CalendarName));

        if (item.Start is { } start) {
            AppendFolded(builder, DateProperty("DTSTART", start, type, item.TimeZoneId, zone));

            // The date is taken from the UTC value. A missing end, or one before the start, counts
            // as the start. An end at exactly midnight after the start is kept as the exclusive
            // DTEND, so 2024-03-01 to 2024-03-03T00:00Z gives DTEND 20240303. Any other end moves
            // one day on: an end at 2024-03-03T12:00Z gives 20240304, and an end equal to the
            // start gives the next day.
            if (type == TimeForm.Date) {
                // iCalendar all-day DTEND is exclusive; preserve inclusive Valdetec ranges.
                DateTimeOffset displayedEnd = item.End is { } candidate && candidate >= start
                    ? candidate
                    : start;
                DateTime displayedEndDate = displayedEnd.UtcDateTime;
                DateTime endDate = displayedEndDate.TimeOfDay == TimeSpan.Zero && displayedEnd > start
                    ? displayedEndDate.Date
                    : displayedEndDate.Date.AddDays(1);
                AppendFolded(builder,
                             "DTEND;VALUE=DATE:" +
                             endDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            } else if (item.End is { } end && end >= start) {
                AppendFolded(builder, DateProperty("DTEND", end, type, item.TimeZoneId, zone));
            }
        }

        // A rule is written only when the event has a start. If the rule carries precomputed
        // starts, they are listed as sorted, unique RDATEs with DTSTART itself left out, and no
        // RRULE is written.
        if (item.Rule is { } rule && item.Start is { } ruleStart) {
            if (rule.CachedStarts is { } generatedStarts) {
                foreach (DateTimeOffset generatedStart in generatedStarts.Where(date => date != ruleStart)
                                                                 .Distinct()
                                                                 .Order()) {
                    AppendFolded(builder, DateProperty("RDATE", generatedStart, type, item.TimeZoneId, zone));
                }
            } else {
                AppendFolded(builder, "RRULE:" + RRule(rule, type, ruleStart, zone));
            }

            // EXDATEs are written only for events that have a rule, in the same form as DTSTART,
            // deduplicated and sorted.
            foreach (DateTimeOffset date in (item.ExceptionDates ?? Array.Empty<DateTimeOffset>())
                     .Distinct()
                     .Order()) {
                AppendFolded(builder, DateProperty("EXDATE", date, type, item.TimeZoneId, zone));
            }
        }

        // When Location is null, LOCATION falls back to the place's title and address.
        // AppendOptional skips the empty string that Place returns when both are blank.
        AppendOptional(builder, "LOCATION", item.Location ?? Place(item.Place));
        if (item.Place is { Latitude: { } latitude, Longitude: { } longitude }) {
            // Up to six decimals are written in invariant culture. GEO separates the two values
            // with ';', while the geo: URI below needs a ',', hence the Replace.
            string geoValue = string.Create(CultureInfo.InvariantCulture,
                                            $"{latitude:0.######};{longitude:0.######}");
            AppendFolded(builder, "GEO:" + geoValue);

            var structured = new StringBuilder("X-APPLE-STRUCTURED-LOCATION;VALUE=URI");
            if (item.Place.Address is { Length: > 0 } address)
                structured.Append(";X-ADDRESS=").Append(ParameterValue(address));
            // The structured location label uses the place title first and falls back to the
            // event's Location.
            if ((item.Place.Title ?? item.Location) is { Length: > 0 } label)
                structured.Append(";X-TITLE=").Append(ParameterValue(label));
            structured.Append(":geo:").Append(geoValue.Replace(';', ','));
            AppendFolded(builder, structured.ToString());
        }

        AppendOptional(builder, "DESCRIPTION", item.Notes);
        // URL and CONFERENCE are written only for absolute URIs without control characters. They
        // are emitted as given, without TEXT escaping.
        if (AbsoluteUri(item.Url) is { } url)
            AppendFolded(builder, "URL;VALUE=URI:" + url);
        if (AbsoluteUri(item.ConferenceUrl) is { } conferenceUrl)
            AppendFolded(builder, "CONFERENCE;VALUE=URI:" + conferenceUrl);

        AppendPeople(builder, item);

        // Both spellings of cancelled map to CANCELLED. Any other or null status writes no STATUS
        // line.
        string? status = item.Status switch {
            "Confirmed" => "CONFIRMED",
            "Tentative" => "TENTATIVE",
            "Cancelled" or "Canceled" => "CANCELLED",
            _ => null,
        };
        if (status is not null)
            AppendFolded(builder, "STATUS:" + status);

        (string? transparency, string? busyStatus) = item.Availability switch {
            "Free" => ("TRANSPARENT", "FREE"),
            "Busy" => ("OPAQUE", "BUSY"),
            "Tentative" => ("OPAQUE", "TENTATIVE"),
            "Unavailable" => ("OPAQUE", "OOF"),
            _ => (null, null),
        };
        // TRANSP and the Microsoft busy status are always written as a pair. An unrecognized
        // availability writes neither.
        if (transparency is not null) {
            AppendFolded(builder, "TRANSP:" + transparency);
            AppendFolded(builder, "X-MICROSOFT-CDO-BUSYSTATUS:" + busyStatus);
        }

        if (item.CreatedAt is { } created)
            AppendFolded(builder, "CREATED:" + Utc(created));
        if (item.ModifiedAt is { } modified)
            AppendFolded(builder, "LAST-MODIFIED:" + Utc(modified));
        // Duplicate alarms are removed using CalendarAlarm's own equality. A relative Offset wins
        // over an absolute At when both are set, and an alarm with neither is skipped. An empty
        // title falls back to "Reminder" as the alarm text.
        foreach (CalendarAlarm alarm in (item.AlarmTriggers ?? []).Distinct()) {
            string? trigger = alarm switch {
                { Offset: { } offset } => "TRIGGER:" + Duration(offset),
                { At: { } absolute } => "TRIGGER;VALUE=DATE-TIME:" + Utc(absolute),
                _ => null,
            };
            if (trigger is null)
                continue;

            AppendFolded(builder, "BEGIN:VALARM");
            AppendFolded(builder, "ACTION:DISPLAY");
            AppendFolded(builder, "DESCRIPTION:" + Escape(item.Title.Length > 0 ? item.Title : "Reminder"));
            AppendFolded(builder, trigger);
            AppendFolded(builder, "END:VALARM");
        }

        AppendFolded(builder, "END:VEVENT");
    }

    /// <summary>
    /// Writes organizer and attendee identity/response properties.
    /// </summary>
    private static void AppendPeople(StringBuilder builder, CalendarEvent item) {
        // The organizer is the first attendee flagged IsOrganizer. If that attendee's address
        // cannot be turned into a URI, no organizer line is written at all. The free-text
        // X-VALDETEC-ORGANIZER fallback is used only when no attendee is flagged.
        IReadOnlyList<CalendarParticipant> attendees = item.Attendees ?? [];
        CalendarParticipant? organizer = attendees.FirstOrDefault(person => person.IsOrganizer);
        if (organizer?.Address is { } organizerAddress &&
            CalendarAddress(organizerAddress) is { } organizerUri) {
            AppendFolded(builder, "ORGANIZER" + CommonName(organizer.Name) + ":" + organizerUri);
        } else if (organizer is null && !string.IsNullOrWhiteSpace(item.Organizer)) {
            AppendFolded(builder, "X-VALDETEC-ORGANIZER:" + Escape(item.Organizer));
        }

        foreach (CalendarParticipant person in attendees) {
            // An organizer with neither a known role nor a known status is not repeated as an
            // ATTENDEE. An organizer that has either one is listed as an attendee as well.
            if (person.IsOrganizer &&
                person.Status == CalendarParticipantStatus.Unknown &&
                person.Role == CalendarParticipantRole.Unknown)
                continue;

            // Attendees whose address gives no mailto:, tel: or absolute URI are dropped entirely.
            if (CalendarAddress(person.Address) is not { } address)
                continue;

            var line = new StringBuilder("ATTENDEE").Append(CommonName(person.Name));
            string? role = person.Role switch {
                CalendarParticipantRole.Required => "REQ-PARTICIPANT",
                CalendarParticipantRole.Optional => "OPT-PARTICIPANT",
                CalendarParticipantRole.Chair => "CHAIR",
                CalendarParticipantRole.NonParticipant => "NON-PARTICIPANT",
                _ => null,
            };
            string? status = person.Status switch {
                CalendarParticipantStatus.Pending => "NEEDS-ACTION",
                CalendarParticipantStatus.Accepted => "ACCEPTED",
                CalendarParticipantStatus.Declined => "DECLINED",
                CalendarParticipantStatus.Tentative => "TENTATIVE",
                CalendarParticipantStatus.Delegated => "DELEGATED",
                CalendarParticipantStatus.Completed => "COMPLETED",
                CalendarParticipantStatus.InProcess => "IN-PROCESS",
                _ => null,
            };
            // ROLE and PARTSTAT are left out for Unknown values rather than guessed.
            if (role is not null)
                line.Append(";ROLE=").Append(role);
            if (status is not null)
                line.Append(";PARTSTAT=").Append(status);

            AppendFolded(builder, line.Append(':').Append(address).ToString());
        }
    }

    /// <summary>
    /// Checks run in order: all-day wins over floating. A TZID is used only for recurring events
    /// and detached occurrences whose zone can be resolved. Every other timed event, including a
    /// one-off with a zone id, is written as a UTC instant.
    /// </summary>
    private static TimeForm Form(CalendarEvent item, IReadOnlyDictionary<long, CalendarEvent> masters) {
        if (item.AllDay) return TimeForm.Date;
        if (item.IsFloating) return TimeForm.Floating;
        return (item.Rule is not null || IsChild(item, masters)) &&
               CalendarTimeZones.TryFind(item.TimeZoneId, out _)
            ? TimeForm.Zoned
            : TimeForm.Utc;
    }

    /// <summary>
    /// A detached event whose parent is not in the list is not a child and is written as a
    /// standalone top-level event.
    /// </summary>
    private static bool IsChild(CalendarEvent item, IReadOnlyDictionary<long, CalendarEvent> masters) =>
        item.DetachedFromId is { } id && item.DetachedFromStart is not null && masters.ContainsKey(id);

    /// <summary>
    /// A birthday with a negative Id uses the magnitude, so Id -7 gives valdetec-birthday-7@local.
    /// Any other negative Id keeps its sign, as in valdetec-calendar--7@local.
    /// </summary>
    private static string Uid(CalendarEvent item) {
        if (item.IsBirthday && item.Id < 0) {
            return string.Create(CultureInfo.InvariantCulture,
                                 $"valdetec-birthday-{-item.Id}@local");
        }
        return string.Create(CultureInfo.InvariantCulture, $"valdetec-calendar-{item.Id}@local");
    }

    /// <summary>
    /// Date takes the UTC calendar date. Floating writes the UTC clock time without a 'Z'. Zoned
    /// converts to the zone's local time and adds TZID. Everything else, including Zoned without a
    /// resolved zone, is written as UTC with 'Z'.
    /// </summary>
    private static string DateProperty(
        string name,
        DateTimeOffset value,
        TimeForm form,
        string zoneId,
        TimeZoneInfo? zone) =>
        form switch {
            TimeForm.Date =>
                name + ";VALUE=DATE:" +
                value.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            TimeForm.Floating => name + ":" + Local(value.UtcDateTime),
            TimeForm.Zoned when zone is not null =>
                name + ";TZID=" + ParameterValue(zoneId) + ":" +
                Local(CalendarTimeZones.ToLocal(value, zone)),
            _ => name + ":" + Utc(value),
        };

    private static string RRule(
        CalendarRecurrence rule,
        TimeForm form,
        DateTimeOffset start,
        TimeZoneInfo? zone) {
        // Any frequency other than the three listed is written as YEARLY.
        var parts = new StringBuilder("FREQ=")
            .Append(rule.Frequency switch {
                CalendarFrequency.Daily => "DAILY",
                CalendarFrequency.Weekly => "WEEKLY",
                CalendarFrequency.Monthly => "MONTHLY",
                _ => "YEARLY",
            });

        // An interval of 1 or less is omitted, which iCalendar treats as 1.
        if (rule.Interval > 1) {
            parts.Append(CultureInfo.InvariantCulture, $";INTERVAL={rule.Interval}");
        }

        // A positive COUNT takes precedence over UNTIL, and a count of zero or less is ignored.
        // For UNTIL, zoned and UTC events both use a UTC value with 'Z', while date and floating
        // events match their DTSTART style.
        if (rule.Count is { } countValue && countValue > 0) {
            parts.Append(CultureInfo.InvariantCulture, $";COUNT={countValue}");
        } else if (rule.Until is { } until) {
            parts.Append(";UNTIL=");
            string text = form switch {
                TimeForm.Date => until.UtcDateTime.ToString(
                    "yyyyMMdd", CultureInfo.InvariantCulture),
                TimeForm.Floating => Local(until.UtcDateTime),
                _ => Utc(until),
            };
            parts.Append(text);
        }

        // Ordinals are kept only for monthly and yearly rules. So {-1, Friday} becomes "-1FR"
        // there but "FR" in a weekly rule, and duplicates that result from dropping the ordinal
        // are removed.
        if (rule.ByDay is { Count: > 0 } days) {
            bool ordinals = rule.Frequency is CalendarFrequency.Monthly or CalendarFrequency.Yearly;
            parts.Append(";BYDAY=").Append(string.Join(
                ',',
                days.Select(day => (ordinals && day.Ordinal != 0
                                     ? day.Ordinal.ToString(CultureInfo.InvariantCulture)
                                     : string.Empty) + DayCode(day.Day))
                    .Distinct(StringComparer.Ordinal)));
        }

        if (rule.ByMonthDay is { Count: > 0 } monthDays) {
            parts.Append(";BYMONTHDAY=").Append(string.Join(
                ',', monthDays.Select(day =>
                                          day.ToString(CultureInfo.InvariantCulture))));
        }

        var byMonth = rule.ByMonth;
        // A yearly rule with BYDAY or BYMONTHDAY but no BYMONTH would expand across the whole
        // year. Pinning it to the start's month keeps one occurrence per year. For example,
        // BYMONTHDAY=15 from a start on 15 June gives BYMONTH=6. The month comes from the zone's
        // local time when a zone is given.
        if ((byMonth is null || byMonth.Count == 0) &&
            rule.Frequency == CalendarFrequency.Yearly &&
            ((rule.ByDay?.Count ?? 0) > 0 || (rule.ByMonthDay?.Count ?? 0) > 0)) {
            DateTime anchor = zone is null
                ? start.UtcDateTime
                : CalendarTimeZones.ToLocal(start, zone);
            byMonth = new[] { anchor.Month };
        }
        if (byMonth is { Count: > 0 }) {
            parts.Append(";BYMONTH=").Append(string.Join(
                ',', byMonth.Select(month => month.ToString(
                                        CultureInfo.InvariantCulture))));
        }

        if (rule.BySetPosition is { Count: > 0 } positions) {
            parts.Append(";BYSETPOS=").Append(string.Join(
                ',', positions.Select(position => position.ToString(
                                          CultureInfo.InvariantCulture))));
        }

        // WKST matters here only for weekly rules with an interval above 1. Monday is the
        // iCalendar default, so it is left out.
        if (rule.Frequency == CalendarFrequency.Weekly &&
            rule.Interval > 1 &&
            rule.WeekStart != DayOfWeek.Monday) {
            parts.Append(";WKST=").Append(DayCode(rule.WeekStart));
        }

        return parts.ToString();
    }

    /// <summary>
    /// Any value outside Sunday to Friday maps to SA.
    /// </summary>
    private static string DayCode(DayOfWeek day) => day switch {
        DayOfWeek.Sunday => "SU",
        DayOfWeek.Monday => "MO",
        DayOfWeek.Tuesday => "TU",
        DayOfWeek.Wednesday => "WE",
        DayOfWeek.Thursday => "TH",
        DayOfWeek.Friday => "FR",
        _ => "SA",
    };

    private static void AppendTimeZone(
        StringBuilder builder,
        string id,
        TimeZoneInfo zone,
        int fromYear) {
        AppendFolded(builder, "BEGIN:VTIMEZONE");
        AppendFolded(builder, "TZID:" + id);

        // Adjustment rules that ended before the earliest needed year are skipped. Rules still in
        // force, or ending later, are all written.
        TimeZoneInfo.AdjustmentRule[] rules = zone.GetAdjustmentRules()
            .Where(rule => rule.DateEnd.Year >= fromYear)
            .ToArray();

        // TimeZoneInfo can expose no rules for a fixed zone. Use its offset in the
        // first needed year as the single observance so imports do not treat times as UTC.
        if (rules.Length == 0) {
            // The year is clamped to 1..9999 so the DateTime constructor cannot throw. The
            // observance is anchored at 1970 with the same offset before and after.
            TimeSpan offset = zone.GetUtcOffset(new DateTime(Math.Clamp(fromYear, 1, 9999), 1, 1));
            AppendObservance(builder, "STANDARD", new DateTime(1970, 1, 1), offset, offset, null);
        }

        foreach (TimeZoneInfo.AdjustmentRule rule in rules) {
            // BaseUtcOffsetDelta lets each rule carry the base offset in force during its own
            // period, rather than the zone's current one.
            TimeSpan standardOffset = zone.BaseUtcOffset + rule.BaseUtcOffsetDelta;
            // Observances start no earlier than the rule's own start, the year before the first
            // needed year, or 1601. For example, a rule from 2007 with fromYear 2020 starts in
            // 2019.
            int ruleStartYear = Math.Max(rule.DateStart.Year, Math.Max(fromYear - 1, 1601));
            // UNTIL is the last second of the rule's final day in standard local time, converted
            // to UTC. For example, DateEnd 2010-12-31 at +01:00 gives 20101231T225959Z. Rules
            // ending in year 9999 are treated as open-ended.
            string? until = rule.DateEnd.Year < 9999
                ? Utc(new DateTimeOffset(rule.DateEnd.Date.AddDays(1).AddSeconds(-1),
                                         TimeSpan.Zero) - standardOffset)
                : null;

            // A rule without daylight saving becomes one STANDARD observance with equal from and
            // to offsets.
            if (rule.DaylightDelta == TimeSpan.Zero) {
                AppendObservance(builder, "STANDARD", new DateTime(ruleStartYear, 1, 1),
                                 standardOffset, standardOffset, null);
                continue;
            }

            // Each daylight-saving rule is written as a pair: DAYLIGHT moves from the standard to
            // the daylight offset at the start transition, and STANDARD moves back at the end
            // transition.
            TimeSpan daylightOffset = standardOffset + rule.DaylightDelta;
            AppendObservance(
                builder, "DAYLIGHT",
                Transition(rule.DaylightTransitionStart, ruleStartYear),
                standardOffset, daylightOffset,
                Recurrence(rule.DaylightTransitionStart, until));
            AppendObservance(
                builder, "STANDARD",
                Transition(rule.DaylightTransitionEnd, ruleStartYear),
                daylightOffset, standardOffset,
                Recurrence(rule.DaylightTransitionEnd, until));
        }

        AppendFolded(builder, "END:VTIMEZONE");
    }

    private static void AppendObservance(
        StringBuilder builder,
        string kind,
        DateTime start,
        TimeSpan from,
        TimeSpan to,
        string? rule) {
        AppendFolded(builder, "BEGIN:" + kind);
        AppendFolded(builder, "DTSTART:" + Local(start));
        AppendFolded(builder, "TZOFFSETFROM:" + Offset(from));
        AppendFolded(builder, "TZOFFSETTO:" + Offset(to));
        if (rule is not null) AppendFolded(builder, "RRULE:" + rule);
        AppendFolded(builder, "END:" + kind);
    }

    private static DateTime Transition(TimeZoneInfo.TransitionTime transition, int year) {
        int day;
        // A fixed-date rule is clamped to the month length, so day 31 in April becomes the 30th.
        if (transition.IsFixedDateRule) {
            day = Math.Min(transition.Day, DateTime.DaysInMonth(year, transition.Month));
        } else {
            // For a floating rule, find the first matching weekday, then add whole weeks. Example:
            // Sunday of week 2 in March 2024 starts from March 1, a Friday, giving (0 - 5 + 7) % 7
            // = 2, so day 3, plus 7, so day 10. Week 5 means "last", so any overshoot steps back
            // one week.
            DateTime first = new(year, transition.Month, 1);
            int target = (int)transition.DayOfWeek;
            int current = (int)first.DayOfWeek;
            day = 1 + ((target - current + 7) % 7) + (transition.Week - 1) * 7;
            while (day > DateTime.DaysInMonth(year, transition.Month)) day -= 7;
        }

        // TransitionTime.TimeOfDay is a DateTime, and only its clock part is added to the date.
        return new DateTime(year, transition.Month, day) +
               transition.TimeOfDay.TimeOfDay;
    }

    private static string Recurrence(
        TimeZoneInfo.TransitionTime transition,
        string? until) {
        // Week 5 is written as -1, the last such weekday of the month. A last-Sunday-in-March rule
        // therefore becomes FREQ=YEARLY;BYMONTH=3;BYDAY=-1SU.
        string rule = transition.IsFixedDateRule
            ? string.Create(CultureInfo.InvariantCulture, $"BYMONTHDAY={transition.Day}")
            : string.Create(CultureInfo.InvariantCulture,
                            $"BYDAY={(transition.Week >= 5 ? -1 : transition.Week)}{DayCode(transition.DayOfWeek)}");

        return string.Create(CultureInfo.InvariantCulture,
                             $"FREQ=YEARLY;BYMONTH={transition.Month};{rule}") +
               (until is null ? string.Empty : ";UNTIL=" + until);
    }

    /// <summary>
    /// The sign is written explicitly, including '+' for zero, so the result looks like "+0000",
    /// "-0330" or "+0545". Seconds are appended only when they are not zero.
    /// </summary>
    private static string Offset(TimeSpan offset) {
        char sign = offset < TimeSpan.Zero ? '-' : '+';
        TimeSpan magnitude = offset.Duration();
        string digits = magnitude.Seconds == 0 ? "hhmm" : "hhmmss";
        return sign + magnitude.ToString(digits, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The offset is rounded to whole seconds. Exact multiples of a week use the W form. Otherwise
    /// days, hours, minutes and seconds are written, with zero parts left out. Examples: -15
    /// minutes gives "-PT15M", 90 minutes "PT1H30M", one day "P1D", seven days "P1W", and zero
    /// "PT0S".
    /// </summary>
    private static string Duration(TimeSpan offset) {
        long totalSeconds = (long)Math.Round(offset.TotalSeconds);
        var result = new StringBuilder(totalSeconds < 0 ? "-P" : "P");
        totalSeconds = Math.Abs(totalSeconds);
        if (totalSeconds != 0 && totalSeconds % 604800 == 0)
            return result.Append(CultureInfo.InvariantCulture, $"{totalSeconds / 604800}W").ToString();

        long days = totalSeconds / 86400;
        long hours = totalSeconds % 86400 / 3600;
        long minutes = totalSeconds % 3600 / 60;
        long seconds = totalSeconds % 60;
        if (days > 0) result.Append(CultureInfo.InvariantCulture, $"{days}D");
        if (hours > 0 || minutes > 0 || seconds > 0 || days == 0) {
            result.Append('T');
            if (hours > 0) result.Append(CultureInfo.InvariantCulture, $"{hours}H");
            if (minutes > 0) result.Append(CultureInfo.InvariantCulture, $"{minutes}M");
            if (seconds > 0 || (hours == 0 && minutes == 0))
                result.Append(CultureInfo.InvariantCulture, $"{seconds}S");
        }
        return result.ToString();
    }

    private static string? Place(CalendarPlace? place) {
        if (place is null) return null;
        // Non-blank parts are joined, so title "Office" and address "Main St 1" give "Office, Main
        // St 1". When both are blank the result is empty, not null.
        IEnumerable<string> parts = new[] { place.Title, place.Address }
            .Where(part => !string.IsNullOrWhiteSpace(part))!;
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Values that already carry a scheme must pass AbsoluteUri. Values containing '@' become
    /// mailto: with spaces removed. Anything else keeps only digits and '+', and needs at least
    /// three digits to become tel:, so "(555) 01-23" gives "tel:5550123".
    /// </summary>
    private static string? CalendarAddress(string? address) {
        if (string.IsNullOrWhiteSpace(address)) return null;

        string value = address.Trim();
        if (UriScheme().IsMatch(value)) return AbsoluteUri(value);
        if (value.Contains('@', StringComparison.Ordinal))
            return "mailto:" + value.Replace(" ", string.Empty, StringComparison.Ordinal);
        string phone = new(value.Where(c => char.IsAsciiDigit(c) || c == '+').ToArray());
        return phone.Count(char.IsAsciiDigit) < 3 ? null : "tel:" + phone;
    }

    /// <summary>
    /// A blank name yields no CN parameter at all, not an empty one.
    /// </summary>
    private static string CommonName(string? name) =>
        string.IsNullOrWhiteSpace(name) ? string.Empty : ";CN=" + ParameterValue(name.Trim());

    /// <summary>
    /// Line breaks become ", " and double quotes become apostrophes, since a parameter value cannot
    /// hold DQUOTE. Values with ':', ';' or ',' are then quoted, so "Room 4\nFloor 2" becomes "Room
    /// 4, Floor 2" in quotes.
    /// </summary>
    private static string ParameterValue(string value) {
        string cleaned = string.Join(
            ", ",
            value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Replace("\"", "'", StringComparison.Ordinal);
        return cleaned.IndexOfAny([':', ';', ',']) < 0 ? cleaned : "\"" + cleaned + "\"";
    }

    /// <summary>
    /// The trimmed text is returned as given, not in Uri's normalized form.
    /// </summary>
    private static string? AbsoluteUri(string? value) {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string trimmed = value.Trim();
        // Uri.TryCreate accepts control characters from percent-decoded input. Those
        // cannot be safely folded or transported as an iCalendar property value.
        return Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri) &&
               !trimmed.Any(char.IsControl)
            ? uri.OriginalString
            : null;
    }

    /// <summary>
    /// The value is converted to UTC first, so the output is the same whatever offset the input
    /// carried.
    /// </summary>
    private static string Utc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// The DateTime's clock fields are written as they are, with no conversion and no 'Z'.
    /// </summary>
    private static string Local(DateTime value) =>
        value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);

    private static void AppendOptional(StringBuilder builder, string name, string? value) {
        if (!string.IsNullOrWhiteSpace(value))
            AppendFolded(builder, name + ":" + Escape(value));
    }

    /// <summary>Escapes text for a required iCalendar TEXT property value.</summary>
    private static string Escape(string value) {
        // Backslash, ';', ',' and line breaks are escaped. CRLF collapses to a single \n, and a
        // lone CR also becomes \n. Other control characters except tab are dropped, so "a,b\r\nc"
        // becomes "a\,b\nc".
        var result = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++) {
            char c = value[i];
            switch (c) {
                case '\\':
                    result.Append("\\\\");
                    break;
                case ';':
                    result.Append("\\;");
                    break;
                case ',':
                    result.Append("\\,");
                    break;
                case '\n':
                    result.Append("\\n");
                    break;
                case '\r' when i + 1 < value.Length && value[i + 1] == '\n':
                    break;
                case '\r':
                    result.Append("\\n");
                    break;
                default:
                    if (!char.IsControl(c) || c == '\t') result.Append(c);
                    break;
            }
        }
        return result.ToString();
    }

    /// <summary>Adds one logical property, folded to at most 75 UTF-8 bytes per physical line.</summary>
    private static void AppendFolded(StringBuilder builder, string line) {
        // Bytes are counted per character as UTF-8, and a surrogate pair is kept together so a
        // fold never splits it. When the next character would exceed 75 bytes, the line breaks
        // with CRLF plus a space, and the new line starts at 1 byte to count that space. The check
        // on lineStart guarantees at least one character per physical line, and every logical line
        // ends with CRLF.
        const int maxBytes = 75;
        int used = 0;
        int lineStart = 0;

        for (int i = 0; i < line.Length;) {
            int size = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
            int bytes = System.Text.Encoding.UTF8.GetByteCount(line, i, size);
            if (used + bytes > maxBytes && i > lineStart) {
                builder.Append(line, lineStart, i - lineStart).Append("\r\n ");
                lineStart = i;
                used = 1;
            }
            used += bytes;
            i += size;
        }

        builder.Append(line, lineStart, line.Length - lineStart).Append("\r\n");
    }

    /// <summary>
    /// Matches exactly '#' followed by six hex digits, in either case.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex HexColor();

    /// <summary>
    /// Matches a leading URI scheme: a letter, then letters, digits, '+', '.' or '-', then ':'.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9+.-]*:", RegexOptions.CultureInvariant)]
    private static partial Regex UriScheme();

    /// <summary>
    /// Decides how DateProperty and RRule render a date: UTC with 'Z', floating local time without
    /// a zone, date only, or local time with a TZID.
    /// </summary>
    private enum TimeForm {
        Utc,
        Floating,
        Date,
        Zoned,
    }
}
