/*
 * Loads the calendar database from a backup once and turns it into a list of events and a list of
 * calendars. The database handle and the load are both lazy, so the first caller starts the work
 * and every later caller awaits the same task. Reader runs one SELECT per table and copes with
 * missing tables and columns. Builder then joins the rows by ROWID and owner ids into
 * CalendarEvent and CalendarInfo records. Events whose repeat rule cannot be parsed are gathered
 * during that pass and afterwards given start dates from the phone's own occurrence cache.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using static Valdetec.Infrastructure.Categories.SimpleCategoryDatabase;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Reads the phone's calendar from a backup: every event with its place,
/// participants, alarms and repeat rule, and the calendars that hold them.
/// Dates are Apple time; an event keeps the name of its time zone, and a
/// floating or all-day event keeps its wall-clock time.
/// </summary>
public sealed partial class CalendarProvider : ICalendarProvider
{
    private readonly SessionDatabases _databases;
    private readonly ILogger _logger;
    /// <summary>
    /// Opened at most once, on first use by the load or by SummarizeAsync, and every later caller
    /// awaits the same task.
    /// </summary>
    private readonly Lazy<Task<SimpleCategoryDatabase.Handle>> _handle;
    /// <summary>
    /// The one shared load runs with CancellationToken.None. A caller that cancels therefore only
    /// abandons its own wait, through WaitAsync, and cannot fault the result that other callers
    /// share.
    /// </summary>
    private readonly Lazy<Task<Loaded>> _loaded;

    public CalendarProvider(SessionDatabases databases, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(databases);
        _databases = databases;
        _logger = logger ?? NullLogger.Instance;
        _handle = new(() => OpenAsync(_databases, KnownDatabases.Calendar));
        _loaded = new(() => LoadAsync(CancellationToken.None));
    }

    public CategoryId Id => CategoryId.Calendar;

    public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken) =>
        _databases.ProbeAsync(KnownDatabases.Calendar, cancellationToken);

    public async Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken)
    {
        // Counting events triggers the full load if it has not run yet. The note comes from the
        // opened database handle, not from the load.
        var events = await ListAsync(cancellationToken).ConfigureAwait(false);
        var handle = await _handle.Value.ConfigureAwait(false);
        return new CategorySummary(events.Count, "event", handle.Note);
    }

    public async Task<IReadOnlyList<CalendarEvent>> ListAsync(CancellationToken cancellationToken) =>
        (await _loaded.Value.WaitAsync(cancellationToken).ConfigureAwait(false)).Events;

    public async Task<IReadOnlyList<CalendarInfo>> ListCalendarsAsync(CancellationToken cancellationToken) =>
        (await _loaded.Value.WaitAsync(cancellationToken).ConfigureAwait(false)).Calendars;

    private async Task<Loaded> LoadAsync(CancellationToken cancellationToken)
    {
        var handle = await _handle.Value.WaitAsync(cancellationToken).ConfigureAwait(false);
        return await GuardAsync("calendar", async () =>
        {
            // Reader borrows this connection for every table query, so all reading has to finish
            // inside this block before the connection is disposed when the block ends.
            var connection = await handle.Connections.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var connectionScope = connection.ConfigureAwait(false);
            // CalendarItem is the only table whose absence stops the load. Any other missing table
            // just reads as no rows.
            if (!await TableExistsAsync(connection, "CalendarItem").ConfigureAwait(false))
            {
                throw new BackupException("The calendar database in this backup has an unrecognized layout.");
            }
            return await new Builder(new Reader(connection, cancellationToken), _logger).BuildAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    [LoggerMessage(EventId = 1301, Level = LogLevel.Warning, Message = "Calendar event {EventId} repeats by a rule Valdetec cannot read ({Detail}); using the phone's {Count} cached occurrences instead.")]
    private static partial void LogRuleUnreadable(ILogger logger, long eventId, string detail, int count);

    [GeneratedRegex("^([+-]?[0-9]{1,2})?(SU|MO|TU|WE|TH|FR|SA)$", RegexOptions.CultureInvariant)]
    private static partial Regex WeekdayPattern();

    /// <summary>
    /// Used only when the calendar's own color column gives no valid hex value. The keys match
    /// without regard to case, so "Red" finds the red entry.
    /// </summary>
    private static readonly Dictionary<string, string> SymbolicColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = "#FF2968", ["orange"] = "#FF9500", ["yellow"] = "#FFCC00", ["green"] = "#63DA38",
        ["blue"] = "#1BADF8", ["purple"] = "#CC73E1", ["brown"] = "#A2845E",
    };

    /// <summary>
    /// The single result of a load, read by both list methods.
    /// </summary>
    private sealed record Loaded(IReadOnlyList<CalendarEvent> Events, IReadOnlyList<CalendarInfo> Calendars);

    /// <summary>
    /// One instance serves one load. BuildAsync reads every table up front, indexes the rows by
    /// ROWID or by owner id, makes one pass over the event rows, and then patches events that have
    /// unreadable rules.
    /// </summary>
    private sealed class Builder
    {
        private readonly Reader _reader;
        private readonly ILogger _logger;
        /// <summary>
        /// Stays empty until BuildAsync fills it, so Property returns null if it is called earlier.
        /// </summary>
        private Dictionary<string, string> _properties;
        /// <summary>
        /// Null when the property is missing or CalendarTimeZones does not recognise it. In that
        /// case the cached starts of floating events are left as stored.
        /// </summary>
        private TimeZoneInfo? _cacheZone;

        public Builder(Reader reader, ILogger logger)
        {
            _reader = reader;
            _logger = logger;
            _properties = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public async Task<Loaded> BuildAsync()
        {
            // The properties have to be read first, because Calendars looks up the birthday and
            // suggestions ids through Property, and the cache zone is needed later by
            // UseCachedOccurrencesAsync.
            _properties = await ReadPropertiesAsync().ConfigureAwait(false);
            _cacheZone = CalendarTimeZones.TryFind(Property("OccurrenceCacheTimeZone"), out var cacheZone)
                ? cacheZone
                : null;

            // Indexed by ROWID so that Calendars can find each calendar's store by store_id.
            var stores = Index(await _reader.ReadAsync("Store", ["ROWID", "name", "type"]).ConfigureAwait(false));
            var calendarRows = await _reader.ReadAsync("Calendar",
                ["ROWID", "store_id", "title", "color", "symbolic_color_name", "flags", "supported_entity_types", "display_order"]).ConfigureAwait(false);
            // Sorting descending by start_date, then by ROWID, makes the returned event list run
            // newest first. Reader drops any sort term whose column is missing.
            var eventRows = await _reader.ReadAsync("CalendarItem",
            [
                "ROWID", "summary", "location_id", "location", "description", "start_date", "start_tz",
                "end_date", "all_day", "calendar_id", "orig_item_id", "orig_date", "organizer_id", "organizer",
                "self_attendee_id", "status", "availability", "url", "last_modified", "creation_date", "birthday_id",
                "hidden", "entity_type", "conference", "conference_url", "phantom_master", "junk_status",
            ],
            ["-start_date", "ROWID"]).ConfigureAwait(false);
            var places = await _reader.ReadAsync("Location", ["ROWID", "title", "address", "latitude", "longitude", "item_owner_id"]).ConfigureAwait(false);
            var participants = await _reader.ReadAsync("Participant",
                ["ROWID", "entity_type", "status", "role", "identity_id", "owner_id", "email", "is_self"]).ConfigureAwait(false);
            var identities = Index(await _reader.ReadAsync("Identity",
                ["ROWID", "display_name", "address", "first_name", "last_name"]).ConfigureAwait(false));
            var alarmRows = await _reader.ReadAsync("Alarm",
                ["ROWID", "trigger_date", "trigger_interval", "calendaritem_owner_id", "owner_id", "disabled", "proximity"]).ConfigureAwait(false);
            var rules = await _reader.ReadAsync("Recurrence",
                ["ROWID", "frequency", "interval", "week_start", "count", "end_date", "specifier", "by_month_months", "owner_id"]).ConfigureAwait(false);
            var moves = await _reader.ReadAsync("ExceptionDate", ["ROWID", "owner_id", "date"]).ConfigureAwait(false);
            var calendars = Calendars(calendarRows, stores);
            var calendarsWithEvents = new HashSet<long>();
            // Locations are used in two ways: by their own ROWID for an event that names a
            // location_id, and through owningPlace for an event that only owns a Location row.
            var locationsById = Index(places);
            var owningPlace = new Dictionary<long, Row>();
            foreach (var row in places.All)
            {
                // Only a positive owner counts, and the first Location row for a given owner wins.
                if (row.Long("item_owner_id") is { } owner and > 0)
                {
                    owningPlace.TryAdd(owner, row);
                }
            }
            // Rows without an owner gather under key 0. The lookup returns an empty sequence for
            // any event with no participants, so the loop needs no existence check.
            var participantsByEvent = participants.All.ToLookup(row => row.Long("owner_id") ?? 0);
            var participantsById = Index(participants);
            // An alarm belongs to the event in calendaritem_owner_id, or else to the one in
            // owner_id.
            var alarmsByEvent = alarmRows.All.ToLookup(row => row.Long("calendaritem_owner_id") ?? row.Long("owner_id") ?? 0);
            var rulesByEvent = rules.All.ToLookup(row => row.Long("owner_id") ?? 0);
            // Exception dates that do not read as a date are dropped before grouping, which lets
            // the value selector assume a date is present.
            var movesByEvent = moves.All.Where(row => row.AppleDate("date") is not null)
                .ToLookup(row => row.Long("owner_id") ?? 0, row => row.AppleDate("date")!.Value);
            var shared = new List<CalendarEvent>(eventRows.All.Count);
            // Collected here and handled after the loop, because the cache patch replaces finished
            // events in the shared list.
            var unreadable = new List<(long Id, string Detail, bool Floating)>();
            foreach (var row in eventRows.All)
            {
                // Phantom rows, hidden rows and junk are not shown.
                if (row.Long("entity_type") == 3 || row.Long("hidden") is not null and not 0
                    || row.Long("junk_status") is > 0 || row.Long("phantom_master") == 1)
                {
                    continue;
                }
                // An event row without a ROWID gets id 0. It is still listed and joins only rows
                // whose owner is also missing.
                var id = row.Long("ROWID") ?? 0;
                // An event whose calendar_id matches no Calendar row is still listed, with the
                // title "Calendar" and with no color or account.
                var calendar = row.Long("calendar_id") is { } calendarId && calendars.TryGetValue(calendarId, out var found)
                    ? found : null;
                if (calendar is not null)
                {
                    calendarsWithEvents.Add(calendar.Id);
                }
                var allDay = row.Long("all_day") is not null and not 0;
                var floatZone = row.Text("start_tz");
                // All-day events and events whose start_tz is "_float" are floating. They get no
                // zone name, so their time is shown as stored wall-clock time.
                var floating = allDay || string.Equals(floatZone, "_float", StringComparison.Ordinal);
                var zoneName = floating ? null : floatZone;
                // A zone name that CalendarTimeZones cannot resolve leaves zone null, so the start
                // is shown as stored clock time, while zoneName is still kept on the event.
                var zone = CalendarTimeZones.TryFind(zoneName, out var parsedZone) ? parsedZone : null;
                var start = row.AppleDate("start_date");
                // A location_id that resolves takes precedence. Otherwise the Location row owned
                // by this event is used, if there is one.
                var place = Place(row.Long("location_id") is { } locId && locationsById.TryGetValue(locId, out var loc) ? loc : owningPlace.GetValueOrDefault(id));
                var (organizer, attendees) = People(row, participantsByEvent[id], participantsById, identities);
                // Floating events pass no zone, so absolute alarm times are described without zone
                // conversion.
                var alarms = AlarmTriggers(alarmsByEvent[id], out var alarmTexts, allDay, floating ? null : zone);
                string? ruleProblem = null;
                CalendarRecurrence? recurrence = null;
                var asRules = rulesByEvent[id].ToArray();
                // With more than one rule, only the first is used, and the event is still marked
                // unreadable so that cached occurrences back it up.
                if (asRules.Length > 1)
                {
                    recurrence = Rule(asRules[0], out _);
                    ruleProblem = "more than one rule";
                }
                else if (asRules.Length == 1)
                {
                    recurrence = Rule(asRules[0], out ruleProblem);
                }
                if (ruleProblem is not null)
                {
                    unreadable.Add((id, ruleProblem, floating));
                }
                // With a zone, the stored instant becomes local time in that zone. Without one,
                // the UTC clock reading is relabelled Unspecified and kept as wall-clock time.
                var localStart = start is { } raw
                    ? (zone is null ? DateTime.SpecifyKind(raw.UtcDateTime, DateTimeKind.Unspecified) : CalendarTimeZones.ToLocal(raw, zone))
                    : (DateTime?)null;
                if (recurrence is not null)
                {
                    if (recurrence.Frequency == CalendarFrequency.Yearly
                        && (recurrence.ByMonth is null || recurrence.ByMonth.Count == 0))
                    {
                        // A yearly rule with days but no month repeats in
                        // the month of the event's own start.
                        if ((recurrence.ByDay is { Count: > 0 } || recurrence.ByMonthDay is { Count: > 0 })
                            && localStart is { } local)
                        {
                            // For a start on 14 March local time, ByMonth becomes [3]. This is
                            // done even for a flagged rule, and a rule that already names months
                            // is left alone.
                            recurrence = recurrence with { ByMonth = [local.Month] };
                        }
                    }
                }
                // No rule gives no text. A rule with a problem gives the generic custom-schedule
                // line, and only a cleanly read rule is described in detail.
                var repeats = recurrence is null || ruleProblem is not null
                    ? (recurrence is null ? null : "Repeats on a custom schedule")
                    : CalendarText.Recurrence(recurrence, localStart, zone);

                // A changed occurrence keeps the series it came from and
                // the date it replaced.
                var orig = row.Long("orig_item_id");
                // A zero or negative original id counts as no original, and orig_date is then not
                // read either.
                orig = orig is > 0 ? orig : null;
                // Organizer-only entries, which People adds when the organizer is not among the
                // invitees, are left out of the attendee text. Participants whose text comes back
                // null are dropped by OfType.
                IReadOnlyList<string>? attendeeTexts = attendees.Count == 0 ? null
                    : [.. attendees.Where(person => !IsOrganizerOnly(person)).Select(CalendarText.Participant).OfType<string>()];
                var eventMoves = movesByEvent[id];
                // Exception dates are sorted ascending, and an event with none gets null rather
                // than an empty list.
                IReadOnlyList<DateTimeOffset>? exceptionDates = eventMoves.Any() ? [.. eventMoves.Order()] : null;
                // Every missing text has a fallback: "(no title)" for the summary, the raw
                // location column when the Location row gives no text, the raw organizer column
                // when no organizer participant is found, and the raw calendar_id when the
                // calendar is unknown. Status and availability codes outside their tables become
                // null.
                shared.Add(new CalendarEvent(
                    id,
                    start,
                    row.AppleDate("end_date"),
                    row.Text("summary") ?? "(no title)",
                    calendar?.Title ?? "Calendar",
                    allDay,
                    string.IsNullOrWhiteSpace(zoneName) ? null : zoneName,
                    LocationText(place) ?? row.Text("location"),
                    row.Text("description"),
                    row.Text("url"),
                    organizer is null ? row.Text("organizer") : CalendarText.Person(organizer.Name, organizer.Address),
                    attendeeTexts,
                    repeats,
                    alarmTexts.Count == 0 ? null : alarmTexts,
                    row.Long("status") switch
                    {
                        1 => "Confirmed",
                        2 => "Tentative",
                        3 => "Cancelled",
                        _ => null,
                    },
                    row.Long("availability") switch
                    {
                        0 => "Busy",
                        1 => "Free",
                        2 => "Tentative",
                        3 => "Unavailable",
                        _ => null,
                    },
                    row.AppleDate("creation_date"),
                    row.AppleDate("last_modified"),
                    calendar?.Id ?? row.Long("calendar_id"),
                    calendar?.Color,
                    calendar?.Account,
                    place,
                    attendees.Count == 0 ? null : attendees,
                    alarms.Count == 0 ? null : alarms,
                    recurrence,
                    exceptionDates,
                    orig,
                    orig is null ? null : row.AppleDate("orig_date"),
                    floating,
                    ConferenceUrl(row),
                    row.Long("birthday_id") is > 0 || calendar?.Kind == CalendarKind.Birthdays));
            }
            // Rules that could not be read fall back on the phone's
            // cached occurrences.
            if (unreadable.Count > 0)
            {
                // Replaces entries in shared by index, so it has to run before shared is handed
                // out in the result.
                await UseCachedOccurrencesAsync(shared, unreadable).ConfigureAwait(false);
            }
            // A calendar is listed if it has a visible event or if IsEventCalendar accepts it. The
            // list is ordered by store id, then by display order, then by title ignoring case.
            // Every calendar row is a key in calendars, so the indexer cannot miss.
            var sources = calendarRows.All
                .Where(row => calendarsWithEvents.Contains(row.Long("ROWID") ?? 0) || IsEventCalendar(row))
                .Select(row => (Info: calendars[row.Long("ROWID") ?? 0], Store: row.Long("store_id") ?? 0))
                .OrderBy(value => value.Store)
                .ThenBy(value => value.Info.DisplayOrder)
                .ThenBy(value => value.Info.Title, StringComparer.CurrentCultureIgnoreCase)
                .Select(value => value.Info)
                .ToArray();
            return new Loaded(shared, sources);
        }

        /// <summary>
        /// Accepts a calendar that supports events and is not read-only. A missing column does not
        /// reject it: with supported_entity_types 4 and no flags the result is true, and with flags
        /// 2 it is false.
        /// </summary>
        private static bool IsEventCalendar(Row row)
        {
            const long SupportsEvents = 1 << 2;
            const long ReadOnly = 1 << 1;
            if (row.Long("supported_entity_types") is { } types && (types & SupportsEvents) == 0)
            {
                return false;
            }
            return row.Long("flags") is not { } flags || (flags & ReadOnly) == 0;
        }

        private Dictionary<long, CalendarInfo> Calendars(Rows rows, Dictionary<long, Row> stores)
        {
            // An id property that is missing or not numeric gives null, which never equals a row
            // id, so only the title tests below can then mark that kind.
            var birthdayCalendar = ParseId(Property("BirthdayCalendarID"));
            var birthdayHolidayCalendar = ParseId(Property("FacebookBirthdayCalendarID"));
            var suggestionsCalendar = ParseId(Property("SuggestionsCalendarID"));
            var loaded = new Dictionary<long, CalendarInfo>();
            foreach (var row in rows.All)
            {
                var id = row.Long("ROWID") ?? 0;
                var storeId = row.Long("store_id");
                var store = storeId is { } found ? stores.GetValueOrDefault(found) : null;
                var storeType = store?.Long("type");
                var sourceTitle = CalendarTitle(row.Text("title"));
                // Store types 2 and 3 both count as accounts. A missing or other type stays
                // Unknown unless one of the birthday or suggestion checks below overrides it.
                var kind = storeType switch
                {
                    0 => CalendarKind.Local,
                    1 => CalendarKind.Subscription,
                    2 or 3 => CalendarKind.Account,
                    4 => CalendarKind.TaskList,
                    _ => CalendarKind.Unknown,
                };
                // A calendar named in the database's properties, or a
                // type-5 store's calendar known by its title, is a
                // birthday or suggestions calendar.
                if (id == birthdayCalendar || id == birthdayHolidayCalendar
                    || (storeType is null or 5 && sourceTitle == "Birthdays"))
                {
                    kind = CalendarKind.Birthdays;
                }
                else if (id == suggestionsCalendar
                    || (storeType == 5 && sourceTitle is "Found in Mail" or "Found in Apps"
                        or "Siri Found in Apps" or "Siri Suggestions"))
                {
                    kind = CalendarKind.Suggestions;
                }
                // Store type 0 gets the fixed local account label. Any other store shows its name,
                // which may be null.
                var account = storeType == 0 ? "On My iPhone" : store?.Text("name");
                // A valid hex color column wins. Otherwise a known symbolic name maps through
                // SymbolicColors, and anything else gives no color.
                var color = Color(row.Text("color")) ?? (row.Text("symbolic_color_name") is { } symbol
                    && SymbolicColors.GetValueOrDefault(symbol) is { } named ? named : null);
                // display_order is clamped into int range before the cast, so a huge stored value
                // sorts at one end instead of wrapping. A missing value reads as 0.
                loaded[id] = new CalendarInfo(
                    Id: id,
                    Title: sourceTitle,
                    Color: color,
                    Account: account,
                    Kind: kind,
                    DisplayOrder: (int)Math.Clamp(row.Long("display_order") ?? 0, int.MinValue, int.MaxValue));
            }
            return loaded;
        }

        /// <summary>
        /// Placeholder titles and a missing or empty title become readable names. For example,
        /// DEFAULT_TASK_CALENDAR_NAME shows as Reminders.
        /// </summary>
        private static string CalendarTitle(string? title) => title switch
        {
            null or "" or "DEFAULT_CALENDAR_NAME" => "Calendar",
            "DEFAULT_TASK_CALENDAR_NAME" => "Reminders",
            _ => title,
        };

        private static string? Color(string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
            {
                return null;
            }
            var value = stored.Trim().TrimStart('#');
            // Six or eight hex digits are accepted, and any alpha pair is dropped. For example,
            // "#ff2968cc" becomes "#FF2968" and "12345" becomes null.
            return value.Length is 6 or 8 && value.All(char.IsAsciiHexDigit)
                ? "#" + value[..6].ToUpperInvariant()
                : null;
        }

        private static long? ParseId(string? value) =>
            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

        /// <summary>
        /// Looks up a value from the database's own property table. The key match is ordinal and
        /// therefore case-sensitive.
        /// </summary>
        private string? Property(string key) => _properties.GetValueOrDefault(key);

        private async Task<Dictionary<string, string>> ReadPropertiesAsync()
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var rows = await _reader.ReadAsync("_SqliteDatabaseProperties", ["key", "value"]).ConfigureAwait(false);
            foreach (var row in rows.All)
            {
                if (row.Text("key") is { } key)
                {
                    // A later row with the same key overwrites an earlier one, and rows without a
                    // key are skipped.
                    result[key] = row.Text("value");
                }
            }
            return result;
        }

        // A calendar entry's location: a name, a street and a
        // coordinate. Empty fields and the point 0,0 mean the place is
        // not known.
        private static CalendarPlace? Place(Row? location)
        {
            if (location is null)
            {
                return null;
            }
            var title = location.Text("title")?.Trim();
            var address = location.Text("address")?.Trim();
            var latitude = location.Number("latitude");
            var longitude = location.Number("longitude");
            // Both parts must be in range and must not both be zero. For example, 0,0 and latitude
            // 91 each leave the coordinate out, while the title and address still count.
            var coordinate = latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180
                && !(latitude == 0 && longitude == 0);
            if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(address) && !coordinate)
            {
                return null;
            }
            return new(string.IsNullOrEmpty(title) ? null : title,
                string.IsNullOrEmpty(address) ? null : address,
                coordinate ? latitude : null, coordinate ? longitude : null);
        }

        // One line for display: the name, then the street. An address
        // that already begins with the name is not repeated.
        private static string? LocationText(CalendarPlace? place)
        {
            if (place is null)
            {
                return null;
            }
            // Address lines are trimmed and joined with commas, and blank lines are dropped. For
            // example, "1 Main St\nTown" becomes "1 Main St, Town".
            var address = place.Address?.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { } lines
                ? string.Join(", ", lines)
                : null;
            if (string.IsNullOrEmpty(address))
            {
                return place.Title;
            }
            // With title "Cafe" that line becomes "Cafe, 1 Main St, Town". With title "Office" and
            // an address starting "Office", only the address is returned.
            return place.Title is not null && !address.StartsWith(place.Title, StringComparison.OrdinalIgnoreCase)
                   ? place.Title + ", " + address
                   : address;
        }

        // A virtual appointment's join link, where the stored event has
        // one. Only an absolute web address becomes the link.
        private static string? ConferenceUrl(Row item)
        {
            // conference_url is checked before conference. A value that is not an absolute http or
            // https address is passed over, and the trimmed text is returned.
            foreach (var column in new[] { "conference_url", "conference" })
            {
                if (item.Text(column)?.Trim() is { } value
                    && Uri.TryCreate(value, UriKind.Absolute, out var uri)
                    && uri.Scheme is "https" or "http")
                {
                    return value;
                }
            }
            return null;
        }

        // The organizer is the participant the event names, or else one
        // whose entity type marks an organizer. When the invite also
        // holds a row for the organizer's address, that row becomes the
        // organizer and moves to the front.
        private static (CalendarParticipant? Organizer, IReadOnlyList<CalendarParticipant> Attendees)
            People(Row item, IEnumerable<Row> owned, Dictionary<long, Row> participantsById, Dictionary<long, Row> identities)
        {
            // Zero or negative ids count as absent for both the organizer and the self attendee.
            var organizerId = item.Long("organizer_id") is > 0 and { } id ? id : (long?)null;
            var selfId = item.Long("self_attendee_id") is > 0 and { } selfAttendeeId ? selfAttendeeId : (long?)null;
            var foundOrganizer = organizerId is { } organizerRowId
                ? participantsById.GetValueOrDefault(organizerRowId) : null;
            var asAttendees = new List<CalendarParticipant>();
            // Rows are visited in ROWID order, so attendees keep that order and the first
            // organizer candidate wins.
            foreach (var candidate in owned.OrderBy(row => row.Long("ROWID") ?? 0))
            {
                var rowId = candidate.Long("ROWID") ?? 0;
                // A row that is the named organizer, or has entity type 8, is never added as an
                // attendee, even when an organizer has already been found.
                if (rowId == organizerId || candidate.Long("entity_type") == 8)
                {
                    foundOrganizer ??= candidate;
                }
                else if (Person(candidate, identities, false,
                    rowId == selfId) is { } attendee)
                {
                    asAttendees.Add(attendee);
                }
            }
            // A participant with neither a name nor an address is dropped, and the event then has
            // no organizer.
            var organizer = foundOrganizer is null ? null : Person(foundOrganizer, identities, true, false);
            if (organizer is null)
            {
                return (null, asAttendees);
            }
            // The organizer is matched to an invitee by address, ignoring case. An organizer
            // without an address never matches.
            var invited = organizer.Address is null ? -1
                : asAttendees.FindIndex(attendee => string.Equals(attendee.Address, organizer.Address, StringComparison.OrdinalIgnoreCase));
            if (invited >= 0)
            {
                // The invitee row keeps its own role and status. It takes the organizer's name
                // only when it has none, and it counts as self if either row does.
                var merged = asAttendees[invited] with
                {
                    IsOrganizer = true,
                    Name = asAttendees[invited].Name ?? organizer.Name,
                    IsSelf = asAttendees[invited].IsSelf || organizer.IsSelf,
                };
                asAttendees.RemoveAt(invited);
                asAttendees.Insert(0, merged);
                return (merged, asAttendees);
            }
            // An organizer who is not among the invitees is still put first. IsOrganizerOnly later
            // keeps it out of the attendee text.
            asAttendees.Insert(0, organizer);
            return (organizer, asAttendees);
        }

        private static CalendarParticipant? Person(Row row, Dictionary<long, Row> identities, bool isOrganizer, bool isSelf)
        {
            // A missing identity_id or an unmatched identity leaves card null, so the name is
            // empty and only the participant's email can supply an address.
            var card = row.Long("identity_id") is { } identity ? identities.GetValueOrDefault(identity) : null;
            var name = card?.Text("display_name")?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                // Used when display_name is blank. The non-blank first and last names are trimmed
                // and joined, so "Ann" and "Lee" give "Ann Lee".
                name = string.Join(' ', new[] { card?.Text("first_name"), card?.Text("last_name") }
                    .Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part!.Trim()));
            }
            // The contact card's address first, then the participant's
            // own email.
            var contactAddress =
                Address(card?.Text("address"))
                ?? Address(row.Text("email"));
            // A participant with neither a name nor an address is dropped, and callers skip the
            // null.
            if (string.IsNullOrEmpty(name) && contactAddress is null)
            {
                return null;
            }
            // A missing status reads as -1 and maps to Unknown. Status 0 on an organizer also
            // gives Unknown instead of NeedsAction.
            var answer = row.Long("status") ?? -1;
            return new CalendarParticipant(
                Name: string.IsNullOrEmpty(name) ? null : name,
                Address: contactAddress,
                Role: row.Long("role") switch
                {
                    1 => CalendarParticipantRole.Chair,
                    2 => CalendarParticipantRole.Required,
                    3 => CalendarParticipantRole.Optional,
                    4 => CalendarParticipantRole.Observer,
                    _ => CalendarParticipantRole.Unknown,
                },
                Status: isOrganizer && answer == 0 ? CalendarParticipantStatus.Unknown : answer switch
                {
                    0 => CalendarParticipantStatus.NeedsAction,
                    1 => CalendarParticipantStatus.Accepted,
                    2 => CalendarParticipantStatus.Declined,
                    3 => CalendarParticipantStatus.Tentative,
                    4 => CalendarParticipantStatus.Delegated,
                    5 => CalendarParticipantStatus.Completed,
                    6 => CalendarParticipantStatus.InProcess,
                    _ => CalendarParticipantStatus.Unknown,
                },
                IsOrganizer: isOrganizer,
                IsSelf: isSelf || row.Long("is_self") == 1);
        }

        /// <summary>
        /// True only for an organizer with no known status or role, which is the shape People gives
        /// an organizer built from its own row.
        /// </summary>
        private static bool IsOrganizerOnly(CalendarParticipant person) =>
            person.IsOrganizer && person.Status == CalendarParticipantStatus.Unknown
            && person.Role == CalendarParticipantRole.Unknown;

        private static string? Address(string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
            {
                return null;
            }
            var value = stored.Trim();
            if (value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                value = value["mailto:".Length..].Trim();
            }
            return value.Length == 0 ? null : value;
        }

        // Every distinct alert as a readable line, and every distinct
        // timed alarm, in row order. Arrival and departure alerts are
        // text only.
        private static List<CalendarAlarm> AlarmTriggers(
            IEnumerable<Row> rows, out List<string> texts, bool allDay, TimeZoneInfo? zone)
        {
            // The alarm list and the text list are deduplicated separately, so two different
            // alarms that read the same appear once as text.
            var alarms = new List<CalendarAlarm>();
            var distinct = new List<string>();
            foreach (var alarm in rows.OrderBy(row => row.Long("ROWID") ?? 0))
            {
                // Any non-zero disabled value skips the alarm entirely.
                if (alarm.Long("disabled") is not null and not 0)
                {
                    continue;
                }
                string text;
                // Proximity 1 is when arriving, 2 when leaving.
                if (alarm.Long("proximity") is 1 or 2)
                {
                    text = alarm.Long("proximity") == 1 ? "When arriving" : "When leaving";
                }
                else
                {
                    // An absolute trigger_date wins. Otherwise the interval is used in seconds,
                    // kept within ±3.1536E8, and a missing interval means an offset of zero.
                    var trigger = alarm.AppleDate("trigger_date") is { } date
                        ? new CalendarAlarm(null, date)
                        : new CalendarAlarm(TimeSpan.FromSeconds(Math.Clamp(alarm.Number("trigger_interval") ?? 0,
                            -3.1536E8, 3.1536E8)), null);
                    // Equal triggers, as judged by Contains, are kept only once.
                    if (!alarms.Contains(trigger))
                    {
                        alarms.Add(trigger);
                    }
                    text = CalendarText.Alarm(trigger, allDay, zone);
                }
                if (!distinct.Contains(text))
                {
                    distinct.Add(text);
                }
            }
            texts = distinct;
            return alarms;
        }

        private static CalendarRecurrence? Rule(Row row, out string? problem)
        {
            problem = null;
            // An unknown or missing frequency is reported as a problem, and the rule is still
            // returned as Daily so the event keeps a rule object.
            var frequency = row.Long("frequency") switch
            {
                1 => CalendarFrequency.Daily,
                2 => CalendarFrequency.Weekly,
                3 => CalendarFrequency.Monthly,
                4 => CalendarFrequency.Yearly,
                _ => (CalendarFrequency?)null,
            };
            if (frequency is null)
            {
                problem = "frequency " + (row.Long("frequency")?.ToString(CultureInfo.InvariantCulture) ?? "missing");
            }

            // A missing interval means 1, and any value is clamped to between 1 and 10,000.
            var interval = (int)Math.Clamp(row.Long("interval") ?? 1, 1, 10_000);
            // Only a positive count is kept, capped at int.MaxValue. A count of zero or less means
            // no count limit.
            var count = row.Long("count") is > 0 and { } authored ? (int)Math.Min(authored, int.MaxValue) : (int?)null;
            // The values 1 to 7 map through modulo 7, so 1 is Monday and 7 is Sunday. A missing or
            // out-of-range value defaults to Monday.
            var weekStart = row.Long("week_start") is >= 1 and <= 7
                ? (DayOfWeek)(int)(row.Long("week_start")!.Value % 7)
                : DayOfWeek.Monday;

            var specifier = row.Text("specifier")?.Trim();
            List<CalendarWeekday>? days = null;
            List<int>? months = null, monthDays = null, yearDays = null;
            // The specifier is split into "key=values" parts on semicolons. For example,
            // "D=MO,WE;M=15" gives Monday and Wednesday as days and 15 as a month day.
            foreach (var piece in (specifier ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var pair = piece.IndexOf('=', StringComparison.Ordinal);
                var part = pair < 0 ? piece : piece[..pair].Trim();
                var values = pair < 0 ? Array.Empty<string>()
                    : piece[(pair + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // A part with no values or an unknown key does not count as read.
                var read = values.Length is not 0 && part switch
                {
                    "D" => TryWeekdays(values, out days),
                    "M" => TryNumbers(values, -31, 31, out monthDays),
                    "O" => TryNumbers(values, 1, 12, out months),
                    "P" => TryNumbers(values, -366, 366, out yearDays),
                    _ => false,
                };
                // Only the first problem is kept, and the part name is cut to eight characters.
                // For example, "X=1" gives the problem: specifier part "X".
                if (!read && problem is null)
                {
                    problem = "specifier part \"" + (part.Length > 8 ? part[..8] : part) + "\"";
                }
            }
            // A non-zero by_month_months with no O part in the specifier is flagged, unless an
            // earlier problem is already recorded.
            if (row.Long("by_month_months") is not null and not 0 && months is null && problem is null)
            {
                problem = "by_month_months";
            }
            // The raw specifier is kept alongside the parsed lists, and an empty specifier becomes
            // null.
            return new CalendarRecurrence(frequency ?? CalendarFrequency.Daily,
                interval, count, row.AppleDate("end_date"), weekStart, days, monthDays, months, yearDays,
                string.IsNullOrEmpty(specifier) ? null : specifier, null);
        }

        /// <summary>
        /// Fails on the first bad value. An ordinal is optional, reads as 0 when absent, and must
        /// lie within ±53.
        /// </summary>
        private static bool TryWeekdays(string[] values, out List<CalendarWeekday>? days)
        {
            days = new List<CalendarWeekday>();
            foreach (var value in values)
            {
                var match = WeekdayPattern().Match(value);
                if (!match.Success || !int.TryParse(match.Groups[1].Value is { Length: > 0 } text ? text : "0", NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var ordinal) || ordinal is < -53 or > 53)
                {
                    return false;
                }
                var day = match.Groups[2].Value switch
                {
                    "SU" => DayOfWeek.Sunday,
                    "MO" => DayOfWeek.Monday,
                    "TU" => DayOfWeek.Tuesday,
                    "WE" => DayOfWeek.Wednesday,
                    "TH" => DayOfWeek.Thursday,
                    "FR" => DayOfWeek.Friday,
                    _ => DayOfWeek.Saturday,
                };
                days.Add(new CalendarWeekday(day, ordinal));
            }
            return true;
        }

        /// <summary>
        /// Fails on the first value that is not a number, is zero, or lies outside the range. For
        /// example, "O=13" fails for months, while "M=-1" passes for month days.
        /// </summary>
        private static bool TryNumbers(string[] values, int minimum, int maximum, out List<int>? numbers)
        {
            numbers = new List<int>();
            foreach (var value in values)
            {
                if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) || number == 0 || number < minimum || number > maximum)
                {
                    return false;
                }
                numbers.Add(number);
            }
            return true;
        }

        // The calendar app's own occurrence cache, used for events whose
        // repeat rule could not be read.
        private async Task UseCachedOccurrencesAsync(List<CalendarEvent> events, List<(long Id, string Detail, bool Floating)> unreadable)
        {
            // Cache rows with no positive event id or no readable date are dropped before they are
            // grouped by event.
            var cached = (await _reader.ReadAsync("OccurrenceCache", ["event_id", "occurrence_date"]).ConfigureAwait(false))
                .All.Where(row => row.Long("event_id") > 0 && row.AppleDate("occurrence_date") is not null)
                .ToLookup(row => row.Long("event_id") ?? 0, row => row.AppleDate("occurrence_date")!.Value);
            foreach (var (id, detail, floating) in unreadable)
            {
                // An event that is missing from the list or has no rule object is skipped and is
                // not logged.
                var index = events.FindIndex(item => item.Id == id);
                if (index < 0 || events[index].Rule is not { } rule)
                {
                    continue;
                }
                // Floating events are shifted into the occurrence cache's
                // own time zone.
                var starts = cached[id].Select(start => floating && _cacheZone is not null
                    ? new DateTimeOffset(CalendarTimeZones.ToLocal(start, _cacheZone).Ticks, TimeSpan.Zero)
                    : start)
                    .Distinct().Order().ToArray();
                // Only the rule is replaced, with duplicate starts removed and the rest sorted.
                // The rest of the event stays as built.
                events[index] = events[index] with { Rule = rule with { CachedStarts = starts } };
                CalendarProvider.LogRuleUnreadable(_logger, id, detail, starts.Length);
            }
        }

        // Rows by ROWID; the first row with an id wins.
        private static Dictionary<long, Row> Index(Rows rows)
        {
            // TryAdd keeps the first row for each ROWID and ignores later duplicates.
            var indexed = new Dictionary<long, Row>();
            foreach (var row in rows.All)
            {
                if (row.Long("ROWID") is { } id)
                {
                    indexed.TryAdd(id, row);
                }
            }
            return indexed;
        }
    }

    // Reads the wanted columns of one table. A missing table gives no
    // rows, and a missing column reads as NULL.
    private sealed class Reader
    {
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Every query and reader step honours this token, which LoadAsync passes in.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        public Reader(SqliteConnection connection, CancellationToken cancellationToken)
        {
            _connection = connection;
            _cancellationToken = cancellationToken;
        }

        public async Task<Rows> ReadAsync(string table, IReadOnlyList<string> wanted, IReadOnlyList<string>? orderBy = null)
        {
            // An empty column set means the table does not exist, and the caller then gets the
            // shared empty result.
            var columns = await ColumnsAsync(table).ConfigureAwait(false);
            if (columns.Count == 0)
            {
                return Rows.Empty;
            }
            // A leading "-" asks for descending order. Terms naming a missing column are dropped,
            // and ROWID passes because it is SQLite's implicit row key rather than a listed
            // column.
            var order = (orderBy ?? [])
                .Select(term => (Name: term.TrimStart('-'), Descending: term.StartsWith('-')))
                .Where(term => term.Name == "ROWID" || columns.Contains(term.Name))
                .Select(term => "\"" + term.Name + "\"" + (term.Descending ? " DESC" : string.Empty))
                .ToArray();
            var ordering = order.Length == 0 ? string.Empty : " ORDER BY " + string.Join(", ", order);
            var command = _connection.CreateCommand();
            await using var commandScope = command.ConfigureAwait(false);
            // A missing column is selected as a NULL with the same name, so result positions
            // always match the wanted list and Row can find each value by name.
            command.CommandText = $"SELECT {string.Join(", ", wanted.Select(name =>
                    name == "ROWID" || columns.Contains(name) ? "\"" + name + "\"" : "NULL AS \"" + name + "\""))
                } FROM \"{table}\"{ordering}";
            // All rows of one query share this name-to-position map.
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < wanted.Count; i++)
            {
                index[wanted[i]] = i;
            }
            var rows = new List<Row>();
            var reader = await command.ExecuteReaderAsync(_cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(_cancellationToken).ConfigureAwait(false))
            {
                var values = new object?[wanted.Count];
                for (var column = 0; column < wanted.Count; column++)
                {
                    // DBNull becomes null, so Row sees null for both missing columns and stored
                    // NULLs.
                    values[column] = reader.IsDBNull(column) ? null : reader.GetValue(column);
                }
                rows.Add(new Row(index, values));
            }
            return new Rows(rows);
        }

        private async Task<HashSet<string>> ColumnsAsync(string table)
        {
            // Column names are compared ignoring case, which matches how SQLite treats
            // identifiers.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!await TableExistsAsync(_connection, table).ConfigureAwait(false))
            {
                return result;
            }
            var command = _connection.CreateCommand();
            await using var commandScope = command.ConfigureAwait(false);
            command.CommandText = "SELECT name FROM pragma_table_xinfo($table)";
            command.Parameters.AddWithValue("$table", table);
            var reader = await command.ExecuteReaderAsync(_cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(_cancellationToken).ConfigureAwait(false))
            {
                result.Add(reader.GetString(0));
            }
            return result;
        }
    }

    private sealed record Rows(IReadOnlyList<Row> All)
    {
        /// <summary>
        /// A shared empty instance returned for every missing table.
        /// </summary>
        public static Rows Empty { get; } = new([]);
    }

    // One result row, read loosely because SQLite does not hold a
    // column to its declared type.
    private sealed class Row
    {
        private readonly Dictionary<string, int> _index;
        private readonly object?[] _values;

        public Row(Dictionary<string, int> index, object?[] values)
        {
            _index = index;
            _values = values;
        }

        /// <summary>
        /// Asking for a column that was not selected gives null rather than throwing.
        /// </summary>
        private object? Value(string column) => _index.TryGetValue(column, out var index) ? _values[index] : null;

        /// <summary>
        /// Empty strings and blobs read as null. Other values are converted to invariant text, so
        /// 2.5 becomes "2.5".
        /// </summary>
        public string? Text(string column) => Value(column) switch
        {
            string text => text.Length == 0 ? null : text,
            byte[] => null,
            null => null,
            var value => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        public double? Number(string column)
        {
            var value = Value(column);
            // Non-finite values are treated as missing, so an infinite or NaN cell reads as null.
            var number = value is null ? null : SimpleCategoryDatabase.ReadNumber(value);
            return number is not null && double.IsFinite(number.Value) ? number : null;
        }

        /// <summary>
        /// Values with a magnitude of 9.0E18 or more read as null so that the cast stays within
        /// long range. Others are rounded half to even, so 2.5 gives 2 and 2.6 gives 3.
        /// </summary>
        public long? Long(string column) => Number(column) is { } value && Math.Abs(value) < 9.0E18
            ? (long?)Math.Round(value)
            : null;

        /// <summary>
        /// A cell that is not numeric gives null instead of a date.
        /// </summary>
        public DateTimeOffset? AppleDate(string column) => Number(column) is { } value
            ? SimpleCategoryDatabase.AppleSeconds(value)
            : null;
    }
}
