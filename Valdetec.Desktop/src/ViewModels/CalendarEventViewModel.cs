/*
 * Wraps one calendar event, or one occurrence of a repeating event, for the month grid, timeline
 * and agenda. The constructor converts start and end to local wall-clock times once and derives
 * the first and last calendar day the entry covers. Every text, flag, brush and link the views
 * bind to is computed on demand from the event and those cached values. IsSelected is the only
 * property that raises PropertyChanged. Multi-day entries hand out per-day copies through On that
 * share the cached values and the copy list, so duplicates recorded through AddCopy show on every
 * day.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using Avalonia.Media;
using FluentIcons.Common;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One calendar entry laid out by the month grid, timeline, or agenda.</summary>
public sealed partial class CalendarEventViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Uses the event's own stored start and end with no original start, converting in the
    /// machine's local zone; displayDay names the day cell showing it.
    /// </summary>
    public CalendarEventViewModel(CalendarEvent item, DateTime? displayDay = null)
        : this(item, item.Start, item.End, null, displayDay, TimeZoneInfo.Local)
    {
    }

    /// <summary>
    /// Occurrence throws on null before .Event is read, since this chained call runs before any
    /// constructor body could check the argument.
    /// </summary>
    public CalendarEventViewModel(CalendarOccurrence occurrence)
        : this(Occurrence(occurrence).Event, occurrence.Start, occurrence.End,
            occurrence.OriginalStart, null, TimeZoneInfo.Local)
    {
    }

    /// <summary>
    /// Lets a caller supply the zone used for local conversion instead of the machine's local zone.
    /// </summary>
    internal CalendarEventViewModel(CalendarEvent item, DateTime? displayDay, TimeZoneInfo zone)
        : this(item, item.Start, item.End, null, displayDay, zone)
    {
    }

    /// <summary>
    /// Starts empty for each new entry; the per-day copy constructor replaces it with the source's
    /// list, so every day view of one entry sees the same copies.
    /// </summary>
    readonly List<CalendarEventViewModel> _copies = [];

    CalendarEventViewModel(CalendarEvent item, DateTimeOffset? start,
        DateTimeOffset? end, DateTimeOffset? originalStart,
        DateTime? displayDay, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(zone);
        Item = item;
        Start = start;
        End = end;
        OriginalStart = originalStart;
        DisplayDay = displayDay;
        // All-day and floating entries read their UtcDateTime as-is instead of shifting into zone,
        // so a value stored as midnight UTC stays midnight whatever the local offset.
        var wallClock = item.AllDay || item.IsFloating;
        LocalStart = WallClock(start, wallClock, zone);
        LocalEnd = WallClock(end, wallClock, zone);
        if (LocalStart is { } s)
        {
            FirstDay = s.Date;
            // End is exclusive, so one tick is taken off before taking the date: 22:00 Monday to
            // 00:00 Wednesday gives LastDay Tuesday. A missing end, or one not after the start,
            // collapses to a single day.
            LastDay = LocalEnd is { } e && e > s ? e.AddTicks(-1).Date : s.Date;
        }
        Colors = CalendarPalette.For(item.CalendarColor, item.CalendarName);
    }

    /// <summary>A visible copy of a multi-day entry for an intermediate day.</summary>
    CalendarEventViewModel(CalendarEventViewModel source, DateTime displayDay)
    {
        Item = source.Item;
        Start = source.Start;
        End = source.End;
        OriginalStart = source.OriginalStart;
        DisplayDay = displayDay;
        LocalStart = source.LocalStart;
        LocalEnd = source.LocalEnd;
        FirstDay = source.FirstDay;
        LastDay = source.LastDay;
        Colors = source.Colors;
        // Same list reference, not a copy, so AddCopy on any day view updates all of them.
        _copies = source._copies;
    }

    public CalendarEvent Item { get; }
    public DateTimeOffset? Start { get; }
    public DateTimeOffset? End { get; }
    public DateTimeOffset? OriginalStart { get; }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        internal set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new("IsSelected"));
        }
    }
    public DateTime? DisplayDay { get; }
    internal DateTime? LocalStart { get; }
    internal DateTime? LocalEnd { get; }
    internal DateTime? FirstDay { get; }
    internal DateTime? LastDay { get; }
    internal CalendarColors Colors { get; }

    public long Id => Item.Id;
    /// <summary>
    /// Start ticks tell apart occurrences of one repeating event that share an Id; invariant
    /// formatting keeps the digits culture-independent, and a null start leaves nothing after the
    /// @.
    /// </summary>
    public string Key => FormattableString.Invariant($"{Item.Id}@{Start?.UtcTicks}");
    public string Title => Item.Title;
    public string CalendarName => Item.CalendarName;
    public string CalendarLine
    {
        get
        {
            var account = Item.Account;
            // The account is appended only when it is present and differs from the calendar name
            // ignoring case.
            return string.IsNullOrEmpty(account)
                || string.Equals(account, CalendarName, StringComparison.OrdinalIgnoreCase)
                ? CalendarName
                : $"{CalendarName} · {account}";
        }
    }
    public IBrush AccentBrush => Colors.Accent;
    public IBrush SoftBrush => Colors.Soft;
    public bool IsSelectable => true;
    public bool IsAllDay => Item.AllDay;

    /// <summary>
    /// Both days are null when there is no start, which counts as not multi-day.
    /// </summary>
    public bool IsMultiDay => FirstDay != LastDay;

    /// <summary>Whole-day blocks, including midnight-to-midnight timed entries.</summary>
    public bool ShowsAsBar =>
        Item.AllDay
        || (IsMultiDay && LocalStart is { } s && LocalEnd is { } e && e - s >= TimeSpan.FromDays(1));

    /// <summary>Use the separate birthday glyph as a non-color cue.</summary>
    public bool IsBirthday => Item.IsBirthday;

    /// <summary>
    /// Compared ignoring case, unlike StatusLine below, which matches the exact spelling.
    /// </summary>
    public bool IsCancelled => string.Equals(Item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>Birthday or repeat cue. Timed one-off entries keep their color-bar UI.</summary>
    public Symbol KindSymbol => IsBirthday ? Symbol.Gift : HasRepeatText ? Symbol.ArrowRepeatAll : Symbol.Calendar;
    /// <summary>
    /// Mirrors the KindSymbol choice: timed one-off entries show no glyph.
    /// </summary>
    public bool ShowKindSymbol => IsBirthday || HasRepeatText;

    /// <summary>Human preview/tooltip text; the visible row keeps its existing framed preview.</summary>
    public string PreviewText =>
        !Item.AllDay
            ? DisplayDay is { } day && FirstDay is { } first && first < day ? "Continues · " + Title :
              LocalStart is { } start ? $"{start:t} · {Title}" : Title
            : "All day · " + Title;

    /// <summary>Compact time spec. Continuation cells omit the start hour they do not have.</summary>
    public string ShortTimeText => Item.AllDay ? string.Empty :
        DisplayDay is { } day && FirstDay is { } first && first < day ? "Cont." :
        LocalStart is { } start ? start.ToString("t", CultureInfo.CurrentCulture) : string.Empty;

    /// <summary>
    /// The also-in line appears only when this entry has copies in other calendars.
    /// </summary>
    public string ToolTipText =>
        $"{Title}\n{DateRangeText} · {TimeText}\n{CalendarName}"
        + (HasCopies ? $"\n{AlsoInText}" : string.Empty);

    public string AccessibleName => $"{Title}, {DateRangeText}, {TimeText}, {CalendarName}";
    public string DateText => LocalStart?.ToString(
        "ddd, MMM d, yyyy", CultureInfo.CurrentCulture) ?? "Date unavailable";

    public string TimeText
    {
        get
        {
            if (Item.AllDay) return "All day";
            if (LocalStart is not { } start) return "Time unavailable";
            if (LocalEnd is not { } end) return start.ToString("t", CultureInfo.CurrentCulture);
            // An end on a different date shows date and time for both ends, so a 22:00 to 00:00
            // entry is shown with full dates.
            return end.Date != start.Date
                ? $"{start:g} – {end:g}"
                : $"{start:t} – {end:t}";
        }
    }

    /// <summary>Visible first and ending hour on an overnight timed block.</summary>
    public string AgendaTimeText => IsMultiDay && LastDay is { } last
        ? ShowsAsBar
            ? $"Until {last.ToString("MMM d", CultureInfo.CurrentCulture)}"
            : $"{LocalStart:t} – {LocalEnd:t} next day"
        : TimeText;

    public string DurationText
    {
        get
        {
            // Empty for all-day entries, for missing times and for an end not after the start.
            if (Item.AllDay || LocalStart is not { } start || LocalEnd is not { } end || end <= start)
                return string.Empty;
            var span = end - start;
            // Whole days are rounded: 30 hours is 1.25 days and shows as one day.
            if (span.TotalDays >= 1)
                return SizeFormat.Count((int)Math.Round(span.TotalDays), "day");
            // 90 minutes gives "1 hr 30 min", 2 hours gives "2 hr", 45 minutes gives "45 min"; a
            // span under a minute gives "0 min".
            if (span.Hours > 0 && span.Minutes > 0)
                return $"{span.Hours} hr {span.Minutes} min";
            return span.Hours > 0 ? $"{span.Hours} hr" : $"{span.Minutes} min";
        }
    }
    public string SearchText => SearchTextFor(Item);
    /// <summary>
    /// Blank fields are dropped before joining, so the text holds only real values one per line;
    /// being static, it can run on a bare event.
    /// </summary>
    internal static string SearchTextFor(CalendarEvent item) => string.Join('\n', new[]
    {
        item.Title, item.CalendarName, item.Location, item.Place?.Title, item.Place?.Address,
        item.Notes, item.Url, item.Organizer, string.Join("\n", item.Participants ?? []),
        item.TimeZoneId, item.Account
    }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public string ParticipantsText => string.Join("\n", Item.Participants ?? []);
    public string AlarmsText => string.Join("\n", Item.Alarms ?? []);
    /// <summary>
    /// Checks the joined text, so a list of only blank names counts as none.
    /// </summary>
    public bool HasParticipants => !string.IsNullOrWhiteSpace(ParticipantsText);
    public bool HasAlarms => !string.IsNullOrWhiteSpace(AlarmsText);

    /// <summary>Compact instant range used in search rows and the details pane.</summary>
    public string DateRangeText
    {
        get
        {
            if (LocalStart is not { } start || LocalEnd is not { } end || end <= start)
                return DateText;
            // An all-day end at midnight is exclusive, so one tick is taken off: 00:00 June 3 to
            // 00:00 June 4 shows one date. Timed ends are not adjusted.
            var last = Item.AllDay && end.TimeOfDay == TimeSpan.Zero ? end.AddTicks(-1) : end;
            return last.Date == start.Date
                ? DateText
                : $"{DateText} – {last:ddd, MMM d, yyyy}";
        }
    }
    public string TimeZoneNote
    {
        get
        {
            // A note appears only for timed, zoned entries whose zone offset at that instant
            // differs from the local offset, so same-offset zones stay silent.
            if (!Item.AllDay && !Item.IsFloating
                && Start is { } start
                && Item.TimeZoneId is { Length: > 0 } id
                && TryZone(id, out var zone)
                && zone.GetUtcOffset(start) != TimeZoneInfo.Local.GetUtcOffset(start))
            {
                // Shows the start as wall-clock time in the event's own zone.
                var value = TimeZoneInfo.ConvertTime(start, zone).DateTime;
                // IANA-style ids are cut to their last segment with underscores as spaces, so
                // America/New_York becomes New York.
                var name = id.Contains('/', StringComparison.Ordinal)
                    ? id[(id.LastIndexOf('/') + 1)..].Replace('_', ' ')
                    : id;
                return value.ToString("t", CultureInfo.CurrentCulture)
                    + " in " + name + " time, where it was scheduled";
            }
            // Null, not empty, so HasTimeZoneNote can test for absence.
            return null;
        }
    }
    public bool HasTimeZoneNote => TimeZoneNote is not null;
    /// <summary>
    /// A detached occurrence wins; otherwise null when neither Rule nor Recurrence is set, and the
    /// Recurrence text is preferred over the generic label.
    /// </summary>
    public string RepeatText => Item.DetachedFromId is not null
        ? "One repeat of a series, changed on its own"
        : Item.Rule is null && Item.Recurrence is null ? null
        : Item.Recurrence ?? "Repeats";
    public bool HasRepeatText => RepeatText is not null;
    /// <summary>
    /// Falls back to the free-text location when there is no structured place.
    /// </summary>
    public string PlaceTitle => Item.Place?.Title ?? Item.Location;
    /// <summary>
    /// The address is suppressed when it exactly repeats the title, so the same text is not shown
    /// twice.
    /// </summary>
    public string PlaceAddress =>
        Item.Place?.Address is { Length: > 0 } address
        && !string.Equals(address, PlaceTitle, StringComparison.Ordinal)
            ? address : null;
    public bool HasPlace =>
        !string.IsNullOrWhiteSpace(PlaceTitle) || PlaceAddress is not null;
    public bool HasPlaceAddress => PlaceAddress is not null;
    public Uri MapUri
    {
        get
        {
            var place = Item.Place;
            // Coordinates are used only when in range and not both zero; 0,0 falls through to the
            // text search.
            if (place is { Latitude: { } lat, Longitude: { } lon }
                && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180
                && (lat != 0 || lon != 0))
            {
                // Invariant culture keeps a dot as the decimal mark; at most six decimals are
                // written.
                var latText = lat.ToString("0.######",
                    CultureInfo.InvariantCulture);
                var lonText = lon.ToString("0.######",
                    CultureInfo.InvariantCulture);
                return new("https://www.openstreetmap.org/?mlat=" + latText
                    + "&mlon=" + lonText + "#map=16/" + latText + "/" + lonText);
            }
            // Without usable coordinates, searches by address, else title; returns null when both
            // are blank.
            var query = PlaceAddress ?? PlaceTitle;
            return string.IsNullOrWhiteSpace(query)
                ? null
                : new("https://www.openstreetmap.org/search?query="
                    + Uri.EscapeDataString(query));
        }
    }
    public bool HasMap => MapUri is not null;
    public IReadOnlyList<CalendarAttendeeRow> Attendees
    {
        get
        {
            // Structured attendees list the organizer first, then by name, or by address where the
            // name is null, ignoring case.
            if (Item.Attendees is { Count: > 0 } structured)
                return [.. structured
                    .OrderByDescending(person => person.IsOrganizer)
                    .ThenBy(person => person.Name ?? person.Address,
                        StringComparer.CurrentCultureIgnoreCase)
                    .Select(Row)];
            // Plain participant strings become rows with no detail that count as neither accepted
            // nor declined.
            return [.. (Item.Participants ?? []).Select(text =>
                    new CalendarAttendeeRow(text, null, string.Empty,
                        Symbol.Person, false, false))];
        }
    }
    public bool HasAttendees => Attendees.Count > 0;
    public string AttendeeSummary
    {
        get
        {
            var attendees = Attendees;
            var accepted = attendees.Count(row => row.IsAccepted);
            // One attendee reads "1 person"; any other count uses the plural.
            var total = attendees.Count == 1
                ? "1 person" : SizeFormat.Count(attendees.Count) + " people";
            return accepted > 0 ? $"{total} · {accepted} accepted" : total;
        }
    }
    /// <summary>
    /// An attendee flagged as organizer is preferred over the free-text organizer field.
    /// </summary>
    public string OrganizerText => Item.Attendees?.FirstOrDefault(
        person => person.IsOrganizer) is { } organizer
        ? Describe(organizer.Name, organizer.Address)
        : Item.Organizer;
    public bool HasNotes => !string.IsNullOrWhiteSpace(Item.Notes);
    /// <summary>
    /// Only absolute http or https addresses count; LinkUri builds a Uri only after this check
    /// passes.
    /// </summary>
    public bool HasUrl => Uri.TryCreate(Item.Url, UriKind.Absolute, out var uri)
        && (uri.Scheme is "http" or "https");
    public Uri LinkUri => HasUrl ? new Uri(Item.Url) : null;
    public bool HasConference =>
        Uri.TryCreate(Item.ConferenceUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme is "http" or "https");
    public Uri ConferenceUri => HasConference ? new Uri(Item.ConferenceUrl) : null;
    public string StatusLine
    {
        get
        {
            // Only Tentative and Cancelled are shown; availability is left out for all-day
            // entries, and both join with a dot when present.
            var status = Item.Status is "Tentative" or "Cancelled" ? Item.Status : null;
            var availability = Item.AllDay ? null : Item.Availability;
            return status is not null && availability is not null ? status + " · " + availability
                : status ?? availability;
        }
    }
    public bool HasStatusLine => StatusLine is not null;

    /// <summary>Age on a birthday occurrence without changing its underlying event date.</summary>
    public string BirthdayText
    {
        get
        {
            // Needs a birthday with a stored birth date after year 1604 and an occurrence in a
            // later year; born 1990 and shown in 2025 gives "Turns 35".
            if (!IsBirthday || Item.Start is not { } born || born.Year <= 1604
                || LocalStart is not { } day || day.Year <= born.Year)
                return null;
            return $"Turns {day.Year - born.Year}";
        }
    }
    public bool HasBirthdayText => BirthdayText is not null;

    /// <summary>
    /// Stored instants are shown in the machine's local time.
    /// </summary>
    public string CreatedText => Item.CreatedAt is { } created ? $"Created {created.LocalDateTime:g}" : null;
    public string ModifiedText => Item.ModifiedAt is { } modified ? $"Last changed {modified.LocalDateTime:g}" : null;
    public bool HasHistory => CreatedText is not null || ModifiedText is not null;
    public string HistoryText => string.Join(" · ", new[] { CreatedText, ModifiedText }
        .Where(text => text is not null));

    public bool HasCopies => _copies.Count > 0;
    /// <summary>
    /// Lists each distinct calendar line among the copies once, ignoring case.
    /// </summary>
    public string AlsoInText => HasCopies
        ? "Also in " + string.Join(", ", _copies.Select(copy => copy.CalendarLine)
            .Distinct(StringComparer.CurrentCultureIgnoreCase))
        : string.Empty;
    internal IReadOnlyList<CalendarEventViewModel> Copies => _copies;

    public string DetailsText
    {
        get
        {
            // Title, date range and time always come first; labelled lines follow only for
            // non-blank values, and TrimEnd drops the final newline.
            var text = new StringBuilder();
            text.AppendLine(Title);
            text.AppendLine(DateRangeText);
            text.AppendLine(TimeText);
            Add("Calendar", CalendarLine);
            Add("Repeats", RepeatText);
            Add("Location", string.Join(", ", new[] { PlaceTitle, PlaceAddress }
                .Where(value => !string.IsNullOrWhiteSpace(value))));
            Add("Organizer", OrganizerText);
            Add("Attendees", string.Join("; ", Attendees.Select(
                row => row.Detail is null ? row.Name : $"{row.Name} ({row.Detail})")));
            Add("Alerts", string.Join("; ", Item.Alarms ?? []));
            Add("Link", Item.Url);
            Add("Video call", Item.ConferenceUrl);
            Add("Notes", Item.Notes);
            return text.ToString().TrimEnd();

            void Add(string label, string value)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    text.Append(label).Append(": ").AppendLine(value);
            }
        }
    }

    /// <summary>
    /// Tests overlap with the half-open window from to to. An entry with positive length overlaps
    /// when it starts before to and ends after from; one with no end or a non-positive length is
    /// treated as an instant included when from &lt;= start &lt; to.
    /// </summary>
    internal bool Intersects(DateTime from, DateTime to) =>
        LocalStart is { } start && start < to
        && (LocalEnd is { } end && end > start ? end > from : start >= from);

    /// <summary>
    /// Multi-day entries get a fresh view per day so each cell carries its own DisplayDay;
    /// single-day entries are reused as they are.
    /// </summary>
    internal CalendarEventViewModel On(DateTime day) =>
        FirstDay != LastDay ? new(this, day) : this;

    /// <summary>
    /// Adds to the list shared by all day views of this entry.
    /// </summary>
    internal void AddCopy(CalendarEventViewModel copy) => _copies.Add(copy);

    /// <summary>
    /// Plain events come back unchanged; repeating or detached ones become a one-off using this
    /// occurrence's start and end, with every recurrence link cleared.
    /// </summary>
    internal CalendarEvent ToStandaloneEvent()
    {
        return Item.Rule is null && Item.DetachedFromId is null
            ? Item
            : Item with
            {
                Start = Start, End = End, Rule = null, Recurrence = null,
                ExceptionDates = null, DetachedFromId = null,
                DetachedFromStart = null,
            };
    }

    static CalendarOccurrence Occurrence(CalendarOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        return occurrence;
    }

    /// <summary>
    /// The name falls back to the address, then "Unknown"; the address becomes the detail line only
    /// when it differs from the name ignoring case.
    /// </summary>
    static CalendarAttendeeRow Row(CalendarParticipant person)
    {
        var name = string.IsNullOrEmpty(person.Name)
            ? person.Address ?? "Unknown" : person.Name;
        var details = string.IsNullOrEmpty(person.Address)
            || string.Equals(person.Address, name, StringComparison.OrdinalIgnoreCase)
            ? null : person.Address;
        var role = person.IsOrganizer ? "Organizer"
            : person.Role == CalendarParticipantRole.Optional ? "Optional" : string.Empty;
        var status = person.Status switch
        {
            CalendarParticipantStatus.Accepted => "Accepted",
            CalendarParticipantStatus.Declined => "Declined",
            CalendarParticipantStatus.Tentative => "Maybe",
            CalendarParticipantStatus.Pending => "No reply",
            CalendarParticipantStatus.Delegated => "Delegated",
            _ => string.Empty
        };
        // Tentative and pending replies share the question glyph; unlisted statuses get the plain
        // person glyph.
        var symbol = person.Status switch
        {
            CalendarParticipantStatus.Accepted => Symbol.Checkmark,
            CalendarParticipantStatus.Declined => Symbol.Dismiss,
            CalendarParticipantStatus.Pending or CalendarParticipantStatus.Tentative
                => Symbol.CalendarQuestionMark,
            _ => Symbol.PersonCircle
        };
        // Role, status and "You" are joined with dots, skipping the empty ones.
        var detail = string.Join(" · ", new[] { role, status, person.IsSelf ? "You" : string.Empty }
            .Where(part => part.Length > 0));
        return new(name, details, detail, symbol,
            person.Status == CalendarParticipantStatus.Accepted,
            person.Status == CalendarParticipantStatus.Declined);
    }

    /// <summary>
    /// Gives "name &lt;address&gt;" when both are present, otherwise whichever is non-empty; when
    /// both are empty the address is returned as it is.
    /// </summary>
    static string Describe(string name, string address) =>
        !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(address)
            ? $"{name} <{address}>"
            : string.IsNullOrEmpty(name) ? address : name;

    /// <summary>
    /// Tries the id as a system zone first, then maps an IANA id to a Windows id and tries again.
    /// </summary>
    static bool TryZone(string id, [NotNullWhen(true)] out TimeZoneInfo zone) =>
        TimeZoneInfo.TryFindSystemTimeZoneById(id, out zone)
        || (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windows)
            && TimeZoneInfo.TryFindSystemTimeZoneById(windows, out zone));

    /// <summary>
    /// The result is marked Unspecified so later formatting and comparison apply no further zone
    /// conversion.
    /// </summary>
    static DateTime? WallClock(DateTimeOffset? value, bool wallClock, TimeZoneInfo zone) =>
        value is { } offset
            ? DateTime.SpecifyKind(wallClock ? offset.UtcDateTime
                : TimeZoneInfo.ConvertTime(offset, zone).DateTime,
                DateTimeKind.Unspecified) : null;
}
